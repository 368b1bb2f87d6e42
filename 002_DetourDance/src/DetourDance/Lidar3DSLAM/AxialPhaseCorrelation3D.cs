/*
 * Builds candidate rotations between two 3D point clouds on the GPU by comparing per-direction
 * histograms. FibFeatures projects a cloud onto featureAmount directions spread over the unit
 * sphere, histograms the wrapped projections for each direction, and keeps only the directions
 * whose significance is highest in their coarse neighbourhood. Register samples the template and
 * the current cloud, transforms every template histogram and the selected current histograms with
 * cuFFT, then phase-correlates each selected current direction against all template directions and
 * reduces to one best template direction. Pairs of matches that keep their angular distance give
 * rotations through SVD, each scored against all matches.
 */
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.Cuda;
using ILGPU.Util;
using ILGPU.Algorithms;
using ILGPU.Algorithms.ScanReduceOperations;
using System;
using System.Numerics;
using System.Drawing;
using DetourCore.Debug;
using System.Linq;
using DetourCore.Misc;
using DetourCore;
using System.Collections.Generic;
using OpenCvSharp;
using System.Formats.Asn1;
using DetourCore.CartDefinition;
using System.Runtime.InteropServices;
using LessokajiProtect;

namespace DetourDance.Lidar3DSLAM;

public class AxialPhaseCorrelation3D {
    public class FibFeatures {
        /// <summary>
        /// Gives point i of N on the unit sphere: z falls evenly from near 1 to near -1 in steps of
        /// 2/N, r keeps the point at unit length, and the azimuth grows by a fixed angle per index.
        /// For i = 0, N = 4: z = 1 - 1/4 = 0.75.
        /// </summary>
        public static Vector3 SphericalFibbonaci(int i, int N) {
            double p = 3.883222077450933 * i;
            float zi = 1.0f - ((2f * (i + 0.5f)) / N);
            float r = XMath.Sqrt(1 - zi * zi);
            var x = XMath.Cos(p) * r;
            var y = XMath.Sin(p) * r;
            var z = zi;
            return new Vector3((float)x, (float)y, z);
        }
        private const int gSz = 128; // group size, threads per feature
        private readonly MemoryBuffer1D<Vector3, Stride1D.Dense> v3buf;
        /// <summary>
        /// Row-major histograms: direction i occupies entries i*featureLen through i*featureLen +
        /// featureLen - 1, each normalised to 0..1 by Sampler.
        /// </summary>
        public MemoryBuffer1D<float, Stride1D.Dense> feat; // [feature, feature-element] N x FLEN features
        /// <summary>
        /// Per-direction significance, 1 / (mean normalised bin + 0.001), so flatter-bottomed,
        /// peakier histograms score higher.
        /// </summary>
        public MemoryBuffer1D<float, Stride1D.Dense> sigs; // [feature] N near salient regions
        public MemoryBuffer1D<float, Stride1D.Dense> regions;
        /// <summary>
        /// Histograms of the selected directions packed densely by CompressFeat, at most
        /// featureRegion rows.
        /// </summary>
        public MemoryBuffer1D<float, Stride1D.Dense> resultFeat; // [feature, element] N x FLEN, compressed selected features
        public MemoryBuffer1D<int, Stride1D.Dense> resultIdx; // [feature]
        [StatusMember(Name = "apr feature extraction time")]
        public static double feat_ms = 0;
        private static readonly ScanProvider scanprovider = DetourCore.GPU.ilacc.CreateScanProvider<int>(featureAmount);
        private readonly BufferedScan<int, Stride1D.Dense, Stride1D.Dense> scan;
        private MemoryBuffer1D<int, Stride1D.Dense> reduceVal;
        private MemoryBuffer1D<int, Stride1D.Dense> reduceSum;
        /// <summary>
        /// Direction indices of the selected features, in ascending prefix-sum order; row r of
        /// resultFeat belongs to ridx[r].
        /// </summary>
        public int[] ridx; // [feature] result index
        public string name = "/";

