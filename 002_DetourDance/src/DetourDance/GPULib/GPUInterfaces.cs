/*
 * Declares the contracts for a GPU spatial index: read-only tuning parameters, a fold step and a
 * distance function, each over unmanaged element types.
 */
using System.Numerics;

namespace DetourDance.GPULib
{
    public interface GPUSpatialIndex3DParams
    {
        float stage1Rect { get; }
        float stage2X { get; }
        uint stride { get; }
        uint dictSz { get; }
        int oxyzSz { get; }
        int querySz { get; }
        int maxRetries { get; }
        uint h1 { get; }
        uint h2 { get; }
        int stages { get; }
    }

    public interface IAggregate<TAggregate, TIndexed>
        where TAggregate : unmanaged
        where TIndexed : unmanaged
    {
        /// <summary>
        /// Takes the running aggregate A, one indexed item and the query point, and returns an
        /// aggregate of the same type.
        /// </summary>
        TAggregate Aggregate(TAggregate A, TIndexed what, Vector3 query);
    }

    public interface IDist<TDict, TType>
        where TDict : unmanaged
        where TType : unmanaged
    {
        /// <summary>
        /// Returns a float distance between dictionary entry dictk and a value of the searched
        /// type.
        /// </summary>
        float Dist(TDict dictk, TType what);
    }
}
