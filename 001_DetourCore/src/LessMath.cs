using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace DetourCore
{
    /// <summary>Small math helpers shared by the algorithms; angles in degrees unless named otherwise.</summary>
    public static class LessMath
    {
        public static float dist(float x1, float y1, float x2, float y2) => MathF.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));

        /// <summary>Heading in [-180, 180).</summary>
        public static float normalizeTh(float th) => ((th % 360) + 540) % 360 - 180;

        /// <summary>Arcsine in radians, the argument clamped to [-1, 1].</summary>
        public static float Asin(float v) => MathF.Asin(Math.Clamp(v, -1, 1));

        /// <summary>Gaussian membership of x around c with width sigma (1 at c).</summary>
        public static float gaussmf(float x, float sigma, float c) =>
            sigma == 0 ? (x == c ? 1 : 0) : MathF.Exp(-(x - c) * (x - c) / (2 * sigma * sigma));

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
