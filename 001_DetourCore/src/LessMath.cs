using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace DetourCore
{
    /// <summary>Small math helpers shared by the algorithms; angles in degrees unless named otherwise.</summary>
    public static class LessMath
    {
        public const float PI = MathF.PI;

        public static float dist(float x1, float y1, float x2, float y2) => MathF.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        public static float Sin(float a) => MathF.Sin(a);
        public static float Cos(float a) => MathF.Cos(a);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Floor(float v) => MathF.Floor(v);
        public static float fract(float v) => v - MathF.Floor(v);
        public static float clamp(float v, float lo, float hi) => MathF.Max(lo, MathF.Min(hi, v));

        /// <summary>Hash id of an integer cell (x, y, z); never 0, which hash tables keep for free slots.</summary>
        public static int toId(int x, int y, int z) => (x * 73856093 ^ y * 19349663 ^ z * 83492791) is var h && h != 0 ? h : 1;

        /// <summary>Hash id of the unit cell holding v.</summary>
        public static int toId(Vector3 v) => toId((int)MathF.Floor(v.X), (int)MathF.Floor(v.Y), (int)MathF.Floor(v.Z));

        /// <summary>Point i of n spread evenly over the unit sphere on a Fibonacci spiral.</summary>
        public static Vector3 SphericalFibbonaci(int i, int n)
        {
            double p = 3.883222077450933 * i;
            float z = 1f - 2f * (i + 0.5f) / n, r = MathF.Sqrt(1 - z * z);
            return new Vector3((float)Math.Cos(p) * r, (float)Math.Sin(p) * r, z);
        }

        /// <summary>Whether (x, y) lies inside the polygon of (x, y) pairs; false for fewer than three corners.</summary>
        public static bool IsPointInPolygon4(float[] polygon, float x, float y)
        {
            if (polygon == null || polygon.Length < 6) return false;
            bool inside = false;
            for (int i = 0, j = polygon.Length / 2 - 1; i < polygon.Length / 2; j = i++)
            {
                float xi = polygon[i * 2], yi = polygon[i * 2 + 1], xj = polygon[j * 2], yj = polygon[j * 2 + 1];
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        /// <summary>Heading in [-180, 180).</summary>
        public static float normalizeTh(float th) => ((th % 360) + 540) % 360 - 180;

        /// <summary>Arcsine in radians, the argument clamped to [-1, 1].</summary>
        public static float Asin(float v) => MathF.Asin(Math.Clamp(v, -1, 1));

        /// <summary>Gaussian membership of x around c with width sigma (1 at c).</summary>
        public static float gaussmf(float x, float sigma, float c) =>
            sigma == 0 ? (x == c ? 1 : 0) : MathF.Exp(-(x - c) * (x - c) / (2 * sigma * sigma));

        public static double gaussmf(double x, double sigma, double c) =>
            sigma == 0 ? (x == c ? 1 : 0) : Math.Exp(-(x - c) * (x - c) / (2 * sigma * sigma));

        /// <summary>
        /// Partially sorts a[first..last] so that a[nth] holds the value it would hold sorted, with
        /// no greater value before it and no smaller one after it.
        /// </summary>
        public static void nth_element(float[] a, int first, int nth, int last)
        {
            while (first < last)
            {
                float pivot = a[(first + last) / 2];
                int i = first, j = last;
                while (i <= j)
                {
                    while (a[i] < pivot) i++;
                    while (a[j] > pivot) j--;
                    if (i <= j) { (a[i], a[j]) = (a[j], a[i]); i++; j--; }
                }
                if (nth <= j) last = j;
                else if (nth >= i) first = i;
                else return;
            }
        }

        /// <summary>Pose b applied in the frame of pose a: a then b.</summary>
        public static Tuple<float, float, float> Transform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            float c = MathF.Cos(a.Item3 / 180 * MathF.PI), s = MathF.Sin(a.Item3 / 180 * MathF.PI);
            return Tuple.Create(a.Item1 + c * b.Item1 - s * b.Item2, a.Item2 + s * b.Item1 + c * b.Item2, a.Item3 + b.Item3);
        }

        /// <summary>The pose d with Transform2D(a, d) = b: b seen from a.</summary>
        public static Tuple<float, float, float> SolveTransform2D(Tuple<float, float, float> a, Tuple<float, float, float> b)
        {
            float c = MathF.Cos(a.Item3 / 180 * MathF.PI), s = MathF.Sin(a.Item3 / 180 * MathF.PI);
            float dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2;
            return Tuple.Create(c * dx + s * dy, -s * dx + c * dy, normalizeTh(b.Item3 - a.Item3));
        }
    
        /// <summary>In-place 2D FFT of an n x n row-major grid: 1D transforms of the rows, then of the columns.</summary>
        public static void Fft2(Complex[] g, int n, bool inverse)
        {
            var line = new Complex[n];
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < n; k++)
                {
                    for (int i = 0; i < n; i++) line[i] = pass == 0 ? g[k * n + i] : g[i * n + k];
                    if (inverse) Fourier.Inverse(line, FourierOptions.Matlab); else Fourier.Forward(line, FourierOptions.Matlab);
                    for (int i = 0; i < n; i++) if (pass == 0) g[k * n + i] = line[i]; else g[i * n + k] = line[i];
                }
        }
    }
}