        private FibFeatures(string name) {
            scan = scanprovider.CreateScan<int, Stride1D.Dense, Stride1D.Dense, AddInt32>(ScanKind.Inclusive);
            // Input clouds passed to SampleFeatures must not exceed 8,388,608 points, since the
            // upload writes SubView(0, v3.Length) of this buffer.
            v3buf = DetourCore.GPU.ilacc.Allocate1D<Vector3>(8_388_608);
            feat = DetourCore.GPU.ilacc.Allocate1D<float>(featureAmount * featureLen);
            resultFeat = DetourCore.GPU.ilacc.Allocate1D<float>(featureRegion * featureLen);
            sigs = DetourCore.GPU.ilacc.Allocate1D<float>(featureAmount);
            // Holds 1024 entries, matching the 0..1023 clamp on region indices in Sampler and
            // Choose.
            regions = DetourCore.GPU.ilacc.Allocate1D<float>(1024);
            reduceVal = DetourCore.GPU.ilacc.Allocate1D<int>(featureAmount);
            reduceSum = DetourCore.GPU.ilacc.Allocate1D<int>(featureAmount);
            resultIdx = DetourCore.GPU.ilacc.Allocate1D<int>(featureAmount);
            this.name = name;
        }

        public static FibFeatures Get(string name) {
            return GetOnce<FibFeatures>.Get(name, () => new(name));
        }

        /// <summary>
        /// Kernel run as featureAmount groups of featureLen threads: the group picks the direction,
        /// the thread picks both the histogram bin it reports and the points it reads.
        /// </summary>
        private static void Sampler(ArrayView<Vector3> v3, int v3Total, ArrayView<float> feature, ArrayView<float> significance, ArrayView<float> figRegions) {
            // one group per direction, one thread per histogram bin
            int i0 = Grid.GlobalIndex.X;
            int i = i0 / featureLen, j = i0 % featureLen;
            var axis = SphericalFibbonaci(i, featureAmount);
            var hist = SharedMemory.Allocate<float>(featureLen);
            hist[j] = 0;
            // The barrier keeps any thread from adding into a bin before its owner has zeroed it.
            Group.Barrier();

            // Thread j reads points j, j + featureLen, j + 2*featureLen, ...; points past the last
            // full multiple of featureLen are not read.
            for (int k = 0; k < v3Total / featureLen; ++k) {
                float proj = Vector3.Dot(v3[k * featureLen + j], axis) / period;
                // Projections are wrapped by period, so only their position within one period
                // matters; bin lies in 0..featureLen.
                float bin = (proj - XMath.Floor(proj)) * featureLen;
                int center = (int)XMath.Round(bin);
                float offset = bin - center;
                // Rounding can give center = featureLen (bin 127.6 gives 128), which wraps to 0.
                int wrapped = (center + featureLen) % featureLen;
                for (int d = -3; d <= 3; ++d) {
                    int slot = wrapped + d;
                    if (slot < 0) slot += featureLen;
                    if (slot >= featureLen) slot -= featureLen;
                    // Splats a weight into seven neighbouring bins with wraparound. For bin 5.3:
                    // center 5, offset 0.3, bin 5 gets exp(-0.2) = 0.82, bin 6 gets exp(-0.47) =
                    // 0.63. Atomics are needed because threads splat into overlapping bins.
                    Atomic.Add(ref hist[slot], XMath.Exp(-XMath.Abs(offset - d) / 1.5f));
                }
            }
            Group.Barrier();

            // Both extremes are reduced across the whole group so every thread normalises its own
            // bin with the same range.
            float hmax = GroupExtensions.AllReduce<float, MaxFloat>(hist[j]);
            float hmin = GroupExtensions.AllReduce<float, MinFloat>(hist[j]);
            float normalized = (hist[j] - hmin) / (hmax - hmin);
            feature[i * featureLen + j] = normalized;
            // The summed normalised values are read only by thread 0 below.
            float total = GroupExtensions.Reduce<float, AddFloat>(normalized);

            if (j == 0) {
                float sig = total / featureLen;
                // Example: a mean normalised bin of 0.25 gives 1 / 0.251 = 3.98; the 0.001 caps
                // the result at 1000 when the mean is 0.
                sig = 1 / (sig + 0.001f);
                significance[i] = sig;

                // locate the neighbouring points of a coarse spherical fibonacci grid
                double level = XMath.Max(2d, (double)XMath.Floor(XMath.Log2(7193.4106f * (1f - axis.Z * axis.Z)) / XMath.Log2(2.618034f)));
                float fib = (float)(XMath.Pow(1.6180340051651, level) / 2.2360680103302);
                var fk = new Vector2(XMath.Round(fib), XMath.Round(fib * 1.618034f));
                var ka = 2f * fk / 1024f;
                float ux = LessMath.fract((fk.X + 1f) * 1.618034f) - 0.618034f;
                float uy = LessMath.fract((fk.Y + 1f) * 1.618034f) - 0.618034f;
                var kb = 6.2831855f * new Vector2(ux, uy);
                float det = ka.Y * kb.X - ka.X * kb.Y;
                float a00 = ka.Y / det, a10 = -ka.X / det, a01 = kb.Y / det, a11 = -kb.X / det;
                float phi = XMath.Atan2(axis.Y, axis.X);
                float cz = axis.Z - 1f + 0.0009765625f;
                var cell = new Vector2(LessMath.Floor(a00 * phi + a01 * cz), LessMath.Floor(a10 * phi + a11 * cz));
                for (int corner = 0; corner < 4; ++corner) {
                    var off = new Vector2(corner & 1, corner >> 1);
                    int region = (int)LessMath.clamp(Vector2.Dot(fk, off + cell), 0f, 1023f);
                    // Each of the four corners raises its region to at least sig. Regions start at
                    // zero and sig is always positive, so afterwards every region holds the
                    // largest significance of any direction touching it.
                    Atomic.Max(ref figRegions[region], sig);
                }
            }
        }

