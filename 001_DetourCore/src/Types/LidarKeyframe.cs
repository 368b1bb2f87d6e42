using System.Collections.Concurrent;
using System.Numerics;
using CycleGUI;
using CycleGUI.API;
using DetourCore.LocatorTypes;
using DetourCore.UI;

namespace DetourCore.Types
{
    /// <summary>
    /// A 2D lidar keyframe of a <see cref="LidarMap"/>: its points pc (mm, own frame) and ths, the
    /// free range (mm) per bearing in 128 bins of its own frame.
    /// </summary>
    public class LidarKeyframe : Keyframe
    {
        public const int ThBins = 128;

        public Vector2[] pc = Array.Empty<Vector2>();
        public float[] ths = new float[ThBins];

        /// <summary>Every keyframe shown in the workspace, by id.</summary>
        public static ConcurrentDictionary<int, LidarKeyframe> map = new();

        public override string prefix => "lkf_";

        PutHandleIcon handle;
        Misc.Plain2dPointIndex index;

        /// <summary>The points as a spatial index, for registering against this keyframe.</summary>
        public Misc.Plain2dPointIndex Index => index ??= new Misc.Plain2dPointIndex(pc);

        public static int Bin(float bearingRad)
        {
            int b = (int)(bearingRad / Math.PI * 64 + 64);
            return b - (int)Math.Floor(b / (double)ThBins) * ThBins;
        }

        /// <summary>Sets ths from pc: in each bearing bin, the distance to the nearest point.</summary>
        public void ComputeThs()
        {
            var t = new float[ThBins];
            foreach (var p in pc)
            {
                int b = Bin(MathF.Atan2(p.Y, p.X));
                float d = p.Length();
                if (t[b] == 0 || d < t[b]) t[b] = d;
            }
            ths = t;
        }

        /// <summary>Shows the keyframe as a handle in the workspace.</summary>
        public override void NotifyPropertyChanged()
        {
            handle = Workspace.AddProp(new PutHandleIcon
            {
                name = $"H_{prefix}{id}",
                position = new Vector3(x / 1000, y / 1000, 0),
                color = labeledXY || labeledTh ? System.Drawing.Color.Gold : System.Drawing.Color.DeepSkyBlue,
                bgColor = System.Drawing.Color.Transparent,
                icon = labeledXY || labeledTh ? "\uf329" : "\uf1b2",
            });
            map[id] = this;
            DetourUI.NotifyHandleAdded();
        }

        /// <summary>Moves the handle to the keyframe's current pose.</summary>
        public void UpdateHandle()
        {
            handle?.Transform(new TransformObject
            {
                coord = TransformObject.Coord.GL_WORLD,
                pos = new Vector3(x / 1000, y / 1000, 0),
                quat = Quaternion.CreateFromYawPitchRoll(0, 0, th / 180 * MathF.PI)
            });
        }
    }
}
