/*
 * Tracks the cart from a down-facing camera. Each frame's crop is registered against a reference
 * crop through RegCore, and the result is reported to TightCoupler as a pose relative to that
 * reference. A loop thread, started once by Start, picks the configured camera and waits for new
 * frames. It predicts each frame's offset from the last frame-to-frame motion and converts between
 * crop pixels and cart motion with FromPixels and ToPixels. The reference is renewed on a new
 * placement, on loss of tracking and past the reference's thresholds. Each new reference also goes
 * to the configured ground-texture map when that map is started.
 */
using System.Reflection;
using DetourCore.CartDefinition;
using DetourCore.LocatorTypes;
using DetourCore.Types;
using LessokajiProtect;
using static DetourCore.CartDefinition.Camera;
using static DetourCore.LessMath;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Names the down camera to read and the positioning entry that receives new references.
    /// CreateInstance ties the odometry back to these settings.
    /// </summary>
    [OdometrySettingType(Name = "地面纹理", setting = typeof(GroundTexVOSettings))]
    [LessokajiWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Ground Texture", locale = "en")]
    public class GroundTexVOSettings : Odometry.OdometrySettings
    {
        public string camName = "downcam";
        public string correlatedMap = "ground";

        protected override Odometry CreateInstance() => new GroundTexVO { vset = this };
    }

    /// <summary>
    /// Visual odometry over the down camera's ground texture: each frame is registered against the
    /// reference keyframe, which moves on when the cart has moved past the keyframe's thresholds;
    /// every reference goes to the correlated ground-texture map.
    /// </summary>
    public class GroundTexVO : Odometry
    {
        public GroundTexVOSettings vset;
        public bool pause;
        /// <summary>
        /// The keyframe that frames are registered against; null makes the loop anchor a new one on
        /// the next frame.
        /// </summary>
        public GroundTexKeyframe reference;
        /// <summary>The placement (G.Placements) this tracker last anchored on.</summary>
        int anchored;

        [StatusMember(Name = "使用相机")]
        public string usingCamera;
        [StatusMember(Name = "相机切换")]
        public string cameraSwitchState = "/";
        [StatusMember(Name = "状态")]
        public string status = DaltaRel.Names.T17();
        [StatusMember(Name = "置信度")]
        public float score;
        [StatusMember(Name = "帧数")]
        public long frames;

        /// <summary>
        /// Both are set only by SelectCamera on the loop thread, and rc is kept and reinitialised
        /// across camera switches.
        /// </summary>
        DownCamera cam;
        RegCore rc;

        [LicenseOrBlock]
        public override void Start()
        {
            // Nothing further happens when Protection.Pass returns false. started is set only
            // after the check passes, so a later Start runs the check again.
            if (!Protection.Pass(MethodBase.GetCurrentMethod(), vset.name, s => status = s, "GTVO-" + vset.name)) return;
            if (started) return;
            started = true;
            new Thread(Loop) { Name = "GroundTexVO-" + vset.name, IsBackground = true }.Start();
        }

        /// <summary>Moves the odometry to another down camera once that camera delivers frames.</summary>
        [MethodMember(Name = "切换相机")]
        public void SwitchCamera(string camera) => vset.camName = camera;

        static readonly Tuple<float, float, float> Zero = Tuple.Create(0f, 0f, 0f);

        /// <summary>Camera-frame motion (mm, degrees) from a registration result in crop pixels.</summary>
        internal static Tuple<float, float, float> FromPixels(DownCamera cam, float X, float Y, float th)
        {
            // s is millimetres per crop pixel: a viewfieldX of 160 on the 320 px crop gives 0.5.
            float s = cam.viewfieldX / RegCore.AlgoSize;
            var mount = Tuple.Create(cam.x, cam.y, cam.th);
            // A shift of X columns and Y rows becomes camera motion (-Y*s, X*s, th), so rows run
            // against the camera's x axis and columns along its y. Composing mount, then that
            // motion, then the mount's inverse turns it into cart motion. At 0.5 mm/px, X = 10 and
            // Y = 0 give (0, 5, th) before the mount is applied.
            return Transform2D(Transform2D(mount, Tuple.Create(-Y * s, X * s, th)), SolveTransform2D(mount, Zero));
        }

        /// <summary>The inverse of <see cref="FromPixels"/>: a cart-frame motion as crop pixels.</summary>
        internal static (float X, float Y, float th) ToPixels(DownCamera cam, Tuple<float, float, float> rel)
        {
            float s = cam.viewfieldX / RegCore.AlgoSize;
            var mount = Tuple.Create(cam.x, cam.y, cam.th);
            // Runs FromPixels backwards: it composes the mount's inverse, the cart motion and then
            // the mount, and turns x and y back into columns (c.Item2 / s) and rows (-c.Item1 /
            // s).
            var c = Transform2D(Transform2D(SolveTransform2D(mount, Zero), rel), mount);
            return (c.Item2 / s, -c.Item1 / s, c.Item3);
        }

        /// <summary>
        /// Called on every loop turn, which is how SwitchCamera takes effect. While the named
        /// camera is missing or has no frame yet, the old camera stays in use.
        /// </summary>
        void SelectCamera()
        {
            if (usingCamera == vset.camName) return;
            if (Configuration.conf.layout.FindByName(vset.camName) is not DownCamera next)
            {
                cameraSwitchState = $"no down camera named {vset.camName}";
                return;
            }
            var st = next.GetStatus<CameraStat>();
            if (st.ObtainFrameBW() == null)
            {
                cameraSwitchState = $"waiting for a frame of {vset.camName}";
                return;
            }
            cam = next;
            // The core is reinitialised for the new camera's image size and mesh, and st.rc shares
            // it with that camera's status.
            if (rc == null) rc = new RegCore(cam);
            else rc.Init(cam);
            st.rc = rc;
            usingCamera = cam.name;
            // The old reference crop comes from the previous camera. Clearing it makes the next
            // frame anchor at the cart's latest pose.
            reference = null;
            cameraSwitchState = "using " + cam.name;
        }

        /// <summary>The tracking thread: registers each camera frame on the reference and commits the pose.</summary>
        internal void Loop()
        {
            // rel is the last frame's pose relative to the reference and motion is the last
            // frame-to-frame step; composed, they predict the next frame.
            Tuple<float, float, float> rel = Zero, motion = Zero;
            long lastCounter = -1;
            while (true)
            {
                SelectCamera();
                if (cam == null)
                {
                    Thread.Sleep(50);
                    continue;
                }
                var st = cam.GetStatus<CameraStat>();
                CameraFrame frame;
                // Frames are told apart by counter. When nothing new has arrived the thread waits
                // up to 200 ms for a pulse, and continue then reruns camera selection.
                lock (st.notify)
                {
                    frame = st.ObtainFrameBW();
                    if (frame == null || frame.counter == lastCounter)
                    {
                        Monitor.Wait(st.notify, 200);
                        continue;
                    }
                }
                // The counter is stored before the pause check, so frames that arrive while paused
                // are skipped rather than registered later.
                lastCounter = frame.counter;
                if (pause) continue;
                frames++;
                var crop = rc.Crop(frame.pixel);
                // A changed G.Placements means the cart was placed anew. This frame becomes the
                // reference at the latest cart location, and both motions reset.
                if (reference == null || anchored != G.Placements)
                {
                    anchored = G.Placements;
                    (rel, motion) = (Zero, Zero);
                    NewReference(crop, CartLocation.latest.Get2dP, frame.st_time);
                    continue;
                }
                var pd = Transform2D(rel, motion);
                var prior = ToPixels(cam, pd);
                // The search is limited to 5 degrees and 120 crop pixels around the prediction;
                // the raw frame goes only to the shadow comparison.
                var r = rc.Reg(reference.CroppedImage, crop, true, prior.X, prior.Y, prior.th, 5, 120, frame.pixel);
                // far off the prediction (frames missed, say): searched again without it
                if (r.score < RegCore.AcceptConf)
                    r = rc.Reg(reference.CroppedImage, crop, false, 0, 0, 0, 0, 0, frame.pixel);
                score = r.score;
                if (anchored != G.Placements) continue; // placed meanwhile: the next frame anchors there
                if (r.score < RegCore.AcceptConf)
                {
                    status = $"lost: confidence {r.score:0.0}, going on from the prediction";
                    // When tracking is lost, the reference moves to the predicted pose (the
                    // reference pose composed with pd) and motion is kept, so the next frame is
                    // still predicted from the last known step.
                    NewReference(crop, Transform2D(reference.Get2dP, pd), frame.st_time);
                    rel = Zero;
                    continue;
                }
                var nrel = FromPixels(cam, r.X, r.Y, r.th);
                // The step from the previous frame to this one: the inverse of rel composed with
                // nrel.
                motion = SolveTransform2D(rel, nrel);
                rel = nrel;
                // CommitRelative takes the pose relative to the reference and returns the cart
                // pose that a new reference would start from.
                var pose = TightCoupler.CommitRelative(cam, reference, rel, frame.st_time);
                status = $"tracking on {reference.id}";
                // The thresholds come from the reference keyframe. rel resets because the new
                // reference sits at this frame's pose, while motion carries over.
                if (MathF.Sqrt(rel.Item1 * rel.Item1 + rel.Item2 * rel.Item2) > reference.translationThres() || Math.Abs(rel.Item3) > reference.rotationThres())
                {
                    NewReference(crop, pose, frame.st_time);
                    rel = Zero;
                }
            }
        }

        void NewReference(byte[] crop, Tuple<float, float, float> pose, long time)
        {
            // The keyframe keeps the crop as its image and this odometry as its source.
            var kf = new GroundTexKeyframe { x = pose.Item1, y = pose.Item2, th = pose.Item3, st_time = time, CroppedImage = crop, source = this };
            TightCoupler.InformKF(cam, kf);
            reference = kf;
            // Without a started GroundTexMap under correlatedMap, the keyframe serves only as this
            // tracker's reference.
            if (Configuration.conf.positioning.FirstOrDefault(p => p.name == vset.correlatedMap) is GroundTexMapSettings ms
                && ms.GetInstance() is GroundTexMap map && map.started)
                map.Commit(kf, cam, rc);
        }
    }
}
