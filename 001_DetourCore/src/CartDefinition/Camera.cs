/*
 * Turns camera frames that a producer writes into shared memory into per-camera status, managed
 * snapshots and display images. Each DownCamera starts a capture thread that waits on the shared
 * object's signal and validates the 28-byte header once to learn width, height and channel count.
 * It then repeatedly copies pixels, under the shared mutex, into one of two unmanaged buffers,
 * builds a grayscale copy for colour frames, and publishes the result into CameraStat under its
 * notify lock. Consumers call ObtainFrame or ObtainFrameBW to copy the published buffer into a
 * CameraFrame, which TryBytesToBitmap can turn into a cached GDI bitmap. Validation and copy
 * failures are reported through CameraTrap, which rate-limits repeated diagnostics per code and
 * key.
 */
using CycleGUI;
using CycleGUI.API;
using DetourCore.Algorithms;
using DetourCore.Debug;
using DetourCore.Misc;
using FundamentalLib;
using static DetourCore.CartDefinition.LayoutDefinition;
using DaltaRel;
using static CalvanexWeaverUtilities.Utilities.I18N;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;
using static DaltaRel.Names;

namespace DetourCore.CartDefinition;

public class Camera
{
    /// <summary>
    /// Guards cameraTrapCounts, because traps are raised from the capture thread as well as from
    /// callers of the snapshot and bitmap methods.
    /// </summary>
    private static readonly object cameraTrapSync = new();
    /// <summary>
    /// Occurrence count per "code|key" pair; entries are only ever incremented, never removed, so
    /// counts keep growing for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, int> cameraTrapCounts = [];

    /// <summary>
    /// Header layout read by TryReadCameraHeader and the capture loop: width at offset 0, height at
    /// 4, channel at 8, frame counter at 12, 8-byte producer ticks at 16, declared payload length
    /// at 24, 28 bytes in all.
    /// </summary>
    private const int CameraHeaderBytes = 28;
    /// <summary>
    /// Size requested for the shared object; after the header, 16,777,188 bytes remain for pixels,
    /// so 2048x2048x3 (12,582,912) fits but 4096x2048x3 (25,165,824) fails header validation.
    /// </summary>
    private const int CameraDefaultSharedBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Hex dump of at most the first count bytes, joined by dashes, so a trap message shows the
    /// start of a buffer without dumping all of it.
    /// </summary>
    private static string BytePrefix(byte[] bytes, int count = 32)
    {
        if (bytes == null)
            return "null";
        if (bytes.Length == 0)
            return "empty";
        return BitConverter.ToString(bytes, 0, Math.Min(bytes.Length, count));
    }

    #region Saturation Traps
    /// <summary>
    /// Raises a critical diagnostic with counter, thread, stack, exception and a byte prefix, but
    /// only for selected occurrences of each code and key.
    /// </summary>
    private static void CameraTrap(string code, string key, string details, byte[]? bytes = null, Exception? exception = null)
    {
        int occurrence;
        // The counter is read and incremented in one locked step, so two threads hitting the same
        // trap never report the same occurrence number.
        lock (cameraTrapSync)
        {
            string composite = code + "|" + key;
            cameraTrapCounts.TryGetValue(composite, out occurrence);
            cameraTrapCounts[composite] = ++occurrence;
        }
        // Occurrences 1 to 3 are always logged, and after that only powers of two: 4 and 8 pass
        // because 8 & 7 is 0, while 5 is skipped because 5 & 4 is 4.
        if (occurrence > 3 && (occurrence & (occurrence - 1)) != 0)
            return;

        // Line breaks are collapsed so the whole stack stays on one diagnostic line, with " <- "
        // between frames.
        string stack = Environment.StackTrace.Replace("\r", " ").Replace("\n", " <- ");
        string exceptionText = exception == null
            ? "none"
            : exception.GetType().FullName + ": " + exception.Message;
        string message =
            code + "; occurrence=" + occurrence +
            "; build=" + G.CompileInfo +
            "; thread=" + Thread.CurrentThread.ManagedThreadId + "/" + (Thread.CurrentThread.Name ?? "unnamed") +
            "; " + details +
            "; bytes[0..]=" + BytePrefix(bytes) +
            "; exception=" + exceptionText +
            "; stack=" + stack;

        // The tag ends with the key, so diagnostics group per camera or bitmap source.
        Diagnosis.Critical(message, "CameraTrap-" + key);
    }

    /// <summary>
    /// Needs positive dimensions and 1 or 3 channels. The product is computed in long, so 640x480x3
    /// gives 921,600, while 50000x50000x1 (2,500,000,000) is rejected instead of wrapping to a
    /// negative int. On failure byteCount is 0 and reason is set; on success reason is null.
    /// </summary>
    private static bool TryGetImageByteCount(int width, int height, int channel, out int byteCount, out string reason)
    {
        byteCount = 0;
        if (width <= 0 || height <= 0)
        {
            reason = "non-positive dimensions " + width + "x" + height;
            return false;
        }
        if (channel is not 1 and not 3)
        {
            reason = "unsupported/unready channel count " + channel + " (expected 1 or 3)";
            return false;
        }

        long total = (long)width * height * channel;
        if (total <= 0 || total > int.MaxValue)
        {
            reason = "pixel byte count overflow (" + total + ")";
            return false;
        }
        byteCount = (int)total;
        reason = null;
        return true;
    }