        /// <summary>
        /// One thread per direction; reads the region maxima written by Sampler and marks winners
        /// in reduce, which SampleFeatures clears first so losers stay 0.
        /// </summary>
        private static void Choose(ArrayView<float> significance, ArrayView<float> figRegions, ArrayView<int> reduce) {
            int i = Grid.GlobalIndex.X;
            float sig = significance[i];
            var axis = SphericalFibbonaci(i, featureAmount);

            // This must stay identical to the cell computation in Sampler, or a direction would be
            // checked against regions it never wrote to.
            double level = XMath.Max(2d, (double)XMath.Floor(XMath.Log2(7193.4106f * (1f - axis.Z * axis.Z)) / XMath.Log2(2.618034f)));
            float fib = (float)(XMath.Pow(1.6180340051651, level) / 2.2360680103302);
            var fk = new Vector2(XMath.Round(fib), XMath.Round(fib * 1.618034f));
            var ka = 2f * fk / 1024f;
            float ux = LessMath.fract((fk.X + 1f) * 1.618034f) - 0.618034f;
            float uy = LessMath.fract((fk.Y + 1f) * 1.618034f) - 0.618034f;
            var kb = 6.2831855f * new Vector2(ux, uy);
            float det = ka.Y * kb.X - ka.X * kb.Y;
            float a00 = ka.Y / det, a10 = -ka.X / det, a01 = kb.Y / det, a11 = -kb.X / det;
            float phi = XMath.Atan2(axis.Y, axis.X);
            float cz = axis.Z - 1f + 0.0009765625f;
            var cell = new Vector2(LessMath.Floor(a00 * phi + a01 * cz), LessMath.Floor(a10 * phi + a11 * cz));

            // keep only directions that are the most significant in every touched region
            for (int corner = 0; corner < 4; ++corner) {
                var off = new Vector2(corner & 1, corner >> 1);
                int region = (int)LessMath.clamp(Vector2.Dot(fk, off + cell), 0f, 1023f);
                // A direction's own sig is already in each region it touched, so it survives only
                // if it equals the maximum in all four; tied directions all survive.
                if (sig < figRegions[region]) return;
            }
            reduce[i] = 1;
        }

        /// <summary>
        /// Packs the histograms of marked directions using the inclusive prefix sum of the marks.
        /// Example: marks 0,1,1,0,1 give sums 0,1,2,2,3; directions 1, 2 and 4 go to rows 0, 1 and
        /// 2.
        /// </summary>
        public static void CompressFeat(Index2D i, ArrayView<float> src, ArrayView<float> result, ArrayView<int> prefixSum) {
            // i.X : feature (0~featureAmount)
            // i.Y : feature element (0~featureLen-1)
            // result : selected features x featureLen
            if (i.X == 0 && prefixSum[i.X] == 1 || i.X > 0 && prefixSum[i.X - 1] != prefixSum[i.X]) {
                result[(prefixSum[i.X] - 1) * featureLen + i.Y] = src[i.X * featureLen + i.Y];
            }
        }

