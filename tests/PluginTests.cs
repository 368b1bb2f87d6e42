/*
 * Tests the DetourDance plug-in inside the running host. Most tests first read Host.Client, then
 * write simulated frames with Devices.Simulation writers and poll with Host.Until until the agent
 * status or a sensor's status shows the result. All of them share the global Configuration.conf,
 * so a test that adds a layout component removes it again in a finally block.
 * PluginTestsRoom.Room3D builds a 3D frame straight from the simulated sweep, so the keyframe test
 * can run without a shared-memory device.
 */
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using DetourDance;
using DetourDance.CeilingSLAM;
using DetourDance.Lidar3DSLAM;
using Devices;
using Xunit;

namespace DetourTests;

/// <summary>The DetourDance plug-in as the program loads it.</summary>
public class PluginTests
{
    [Fact]
    public void PluginTypesRoundTripThroughTheConfiguration()
    {
        _ = Host.Client;
        // Passes when at least one name in Program.Plugins equals the simple name of an assembly
        // already loaded in this domain.
        Assert.Contains(DetourLite.Program.Plugins, p => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == p));
        // PlanarMid360 must be among the LayoutDefinition.Component subtypes that the type scan
        // finds across the loaded assemblies.
        Assert.Contains(typeof(PlanarMid360), FundamentalLib.AsmHelper.Of<LayoutDefinition.Component>(FundamentalLib.AsmHelper.StaticGetAllTypes()));
        var fn = Path.Combine(Host.Dir, "plugin.json");
        // FromFile creates the file when it is absent, as ConfigurationRoundTripsEveryType checks,
        // so this works in a fresh directory.
        var conf = Configuration.FromFile(fn);
        // Each kind of plug-in object gets one non-default field, so the reload proves that both
        // its concrete type and that field survive.
        conf.layout.components.Add(new PlanarMid360 { name = "mid", decay = 0.5f });
        conf.layout.components.Add(new PlannarCamera3D { name = "pc", span = 4000 });
        conf.odometries.Add(new CeilingOdometrySettings { name = "ceil", camera = "cam" });
        conf.odometries.Add(new Lidar3DOdometrySettings { name = "l3d", switchingDist = 1234 });
        conf.positioning.Add(new CeilingMapSettings { name = "cm", refineDist = 99 });
        // The reload has to restore the concrete plug-in types, or the casts below throw
        // InvalidCastException.
        File.WriteAllText(fn, Newtonsoft.Json.JsonConvert.SerializeObject(conf));
        var back = Configuration.FromFile(fn);
        // Indices 0 and 1 assume the loaded lists held nothing before the adds above.
        Assert.Equal(0.5f, ((PlanarMid360)back.layout.components[0]).decay);
        Assert.Equal(4000, ((PlannarCamera3D)back.layout.components[1]).span);
        Assert.Equal("cam", ((CeilingOdometrySettings)back.odometries[0]).camera);
        Assert.Equal(1234, ((Lidar3DOdometrySettings)back.odometries[1]).switchingDist);
        Assert.Equal(99, ((CeilingMapSettings)back.positioning[0]).refineDist);

