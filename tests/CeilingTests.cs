using DetourCore;
using DetourCore.Algorithms;
using DetourDance.CeilingSLAM;
using Devices;
using Xunit;

namespace DetourTests;

/// <summary>The ceiling odometry and map of the plug-in.</summary>
public class CeilingTests
{
    [Fact]
    public void OdometryTracksTheCartUnderTheCeilingAndTheMapRegistersItsKeyframes()
    {
        _ = Host.Client;
        var mapSettings = new CeilingMapSettings { name = "ceil_built" };
        var odo = new CeilingOdometrySettings { name = "co", demo = false, camera = Host.Cam3D, correlatedMap = "ceil_built" };
        Configuration.conf.positioning.Add(mapSettings);
        Configuration.conf.odometries.Add(odo);
        try
        {
            var sim = new Simulation();
            var write = Program.Camera3D(sim, Host.Cam3D);
            var p0 = sim.Pose(0);
            DetourLib.SetLocation(Tuple.Create((float)p0.x, (float)p0.y, (float)p0.th));
            DetourLib.StartAll();
            var co = (CeilingOdometry)odo.GetInstance();
            double t = 0;
            // the last place twice: the odometry takes a frame once it is through with the one before
            for (int k = 0; k <= 100; k++)
                Host.Feed(() => write(t = Math.Min(k, 99) * 0.05), () => co.frames);
            var (x, y, th) = sim.Pose(t);
            var pos = CartLocation.latest;
            Assert.True(LessMath.dist(pos.x, pos.y, (float)x, (float)y) < 60, $"at {pos.x},{pos.y}, truly {x},{y}, {co.status}");
            Assert.InRange(LessMath.normalizeTh(pos.th - (float)th), -2, 2);

            // the map registers the keyframes handed over beside the tracking
            var map = (CeilingMap)mapSettings.GetInstance();
            Host.Until(() => map.frames.Values.Count(f => f.connected.Count > 0) >= 2);
        }
        finally
        {
            Configuration.conf.positioning.Remove(mapSettings);
            Configuration.conf.odometries.Remove(odo);
            ((CeilingOdometry)odo.GetInstance()).pause = true;
        }
    }
}