        /// <summary>
        /// Runs the whole feature pipeline on one named stream, Sampler, Choose, scan, index
        /// compaction and feature compaction, so each step sees the previous one's results, then
        /// synchronises and reads the selection back.
        /// </summary>
        public void SampleFeatures(Vector3[] v3) {
            var o_time = DetourCore.G.watch.ElapsedTicks;
            var stream = DetourCore.GPU.GetStream($"APRfeat-{name}");
            v3buf.View.SubView(0, v3.Length).CopyFromCPU(stream, v3);
            // Regions must be zero before Sampler's atomic maxima, and the marks zero before
            // Choose sets only winners.
            regions.MemSetToZero(stream);
            reduceVal.MemSetToZero(stream);

            DetourCore.GPU.ilacc.Launch(
                Sampler,
                stream,
                new KernelConfig(featureAmount, featureLen),
                v3buf.View.BaseView,v3.Length,
                feat.View.BaseView, sigs.View.BaseView, regions.View.BaseView
            );

            // featureAmount / featureLen groups of featureLen threads give one thread per
            // direction. The launch runs on the same stream after Sampler, so all region maxima
            // are final before they are compared.
            DetourCore.GPU.ilacc.Launch(
                Choose,
                stream,
                new KernelConfig(featureAmount / featureLen, featureLen),
                sigs.View.BaseView, regions.View.BaseView, reduceVal.View.BaseView
            );

            /* compute prefix-sum */
            scan.Invoke(stream, reduceVal.View, reduceSum.View);
            // Fills resultIdx from the prefix sums; ridx later keeps only its first nFeat entries.
            DetourCore.GPU.ilacc.LaunchAutoGrouped(
                DetourCore.GPU.CompressIdx,
                stream,
                new Index1D(featureAmount),
                resultIdx.View.BaseView,reduceSum.View.BaseView
            );

            /* compress feature */


            DetourCore.GPU.ilacc.LaunchAutoGrouped(
                CompressFeat,
                stream,
                new Index2D(featureAmount, featureLen),
                feat.View.BaseView,
                resultFeat.View.BaseView,
                reduceSum.View.BaseView
            );

            // Register relies on this synchronisation: feat and resultFeat are complete when
            // SampleFeatures returns.
            stream.Synchronize();

            // The last inclusive prefix sum is the number of selected directions.
            int nFeat = reduceSum.View.SubView(featureAmount - 1, 1).GetAsArray1D()[0];
            feat_ms = DetourCore.G.watch.intervalMs(o_time);

            Console.WriteLine($"apr: {DetourCore.G.watch.intervalMs(o_time)}ms, sel={nFeat}");
            regions.GetAsArray1D();
            this.ridx = resultIdx.GetAsArray1D().Take(nFeat).ToArray();
            float[] cs = sigs.GetAsArray1D();
            {
                var f = DetourCore.Debug.D.inst.getPainter("apc-feat");
                f.clear();
                foreach (var ii in ridx) {
                    f.drawLine3D(Color.Azure, 1, Vector3.Zero, 5000 * (LessMath.SphericalFibbonaci(ii, featureAmount)));
                }
                // Inverts the significance formula to get back the mean normalised bin for
                // colouring.
                cs = cs.Select(p => 1 / p - 0.001f).ToArray();
                float xm = cs.Max(), m = cs.Min();

                for (int i = 0; i < cs.Length; ++i) {
                    // Maps each direction's mean onto 0..1 between the smallest and largest mean
                    // for its hue.
                    float l = (cs[i] - m) / (xm - m);
                    HSLColor c = new(l, 1 - l/2, 0.5);
                    f.drawDotG3(c, 7, LessMath.SphericalFibbonaci(i, featureAmount) * 2000);
                }
            }

            var featArr = feat.View.SubView(0, featureAmount*featureLen).GetAsArray1D();
            // Dumps all histograms as an image: normalised to 0..255, converted to bytes,
            // transposed so directions run along the width, histogram-equalised and saved under
            // the instance name.
            Mat src = Mat.FromPixelData([featureAmount, featureLen], MatType.CV_32FC1, featArr);
            Mat img = new();
            Cv2.Normalize(src, img, 0, 255, NormTypes.MinMax);
            img.ConvertTo(img, MatType.CV_8UC1, 1, 0);
            img = img.Transpose();

            Cv2.EqualizeHist(img, img);
            img.SaveImage($"{name}.jpg");
        }
    }

