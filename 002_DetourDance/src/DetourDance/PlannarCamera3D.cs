/*
 * Turns point clouds from a named 3D camera in the layout into 320×320 single-channel grayscale
 * frames, published through this component's status the way a down camera frame is. `capture`
 * starts a background thread that waits on the source camera's `notify` monitor and takes its
 * `lastCapture`. The thread renders each frame with `RenderFrame`, copies it into one of two
 * alternating unmanaged buffers, then publishes the pointer, timestamps and counts under this
 * component's own `notify` lock before pulsing waiters. `RenderFrame` averages a height-sine term
 * and a scaled gray value per pixel. `ApplyShadows` then darkens the lower side of steep height
 * steps between neighbouring pixels.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using DetourCore;
using DetourCore.CartDefinition;
using static DetourCore.CartDefinition.Camera;
using static DetourCore.CartDefinition.LayoutDefinition;
using DetourCore.Debug;
using DetourCore.Misc;
using LessokajiProtect;
using static LessokajiWeaverUtilities.Utilities.I18N;
using OpenCvSharp;

namespace DetourDance;

[ComponentType(Name = "二向化3D相机")]
[DocumentTranslation(Name = "Planarized 3D Camera", locale = "en")]
public class PlannarCamera3D : DownCamera
{
    /// <summary>
    /// Per-frame figures, written inside the `stat.notify` lock when a frame is published.
    /// </summary>
    public class PlannarCamera3DStat : CameraStat
    {
        /// <summary>
        /// Milliseconds on `G.watch`, from before rendering until inside the publish lock, so it
        /// includes the buffer copy and any wait for the lock.
        /// </summary>
        [StatusMember(Name = "处理时间")]
        [DocumentTranslation(Name = "Processing time", locale = "en")]
        public double processingTime;

        /// <summary>
        /// Every point in the source frame, including non-finite ones and ones outside the span.
        /// </summary>
        [StatusMember(Name = "输入点数")]
        [DocumentTranslation(Name = "Input points", locale = "en")]
        public int inputPoints;

        /// <summary>
        /// Only the points that landed on a pixel.
        /// </summary>
        [StatusMember(Name = "投影点数")]
        [DocumentTranslation(Name = "Projected points", locale = "en")]
        public int projectedPoints;
    }

    [FieldMember(Description = "实际3D相机名称")]
    [DocumentTranslation(Description = "Actual 3D camera name", locale = "en")]
    public string camera3dName = "cam3d";

    /// <summary>
    /// Value of pixels that no point reaches; a shadow stamped beside an edge can still darken such
    /// pixels.
    /// </summary>
    [FieldMember(Description = "空白灰度")]
    [DocumentTranslation(Description = "Blank grayscale", locale = "en")]
    public byte background = 0;

    /// <summary>
    /// Side length of the square, centred on the origin, that maps onto the image. With 5000, scale
    /// is 320/5000 = 0.064 pixel per unit, so one pixel covers 15.625 units.
    /// </summary>
    [FieldMember(Description = "投影跨度")]
    [DocumentTranslation(Description = "Projection span", locale = "en")]
    public float span = 5000f;

    /// <summary>
    /// Divisor of Z inside the sine; values below 0.001 in magnitude are replaced by 1. With 500
    /// and `Zfac` 64, a point at Z ≈ 785 adds about +64.
    /// </summary>
    [FieldMember(Description = "高度周期")]
    [DocumentTranslation(Description = "Height period", locale = "en")]
    public float Zperiod = 500f;

    [FieldMember(Description = "高度正弦系数")]
    [DocumentTranslation(Description = "Height sine coefficient", locale = "en")]
    public float Zfac = 64f;

    [FieldMember(Description = "灰度系数")]
    [DocumentTranslation(Description = "Grayscale coefficient", locale = "en")]
    public float grayfac = 0.75f;

    /// <summary>
    /// Adjacent pixel mean heights must differ by more than this before any shadow. Differing by
    /// 200, with `shadowFac` 0.25, gives (200−80)×0.25 = 30, capped at `shadowMax`.
    /// </summary>
    [FieldMember(Description = "暗影高度突变阈值")]
    [DocumentTranslation(Description = "Shadow height jump threshold", locale = "en")]
    public float shadowZThres = 80f;

    [FieldMember(Description = "暗影强度")]
    [DocumentTranslation(Description = "Shadow intensity", locale = "en")]
    public float shadowFac = 0.25f;

    [FieldMember(Description = "暗影最大值")]
    [DocumentTranslation(Description = "Shadow maximum", locale = "en")]
    public float shadowMax = 80f;

    /// <summary>
    /// Clamped to 0..8 when applied; 0 turns shadows off.
    /// </summary>
    [FieldMember(Description = "暗影半径")]
    [DocumentTranslation(Description = "Shadow radius", locale = "en")]
    public int shadowRadius = 1;

    private const int ImageSize = 320;

    public override ComponentStat status { get; set; } = new PlannarCamera3DStat();

    private PlannarCamera3DStat stat => (PlannarCamera3DStat)status;

    /// <summary>
    /// Looked up in `capture`; the thread uses its `notify` object as the wait monitor and reads
    /// `lastCapture` under that lock.
    /// </summary>
    private Camera3D.Camera3DStat sourceStat;

    public PlannarCamera3D()
    {
        InitIdentityMesh();
        viewfieldX = span;
        viewfieldY = span;
        offlineMs = 500;
    }

    /// <summary>
    /// Fills an 8×8 grid of normalized coordinates 0..1, reallocating the arrays only when absent
    /// or not 64 long. For example, id 9 is x=1, y=1, giving 1/7 in both arrays.
    /// </summary>
    private void InitIdentityMesh()
    {
        if (meshX == null || meshX.Length != 64)
        {
            meshX = new float[64];
        }
        if (meshY == null || meshY.Length != 64)
        {
            meshY = new float[64];
        }
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                int id = x + y * 8;
                meshX[id] = x / 7f;
                meshY[id] = y / 7f;
            }
        }
    }

    [MethodMember(Name = "捕捉")]
    [DocumentTranslation(Name = "Capture", locale = "en")]
    [DocumentTranslation(Name = "キャプチャー", locale = "ja")]
    public void capture()
    {
        // A second call while the thread runs only shows a toast, so at most one capture thread
        // exists per instance.
        if (stat.th != null && stat.th.IsAlive)
        {
            D.Toast(DaltaRel.Names.T18());
            return;
        }
        // The pattern fails both when the name is absent and when it names another component type;
        // both cases post the same diagnosis.
        if (Configuration.conf.layout.FindByName(camera3dName) is not Camera3D cam)
        {
            Diagnosis.Post("* layout contains " + camera3dName + " but is not a 3d camera");
            return;
        }
        sourceStat = cam.GetStatus<Camera3D.Camera3DStat>();
        viewfieldX = span;
        viewfieldY = span;
        stat.width = ImageSize;
        stat.height = ImageSize;
        stat.channel = 1;
        stat.status = DaltaRel.Names.T19();
        stat.th = new Thread(delegate ()
        {
            // One byte per pixel each. Alternating by frame parity means the copy for a new frame
            // never goes into the buffer whose pointer is currently published.
            nint bufferA = Marshal.AllocHGlobal(ImageSize * ImageSize);
            nint bufferB = Marshal.AllocHGlobal(ImageSize * ImageSize);
            var last = DateTime.Now;
            int frameIndex = 0;
            D.Log(name + " start capturing from camera3d " + camera3dName);
            stat.status = DaltaRel.Names.T20();
            while (true)
            {
                // Re-read every loop so edits take effect live; a non-positive `offlineMs` falls
                // back to 500.
                stat.offlineThres = offlineMs > 0 ? offlineMs : 500;
                Camera3D.Camera3DFrame frame;
                bool signaled;
                lock (sourceStat.notify)
                {
                    // Wait releases the source lock while blocked and returns false on timeout,
                    // waiting at least 100 ms; the frame is read under that same lock.
                    signaled = Monitor.Wait(sourceStat.notify, Math.Max(100, stat.offlineThres));
                    frame = sourceStat.lastCapture;
                }
                if (!signaled || frame == null || frame.XYZs == null)
                {
                    stat.silentMs = G.watch.TimeStampMillis - stat.lastFrameTime;
                    // `online` is cleared here, so the critical message fires once per outage
                    // rather than on every timeout.
                    if (stat.online && stat.silentMs > stat.offlineThres)
                    {
                        stat.online = false;
                        stat.status = $"offline {stat.silentMs}ms";
                        Diagnosis.Critical($"[{name}" + DaltaRel.Names.T21() + $"{stat.silentMs}ms, downstream data invalidated", "PC-" + name);
                    }
                    // Below the threshold the loop simply waits again. Once offline, waiters on
                    // `stat.notify` are pulsed on each timeout so they wake and can see the
                    // offline state.
                    if (stat.online)
                    {
                        continue;
                    }
                    lock (stat.notify)
                    {
                        Monitor.PulseAll(stat.notify);
                    }
                    continue;
                }
                long startTime = G.watch.TimeStampMillis;
                // Span is re-read per frame and kept at least 1, so the scale computed in
                // `RenderFrame` never divides by zero.
                float effectiveSpan = Math.Max(1f, span);
                viewfieldX = effectiveSpan;
                viewfieldY = effectiveSpan;
                byte[] bytes = RenderFrame(frame, effectiveSpan, out int inputPoints, out int projectedPoints);
                var ptr = frameIndex % 2 == 0 ? bufferA : bufferB;
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                var now = DateTime.Now;
                float interval = (float)((now - last).TotalMilliseconds);
                stat.currentInterval = interval;
                // Exponential average with weight 0.01; the first frame, while the average is
                // still zero, seeds it with the raw interval.
                stat.avgTime = stat.avgTime <= 0.0 ? interval : stat.avgTime * 0.99 + interval * 0.01;
                last = now;
                lock (stat.notify)
                {
                    stat.width = ImageSize;
                    stat.height = ImageSize;
                    stat.channel = 1;
                    stat.scanC = frame.counter;
                    // Uses the source timestamp, or the current time when the source gives 0,
                    // shifted by `time_bias_ms`.
                    stat.time = ((frame.st_time == 0L) ? G.watch.TimeStampMillis : frame.st_time) + time_bias_ms;
                    stat.buffer = ptr;
                    stat.bufferBW = ptr;
                    stat.inputPoints = inputPoints;
                    stat.projectedPoints = projectedPoints;
                    stat.processingTime = G.watch.TimeStampMillis - startTime;
                    stat.status = "捕捉中";
                    // Checked before `MarkFrame`, so it sees the state left by the silent period.
                    if (!stat.online)
                    {
                        Diagnosis.Critical($"[{name}] plannar camera back ONLINE after {stat.silentMs}ms", "PC-" + name);
                    }
                    stat.MarkFrame();
                    Monitor.PulseAll(stat.notify);
                }
                frameIndex++;
            }
        });
        stat.th.Name = "PlannarCamera3D-" + name;
        stat.th.Priority = ThreadPriority.AboveNormal;
        stat.th.Start();
    }

    /// <summary>
    /// Bins points into pixels, sums each pixel's value and height, then divides by the hit count.
    /// Pixels no point reaches keep `background` and are not marked as hits.
    /// </summary>
    private byte[] RenderFrame(Camera3D.Camera3DFrame frame, float effectiveSpan, out int inputPoints, out int projectedPoints)
    {
        int pixelCount = ImageSize * ImageSize;
        byte[] image = new byte[pixelCount];
        float[] graySum = new float[pixelCount];
        float[] zSum = new float[pixelCount];
        int[] counts = new int[pixelCount];
        float[] zmap = new float[pixelCount];
        bool[] hits = new bool[pixelCount];
        for (int i = 0; i < pixelCount; i++)
        {
            image[i] = background;
        }
        float half = effectiveSpan / 2f;
        float scale = ImageSize / effectiveSpan;
        float period = Math.Abs(Zperiod) < 0.001f ? 1f : Zperiod;
        Vector3[] points = frame.XYZs;
        inputPoints = points.Length;
        projectedPoints = 0;
        for (int j = 0; j < points.Length; j++)
        {
            Vector3 point = points[j];
            // The half-open range [−half, half) keeps X = +half off the image. Float rounding can
            // still give 320, which the bounds check below catches.
            if (!IsFinite(point) || point.X < -half || point.X >= half || point.Y < -half || point.Y >= half)
            {
                continue;
            }
            // With span 5000, X = 0 gives (0+2500)×0.064 = 160, the centre column.
            int px = (int)((point.X + half) * scale);
            int py = (int)((point.Y + half) * scale);
            if (flip)
            {
                // Mirrors rows vertically.
                py = ImageSize - 1 - py;
            }
            if (px >= 0 && px < ImageSize && py >= 0 && py < ImageSize)
            {
                int id = px + py * ImageSize;
                float gray = GetGray(frame, j);
                // Sums rather than overwrites, so several points in one pixel yield their mean.
                graySum[id] += (float)(Math.Sin(point.Z / period) * Zfac + (double)gray * grayfac);
                zSum[id] += point.Z;
                counts[id]++;
                projectedPoints++;
            }
        }
        for (int k = 0; k < pixelCount; k++)
        {
            if (counts[k] != 0)
            {
                hits[k] = true;
                zmap[k] = zSum[k] / counts[k];
                image[k] = ClampToByte(graySum[k] / counts[k]);
            }
        }
        ApplyShadows(image, zmap, hits);
        return image;
    }

    private void ApplyShadows(byte[] image, float[] zmap, bool[] hits)
    {
        int radius = Math.Max(0, Math.Min(shadowRadius, 8));
        if (radius == 0 || shadowFac <= 0f || shadowMax <= 0f)
        {
            return;
        }
        float[] shadow = new float[ImageSize * ImageSize];
        // Marks a disc of the given radius, fading linearly outward. It keeps the maximum shadow
        // at each pixel rather than adding, so overlapping edges do not stack. With radius 1, the
        // centre gets the full amount, the four side neighbours get half, and diagonals at
        // distance 1.414 are skipped.
        void Stamp(int id, float amount)
        {
            int x = id % ImageSize;
            int y = id / ImageSize;
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int xx = x + dx;
                    int yy = y + dy;
                    if (xx < 0 || xx >= ImageSize || yy < 0 || yy >= ImageSize)
                    {
                        continue;
                    }
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance > radius + 0.001)
                    {
                        continue;
                    }
                    int target = xx + yy * ImageSize;
                    double falloff = 1.0 - distance / (radius + 1.0);
                    shadow[target] = Math.Max(shadow[target], (float)(amount * falloff));
                }
            }
        }
        // Only pairs where both pixels have points count. The shadow lands on the lower of the two
        // heights.
        void AddEdgeShadow(int a, int b)
        {
            if (!hits[a] || !hits[b])
            {
                return;
            }
            float dz = Math.Abs(zmap[a] - zmap[b]) - shadowZThres;
            if (dz <= 0f)
            {
                return;
            }
            int id = zmap[a] < zmap[b] ? a : b;
            Stamp(id, Math.Min(shadowMax, dz * shadowFac));
        }
        // Looking only right and down visits each adjacent pair once.
        for (int y = 0; y < ImageSize; y++)
        {
            for (int x = 0; x < ImageSize; x++)
            {
                int id = x + y * ImageSize;
                if (!hits[id])
                {
                    continue;
                }
                if (x + 1 < ImageSize)
                {
                    AddEdgeShadow(id, id + 1);
                }
                if (y + 1 < ImageSize)
                {
                    AddEdgeShadow(id, id + ImageSize);
                }
            }
        }
        for (int i = 0; i < image.Length; i++)
        {
            if (shadow[i] > 0f)
            {
                // Subtracting and clamping makes a shadow larger than the pixel value give 0.
                image[i] = ClampToByte(image[i] - shadow[i]);
            }
        }
    }

    private static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.X) && !float.IsNaN(v.Y) && !float.IsNaN(v.Z) && !float.IsInfinity(v.X) && !float.IsInfinity(v.Y) && !float.IsInfinity(v.Z);
    }

    /// <summary>
    /// Prefers intensity, then the low byte of the packed colour, then mid-gray 128 when the frame
    /// has neither for this index.
    /// </summary>
    private static float GetGray(Camera3D.Camera3DFrame frame, int index)
    {
        if (frame.intensity != null && index < frame.intensity.Length)
        {
            return frame.intensity[index];
        }
        if (frame.colors != null && index < frame.colors.Length)
        {
            return frame.colors[index] & 0xFF;
        }
        return 128f;
    }

    /// <summary>
    /// Clamps to 0..255 and truncates the fraction, so 254.9 becomes 254.
    /// </summary>
    private static byte ClampToByte(float value)
    {
        if (value <= 0f)
        {
            return 0;
        }
        if (value >= 255f)
        {
            return byte.MaxValue;
        }
        return (byte)value;
    }
}
