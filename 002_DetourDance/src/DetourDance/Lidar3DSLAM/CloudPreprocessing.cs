/*
 * Declares the stages of 3D lidar cloud handling: per-point labels, a preprocessor, a motion prior
 * between two frames, and a projection of a preprocessed cloud to 2D that can be turned into a
 * lidar frame.
 */
using System.Numerics;
using DetourCore.Algorithms;

namespace DetourDance.Lidar3DSLAM
{
    /// <summary>
    /// Backed by a byte, so a label array costs one byte per point; 0 means Unknown.
    /// </summary>
    public enum CloudPointLabel : byte
    {
        Unknown = 0,
        Noise = 1,
        Dynamic = 2,
        Movable = 3,
        StaticRef = 4,
        Ground = 5,
        HorizontalPlane = 6,
        VerticalStructure = 7,
    }

    public interface ICloudPreprocessor3D
    {
        CloudPreprocessResult Preprocess(Vector3[] points, CloudPointLabel[] labels = null, float[] confidence = null);
    }

    public interface ILidar3DMotionPrior
    {
        /// <summary>
        /// The bool reports whether a delta between the two counter and time stamps was available,
        /// and delta carries the result.
        /// </summary>
        bool TryGetDelta(long fromCounter, long toCounter, long fromTime, long toTime, out QT_Transform delta);
    }

    public interface IProjection3DTo2D
    {
        Projection2DResult Project(CloudPreprocessResult cloud);
        DetourCore.CartDefinition.Lidar.LidarFrame ToLidarFrame(Projection2DResult projection, long counter = 0);
    }
}