    private static bool TryReadCameraHeader(
        byte[] header,
        int sharedBytes,
        out int width,
        out int height,
        out int channel,
        out int scanCounter,
        out long producerTicks,
        out int declaredBytes,
        out int imageBytes,
        out string reason)
    {
        // Out values are zeroed first, so a failed parse leaves defined zeros for the caller's
        // diagnostics.
        width = height = channel = scanCounter = declaredBytes = imageBytes = 0;
        producerTicks = 0;
        if (header == null || header.Length < CameraHeaderBytes)
        {
            reason = "header length is " + (header == null ? -1 : header.Length) +
                ", expected " + CameraHeaderBytes;
            return false;
        }

        // Fields are read with BitConverter in this process's native byte order, at the offsets
        // listed for CameraHeaderBytes.
        width = BitConverter.ToInt32(header, 0);
        height = BitConverter.ToInt32(header, 4);
        channel = BitConverter.ToInt32(header, 8);
        scanCounter = BitConverter.ToInt32(header, 12);
        producerTicks = BitConverter.ToInt64(header, 16);
        declaredBytes = BitConverter.ToInt32(header, 24);

        // The dimension and channel checks are shared with bitmap building and snapshots, so all
        // three agree on which shapes are acceptable.
        if (!TryGetImageByteCount(width, height, channel, out imageBytes, out reason))
            return false;
        // The image must fit in the shared size minus the header; a size below 28 is rejected
        // first, so the subtraction never goes negative.
        if (sharedBytes < CameraHeaderBytes || imageBytes > sharedBytes - CameraHeaderBytes)
        {
            reason = "image needs " + imageBytes + " bytes but DObject payload is " +
                sharedBytes + " bytes including its " + CameraHeaderBytes + "-byte header";
            return false;
        }
        // The declared length is bounded by the same payload room as the image.
        if (declaredBytes < 0 || declaredBytes > sharedBytes - CameraHeaderBytes)
        {
            reason = "producer declared invalid payload length " + declaredBytes +
                " for DObject size " + sharedBytes;
            return false;
        }
        // A declared length of 0 is accepted as "not given". Otherwise it must cover the image:
        // 640x480x1 needs 307,200, so a declared 300,000 is rejected.
        if (declaredBytes != 0 && declaredBytes < imageBytes)
        {
            reason = "producer declared only " + declaredBytes + " image bytes; " +
                imageBytes + " required by " + width + "x" + height + "x" + channel;
            return false;
        }

        reason = null;
        return true;
    }
    #endregion

    #region 图像数据校验与构建
    /// <summary>
    /// 根据图像数据构建Bitmap，若成功则返回true
    /// </summary>
    public static bool TryBytesToBitmap(byte[] imageData, int w, int h, int c, out Bitmap? bitmap, string debugSource = null)
    {
        bitmap = null;
        // Source names the trap key, so failures from different consumers are counted and
        // throttled separately.
        string source = string.IsNullOrWhiteSpace(debugSource) ? "unknown" : debugSource;
        // The byte-count check runs first; when it fails, expectedBytes is 0 and reason already
        // explains the bad shape.
        if (!TryGetImageByteCount(w, h, c, out int expectedBytes, out string reason) ||
            imageData == null || imageData.Length < expectedBytes)
        {
            // Reason is only overwritten for a null array or a short array, keeping the shape
            // reason from TryGetImageByteCount when that check failed.
            if (imageData == null)
                reason = "pixel array is null";
            else if (reason == null)
                reason = "pixel array has " + imageData.Length + " bytes but " + expectedBytes + " are required";
            CameraTrap(
                "CAMERA_BITMAP_INPUT_TRAP",
                source,
                "source=" + source + "; reason=" + reason +
                "; width=" + w + "; height=" + h + "; channel=" + c +
                "; expectedBytes=" + expectedBytes +
                "; actualBytes=" + (imageData != null ? imageData.Length : -1),
                imageData);
            return false;
        }

        BitmapData locked = null;
        try
        {
            // One channel maps to an 8-bit indexed bitmap and three channels to 24-bit RGB;
            // TryGetImageByteCount has already excluded every other count.
            bitmap = c == 1
                ? new Bitmap(w, h, PixelFormat.Format8bppIndexed)
                : new Bitmap(w, h, PixelFormat.Format24bppRgb);
            locked = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // GDI pads each row to a stride of at least rowBytes, so rows are copied one by one:
            // width 641 with one channel gives rowBytes 641 and a padded stride of 644.
            int rowBytes = checked(w * c);
            if (Math.Abs(locked.Stride) < rowBytes)
                throw new ArgumentException("GDI stride " + locked.Stride + " is smaller than row bytes " + rowBytes);
            for (int y = 0; y < h; y++)
                Marshal.Copy(imageData, y * rowBytes, IntPtr.Add(locked.Scan0, y * locked.Stride), rowBytes);
            // Locked is cleared after unlocking, so the catch block only unlocks bits that are
            // still locked.
            bitmap.UnlockBits(locked);
            locked = null;

            // An indexed bitmap's default palette is not a gray ramp, so entry i is set to gray
            // level i and the raw bytes show as intensities.
            if (c == 1)
            {
                var palette = bitmap.Palette;
                for (int i = 0; i < 256; ++i)
                    palette.Entries[i] = Color.FromArgb(255, i, i, i);
                bitmap.Palette = palette;
            }
            return true;
        }
        catch (Exception exception)
        {
            // Unlocking is best effort here; the bitmap is disposed and the out value nulled, so a
            // failed call never hands back a partial bitmap.
            if (locked != null && bitmap != null)
            {
                try { bitmap.UnlockBits(locked); } catch { }
            }
            bitmap?.Dispose();
            bitmap = null;
            CameraTrap(
                "CAMERA_BITMAP_GDI_TRAP",
                source,
                "source=" + source + "; width=" + w + "; height=" + h + "; channel=" + c +
                "; expectedBytes=" + expectedBytes + "; actualBytes=" + imageData.Length +
                "; stride=" + (locked?.Stride ?? 0),
                imageData,
                exception);
            return false;
        }
    }

