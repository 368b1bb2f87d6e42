using DetourCore.Types;

namespace DetourCore.Algorithms
{
    /// <summary>Relaxes keyframe poses over the registered keyframe pairs.</summary>
    public static class GraphOptimizer
    {
        public static bool Use = false;
        /// <summary>What the optimizer fits: "t" translation, "r" rotation, "tr" both.</summary>
        public static string objfun = "tr";
        public static int iterN;
        public static double OPS;
        public static double iterationTime;
        public static string state = "idle";

        internal static readonly RegPairContainer edges = new();

        public static void Clear()
        {
            edges.Clear();
            state = "cleared";
        }
    }
}
