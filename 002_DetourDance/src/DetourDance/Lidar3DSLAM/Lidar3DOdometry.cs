using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using DetourCore;
using DetourCore.Algorithms;
using DetourCore.Misc;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace DetourDance.Lidar3DSLAM;

/// <summary>
/// The 6-DoF 3D lidar odometry of <see cref="Lidar3DOdometrySettings"/>. Its keyframes
/// (<see cref="Lidar3DKeyframe"/>) keep their merged scans in a <see cref="PLAggregationQueryer"/>,
/// the plane and line map that scans are registered against.
/// </summary>
public class Lidar3DOdometry : Odometry
{
    public Lidar3DOdometrySettings lset;

    /// <summary>
    /// The settings are licence-gated: an instance only exists where the licence grants it. The
    /// tracking loop is not part of this build, so starting only marks the odometry started and
    /// says so in the log.
    /// </summary>
    public override void Start()
    {
        if (started) return;
        started = true;
        Diagnosis.Post($"{lset?.name}: 3D lidar tracking is not available in this build", "L3DO-" + lset?.name);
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
