/*
 * Tests the host's sensors fed through shared memory. Program writers from Devices post simulated
 * frames, and each test polls with Host.Until until the sensor status, the agent status JSON or
 * CartLocation.latest shows them. The external-position tests start an ExternPosition by capture,
 * post ExternalFeed values through the statically imported PostExternalFeed and watch the cart
 * pose. The remapper test calls Transform directly on the configured instance.
 */
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.LocatorTypes;
using Devices;
using Xunit;
using static DetourCore.Algorithms.TightCoupler;

namespace DetourTests;

/// <summary>The sensors reading their devices through shared memory, as the device stand-in writes them.</summary>
public class SensorTests
{
    [Fact]
    public void LidarScansReachStatusAndSensorPng()
    {
        _ = Host.Client;
        Host.Capture(Host.Lidar);
        var write = Program.Lidar2D(new Simulation(), Host.Lidar);
        double t = 0;
        Host.Until(() => (bool?)Host.Json("/api/agent/status")["sensors"].Single(s => (string)s["name"] == Host.Lidar)["hasFrame"] == true, () => write(t += 0.05));
        var st = Host.Json("/api/agent/status")["sensors"].Single(s => (string)s["name"] == Host.Lidar);
        // Every one of the 720 simulated beams has to count as valid.
        Assert.Equal(720, (int)st["validPoints"]);
        Assert.True((long)st["tick"] >= 1);

        using var bmp = new System.Drawing.Bitmap(new MemoryStream(Host.GetBytes((string)st["imageHint"] + "&size=300")));
        Assert.Equal(300, bmp.Width);
        // At least one pixel has to be exactly R 50 and G 205.
        Assert.Contains(Enumerable.Range(0, 300), x => Enumerable.Range(0, 300).Any(y => bmp.GetPixel(x, y).G == 205 && bmp.GetPixel(x, y).R == 50));

        // Error texts come back as the response body instead of an image.
        Assert.Equal("no sensor named 'nothing'", Host.Get("/api/agent/sensor.png?name=nothing"));
        Assert.Equal($"sensor '{Host.Cam}' is DownCamera, image rendering not supported via this endpoint", Host.Get("/api/agent/sensor.png?name=" + Host.Cam));
    }

    [Fact]
    public void ScansAreOrderedAndSmoothedWithTheirEdgesKept()
    {
        _ = Host.Client;
        Host.Capture(Host.Lidar);
        var stat = ((DetourCore.CartDefinition.Lidar.Lidar2D)Configuration.conf.layout.FindByName(Host.Lidar)).GetStatus<DetourCore.CartDefinition.Lidar.Lidar2DStat>();
        // 40 readings from 200 degrees down (so past 180 and out of order): a wall at 2000 mm with
        // one 60 mm bump, then a step to 3000 mm
        var dobj = new FundamentalLib.DObject(Host.Lidar, 8 + 8 * 8192);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // The counter 424242 marks this frame so that the poll can recognise it.
        bw.Write(424242); bw.Write(40);
        // Bearings run from 200 down to 161: index 10 (190°) reads 2060, the rest of indices below
        // 20 (200 to 181) read 2000, and indices 20 onward (180 to 161) read 3000.
        for (int i = 0; i < 40; i++) { bw.Write(200f - i); bw.Write(i == 10 ? 2060f : i < 20 ? 2000f : 3000f); }
        var last = stat.lastCapture;
        // Posting is repeated until a new capture with this counter appears.
        Host.Until(() => stat.lastCapture != last && stat.lastCapture.counter == 424242, () => { dobj.Post(ms.ToArray()); });
        var raw = stat.lastCapture.raw;
        // The raw readings have to come out sorted by ascending bearing.
        Assert.Equal(raw.Select(r => r.th).OrderBy(t => t), raw.Select(r => r.th));
        // Bearings are normalised into [-180, 180).
        Assert.All(raw, r => Assert.InRange(r.th, -180, 179.99f));
        // 190 degrees is -170: the bump is smoothed; 181 (-179) and 180 (-180) meet at the step, which stays
        Assert.InRange(raw.Single(r => MathF.Abs(r.th + 170) < 0.01f).d, 2001, 2040);
        // Precision 1 compares the values rounded to one decimal place.
        Assert.Equal(2000, raw.Single(r => MathF.Abs(r.th + 179) < 0.01f).d, 1);
        Assert.Equal(3000, raw.Single(r => MathF.Abs(r.th + 180) < 0.01f).d, 1);
    }

