using DetourCore;
using DetourCore.Algorithms;
using DetourCore.LocatorTypes;
using Devices;
using Xunit;

namespace DetourTests;

/// <summary>Ground texture registration, odometry and map.</summary>
public class GroundTexTests
{
    /// <summary>The 320 px crop a camera at (x, y, th) takes of the stand-in's floor, 150 mm square; offset moves the floor.</summary>
    static byte[] Crop(double x, double y, double th, double offset = 0) => Simulation.FloorView(x + offset, y, th);

    [Fact]
    public void CoreRecoversAShiftAndTurnAndDoubtsUnrelatedTextures()
    {
        IShadowRegCore core = new CpuRegCore();
        core.InitRegOnly();
        core.Load(Crop(0, 0, 0), 0); core.Preprocess(0, 0); core.Set(0);
        // the camera 10 mm ahead, 5 mm to the right and turned 25 degrees: 21.3 px up, 10.7 px left
        core.Load(Crop(10, -5, 25), 1); core.Preprocess(1, 1);
        var r = core.Reg(1, false, 0, 0, 0, 0, 0);
        Assert.InRange(r.th, 24.8f, 25.2f);
        Assert.InRange(r.X, -11.2f, -10.2f);
        Assert.InRange(r.Y, -21.8f, -20.8f);
        Assert.True(r.score > 17, "confidence " + r.score);

        core.Load(Crop(0, 0, 0, 50000), 1); core.Preprocess(1, 1);
        Assert.True(core.Reg(1, false, 0, 0, 0, 0, 0).score < 17);
    }

    [Fact]
    public void ShadowReportsAgreementInRegcore()
    {
        _ = Host.Client;
        var rc = new RegCore((DetourCore.CartDefinition.Camera.DownCamera)Configuration.conf.layout.FindByName(Host.Cam));
        long Count(Newtonsoft.Json.Linq.JToken reg, string name) => (long)reg["Snapshots"][name];
        var before = Host.Json("/api/agent/regcore");
        // accepted by the active core: the shadow, run on the same pair, accepts it too, and agrees
        Assert.True(rc.Reg(Crop(0, 0, 0), Crop(5, 0, 2), true, 0, -10, 2, 5, 40).score > RegCore.AcceptConf);
        Host.Until(() => Count(Host.Json("/api/agent/regcore"), "ran") > Count(before, "ran"));
        var reg = Host.Json("/api/agent/regcore");
        Assert.Equal(("cpu", "cpu", "cpu"), ((string)reg["Active"], (string)reg["Shadow"], (string)reg["Snapshots"]["backend"]));
        Assert.Equal((1L, 1L, 0L), (Count(reg, "posted") - Count(before, "posted"), Count(reg, "acceptBoth") - Count(before, "acceptBoth"), Count(reg, "acceptGpuOnly") - Count(before, "acceptGpuOnly")));
        Assert.Contains("dth=0.000", (string)reg["ShadowStat"]);
    }

    /// <summary>A shadow core whose registrations take 1.5 s; it notes a dispose that comes during one.</summary>
    sealed class SlowCore : IShadowRegCore
    {
        public volatile bool registering, disposedDuringRegistration;
        public void Init(int width, int height, float[] meshX, float[] meshY) { }
        public void InitRegOnly() { }
        public void Load(byte[] image, int regIdx) { }
        public void Preprocess(int regIdx, int algoIdx) { }
        public void Set(int algoIdx) { }
        public byte[] Crop(byte[] raw, int regIdx) => null;
        public (float X, float Y, float th, float score) Reg(int algoIdx, bool withPos, float x, float y, float th, float thRange, float xyRange)
        {
            registering = true;
            Thread.Sleep(1500);
            registering = false;
            return default;
        }
        public void Dispose() => disposedDuringRegistration = registering;
    }

