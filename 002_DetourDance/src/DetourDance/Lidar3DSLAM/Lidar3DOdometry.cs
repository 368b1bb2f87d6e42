extern alias Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.CartDefinition;
using DetourCore.Misc;
using DetourCore.Types;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using static DetourCore.LessMath;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// The 6-DoF 3D lidar odometry of <see cref="Lidar3DOdometrySettings"/>. Its keyframes
/// (<see cref="Lidar3DKeyframe"/>) keep their merged scans in a <see cref="PLAggregationQueryer"/>,
/// the plane and line map that scans are registered against. Each frame of its lidar is registered
/// on the reference keyframe's planes and lines, merged into that keyframe, and the cart's pose is
/// committed; past switchingDist the reference is finalized and propagated to a new one. There is
/// no 3D map type, so correlatedMap names nothing the keyframes could be handed to, and
/// none is handed on.
/// </summary>
public class Lidar3DOdometry : Odometry
{
    public Lidar3DOdometrySettings lset;
    public bool pause;

    [StatusMember(Name = "状态")]
    public string status = Core::DaltaRel.Names.T17();
    [StatusMember(Name = "配准分数")]
    public float score;
    [StatusMember(Name = "帧数")]
    public long frames;
    [StatusMember(Name = "关键帧数")]
    public int keyframes;

    public Lidar3DKeyframe reference;
    /// <summary>The placement (G.Placements) this tracker last anchored on.</summary>
    int anchored;

    /// <summary>Points of a frame taken into a registration.</summary>
    const int SamplePoints = 1500;
    /// <summary>Residual (mm) at which a term's weight is halved.</summary>
    const float ResidualMm = 100;

    /// <summary>
    /// The settings are licence-gated: an instance only exists where the licence grants it
    /// (OdometrySettings.GetInstance).
    /// </summary>
    public override void Start()
    {
        if (started) return;
        started = true;
        new Thread(Loop) { Name = "Lidar3DOdometry-" + lset.name, IsBackground = true }.Start();
    }

