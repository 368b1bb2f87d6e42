using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.LocatorTypes;
using DetourCore.Types;
using Devices;
using Xunit;

namespace DetourTests;

/// <summary>The 2D lidar odometry, map and graph optimizer.</summary>
public class LidarSlamTests
{
    /// <summary>
    /// a keyframe at the given pose holding the simulated scan from there, with ComputeThs already
    /// run.
    /// </summary>
    static LidarKeyframe Kf(float x, float y, float th)
    {
        var kf = new LidarKeyframe { x = x, y = y, th = th, pc = RegistrationTests.Scan(x, y, th) };
        kf.ComputeThs();
        return kf;
    }

    [Fact]
    public void OdometryTracksTheCartAndBuildsAMapThatSavesAndLoads()
    {
        _ = Host.Client;
        var mapSettings = new LidarMapSettings { name = "built", mode = 0 };
        var odo = new LidarOdometrySettings { name = "lo", lidar = Host.Lidar, correlatedMap = "built" };
        Configuration.conf.positioning.Add(mapSettings);
        Configuration.conf.odometries.Add(odo);
        try
        {
            DetourLib.StartAll();
            Host.Capture(Host.Lidar);
            var lo = (LidarOdometry)odo.GetInstance();
            var sim = new Simulation();
            var write = Program.Lidar2D(sim, Host.Lidar);
            var p0 = sim.Pose(0);
            DetourLib.SetLocation(Tuple.Create((float)p0.x, (float)p0.y, (float)p0.th));
            double t = 0;
            for (int k = 0; k < 140; k++)
                Host.Feed(() => write(t = k * 0.05), () => lo.frames);
            var (x, y, th) = sim.Pose(t);
            var pos = CartLocation.latest;
            Assert.True(LessMath.dist(pos.x, pos.y, (float)x, (float)y) < 60, $"at {pos.x},{pos.y}, truly {x},{y}");
            Assert.InRange(LessMath.normalizeTh(pos.th - (float)th), -2, 2);

            var map = (LidarMap)mapSettings.GetInstance();
            Assert.True(map.frames.Count >= 2);
            Assert.True(map.pairs.Dump().Length >= 1);
            Assert.Contains(Host.Json("/api/agent/status")["locators"], l => (string)l["name"] == "built" && (int)l["info"]["kfs"] == map.frames.Count);
            Assert.True((int)Host.Json("/getMapParameters")["pt"] > 1998);
            var cloud = Host.Client.PostAsync("/api/agent/mapcloud?name=built", new StringContent("")).Result.Content.ReadAsByteArrayAsync().Result;
            // the frame count follows the map's name: for "built", 5 characters long, it is read
            // at 8 + 4 + 5 = 17 bytes.
            Assert.Equal(1, BitConverter.ToInt32(cloud, 4));
            Assert.Equal(map.frames.Count, BitConverter.ToInt32(cloud, 8 + 4 + "built".Length));

            var fn = Path.Combine(Host.Dir, "built.2dlm");
            map.save(fn);
            var back = (LidarMap)new LidarMapSettings { name = "back", filename = fn }.GetInstance();
            // keys are sorted on both sides, as two dictionaries need not list them in the same
            // order.
            Assert.Equal(map.frames.Keys.OrderBy(i => i), back.frames.Keys.OrderBy(i => i));
            Assert.Equal(map.pairs.Dump().Length, back.pairs.Dump().Length);
            var kf = map.frames.Values.First();
            Assert.Equal((kf.x, kf.y, kf.th, kf.pc.Length), (back.frames[kf.id].x, back.frames[kf.id].y, back.frames[kf.id].th, back.frames[kf.id].pc.Length));
        }
        finally
        {
            // the shared configuration is restored and the odometry paused, so later tests do not
            // see these settings.
            Configuration.conf.positioning.Remove(mapSettings);
            Configuration.conf.odometries.Remove(odo);
            ((LidarOdometry)odo.GetInstance()).pause = true;
        }
    }

