using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.Misc;
using DetourDance;
using DetourDance.GPULib;
using DetourDance.Lidar3DSLAM;
using ILGPU;
using ILGPU.Runtime;
using ILGPU.Runtime.CPU;
using Xunit;

namespace DetourTests;

/// <summary>The GPU code on ILGPU's CPU accelerator, which stands in for a GPU here.</summary>
public class GpuTests
{
    static readonly Accelerator acc = Cpu();

    static Accelerator Cpu()
    {
        _ = Host.Client;
        if (GPU.ilacc == null)
        {
            GPU.ilctx = Context.Create(b => b.CPU().Arrays(ArrayMode.InlineMutableStaticArrays).EnableAlgorithms());
            GPU.ilacc = GPU.ilctx.CreateCPUAccelerator(0);
        }
        return GPU.ilacc;
    }

    [Fact]
    public void WithoutAGpuTheProgramSaysSoAndGoesOn()
    {
        _ = Host.Client;
        var since = (long)Host.Json("/api/agent/log?n=1")["nextSinceId"];
        var cpu = GPU.ilacc;
        GPU.ilacc = null;
        try
        {
            Configuration.conf.useGPU = true;
            Assert.False(GPU.TryStartILGPU());
            Assert.Null(GPU.ilacc);
            Assert.Contains(Host.Json($"/api/agent/log?sinceId={since}")["items"], i => (string)i["content"] == "No GPU found, disable GPU ability");
            Assert.False(Configuration.conf.useGPU);
            Assert.Throws<Exception>(() => GPU.GetStream());
        }
        finally
        {
            GPU.ilacc = cpu;
        }
    }

    [Fact]
    public void CompressKernelsKeepTheFlaggedItemsInOrder()
    {
        var stream = acc.DefaultStream;
        int[] flags = [1, 0, 1, 1, 0, 1, 0], src = [10, 11, 12, 13, 14, 15, 16, 17, 18];
        int sum = 0;
        var prefix = flags.Select(f => sum += f).ToArray();
        using var srcB = acc.Allocate1D(src);
        using var prefixB = acc.Allocate1D(prefix);
        using var res = acc.Allocate1D<int>(4);
        acc.LaunchAutoGrouped<Index1D, ArrayView<int>, ArrayView<int>, ArrayView<int>>(GPU.Compress, stream, flags.Length, srcB.View, res.View, prefixB.View);
        Assert.Equal([10, 12, 13, 15], res.GetAsArray1D(stream));
        acc.LaunchAutoGrouped<Index1D, ArrayView<int>, ArrayView<int>, ArrayView<int>, int>(GPU.CompressFrom, stream, flags.Length, srcB.View, res.View, prefixB.View, 2);
        Assert.Equal([12, 14, 15, 17], res.GetAsArray1D(stream));
        acc.LaunchAutoGrouped<Index1D, ArrayView<int>, ArrayView<int>>(GPU.CompressIdx, stream, flags.Length, res.View, prefixB.View);
        Assert.Equal([0, 2, 3, 5], res.GetAsArray1D(stream));
    }

    static void Fill(Index1D i, ArrayView<ILDict<float>.KVPair> dict, int n)
    {
        for (int k = 1; k <= n; k++) ILDict<float>.Add(k * 7, k * 0.5f, dict, (int)dict.Length);
    }

    static void Read(Index1D i, ArrayView<ILDict<float>.KVPair> dict, ArrayView<float> got)
    {
        var (ok, v) = ILDict<float>.Get((i + 1) * 7, dict, (int)dict.Length);
        got[i] = ok ? v : -1;
    }

    [Fact]
    public void ILDictGetsBackWhatItWasGiven()
    {
        var stream = acc.DefaultStream;
        using var dict = acc.Allocate1D<ILDict<float>.KVPair>(1024);
        dict.MemSetToZero(stream);
        using var got = acc.Allocate1D<float>(200);
        acc.LaunchAutoGrouped<Index1D, ArrayView<ILDict<float>.KVPair>, int>(Fill, stream, 1, dict.View, 200);
        acc.LaunchAutoGrouped<Index1D, ArrayView<ILDict<float>.KVPair>, ArrayView<float>>(Read, stream, 200, dict.View, got.View);
        Assert.Equal(Enumerable.Range(1, 200).Select(k => k * 0.5f), got.GetAsArray1D(stream));
    }

    public struct IndexParams : GPUSpatialIndex3DParams
    {
        public float stage1Rect => 1000;
        public float stage2X => 2;
        public uint stride => 512;
        public uint dictSz => 8192;
        public int oxyzSz => 8192;
        public int querySz => 8192;
        public int maxRetries => 16;
        public uint h1 => 2654435761;
        public uint h2 => 40503;
        public int stages => 1;
    }

    /// <summary>Stores each point in the cell floor(p / stage1Rect), as the queries' round() cells expect.</summary>
    public struct FloorSloter : GPUSpatialIndex3D<IndexParams, Vector3>.ISloter<Vector3>
    {
        public (int x, int y, int z) Hash(Vector3 p) => ((int)MathF.Floor(p.X / 1000), (int)MathF.Floor(p.Y / 1000), (int)MathF.Floor(p.Z / 1000));
    }

    public struct Dist2 : IDist<Vector3, Vector3>
    {
        public float Dist(Vector3 a, Vector3 b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z);
    }

