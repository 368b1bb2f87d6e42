using DetourCore.CartDefinition;
using DetourCore.Types;
using static DetourCore.CartDefinition.LayoutDefinition;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Couples what every positioning source commits into the one cart pose
    /// (<see cref="CartLocation.latest"/>): a constant-velocity state per axis, corrected by each
    /// commit in proportion to its strength, with jumps discarded up to guru.TCMaxBadEdges times in a row.
    /// </summary>
    public static class TightCoupler
    {
        /// <summary>An external positioning record, as an external source sends it.</summary>
        public class ExternalFeed
        {
            public string name;
            public long counter;
            public bool hasTranslation, hasRotation, is3D, is2D, integrated, toRemap;
            public long startingTick;
            public float x, y, z, th, pitch, roll;
        }

        /// <summary>A relative motion (dx, dy, dth) from frameSrc to frameDst, measured by commiter.</summary>
        public class TCEdge
        {
            public string commiter;
            public Keyframe frameSrc, frameDst;
            public float dx, dy, dth;
            public float strength;
        }

        /// <summary>Coupled state per axis: position (mm, degrees) and velocity (m/s, degrees/s); null until the first commit.</summary>
        public static double[] ixs, iys, iths;
        public static string computeStat = "idle";
        public static bool discarding;
        public static string CouplingScores = "";

        static readonly object sync = new();
        static long lastTime;
        static int badEdges;
        static readonly Dictionary<string, float> scores = new();
        static readonly Dictionary<int, Keyframe> keyframes = new();
        static readonly List<TCEdge> edges = new();

        /// <summary>Hands a feed to the external position source waiting under <paramref name="name"/>.</summary>
        public static void PostExternalFeed(ExternalFeed feed, string name)
        {
            if (!ExternPosition.map.TryGetValue(name, out var n)) return;
            lock (n.notifier)
            {
                n.payload = feed;
                Monitor.PulseAll(n.notifier);
            }
        }

        /// <summary>Records a keyframe a component anchors its commits on.</summary>
        public static void InformKF(Component comp, Keyframe kf)
        {
            lock (sync) keyframes[kf.id] = kf;
        }

        /// <summary>Records a relative motion between two keyframes; at most 1000 are kept.</summary>
        public static void Add(TCEdge edge, Keyframe dst, bool fixSrc, bool fixDst)
        {
            lock (sync)
            {
                keyframes[dst.id] = dst;
                edges.Add(edge);
                if (edges.Count > 1000) edges.RemoveAt(0);
            }
        }

        /// <summary>Commits the cart at rel in the reference keyframe's frame, as comp measured it at st_time; returns that pose.</summary>
        public static Tuple<float, float, float> CommitRelative(Component comp, Keyframe reference, Tuple<float, float, float> rel, long st_time)
        {
            var pose = LessMath.Transform2D(reference.Get2dP, rel);
            CommitLocation(comp, new Location(new Frame())
            {
                x = pose.Item1, y = pose.Item2, th = pose.Item3, st_time = st_time, reference = reference,
            });
            return pose;
        }

        /// <summary>
        /// Commits a location measured by <paramref name="comp"/>; returns the coupled location, or
        /// null and the reason the commit was refused.
        /// </summary>
        public static (Location, string) CommitLocation(Component comp, Location loc)
        {
            var guru = Configuration.conf.guru;
            lock (sync)
            {
                if (G.paused) return (null, "paused");
                bool absolute = loc.reference != null && (loc.reference.labeledXY || loc.reference.labeledTh);
                if (ixs == null || !Configuration.conf.useTC)
                    return Apply(comp, loc, 1);

                // a commit measured before the last one is not extrapolated to
                double dt = Math.Max(0, loc.st_time - lastTime) / 1000.0;
                double px = ixs[0] + ixs[1] * 1000 * dt, py = iys[0] + iys[1] * 1000 * dt, pth = iths[0] + iths[1] * dt;
                double jump = Math.Sqrt((loc.x - px) * (loc.x - px) + (loc.y - py) * (loc.y - py));
                if (!absolute && jump > 10 * Math.Sqrt(guru.TCVarMax) && badEdges < guru.TCMaxBadEdges)
                {
                    badEdges++;
                    discarding = true;
                    computeStat = $"discarded {comp.name}: jump {jump:0}mm ({badEdges}/{guru.TCMaxBadEdges})";
                    return (null, $"discarded: jump {jump:0}mm");
                }
                double k = absolute ? 1 : Math.Clamp(loc.strength * loc.fitW * (1 - guru.TCKalmanUseCurrentFac), 0, 1);
                var fused = new Location(new Frame())
                {
                    x = (float)(px + k * (loc.x - px)),
                    y = (float)(py + k * (loc.y - py)),
                    th = (float)(pth + k * DeltaTh(pth, loc.th)),
                    st_time = loc.st_time, l_step = loc.l_step, reference = loc.reference,
                };
                return Apply(comp, fused, k);
            }
        }

        static double DeltaTh(double from, double to) => ((to - from) % 360 + 540) % 360 - 180;

        static (Location, string) Apply(Component comp, Location loc, double k)
        {
            double dt = (loc.st_time - lastTime) / 1000.0;
            loc.th = LessMath.normalizeTh(loc.th);
            if (ixs == null) { ixs = new double[2]; iys = new double[2]; iths = new double[2]; }
            else if (dt > 0.005)
            {
                // velocities smoothed over the commits, each at least 5 ms after the last
                ixs[1] = (ixs[1] + (loc.x - ixs[0]) / 1000 / dt) / 2;
                iys[1] = (iys[1] + (loc.y - iys[0]) / 1000 / dt) / 2;
                iths[1] = (iths[1] + DeltaTh(iths[0], loc.th) / dt) / 2;
            }
            (ixs[0], iys[0], iths[0]) = (loc.x, loc.y, loc.th);
            lastTime = Math.Max(lastTime, loc.st_time);
            badEdges = 0;
            discarding = false;
            CartLocation.latest = new CartLocation { x = loc.x, y = loc.y, th = loc.th, st_time = loc.st_time, l_step = loc.l_step };
            scores[comp.name] = (float)k;
            CouplingScores = string.Join(", ", scores.Select(p => $"{p.Key}:{p.Value:0.00}"));
            computeStat = $"{comp.name} committed {loc.x:0.0},{loc.y:0.0},{loc.th:0.00} (gain {k:0.00}), {keyframes.Count} kfs, {edges.Count} edges";
            return (loc, null);
        }

        /// <summary>Drops the coupled state; <paramref name="then"/> runs once the coupler is clear.</summary>
        public static void Reset(Action then = null)
        {
            lock (sync)
            {
                ixs = iys = iths = null;
                badEdges = 0;
                discarding = false;
                scores.Clear();
                keyframes.Clear();
                edges.Clear();
                CouplingScores = "";
                computeStat = "reset";
                then?.Invoke();
            }
        }
    }
}