    /// <summary>
    /// Histogram bins per direction; cuFFT R2C turns 128 reals into 65 complex values, the FLEN in
    /// PhasePrepare.
    /// </summary>
    private const int featureLen = 128;
    /// <summary>
    /// Number of sphere directions sampled per cloud.
    /// </summary>
    private const int featureAmount = 8192;
    /// <summary>
    /// Rows in resultFeat and batch size of the FFT over selected current features.
    /// </summary>
    private const int featureRegion = 1024;
    /// <summary>
    /// Projection wrap length used by Sampler.
    /// </summary>
    private const float period = 4321;
    private string name;


    private readonly CuFFT cufft;
    private CuFFTPlan planFTempl;
    private CuFFTPlan planFCmp;
    private CuFFTPlan planRTempl;

    /// <summary>
    /// Spectra and phase-correlation scratch, each sized featureAmount * groupSz, which exceeds the
    /// featureAmount * 65 complex values used.
    /// </summary>
    private readonly MemoryBuffer1D<Float2, Stride1D.Dense> templZ, currentZ, pcTmp;
    private readonly MemoryBuffer1D<float, Stride1D.Dense> heat;

    /// <summary>
    /// Per template direction: peak value and sub-bin peak position from AxialCorrespondence.
    /// </summary>
    private readonly MemoryBuffer1D<(float,float), Stride1D.Dense> corresult;
    /// <summary>
    /// Per-group maxima from ReducePosCmp as (peak, position, template direction); slot 0 ends up
    /// holding the global best.
    /// </summary>
    private readonly MemoryBuffer1D<(float,float,int), Stride1D.Dense> fresult;
    /// <summary>
    /// Completion counters for ReducePosCmp, one slot per loop iteration in Register.
    /// </summary>
    private readonly MemoryBuffer1D<int, Stride1D.Dense> syncer;

    private const int groupSz = 128;

    private struct MaxPos {
        public float max;
        public int pos;
    }

    private AxialPhaseCorrelation3D(string name) {
        this.name = name;
        cufft = new();

        templZ = DetourCore.GPU.ilacc.Allocate1D<Float2>((featureAmount) * groupSz);
        currentZ = DetourCore.GPU.ilacc.Allocate1D<Float2>((featureAmount) * groupSz);
        pcTmp = DetourCore.GPU.ilacc.Allocate1D<Float2>((featureAmount) * groupSz);
        heat = DetourCore.GPU.ilacc.Allocate1D<float>((featureAmount) * groupSz);

        corresult = DetourCore.GPU.ilacc.Allocate1D<(float,float)>(featureAmount);
        fresult = DetourCore.GPU.ilacc.Allocate1D<(float,float,int)>(featureAmount / groupSz);
        syncer = DetourCore.GPU.ilacc.Allocate1D<int>(featureAmount);

        // Forward transform of every template histogram, featureAmount batches of groupSz reals.
        CuFFTException.ThrowIfFailed(cufft.Plan1D(out planFTempl,
            groupSz, 
            CuFFTType.CUFFT_R2C, featureAmount
        ));
        // Forward transform of the packed current histograms, featureRegion batches.
        CuFFTException.ThrowIfFailed(cufft.Plan1D(out planFCmp,
            groupSz, 
            CuFFTType.CUFFT_R2C, featureRegion
        ));
        // Inverse transform back to featureAmount real correlation rows of groupSz values.
        CuFFTException.ThrowIfFailed(cufft.Plan1D(out planRTempl,
            groupSz, 
            CuFFTType.CUFFT_C2R, featureAmount
        ));
    }

    public static AxialPhaseCorrelation3D Get(string name) {
        return GetOnce<AxialPhaseCorrelation3D>.Get(name, () => new AxialPhaseCorrelation3D(name));
    }