    public struct Count : IAggregate<int, Vector3>
    {
        public int Aggregate(int a, Vector3 what, Vector3 query) => a + 1;
    }

    [Fact]
    public void SpatialIndexAgreesWithABruteForceSearch()
    {
        var rnd = new Random(3);
        Vector3 R() => new((float)rnd.NextDouble() * 5000, (float)rnd.NextDouble() * 5000, (float)rnd.NextDouble() * 2000);
        var pts = Enumerable.Range(0, 1000).Select(_ => R()).ToArray();
        var queries = Enumerable.Range(0, 300).Select(_ => R()).ToArray();
        using var ptsB = acc.Allocate1D(pts);
        using var qB = acc.Allocate1D(queries);
        var index = GPUSpatialIndex3D<IndexParams, Vector3>.Get("test-index");
        index.GenDict<FloorSloter>(ptsB, pts.Length);
        index.NN<Dist2>(qB, queries.Length);
        var nn = index.hitSlot.GetAsArray1D(index.Stream);
        for (int i = 0; i < queries.Length; i++)
        {
            int best = Enumerable.Range(0, pts.Length).MinBy(j => (pts[j] - queries[i]).LengthSquared());
            // the index answers from the query's cell, which holds every point within half a cell of it
            if (Vector3.Abs(pts[best] - queries[i]) is var d && Math.Max(d.X, Math.Max(d.Y, d.Z)) < 500)
                Assert.Equal(best, nn[i]);
        }

        using var counts = acc.Allocate1D<int>(queries.Length);
        counts.MemSetToZero(index.Stream);
        index.Traverse<int, Count>(qB, queries.Length, counts);
        var got = counts.GetAsArray1D(index.Stream);
        for (int i = 0; i < queries.Length; i++)
        {
            // the query's cell k = round(q / 1000) holds the points with k - 1 <= p / 1000 < k + 1 on each axis
            var k = new Vector3(MathF.Round(queries[i].X / 1000), MathF.Round(queries[i].Y / 1000), MathF.Round(queries[i].Z / 1000));
            bool In(float p, float c) => p / 1000 >= c - 1 && p / 1000 < c + 1;
            Assert.Equal(pts.Count(p => In(p.X, k.X) && In(p.Y, k.Y) && In(p.Z, k.Z)), got[i]);
        }

        // spread over 40 m the points fill thousands of cells, and a cell whose slots are taken probes on: each point finds itself
        var wide = pts.Select(p => p * new Vector3(8, 8, 1)).ToArray();
        using var wideB = acc.Allocate1D(wide);
        index.GenDict<FloorSloter>(wideB, wide.Length);
        index.NN<Dist2>(wideB, wide.Length);
        Assert.Equal(Enumerable.Range(0, wide.Length), index.hitSlot.GetAsArray1D(index.Stream).Take(wide.Length));
    }

    [Fact]
    public void PropagateRebasesTheCellsToTheNewOrigin()
    {
        _ = acc;
        var kf = new Lidar3DKeyframe { x = 100, y = 50, th = 90 };
        var scan = PluginTestsRoom.Room3D(0, 0, 0);
        QT_Transform At(float x) { var qt = new QT_Transform { Q = Quaternion.Identity, T = new Vector3(x, 0, 0) }; qt.computeMat(); return qt; }
        kf.AddScanToMerge(scan, At(0));
        kf.AddScanToMerge(scan, At(600));
        var origin = new Vector3(1000, 200, 0);
        var moved = kf.Propagate(new QT_Transform { Q = Quaternion.Identity, T = origin });
        // the new keyframe sits at the old one's pose moved by the origin in its frame (turned 90 degrees)
        Assert.Equal((-100f, 1050f), (MathF.Round(moved.x), MathF.Round(moved.y)));
        var cells = moved.grid.Values.OrderBy(c => c.qt.T.X).ToArray();
        Assert.Equal(new[] { -1000f, -400f }, cells.Select(c => c.qt.T.X));
        Assert.Equal(scan.corrected[5] + new Vector3(-400, -200, 0), cells[1].correctedTranslated[5]);
    }

    [Fact]
    public void FourMatureCellsKeepWhatTwoSeeAroundAFarOrigin()
    {
        _ = acc;
        var room = PluginTestsRoom.Room3D(0, 0, 0);
        // the first cell holds a short scan of 200 readings; the last two see only the room behind the lidar
        var half = new Lidar3DFrame { corrected = room.corrected, rawAZD = room.rawAZD, rawOK = room.corrected.Select(p => (byte)(p.X < 0 ? 1 : 0)).ToArray() };
        Lidar3DFrame[] scans = [PluginTestsRoom.Room3D(0, 0, 0, 200), room, half, half];
        // all four 30 m from the world origin, where the keyframe moves to
        var at = new QT_Transform { Q = Quaternion.Identity, T = new Vector3(30000, 0, 0) };
        var kf = new Lidar3DKeyframe();
        for (int k = 0; k < 4; k++) kf.grid[k] = new Lidar3DKeyframe.GridContent { scan = scans[k], qt = at, optimizeIters = 10 };
        kf.FinalizeSampling();
        Assert.Contains(kf.rawpc, p => p.X > 31000);
        var agg = kf.Propagate(at).grid[0].scan.corrected;
        // capped at five times the first cell's readings
        Assert.Equal(1000, agg.Length);
        Assert.Contains(agg, p => p.X > 1000);
    }
}
