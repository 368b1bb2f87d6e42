namespace DetourCore.Algorithms
{
    /// <summary>
    /// Couples what every positioning source commits into the one cart pose
    /// (<see cref="CartLocation.latest"/>).
    /// </summary>
    public static class TightCoupler
    {
        /// <summary>Coupled state per axis: position and velocity (per second) of x, y and th; null until the first commit.</summary>
        public static double[] ixs, iys, iths;
        public static string computeStat = "idle";
        public static bool discarding;
        public static string CouplingScores = "";

        /// <summary>Drops the coupled state; <paramref name="then"/> runs once the coupler is clear.</summary>
        public static void Reset(Action then = null)
        {
            lock (sync)
            {
                ixs = iys = iths = null;
                discarding = false;
                CouplingScores = "";
                computeStat = "reset";
                then?.Invoke();
            }
        }

        static readonly object sync = new();
    }
}
