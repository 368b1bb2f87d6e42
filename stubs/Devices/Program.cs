// Stand-in for the cart's devices, which cannot be had here: it simulates a cart driving a circle
// in a simple room and writes, into the named shared memory each component of DetourCore reads,
// what that device would measure from the simulated motion.
//   dotnet run --project stubs/Devices -- lidar2d=lidar1 camera=downcam extern=gnss[:remap] lidar3d=lidar3d camera3d=cam3d
using FundamentalLib;

namespace Devices;

public static class Program
{
    public static void Main(string[] args)
    {
        var sim = new Simulation();
        var writers = new List<Action<double>>();
        foreach (var arg in args)
        {
            var kv = arg.Split('=', 2);
            var opts = kv.Length > 1 ? kv[1].Split(':') : new[] { "" };
            writers.Add(kv[0] switch
            {
                "lidar2d" => Lidar2D(sim, opts[0]),
                "camera" => Camera(sim, opts[0]),
                "extern" => Extern(sim, opts[0], opts.Contains("remap")),
                "lidar3d" => Lidar3D(sim, opts[0]),
                "camera3d" => Camera3D(sim, opts[0]),
                _ => throw new ArgumentException("unknown device " + arg),
            });
            Console.WriteLine($"writing {kv[0]} for {opts[0]}");
        }
        var start = DateTime.UtcNow;
        for (long frame = 0; ; frame++)
        {
            var t = (DateTime.UtcNow - start).TotalSeconds;
            foreach (var w in writers) w(t);
            Thread.Sleep(Math.Max(0, (int)(start.AddMilliseconds((frame + 1) * 50) - DateTime.UtcNow).TotalMilliseconds));
        }
    }

    /// <summary>Scans of the room: a scan counter, the reading count, then (bearing degrees, range mm) floats.</summary>
    public static Action<double> Lidar2D(Simulation sim, string name)
    {
        const int maxReadings = 8192, beams = 720;
        var dobj = new DObject(name, 8 + 8 * maxReadings);
        int counter = 0;
        return t =>
        {
            var (x, y, th) = sim.Pose(t);
            var scan = sim.Scan2D(x, y, th, beams);
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(++counter);
            bw.Write(beams);
            foreach (var (bearing, d) in scan) { bw.Write(bearing); bw.Write(d); }
            dobj.Post(ms.ToArray());
        };
    }

    /// <summary>320x320 grey images of the floor under the camera (viewfield mm square), after the 28-byte camera header.</summary>
    public static Action<double> Camera(Simulation sim, string name, float viewfield = 150)
    {
        const int size = Simulation.ViewSize;
        var dobj = new DObject(name, 16 * 1024 * 1024);
        int counter = 0;
        var img = new byte[28 + size * size];
        return t =>
        {
            var (x, y, th) = sim.Pose(t);
            Simulation.FloorView(x, y, th, viewfield).CopyTo(img, 28);
            BitConverter.TryWriteBytes(img.AsSpan(0), size);
            BitConverter.TryWriteBytes(img.AsSpan(4), size);
            BitConverter.TryWriteBytes(img.AsSpan(8), 1);
            BitConverter.TryWriteBytes(img.AsSpan(12), ++counter);
            BitConverter.TryWriteBytes(img.AsSpan(16), DateTime.UtcNow.Ticks);
            BitConverter.TryWriteBytes(img.AsSpan(24), size * size);
            dobj.Post(img);
        };
    }

    /// <summary>
    /// 3D lidar frames, a non-repetitive sweep of 20000 readings at altitudes -7..52 degrees:
    /// a frame counter, the reading count, then (azimuth, altitude degrees, range mm, intensity) floats.
    /// </summary>
    public static Action<double> Lidar3D(Simulation sim, string name)
    {
        const int maxPoints = 1 << 16, n = 20000;
        var dobj = new DObject(name, 8 + 16 * maxPoints);
        int counter = 0;
        return t =>
        {
            var (x, y, th) = sim.Pose(t);
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(++counter);
            bw.Write(n);
            foreach (var (az, al, d, floor) in sim.Sweep3D(x, y, th, n, counter * 11.3))
            {
                bw.Write(az); bw.Write(al); bw.Write(d); bw.Write(floor ? 40f : 120f);
            }
            dobj.Post(ms.ToArray());
        };
    }

