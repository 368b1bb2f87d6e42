using System.Numerics;
using System.Reflection;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.Misc;
using FundamentalLib;
using LessokajiProtect;
using static DetourCore.CartDefinition.LayoutDefinition;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance;

/// <summary>A 3D lidar scan: the readings in acquisition order, their points (mm), which are usable (rawOK != 0), and the corrected points.</summary>
public class Lidar3DFrame : DetourCore.Types.Frame
{
    public Lidar3D.LidarPoint3D[] rawAZD;
    public Vector3[] rawXYZ;
    public byte[] rawOK;
    public Vector3[] corrected;
}

/// <summary>
/// A 3D lidar: reads its device's frames from shared memory named after the component: a frame
/// counter and a point count (int each), then per point azimuth and altitude (degrees), distance
/// (mm) and intensity as floats.
/// </summary>
[ComponentType(Name = "3D雷达")]
[DocumentTranslation(locale = "en", Name = "3D Lidar")]
public class Lidar3D : Component
{
    public struct LidarPoint3D
    {
        public float azimuth, altitude, d, intensity;
    }

    public class Lidar3DStat : ComponentStat
    {
        [StatusMember(Name = "状态")]
        public string status = DaltaRel.Names.T3();
        [StatusMember(Name = "帧号")]
        public long lidar_tick;
        [StatusMember(Name = "帧间隔ms")]
        public double interval;
        [StatusMember(Name = "点数")]
        public int points;
        [StatusMember(Name = "录制")]
        public string recording = "/";
        public Lidar3DFrame lastCapture;
        /// <summary>Pulsed after every frame.</summary>
        public object notify = new();
        public Thread th;
    }

    public const int MaxPoints = 1 << 16;

    public override ComponentStat status { get; set; } = new Lidar3DStat();
    Lidar3DStat stat => (Lidar3DStat)status;
    BinaryWriter recorder;

    [MethodMember(Name = "捕捉")]
    [DocumentTranslation(Name = "Capture", locale = "en")]
    [LicenseOrBlock]
    public void capture()
    {
        if (!Protection.Pass(MethodBase.GetCurrentMethod(), name, s => stat.status = s, "L3D-" + name)) return;
        if (stat.th != null && stat.th.IsAlive)
        {
            DetourCore.Debug.D.Toast(DaltaRel.Names.T1());
            return;
        }
        stat.status = DaltaRel.Names.T2();
        stat.th = new Thread(CaptureLoop) { Name = "Lidar3D-" + name, IsBackground = true };
        stat.th.Start();
    }

    /// <summary>The capture thread: reads the device's frames and hands each on to the status, where its consumers take it.</summary>
    internal void CaptureLoop()
    {
        var dobj = new DObject(name, 8 + 16 * MaxPoints);
        var read = dobj.Reader(0, 8 + 16 * MaxPoints);
        Diagnosis.Post(name + DaltaRel.Names.T4(), "L3D-" + name);
        long last = G.watch.TimeStampMillis;
        while (true)
        {
            dobj.Wait();
            var bytes = read();
            int n = Math.Min(BitConverter.ToInt32(bytes, 4), MaxPoints);
            var f = new Lidar3DFrame
            {
                counter = BitConverter.ToInt32(bytes, 0), st_time = G.watch.TimeStampMillis + time_bias_ms,
                rawAZD = new LidarPoint3D[n], rawXYZ = new Vector3[n], rawOK = new byte[n],
            };
            for (int i = 0; i < n; i++)
            {
                var p = f.rawAZD[i] = new LidarPoint3D
                {
                    azimuth = BitConverter.ToSingle(bytes, 8 + i * 16), altitude = BitConverter.ToSingle(bytes, 12 + i * 16),
                    d = BitConverter.ToSingle(bytes, 16 + i * 16), intensity = BitConverter.ToSingle(bytes, 20 + i * 16),
                };
                float az = p.azimuth / 180 * MathF.PI, al = p.altitude / 180 * MathF.PI;
                f.rawXYZ[i] = new Vector3(p.d * MathF.Cos(al) * MathF.Cos(az), p.d * MathF.Cos(al) * MathF.Sin(az), p.d * MathF.Sin(al));
                f.rawOK[i] = (byte)(p.d > 0 ? 1 : 0);
            }
            f.corrected = f.rawXYZ;
            lock (this)
            {
                recorder?.Write(bytes, 0, 8 + 16 * n);
                recorder?.Flush(); // each frame reaches the file whole: the recording is never closed
            }
            var now = G.watch.TimeStampMillis;
            lock (stat.notify)
            {
                stat.interval = now - last;
                stat.lidar_tick++;
                stat.points = n;
                stat.lastCapture = f;
                stat.status = DaltaRel.Names.T1();
                Monitor.PulseAll(stat.notify);
            }
            last = now;
        }
    }

    /// <summary>Records every following frame, as the device wrote it, to {name}-{time}.l3d.</summary>
    [MethodMember(Name = "录制")]
    [DocumentTranslation(Name = "Record", locale = "en")]
    [LicenseOrBlock]
    public void StartRecording()
    {
        if (!Protection.Pass(MethodBase.GetCurrentMethod(), name, s => stat.recording = s, "L3D-" + name)) return;
        lock (this)
        {
            if (recorder != null) return;
            var fn = $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.l3d";
            recorder = new BinaryWriter(File.Create(fn));
            stat.recording = fn;
        }
    }
}
