using System.Numerics;
using System.Runtime.CompilerServices;

namespace DetourDance.GPULib;

/// <summary>
/// The level-1 cell a query point of <see cref="GPUSpatialIndex3D{TParams, TIndexed}"/> looks in:
/// the cell k whose k·stage1Rect is nearest along each axis, round(p / stage1Rect). GenDict stores
/// an item in its cell floor(q / stage1Rect) and in the next cell up along each axis, so cell k
/// holds the items of [(k-1)·stage1Rect, (k+1)·stage1Rect), centred on k·stage1Rect (where
/// VectorDictStage2 measures from), and a query finds every item within half a cell of it along
/// each axis.
/// </summary>
public struct VectorSloterR<TParams, TIndexed> : GPUSpatialIndex3D<TParams, TIndexed>.ISloter<Vector3>
    where TParams : unmanaged, GPUSpatialIndex3DParams
    where TIndexed : unmanaged
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public (int x, int y, int z) Hash(Vector3 what)
    {
        var x = (int)Math.Floor(what.X / default(TParams).stage1Rect + 0.5f);
        var y = (int)Math.Floor(what.Y / default(TParams).stage1Rect + 0.5f);
        var z = (int)Math.Floor(what.Z / default(TParams).stage1Rect + 0.5f);
        return (x, y, z);
    }
}