    [Fact]
    public void MapPlacesTheCartAndRelocalizesIt()
    {
        _ = Host.Client;
        var sim = new Simulation();
        var settings = new LidarMapSettings { name = "prod", mode = 1 };
        var map = (LidarMap)settings.GetInstance();
        // four keyframes at the poses of 0, 2.5, 5 and 7.5 s make the map the cart is placed on.
        foreach (var t in new[] { 0.0, 2.5, 5, 7.5 })
        {
            var (x, y, th) = sim.Pose(t);
            var kf = Kf((float)x, (float)y, (float)th);
            map.frames[kf.id] = kf;
        }
        var odo = new LidarOdometrySettings { name = "lo2", lidar = Host.Lidar, correlatedMap = "prod" };
        Configuration.conf.positioning.Add(settings);
        Configuration.conf.odometries.Add(odo);
        try
        {
            DetourLib.StartAll();
            Host.Capture(Host.Lidar);
            var lo = (LidarOdometry)odo.GetInstance();
            var write = Program.Lidar2D(sim, Host.Lidar);
            void Drive(double from, double to)
            {
                // the 1e-9 keeps the last step: ten additions of 0.05 to 1 can land a hair above
                // 1.5 and would otherwise drop it.
                for (double t = from; t <= to + 1e-9; t += 0.05)
                    Host.Feed(() => write(t), () => lo.frames);
                Thread.Sleep(100);
            }
            void AtTruth(double t)
            {
                var (x, y, th) = sim.Pose(t);
                var pos = CartLocation.latest;
                Assert.True(LessMath.dist(pos.x, pos.y, (float)x, (float)y) < 60, $"at {pos.x},{pos.y}, truly {x},{y}, {map.status}");
                Assert.InRange(LessMath.normalizeTh(pos.th - (float)th), -2, 2);
            }

            // placed 250 mm and 4 degrees off: the map puts the cart right
            var p0 = sim.Pose(1);
            // 200 and 150 make sqrt(200² + 150²) = 250 off in position.
            DetourLib.SetLocation(Tuple.Create((float)p0.x + 200, (float)p0.y - 150, (float)p0.th + 4));
            Drive(1, 1.5);
            AtTruth(1.5);

            // placed far off while standing: the map does not find it there, after Relocalize it does
            var before = lo.reference;
            DetourLib.SetLocation(Tuple.Create(-3000f, -2000f, 0f));
            // the standing frame at 1.5 s is rewritten until both conditions hold.
            Host.Until(() => lo.reference != before && map.status.StartsWith("not localized"), () => write(1.5));
            DetourLib.Relocalize();
            var (tx, ty, _) = sim.Pose(1.5);
            // the same 60 mm bound AtTruth asserts, so the wait and the check below agree.
            Host.Until(() => LessMath.dist(CartLocation.latest.x, CartLocation.latest.y, (float)tx, (float)ty) < 60, () => write(1.5));
            AtTruth(1.5);
        }
        finally
        {
            Configuration.conf.positioning.Remove(settings);
            Configuration.conf.odometries.Remove(odo);
            ((LidarOdometry)odo.GetInstance()).pause = true;
        }
    }

    [Fact]
    public void EveryTrackerReanchorsOnAPlacement()
    {
        _ = Host.Client;
        var odo = new LidarOdometrySettings { name = "lo3", lidar = Host.Lidar, correlatedMap = "" };
        Configuration.conf.odometries.Add(odo);
        try
        {
            DetourLib.StartAll();
            Host.Capture(Host.Lidar);
            var lo = (LidarOdometry)odo.GetInstance();
            // Single throws unless the configuration holds exactly one GroundTexVOSettings.
            var vo = (GroundTexVO)Configuration.conf.odometries.OfType<GroundTexVOSettings>().Single().GetInstance();
            Host.Behind(vo, vo.Loop);
            var sim = new Simulation();
            Action<double> lidar = Program.Lidar2D(sim, Host.Lidar), camera = Program.Camera(sim, Host.Cam);
            Host.Until(() => lo.reference != null && vo.reference != null, () => { lidar(0); camera(0); });
            DetourLib.SetLocation(Tuple.Create(5000f, 5000f, 45f));
            // the placement must reach both the lidar and the ground-texture tracker as a new
            // reference.
            Host.Until(() => lo.reference.x == 5000 && vo.reference.x == 5000, () => { lidar(0); camera(0); });
        }
        finally
        {
            Configuration.conf.odometries.Remove(odo);
            ((LidarOdometry)odo.GetInstance()).pause = true;
        }
    }

