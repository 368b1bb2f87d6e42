/*
 * Tracks the cart with one 2D lidar by ICP-registering each new scan against a reference keyframe
 * and committing the relative pose to TightCoupler. The loop thread waits for captures. It
 * corrects each scan with the last frame-to-frame motion, moves the points into the cart frame
 * through the lidar mount, and registers them starting from a constant-motion prediction.
 * References are renewed on a new placement or after enough travel, turn or loss of match quality.
 * Each one is passed to the correlated lidar map together with its link to the previous reference.
 */
using System.Numerics;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using DetourCore.LocatorTypes;
using DetourCore.Misc;
using DetourCore.Types;
using static DetourCore.LessMath;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Tracks the cart by registering each frame of its 2D lidar against a reference keyframe; the
    /// reference moves on every switchingDist, and each reference goes to the correlated map.
    /// </summary>
    public class LidarOdometry : Odometry
    {
        public LidarOdometrySettings lset;
        public bool pause;

        [StatusMember(Name = "状态")]
        public string status = DaltaRel.Names.T17();
        [StatusMember(Name = "配准分数")]
        public float score;
        [StatusMember(Name = "帧数")]
        public long frames;
        [StatusMember(Name = "关键帧数")]
        public int keyframes;

        public LidarKeyframe reference;
        /// <summary>The placement (G.Placements) this tracker last anchored on.</summary>
        int anchored;

        public override void Start()
        {
            if (started) return;
            started = true;
            new Thread(Loop) { Name = "LidarOdometry-" + lset.name, IsBackground = true }.Start();
        }

        static readonly Tuple<float, float, float> Zero = Tuple.Create(0f, 0f, 0f);

        /// <summary>
        /// The lidar is looked up once; if it is missing, the thread posts a diagnosis and ends.
        /// </summary>
        void Loop()
        {
            if (Configuration.conf.layout.FindByName(lset.lidar) is not Lidar2D lidar)
            {
                status = $"no 2D lidar named {lset.lidar}";
                Diagnosis.Post($"{lset.name}: {status}");
                return;
            }
            var stat = lidar.GetStatus<Lidar2DStat>();
            status = DaltaRel.Names.T63() + DaltaRel.Names.T64() + lidar.name;
            Tuple<float, float, float> rel = Zero, motion = Zero;
            LidarFrame frame = stat.lastCapture; // tracking starts with the next frame
            while (true)
            {
                // Frames are compared by reference. The wait has no timeout, so the loop idles
                // until the lidar pulses notify.
                lock (stat.notify)
                {
                    // a frame that came while the last one was registered is taken at once
                    if (stat.lastCapture == frame) Monitor.Wait(stat.notify);
                    frame = stat.lastCapture;
                }
                // A skipped frame still counts as the last one seen, so the next turn waits for a
                // newer capture.
                if (pause || frame?.original == null) continue;
                frames++;
                var mount = Tuple.Create(lidar.x, lidar.y, lidar.th);
                // Correct gets the last motion as its first argument and, only with
                // useFineCorrection, as its second. The mount's x, y and th then place each point
                // in the cart frame.
                var pts = frame.Correct(motion, lset.useFineCorrection ? motion : Zero)
                    .Select(p => { var t = Transform2D(mount, Tuple.Create(p.X, p.Y, 0f)); return new Vector2(t.Item1, t.Item2); }).ToArray();
                if (pts.Length < lset.minPointsAmount)
                {
                    status = $"too few points ({pts.Length})";
                    continue;
                }
                // A new placement makes this scan the reference at the latest cart location, with
                // no previous keyframe to link to.
                if (reference == null || anchored != G.Placements)
                {
                    anchored = G.Placements;
                    (rel, motion) = (Zero, Zero);
                    Switch(lidar, pts, CartLocation.latest.Get2dP, null, null);
                    continue;
                }

                var pd = Transform2D(rel, motion);
                // The ICP starting guess pd is the last relative pose composed with the last
                // frame-to-frame motion.
                var r = Registration2D.icp_register([new Reg2D { observed = pts, si = reference.Index }], pd, stage: "seq").result;
                score = r.score;
                if (anchored != G.Placements) continue; // placed meanwhile: the next frame anchors there
                // A weak match drops only this frame: rel, motion and reference stay, so the next
                // frame is predicted from the same state.
                if (r.score < lset.ScoreThres)
                {
                    status = $"registration score {r.score:0.00} below {lset.ScoreThres}";
                    continue;
                }
                var nrel = Tuple.Create(r.x, r.y, r.th);
                // The step from the previous frame to this one, kept for the next prediction and
                // for scan correction.
                motion = SolveTransform2D(rel, nrel);
                rel = nrel;
                var pose = TightCoupler.CommitRelative(lidar, reference, rel, frame.st_time);
                status = $"tracking on {reference.id}";
                // The reference is renewed past switchingDist, past a 45 degree turn, or when the
                // score is above ScoreThres but under GoodScore. The old reference and rel go
                // along so the map can link the two.
                if (Math.Sqrt(rel.Item1 * rel.Item1 + rel.Item2 * rel.Item2) > lset.switchingDist || Math.Abs(rel.Item3) > 45 || r.score < lset.GoodScore)
                {
                    Switch(lidar, pts, pose, reference, rel);
                    rel = Zero;
                }
            }
        }

        /// <summary>Makes the current scan the reference at <paramref name="pose"/> and hands it to the correlated map.</summary>
        void Switch(Lidar2D lidar, Vector2[] pts, Tuple<float, float, float> pose, LidarKeyframe prev, Tuple<float, float, float> fromPrev)
        {
            var kf = new LidarKeyframe { x = pose.Item1, y = pose.Item2, th = pose.Item3, pc = pts };
            kf.ComputeThs();
            TightCoupler.InformKF(lidar, kf);
            reference = kf;
            keyframes++;
            // The map takes the keyframe only when the entry named correlatedMap is a started
            // LidarMap. prev and fromPrev are null for an anchoring reference.
            if (Configuration.conf.positioning.FirstOrDefault(p => p.name == lset.correlatedMap) is LidarMapSettings ms
                && ms.GetInstance() is LidarMap { started: true } map)
                map.Take(kf, prev, fromPrev, lidar);
        }
    }
}