    [Fact]
    public void ShadowDisposesItsCoreAfterTheRegistrationInProgress()
    {
        var core = new SlowCore();
        var shadow = new RegCoreShadow(core, "slow");
        shadow.MirrorInitRegOnly();
        shadow.Post(new byte[1], new byte[1], false, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        Host.Until(() => core.registering);
        shadow.Dispose();
        Assert.False(core.disposedDuringRegistration);
    }

    [Fact]
    public void OdometryFollowsTheCameraAndTheMapRoundTrips()
    {
        _ = Host.Client;
        DetourLib.StartAll();
        var vo = (GroundTexVO)Configuration.conf.odometries.OfType<GroundTexVOSettings>().Single().GetInstance();
        Host.Behind(vo, vo.Loop);
        var sim = new Simulation();
        var write = Program.Camera(sim, Host.Cam);
        // a camera streams at 20 Hz: the cart stands at its start while placed there, drives 3 s, stands again;
        // where the odometry runs slower, the cart waits at each place until it has taken a frame of it
        void Stream(double from, double to, double seconds)
        {
            int n = (int)(seconds * 20);
            for (int k = 0; k < n; k++)
            {
                var (taken, until) = (vo.frames, DateTime.Now.AddSeconds(5));
                do
                {
                    write(k < n - 10 ? from + (to - from) * k / (n - 10) : to);
                    Thread.Sleep(50);
                } while (vo.usingCamera != null && vo.frames == taken && DateTime.Now < until);
            }
        }
        Stream(0, 0, 1);
        Assert.Equal(Host.Cam, vo.usingCamera);
        var p0 = sim.Pose(0);
        DetourLib.SetLocation(Tuple.Create((float)p0.x, (float)p0.y, (float)p0.th));
        Stream(0, 0, 0.5);
        double t = 2.5;
        Stream(0, t, 3.5);
        var (x, y, th) = sim.Pose(t);
        var pos = CartLocation.latest;
        Assert.True(LessMath.dist(pos.x, pos.y, (float)x, (float)y) < 40, $"at {pos.x},{pos.y}, truly {x},{y}, {vo.status}");
        Assert.InRange(LessMath.normalizeTh(pos.th - (float)th), -2.5f, 2.5f);
        var state = Host.Json("/api/agent/gtex/state?name=ground");
        Assert.Equal(Host.Cam, (string)state["usingCamera"]);
        Assert.Equal(vo.reference.id, (int)state["reference"]["id"]);

        var map = (GroundTexMap)Configuration.conf.positioning.OfType<GroundTexMapSettings>().Single().GetInstance();
        var fn = Path.Combine(Host.Dir, "ground-copy.gtex");
        map.save(fn);
        var back = (GroundTexMap)new GroundTexMapSettings { name = "copy", filename = fn }.GetInstance();
        Assert.Equal(map.points.Keys.OrderBy(i => i), back.points.Keys.OrderBy(i => i));
        Assert.Equal(map.points[8].CroppedImage, back.points[8].CroppedImage);
        var bmp = back.points[8].bmp;
        Assert.Equal((320, 320), (bmp.Width, bmp.Height));
    }

    [Fact]
    public void MapRegistersAndAddsKeyframes()
    {
        _ = Host.Client;
        var cam = (DetourCore.CartDefinition.Camera.DownCamera)Configuration.conf.layout.FindByName(Host.Cam);
        var rc = new RegCore(cam);
        var map = (GroundTexMap)new GroundTexMapSettings { name = "grow" }.GetInstance();
        map.Start();
        var a = new DetourCore.Types.GroundTexKeyframe { x = 1000, y = 1000, CroppedImage = Crop(1000, 1000, 0) };
        map.Commit(a, cam, rc);
        Assert.True(map.outOfMap);
        Assert.Single(map.points);
        // 30 mm on, thought 8 mm off: registered onto the map keyframe, placed right, not added
        var b = new DetourCore.Types.GroundTexKeyframe { x = 1038, y = 1000, CroppedImage = Crop(1030, 1000, 0) };
        map.Commit(b, cam, rc);
        Assert.False(map.outOfMap);
        Assert.Equal((a.id, b.id), (map.GetRegistrationTelemetry().templateId, map.GetRegistrationTelemetry().comparedId));
        Assert.InRange(b.x, 1029, 1031);
        Assert.Equal(0, map.badStreak);
        Assert.Single(map.points);
        // unrelated texture at the same place: refused
        var c = new DetourCore.Types.GroundTexKeyframe { x = 1000, y = 1000, CroppedImage = Crop(1000, 1000, 0, 50000) };
        map.Commit(c, cam, rc);
        Assert.Equal(1, map.badStreak);
        // thought 500 mm and 30 degrees off: after Relocalize it is found without a prior
        var d = new DetourCore.Types.GroundTexKeyframe { x = 1500, y = 1200, th = 40, CroppedImage = Crop(1010, 1000, 10) };
        map.Relocalize();
        map.Commit(d, cam, rc);
        Assert.Equal((1010f, 1000f, 10f), (MathF.Round(d.x), MathF.Round(d.y), MathF.Round(d.th)));
    }
}