    /// <summary>
    /// 根据图像数据构建Bitmap
    /// </summary>
    public static Bitmap BytesToBitmap(byte[] imageData, int w, int h, int c = 1)
    {
        // Never returns null: on failure the caller gets a 1x1 indexed placeholder, and the cause
        // is reported through CameraTrap.
        if (TryBytesToBitmap(imageData, w, h, c, out var bitmap, "direct"))
            return bitmap;
        return new(1, 1, PixelFormat.Format8bppIndexed);
    }
    #endregion

    /// <summary>
    /// 下视摄像头
    /// </summary>
    [ComponentType(Name = "下视摄像头")]
    [DocumentTranslation(Name = "Downward-View Camera", locale = "en")]
    public class DownCamera : Component
    {
        public class ImageFrame
        {
            public int Width;
            public int Height;
            public int channel;
            public int scanC;
            public long tic;
            public byte[] bytes;
        }

        /// <summary>
        /// DrawLayout and DrawWorld both divide these by 1000, so the default 150 gives a 0.15 by
        /// 0.15 display area.
        /// </summary>
        public float viewfieldX = 150;
        public float viewfieldY = 150;
        /// <summary>
        /// Only used when grayscale is derived from colour frames; single-channel frames are
        /// published as received.
        /// </summary>
        public bool flip = true;
        /// <summary>
        /// Capture copies this into stat.offlineThres before each wait, and uses 100 when it is
        /// zero or negative.
        /// </summary>
        public int offlineMs = 100;                                                 // 判离线阈值
        /// <summary>
        /// Zero or negative disables the reboot request.
        /// </summary>
        public int rebootMs = 30000;                                                 // 判重启阈值
        public override ComponentStat status { get; set; } = new CameraStat();     // 基础属性
        /// <summary>
        /// Status must stay a CameraStat, or this cast throws on every use in capture.
        /// </summary>
        private CameraStat stat => (CameraStat)status;                              // 属性对象

        [MethodMember(Name = "校正")]
        [DocumentTranslation(Name = "Correction", locale = "en")]
        /// <summary>
        /// 校正误差
        /// </summary>
        public void Correction()
        {
            // Delegates entirely to the UI interaction layer, passing this camera.
            UIInteract.Default.Correction(this);
        }