    /// <summary>
    /// 3D camera clouds of the ceiling above the cart (192 x 144 rays, 70 x 55 degrees), each point
    /// where its ray meets the ceiling: a frame counter, the point count, then (x, y, z mm in the
    /// cart-aligned frame, intensity) floats.
    /// </summary>
    public static Action<double> Camera3D(Simulation sim, string name)
    {
        const int maxPoints = 1 << 18, w = 192, h = 144;
        var dobj = new DObject(name, 8 + 16 * maxPoints);
        int counter = 0;
        return t =>
        {
            var (x, y, th) = sim.Pose(t);
            double c = Math.Cos(th / 180 * Math.PI), s = Math.Sin(th / 180 * Math.PI);
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(++counter);
            bw.Write(w * h);
            for (int i = 0; i < h; i++)
                for (int j = 0; j < w; j++)
                {
                    double u = Math.Tan((j - w / 2 + 0.5) / w * 70 / 180 * Math.PI), v = Math.Tan((i - h / 2 + 0.5) / h * 55 / 180 * Math.PI);
                    double dx = c * u - s * v, dy = s * u + c * v, z = Simulation.CeilingAlong(x, y, dx, dy);
                    bw.Write((float)(u * z)); bw.Write((float)(v * z)); bw.Write((float)z); bw.Write((float)Simulation.Floor(x + dx * z, y + dy * z));
                }
            dobj.Post(ms.ToArray());
        };
    }

    /// <summary>
    /// External position records in the layout ExternPosition reads: the cart's 2D pose in mm and
    /// degrees, or, with remap, its position in metres for a remapper to place.
    /// </summary>
    public static Action<double> Extern(Simulation sim, string name, bool remap)
    {
        var dobj = new DObject(name, 1024);
        long counter = 0, startingTick = DateTime.UtcNow.Ticks;
        return t =>
        {
            var (x, y, th) = sim.Pose(t);
            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            bw.Write(name);
            bw.Write(++counter);
            bw.Write(true); bw.Write(true); bw.Write(false); bw.Write(true); bw.Write(false); bw.Write(remap);
            bw.Write(startingTick);
            bw.Write((float)(remap ? x / 1000 : x)); bw.Write((float)(remap ? y / 1000 : y)); bw.Write(0f);
            bw.Write((float)th); bw.Write(0f); bw.Write(0f);
            dobj.Post(ms.ToArray());
        };
    }
}

/// <summary>A cart driving a circle of radius 2 m at 0.4 m/s in a 10 m x 8 m room with a square pillar.</summary>
public class Simulation
{
    public double Radius = 2000, Speed = 400;

    /// <summary>The cart's pose (mm, mm, degrees) at time t (s).</summary>
    public (double x, double y, double th) Pose(double t)
    {
        double a = Speed / Radius * t;
        return (Radius * Math.Cos(a), Radius * Math.Sin(a), (a * 180 / Math.PI + 90) % 360);
    }

    static readonly (double x1, double y1, double x2, double y2)[] walls =
    {
        (-5000, -4000, 5000, -4000), (5000, -4000, 5000, 4000), (5000, 4000, -5000, 4000), (-5000, 4000, -5000, -4000),
        (3200, 800, 3800, 800), (3800, 800, 3800, 1400), (3800, 1400, 3200, 1400), (3200, 1400, 3200, 800),
    };

    public const int ViewSize = 320;

    /// <summary>
    /// What a down camera at (x, y, th) sees of the floor: ViewSize-square grey pixels over
    /// viewfield mm, stored as the program keeps ground images: forward up, the cart's left to
    /// the right (X-flipped).
    /// </summary>
    public static byte[] FloorView(double x, double y, double th, float viewfield = 150)
    {
        var img = new byte[ViewSize * ViewSize];
        double c = Math.Cos(th / 180 * Math.PI), s = Math.Sin(th / 180 * Math.PI), px = viewfield / ViewSize;
        for (int i = 0; i < ViewSize; i++)
            for (int j = 0; j < ViewSize; j++)
            {
                double u = (ViewSize / 2 - i - 0.5) * px, v = (j - ViewSize / 2 + 0.5) * px;
                img[i * ViewSize + j] = Floor(x + c * u - s * v, y + s * u + c * v);
            }
        return img;
    }

    /// <summary>A 2D lidar scan from (x, y, th): beams evenly from -180 degrees, (bearing degrees, range mm) each.</summary>
    public (float bearing, float d)[] Scan2D(double x, double y, double th, int beams = 720) =>
        Enumerable.Range(0, beams).Select(i => i * 360f / beams - 180)
            .Select(b => (b, (float)Range(x, y, (th + b) / 180 * Math.PI))).ToArray();

