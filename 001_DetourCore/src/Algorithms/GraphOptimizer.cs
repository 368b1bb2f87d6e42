/*
 * Relaxes keyframe poses toward what the registered pairs of the lidar maps imply, on a background
 * thread that the static constructor starts the first time the class is used. Each pass reads the
 * pairs of every LidarMap among the configured positioning entries. From each pair it derives one
 * implied pose for each of the pair's two keyframes, then moves each keyframe part of the way
 * toward the mean of its implied poses. Use turns the passes on and off, and state, iterN, OPS and
 * iterationTime report on the last pass.
 */
using System.Diagnostics;
using DetourCore.LocatorTypes;
using DetourCore.Types;
using static DetourCore.LessMath;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Relaxes the keyframe poses of the maps over their registered pairs while <see cref="Use"/>
    /// is on: each unlabeled keyframe moves halfway to the mean of the poses its pairs imply.
    /// </summary>
    public static class GraphOptimizer
    {
        public static bool Use = false;
        /// <summary>What the optimizer fits: "t" translation, "r" rotation, "tr" both.</summary>
        public static string objfun = "tr";
        public static int iterN;
        public static double OPS;
        public static double iterationTime;
        public static string state = "off";

        /// <summary>
        /// Runs once, on first access to the class. The background thread it starts checks Use
        /// every 5 ms while it is on and every 100 ms while it is off.
        /// </summary>
        static GraphOptimizer()
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(Use ? 5 : 100);
                    if (!Use) { state = "off"; continue; }
                    // An exception in a pass only sets state; the loop goes on and tries again
                    // after the next sleep.
                    try { Iterate(); }
                    catch (Exception ex) { state = "error: " + ex.Message; }
                }
            }) { Name = "GraphOptimizer", IsBackground = true }.Start();
        }

        static IEnumerable<SLAMMap> Maps() => Configuration.conf.positioning.ToArray().Select(p => p.GetInstance()).OfType<SLAMMap>();

        static RegPair[] Edges() => Maps().OfType<LidarMap>().SelectMany(m => m.pairs.Dump()).ToArray();

        static void Iterate()
        {
            var edges = Edges();
            if (edges.Length == 0) { state = "no edges"; return; }
            var tic = Stopwatch.GetTimestamp();
            // All implied poses are gathered before any keyframe moves, so every update in a pass
            // works from the poses as they stood when the pass began.
            var implied = new Dictionary<Keyframe, List<Tuple<float, float, float>>>();
            void Imply(Keyframe k, Tuple<float, float, float> pose)
            {
                if (!implied.TryGetValue(k, out var l)) implied[k] = l = new();
                l.Add(pose);
            }
            foreach (var e in edges)
            {
                var d = Tuple.Create(e.dx, e.dy, e.dth);
                // A pair's (dx, dy, dth) is the compared keyframe relative to the template.
                // Composed onto the template it gives where compared should be. Its inverse,
                // solved against the origin and composed onto compared, gives where template
                // should be.
                Imply(e.compared, Transform2D(e.template.Get2dP, d));
                Imply(e.template, Transform2D(e.compared.Get2dP, SolveTransform2D(d, Tuple.Create(0f, 0f, 0f))));
            }
            bool t = objfun.Contains('t'), r = objfun.Contains('r');
            float moved = 0;
            foreach (var (k, poses) in implied)
            {
                float mx = poses.Average(p => p.Item1) - k.x, my = poses.Average(p => p.Item2) - k.y;
                // Headings are averaged as differences normalised against the keyframe's own
                // heading, so values near ±180 do not cancel: k.th 179 with an implied -179 gives
                // a difference of 2, not -358.
                float mth = poses.Average(p => normalizeTh(p.Item3 - k.th));
                // labeledXY and labeledTh pin position or heading. A keyframe that is in no pair
                // never enters implied and keeps its pose.
                if (t && !k.labeledXY) { k.x += mx / 2; k.y += my / 2; moved = Math.Max(moved, MathF.Sqrt(mx * mx + my * my) / 2); }
                if (r && !k.labeledTh) { k.th = normalizeTh(k.th + mth / 2); moved = Math.Max(moved, Math.Abs(mth) / 2); }
            }
            iterN++;
            iterationTime = (Stopwatch.GetTimestamp() - tic) * 1000.0 / Stopwatch.Frequency;
            // Edges handled per second: 200 edges in 2 ms give 100000. The 1e-6 s floor keeps a
            // zero-length pass from dividing by zero.
            OPS = edges.Length / Math.Max(iterationTime / 1000, 1e-6);
            // Passes keep running after convergence; state only reports whether the largest
            // half-step fell below GOStopMvmt.
            state = moved < Configuration.conf.guru.GOStopMvmt ? "converged" : $"relaxing, largest move {moved:0.00}";
        }

        /// <summary>Drops every map's pairs.</summary>
        public static void Clear()
        {
            // Only the pairs and registration records are dropped; keyframe poses stay where
            // relaxation left them.
            foreach (var m in Maps().OfType<LidarMap>())
            {
                m.pairs.Clear();
                m.registered.Clear();
            }
            state = "cleared";
        }
    }
}