        // Single throws if the status lists Host.Mid zero times or more than once.
        Assert.Equal("PlanarMid360", (string)Host.Json("/api/agent/status")["sensors"].Single(s => (string)s["name"] == Host.Mid)["type"]);
    }

    [Fact]
    public void PlanarMid360TurnsThreeDFramesIntoScans()
    {
        _ = Host.Client;
        // Both the source 3D lidar and the planar view that reads its frames are put into capture.
        Host.Capture(Host.Lidar3D);
        Host.Capture(Host.Mid);
        // The writer posts the simulated frame for time t, and each poll advances t by 0.05 so the
        // cart moves along its simulated path.
        var write = Program.Lidar3D(new Simulation(), Host.Lidar3D);
        double t = 0;
        Host.Until(() => (bool?)Host.Json("/api/agent/status")["sensors"].Single(s => (string)s["name"] == Host.Mid)["hasFrame"] == true, () => write(t += 0.05));
        var st = Host.Json("/api/agent/status")["sensors"].Single(s => (string)s["name"] == Host.Mid);
        // Over 300 valid points rules out a nearly empty planarisation.
        Assert.True((int)st["validPoints"] > 300, "points " + st["validPoints"]);
        // the planarized scan lies on the room's walls, 1.4 m to 8.1 m from a cart 2 m off the centre
        var frame = ((Lidar2D)Configuration.conf.layout.FindByName(Host.Mid)).GetStatus<Lidar2DStat>().lastCapture;
        // Point lengths are in millimetres.
        Assert.All(frame.original, p => Assert.InRange(p.Length(), 1400, 8100));
        // imageHint is a query URL; appending size=200 asks for an image 200 pixels wide, which
        // decoding it and checking the width confirm.
        using var bmp = new System.Drawing.Bitmap(new MemoryStream(Host.GetBytes((string)st["imageHint"] + "&size=200")));
        Assert.Equal(200, bmp.Width);
    }

    [Fact]
    public void FineSweepFindsTheExtremesPastAZeroFirstReading()
    {
        _ = Host.Client;
        // ReadLidar waits on copy.notify and takes copy.lastCapture, so the test feeds its
        // hand-made frame through that object instead of a device.
        var mid = new PlanarMid360 { fineSweep = true, frameTime = 0, copy = new Lidar3D.Lidar3DStat() };
        // Distances 0, 500, 300, 800, 400: the largest, 800, is at index 3 and the smallest
        // non-zero, 300, is at index 2, so the zero at index 0 must not count as the minimum.
        var f = new Lidar3DFrame { counter = 1, rawAZD = new[] { 0f, 500, 300, 800, 400 }.Select(d => new Lidar3D.LidarPoint3D { d = d }).ToArray(), rawXYZ = new Vector3[5] };
        var read = Task.Run(mid.ReadLidar);
        // Setting the frame and pulsing under the lock are repeated until the read completes, so a
        // reader that starts waiting after an earlier pulse still wakes.
        Host.Until(() => read.IsCompleted, () => { lock (mid.copy.notify) { mid.copy.lastCapture = f; Monitor.PulseAll(mid.copy.notify); } });
        var st = (PlanarMid360.Mid360Stat)mid.status;
        // The tuple order is (max, min).
        Assert.Equal((3, 2), (st.maxPnt, st.minPnt));
    }

    [Fact]
    public void ProjectedPlanarizedAndAggregatedLidarsReadFramesBehindTheirGates()
    {
        _ = Host.Client;
        Host.Capture(Host.Lidar3D);
        Host.Capture(Host.Lidar);
        // Placed 500 mm along x and turned 180 degrees; it joins the shared layout and is removed
        // in the finally block so that later tests see the original layout.
        var second = new Lidar2D { name = "t_lidar2", x = 500, th = 180 };
        Configuration.conf.layout.components.Add(second);
        try
        {
            Host.Capture(second.name);
            var sim = new Simulation();
            // All three writers share one Simulation and are called with time 0, so the sensors
            // see the same cart pose.
            Action<double> write3d = Program.Lidar3D(sim, Host.Lidar3D), write1 = Program.Lidar2D(sim, Host.Lidar), write2 = Program.Lidar2D(sim, second.name);
            // as the capture loop does once its licence check has passed; the stand-in writes the cart's view at time 0 until the read returns
            LidarFrame Read(Lidar2D l)
            {
                // InitReadLidar runs before ReadLidar; for AggregateLidar this is the call that
                // fails on an unknown source name, as checked at the end.
                l.InitReadLidar();
                var read = Task.Run(l.ReadLidar);
                Host.Until(() => read.IsCompleted, () => { write3d(0); write1(0); write2(0); });
                return read.Result;
            }
            // the room's walls lie 1.4 m to 8.1 m from the cart, 2 m off the centre
            var proj = (ProjectedStatic3DLidar)Configuration.conf.layout.FindByName(Host.Proj);
            var f = Read(proj);
            Assert.InRange(f.original.Length, 100, 4096);
            Assert.All(f.original, p => Assert.InRange(p.Length(), 1400, 8100));
            var st = proj.GetStatus<ProjectedStatic3DLidar.ProjectedStatic3DLidarStat>();
            // projectedPoints must count exactly the returned points, and the simulated room must
            // not be flagged low-confidence.
            Assert.Equal((f.original.Length, false), (st.projectedPoints, st.lowConfidence));
            // Valid, ground, vertical and static must each be a positive count without leading
            // zeros, while dyn may be 0 in a still room.
            Assert.Matches(@"^valid=[1-9]\d*, ground=[1-9]\d*, vertical=[1-9]\d*, static=[1-9]\d*, dyn=\d+$", st.labels);

            // Built on the spot and pointed at Host.Lidar3D by name rather than taken from the
            // layout.
            var planar = Read(new PlanarRotary3DLidar { name = "t_planar", lidar3dName = Host.Lidar3D });
            Assert.True(planar.original.Length > 300);
            Assert.All(planar.original, p => Assert.InRange(p.Length(), 1400, 8100));
            var deep = (PlanarRotary3DLidar.PlannarizedLidar3dFrame)Read(new DeepPlanar3DLidar { name = "t_deep", lidar3dName = Host.Lidar3D, depth = 3 });
            // With depth 3, frame3d holds three times 20000 points.
            Assert.Equal(3 * 20000, deep.frame3d.rawXYZ.Length);
            Assert.All(deep.original, p => Assert.InRange(p.Length(), 1400, 8100));

            var agg = Read(new AggregateLidar { name = "t_agg", lidars = $"{Host.Lidar}, {second.name}" });
            // Each source lidar's current last capture is compared with the merged frame.
            var (a, b) = (((Lidar2D)Configuration.conf.layout.FindByName(Host.Lidar)).GetStatus<Lidar2DStat>().lastCapture.original, second.GetStatus<Lidar2DStat>().lastCapture.original);
            // The aggregate concatenates the first lidar's points, then the second's.
            Assert.Equal(a.Length + b.Length, agg.original.Length);
            // The first lidar's points must come through unchanged within 0.1 mm.
            Assert.All(a.Select((p, i) => (p, i)), q => Assert.True(Vector2.Distance(q.p, agg.original[q.i]) < 0.1f));
            // the second lidar sits 500 mm ahead, turned round
            Assert.All(b.Select((p, i) => (p, i)), q => Assert.True(Vector2.Distance(new Vector2(500 - q.p.X, -q.p.Y), agg.original[a.Length + q.i]) < 0.1f));

            var wrong = new AggregateLidar { name = "t_agg2", lidars = $"{Host.Lidar},nothere" };
            // A name missing from the layout makes InitReadLidar throw with that name in its
            // message.
            Assert.Contains("nothere", Assert.ThrowsAny<Exception>(wrong.InitReadLidar).Message);
        }
        finally
        {
            Configuration.conf.layout.components.Remove(second);
        }
    }

    [Fact]
    public void PlannarCamera3DRendersThePointsFromAbove()
    {
        _ = Host.Client;
        DetourLib.StartAll();
        var cam = (PlannarCamera3D)Configuration.conf.layout.FindByName(Host.PCam);
        var stat = cam.GetStatus<Camera.CameraStat>();
        // The test writes Host.Cam3D and reads Host.PCam's status, so the rendered frame comes
        // from that source.
        var write = Program.Camera3D(new Simulation(), Host.Cam3D);
        Camera.CameraFrame frame = null;
        Host.Until(() => (frame = stat.ObtainFrameBW()) != null, () => write(0));
        Assert.Equal((320, 320), (frame.width, frame.height));
        // More than 1000 pixels differ from the background, so points were drawn, while pixel 0,
        // the top-left corner, stays background.
        Assert.True(frame.pixel.Count(p => p != cam.background) > 1000);
        Assert.Equal(cam.background, frame.pixel[0]);
    }

    /// <summary>
    /// Delegates to the public static builder in PluginTestsRoom.
    /// </summary>
    static Lidar3DFrame Room3D(double x, double y, double th) => PluginTestsRoom.Room3D(x, y, th);

    [Fact]
    public void Lidar3DKeyframeSamplesAScanAndRoundTrips()
    {
        _ = Host.Client;
        var kf = new Lidar3DKeyframe { x = 100, y = 200, th = 30, labeledXY = true };
        // QT_Transform.Zero merges the scan with no extra transform.
        kf.AddScanToMerge(Room3D(0, 0, 0), QT_Transform.Zero);
        kf.FinalizeSampling();
        Assert.InRange(kf.rawpc.Length, 100, 4000);
        // Sampling must reduce the cloud: reducedpc has to be strictly smaller than rawpc.
        Assert.True(kf.reducedpc.Length < kf.rawpc.Length);
        // The byte round trip must restore the id, the pose, the labeledXY flag and both point
        // arrays exactly.
        var back = Lidar3DKeyframe.FromBytes3D(kf.GetBytes3D());
        Assert.Equal((kf.id, kf.x, kf.y, kf.th, kf.labeledXY), (back.id, back.x, back.y, back.th, back.labeledXY));
        Assert.Equal(kf.rawpc, back.rawpc);
        Assert.Equal(kf.reducedpc, back.reducedpc);
    }

    [Fact]
    public void LabelMarksMovedPointsAndLeavesStillOnes()
    {
        var reference = Room3D(0, 0, 0).rawXYZ.Where(p => p.Z > -400).ToArray();
        // a box 600 mm wide and 1.5 m high appears 1.5 m ahead in the current cloud
        var box = Enumerable.Range(0, 400).Select(i => new Vector3(1500, -300 + i % 20 * 30, i / 20 * 75)).ToArray();
        // Labels past reference.Length belong to the box, because the box is appended after the
        // reference points.
        var current = reference.Concat(box).ToArray();
        var r = Lidar3DTemporalResidualSemantic.Label(reference, current, QT_Transform.Zero);
        Assert.False(r.Rejected, r.Reason);
        // the box's lowest rows stand within the ground clearance and stay unlabelled
        Assert.True(r.Labels.Skip(reference.Length).Count(l => l is CloudPointLabel.Dynamic or CloudPointLabel.Movable) >= 250);
        // Fewer than one in 50 of the unchanged points may be labelled that way.
        Assert.True(r.Labels.Take(reference.Length).Count(l => l is CloudPointLabel.Dynamic or CloudPointLabel.Movable) < reference.Length / 50);

        // a wall moved 122 mm, less than the 150 mm a still point may: its reference cells lie two 120 mm voxels away, within the 300 mm search
        Vector3[] Wall(float x) => Enumerable.Range(0, 17 * 13).Select(i => new Vector3(x, -1020 + i % 17 * 120, 60 + i / 17 * 120)).ToArray();
        r = Lidar3DTemporalResidualSemantic.Label(Wall(2399), Wall(2521), QT_Transform.Zero, new TemporalResidualSemantic3DOptions { ReferenceVoxelMm = 120, SearchRadiusMm = 300 });
        // The wall must not be rejected and must yield no candidates at all.
        Assert.Equal((false, 0), (r.Rejected, r.CandidateCount));
    }
}