    /// <summary>
    /// A 3D lidar sweep from (x, y, th): n readings at azimuths on a golden-angle spiral turned by
    /// spin degrees, altitudes -7..52 degrees; (azimuth, altitude degrees, range mm, whether the floor is hit) each.
    /// </summary>
    public (float az, float al, float d, bool floor)[] Sweep3D(double x, double y, double th, int n, double spin = 0) =>
        Enumerable.Range(0, n).Select(i =>
        {
            double az = (i * 137.50776 + spin) % 360 - 180, al = -7 + 59 * ((i * 0.7548776662) % 1);
            var (d, floor) = Range3D(x, y, (th + az) / 180 * Math.PI, al / 180 * Math.PI);
            return ((float)az, (float)al, (float)d, floor);
        }).ToArray();

    /// <summary>Distance (mm) from (x, y) along the world bearing a (radians) to the nearest wall.</summary>
    public double Range(double x, double y, double a)
    {
        double dx = Math.Cos(a), dy = Math.Sin(a), best = 0;
        foreach (var (x1, y1, x2, y2) in walls)
        {
            double ex = x2 - x1, ey = y2 - y1, den = dx * ey - dy * ex;
            if (Math.Abs(den) < 1e-9) continue;
            double t = ((x1 - x) * ey - (y1 - y) * ex) / den, u = ((x1 - x) * dy - (y1 - y) * dx) / den;
            if (t > 0 && u >= 0 && u <= 1 && (best == 0 || t < best)) best = t;
        }
        return best;
    }

    /// <summary>Sensor height above the floor and the ceiling's height above the sensor (mm).</summary>
    public double SensorHeight = 500, CeilingHeight = 2500;

    /// <summary>Range (mm) from the sensor along azimuth a and altitude al (radians), and whether the floor is what it hits.</summary>
    public (double d, bool floor) Range3D(double x, double y, double a, double al)
    {
        double wall = Range(x, y, a) / Math.Cos(al), sin = Math.Sin(al);
        if (sin < -1e-9 && SensorHeight / -sin < wall) return (SensorHeight / -sin, true);
        if (sin > 1e-9 && CeilingHeight / sin < wall) return (CeilingHeight / sin, false);
        return (wall, false);
    }

    /// <summary>The ceiling's height above the 3D camera (mm) at world (x, y): 2500, with 300 mm deep beams every 1.2 m in x (200 mm wide) and 1.5 m in y (150 mm wide).</summary>
    public static double Ceiling(double x, double y) => ((x % 1200 + 1200) % 1200 < 200 || (y % 1500 + 1500) % 1500 < 150) ? 2200 : 2500;

    /// <summary>
    /// The height (mm) at which the ray from the 3D camera at world (x, y), rising dx, dy mm across
    /// per mm up, first meets the ceiling: a beam's underside at 2200, else a beam's side, else the
    /// ceiling at 2500.
    /// </summary>
    public static double CeilingAlong(double x, double y, double dx, double dy)
    {
        if (Ceiling(x + dx * 2200, y + dy * 2200) == 2200) return 2200;
        return Math.Min(2500, Math.Min(BeamSide(x, dx, 1200, 200), BeamSide(y, dy, 1500, 150)));
    }

    /// <summary>
    /// The height at which p + d z, between beams (every period mm, width mm wide) at 2200, reaches
    /// the side of the next beam it runs to.
    /// </summary>
    static double BeamSide(double p, double d, double period, double width)
    {
        if (d == 0) return double.MaxValue;
        double q = p + d * 2200, side = d > 0 ? Math.Ceiling(q / period) * period : Math.Floor(q / period) * period + width;
        return (side - p) / d;
    }

    /// <summary>The floor's grey level at world (x, y) mm: value noise at 2 and 6 mm.</summary>
    public static byte Floor(double x, double y) => (byte)(Noise(x / 2, y / 2) * 150 + Noise(x / 6, y / 6) * 105);

    static double Noise(double x, double y)
    {
        int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
        double fx = x - ix, fy = y - iy;
        double a = Hash(ix, iy), b = Hash(ix + 1, iy), c = Hash(ix, iy + 1), d = Hash(ix + 1, iy + 1);
        return (a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy;
    }

    static double Hash(int x, int y)
    {
        uint h = (uint)(x * 374761393 + y * 668265263);
        h = (h ^ (h >> 13)) * 1274126177;
        return (h ^ (h >> 16)) / (double)uint.MaxValue;
    }
}
