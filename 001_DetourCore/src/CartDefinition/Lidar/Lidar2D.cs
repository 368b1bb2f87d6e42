using System.Numerics;
using System.Reflection;
using DetourCore.Misc;
using DetourCore.Types;
using FundamentalLib;
using LessokajiProtect;
using static DaltaRel.Names;
using static DetourCore.CartDefinition.LayoutDefinition;

namespace DetourCore.CartDefinition.Lidar
{
    /// <summary>
    /// A 2D lidar scan: the raw readings, the points in mm in the sensor frame (original), and the
    /// motion-corrected points.
    /// </summary>
    public class LidarFrame : Frame
    {
        public Lidar2D source;
        public Lidar2D.RawLidar[] raw;
        public Vector2[] original;
        public Vector2[] corrected;
        public Vector2[] originalReflex = Array.Empty<Vector2>();
        public Vector2[] correctedReflex = Array.Empty<Vector2>();

        /// <summary>
        /// Undoes the motion delta (x, y mm, th degrees) the sensor made during the sweep: point i
        /// was taken at fraction i/n of it and is moved into the frame of the sweep's end.
        /// </summary>
        public virtual Vector2[] Correct(Tuple<float, float, float> lastDelta, Tuple<float, float, float> delta) =>
            corrected = CorrectPoints(original, delta);

        public virtual Vector2[] CorrectReflex(Tuple<float, float, float> lastDelta, Tuple<float, float, float> delta) =>
            correctedReflex = CorrectPoints(originalReflex, delta);

        static Vector2[] CorrectPoints(Vector2[] pts, Tuple<float, float, float> d)
        {
            if (pts == null) return Array.Empty<Vector2>();
            var ret = new Vector2[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                float f = 1f * i / pts.Length, lth = f * d.Item3 / 180 * MathF.PI;
                float dcs = MathF.Cos(lth), dsn = MathF.Sin(lth);
                // the motion still to come after this point, in the frame already turned by f of it
                float tx = (d.Item1 * (1 - f)) * dcs + (d.Item2 * (1 - f)) * dsn;
                float ty = -(d.Item1 * (1 - f)) * dsn + (d.Item2 * (1 - f)) * dcs;
                float mth = -(d.Item3 * (1 - f)) / 180 * MathF.PI, mcs = MathF.Cos(mth), msn = MathF.Sin(mth);
                ret[i] = new Vector2(pts[i].X * mcs - pts[i].Y * msn + tx, pts[i].X * msn + pts[i].Y * mcs + ty);
            }
            return ret;
        }
    }

    public class Lidar2DStat : ComponentStat
    {
        [StatusMember(Name = "状态")]
        public string status = T61();
        [StatusMember(Name = "雷达帧号")]
        public long lidar_tick;
        [StatusMember(Name = "帧间隔ms")]
        public double interval;
        [StatusMember(Name = "有效点数")]
        public int validPoints;
        public LidarFrame lastCapture;
        /// <summary>Pulsed after every frame.</summary>
        public object notify = new();
        public Thread th;
    }

    [ComponentType(Name = "2D雷达")]
    [LessokajiWeaverUtilities.Utilities.I18N.DocumentTranslation(locale = "en", Name = "2D Lidar")]
    public class Lidar2D : Component
    {
        /// <summary>One range reading: distance d (mm, 0 = none) at bearing th (degrees) in the sensor frame.</summary>
        public struct RawLidar
        {
            public float th;
            public float d;
        }

        /// <summary>Most readings one scan of the device's shared memory holds.</summary>
        public const int MaxReadings = 8192;

        public override ComponentStat status { get; set; } = new Lidar2DStat();
        Lidar2DStat stat => (Lidar2DStat)status;

        public bool useBilateralFilter = true;
        public bool useNormalization = true;

        DObject device;
        DObject.ReadDelegate reader;

        /// <summary>
        /// Opens the device's shared memory, named after the component: a scan counter and a
        /// reading count (int each), then (th, d) floats per reading.
        /// </summary>
        public virtual void InitReadLidar()
        {
            device = new DObject(name, 8 + 8 * MaxReadings);
            reader = device.Reader(0, 8 + 8 * MaxReadings);
        }