        [MethodMember(Name = "捕捉")]
        [DocumentTranslation(Name = "Capture", locale = "en")]
        [DocumentTranslation(Name = "捕捉", locale = "ja")]
        /// <summary>
        /// [Spawned]启动相机接收线程，循环读取相机数据
        /// </summary>
        public unsafe void capture()
        {
            // Only one capture thread runs per camera; a second call while it is alive just shows
            // a toast.
            if (stat.th != null && stat.th.IsAlive)
            {
                D.Toast(T28());
                return;
            }
            stat.status = T29();
            // SourceName keys the trap diagnostics raised by snapshot reads on this stat.
            stat.sourceName = name;
            stat.th = new(() =>
            {
                // Next expected frame time for the timestamp smoothing; stays 0 until frame 100.
                long predicted = 0;
                // 读取线程
                Diagnosis.Post(name + T31());
                var dobj = new DObject(name, CameraDefaultSharedBytes); // 限死相机帧的最大大小
                // Reads only the 28 header bytes, so a header can be checked before any pixel size
                // is trusted.
                DObject.ReadDelegate preview = dobj.Reader(0, CameraHeaderBytes);
                int invalidHeaders = 0;
                // The first missing-signal trap is held back for 5 seconds, then repeats at most
                // every 10 minutes.
                var lastHeaderTrap = DateTime.UtcNow.AddSeconds(5);
                int headerScanC, declaredBytes, imageBytes;
                long headerProducerTicks;
                // The header loop keeps going until a valid header arrives; there is no retry
                // limit, and each rejected header raises a throttled trap.
                while (true)
                {
                    stat.status = "等待相机首帧";
                    // A 250 ms timeout means no signal, and the loop waits again.
                    if (!dobj.Wait(250))
                    {
                        if (DateTime.UtcNow >= lastHeaderTrap)
                        {
                            byte[] diagnostic = preview();
                            CameraTrap(T32(), name,
                                "no producer signal while initializing camera=" + name + T33() + dobj.mySz,
                                diagnostic);
                            lastHeaderTrap = DateTime.UtcNow.AddMinutes(10);
                        }
                        continue;
                    }

                    byte[] header = preview();
                    // The accepted shape is fixed for the rest of the thread; buffers below are
                    // sized from it and never resized.
                    if (TryReadCameraHeader(header, dobj.mySz, out int headerWidth, out int headerHeight,
                        out int headerChannel, out headerScanC, out headerProducerTicks,
                        out declaredBytes, out imageBytes, out string headerReason))
                    {
                        stat.width = headerWidth;
                        stat.height = headerHeight;
                        stat.channel = headerChannel;
                        break;
                    }
                    invalidHeaders++;
                    CameraTrap("CAMERA_INIT_HEADER_TRAP", name,
                        "camera=" + name + T34() + invalidHeaders + "; reason=" + headerReason +
                        "; sharedBytes=" + dobj.mySz, header);
                }

                Diagnosis.Post(
                    name + T35() + stat.width + "x" + stat.height +
                    T36() + stat.channel +
                    T37() + imageBytes + ", declaredBytes=" + declaredBytes + ", scanC=" + headerScanC +
                    ", producerTicks=" + headerProducerTicks + T38() + dobj.mySz,
                    "DC-" + name
                    );
                // A recovered start-up is logged as critical only when at least one header was
                // rejected first.
                if (invalidHeaders > 0)
                {
                    Diagnosis.Critical(
                        "CAMERA_INIT_RECOVERED; build=" + G.CompileInfo +
                        T39() + name + "; rejectedHeaders=" + invalidHeaders +
                        "; accepted=" + stat.width + T40() + stat.height + "x" + stat.channel +
                        "; imageBytes=" + imageBytes + "; declaredBytes=" + declaredBytes +
                        "; acceptedHeaderAfterSignal=true",
                        "CameraTrap-" + name);
                }

                // 给图像分配内存
                void* buffer1 = (void*)Marshal.AllocHGlobal(imageBytes);
                // Two pixel buffers of imageBytes each, so one can be filled while the other stays
                // published to readers.
                void* buffer2 = (void*)Marshal.AllocHGlobal(imageBytes);
                // With one channel the grayscale buffers alias the pixel buffers; with three,
                // separate width*height buffers receive the averaged image.
                void* bufferBW1 = stat.channel == 1 ? buffer1 : (void*)Marshal.AllocHGlobal(stat.width * stat.height);
                void* bufferBW2 = stat.channel == 1 ? buffer2 : (void*)Marshal.AllocHGlobal(stat.width * stat.height);
                DateTime tick = DateTime.Now;

                // 上位机时钟和相机时钟不会完全一致，直接用下位机的tick会导致和其他时间戳系统不同步
                // 我们测量下位机的tick和上位机时间的镜像，从而构造一个比较同步的时间

                dobj.Wait();
                // Reached after one further producer signal following the accepted header.
                stat.status = "初始化捕捉完毕";

                // FrameIndex counts loop passes, including skipped ones, not delivered frames.
                int frameIndex = 0;
                for (; ; frameIndex++)
                {
                    try
                    {
                        // 读取进程的帧间隔
                        int ms = (int)(DateTime.Now - tick).TotalMilliseconds;
                        // Exponential average of the loop interval: with avgTime 40 and a 50 ms
                        // pass it becomes 40.1.
                        stat.avgTime = stat.avgTime * 0.99 + ms * 0.01;
                        stat.currentInterval = ms;
                        // Slow-pass warnings start after 100 passes, once the average has settled,
                        // and fire at more than three times the average.
                        if (frameIndex > 100)
                            if (ms > stat.avgTime * 3)
                                Diagnosis.Post("[" + name + "] camera loop interval = " + ms + "ms, should be " + stat.avgTime + "ms", "DC-" + name);
                        tick = DateTime.Now;

                        stat.status = "wait";
                        // 等待内存映射事件（accelerator读到新图像）
                        stat.offlineThres = offlineMs > 0 ? offlineMs : 100;
                        // Polls every 20 ms so the silence check keeps running while no signal
                        // arrives.
                        while (!dobj.Wait(20))
                        {
                            // Silence is measured from the last MarkFrame on the same G.watch
                            // clock that Stale uses.
                            stat.silentMs = G.watch.TimeStampMillis - stat.lastFrameTime;
                            if (stat.silentMs >= stat.offlineThres)
                            {
                                // The OFFLINE message is logged once per transition; while still
                                // offline only the status text is refreshed.
                                if (stat.online)
                                {
                                    stat.online = false;
                                    Diagnosis.Critical("[" + name + "] camera OFFLINE: no new frame for " +
                                        stat.silentMs + "ms, downstream data invalidated", "DC-" + name);
                                }
                                stat.status = "offline " + stat.silentMs + "ms";
                                // Waiters on notify are woken so they can notice the stale state
                                // instead of blocking.
                                lock (stat.notify)
                                    Monitor.PulseAll(stat.notify);
                                // G.need_reboot is set once; after that the check is skipped.
                                if (rebootMs > 0 && stat.silentMs > rebootMs && !G.need_reboot)
                                {
                                    Diagnosis.Critical("[" + name + "] camera dead for " +
                                        stat.silentMs + "ms, request reboot", "DC-" + name);
                                    G.need_reboot = true;
                                }
                            }
                        }

                        stat.status = "mutex";
                        long rtic;
                        int cnt;
                        void* buffer;
                        void* bufferBW;
                        // Own records whether the mutex is held, so the finally releases it only
                        // in that case.
                        bool own = false;
                        try
                        {
                            try
                            {
                                // 加锁
                                dobj.mutex.WaitOne();
                                own = true;
                            }
                            catch (AbandonedMutexException)
                            {
                                // An abandoned mutex still counts as acquired; the continue drops
                                // this pass and the finally releases it.
                                own = true;
                                Diagnosis.Post("[" + name + "] Camera ?: Abandoned mutex reading " + name + " on " + frameIndex + "-th frame.", "DC-" + name);
                                continue;
                            }

                            stat.status = "read";
                            // 读取数据头，写入计数
                            rtic = G.watch.TimeStampMillis;
                            // This smooths the timestamp against the predicted arrival. Within
                            // half an average interval of the prediction, the stamp is blended
                            // toward it. With avgTime 40, predicted 1000 and a read at 1010: offset is 10 and
                            // blend is 0.5, so rtic becomes 1005. Reads further off keep the
                            // measured time.
                            long offset = Math.Abs(rtic - predicted);
                            if (offset < stat.avgTime * 0.5)
                            {
                                double blend = offset / (stat.avgTime * 0.5);
                                rtic = (long)(rtic * blend + (1 - blend) * predicted);
                            }
                            // predicted stays 0 for the first 100 iterations, so offset is large and no
                            // smoothing happens while avgTime is still settling.
                            if (frameIndex > 100) // 开始时因延时大  直接丢弃第100帧
                                predicted = (long)(rtic + stat.avgTime);
                            // The bias is added after predicted is updated, so it is not fed back into the
                            // next prediction and does not accumulate.
                            rtic += time_bias_ms;

                            // The counter is read straight from mapped memory under the mutex, not
                            // from the start-up header.
                            cnt = *(int*)(dobj.myPtr + 12);
                            // An unchanged counter means the signal carried no new frame. The
                            // continue still runs the finally, so the mutex is released, and frameIndex
                            // still advances.
                            if (cnt == stat.scanC)
                            {
                                stat.status = "bad_cnt";
                                continue;
                            }
                            // A jump larger than one means producer frames were missed between
                            // reads.
                            if (cnt - stat.scanC > 1)
                            {
                                Diagnosis.Post("[" + name + "] camera frame interval=" + (cnt - stat.scanC), "DC-" + name);
                            }
                            long producerTicks = *(long*)(dobj.myPtr + 16);
                            // Frames alternate between two buffers: the copy goes to the buffer
                            // that is not currently published.
                            buffer = stat.buffer != (nint)buffer1 ? buffer1 : buffer2;
                            // The grayscale target follows the chosen pixel buffer, so each pair
                            // stays consistent.
                            bufferBW = buffer == buffer1 ? bufferBW1 : bufferBW2;
                            // pixel data always begins after the immutable 28-byte header.
                            Buffer.MemoryCopy(dobj.myPtr + CameraHeaderBytes, buffer, imageBytes, imageBytes);
                        }
                        finally
                        {
                            // The release happens before the grayscale conversion, so the producer
                            // is not held up by it.
                            if (own) dobj.mutex.ReleaseMutex();
                        }

                        // Grayscale is the plain average of the three bytes: 30, 60 and 90 give
                        // 180 / 3 = 60.
                        if (stat.channel > 1)
                            for (int i = 0; i < stat.height; i++)
                                for (int j = 0; j < stat.width; j++)
                                {
                                    // With flip set, row i is written to row height-1-i: at height
                                    // 480, row 0 lands on row 479.
                                    var ci = !flip ? i : stat.height - 1 - i;
                                    ((byte*)bufferBW)[ci * stat.width + j] = (byte)((
                                        ((byte*)buffer)[stat.width * i * 3 + j * 3 + 0] +
                                        ((byte*)buffer)[stat.width * i * 3 + j * 3 + 1] +
                                        ((byte*)buffer)[stat.width * i * 3 + j * 3 + 2]
                                        ) / 3
                                    );
                                }

                        stat.status = "fin";
                        // 设置属性并通知
                        lock (stat.notify)
                        {
                            // Counter, time and both buffer pointers change together under notify,
                            // so snapshot readers never see a mix of two frames.
                            stat.scanC = cnt;
                            stat.time = rtic;
                            stat.buffer = (nint)buffer;
                            stat.bufferBW = (nint)bufferBW;
                            // The transition message uses the silence length from before MarkFrame
                            // resets it.
                            if (!stat.online)
                            {
                                Diagnosis.Critical("[" + name + "] camera back ONLINE after " +
                                    stat.silentMs + "ms", "DC-" + name);
                            }
                            stat.MarkFrame();
                            Monitor.PulseAll(stat.notify);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception marks the camera offline and wakes waiters; the 100 ms
                        // sleep keeps a failure that repeats from spinning.
                        Diagnosis.Critical("[" + name + "] camera loop exception: " + ex.Message, "DC-" + name);
                        stat.online = false;
                        lock (stat.notify)
                            Monitor.PulseAll(stat.notify);
                        Thread.Sleep(100);
                    }
                }
            });
            stat.th.Name = T30() + name;
            // Above-normal priority keeps the copy running promptly relative to normal-priority
            // work.
            stat.th.Priority = ThreadPriority.AboveNormal;
            stat.th.Start();
        }

        public float[] meshX = new float[64];
        public float[] meshY = new float[64];


        public override void DrawLayout(Painter p, string prefix)
        {
            // Half-extents of the view field: 150 gives 0.075 on each side of the origin.
            float viewX = viewfieldX / 1000 / 2;
            float viewY = viewfieldY / 1000 / 2;
            Vector3 pos1 = new Vector3(viewX, viewY, 0);
            Vector3 pos2 = new Vector3(viewX, -viewY, 0);
            Vector3 pos3 = new Vector3(-viewX, -viewY, 0);
            Vector3 pos4 = new Vector3(-viewX, viewY, 0);

            // Draws the view-field rectangle, then an arrow from the origin along +X.
            p.DrawLine(Color.Yellow, pos1, pos2, 2, Painter.ArrowType.None, 0);
            p.DrawLine(Color.Yellow, pos2, pos3, 2, Painter.ArrowType.None, 0);
            p.DrawLine(Color.Yellow, pos3, pos4, 2, Painter.ArrowType.None, 0);
            p.DrawLine(Color.Yellow, pos4, pos1, 2, Painter.ArrowType.None, 0);
            p.DrawLine(Color.Yellow, Vector3.Zero, new(viewX, 0, 0), 2, Painter.ArrowType.Normal, 0);
        }

        /// <summary>
        /// Expands pixels to four bytes with alpha 255; three-channel bytes are copied in stored
        /// order.
        /// </summary>
        private static byte[] ToRgba(CameraFrame frame)
        {
            int w = frame.width, h = frame.height, c = frame.channel;
            byte[] src = frame.pixel;
            // Length is width*height*4; for 640x480 that is 1,228,800 bytes.
            byte[] rgba = new byte[w * h * 4];
            if (c == 1)
            {
                for (int i = 0; i < w * h; i++)
                {
                    byte v = src[i];
                    rgba[i * 4] = v; rgba[i * 4 + 1] = v; rgba[i * 4 + 2] = v; rgba[i * 4 + 3] = 255;
                }
            }
            else
            {
                for (int i = 0; i < w * h; i++)
                {
                    rgba[i * 4] = src[i * c + 0];
                    rgba[i * 4 + 1] = src[i * c + 1];
                    rgba[i * 4 + 2] = src[i * c + 2];
                    rgba[i * 4 + 3] = 255;
                }
            }
            return rgba;
        }
        private static readonly object streamSync = new();
        /// <summary>
        /// Streaming state per draw prefix, shared by all cameras in the process and guarded by
        /// streamSync.
        /// </summary>
        private static readonly Dictionary<string, StreamState> streams = new();

        private class StreamState
        {
            public PutRGBA rgba; public PutImage img; public Action<byte[]> push;
            /// <summary>
            /// LastCounter starts at -1 so the first frame is always pushed.
            /// </summary>
            public int w, h; public long lastCounter = -1;
        }

        public override void DrawWorld(Painter p, string prefix)
        {
            if (status is not CameraStat st) return;
            // Returns null while the camera is stale or has no frame yet, so the display keeps its
            // last image.
            var frame = st.ObtainFrame();
            if (frame == null) return; // 离线/仍超时：不传递新图，沿用最后一帧直到恢复
            StreamState s;
            lock (streamSync)
            {
                int w = frame.width, h = frame.height;
                float dw = viewfieldX / 1000f, dh = viewfieldY / 1000f;
                // A frame size change rebuilds the RGBA and image props, because the pixel buffer
                // is sized at creation.
                if (!streams.TryGetValue(prefix, out s) || s == null || s.w != w || s.h != h)
                {
                    s = new StreamState
                    {
                        w = w,
                        h = h,
                        rgba = Workspace.AddProp(new PutRGBA { name = prefix + "rgba", width = w, height = h }),
                        img = Workspace.AddProp(new PutImage
                        {
                            name = prefix + "img",
                            rgbaName = prefix + "rgba",
                            displayType = PutImage.DisplayType.Background,
                            displayW = dw,
                            displayH = dh,
                            newPosition = Vector3.Zero,
                            newQuaternion = System.Numerics.Quaternion.Identity
                        })
                    };
                    // The push delegate is kept and reused for every later frame of this stream.
                    s.push = s.rgba.StartStreaming();
                    streams[prefix] = s;
                }
                else if (Math.Abs(s.img.displayW - dw) > 1e-6 ||
                         Math.Abs(s.img.displayH - dh) > 1e-6)
                {
                    s.img.displayW = dw;   // viewfield 变化 -> 仅同步属性
                    s.img.displayH = dh;
                    Workspace.Prop(s.img);
                }
            }
            // Redraws without a new counter push nothing, so the same frame is not converted
            // again.
            if (s.lastCounter == frame.counter) return; // 无新帧则不推送
            s.lastCounter = frame.counter;
            // Push failures are swallowed so drawing goes on.
            try { s.push?.Invoke(ToRgba(frame)); } catch { }
        }
    }