    void Loop()
    {
        if (Configuration.conf.layout.FindByName(lset.lidar) is not Lidar3D lidar)
        {
            status = $"no 3D lidar named {lset.lidar}";
            Diagnosis.Post($"{lset.name}: {status}");
            return;
        }
        var stat = lidar.GetStatus<Lidar3D.Lidar3DStat>();
        status = "waiting for frames of " + lidar.name;
        // the cart in the reference's frame, its motion over the last frame, and its 2D place just after the last commit
        QT_Transform pose = QT_Transform.Zero, motion = QT_Transform.Zero;
        Tuple<float, float, float> committed = null;
        Lidar3DFrame frame = stat.lastCapture; // tracking starts with the next frame
        while (true)
        {
            lock (stat.notify)
            {
                // a frame that came while the last one was registered is taken at once
                if (stat.lastCapture == frame) Monitor.Wait(stat.notify);
                frame = stat.lastCapture;
            }
            if (pause || frame?.corrected == null) continue;
            frames++;
            var mount = lidar.QT;
            if (reference == null || anchored != G.Placements)
            {
                anchored = G.Placements;
                var l = CartLocation.latest;
                (pose, motion) = (QT_Transform.Zero, QT_Transform.Zero);
                NewReference(lidar, new Lidar3DKeyframe { x = l.x, y = l.y, th = l.th });
                Merge(frame, mount);
                continue;
            }

            var guess = motion;
            if (lset.useMotionPrior && committed != null
                && Configuration.conf.odometries.FirstOrDefault(o => o.name == lset.motionPrior)?.GetInstance() is { started: true })
            {
                // the prior odometry moved the cart's pose since this one's last commit
                var m = SolveTransform2D(committed, CartLocation.latest.Get2dP);
                guess = new QT_Transform
                {
                    Q = Quaternion.Slerp(motion.Q, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, m.Item3 / 180 * MathF.PI), lset.motionPriorRotationWeight),
                    T = Vector3.Lerp(motion.T, new Vector3(m.Item1, m.Item2, 0), lset.motionPriorTranslationWeight),
                };
            }
            var (np, s) = Register(reference.queryer, Sample(frame, mount), Compose(pose, guess), 8);
            score = s;
            if (anchored != G.Placements) continue; // placed meanwhile: the next frame anchors there
            motion = Compose(Inverse(pose), np);
            pose = np;
            Merge(frame, Compose(pose, mount));
            Refine();

            var w = Compose(reference.QT, pose);
            var e = LidarUtil.EulerFromQ(w.Q);
            TightCoupler.CommitLocation(lidar, new Location(new Frame())
            {
                x = w.T.X, y = w.T.Y, z = w.T.Z, th = e.Z, alt = e.Y, roll = e.X, st_time = frame.st_time, reference = reference,
            });
            committed = CartLocation.latest.Get2dP;
            status = $"tracking on {reference.id}";
            if (pose.T.Length() > lset.switchingDist)
            {
                reference.FinalizeSampling();
                // the new reference keeps the old one's axes, moved to the cart
                NewReference(lidar, reference.Propagate(pose));
                pose.T = Vector3.Zero;
            }
        }
    }

    /// <summary>Makes kf the reference the next frames are registered on.</summary>
    void NewReference(Lidar3D lidar, Lidar3DKeyframe kf)
    {
        TightCoupler.InformKF(lidar, kf);
        reference = kf;
        keyframes++;
    }

    /// <summary>
    /// Puts a scan placed by qt into the reference's grid; a scan the grid stores (its place not
    /// yet taken) is merged into the reference's planes and lines at once.
    /// </summary>
    void Merge(Lidar3DFrame scan, QT_Transform qt)
    {
        var cell = reference.AddScanToMerge(scan, qt);
        lock (reference)
            if (!reference.grid.ContainsValue(cell)) return;
        reference.queryer.MergeScan(scan, qt);
        cell.applied = reference.queryer.applyid;
    }

    /// <summary>
    /// One optimisation pass for every cell of the reference short of optimizeIterations: its scan
    /// is registered again on the planes and lines from its place, one Gauss-Newton step.
    /// </summary>
    void Refine()
    {
        Lidar3DKeyframe.GridContent[] cells;
        lock (reference) cells = reference.grid.Values.Where(c => c.optimizeIters < PLAggregationQueryer.optimizeIterations).ToArray();
        foreach (var c in cells)
        {
            c.qt = Register(reference.queryer, Sample(c.scan, QT_Transform.Zero), c.qt, 1).qt;
            c.correctedTranslated = null; // placed again by FinalizeSampling
            c.optimizeIters++;
        }
    }

    /// <summary>At most SamplePoints of a frame's usable points, evenly through the frame, placed by qt.</summary>
    static Vector3[] Sample(Lidar3DFrame f, QT_Transform qt)
    {
        int n = Math.Min(f.corrected.Length, f.rawOK?.Length ?? 0), stride = Math.Max(1, n / SamplePoints);
        var ret = new List<Vector3>();
        for (int i = 0; i < n; i += stride)
            if (f.rawOK[i] != 0) ret.Add(qt.Transform(f.corrected[i]));
        return ret.ToArray();
    }

    /// <summary>b placed by a: a after b.</summary>
    static QT_Transform Compose(QT_Transform a, QT_Transform b)
    {
        a.computeMat();
        var qt = new QT_Transform { Q = Quaternion.Normalize(a.Q * b.Q), T = a.Transform(b.T) };
        qt.computeMat();
        return qt;
    }

    /// <summary>The transform that undoes a.</summary>
    static QT_Transform Inverse(QT_Transform a)
    {
        var q = Quaternion.Conjugate(a.Q);
        var qt = new QT_Transform { Q = q, T = -Vector3.Transform(a.T, q) };
        qt.computeMat();
        return qt;
    }

    /// <summary>A plane (n its normal) or a line (n its direction) of a queryer, with the weight of its terms.</summary>
    record struct Feature(Vector3 c, Vector3 n, bool line, float w);

    (PLAggregationQueryer q, int applyid, float r, Dictionary<int, List<Feature>> cells) featureCells;

    /// <summary>The usable planes and lines of q, in cells of r by their centres; lines weigh guru.lo3dlineWeightScale.</summary>
    Dictionary<int, List<Feature>> FeatureCells(PLAggregationQueryer q, float r)
    {
        if (featureCells.q == q && featureCells.applyid == q.applyid && featureCells.r == r) return featureCells.cells;
        var cells = new Dictionary<int, List<Feature>>();
        void Add(Feature f)
        {
            var key = toId(f.c / r);
            if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<Feature>();
            list.Add(f);
        }
        lock (q)
        {
            foreach (var p in q.planes.Where(p => p.w > 0)) Add(new Feature(p.xyz, p.lmn, false, 1));
            foreach (var l in q.lines.Where(l => l.w > 0)) Add(new Feature(l.xyz, l.lmn, true, (float)Configuration.conf.guru.lo3dlineWeightScale));
            featureCells = (q, q.applyid, r, cells);
        }
        return cells;
    }

    /// <summary>
    /// Registers points (mm, placed by start) on q's planes and lines in 6 DoF, by Gauss-Newton
    /// steps with the cart's motion applied on the left. In each step a point takes, of the
    /// features whose centre lies within guru.extractPlaneThresE of it, the one it lies nearest to:
    /// a plane gives a point-to-plane term, a line a point-to-line term; each also gives
    /// guru.gicp_p2pfac of the point-to-centre distance, and a term weighs less as its distance
    /// grows past ResidualMm. The score is the mean of those weights over all the points.
    /// </summary>
    (QT_Transform qt, float score) Register(PLAggregationQueryer q, Vector3[] pts, QT_Transform start, int iterations)
    {
        var guru = Configuration.conf.guru;
        float r = Math.Max(1, guru.extractPlaneThresE), lambda = guru.gicp_p2pfac;
        var cells = FeatureCells(q, r);
        var qt = start;
        qt.computeMat();
        float score = 0;
        var H = new double[6, 6];
        var g = new double[6];
        var j = new double[6];
        for (int it = 0; it < iterations; it++)
        {
            Array.Clear(H);
            Array.Clear(g);
            double sum = 0;
            int matched = 0;
            foreach (var p0 in pts)
            {
                var p = qt.Transform(p0);
                Feature best = default;
                float bd = float.MaxValue;
                int kx = (int)MathF.Floor(p.X / r), ky = (int)MathF.Floor(p.Y / r), kz = (int)MathF.Floor(p.Z / r);
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!cells.TryGetValue(toId(kx + dx, ky + dy, kz + dz), out var list)) continue;
                    foreach (var f in list)
                    {
                        var d = p - f.c;
                        if (d.LengthSquared() > r * r) continue;
                        var along = Vector3.Dot(d, f.n);
                        var dist = f.line ? (d - along * f.n).Length() : MathF.Abs(along);
                        if (dist < bd) (bd, best) = (dist, f);
                    }
                }
                if (bd == float.MaxValue) continue;
                double k = 1 / (1 + bd * bd / (ResidualMm * ResidualMm)), w = best.w * k;
                sum += k;
                matched++;

                // a scalar term a·(p - c) with the Jacobian (p × a, a) over (rotation, translation)
                void Row(Vector3 a, double weight)
                {
                    var pa = Vector3.Cross(p, a);
                    (j[0], j[1], j[2], j[3], j[4], j[5]) = (pa.X, pa.Y, pa.Z, a.X, a.Y, a.Z);
                    double res = Vector3.Dot(a, p - best.c);
                    for (int u = 0; u < 6; u++)
                    {
                        g[u] += weight * j[u] * res;
                        for (int v = 0; v < 6; v++) H[u, v] += weight * j[u] * j[v];
                    }
                }
                if (best.line)
                {
                    var u1 = Vector3.Normalize(Vector3.Cross(best.n, MathF.Abs(best.n.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY));
                    Row(u1, w);
                    Row(Vector3.Cross(best.n, u1), w);
                }
                else Row(best.n, w);
                Row(Vector3.UnitX, w * lambda);
                Row(Vector3.UnitY, w * lambda);
                Row(Vector3.UnitZ, w * lambda);
            }
            score = pts.Length == 0 ? 0 : (float)(sum / pts.Length);
            if (matched < 6) break;
            var step = Matrix<double>.Build.DenseOfArray(H).Solve(CreateVector.Dense(g));
            if (step.Any(v => !double.IsFinite(v))) break;
            var rot = -new Vector3((float)step[0], (float)step[1], (float)step[2]);
            var tr = -new Vector3((float)step[3], (float)step[4], (float)step[5]);
            var angle = rot.Length();
            var dq = angle > 0 ? Quaternion.CreateFromAxisAngle(rot / angle, angle) : Quaternion.Identity;
            qt = new QT_Transform { Q = Quaternion.Normalize(dq * qt.Q), T = Vector3.Transform(qt.T, dq) + tr };
            qt.computeMat();
            if (angle < 1e-3f && tr.Length() < 1) break;
        }
        return (qt, score);
    }

    /// <summary>
    /// Readies a queryer's planes and lines for registration: normals and directions become unit
    /// vectors, a feature whose geometry is not finite or has no direction gets weight 0 (so it
    /// stays at its index but counts for nothing), rawPlanesIdx covers every plane held, and
    /// applyid advances, so scans merged before this call count as applied.
    /// </summary>
    public static void PrepareScanRegGpu(PLAggregationQueryer queryer)
    {
        lock (queryer)
        {
            var planes = queryer.planes ??= Array.Empty<PlaneDef>();
            for (int i = 0; i < planes.Length; i++)
            {
                var l = planes[i].lmn.Length();
                if (!Usable(planes[i].xyz, l) || !float.IsFinite(planes[i].radius) || !float.IsFinite(planes[i].w))
                {
                    planes[i].w = 0;
                    continue;
                }
                planes[i].lmn /= l;
            }

            var lines = queryer.lines ??= Array.Empty<LineDef>();
            for (int i = 0; i < lines.Length; i++)
            {
                var l = lines[i].lmn.Length();
                if (!Usable(lines[i].xyz, l) || !float.IsFinite(lines[i].w))
                {
                    lines[i].w = 0;
                    continue;
                }
                lines[i].lmn /= l;
            }

            queryer.rawPlanesIdx = planes.Length;
            queryer.ancestorPlanesN = Math.Clamp(queryer.ancestorPlanesN, 0, planes.Length);
            queryer.applyid++;
        }

        static bool Usable(Vector3 xyz, float dirLength) =>
            float.IsFinite(xyz.X) && float.IsFinite(xyz.Y) && float.IsFinite(xyz.Z) && float.IsFinite(dirLength) && dirLength > 1e-6f;
    }

    /// <summary>
    /// A plane and line map built from merged scans. The points of every merged scan are summed
    /// into cubic cells of CellMm; each cell whose points lie along a line gives a
    /// <see cref="LineDef"/>, each whose points lie on a plane gives a <see cref="PlaneDef"/>.
    /// planes holds first the planes handed to the constructor (of them, the first
    /// ancestorPlanesN were inherited from ancestor keyframes), then the planes extracted from
    /// the merged scans; lines likewise holds the handed lines, then the extracted ones.
    /// </summary>
    public class PLAggregationQueryer
    {
        /// <summary>Optimisation passes a merged scan goes through before it counts as finished.</summary>
        public static int optimizeIterations = 15;

        /// <summary>Edge (mm) of the cells points are summed in; one feature per cell.</summary>
        const float CellMm = 500;
        /// <summary>Fewest points a cell needs before its shape is judged.</summary>
        const int MinCellPoints = 10;
        /// <summary>A variance below this share of the next larger one counts as flat.</summary>
        const double FlatRatio = 0.1;

        public PlaneDef[] planes = Array.Empty<PlaneDef>();
        /// <summary>The leading planes inherited from ancestor keyframes.</summary>
        public int ancestorPlanesN;
        /// <summary>Number of planes held in planes, kept equal to planes.Length by every rebuild and by PrepareScanRegGpu.</summary>
        public int rawPlanesIdx;
        public LineDef[] lines = Array.Empty<LineDef>();
        /// <summary>Advances each time new content is readied (PrepareScanRegGpu).</summary>
        public int applyid;

        readonly PlaneDef[] givenPlanes = Array.Empty<PlaneDef>();
        readonly LineDef[] givenLines = Array.Empty<LineDef>();

        struct Moments
        {
            public double n, sx, sy, sz, sxx, sxy, sxz, syy, syz, szz;

            public void Add(Vector3 p)
            {
                double x = p.X, y = p.Y, z = p.Z;
                n++; sx += x; sy += y; sz += z;
                sxx += x * x; sxy += x * y; sxz += x * z; syy += y * y; syz += y * z; szz += z * z;
            }
        }

        readonly Dictionary<(int, int, int), Moments> cells = new();
        readonly Dictionary<(int, int, int), PlaneDef> cellPlanes = new();
        readonly Dictionary<(int, int, int), LineDef> cellLines = new();

        public PLAggregationQueryer() { }

        /// <summary>
        /// Starts from the first nPlanes of planes and all of lines (descriptors carried from
        /// another keyframe, in this queryer's frame) and, when points is not null, those points
        /// as already-merged data. applyid is the id to count from.
        /// </summary>
        public PLAggregationQueryer(PlaneDef[] planes, int nPlanes, Vector3[] points, int applyid, LineDef[] lines)
        {
            planes ??= Array.Empty<PlaneDef>();
            givenPlanes = planes.Take(Math.Clamp(nPlanes, 0, planes.Length)).ToArray();
            givenLines = lines?.ToArray() ?? Array.Empty<LineDef>();
            this.applyid = applyid;
            var touched = new HashSet<(int, int, int)>();
            if (points != null)
                foreach (var p in points)
                    Accumulate(p, touched);
            Extract(touched);
            Rebuild();
        }

        /// <summary>
        /// Adds the usable (rawOK != 0) corrected points of scan, placed by qt, and extracts
        /// again the features of every cell they fell in; then readies the result
        /// (PrepareScanRegGpu).
        /// </summary>
        public void MergeScan(Lidar3DFrame scan, QT_Transform qt)
        {
            if (scan?.corrected == null) return;
            qt.computeMat();
            lock (this)
            {
                var touched = new HashSet<(int, int, int)>();
                // A missing rawOK gives no usable points, as in Lidar3DKeyframe.FinalizeSampling.
                int n = Math.Min(scan.corrected.Length, scan.rawOK?.Length ?? 0);
                for (int i = 0; i < n; i++)
                {
                    if (scan.rawOK[i] == 0) continue;
                    Accumulate(qt.Transform(scan.corrected[i]), touched);
                }
                Extract(touched);
                Rebuild();
            }
            PrepareScanRegGpu(this);
        }

        void Accumulate(Vector3 p, HashSet<(int, int, int)> touched)
        {
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Z)) return;
            var key = ((int)MathF.Floor(p.X / CellMm), (int)MathF.Floor(p.Y / CellMm), (int)MathF.Floor(p.Z / CellMm));
            cells.TryGetValue(key, out var m);
            m.Add(p);
            cells[key] = m;
            touched.Add(key);
        }

        /// <summary>
        /// Judges each cell's shape from the eigenvalues l0 &lt;= l1 &lt;= l2 of its point
        /// covariance: l1 &lt; FlatRatio·l2 is a line along the largest axis; otherwise
        /// l0 &lt; FlatRatio·l1 is a plane with the smallest axis as normal, and a radius
        /// sqrt(2(l1+l2)) (the radius of an evenly covered disc with that spread). The weight is
        /// the point count times how flat the cell is.
        /// </summary>
        void Extract(IEnumerable<(int, int, int)> keys)
        {
            foreach (var key in keys)
            {
                cellPlanes.Remove(key);
                cellLines.Remove(key);
                var m = cells[key];
                if (m.n < MinCellPoints) continue;

                double mx = m.sx / m.n, my = m.sy / m.n, mz = m.sz / m.n;
                var cov = Matrix<double>.Build.DenseOfArray(new[,]
                {
                    { m.sxx / m.n - mx * mx, m.sxy / m.n - mx * my, m.sxz / m.n - mx * mz },
                    { m.sxy / m.n - mx * my, m.syy / m.n - my * my, m.syz / m.n - my * mz },
                    { m.sxz / m.n - mx * mz, m.syz / m.n - my * mz, m.szz / m.n - mz * mz },
                });
                var evd = cov.Evd(Symmetricity.Symmetric);
                var order = Enumerable.Range(0, 3).OrderBy(i => evd.EigenValues[i].Real).ToArray();
                double l0 = Math.Max(0, evd.EigenValues[order[0]].Real);
                double l1 = Math.Max(0, evd.EigenValues[order[1]].Real);
                double l2 = Math.Max(0, evd.EigenValues[order[2]].Real);
                if (l2 <= 0) continue;
                Vector3 Axis(int k)
                {
                    var c = evd.EigenVectors.Column(order[k]);
                    return Vector3.Normalize(new Vector3((float)c[0], (float)c[1], (float)c[2]));
                }

                var centre = new Vector3((float)mx, (float)my, (float)mz);
                if (l1 < FlatRatio * l2)
                    cellLines[key] = new LineDef { xyz = centre, lmn = Axis(2), w = (float)(m.n * (1 - l1 / l2)) };
                else if (l0 < FlatRatio * l1)
                    cellPlanes[key] = new PlaneDef
                    {
                        xyz = centre, lmn = Axis(0), radius = (float)Math.Sqrt(2 * (l1 + l2)),
                        w = (float)(m.n * (1 - l0 / l1)),
                    };
            }
        }

        void Rebuild()
        {
            planes = givenPlanes.Concat(cellPlanes.Values).ToArray();
            lines = givenLines.Concat(cellLines.Values).ToArray();
            rawPlanesIdx = planes.Length;
        }
    }
}
