using System.Collections.Concurrent;
using System.Numerics;
using CycleGUI;
using CycleGUI.API;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.LocatorTypes;
using DetourCore.Misc;
using DetourCore.Types;
using DetourCore.UI;
using static DetourCore.CartDefinition.LayoutDefinition;

namespace DetourDance.CeilingSLAM;

/// <summary>
/// A keyframe of the ceiling: the ceiling's edge points pc (mm, in the keyframe's own frame, seen
/// from above), which other ceiling frames are registered against with <see cref="Registration2D"/>.
/// </summary>
public class CeilingKeyframe : Keyframe
{
    public Vector2[] pc = Array.Empty<Vector2>();

    public override string prefix => "ckf_";

    Plain2dPointIndex index;
    PutHandleIcon handle;

    /// <summary>The points as a spatial index, for registering against this keyframe.</summary>
    public Plain2dPointIndex Index => index ??= new Plain2dPointIndex(pc);

    /// <summary>The centre of the points, on the map (mm).</summary>
    public Vector2 GCenter
    {
        get
        {
            var c = pc.Length == 0 ? Vector2.Zero : pc.Aggregate(Vector2.Zero, (a, b) => a + b) / pc.Length;
            var t = LessMath.Transform2D(Get2dP, Tuple.Create(c.X, c.Y, 0f));
            return new Vector2(t.Item1, t.Item2);
        }
    }

    /// <summary>Shows the keyframe as a handle in the workspace, so it can be selected.</summary>
    public override void NotifyPropertyChanged()
    {
        handle?.Remove();
        handle = Workspace.AddProp(new PutHandleIcon
        {
            name = $"H_{prefix}{id}",
            position = new Vector3(x / 1000, y / 1000, 0),
            color = labeledXY || labeledTh ? System.Drawing.Color.Gold : System.Drawing.Color.MediumPurple,
            bgColor = System.Drawing.Color.Transparent,
            icon = labeledXY || labeledTh ? "\uf329" : "\uf1b2",
        });
        DetourUI.NotifyHandleAdded();
    }

    /// <summary>Takes the handle out of the workspace.</summary>
    internal void RemoveHandle() => handle?.Remove();
}

/// <summary>
/// A ceiling map: <see cref="CeilingKeyframe"/>s by id. Each keyframe the ceiling odometry hands
/// over is registered against the nearest map keyframes; an accepted registration places the cart
/// and the keyframe on the map, and a mapping map (mode 0 or 3, allowIncreaseMap) adds keyframes
/// that have no map keyframe within refineDist.
/// </summary>
public class CeilingMap : Locator
{
    const int Magic = 0x4C494543; // "CEIL"

    public CeilingMapSettings settings;
    public ConcurrentDictionary<int, CeilingKeyframe> frames = new();

    [StatusMember(Name = "关键帧数")]
    public int keyframes;
    [StatusMember(Name = "配准分数")]
    public float score;
    [StatusMember(Name = "连续失败")]
    public int badStreak;

    /// <summary>Mapping (mode 0) and dynamic (mode 3) maps add keyframes, when allowIncreaseMap is set.</summary>
    public bool TakesUpdates => settings.allowIncreaseMap && (settings.mode == 0 || settings.mode == 3);

