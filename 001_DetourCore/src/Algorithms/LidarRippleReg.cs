using System.Numerics;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Phase correlation of two point sets rasterised on a 32 x 32 periodic grid: finds the shift,
    /// modulo 32 cells, that moves the observed points onto the reference ones.
    /// </summary>
    public static class LidarRippleReg
    {
        const int N = 32;

        /// <summary>
        /// Only the first observedLen observed and referenceLen reference points, the scan's, are
        /// used: reflector points follow them in both arrays. Observed points are placed by
        /// (dx, dy, c = cos, s = sin) first. Each point is splatted as
        /// a Gaussian of gaussw * pixsz cells on cells of px mm. Returns the shift (mm, in
        /// [0, 32 px)) and the peak's height in standard deviations of the correlation surface.
        /// </summary>
        public static Tuple<double, double, double> RippleRegistration(Vector2[] observed, Vector2[] reference, float px, double gaussw,
            double dx, double dy, double c, double s, int observedLen, int referenceLen, double pixsz)
        {
            var a = new Complex[N * N];
            var b = new Complex[N * N];
            double sigma = gaussw * pixsz;
            void Splat(Complex[] g, double x, double y)
            {
                double gx = x / px, gy = y / px;
                int ix = (int)Math.Floor(gx), iy = (int)Math.Floor(gy);
                for (int i = -1; i <= 2; i++)
                    for (int j = -1; j <= 2; j++)
                    {
                        double ex = ix + i - gx, ey = iy + j - gy;
                        g[Wrap(iy + j) * N + Wrap(ix + i)] += Math.Exp(-(ex * ex + ey * ey) / (2 * sigma * sigma));
                    }
            }
            foreach (var p in observed.Take(observedLen)) Splat(a, c * p.X - s * p.Y + dx, s * p.X + c * p.Y + dy);
            foreach (var p in reference.Take(referenceLen)) Splat(b, p.X, p.Y);
            LessMath.Fft2(a, N, false);
            LessMath.Fft2(b, N, false);
            for (int i = 0; i < a.Length; i++)
            {
                var r = b[i] * Complex.Conjugate(a[i]);
                a[i] = r.Magnitude > 1e-12 ? r / r.Magnitude : Complex.Zero;
            }
            LessMath.Fft2(a, N, true);

            int peak = 0;
            double mean = 0, sq = 0;
            for (int i = 0; i < a.Length; i++)
            {
                mean += a[i].Real; sq += a[i].Real * a[i].Real;
                if (a[i].Real > a[peak].Real) peak = i;
            }
            mean /= a.Length;
            double std = Math.Sqrt(Math.Max(1e-24, sq / a.Length - mean * mean));
            int u = peak % N, v = peak / N;
            double V(int x, int y) => a[Wrap(y) * N + Wrap(x)].Real;
            double Sub(double l, double m, double r) => Math.Abs(l - 2 * m + r) < 1e-12 ? 0 : 0.5 * (l - r) / (l - 2 * m + r);
            double sx = u + Sub(V(u - 1, v), V(u, v), V(u + 1, v)), sy = v + Sub(V(u, v - 1), V(u, v), V(u, v + 1));
            return Tuple.Create((sx + N) % N * px, (sy + N) % N * px, (a[peak].Real - mean) / std);
        }

        static int Wrap(int i) => ((i % N) + N) % N;
    }
}
