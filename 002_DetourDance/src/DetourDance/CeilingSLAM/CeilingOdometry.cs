extern alias Core;
using System.Drawing;
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourCore.Misc;
using DetourCore.Types;
using static DetourCore.LessMath;

namespace DetourDance.CeilingSLAM;

/// <summary>
/// Tracks the cart under the ceiling seen by an upward 3D camera (x, y across the view, z the height
/// above the camera, mm). Each frame's ceiling edges (steps in height, beams, lamp borders, with a
/// little help from the intensity) become 2D points, registered against a reference keyframe; the
/// reference moves on as the cart moves, and each reference goes to the correlated
/// <see cref="CeilingMap"/>. In demo mode the odometry only paints the ceiling's low structures
/// around the cart's current location and commits nothing.
/// </summary>
public class CeilingOdometry : Odometry
{
    public CeilingOdometrySettings cset;
    public bool pause;

    [StatusMember(Name = "状态")]
    public string status = Core::DaltaRel.Names.T17();
    [StatusMember(Name = "配准分数")]
    public float score;
    [StatusMember(Name = "帧数")]
    public long frames;
    [StatusMember(Name = "关键帧数")]
    public int keyframes;
    [StatusMember(Name = "边缘点数")]
    public int edgePoints;

    public CeilingKeyframe reference;
    /// <summary>The placement (G.Placements) this tracker last anchored on.</summary>
    int anchored;

    public override void Start()
    {
        if (started) return;
        started = true;
        new Thread(Loop) { Name = "CeilingOdometry-" + cset.name, IsBackground = true }.Start();
    }

    static readonly Tuple<float, float, float> Zero = Tuple.Create(0f, 0f, 0f);

    void Loop()
    {
        if (Configuration.conf.layout.FindByName(cset.camera) is not Camera3D cam)
        {
            status = $"no 3D camera named {cset.camera}";
            Diagnosis.Post($"{cset.name}: {status}");
            return;
        }
        var stat = cam.GetStatus<Camera3D.Camera3DStat>();
        status = "waiting for frames of " + cam.name;
        Tuple<float, float, float> rel = Zero, motion = Zero;
        Camera3D.Camera3DFrame frame = null;
        while (true)
        {
            lock (stat.notify)
            {
                // a frame that came while the last one was handled is taken at once
                if (stat.lastCapture == frame) Monitor.Wait(stat.notify);
                frame = stat.lastCapture;
            }
            if (pause || frame?.XYZs == null) continue;
            frames++;
            if (cset.demo)
            {
                PaintDemo(cam, frame);
                continue;
            }
            var pts = Extract(cam, frame);
            edgePoints = pts.Length;
            if (pts.Length < 5)
            {
                status = $"too few ceiling edge points ({pts.Length})";
                continue;
            }
            if (reference == null || anchored != G.Placements)
            {
                anchored = G.Placements;
                (rel, motion) = (Zero, Zero);
                Switch(cam, pts, CartLocation.latest.Get2dP, frame.st_time);
                continue;
            }

            var pd = Transform2D(rel, motion);
            var r = Registration2D.icp_register([new Reg2D { observed = pts, si = reference.Index }], pd, stage: "seq").result;
            score = r.score;
            if (anchored != G.Placements) continue; // placed meanwhile: the next frame anchors there
            if (r.score < cset.switchingScore)
            {
                // the view has moved off the reference: go on from the prediction with this frame
                status = $"score {r.score:0.00} below {cset.switchingScore}, new reference from the prediction";
                Switch(cam, pts, Transform2D(reference.Get2dP, pd), frame.st_time);
                rel = Zero;
                continue;
            }
            var nrel = Tuple.Create(r.x, r.y, r.th);
            motion = SolveTransform2D(rel, nrel);
            rel = nrel;
            var pose = TightCoupler.CommitRelative(cam, reference, rel, frame.st_time);
            status = $"tracking on {reference.id}";
            var d = MathF.Sqrt(rel.Item1 * rel.Item1 + rel.Item2 * rel.Item2);
            // short of minSwitchingDist the cart counts as turning on the spot
            if (d > cset.switchingDist || cset.switchOnRot && d < cset.minSwitchingDist && Math.Abs(rel.Item3) > reference.rotationThres())
            {
                Switch(cam, pts, pose, frame.st_time);
                rel = Zero;
            }
        }
    }

