/*
 * Keeps a 3D lidar keyframe as a set of scans keyed by a coarse pose hash, fuses them into
 * voxel-averaged point clouds, and re-roots the map around a new origin. AddScanToMerge fills the
 * grid under a lock. FinalizeSampling snapshots the grid and rebuilds rawpc and reducedpc, which
 * GetBytes3D serializes and FromBytes3D restores through CreatePersistedMapFrame. Propagate builds
 * a successor keyframe whose plane/line queryer and grid are shifted by a translation, folding
 * mature scans into one aggregated scan and copying the nearest immature ones. The static notify
 * methods create the workspace props, keep the static id map in step and raise the add/remove
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.Debug;
using DetourCore.Misc;
using DetourCore.Types;
using DetourCore.UI;
using MoreLinq;
using CycleGUI;
using CycleGUI.API;
using LessMath = DetourCore.LessMath;
using static DetourCore.LessMath;
using static DetourDance.LidarUtil;
using static DetourDance.Const;
using System.Diagnostics;
using DetourDance.Lidar3DSLAM;
using FundamentalLib;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;

namespace DetourDance.Lidar3DSLAM;

public class Lidar3DKeyframe : Keyframe
{
    /// <summary>
    /// FromBytes3D rejects data whose first two ints differ from these, so the layout written by
    /// GetBytes3D and read by FromBytes3D must change together with the version.
    /// </summary>
    const int Frame3DMagic = 0x33464b4c; // LKF3
    const int Frame3DVersion = 1;

    /// <summary>
    /// One scan placed in the keyframe: its pose qt and, once computed, its points transformed by
    /// qt (correctedTranslated). optimizeIters is compared with optimizeIterations and matureIters
    /// to decide whether the scan is still being refined or can be aggregated.
    /// </summary>
    public class GridContent
    {
        public Lidar3DFrame scan;
        public QT_Transform qt;
        public int applied;
        public int optimizeIters;
        public Vector3[] correctedTranslated;
        public int gpuStidx;
    }

    /// <summary>
    /// Keyed by the pose hash built in AddScanToMerge and Propagate, so a key holds at most one
    /// scan; accessed under lock(this) when adding or snapshotting.
    /// </summary>
    public Dictionary<int, GridContent> grid = new();
    /// <summary>
    /// Both clouds are rebuilt by FinalizeSampling as per-voxel averages, 90-unit voxels here and
    /// 300-unit voxels in reducedpc.
    /// </summary>
    public Vector3[] rawpc;
    public Vector3[] reducedpc;
    public Lidar3DOdometry.PLAggregationQueryer queryer = new();

    /// <summary>
    /// A struct, so a value read from the dictionary must be written back after changing it, as
    /// AddVoxel does.
    /// </summary>
    struct VoxelAccum
    {
        public Vector3 sum;
        public int count;
    }

    public override string prefix => "lkf3d_";

    /// <summary>
    /// Cell key: Euler X and Y cast to int truncate toward zero (3.7 becomes 3, -1.2 becomes -1),
    /// XORed with the id of the translation divided by 100, so nearby poses share a key.
    /// </summary>
    public GridContent AddScanToMerge(Lidar3DFrame scan, QT_Transform qt)
    {
        var xyz = EulerFromQ(qt.Q);

        
        int hash = toId((int)xyz.X, (int)xyz.Y, 0) ^ toId(qt.T / 100);


        lock (this)
        {
            var cont = new GridContent { scan = scan, qt = qt };
            // The returned content is stored only when the key was new; on a duplicate key the
            // earlier scan stays in the grid.
            if (!grid.ContainsKey(hash))
                grid.Add(hash, cont);

            // Every cell whose optimizeIters equals optimizeIterations, except aggregated ancestor
            // scans, drops to one below it whenever a scan is added.
            foreach (var elt in grid.Values)
            {
                if (elt.optimizeIters == Lidar3DOdometry.PLAggregationQueryer.optimizeIterations)
                {
                    if (elt.scan is Lidar3DAggragatedAncestorFrame) continue;
                    elt.optimizeIters--;
                }
            }

            return cont;
        }
    }

    /// <summary>
    /// Shared nonzero array used as rawOK for aggregated scans, so every point index below its
    /// length passes the rawOK != 0 checks.
    /// </summary>
    public static byte[] AllOk = Enumerable.Repeat<byte>(42, 1048576).ToArray();
    /// <summary>
    /// Registry of displayed keyframes by id, written by notifyAdd and cleared by notifyRemove.
    /// </summary>
    public static ConcurrentDictionary<int, Lidar3DKeyframe> map = new();
    PutPointCloud ppc;
    PutHandleIcon phi;
    SetObjectMoonTo relation;
    [StatusMember(Description = "keyfram propagation time")]
    public static double propagate_ms = 0;

    /// <summary>
    /// GetUninitializedObject runs no constructor or field initializers, so grid, connected and the
    /// point arrays are set here; queryer and the display props stay null.
    /// </summary>
    public static Lidar3DKeyframe CreatePersistedMapFrame()
    {
        var frame = (Lidar3DKeyframe)FormatterServices.GetUninitializedObject(typeof(Lidar3DKeyframe));
        frame.grid = new Dictionary<int, GridContent>();
        frame.connected = new List<int>();
        frame.rawpc = Array.Empty<Vector3>();
        frame.reducedpc = Array.Empty<Vector3>();
        frame.l_step = 9999;
        return frame;
    }

    public byte[] GetBytes3D()
    {
        // Runs first so the written clouds reflect the current grid; only pose fields and the two
        // clouds are stored, not the grid or queryer.
        FinalizeSampling();
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            bw.Write(Frame3DMagic);
            bw.Write(Frame3DVersion);
            // Field order here is the format; FromBytes3D reads the same types in the same order.
            bw.Write(id);
            bw.Write(counter);
            bw.Write(st_time);
            bw.Write(x); bw.Write(y); bw.Write(z);
            bw.Write(th); bw.Write(alt); bw.Write(roll);
            bw.Write(l_step);
            bw.Write(labeledTh); bw.Write(labeledXY);
            bw.Write(lx); bw.Write(ly); bw.Write(lth);
            bw.Write(type);
            WritePoints(bw, rawpc);
            WritePoints(bw, reducedpc);
        }
        return ms.ToArray();
    }

    public static Lidar3DKeyframe FromBytes3D(byte[] bytes)
    {
        using var ms = new MemoryStream(bytes);
        using var br = new BinaryReader(ms);
        if (br.ReadInt32() != Frame3DMagic) throw new InvalidDataException("bad 3D keyframe magic");
        int version = br.ReadInt32();
        if (version != Frame3DVersion) throw new InvalidDataException($"unsupported 3D keyframe version {version}");

        var frame = CreatePersistedMapFrame();
        frame.id = br.ReadInt32();
        frame.counter = br.ReadInt64();
        frame.st_time = br.ReadInt64();
        frame.x = br.ReadSingle(); frame.y = br.ReadSingle(); frame.z = br.ReadSingle();
        // The stored heading is normalized on load.
        frame.th = LessMath.normalizeTh(br.ReadSingle());
        frame.alt = br.ReadSingle(); frame.roll = br.ReadSingle();
        frame.l_step = br.ReadInt32();
        frame.labeledTh = br.ReadBoolean(); frame.labeledXY = br.ReadBoolean();
        frame.lx = br.ReadSingle(); frame.ly = br.ReadSingle(); frame.lth = br.ReadSingle();
        frame.type = br.ReadInt32();
        frame.rawpc = ReadPoints(br);
        frame.reducedpc = ReadPoints(br);
        return frame;
    }

    /// <summary>
    /// Writes an int count then three floats per point (12 bytes each); a null array is written as
    /// count 0.
    /// </summary>
    static void WritePoints(BinaryWriter bw, Vector3[] points)
    { points ??= Array.Empty<Vector3>(); bw.Write(points.Length); foreach (var p in points) { bw.Write(p.X); bw.Write(p.Y); bw.Write(p.Z); } }

    static Vector3[] ReadPoints(BinaryReader br)
    { int n = br.ReadInt32(); if (n <= 0) return Array.Empty<Vector3>(); var pts = new Vector3[n]; for (int i = 0; i < pts.Length; i++) pts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()); return pts; }

    /// <summary>
    /// Moves an existing handle and does nothing when phi is null. Positions are divided by 1000
    /// and degrees turned into radians, with alt passed as yaw, roll as pitch and th as roll; any
    /// exception is swallowed.
    /// </summary>
    public void UpdateHandle()
    {
        try
        {
            phi?.Transform(new TransformObject
            {
                coord = TransformObject.Coord.GL_WORLD,
                pos = new System.Numerics.Vector3(x / 1000, y / 1000, z / 1000),
                quat = System.Numerics.Quaternion.CreateFromYawPitchRoll(alt * (float)Math.PI / 180, roll * (float)Math.PI / 180, th * (float)Math.PI / 180)
            });
        }
        catch { }
    }

    /// <summary>
    /// Labeled frames get gold and a different icon. The name H_lkf3d_&lt;id&gt; is the one
    /// SetRelation refers to.
    /// </summary>
    static void PutHandle(Lidar3DKeyframe kf)
    {
        try
        {
            kf.phi = Workspace.AddProp(new PutHandleIcon
            {
                position = new Vector3(kf.x / 1000, kf.y / 1000, kf.z / 1000),
                quat = Quaternion.CreateFromYawPitchRoll(kf.alt * (float)Math.PI / 180, kf.roll * (float)Math.PI / 180, kf.th * (float)Math.PI / 180),
                color = kf.labeledTh || kf.labeledXY ? System.Drawing.Color.Gold : System.Drawing.Color.DeepSkyBlue,
                bgColor = System.Drawing.Color.Transparent,
                icon = (kf.labeledTh || kf.labeledXY) ? "\uf329" : "\uf1b2",
                name = $"H_lkf3d_{kf.id}"
            });
            DetourUI.NotifyHandleAdded();
        }
        catch { }
    }

    /// <summary>
    /// Prefers reducedpc and falls back to rawpc; an empty cloud adds no prop.
    /// </summary>
    static void PutPC(Lidar3DKeyframe kf)
    {
        kf.FinalizeSampling();
        var pc = kf.reducedpc?.Length > 0 ? kf.reducedpc : kf.rawpc;
        if (pc == null || pc.Length == 0) return;

        try
        {
            // Keeps roughly 30,000 points: 95,000 points give stride 3 and 31,667 points, and
            // anything under 60,000 gives stride 1.
            var stride = Math.Max(1, pc.Length / 30000);
            var sampled = pc.Where((_, i) => i % stride == 0).ToArray();
            kf.ppc = Workspace.AddProp(new PutPointCloud
            {
                name = $"lkf3d_{kf.id}",
                type = 1,
                xyzSzs = sampled.Select(p => new Vector4(p.X / 1000, p.Y / 1000, p.Z / 1000, 1.2f)).ToArray(),
                colors = sampled.Select(p => HeightColor(p.Z)).ToArray(), newPosition = new Vector3(kf.x / 1000, kf.y / 1000, kf.z / 1000),
                newQuaternion = System.Numerics.Quaternion.CreateFromYawPitchRoll(kf.alt * (float)Math.PI / 180, kf.roll * (float)Math.PI / 180, kf.th * (float)Math.PI / 180)
            });
        }
        catch { }
    }

    /// <summary>
    /// Clamps z from -2000..4000 onto t in 0..1 and packs opaque ARGB. For z = 1000, t = 0.5 gives
    /// r 125, g 220, b 170.
    /// </summary>
    static uint HeightColor(float z)
    {
        var t = Math.Max(0f, Math.Min(1f, (z + 2000) / 6000));
        byte r = (byte)(40 + 170 * t), g = (byte)(120 + 100 * (1 - Math.Abs(t - .5f) * 2)), b = (byte)(230 - 120 * t);
        return 0xff000000 | ((uint)r << 16) | ((uint)g << 8) | b;
    }

    /// <summary>
    /// Registers a relation naming the point-cloud prop and the handle prop as its earth; failures
    /// are swallowed.
    /// </summary>
    static void SetRelation(Lidar3DKeyframe kf)
    {
        try { kf.relation = Workspace.AddProp(new SetObjectMoonTo { name = $"lkf3d_{kf.id}", earth = $"H_lkf3d_{kf.id}" }); }
        catch { }
    }

    public void RemovePC()
    {
        try { ppc?.Remove(); } catch { }
        ppc = null;
    }

    /// <summary>
    /// Recreates the handle through PutHandle so colour and icon follow the current label flags.
    /// </summary>
    public override void NotifyPropertyChanged() => PutHandle(this);

    public void FinalizeSampling()
    {
        GridContent[] cells;
        // Snapshots the cells under the lock, so the voxel work below runs without holding it
        // while AddScanToMerge adds scans.
        lock (this) cells = grid.Values.ToArray();
        if (cells.Length == 0)
        {
            // With no cells rawpc is kept as is, and reducedpc is derived by the same
            // ~30,000-point stride only when it is null.
            rawpc ??= Array.Empty<Vector3>();
            reducedpc ??= rawpc.Length == 0 ? Array.Empty<Vector3>() : rawpc.Where((_, i) => i % Math.Max(1, rawpc.Length / 30000) == 0).ToArray();
            return;
        }

        // Counts, per 350-unit voxel, how many distinct cells hit it; idx holds the last cell
        // seen, and since cells are visited in order each cell raises n at most once per voxel.
        var owners = new Dictionary<int, (int idx, int n)>();
        for (int ci = 0; ci < cells.Length; ci++)
        {
            var cell = cells[ci];
            if (cell.scan?.corrected == null)
                continue;
            cell.qt.computeMat();
            // Caches the qt-transformed points on the cell, so each scan is transformed only once;
            // computeMat is called before Transform.
            var pts = cell.correctedTranslated ??= cell.scan.corrected.Select(cell.qt.Transform).ToArray();
            int nn = Math.Min(pts.Length, cell.scan.rawOK?.Length ?? 0);
            for (int i = 0; i < nn; i++)
            {
                if (cell.scan.rawOK[i] == 0)
                    continue;
                int v = toId(pts[i] / 350f);
                owners.TryGetValue(v, out var s);
                if (s.n == 0 || s.idx != ci)
                {
                    s.idx = ci;
                    s.n++;
                    owners[v] = s;
                }
            }
        }

        // With four or more cells, only points in 350-unit voxels seen by at least two cells
        // survive, dropping structure seen by a single scan; with fewer cells every valid point is
        // kept.
        bool strongOwnership = cells.Length >= 4;

        var raw = new Dictionary<int, VoxelAccum>();
        var reduced = new Dictionary<int, VoxelAccum>();
        foreach (var cell in cells)
        {
            if (cell.scan?.corrected == null)
                continue;
            int nn = Math.Min(cell.correctedTranslated?.Length ?? 0, cell.scan.rawOK?.Length ?? 0);
            for (int i = 0; i < nn; i++)
            {
                if (cell.scan.rawOK[i] == 0)
                    continue;
                var p = cell.correctedTranslated[i];
                if (strongOwnership)
                {
                    int v = toId(p / 350f);
                    if (!owners.TryGetValue(v, out var owner) || owner.n < 2)
                        continue;
                }
                AddVoxel(raw, p, 90f);
                AddVoxel(reduced, p, 300f);
            }
        }

        // Each voxel becomes the mean of its points, e.g. sum (60,0,0) with count 2 yields
        // (30,0,0).
        rawpc = raw.Values.Select(v => v.sum / v.count).ToArray();
        reducedpc = reduced.Values.Select(v => v.sum / v.count).ToArray();
    }

    static void AddVoxel(Dictionary<int, VoxelAccum> voxels, Vector3 p, float voxel)
    {
        int id = toId(p / voxel);
        // A missing voxel reads as a zero sum and count, so the first point starts a fresh
        // accumulator.
        voxels.TryGetValue(id, out var a);
        a.sum += p;
        a.count++;
        voxels[id] = a;
    }
    /// <summary>
    /// Returns a new keyframe whose planes, lines, aggregated points and scans are expressed
    /// relative to iqt.T; this keyframe's grid and queryer are only read.
    /// </summary>
    public Lidar3DKeyframe Propagate(QT_Transform iqt)
    {
       Lidar3DKeyframe Ready()
        {
            var sw = G.watch.ElapsedTicks;
            // Distances share the units of point coordinates: data farther than maxDist from T is
            // dropped, ancestor data beyond alwaysKeep survives only inside collideVoxels, and
            // copied scans must lie within maxDist2 of T.
            int minScanKeep = 16;
            int maxDist = 100000;
            int matureIters = 10;
            int maxPointFac = 5;
            int alwaysKeep = 20000;
            int maxDist2 = 5000;
            Vector3 T = iqt.T;
            Lidar3DKeyframe nkf = new Lidar3DKeyframe();
            var collideVoxels = new HashSet<int>();
            var collideSz = 700f;
            var ancestorDescriptorDensity = 35f;
            var ancestorPointDensity = 10f;
            var mostLine = 200;

            void CarryPlanesAndLines()
            {

                HashSet<int> planeVoxels = new HashSet<int>();
                // Planes from ancestorPlanesN onward are the non-ancestor ones; their 700-unit
                // voxels mark where current geometry exists.
                for (var p = queryer.ancestorPlanesN; p < queryer.planes.Length; p++)
                {
                    var plane = queryer.planes[p];
                    var vo = plane.xyz;
                    var voxelId = LessMath.toId((int)Math.Round(vo.X / collideSz), (int)Math.Round(vo.Y / collideSz), (int)Math.Round(vo.Z / collideSz));
                    collideVoxels.Add(voxelId);
                }

                var planes = new List<PlaneDef>();
                for (int i = 0; i < queryer.rawPlanesIdx; ++i)
                {
                    var plane = queryer.planes[i];
                    var v = plane.xyz - T;
                    if (v.Length() > maxDist)
                        continue;

                    // Ancestor planes beyond alwaysKeep are kept only if they fall in a voxel of
                    // current planes.
                    if (i < queryer.ancestorPlanesN)
                    {
                        var collideId = LessMath.toId(plane.xyz / collideSz);
                        if (v.Length() > alwaysKeep && !collideVoxels.Contains(collideId))
                            continue;
                    }

                    // Deduplicates by a 35-unit voxel of the relative position; the first plane in
                    // a voxel wins.
                    int vid = LessMath.toId(v / ancestorDescriptorDensity);
                    if (!planeVoxels.Contains(vid))
                    {
                        planeVoxels.Add(vid);
                        planes.Add(new PlaneDef { lmn = plane.lmn, radius = plane.radius, w = plane.w, xyz = plane.xyz - T });
                    }
                }

                LineDef[] lines;
                // Keeps the 200 heaviest lines within maxDist, each adding its voxel to
                // collideVoxels; ToArray runs the selector now, before reduceMatureMap reads that
                // set.
                lines = queryer.lines.Where(p => (p.xyz - T).Length() <= maxDist).OrderByDescending(p => p.w).Take(mostLine).Select(p =>
                {
                    collideVoxels.Add(LessMath.toId(p.xyz / collideSz));
                    return new LineDef { lmn = p.lmn, w = p.w, xyz = p.xyz - T };
                }).ToArray();

                nkf.queryer = new Lidar3DOdometry.PLAggregationQueryer(planes.ToArray(), planes.Count, null, -1, lines);
                Lidar3DOdometry.PrepareScanRegGpu(nkf.queryer);
                // While any grid cell still has optimization iterations left, all carried planes
                // are counted as ancestors in the new queryer.
                if (grid.Values.Any(p => p.optimizeIters > 0))
                    nkf.queryer.ancestorPlanesN = planes.Count;
            }

            List<GridContent> reduceMatureMap()
            {
                var aggregate = new Lidar3DAggragatedAncestorFrame();
                List<Vector3> corrected = new List<Vector3>();
                List<Lidar3D.LidarPoint3D> azd = new List<Lidar3D.LidarPoint3D>();

                var visitedVoxel = new HashSet<int>();
                // SharedVoxels reads correctedTranslated, so only cells with it set are passed in.
                var mature = grid.Values.Where(p => p.optimizeIters >= matureIters && p.correctedTranslated != null).ToArray();
                var pureEstimateVoxel = SharedVoxels(mature, 450);
                var immature = new List<GridContent>();
                // Shuffling varies which cell's point claims each 10-unit voxel first.
                foreach (GridContent t in MoreEnumerable.Shuffle(grid.Values))
                {
                    var startOffset = G.rnd.Next();
                    if (t.optimizeIters < matureIters)
                    {
                        immature.Add(t);
                        continue;
                    }

                    for (uint p = 0; p < t.correctedTranslated.Length * 0.5f; ++p)
                    {
                        // Visits half the points in a scattered order. The uint product wraps, startOffset
                        // shifts the start per cell, and the index stays non-negative.
                        var idx = ((long)(p * 100001651u) + startOffset) % t.correctedTranslated.Length;
                        if (t.scan.rawOK[idx] == 0)
                            continue;

                        var v = t.correctedTranslated[idx];
                        var vt = v - T;
                        if (vt.Length() > maxDist)
                            continue;

                        // A point passes when there are fewer than four mature scans or its
                        // 450-unit voxel is shared by two of them; far points also need a collide
                        // voxel, and each 10-unit voxel keeps one point.
                        if (!(mature.Length >= 4 && !pureEstimateVoxel.Contains(toId(v / 450))))
                        {
                            var collideId = toId(v / collideSz);
                            if (!(vt.Length() > alwaysKeep && !collideVoxels.Contains(collideId)))
                            {
                                var idv = toId(v / ancestorPointDensity);
                                if (!visitedVoxel.Contains(idv))
                                {
                                    visitedVoxel.Add(idv);
                                    // Only intensity is carried over, and points are stored
                                    // relative to T.
                                    azd.Add(new Lidar3D.LidarPoint3D { intensity = t.scan.rawAZD[idx].intensity });
                                    corrected.Add(vt);
                                }
                            }
                        }
                    }
                }
                // Caps the aggregate at five times the first grid scan's size, e.g. 8,000 points
                // give a cap of 40,000.
                var maxLen = maxPointFac * grid.Values.First().scan.corrected.Length;
                if (corrected.Count > maxLen)
                {
                    // Keeps indices whose scattered residue falls below maxLen, about maxLen of
                    // the count.
                    aggregate.corrected = corrected.Where((_, i) => (((long)i * 100001651) % corrected.Count) < maxLen).ToArray();
                }
                else
                {
                    aggregate.corrected = corrected.ToArray();
                }

                aggregate.rawOK = AllOk;
                aggregate.rawAZD = azd.ToArray();

                // Stored at key 0 with an identity pose, since points are already relative to the
                // new origin, and with full optimizeIterations and the current applyid.
                if (corrected.Count > 0)
                    nkf.grid.Add(0, new GridContent { scan = aggregate, correctedTranslated = aggregate.corrected, optimizeIters = Lidar3DOdometry.PLAggregationQueryer.optimizeIterations, qt = QT_Transform.Zero, applied = nkf.queryer.applyid });
                return immature;
            }


            // Must run first: it creates nkf.queryer, whose applyid reduceMatureMap uses, and
            // fills collideVoxels.
            CarryPlanesAndLines();
            // Keeps the immature scans nearest to T, at least 16 and otherwise 60% of the grid
            // count, e.g. 40 cells give 24 and 20 cells give 16.
            foreach (var p in reduceMatureMap().Select(p => (p, d: (p.qt.T - T).Length())).OrderBy(p => p.d)
                .Take(Math.Max((int)(grid.Count * 0.6), minScanKeep)).Select(p => p.Item1))
            {
                QT_Transform nq = p.qt;
                nq.T -= T;
                if (nq.T.Length() >= maxDist2) continue;

                var xyz = EulerFromQ(nq.Q);
                // Same key as AddScanToMerge; on a clash the earlier cell stays, yet MergeScan
                // below still runs for this scan.
                int hash = toId((int)xyz.X, (int)xyz.Y, 0) ^ toId(nq.T / 100);
                if (!nkf.grid.ContainsKey(hash))
                {
                    nkf.grid.Add(hash,
                        new GridContent
                        {
                            scan = p.scan,
                            correctedTranslated = p.correctedTranslated?.Select(p => p - T).ToArray() ?? p.scan.corrected.Select(pt => p.qt.Transform(pt) - T).ToArray(),
                            optimizeIters = p.optimizeIters,
                            qt = nq,
                            applied = nkf.queryer.applyid // so that we don't need to wait for applying!
                        });
                }

                nkf.queryer.MergeScan(p.scan, nq);
            }


            // Position is iqt.T mapped through this keyframe's QT; orientation is copied
            // unchanged.
            var proj = QT.Transform(iqt.T);
            nkf.x = proj.X;
            nkf.y = proj.Y;
            nkf.z = proj.Z;
            nkf.th = th;
            nkf.alt = alt;
            nkf.roll = roll;

            propagate_ms = (G.watch.ElapsedTicks - sw) / (double)Stopwatch.Frequency * 1000;
            if (nkf.grid.Count == 0) throw new Exception("??");
            return nkf;
        }

        return Ready();
    }

    /// <summary>
    /// Adds the props, then registers the frame, replacing any entry with the same id, and raises
    /// onAdd.
    /// </summary>
    public static void notifyAdd(Lidar3DKeyframe refPivot)
    {
        PutHandle(refPivot); PutPC(refPivot); SetRelation(refPivot);
        map[refPivot.id] = refPivot;
        onAdd?.Invoke(refPivot);
    }

    /// <summary>
    /// Raises onAdds once for the whole batch; onAdd is not invoked per frame.
    /// </summary>
    public static void notifyAdd(Lidar3DKeyframe[] refPivots)
    {
        foreach (var refPivot in refPivots)
        {
            PutHandle(refPivot); PutPC(refPivot); SetRelation(refPivot);
            map[refPivot.id] = refPivot;
        }
        onAdds?.Invoke(refPivots);
    }

    public static void notifyRemove(Lidar3DKeyframe frame)
    {
        try
        {
            // Prop removal errors are swallowed, so the map entry is still removed and onRemove
            // still raised.
            frame.ppc?.Remove();
            frame.phi?.Remove();
            frame.relation?.Remove();
        }
        catch { }

        map.TryRemove(frame.id, out _);
        onRemove?.Invoke(frame);
    }

    public static Action<Lidar3DKeyframe> onAdd;
    public static Action<Lidar3DKeyframe[]> onAdds;
    public static Action<Lidar3DKeyframe> onRemove;

    /// <summary>
    /// Samples every second valid point and returns the ids of voxels hit by at least two distinct
    /// scans, counted as in FinalizeSampling; each scan needs correctedTranslated set.
    /// </summary>
    internal static HashSet<int> SharedVoxels(GridContent[] scans, float voxel)
    {
        Dictionary<int, (int idx, int n)> owners = new();
        for (int ci = 0; ci < scans.Length; ci++)
        {
            var cell = scans[ci];
            var pts = cell.correctedTranslated;
            int nn = Math.Min(pts.Length, cell.scan.rawOK?.Length ?? 0);
            for (int i = 0; i < nn; i += 2)
            {
                if (cell.scan.rawOK[i] == 0)
                    continue;
                int v = toId(pts[i] / voxel);
                owners.TryGetValue(v, out var s);
                if (s.n == 0 || s.idx != ci)
                {
                    s.idx = ci;
                    s.n++;
                    owners[v] = s;
                }
            }
        }
        return new(owners.Where(p => p.Value.n >= 2).Select(p => p.Key));
    }
}