    /// <summary>
    /// Published camera state; frame fields are written by the capture thread under notify and read
    /// by snapshots under the same lock.
    /// </summary>
    public class CameraStat : ComponentStat
    {
        [StatusMember(Name = "帧号")]
        [DocumentTranslation(Name = "Frame", locale = "en")]
        [DocumentTranslation(Name = "フレーム番号", locale = "ja")]
        public long scanC;

        [StatusMember(Name = "宽")]
        [DocumentTranslation(Name = "Width", locale = "en")]
        public int width;


        [StatusMember(Name = "高")]
        [DocumentTranslation(Name = "Height", locale = "en")]
        public int height;

        [StatusMember(Name = "通道")]
        [DocumentTranslation(Name = "Channel", locale = "en")]
        public int channel;

        [StatusMember(Name = "状态")]
        [DocumentTranslation(Name = "Status", locale = "en")]
        [DocumentTranslation(Name = "状態", locale = "ja")]
        public string status = T41();

        [StatusMember(Name = "帧周期")]
        [DocumentTranslation(Name = "Frame Interval", locale = "en")]
        public float currentInterval;

        [StatusMember(Name = "帧周期(平均)")]
        [DocumentTranslation(Name = "Frame Interval(avg)", locale = "en")]
        public double avgTime;