    /// <summary>Makes the current edges the reference at <paramref name="pose"/> and hands it to the correlated map.</summary>
    void Switch(Camera3D cam, Vector2[] pts, Tuple<float, float, float> pose, long time)
    {
        var kf = new CeilingKeyframe { x = pose.Item1, y = pose.Item2, th = pose.Item3, st_time = time, pc = pts };
        TightCoupler.InformKF(cam, kf);
        reference = kf;
        keyframes++;
        if (Configuration.conf.positioning.FirstOrDefault(p => p.name == cset.correlatedMap) is CeilingMapSettings ms
            && ms.GetInstance() is CeilingMap map && map.started)
            // off the tracking thread, one at a time: registering on the map takes longer than a frame
            Task.Run(() => { lock (map) map.Commit(kf, cam); });
    }

    /// <summary>The camera's point (mm) on the cart: the mount's offset and heading applied to x, y; z kept.</summary>
    static Vector3 OnCart(Camera3D cam, Vector3 p)
    {
        var t = Transform2D(Tuple.Create(cam.x, cam.y, cam.th), Tuple.Create(p.X, p.Y, 0f));
        return new Vector3(t.Item1, t.Item2, p.Z);
    }

    static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    const int MaxHalfCells = 1024;

    /// <summary>
    /// The ceiling's edges in a frame, as points on the cart (mm), at most maxpoint of them:
    /// <list type="number">
    /// <item>points at least minZ high go into gridSz cells (padding empty cells around); a cell's
    /// height and intensity are the means of its points within rippleFilterZ of its lowest one;</item>
    /// <item>a cell is valid with edgeMinSupport filled cells in its edgeSupportWindow square, and
    /// valid areas under edgeMinValidArea cells are dropped;</item>
    /// <item>a valid cell with edgeMinEdgeSupport valid cells and a height range of minWall or more
    /// in its window is an edge candidate of strength edgeResidualWeight × its height residual to
    /// the edgeSmoothKernel mean (at most edgeValThres) + edgeIntensityWeight × its intensity
    /// gradient;</item>
    /// <item>strong edges reach the edgeHighPercentile of the strengths (at least edgeHighFloor),
    /// or a height range of edgeMinDiff; weak ones edgeLowRatio of that; weak areas with no strong
    /// cell, and edge areas under edgeMinComponentArea, are dropped;</item>
    /// <item>the edges are thinned to lines, and lines under edgeMinThinArea cells dropped.</item>
    /// </list>
    /// </summary>
    Vector2[] Extract(Camera3D cam, Camera3D.Camera3DFrame frame)
    {
        var s = cset;
        float g = (float)Math.Max(1, s.gridSz);
        int pad = Math.Max(1, s.padding);
        var xyz = frame.XYZs;
        var cx = new int[xyz.Length];
        var cy = new int[xyz.Length];
        var zs = new float[xyz.Length];
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue, n = 0;
        var use = new int[xyz.Length];
        for (int i = 0; i < xyz.Length; i++)
        {
            if (!Finite(xyz[i]) || xyz[i].Z < s.minZ) continue;
            var p = OnCart(cam, xyz[i]);
            int ix = (int)MathF.Floor(p.X / g), iy = (int)MathF.Floor(p.Y / g);
            if (Math.Abs(ix) > MaxHalfCells || Math.Abs(iy) > MaxHalfCells) continue;
            (cx[n], cy[n], zs[n], use[n]) = (ix, iy, p.Z, i);
            n++;
            x0 = Math.Min(x0, ix); y0 = Math.Min(y0, iy); x1 = Math.Max(x1, ix); y1 = Math.Max(y1, iy);
        }
        if (n == 0) return Array.Empty<Vector2>();
        int ox = x0 - pad, oy = y0 - pad, w = x1 - x0 + 1 + 2 * pad, h = y1 - y0 + 1 + 2 * pad, wh = w * h;

        // 1. heights: the lowest point of a cell, then the mean of its points within rippleFilterZ of it
        var zmin = new float[wh];
        Array.Fill(zmin, float.MaxValue);
        for (int k = 0; k < n; k++)
        {
            int c = (cx[k] - ox) + (cy[k] - oy) * w;
            zmin[c] = Math.Min(zmin[c], zs[k]);
        }
        var hs = new float[wh];
        var its = new float[wh];
        var cnt = new int[wh];
        for (int k = 0; k < n; k++)
        {
            int c = (cx[k] - ox) + (cy[k] - oy) * w;
            if (zs[k] > zmin[c] + s.rippleFilterZ) continue;
            hs[c] += zs[k];
            its[c] += frame.intensity != null && use[k] < frame.intensity.Length ? frame.intensity[use[k]] : 0;
            cnt[c]++;
        }
        var filled = new bool[wh];
        for (int c = 0; c < wh; c++)
            if (cnt[c] > 0) { hs[c] /= cnt[c]; its[c] /= cnt[c]; filled[c] = true; }

        // 2. valid cells: supported by filled cells, in areas of edgeMinValidArea or more
        int sw = Math.Max(1, s.edgeSupportWindow) / 2;
        var valid = new bool[wh];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                valid[x + y * w] = filled[x + y * w] && Window(w, h, x, y, sw).Count(c => filled[c]) >= s.edgeMinSupport;
        Filter(valid, w, h, false, a => a.Count >= s.edgeMinValidArea);

        // 3. edge strength of the candidates
        int sk = Math.Max(1, s.edgeSmoothKernel) / 2;
        var strength = new float[wh];
        var range = new float[wh];
        var cand = new bool[wh];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int c = x + y * w;
                if (!valid[c]) continue;
                var win = Window(w, h, x, y, sw).Where(i => valid[i]).ToArray();
                if (win.Length < s.edgeMinEdgeSupport) continue;
                range[c] = win.Max(i => hs[i]) - win.Min(i => hs[i]);
                if (range[c] < s.minWall) continue;
                var smooth = Window(w, h, x, y, sk).Where(i => valid[i]).Average(i => hs[i]);
                float gx = valid[c + 1] && valid[c - 1] ? its[c + 1] - its[c - 1] : 0;
                float gy = valid[c + w] && valid[c - w] ? its[c + w] - its[c - w] : 0;
                strength[c] = s.edgeResidualWeight * Math.Min(Math.Abs(hs[c] - smooth), s.edgeValThres)
                              + s.edgeIntensityWeight * MathF.Sqrt(gx * gx + gy * gy);
                cand[c] = true;
            }
        var sorted = Enumerable.Range(0, wh).Where(c => cand[c]).Select(c => strength[c]).OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return Array.Empty<Vector2>();
        float high = Math.Max(s.edgeHighFloor, sorted[(int)((sorted.Length - 1) * Math.Clamp(s.edgeHighPercentile, 0, 100) / 100)]);
        float low = high * s.edgeLowRatio;

