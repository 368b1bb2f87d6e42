/*
 * Sets up one shared ILGPU accelerator and provides index-compaction kernels. The static
 * constructor starts it only when the configuration asks for it; otherwise TryStartILGPU starts it
 * on first demand. Startup is tried at most once, and a failure turns the configured GPU flag off.
 * GetStream works only after an accelerator exists. The Compress kernels take an inclusive prefix
 * sum of 0/1 keep flags and move each kept item to position prefixSum[i]-1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Cryptography;
using ILGPU;
using ILGPU.Runtime;

namespace DetourCore
{
    public class GPU
    {

        static GPU()
        {
            DetourCore.Debug.D.Log("> Starting ILGPU...");
            if (TryGetConfiguredUseGpu())
                TryStartILGPU();
        }

        static uint[] rnds = new uint[] {
            3543764227, 4097877221, 3642913321, 3567237353, 2294909083, 3193692941, 2560269653, 2306424403, 3052360187, 1863507203,
            2243316077, 1136873611, 2418908003, 1344875621, 4019331119, 2566796957, 2588616493, 3129009133, 3091343249, 1188055391,
         };

        public static Context ilctx;
        public static Accelerator ilacc;

        static readonly object startLock = new();
        static bool startAttempted;

        static Dictionary<string, AcceleratorStream> streams = new();


        /// <summary>
        /// The empty name gives the accelerator's default stream. Any other name gets its own
        /// stream, made on the first request and cached under a lock so later calls with that name
        /// reuse it.
        /// </summary>
        public static AcceleratorStream GetStream(string name = "")
        {
            if (ilacc != null)
            {
                if (name == "")
                {
                    return ilacc.DefaultStream;
                }
                else
                {
                    lock (streams)
                    {
                        if (streams.TryGetValue(name, out var stream))
                        {
                            return stream;
                        }
                        else
                        {
                            Console.WriteLine($"Create GPU stream {name}");
                            return streams[name] = ilacc.CreateStream();
                        }
                    }
                }
            }
            else
                throw new Exception("GPU not enabled!");
        }

        public static bool TryStartILGPU()
        {
            // This first check skips the lock once an accelerator exists; the check inside the
            // lock catches a start that finished while this call was waiting.
            if (ilacc != null)
                return true;

            lock (startLock)
            {
                if (ilacc != null)
                    return true;
                // Only one start attempt is made, so after a failed or GPU-less start every later
                // call returns false right away.
                if (startAttempted)
                    return false;

                startAttempted = true;
                try
                {
                    StartILGPU();
                    // StartILGPU returns normally when it finds no GPU, so success is judged by
                    // whether an accelerator was actually created.
                    return ilacc != null;
                }
                catch (Exception ex)
                {
                    DetourCore.Debug.D.Log($"  > ILGPU startup failed: {ex.Message}");
                    TrySetConfiguredUseGpu(false);
                    return false;
                }
            }
        }

        static bool TryGetConfiguredUseGpu()
        {
            // If reading the configuration throws, the GPU is not started here, but a later
            // TryStartILGPU call can still start it.
            try { return Configuration.conf.useGPU; }
            catch (Exception ex)
            {
                DetourCore.Debug.D.Log($"  > GPU config unavailable, lazy GPU startup only: {ex.Message}");
                return false;
            }
        }

        static void TrySetConfiguredUseGpu(bool value)
        {
            try { Configuration.conf.useGPU = value; }
            catch { }
        }

        public static void StartILGPU()
        {
            if (ilacc != null)
                return;

            // All accelerator types are enabled so every device can be listed; the choice among
            // them is made below.
            ilctx = Context.Create()
                .AllAccelerators()
                .Optimize(OptimizationLevel.O2)
                .Math(MathMode.Fast32BitOnly)
                .Arrays(ArrayMode.InlineMutableStaticArrays)
                .EnableAlgorithms()
                .ToContext();

            Device? bestDevice = null;

            // * Iterate through all the available devices
            foreach (var device in ilctx)
            {
                DetourCore.Debug.D.Log($"  > ILGPU:{device.Name}, cores={device.NumMultiprocessors}");
                // CPU accelerators are skipped; strict comparison keeps the first device on ties.
                if (device.AcceleratorType != AcceleratorType.CPU && (bestDevice == null || device.NumMultiprocessors > bestDevice.NumMultiprocessors))
                {
                    bestDevice = device;
                }
            }
            // The GPU with the most multiprocessors is used. Without one, none is created.
            if (bestDevice != null && bestDevice.AcceleratorType != AcceleratorType.CPU)
            {
                ilacc = bestDevice.CreateAccelerator(ilctx);
            }
            else
            {
                DetourCore.Debug.D.Log("No GPU found, disable GPU ability");
                TrySetConfiguredUseGpu(false);
            }
        }

        /// <summary>
        /// Thread i writes only where the scan goes up at i, which means item i was flagged.
        /// Example: flags 0,1,1,0,1 give prefixSum 0,1,2,2,3, so i=1, 2 and 4 write result[0],
        /// result[1] and result[2].
        /// </summary>
        public static void Compress<T>(Index1D i, ArrayView<T> src, ArrayView<T> result, ArrayView<int> prefixSum)
        where T : unmanaged
        {
            if (i == 0 && prefixSum[i] == 1 || i > 0 && prefixSum[i - 1] != prefixSum[i])
            {
                result[prefixSum[i] - 1] = src[i];
            }
        }

        /// <summary>
        /// This kernel works like Compress, but it reads the source at i+bias, so the scan covers a
        /// window that starts bias items into src.
        /// </summary>
        public static void CompressFrom<T>(Index1D i, ArrayView<T> src, ArrayView<T> result, ArrayView<int> prefixSum, int bias)
        where T : unmanaged
        {
            if (i == 0 && prefixSum[i] == 1 || i > 0 && prefixSum[i - 1] != prefixSum[i])
            {
                result[prefixSum[i] - 1] = src[i + bias];
            }
        }

        /// <summary>
        /// Instead of the items, it writes the kept thread indices, which gives the positions of
        /// the flagged entries in order.
        /// </summary>
        public static void CompressIdx(Index1D i, ArrayView<int> result, ArrayView<int> prefixSum)
        {
            if (i == 0 && prefixSum[i] == 1 || i > 0 && prefixSum[i - 1] != prefixSum[i])
            {
                result[prefixSum[i] - 1] = i.X;
            }
        }
    }

}