        [StatusMember(Name = "时间戳ms")]
        [DocumentTranslation(Name = "Timestamp(ms)", locale = "en")]
        public long time; // 时间戳 ms

        [StatusMember(Name = "在线")]
        [DocumentTranslation(Name = "Online", locale = "en")]
        public bool online;

        [StatusMember(Name = "无新帧时长ms")]
        [DocumentTranslation(Name = "No-new-frame ms", locale = "en")]
        public long silentMs;
        public long lastFrameTime;   // 最近一帧接收时间ms（看门狗），非状态字段
        private CameraFrame lastCapture;

        /// <summary>
        /// Address of the published pixel buffer; capture compares it against its own buffers to
        /// choose the next target.
        /// </summary>
        public nint buffer;
        /// <summary>
        /// Published grayscale buffer; with one channel it is the same address as buffer.
        /// </summary>
        public nint bufferBW;
        private CameraFrame lastCaptureBW;
        public Thread th;
        /// <summary>
        /// Used by Stale; capture overwrites it from offlineMs before each wait.
        /// </summary>
        public int offlineThres = 500;
        public RegCore rc = null;

        /// <summary>该帧是否已超时（离线）。</summary>
        public bool Stale => !online || (G.watch.TimeStampMillis - lastFrameTime) > offlineThres;
        internal string sourceName = "unknown";

