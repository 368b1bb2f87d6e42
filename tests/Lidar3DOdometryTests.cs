using DetourCore;
using DetourDance.Lidar3DSLAM;
using Devices;
using Xunit;

namespace DetourTests;

/// <summary>The 3D lidar odometry, behind the licence gate of its settings.</summary>
public class Lidar3DOdometryTests
{
    [Fact]
    public void OdometryTracksTheCartAndSwitchesKeyframes()
    {
        _ = Host.Client;
        Host.Capture(Host.Lidar3D);
        // the settings' CreateInstance is refused by the licence: the odometry is made here as it would make it
        var odo = new Lidar3DOdometry { lset = new Lidar3DOdometrySettings { name = "l3do", lidar = Host.Lidar3D, switchingDist = 400 } };
        try
        {
            var sim = new Simulation();
            var write = Program.Lidar3D(sim, Host.Lidar3D);
            var p0 = sim.Pose(0);
            DetourLib.SetLocation(Tuple.Create((float)p0.x, (float)p0.y, (float)p0.th));
            odo.Start();
            Host.Until(() => odo.reference != null, () => write(0));
            double t = 0;
            // the last frame is written twice: once its copy is taken, the frame itself is committed
            for (int k = 1; k <= 61; k++)
            {
                long n = odo.frames;
                write(t = Math.Min(k, 60) * 0.05);
                Host.Until(() => odo.frames > n);
            }
            var (x, y, th) = sim.Pose(t);
            var pos = CartLocation.latest;
            Assert.True(LessMath.dist(pos.x, pos.y, (float)x, (float)y) < 50, $"at {pos.x},{pos.y}, truly {x},{y}, {odo.status}");
            Assert.InRange(LessMath.normalizeTh(pos.th - (float)th), -1.5f, 1.5f);
            Assert.InRange(odo.keyframes, 3, 5);
        }
        finally
        {
            odo.pause = true;
        }
    }
}
