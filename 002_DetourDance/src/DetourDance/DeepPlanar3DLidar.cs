/*
 * Builds one planarized frame from depth consecutive 3D captures, waiting on copy.notify for each
 * one and joining their readings, points and usable flags before handing them to the inherited
 * GenerateLines and Lines2Frame.
 */
using DetourCore.CartDefinition;
using DetourCore.CartDefinition.Lidar;
using LessokajiProtect;
using static LessokajiWeaverUtilities.Utilities.I18N;

namespace DetourDance;

/// <summary>
/// A planarized 3D lidar for non-repetitive scanners: each 2D frame is made of the points of
/// <see cref="depth"/> consecutive 3D frames, so a sparse sweep fills in.
/// </summary>
[LayoutDefinition.ComponentType(Name = "深度二向化3D雷达")]
[DocumentTranslation(locale = "en", Name = "Deep Planarized 3D Lidar")]
public class DeepPlanar3DLidar : PlanarRotary3DLidar
{
    [FieldMember(Description = "合并帧数")] [DocumentTranslation(locale = "en", Description = "Frames merged")]
    public int depth = 3;

    [LicenseOrBlock]
    public override LidarFrame ReadLidar()
    {
        var frames = new List<Lidar3DFrame>();
        // A depth of 0 or less still takes one capture.
        while (frames.Count < Math.Max(1, depth))
            lock (copy.notify)
            {
                // Each wait ends at the next pulse, so only captures that arrive after the call
                // are merged.
                Monitor.Wait(copy.notify);
                frames.Add(copy.lastCapture);
            }
        // With depth 3 and 10000 points per capture, the arrays hold 30000 points, and the counter
        // and time come from the newest capture.
        var merged = new Lidar3DFrame
        {
            counter = frames[^1].counter, st_time = frames[^1].st_time,
            rawAZD = frames.SelectMany(f => f.rawAZD).ToArray(), rawXYZ = frames.SelectMany(f => f.rawXYZ).ToArray(),
            rawOK = frames.SelectMany(f => f.rawOK).ToArray(),
        };
        merged.corrected = merged.rawXYZ;
        var lines = GenerateLines(merged.rawAZD, merged.rawXYZ, GenerateAzi(merged));
        var r = lines == null ? new PlannarizedLidar3dFrame { raw = [], counter = merged.counter } : Lines2Frame(lines, merged.counter);
        r.frame3d = merged;
        return r;
    }
}