        /// <summary>Waits for the device's next scan and returns it.</summary>
        public virtual LidarFrame ReadLidar()
        {
            device.Wait();
            var bytes = reader();
            int n = Math.Min(BitConverter.ToInt32(bytes, 4), MaxReadings);
            var raw = new RawLidar[n];
            for (int i = 0; i < n; i++)
                raw[i] = new RawLidar { th = BitConverter.ToSingle(bytes, 8 + i * 8), d = BitConverter.ToSingle(bytes, 12 + i * 8) };
            return new LidarFrame { counter = BitConverter.ToInt32(bytes, 0), raw = raw };
        }

        /// <summary>Bearings into [-180, 180), readings in bearing order.</summary>
        static RawLidar[] Normalize(RawLidar[] raw) =>
            raw.Select(r => new RawLidar { th = LessMath.normalizeTh(r.th), d = r.d }).OrderBy(r => r.th).ToArray();

        /// <summary>
        /// Edge-keeping smoothing of the ranges: each reading becomes the mean of its neighbours
        /// (two each side) weighted by how near they are in order and in range (sigma 50 mm).
        /// </summary>
        static RawLidar[] Bilateral(RawLidar[] raw)
        {
            var ret = new RawLidar[raw.Length];
            for (int i = 0; i < raw.Length; i++)
            {
                ret[i] = raw[i];
                if (raw[i].d <= 0) continue;
                float sum = 0, w = 0;
                for (int j = Math.Max(0, i - 2); j <= Math.Min(raw.Length - 1, i + 2); j++)
                {
                    if (raw[j].d <= 0) continue;
                    float dd = raw[j].d - raw[i].d, wj = MathF.Exp(-(j - i) * (j - i) / 2f - dd * dd / 5000f);
                    sum += raw[j].d * wj;
                    w += wj;
                }
                ret[i].d = sum / w;
            }
            return ret;
        }

        [MethodMember(Name = "捕捉")]
        [LessokajiWeaverUtilities.Utilities.I18N.DocumentTranslation(Name = "Capture", locale = "en")]
        [LicenseOrBlock]
        public void capture()
        {
            if (!Protection.Pass(MethodBase.GetCurrentMethod(), name, s => stat.status = s, "L2D-" + name)) return;
            if (stat.th != null && stat.th.IsAlive)
            {
                Debug.D.Toast(T59());
                return;
            }
            stat.status = T60();
            stat.th = new Thread(CaptureLoop) { Name = "Lidar2D-" + name, IsBackground = true };
            stat.th.Start();
        }

        /// <summary>The capture thread: reads the device's frames and hands each on to the status, where the odometries take it.</summary>
        internal void CaptureLoop()
        {
            Diagnosis.Post(name + T31(), "L2D-" + name);
            if (!Protection.Pass(GetType().GetMethod(nameof(ReadLidar), Type.EmptyTypes), name, s => stat.status = s, "L2D-" + name)) return;
            InitReadLidar();
            long last = G.watch.TimeStampMillis;
            while (true)
            {
                try
                {
                    var frame = ReadLidar();
                    frame.source = this;
                    if (frame.original == null)
                    {
                        if (useNormalization) frame.raw = Normalize(frame.raw);
                        if (useBilateralFilter) frame.raw = Bilateral(frame.raw);
                    }
                    frame.original ??= frame.raw.Where(r => r.d > 0)
                        .Select(r => new Vector2(r.d * MathF.Cos(r.th / 180 * MathF.PI), r.d * MathF.Sin(r.th / 180 * MathF.PI))).ToArray();
                    var now = G.watch.TimeStampMillis;
                    frame.st_time = now + time_bias_ms;
                    lock (stat.notify)
                    {
                        stat.interval = now - last;
                        stat.lidar_tick++;
                        stat.validPoints = frame.original.Length;
                        stat.lastCapture = frame;
                        stat.status = T59();
                        Monitor.PulseAll(stat.notify);
                    }
                    last = now;
                }
                catch (Exception ex)
                {
                    stat.status = "error: " + ex.Message;
                    Diagnosis.Critical("[" + name + "] lidar loop exception: " + ex.Message, "L2D-" + name);
                    Thread.Sleep(100);
                }
            }
        }
    }
}
