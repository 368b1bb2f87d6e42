/*
 * Merges several configured 2D lidars into one frame in this component's coordinates.
 * InitReadLidar must run first and resolves the names into sources. Each ReadLidar call then
 * blocks until the first source pulses, and it gathers every source's latest capture, moved
 * through its mount.
 */
using System.Numerics;
using DetourCore;
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using static DetourCore.CartDefinition.LayoutDefinition;
using LessokajiProtect;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance;

/// <summary>
/// One 2D lidar made of several: on each frame of the first listed lidar, the latest frames of
/// all listed lidars are placed by their mounts into this component's frame and merged.
/// </summary>
[ComponentType(Name = "聚合雷达")]
[DocumentTranslation(locale = "en", Name = "Aggregated Lidar")]
public class AggregateLidar : Lidar2D
{
    [FieldMember(Description = "聚合的雷达(逗号分隔)")] [DocumentTranslation(locale = "en", Description = "Aggregated lidars (comma separated)")]
    public string lidars = "";

    Lidar2D[] sources;

    public override void InitReadLidar()
    {
        // Blank names are dropped, and a name that is not a 2D lidar in the layout throws.
        sources = lidars.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => Configuration.conf.layout.FindByName(n) as Lidar2D ?? throw new Exception($"{name} aggregates {n}, which is not a 2D lidar in the layout"))
            .ToArray();
        if (sources.Length == 0) throw new Exception($"{name} aggregates no lidar");
    }

    [LicenseOrBlock]
    public override LidarFrame ReadLidar()
    {
        var first = sources[0].GetStatus<Lidar2DStat>();
        long counter;
        lock (first.notify)
        {
            // Without a predicate this returns on the next pulse, and the frame takes the first
            // source's tick as it stands then.
            Monitor.Wait(first.notify);
            counter = first.lidar_tick;
        }
        var me = Tuple.Create(x, y, th);
        var pts = sources.SelectMany(s =>
        {
            var f = s.GetStatus<Lidar2DStat>().lastCapture;
            // The mount is the source's pose relative to this component's pose.
            var mount = LessMath.SolveTransform2D(me, Tuple.Create(s.x, s.y, s.th));
            // A source with no capture yet adds no points.
            return (f?.original ?? []).Select(p => LessMath.Transform2D(mount, Tuple.Create(p.X, p.Y, 0f))).Select(t => new Vector2(t.Item1, t.Item2));
        }).ToArray();
        // The raw entries are rebuilt from the merged points, with each bearing in degrees and the
        // distance as the length.
        return new LidarFrame
        {
            counter = counter,
            original = pts,
            raw = pts.Select(p => new RawLidar { th = MathF.Atan2(p.Y, p.X) / MathF.PI * 180, d = p.Length() }).ToArray(),
        };
    }
}
