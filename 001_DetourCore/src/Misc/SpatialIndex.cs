/*
 * Finds the nearest reference point to a query by bucketing point indices into two square grids, a
 * fine one with cell size small and a coarse one with cell size big. The constructor fills both
 * grids first and then derives a normal and a plain flag for each point from its fine-grid
 * neighbours. NN looks at the 3×3 fine cells around the query and falls back to the coarse grid
 * when they hold nothing. Answers go into a concurrent cache keyed by a 2-unit query cell. Entries
 * are never removed, so each stays for the index's lifetime.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace DetourCore.Misc
{
    /// <summary>Reference points (oxys) that answer nearest-neighbour queries; id -1 when none is near.</summary>
    public abstract class SpatialIndex
    {
        public Vector2[] oxys;
        public abstract idx NN(Vector2 v);
    }

    /// <summary>
    /// Nearest reference point on two grids (guru.SI2DRectSmall, then guru.SI2DRectBig), with its
    /// normal N and whether it lies on a plain line (p). Answers are cached per 2 mm query cell.
    /// </summary>
    public class Plain2dPointIndex : SpatialIndex
    {
        readonly int small, big, cacheCap;
        /// <summary>
        /// Both grids map a cell coordinate to indices into oxys, and they are only read after the
        /// constructor.
        /// </summary>
        readonly Dictionary<(int, int), List<int>> fine = new(), coarse = new();
        readonly Vector2[] normals;
        readonly bool[] plain;
        readonly ConcurrentDictionary<long, idx> cache = new();
        /// <summary>
        /// This counts the cached answers; no new entries are added once it reaches cacheCap.
        /// </summary>
        int cached;

        public Plain2dPointIndex(Vector2[] pts)
        {
            var guru = Configuration.conf.guru;
            (small, big, cacheCap) = (guru.SI2DRectSmall, guru.SI2DRectBig, guru.SpatialIndex1StageCache);
            oxys = pts;
            // Both grids must be filled before the normals are computed, because ComputeNormal
            // reads the fine grid.
            for (int i = 0; i < pts.Length; i++)
            {
                Add(fine, Cell(pts[i], small), i);
                Add(coarse, Cell(pts[i], big), i);
            }
            normals = new Vector2[pts.Length];
            plain = new bool[pts.Length];
            for (int i = 0; i < pts.Length; i++) ComputeNormal(i);
        }

        static void Add(Dictionary<(int, int), List<int>> g, (int, int) c, int i)
        {
            if (!g.TryGetValue(c, out var l)) g[c] = l = new();
            l.Add(i);
        }

        /// <summary>
        /// Floor puts negatives in the lower cell: with x = -1 and sz = 100, the cell is -1, where
        /// a plain cast would give 0.
        /// </summary>
        static (int, int) Cell(Vector2 v, int sz) => ((int)MathF.Floor(v.X / sz), (int)MathF.Floor(v.Y / sz));

        /// <summary>Normal from the principal axes of the neighbours within SI2DRectSmall; plain when they lie on a line.</summary>
        void ComputeNormal(int i)
        {
            var c = oxys[i];
            var (cx, cy) = Cell(c, small);
            Vector2 m = Vector2.Zero;
            var nb = new List<Vector2>();
            // A neighbour closer than small lies at most one cell away, so the 3×3 block covers
            // them all, the point itself included.
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                    if (fine.TryGetValue((cx + a, cy + b), out var l))
                        foreach (var j in l)
                            if ((oxys[j] - c).LengthSquared() < small * small) { nb.Add(oxys[j]); m += oxys[j]; }
            if (nb.Count < 3)
            {
                // With too few neighbours the normal points from the point toward the origin,
                // falling back to UnitX at the origin, and plain stays false.
                normals[i] = c.LengthSquared() > 0 ? -Vector2.Normalize(c) : Vector2.UnitX;
                return;
            }
            m /= nb.Count;
            float xx = 0, xy = 0, yy = 0;
            foreach (var p in nb) { var d = p - m; xx += d.X * d.X; xy += d.X * d.Y; yy += d.Y * d.Y; }
            // principal axes of [[xx, xy], [xy, yy]]: the normal is the axis of least spread
            float tr = xx + yy, det = xx * yy - xy * xy, disc = MathF.Sqrt(MathF.Max(0, tr * tr / 4 - det));
            float lmin = tr / 2 - disc, lmax = tr / 2 + disc;
            // (lmin − yy, xy) is an eigenvector for lmin; with xy near zero the axes are x and y,
            // so points spread along x (xx > yy) get UnitY.
            var n = MathF.Abs(xy) > 1e-6f ? new Vector2(lmin - yy, xy) : (xx < yy ? Vector2.UnitX : Vector2.UnitY);
            normals[i] = Vector2.Normalize(n);
            // For example, lmax = 100 and lmin = 5 give plain, since 5 < 10.
            plain[i] = lmin < 0.1f * lmax;
        }

        /// <summary>
        /// The uint cast keeps a negative y from overwriting x's high bits; v = (5, -1) gives (2
        /// &lt;&lt; 32) | 0xFFFFFFFF.
        /// </summary>
        static long Key(Vector2 v) => ((long)(int)MathF.Floor(v.X / 2) << 32) | (uint)(int)MathF.Floor(v.Y / 2);

        public bool TryCached(Vector2 v, out idx nn) => cache.TryGetValue(Key(v), out nn);

        public idx NNUncached(Vector2 v)
        {
            var nn = Search(fine, v, small);
            if (nn.id < 0) nn = Search(coarse, v, big);
            // Only misses are cached, and TryAdd keeps the first answer, so later queries in the
            // same 2-unit cell reuse it.
            if (cached < cacheCap && cache.TryAdd(Key(v), nn)) Interlocked.Increment(ref cached);
            return nn;
        }

        public override idx NN(Vector2 v) => TryCached(v, out var nn) ? nn : NNUncached(v);

        idx Search(Dictionary<(int, int), List<int>> g, Vector2 v, int sz)
        {
            var (cx, cy) = Cell(v, sz);
            int best = -1;
            float bd = float.MaxValue;
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                    if (g.TryGetValue((cx + a, cy + b), out var l))
                        foreach (var j in l)
                        {
                            var d = (oxys[j] - v).LengthSquared();
                            // The strict < keeps the first of equally near points in list order.
                            if (d < bd) { bd = d; best = j; }
                        }
            // When no candidate is found, the result has id -1 and every other field left at its
            // default.
            return best < 0 ? new idx { id = -1 } : new idx { id = best, XY = oxys[best], N = normals[best], p = plain[best] };
        }
    }
}
