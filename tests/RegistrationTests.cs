/*
 * Tests 2D scan registration on ray-cast scans of the simulated room. Scan turns each reading of
 * bearing in degrees and distance d into a Cartesian point, Plain2dPointIndex indexes the
 * reference scan, and icp_register starts from the zero pose.
 */
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.Misc;
using Xunit;

namespace DetourTests;

/// <summary>2D scan registration.</summary>
public class RegistrationTests
{
    /// <summary>Ray-cast scan (720 beams) of the device stand-in's room from the pose (x, y, th).</summary>
    public static Vector2[] Scan(double x, double y, double th) =>
        new Devices.Simulation().Scan2D(x, y, th).Select(r => new Vector2(r.d * MathF.Cos(r.bearing / 180 * MathF.PI), r.d * MathF.Sin(r.bearing / 180 * MathF.PI))).ToArray();

    [Fact]
    public void IcpRecoversAShiftAndTurn()
    {
        _ = Host.Client;
        var reference = new Plain2dPointIndex(Scan(0, 0, 0));
        // Reference at the origin, observed at (150, -80, 4°): ICP has to recover the shift within
        // 10 mm and the turn within half a degree, with a score above 0.8.
        var r = Registration2D.icp_register([new Reg2D { observed = Scan(150, -80, 4), si = reference }], Tuple.Create(0f, 0f, 0f)).result;
        Assert.InRange(r.x, 140, 160);
        Assert.InRange(r.y, -90, -70);
        Assert.InRange(r.th, 3.5f, 4.5f);
        Assert.True(r.score > 0.8, "score " + r.score);

        // reflector points follow the scan's in both arrays: the phase correlation counts only the scan's
        var scan = Scan(150, -80, 4);
        var reflectors = Enumerable.Range(0, 8).Select(i => new Vector2(900 * i - 3000, 400 * (i % 3) - 600)).ToArray();
        var plain = LidarRippleReg.RippleRegistration(scan, reference.oxys, 147, 0.5, 0, 0, 1, 0, scan.Length, reference.oxys.Length, 1.1);
        var withReflectors = LidarRippleReg.RippleRegistration(scan.Concat(reflectors).ToArray(), reference.oxys.Concat(reflectors).ToArray(),
            147, 0.5, 0, 0, 1, 0, scan.Length, reference.oxys.Length, 1.1);
        Assert.Equal(plain, withReflectors);
    }

    [Fact]
    public void UnrelatedScansScoreLow()
    {
        _ = Host.Client;
        var reference = new Plain2dPointIndex(Scan(0, 0, 0));
        // A 900 mm circle of 360 points matches no part of the room.
        var circle = Enumerable.Range(0, 360).Select(i => new Vector2(900 * MathF.Cos(i * MathF.PI / 180), 900 * MathF.Sin(i * MathF.PI / 180))).ToArray();
        var r = Registration2D.icp_register([new Reg2D { observed = circle, si = reference }], Tuple.Create(0f, 0f, 0f)).result;
        // An unrelated shape has to score under 0.3.
        Assert.True(r.score < 0.3, "score " + r.score);
    }
}
