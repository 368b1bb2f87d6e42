/*
 * Bundles observed 2D points with a spatial index and per-entry weights.
 */
using DetourCore.Misc;
using System.Numerics;

namespace DetourCore.Algorithms
{
    public class Reg2D
    {
        public Vector2[] observed;
        public SpatialIndex si;

        public float[] perWeight;
    }
}
