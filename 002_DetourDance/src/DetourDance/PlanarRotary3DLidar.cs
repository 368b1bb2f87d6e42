using System.Diagnostics;
using System.Numerics;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using static DetourCore.CartDefinition.LayoutDefinition;
using LessokajiProtect;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance;

/// <summary>
/// A 2D lidar made of a rotating 3D lidar's frames: in each azimuth bin the nearest reading
/// whose height lies within [minZ, maxZ] becomes the range of that bearing.
/// </summary>
[ComponentType(Name = "二向化旋转3D雷达")]
[DocumentTranslation(locale = "en", Name = "Planarized Rotary 3D Lidar")]
public class PlanarRotary3DLidar : Lidar2D
{
    public class Planar3DLidarStat : Lidar2DStat
    {
        [StatusMember(Name = "二向化时间")]
        [DocumentTranslation(locale = "en", Name = "Planarization time")]
        public double planarTime;
    }

    /// <summary>A planarized frame, keeping the 3D frame it was made from.</summary>
    public class PlannarizedLidar3dFrame : LidarFrame
    {
        public Lidar3DFrame frame3d;
    }

    public override ComponentStat status { get; set; } = new Planar3DLidarStat();
    protected Planar3DLidarStat stat => (Planar3DLidarStat)status;

    [FieldMember(Description = "实际3D雷达名称")] [DocumentTranslation(locale = "en", Description = "Actual 3D lidar name")]
    public string lidar3dName = "frontlidar3d";
    [FieldMember(Description = "忽略距离")] [DocumentTranslation(locale = "en", Description = "Ignored distance")]
    public float ignoreDist = 200;
    [FieldMember(Description = "距离单位(mm)")] [DocumentTranslation(locale = "en", Description = "Distance unit (mm)")]
    public float scale = 1;
    [FieldMember(Description = "最低高度")] [DocumentTranslation(locale = "en", Description = "Lowest height")]
    public float minZ = -300;
    [FieldMember(Description = "最高高度")] [DocumentTranslation(locale = "en", Description = "Highest height")]
    public float maxZ = 300;
    [FieldMember(Description = "方位分辨率")] [DocumentTranslation(locale = "en", Description = "Azimuth resolution")]
    public float aziStep = 0.5f;
    [FieldMember(Description = "过滤车体内点")] [DocumentTranslation(locale = "en", Description = "Drop points inside the chassis")]
    public bool useChassisFilter = true;

    /// <summary>The source 3D lidar's status: its frames and their notification.</summary>
    public Lidar3D.Lidar3DStat copy;

    public override void InitReadLidar()
    {
        if (Configuration.conf.layout.FindByName(lidar3dName) is not Lidar3D l3d)
            throw new Exception($"{name} planarizes {lidar3dName}, which is not a 3D lidar in the layout");
        copy = l3d.GetStatus<Lidar3D.Lidar3DStat>();
    }

    [LicenseOrBlock]
    public override LidarFrame ReadLidar()
    {
        Lidar3DFrame f;
        lock (copy.notify)
        {
            Monitor.Wait(copy.notify);
            f = copy.lastCapture;
        }
        var tic = Stopwatch.GetTimestamp();
        var lines = GenerateLines(f.rawAZD, f.rawXYZ, GenerateAzi(f));
        var r = lines == null ? new PlannarizedLidar3dFrame { raw = [], counter = f.counter } : Lines2Frame(lines, f.counter);
        r.frame3d = f;
        stat.planarTime = (Stopwatch.GetTimestamp() - tic) * 1000.0 / Stopwatch.Frequency;
        return r;
    }

    /// <summary>The azimuth bin of each point.</summary>
    public int[] GenerateAzi(Lidar3DFrame f)
    {
        int bins = (int)MathF.Round(360 / aziStep);
        return f.rawXYZ.Select(p => ((int)MathF.Floor((MathF.Atan2(p.Y, p.X) / MathF.PI * 180 + 180) / aziStep) % bins + bins) % bins).ToArray();
    }

    /// <summary>
    /// Per azimuth bin, the range (device units) of the nearest reading within the height band
    /// and beyond ignoreDist, 0 where there is none; null when no bin has one.
    /// </summary>
    public float[] GenerateLines(Lidar3D.LidarPoint3D[] azd, Vector3[] xyz, int[] azis)
    {
        var lines = new float[(int)MathF.Round(360 / aziStep)];
        bool any = false;
        for (int i = 0; i < azd.Length; i++)
        {
            if (azd[i].d <= ignoreDist) continue;
            float z = xyz[i].Z * scale, d = new Vector2(xyz[i].X, xyz[i].Y).Length();
            if (z < minZ || z > maxZ) continue;
            ref var l = ref lines[azis[i]];
            if (l == 0 || d < l) l = d;
            any = true;
        }
        return any ? lines : null;
    }

    /// <summary>The bins with a range as a 2D frame: bearing at the bin centre (degrees), range in device units; points in mm.</summary>
    public PlannarizedLidar3dFrame Lines2Frame(float[] lines, long tick)
    {
        var raw = new List<RawLidar>();
        for (int b = 0; b < lines.Length; b++)
            if (lines[b] > 0) raw.Add(new RawLidar { th = (b + 0.5f) * aziStep - 180, d = lines[b] });
        var pts = raw.Select(p => new Vector2(p.d * scale * MathF.Cos(p.th / 180 * MathF.PI), p.d * scale * MathF.Sin(p.th / 180 * MathF.PI)));
        if (useChassisFilter)
            pts = pts.Where(p => !LessMath.IsPointInPolygon4(Configuration.conf.layout.chassis.contour,
                LessMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(p.X, p.Y, 0f)).Item1,
                LessMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(p.X, p.Y, 0f)).Item2));
        return new PlannarizedLidar3dFrame { raw = raw.ToArray(), original = pts.ToArray(), counter = tick };
    }
}