    /// <summary>
    /// Phase correlation of current spectrum row pos against every template spectrum: thread i0
    /// handles template i, frequency j.
    /// </summary>
    public static void PhasePrepare(ArrayView<Float2> templ, ArrayView<Float2> cmpvec, int pos, ArrayView<Float2> outpc) {
        const int FLEN = 65;
        int i0 = Grid.GlobalIndex.X;
        int i = i0 / FLEN;
        int j = i0 % FLEN;
        var cIN = cmpvec[pos * FLEN + j];
        var tIN = templ[i * FLEN + j];

        // Computes templ times the conjugate of cmpvec.
        float newReal = tIN.X * cIN.X + tIN.Y * cIN.Y;
        float newImag = -tIN.X * cIN.Y + tIN.Y * cIN.X;
        // Keeps only the phase; the 1e-6 prevents division by zero on empty frequencies.
        float magnitude = XMath.Sqrt(newReal * newReal + newImag * newImag) + 1e-6f;
        Float2 result = new Float2(newReal / magnitude, newImag / magnitude);
        // Squares the unit phasor, doubling each phase, so for a pure circular shift s the inverse
        // transform peaks near 2s modulo featureLen.
        Float2 outz = new(result.X*result.X - result.Y*result.Y, 2*result.X*result.Y);

        outpc[i0] = outz;
    }

    /// <summary>
    /// One group per template direction finds the largest correlation value and refines its
    /// position with a parabola through the neighbours.
    /// </summary>
    public static void AxialCorrespondence(ArrayView<float> ifft, ArrayView<(float, float)> result) {
        int i0 = Grid.GlobalIndex.X;
        int i = i0 / groupSz, j = i0 % groupSz;
        const int count = groupSz;
        float val = ifft[i * groupSz + j];
        var mm = SharedMemory.Allocate1D<float>(groupSz);
        var mp = SharedMemory.Allocate1D<int>(groupSz);
        mm[j] = val;
        mp[j] = j;
        Group.Barrier();

        // Tree reduction: at each step, threads at multiples of 2*parallelFactor take the larger
        // of their slot and the one parallelFactor further; after log2(128) = 7 steps slot 0 holds
        // the maximum. Strict < keeps the lower index on ties.
        for (int parallelFactor = 1; parallelFactor < count; parallelFactor *= 2) {
            int otherIdx = j + parallelFactor;
            if (j % (2 * parallelFactor) == 0 && otherIdx < count && mm[j] < mm[otherIdx]) {
                mm[j] = mm[otherIdx];
                mp[j] = mp[otherIdx];
            }
            Group.Barrier();
        }

        if (j == 0) {
            MaxPos res = new() { max = mm[0], pos = mp[0] };
            int p = res.pos;
            // Neighbours wrap around the 128-bin row, matching the circular correlation.
            float leftFl = (p == 0) ? ifft[(i + 1)*groupSz - 1] : ifft[i * groupSz + p-1];
            float rightFl = (p == count - 1) ? ifft[i * groupSz] : ifft[i * groupSz + p + 1];
            // Vertex of the parabola through left, peak, right. Example: left 0.5, peak 1, right
            // 0.7 gives -(0.2)/2/(-0.8) = +0.125, so the position is p + 0.125; 1e-5 guards a flat
            // top.
            result[i] = new(res.max, p + -(rightFl - leftFl) / 2 / (1e-5f + leftFl + rightFl - 2 * res.max));
        }
    }

    /// <summary>
    /// Launched as featureAmount / groupSz = 64 groups; each keeps its best template direction,
    /// then the last group to finish folds all 64 into finresult[0].
    /// </summary>
    public static void ReducePosCmp(ArrayView<(float,float)> result, ArrayView<(float, float, int)> finresult, ArrayView<int> syncer, int spos) {
        int i0 = Grid.GlobalIndex.X;
        int i = i0 / groupSz, j = i0 % groupSz;
        const int count = groupSz;
        var mm = SharedMemory.Allocate1D<(float,float)>(groupSz);
        var mp = SharedMemory.Allocate1D<int>(groupSz);
        mm[j] = result[i0];
        // Stores the global template direction index so the winner can be identified after
        // reduction.
        mp[j] = i0;
        Group.Barrier();

        for (int parallelFactor = 1; parallelFactor < count; parallelFactor *= 2) {
            int otherIdx = j + parallelFactor;
            if (j % (2 * parallelFactor) == 0 && otherIdx < count && mm[j].Item1 < mm[otherIdx].Item1) {
                mm[j] = mm[otherIdx];
                mp[j] = mp[otherIdx];
            }
            Group.Barrier();
        }

        if (j == 0) {
            finresult[i] = (mm[0].Item1, mm[0].Item2, mp[0]);
            // The fence makes this partial maximum visible to the other groups before it is counted.
            MemoryFence.DeviceLevel();
            // Atomic.Add returns the previous count, so exactly one group, the 64th to arrive,
            // sees 63 and performs the final scan.
            if (Atomic.Add(ref syncer[spos], 1) == featureAmount / groupSz - 1) {
                var mxx = finresult[0];
                for(int g=1;g<featureAmount/groupSz;++g) {
                    if (finresult[g].Item1 > mxx.Item1) mxx = finresult[g];
                }
                finresult[0] = mxx;
            }
        }
    }