    [Fact]
    public void ImmediateCheckPairsTwoKeyframesOnce()
    {
        _ = Host.Client;
        var map = (LidarMap)new LidarMapSettings { name = "check" }.GetInstance();
        LidarKeyframe a = Kf(0, 0, 0), b = Kf(300, 200, 5);
        map.frames[a.id] = a; map.frames[b.id] = b;
        map.ImmediateCheck(a, b);
        var pair = Assert.Single(map.pairs.Dump());
        // the measured offset must match the 300, 200 and 5 between the keyframes, within 10 and
        // 0.5.
        Assert.InRange(pair.dx, 290, 310);
        Assert.InRange(pair.dy, 190, 210);
        Assert.InRange(pair.dth, 4.5f, 5.5f);
        // the swapped call finds the existing pair: pairs are stored once per unordered id pair.
        map.ImmediateCheck(b, a);
        Assert.Single(map.pairs.Dump());
    }

    [Fact]
    public void OptimizerPullsADisturbedKeyframeBack()
    {
        _ = Host.Client;
        var settings = new LidarMapSettings { name = "relax" };
        var map = (LidarMap)settings.GetInstance();
        LidarKeyframe a = Kf(0, 0, 0), b = Kf(400, 0, 0), c = Kf(400, 400, 10);
        // a is labelled in place and in heading; it must stay at the origin while c is pulled
        // back.
        a.labeledXY = a.labeledTh = true;
        foreach (var k in new[] { a, b, c }) map.frames[k.id] = k;
        map.ImmediateCheck(a, b); map.ImmediateCheck(a, c); map.ImmediateCheck(b, c);
        Assert.Equal(3, map.pairs.Dump().Length);
        // c is moved only after the three pairs are recorded, so the pairs still hold its true
        // pose relative to a and b.
        c.x += 300; c.th += 6;
        Configuration.conf.positioning.Add(settings);
        try
        {
            GraphOptimizer.Use = true;
            var until = DateTime.Now.AddSeconds(10);
            while (LessMath.dist(c.x, c.y, 400, 400) > 15 && DateTime.Now < until) Thread.Sleep(20);
            Assert.True(LessMath.dist(c.x, c.y, 400, 400) < 15, $"c at {c.x},{c.y}");
            Assert.InRange(c.th, 9, 11);
            Assert.Equal((0f, 0f), (a.x, a.y));
        }
        finally
        {
            // the optimizer is switched off and the map removed even when an assertion fails.
            GraphOptimizer.Use = false;
            Configuration.conf.positioning.Remove(settings);
        }
    }
}

public class PainterAndPairTests
{
    [Fact]
    public void PainterDrawingsRenderInTheWorkspacePng()
    {
        _ = Host.Client;
        DetourLib.SetLocation(Tuple.Create(0f, 0f, 0f));
        var painter = DetourCore.Debug.D.inst.getPainter("test-painter");
        painter.clear();
        painter.drawLine(System.Drawing.Color.Red, 1, -1000, 0, 1000, 0);
        var png = DetourCore.Debug.WorkspacePainter.RenderWorkspacePng("test", 0.1f, 400, 400);
        using var bmp = new System.Drawing.Bitmap(new MemoryStream(png));
        // the pixel at 199,199 lies on the line; the one 49 rows above it must not be red.
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), bmp.GetPixel(199, 199).ToArgb());
        Assert.NotEqual(System.Drawing.Color.Red.ToArgb(), bmp.GetPixel(199, 150).ToArgb());
        painter.clear();
    }

    [Fact]
    public void PairsAreStoredOncePerUnorderedIdPair()
    {
        var c = new RegPairContainer();
        LidarKeyframe a = new() { id = 5 }, b = new() { id = 9 };
        c.Add(new RegPair { template = a, compared = b });
        c.Add(new RegPair { template = b, compared = a });
        Assert.Single(c.Dump());
        Assert.Same(c.Get(5, 9), c.Get(9, 5));
        // removal with the ids swapped finds the pair stored under 5 and 9.
        Assert.NotNull(c.Remove(9, 5));
        Assert.Null(c.Get(5, 9));
    }
}