    /// <param name="clearFrames">drop the keyframes already held before loading</param>
    public void load(string filename, bool clearFrames)
    {
        using var br = new BinaryReader(File.OpenRead(filename));
        if (br.ReadInt32() != Magic) throw new InvalidDataException(filename + " is not a ceiling map");
        if (clearFrames)
        {
            foreach (var kf in frames.Values) kf.RemoveHandle();
            frames.Clear();
        }
        for (int n = br.ReadInt32(); n > 0; n--)
        {
            var kf = new CeilingKeyframe
            {
                id = br.ReadInt32(), x = br.ReadSingle(), y = br.ReadSingle(), th = br.ReadSingle(),
                labeledXY = br.ReadBoolean(), labeledTh = br.ReadBoolean(),
                lx = br.ReadSingle(), ly = br.ReadSingle(), lth = br.ReadSingle(),
                pc = new Vector2[br.ReadInt32()],
            };
            for (int i = 0; i < kf.pc.Length; i++) kf.pc[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
            frames[kf.id] = kf;
            if (started) kf.NotifyPropertyChanged();
        }
        keyframes = frames.Count;
        settings.filename = filename;
        Diagnosis.Post($"{settings.name}: loaded {frames.Count} ceiling keyframes from {filename}");
    }

    /// <summary>Writes the keyframes in the form load reads.</summary>
    public void save(string filename)
    {
        using (var bw = new BinaryWriter(File.Create(filename)))
        {
            bw.Write(Magic);
            var kfs = frames.Values.ToArray();
            bw.Write(kfs.Length);
            foreach (var kf in kfs)
            {
                bw.Write(kf.id); bw.Write(kf.x); bw.Write(kf.y); bw.Write(kf.th);
                bw.Write(kf.labeledXY); bw.Write(kf.labeledTh); bw.Write(kf.lx); bw.Write(kf.ly); bw.Write(kf.lth);
                bw.Write(kf.pc.Length);
                foreach (var p in kf.pc) { bw.Write(p.X); bw.Write(p.Y); }
            }
        }
        settings.filename = filename;
        Diagnosis.Post($"{settings.name}: saved {frames.Count} ceiling keyframes to {filename}");
    }

    /// <summary>Switches the running map to mode (0 mapping, 1 production, 3 dynamic), as its mode in detour.json would.</summary>
    public void SwitchMode(int mode)
    {
        settings.mode = mode;
        Diagnosis.Post($"{settings.name}: switched to mode {mode}");
    }

    public override void Start()
    {
        if (started) return;
        foreach (var kf in frames.Values) kf.NotifyPropertyChanged();
        status = "started";
        started = true;
    }

    /// <summary>
    /// Takes a keyframe of the ceiling odometry: registers it against up to immediateNeighborMatch
    /// map keyframes within frame_distant (whose point centres lie within gcenter_distant), the
    /// nearest first; the best registration scoring ScoreThres or more places the keyframe and the
    /// cart, committed for <paramref name="cam"/>.
    /// </summary>
    public void Commit(CeilingKeyframe kf, Component cam)
    {
        if (disabled || settings.disabled) return;
        var gc = kf.GCenter;
        var near = frames.Values
            .Where(f => f != kf && LessMath.dist(f.x, f.y, kf.x, kf.y) < settings.frame_distant && Vector2.Distance(f.GCenter, gc) < settings.gcenter_distant)
            .OrderBy(f => LessMath.dist(f.x, f.y, kf.x, kf.y)).Take(settings.immediateNeighborMatch).ToArray();
        Reg2DPosScore best = null;
        CeilingKeyframe template = null;
        foreach (var f in near)
        {
            var r = Registration2D.icp_register([new Reg2D { observed = kf.pc, si = f.Index }], LessMath.SolveTransform2D(f.Get2dP, kf.Get2dP)).result;
            if (best == null || r.score > best.score) (best, template) = (r, f);
        }
        score = best?.score ?? 0;
        bool accepted = best != null && best.score >= settings.ScoreThres;
        if (accepted)
        {
            var pose = LessMath.Transform2D(template.Get2dP, Tuple.Create(best.x, best.y, best.th));
            (kf.x, kf.y, kf.th) = (pose.Item1, pose.Item2, pose.Item3);
            TightCoupler.CommitLocation(cam, new Location(new Frame())
                { x = pose.Item1, y = pose.Item2, th = pose.Item3, st_time = kf.st_time, reference = template, l_step = 0 });
            badStreak = 0;
            status = $"registered on {template.id}, score {best.score:0.00}";
        }
        else if (near.Length == 0)
            status = "out of map";
        else
        {
            badStreak++;
            status = $"score {score:0.00} on {template.id} below {settings.ScoreThres}";
        }
        // a keyframe that failed against map keyframes nearby would misplace the map
        if (TakesUpdates && (accepted || near.Length == 0)
            && !frames.Values.Any(f => LessMath.dist(f.x, f.y, kf.x, kf.y) < settings.refineDist))
        {
            if (accepted)
            {
                kf.connected.Add(template.id);
                template.connected.Add(kf.id);
            }
            frames[kf.id] = kf;
            kf.NotifyPropertyChanged();
        }
        keyframes = frames.Count;
    }

    /// <summary>Removes the keyframes marked for deletion (deletionType 10).</summary>
    public override void Trim()
    {
        foreach (var kf in frames.Values.Where(k => k.deletionType == 10).ToArray())
        {
            frames.TryRemove(kf.id, out _);
            kf.RemoveHandle();
            foreach (var other in kf.connected)
                if (frames.TryGetValue(other, out var o)) o.connected.Remove(kf.id);
        }
        keyframes = frames.Count;
    }

    public override UISelection ExtractSelection(string name)
    {
        if (name.StartsWith("H_ckf_") && int.TryParse(name[6..], out var id) && frames.TryGetValue(id, out var kf))
            return new UISelection { frame = kf, map = this };
        return null;
    }
}