    /// <summary>
    /// Samples both clouds, matches each selected current direction to one template direction via
    /// phase correlation, and derives rotations from pairs of matches.
    /// </summary>
    public void Register(Vector3[] template, Vector3[] current) {


        var templ = FibFeatures.Get($"APR-{name}-templ");
        templ.SampleFeatures(template);

        var cur = FibFeatures.Get($"APR-{name}-current");
        cur.SampleFeatures(current);

        var stream = DetourCore.GPU.GetStream($"APR-{name}-pc") as CudaStream;

        planFTempl.SetStream(stream);
        CuFFTException.ThrowIfFailed(planFTempl.ExecR2C(templ.feat.View.BaseView, templZ.View.BaseView));
        planFCmp.SetStream(stream);
        // Transforms resultFeat as packed by Choose and CompressFeat, so spectrum row k belongs to
        // current direction ridx[k].
        CuFFTException.ThrowIfFailed(planFCmp.ExecR2C(cur.resultFeat.View.BaseView, currentZ.View.BaseView));
        // The inverse plan and the kernels below use these spectra, so both forward transforms
        // must finish first.
        stream.Synchronize();
        planRTempl.SetStream(stream);

        // featureAmount * 65 / groupSz rounds down, and the extra group covers any remainder; here
        // the division is exact, so the extra 128 threads land past the used spectra but inside
        // buffers sized featureAmount * groupSz.
        var initConfig = new KernelConfig(featureAmount * (featureLen / 2 + 1) / groupSz + 1, groupSz);
        var pcConfig = new KernelConfig(featureAmount, groupSz);
        var sw = G.watch.ElapsedTicks;
        

        // Cleared once for the whole loop. Iteration k counts in its own slot k, so
        // cur.ridx.Length must not exceed featureAmount.
        syncer.MemSetToZero(stream);

        DetourCore.Debug.D.inst.getPainter("apr").clear();


        List<(float val, float pos, int I)> bestMatches = new();
        // Each iteration correlates current feature k against all template directions and appends
        // one best match, so bestMatches follows ridx order.
        for (int k = 0; k < cur.ridx.Length; ++k) {
            DetourCore.GPU.ilacc.Launch(
                PhasePrepare,
                stream,
                initConfig, // pc 복원 시에는 결과 크기가 다르다.
                templZ.View.BaseView,
                currentZ.View.BaseView,
                k,
                pcTmp.View.BaseView
            );
            stream.Synchronize();
            CuFFTException.ThrowIfFailed(planRTempl.ExecC2R(pcTmp.View.BaseView, heat.View.BaseView));

            // Only the first correlation map is saved as an image, after a synchronise so the host
            // copy sees the finished transform.
            if (k == 0) {
                stream.Synchronize();
                var heatkp = heat.GetAsArray1D();
                {
                    Mat tmp_mat = Mat.FromPixelData([featureAmount, featureLen], MatType.CV_32FC1, heatkp);
                    Mat norm_mat = new();
                    Cv2.Normalize(tmp_mat, norm_mat, 0, 255, NormTypes.MinMax);
                    norm_mat.ConvertTo(norm_mat, MatType.CV_8UC1, 1, 0);
                    norm_mat = norm_mat.Transpose();
                    norm_mat.SaveImage($"{name}-heat.jpg");
                }
            }

            DetourCore.GPU.ilacc.Launch(
                AxialCorrespondence,
                stream,
                pcConfig,
                heat.View.BaseView,
                corresult.View.BaseView
            );
            stream.Synchronize();
            corresult.GetAsArray1D();
            // syncer slot k was zeroed once before the loop, so the completion count starts fresh
            // for this iteration.
            DetourCore.GPU.ilacc.Launch(
                ReducePosCmp,
                stream,
                new KernelConfig(featureAmount/groupSz, groupSz),
                corresult.View.BaseView,
                fresult.View.BaseView,
                syncer.View.BaseView,
                k
            );
            stream.Synchronize();
            // Slot 0 holds the best (peak, position, template direction) over all template
            // directions.
            bestMatches.Add(fresult.View.GetAsArray1D()[0]);

            
        }
        // Entry i pairs current direction ridx[i] with its matched template direction, since bestMatches
        // was filled in ridx order.
        var matches = bestMatches.Select((p, i) => (X: cur.ridx[i], Y: p.I)).ToArray();
        var rotations = new List<(float corr,Matrix4x4 mat)>();
        // Each unordered pair of matches proposes one rotation.
        for (int i = 0; i < matches.Length-1; ++i) {
            for (int j = i + 1; j < matches.Length; ++j) {
                var cs = LessMath.SphericalFibbonaci(matches[i].X, featureAmount);
                var ts = LessMath.SphericalFibbonaci(matches[i].Y, featureAmount);
                var cd = LessMath.SphericalFibbonaci(matches[j].X, featureAmount);
                var td = LessMath.SphericalFibbonaci(matches[j].Y, featureAmount);
                // A rotation keeps distances, so pairs whose chord lengths differ by more than
                // 0.05 between current and template are skipped.
                if (Math.Abs((cd-cs).Length()-(ts-td).Length()) > 0.05) continue;
                // Row a, column b accumulates c_a * t_b over the two matches, the cross-covariance
                // of current and template directions.
                var rowX = ts * cs.X + td * cd.X;
                var rowY = ts * cs.Y + td * cd.Y;
                var rowZ = ts * cs.Z + td * cd.Z;

                using Mat Sx = new(), Ux = new(), Vt = new();
                Cv2.SVDecomp(Mat.FromPixelData(3, 3, MatType.CV_32FC1, new float[] {
                    rowX.X, rowX.Y, rowX.Z,
                    rowY.X, rowY.Y, rowY.Z,
                    rowZ.X, rowZ.Y, rowZ.Z
                }), Sx, Ux, Vt, SVD.Flags.FullUV);

                // The sign of det(U)*det(Vt) flips the last axis when needed, so the result is a
                // rotation and not a reflection.
                float detSign = (float)(Ux.Determinant()*Vt.Determinant());
                using Mat rotation = Ux*Mat.FromPixelData(3,3,MatType.CV_32FC1,new float[] {
                    1,0,0,
                    0,1,0,
                    0,0,detSign
                })*Vt;
                // U*D*Vt is the transpose of the rotation taking current to template directions as
                // column vectors; Matrix4x4.TransformNormal multiplies row vectors, so loading it
                // row by row applies that rotation.
                rotation.GetArray<float>(out var elements);
                var mat = new Matrix4x4(
                    elements[0], elements[1], elements[2], 0,
                    elements[3], elements[4], elements[5], 0,
                    elements[6], elements[7], elements[8], 0,
                    0,0,0,1
                );
                // Scores the rotation over all matches: each residual between a rotated current
                // direction and its template direction goes through LessMath.gaussmf(p, 0.05, 0)
                // and the results are summed.
                double corr = Enumerable.Range(0, matches.Length)
                    .Select(p_ => 
                        (Vector3.TransformNormal(LessMath.SphericalFibbonaci(matches[p_].X, featureAmount), mat) -
                            LessMath.SphericalFibbonaci(matches[p_].Y, featureAmount)).Length()
                    ).ToArray().OrderBy(p => p).ToArray().Sum(p=>
                        LessMath.gaussmf(p, 0.05, 0)
                    );
                rotations.Add(((float)corr,mat));
            }
        }
        rotations.OrderByDescending(p => p.corr).ToArray();

        stream.Synchronize();
        Console.WriteLine($"fcorr={G.watch.intervalMs(sw)}ms");
    }
}
