/*
 * Reads a 3D camera's point clouds on one background thread started by capture. The thread blocks
 * on the component's named buffer, parses each frame into a Camera3DFrame and publishes it in the
 * status under notify. It then pulses every waiter, so readers lock notify, wait, and take
 * lastCapture.
 */
using System.Numerics;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.Misc;
using FundamentalLib;
using static DetourCore.CartDefinition.LayoutDefinition;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance;

/// <summary>
/// A 3D camera: reads its device's point clouds from shared memory named after the component: a
/// frame counter and a point count (int each), then per point x, y, z (mm, camera frame) and
/// intensity as floats.
/// </summary>
[ComponentType(Name = "3D相机")]
[DocumentTranslation(locale = "en", Name = "3D Camera")]
public class Camera3D : Component
{
    public class Camera3DFrame : DetourCore.Types.Frame
    {
        public Vector3[] XYZs;
        public float[] intensity;
        /// <summary>Packed colours, where the device gives them.</summary>
        public uint[] colors;
    }

    public class Camera3DStat : ComponentStat
    {
        [StatusMember(Name = "状态")]
        public string status = DaltaRel.Names.T3();
        [StatusMember(Name = "帧号")]
        public long scanC;
        [StatusMember(Name = "点数")]
        public int points;
        public Camera3DFrame lastCapture;
        /// <summary>Pulsed after every frame.</summary>
        public object notify = new();
        public Thread th;
    }

    /// <summary>
    /// The buffer is an 8-byte header plus 16 bytes per point: 8 + 16 × 262144 = 4,194,312 bytes.
    /// </summary>
    public const int MaxPoints = 1 << 18;

    public override ComponentStat status { get; set; } = new Camera3DStat();
    Camera3DStat stat => (Camera3DStat)status;

    [MethodMember(Name = "捕捉")]
    [DocumentTranslation(Name = "Capture", locale = "en")]
    public void capture()
    {
        // While the reader thread is alive, a second capture only shows a toast.
        if (stat.th != null && stat.th.IsAlive)
        {
            DetourCore.Debug.D.Toast(DaltaRel.Names.T1());
            return;
        }
        stat.status = DaltaRel.Names.T2();
        stat.th = new Thread(() =>
        {
            var dobj = new DObject(name, 8 + 16 * MaxPoints);
            var read = dobj.Reader(0, 8 + 16 * MaxPoints);
            Diagnosis.Post(name + DaltaRel.Names.T4(), "C3D-" + name);
            while (true)
            {
                dobj.Wait();
                var bytes = read();
                // The count is capped at MaxPoints, so the loop never reads past the buffer.
                int n = Math.Min(BitConverter.ToInt32(bytes, 4), MaxPoints);
                var f = new Camera3DFrame
                {
                    counter = BitConverter.ToInt32(bytes, 0), st_time = G.watch.TimeStampMillis + time_bias_ms,
                    XYZs = new Vector3[n], intensity = new float[n],
                };
                for (int i = 0; i < n; i++)
                {
                    // Point i starts at 8 + 16i, with x, y, z and intensity in order; for i = 1
                    // that is offsets 24, 28, 32 and 36.
                    f.XYZs[i] = new Vector3(BitConverter.ToSingle(bytes, 8 + i * 16), BitConverter.ToSingle(bytes, 12 + i * 16), BitConverter.ToSingle(bytes, 16 + i * 16));
                    f.intensity[i] = BitConverter.ToSingle(bytes, 20 + i * 16);
                }
                // All status fields change under the lock, so a woken reader sees the counter,
                // count and frame of the same capture.
                lock (stat.notify)
                {
                    stat.scanC = f.counter;
                    stat.points = n;
                    stat.lastCapture = f;
                    stat.status = DaltaRel.Names.T1();
                    Monitor.PulseAll(stat.notify);
                }
            }
        }) { Name = "Camera3D-" + name, IsBackground = true };
        stat.th.Start();
    }
}
