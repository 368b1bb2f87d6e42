using System.Numerics;

namespace DetourCore.Misc
{
    /// <summary>A neighbour found by a spatial index: the point's index, position and normal, and whether it is a plain point.</summary>
    public struct idx
    {
        public int id;
        public Vector2 XY;
        public Vector2 N;
        public bool p;
    }

    /// <summary>
    /// One-stage grid index over 2D points: cells of <see cref="rect"/> mm; NNs gives every point
    /// in the 3x3 cells around a query.
    /// </summary>
    public class SI1Stage
    {
        public int rect = 600;
        readonly Vector2[] pts;
        Dictionary<(int, int), List<int>> cells;

        public SI1Stage(Vector2[] pts) { this.pts = pts; }

        (int, int) Cell(float x, float y) => ((int)MathF.Floor(x / rect), (int)MathF.Floor(y / rect));

        public void Init()
        {
            cells = new();
            for (int i = 0; i < pts.Length; i++)
            {
                var c = Cell(pts[i].X, pts[i].Y);
                if (!cells.TryGetValue(c, out var l)) cells[c] = l = new();
                l.Add(i);
            }
        }

        public idx[] NNs(float x, float y)
        {
            var (cx, cy) = Cell(x, y);
            var ret = new List<idx>();
            for (int i = -1; i <= 1; i++)
                for (int j = -1; j <= 1; j++)
                    if (cells.TryGetValue((cx + i, cy + j), out var l))
                        foreach (var id in l) ret.Add(new idx { id = id, XY = pts[id], p = true });
            return ret.ToArray();
        }
    }
}