    [Fact]
    public void CameraImagesComeOutOfObtainFrameBW()
    {
        _ = Host.Client;
        DetourLib.StartAll();
        var cam = (Camera.DownCamera)Configuration.conf.layout.FindByName(Host.Cam);
        var stat = cam.GetStatus<Camera.CameraStat>();
        var sim = new Simulation();
        var write = Program.Camera(sim, Host.Cam);
        double t = 0;
        Camera.CameraFrame frame = null;
        Host.Until(() => (frame = stat.ObtainFrameBW()) != null, () => write(t += 0.05));
        Assert.Equal((320, 320, 1), (frame.width, frame.height, frame.channel));
        // the top-left pixel sees the floor 75 mm ahead of the camera and 75 mm to its right
        var (x, y, th) = sim.Pose(frame.counter * 0.05);
        // d is 159.5 × 150 / 320 ≈ 74.8 mm; the point is d along the heading (c, s) plus d along
        // (s, -c), so at th 0 it is (x + 74.8, y - 74.8).
        double c = Math.Cos(th * Math.PI / 180), s = Math.Sin(th * Math.PI / 180), d = 159.5 * 150 / 320;
        Assert.Equal(Simulation.Floor(x + c * d + s * d, y + s * d - c * d), frame.pixel[0]);
        using var bmp = frame.getBitmap();
        Assert.Equal((320, 320), (bmp.Width, bmp.Height));
        // Ten bytes cannot hold a 320 × 320 × 1 image, so the conversion fails.
        Assert.False(Camera.TryBytesToBitmap(new byte[10], 320, 320, 1, out _, "test"));

        // a signal whose frame counter is unchanged publishes nothing: the next frame is still
        // copied into the buffer that is not published
        Thread.Sleep(200);
        var (published, counter) = (stat.buffer, stat.scanC);
        var same = new byte[28 + 320 * 320];
        // The header holds width at byte 0, height at 4, channel at 8, counter at 12 and pixel
        // length at 24, then 28 bytes in all before the pixels; the counter equals the current
        // scanC.
        foreach (var (at, v) in new[] { (0, 320), (4, 320), (8, 1), (12, (int)counter), (24, 320 * 320) })
            BitConverter.TryWriteBytes(same.AsSpan(at), v);
        new FundamentalLib.DObject(Host.Cam, 16 * 1024 * 1024).Post(same);
        Thread.Sleep(200);
        write(t += 0.05);
        // Waits for the next real frame to be published.
        Host.Until(() => stat.scanC != counter);
        Assert.NotEqual(published, stat.buffer);
    }

    static ExternPosition Extern(string name, string inputType = "web")
    {
        // Every ExternPosition made here remaps through "gnss_map", and the test pauses 100 ms
        // after capture before returning it.
        var ep = new ExternPosition { name = name, inputType = inputType, remap = "gnss_map" };
        ep.capture();
        Thread.Sleep(100);
        return ep;
    }

    static ExternalFeed Feed(string name, float x, float y, bool remap = false) =>
        new() { name = name, hasTranslation = true, hasRotation = true, is2D = true, toRemap = remap, x = x, y = y, th = 30 };

    [Fact]
    public void ExternalFeedsMoveTheCart()
    {
        _ = Host.Client;
        var ep = Extern("ext_plain");
        // Posting repeats until the pose arrives.
        Host.Until(() => CartLocation.latest.x == 1500 && CartLocation.latest.y == -700, () => PostExternalFeed(Feed("ext_plain", 1500, -700), "ext_plain"));
        Assert.Equal(30, CartLocation.latest.th);

        ep.pause();
        // While the source is paused, five feeds at (0, 0) must leave x at 1500.
        for (int i = 0; i < 5; i++) { PostExternalFeed(Feed("ext_plain", 0, 0), "ext_plain"); Thread.Sleep(20); }
        Assert.Equal(1500, CartLocation.latest.x);
        ep.resume();
        Host.Until(() => CartLocation.latest.x == 10, () => PostExternalFeed(Feed("ext_plain", 10, 0), "ext_plain"));
        // feedstate has to start with "good@" once feeds flow again.
        Assert.StartsWith("good@", ep.GetStatus<ExternPosition.ExternStat>().feedstate);
    }

    [Fact]
    public void RemappedFeedsLandAtTheRemappedPlace()
    {
        _ = Host.Client;
        Extern("ext_remap");
        // Feed (0.25, 0.5) with toRemap set has to land at (350, 700), the value the Remapper test
        // gets from Transform.
        Host.Until(() => Math.Abs(CartLocation.latest.x - 350) < 0.01 && Math.Abs(CartLocation.latest.y - 700) < 0.01,
            () => PostExternalFeed(Feed("ext_remap", 0.25f, 0.5f, true), "ext_remap"));
    }

    [Fact]
    public void ExternalFeedsThroughSharedMemory()
    {
        _ = Host.Client;
        var name = Host.ExtDev;
        var sim = new Simulation();
        var write = Program.Extern(sim, name, false);
        // With inputType 中继 the pose comes from the Host.ExtDev writer, since nothing here calls
        // PostExternalFeed.
        Extern(name, "中继");
        double t = 0;
        // The cart's x has to come within 1 mm of the simulated pose at the latest time written.
        Host.Until(() => Math.Abs(CartLocation.latest.x - sim.Pose(t).x) < 1, () => write(t += 0.05));
    }

    [Fact]
    public void RemapperTransformsInsideAndOutsideItsSites()
    {
        _ = Host.Client;
        var remapper = (Remapper)Configuration.conf.positioning.OfType<RemapperSettings>().Single().GetInstance();
        // (0.25, 0.5) maps to (350, 700) with ok true.
        var (x, y, ok) = remapper.Transform(0.25f, 0.5f);
        Assert.True(ok);
        Assert.Equal((350f, 700f), (MathF.Round(x, 2), MathF.Round(y, 2)));
        (x, y, ok) = remapper.Transform(2f, 0.5f);
        Assert.True(ok);
        Assert.Equal((2100f, 700f), (MathF.Round(x, 2), MathF.Round(y, 2)));
    }
}