        /// <summary>相机线程收到新帧时调用：维持在线并复位计时。</summary>
        public void MarkFrame()
        {
            // Resets the watchdog; only the capture loop calls it, inside the notify lock.
            lastFrameTime = G.watch.TimeStampMillis;
            silentMs = 0;
            online = true;
        }
        /// <summary>
        /// Guards the published frame fields and is pulsed on every new frame, on going offline and
        /// on loop errors.
        /// </summary>
        public object notify = new();

        /// <summary>
        /// Copies the published buffer into a new managed frame. Calls for the same scanC and mode
        /// return the same cached object, so repeated readers share one copy.
        /// </summary>
        private bool TrySnapshotFrame(bool grayscale, out CameraFrame frame)
        {
            frame = null;
            lock (notify)
            {
                // A time of 0 means nothing has been published yet; stale frames are refused
                // rather than returned old.
                if (time == 0 || Stale)
                    return false;
                var cached = grayscale ? lastCaptureBW : lastCapture;
                if (cached != null && cached.counter == scanC)
                {
                    frame = cached;
                    return true;
                }

                // Grayscale snapshots are always one channel, whatever the camera channel count.
                int outputChannel = grayscale ? 1 : channel;
                nint source = grayscale ? bufferBW : buffer;
                // Byte size is checked again against the current shape before any unmanaged read.
                if (!TryGetImageByteCount(width, height, outputChannel, out int byteCount, out string reason) ||
                    source == nint.Zero)
                {
                    if (source == nint.Zero)
                        reason = (grayscale ? "BW" : "color") + " source buffer is null";
                    CameraTrap("CAMERA_FRAME_SNAPSHOT_TRAP", sourceName,
                        "camera=" + sourceName + "; mode=" + (grayscale ? "BW" : "color") +
                        "; reason=" + reason + "; width=" + width + "; height=" + height +
                        "; configuredChannel=" + channel + "; outputChannel=" + outputChannel +
                        "; scanC=" + scanC + "; time=" + time + "; online=" + online +
                        "; silentMs=" + silentMs + "; buffer=0x" + buffer.ToInt64().ToString("X") +
                        "; bufferBW=0x" + bufferBW.ToInt64().ToString("X"));
                    return false;
                }
                // Counter and time come from the same locked state as the pixels.
                var copy = new CameraFrame
                {
                    width = width,
                    height = height,
                    channel = outputChannel,
                    counter = scanC,
                    st_time = time,
                    debugSource = sourceName,
                    pixel = new byte[byteCount]
                };
                // The unmanaged read stays inside the notify lock, so capture cannot publish the
                // other buffer mid-copy.
                try { Marshal.Copy(source, copy.pixel, 0, copy.pixel.Length); }
                catch (Exception exception)
                {
                    CameraTrap("CAMERA_FRAME_COPY_TRAP", sourceName,
                        "camera=" + sourceName + "; mode=" + (grayscale ? "BW" : "color") +
                        "; width=" + width + "; height=" + height + "; channel=" + outputChannel +
                        "; bytes=" + byteCount + "; scanC=" + scanC + "; time=" + time +
                        "; source=0x" + source.ToInt64().ToString("X"), null, exception);
                    return false;
                }

                // Only successful copies replace the cache for their mode.
                if (grayscale)
                    lastCaptureBW = copy;
                else
                    lastCapture = copy;
                frame = copy;
                return true;
            }
        }