public static class PluginTestsRoom
{
    /// <summary>A 3D lidar frame of the device stand-in's room from (x, y, th): n readings of its sweep.</summary>
    public static Lidar3DFrame Room3D(double x, double y, double th, int n = 4000)
    {
        // Each reading gives azimuth az and altitude al in degrees and a distance d.
        var sweep = new Simulation().Sweep3D(x, y, th, n);
        // rawXYZ converts to radians, then to Cartesian: x = d·cos al·cos az, y = d·cos al·sin az,
        // z = d·sin al; az 90, al 0, d 2000 gives about (0, 2000, 0).
        var f = new Lidar3DFrame
        {
            rawAZD = sweep.Select(r => new Lidar3D.LidarPoint3D { azimuth = r.az, altitude = r.al, d = r.d }).ToArray(),
            rawXYZ = sweep.Select(r => r.d * new Vector3(MathF.Cos(r.al / 180 * MathF.PI) * MathF.Cos(r.az / 180 * MathF.PI),
                MathF.Cos(r.al / 180 * MathF.PI) * MathF.Sin(r.az / 180 * MathF.PI), MathF.Sin(r.al / 180 * MathF.PI))).ToArray(),
            rawOK = Enumerable.Repeat((byte)1, sweep.Length).ToArray(),
        };
        // corrected and rawXYZ reference the same array, so a change through one shows through the
        // other.
        f.corrected = f.rawXYZ;
        return f;
    }
}