        // 4. hysteresis: weak edge areas holding a strong cell, of edgeMinComponentArea or more
        var strong = new bool[wh];
        var edge = new bool[wh];
        for (int c = 0; c < wh; c++)
        {
            strong[c] = cand[c] && (strength[c] >= high || range[c] >= s.edgeMinDiff);
            edge[c] = cand[c] && (strength[c] >= low || strong[c]);
        }
        Filter(edge, w, h, true, a => a.Count >= s.edgeMinComponentArea && a.Any(c => strong[c]));

        // 5. thinned lines of edgeMinThinArea or more, as cell centres
        Thin(edge, w, h);
        Filter(edge, w, h, true, a => a.Count >= s.edgeMinThinArea);
        var pts = new List<Vector2>();
        for (int c = 0; c < wh; c++)
            if (edge[c]) pts.Add(new Vector2((c % w + ox + 0.5f) * g, (c / w + oy + 0.5f) * g));
        int max = Math.Max(5, s.maxpoint);
        if (pts.Count <= max) return pts.ToArray();
        return Enumerable.Range(0, max).Select(i => pts[(int)((long)i * pts.Count / max)]).ToArray();
    }

    /// <summary>The cells of the (2r+1)-square around (x, y) inside the w × h grid.</summary>
    static IEnumerable<int> Window(int w, int h, int x, int y, int r)
    {
        for (int yy = Math.Max(0, y - r); yy <= Math.Min(h - 1, y + r); yy++)
            for (int xx = Math.Max(0, x - r); xx <= Math.Min(w - 1, x + r); xx++)
                yield return xx + yy * w;
    }

    /// <summary>Clears the connected areas of <paramref name="mask"/> (4- or 8-connected) that <paramref name="keep"/> refuses.</summary>
    static void Filter(bool[] mask, int w, int h, bool eight, Func<List<int>, bool> keep)
    {
        var seen = new bool[mask.Length];
        var stack = new Stack<int>();
        for (int start = 0; start < mask.Length; start++)
        {
            if (!mask[start] || seen[start]) continue;
            var area = new List<int>();
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int c = stack.Pop();
                area.Add(c);
                int x = c % w, y = c / w;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0 || !eight && dx != 0 && dy != 0) continue;
                        int xx = x + dx, yy = y + dy, nc = xx + yy * w;
                        if (xx < 0 || yy < 0 || xx >= w || yy >= h || !mask[nc] || seen[nc]) continue;
                        seen[nc] = true;
                        stack.Push(nc);
                    }
            }
            if (!keep(area))
                foreach (var c in area) mask[c] = false;
        }
    }

    /// <summary>Thins the marked areas to one-cell lines (Zhang-Suen); the grid's border cells are left alone.</summary>
    static void Thin(bool[] m, int w, int h)
    {
        var nb = new bool[8];
        var del = new List<int>();
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int pass = 0; pass < 2; pass++)
            {
                del.Clear();
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1; x < w - 1; x++)
                    {
                        int i = x + y * w;
                        if (!m[i]) continue;
                        // neighbours clockwise from north
                        (nb[0], nb[1], nb[2], nb[3], nb[4], nb[5], nb[6], nb[7]) =
                            (m[i - w], m[i - w + 1], m[i + 1], m[i + w + 1], m[i + w], m[i + w - 1], m[i - 1], m[i - w - 1]);
                        int b = 0, a = 0;
                        for (int k = 0; k < 8; k++)
                        {
                            if (nb[k]) b++;
                            if (!nb[k] && nb[(k + 1) % 8]) a++;
                        }
                        if (b < 2 || b > 6 || a != 1) continue;
                        if (pass == 0 ? nb[0] && nb[2] && nb[4] || nb[2] && nb[4] && nb[6]
                                      : nb[0] && nb[2] && nb[6] || nb[0] && nb[4] && nb[6]) continue;
                        del.Add(i);
                    }
                foreach (var i in del) m[i] = false;
                changed |= del.Count > 0;
            }
        }
    }

    /// <summary>A demo map cell: its samples (lowest height per gridSz square, by square) and when it was last seen.</summary>
    class DemoCell
    {
        public long seen;
        public readonly Dictionary<(int, int), float> samples = new();
    }

    readonly Dictionary<(int, int), DemoCell> demoCells = new();

    /// <summary>
    /// Demo mode: the frame's points at least minZ high, placed at the cart's current location, are
    /// sampled at gridSz (the lowest height per square) and grouped in demoRegionSize regions; in a
    /// region whose heights differ by demoRegionMinDiff or more (a beam, a lamp, a step) the samples
    /// within demoRegionPaintBand of its lowest one are kept, in the demoMapCellSize cells of the
    /// demo map. Cells not seen for demoVoxelTimeoutMs vanish. The map is painted on the painter
    /// named after the odometry, in dots of demoPaintDotSize coloured by height, the hue going round
    /// every demoHeightColorCycle mm.
    /// </summary>
    void PaintDemo(Camera3D cam, Camera3D.Camera3DFrame frame)
    {
        var s = cset;
        float g = (float)Math.Max(1, s.gridSz), region = Math.Max(1, s.demoRegionSize), cell = Math.Max(1, s.demoMapCellSize);
        var pose = CartLocation.latest.Get2dP;
        var samples = new Dictionary<(int, int), float>();
        foreach (var v in frame.XYZs)
        {
            if (!Finite(v) || v.Z < s.minZ) continue;
            var p = OnCart(cam, v);
            var t = Transform2D(pose, Tuple.Create(p.X, p.Y, 0f));
            var key = ((int)MathF.Floor(t.Item1 / g), (int)MathF.Floor(t.Item2 / g));
            samples[key] = samples.TryGetValue(key, out var z) ? Math.Min(z, p.Z) : p.Z;
        }
        var now = G.watch.TimeStampMillis;
        foreach (var rg in samples.GroupBy(q => ((int)MathF.Floor((q.Key.Item1 + 0.5f) * g / region), (int)MathF.Floor((q.Key.Item2 + 0.5f) * g / region))))
        {
            float lo = rg.Min(q => q.Value), hi = rg.Max(q => q.Value);
            if (hi - lo < s.demoRegionMinDiff) continue;
            foreach (var q in rg.Where(q => q.Value <= lo + s.demoRegionPaintBand))
            {
                var ck = ((int)MathF.Floor((q.Key.Item1 + 0.5f) * g / cell), (int)MathF.Floor((q.Key.Item2 + 0.5f) * g / cell));
                if (!demoCells.TryGetValue(ck, out var dc)) demoCells[ck] = dc = new DemoCell();
                dc.seen = now;
                dc.samples[q.Key] = q.Value;
            }
        }
        foreach (var ck in demoCells.Where(c => now - c.Value.seen > s.demoVoxelTimeoutMs).Select(c => c.Key).ToArray())
            demoCells.Remove(ck);

        var painter = D.inst.getPainter(s.name + "-demo");
        painter.clear();
        float cycle = Math.Max(1, s.demoHeightColorCycle);
        int points = 0;
        foreach (var dc in demoCells.Values)
            foreach (var (key, z) in dc.samples)
            {
                painter.drawDotG(Hue(fract(z / cycle)), s.demoPaintDotSize, (key.Item1 + 0.5f) * g, (key.Item2 + 0.5f) * g);
                points++;
            }
        status = $"demo: {demoCells.Count} cells, {points} points";
    }

    /// <summary>The fully saturated colour of hue <paramref name="h"/> (0..1 round the colour wheel).</summary>
    static Color Hue(float h)
    {
        float f = h * 6 - MathF.Floor(h * 6);
        int q = (int)(255 * (1 - f)), t = (int)(255 * f);
        return ((int)MathF.Floor(h * 6) % 6) switch
        {
            0 => Color.FromArgb(255, t, 0),
            1 => Color.FromArgb(q, 255, 0),
            2 => Color.FromArgb(0, 255, t),
            3 => Color.FromArgb(0, q, 255),
            4 => Color.FromArgb(t, 0, 255),
            _ => Color.FromArgb(255, 0, q),
        };
    }
}