        public CameraFrame ObtainFrame()
        {
            // Null when no frame is published, the camera is stale, or the copy failed.
            return TrySnapshotFrame(false, out var frame) ? frame : null;
        }

        public CameraFrame ObtainFrameBW()
        {
            return TrySnapshotFrame(true, out var frame) ? frame : null;
        }
    }

    public class CameraFrame : Types.Frame
    {
        /// <summary>
        /// Process-wide cache of at most 10 frame bitmaps, matched by frame reference and evicted
        /// oldest first.
        /// </summary>
        private static Queue<(CameraFrame, Bitmap)> bitmapCache = new();
        internal string debugSource = "unknown";
        public byte[] pixel;
        public int width;
        public int height;
        public int channel;

        public Bitmap getBitmap()
        {
            // Falls back to a 1x1 indexed placeholder instead of returning null.
            return TryGetBitmap(out var bitmap, null)
                ? bitmap
                : new(1, 1, PixelFormat.Format8bppIndexed);
        }

        public bool TryGetBitmap(out Bitmap? bitmap, string consumer = null)
        {
            lock (bitmapCache)
            {
                // Reference match, so two frame objects with equal pixels get separate bitmaps.
                if (bitmapCache.Any(p => p.Item1 == this))
                {
                    bitmap = bitmapCache.First(p => p.Item1 == this).Item2;
                    return true;
                }

                // Consumer is appended to the trap key, so failures are throttled per source and
                // consumer.
                string composite = debugSource + "/" + (consumer ?? "unspecified");
                if (!TryBytesToBitmap(pixel, width, height, channel, out var next, composite))
                {
                    CameraTrap("CAMERA_FRAME_BITMAP_TRAP", debugSource,
                        "source=" + debugSource + "; consumer=" + (consumer ?? "unspecified") +
                        "; counter=" + counter + "; st_time=" + st_time + "; width=" + width +
                        "; height=" + height + "; channel=" + channel + "; pixelBytes=" +
                        (pixel?.Length ?? -1), pixel);
                    bitmap = null;
                    return false;
                }

                // Adding to a full cache disposes the oldest bitmap, so a returned bitmap is
                // disposed once ten newer ones are added.
                if (bitmapCache.Count >= 10)
                {
                    bitmapCache.Dequeue().Item2.Dispose();
                }
                bitmapCache.Enqueue((this, next));
                bitmap = next;
                return true;
            }
        }
    }
}
