using DetourCore.Misc;
using static DetourCore.CartDefinition.Camera;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Ground-texture image registration of one camera on <see cref="AlgoSize"/>-square grey
    /// crops, on the CPU core. When guru.shadowRegCore names a backend, every registration is
    /// also handed to a <see cref="RegCoreShadow"/> running that backend, which reports how the two agree.
    /// </summary>
    public class RegCore
    {
        public const int AlgoSize = 320;
        /// <summary>Confidence from which a registration is accepted.</summary>
        public const float AcceptConf = 17;

        /// <summary>Name of the registration backend in use.</summary>
        public const string Type = "cpu";

        static RegCoreShadow shadow;
        static readonly object shadowSync = new();

        public static string ShadowStat => shadow?.Report();

        public static Dictionary<string, object> ShadowSnapshots() => shadow?.Snapshot();

        /// <summary>A registration core by backend name, null for an unknown name.</summary>
        static IShadowRegCore Backend(string name) => name == Type ? new CpuRegCore() : null;

        readonly IShadowRegCore core = new CpuRegCore();
        byte[] lastTemplate;

        public RegCore(DownCamera cam) => Init(cam);

        /// <summary>(Re)initialises with the camera's image size and undistortion mesh.</summary>
        public void Init(DownCamera cam)
        {
            var st = cam.GetStatus<CameraStat>();
            lock (core)
            {
                core.Init(st.width, st.height, cam.meshX, cam.meshY);
                lastTemplate = null;
            }
            var backend = Configuration.conf.guru.shadowRegCore;
            if (string.IsNullOrEmpty(backend)) return;
            lock (shadowSync)
            {
                if (shadow == null)
                {
                    var b = Backend(backend);
                    if (b == null)
                    {
                        Diagnosis.Post($"no registration backend named '{backend}' for the shadow");
                        return;
                    }
                    shadow = new RegCoreShadow(b, backend, Configuration.conf.guru.shadowRegCoreDepth);
                }
                shadow.MirrorInit(st.width, st.height, cam.meshX, cam.meshY);
            }
        }

        /// <summary>The registration crop of a raw grey capture.</summary>
        public byte[] Crop(byte[] raw)
        {
            lock (core) return core.Crop(raw, 2);
        }

        /// <summary>Registers compared against template (see <see cref="CpuRegCore"/> for the result's frame).</summary>
        public (float X, float Y, float th, float score) Reg(byte[] template, byte[] compared, bool withPos,
            float x, float y, float th, float thRange, float xyRange, byte[] raw = null)
        {
            (float X, float Y, float th, float score) r;
            lock (core)
            {
                if (template != lastTemplate)
                {
                    core.Load(template, 0);
                    core.Preprocess(0, 0);
                    core.Set(0);
                    lastTemplate = template;
                }
                core.Load(compared, 1);
                core.Preprocess(1, 1);
                r = core.Reg(1, withPos, x, y, th, thRange, xyRange);
            }
            shadow?.Post(template, compared, withPos, x, y, th, thRange, xyRange, r.X, r.Y, r.th, r.score,
                Configuration.conf.guru.shadowRegCoreCrop ? raw : null);
            return r;
        }
    }
}
