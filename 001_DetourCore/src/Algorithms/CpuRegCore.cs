using System.Numerics;

namespace DetourCore.Algorithms
{
    /// <summary>
    /// Ground-texture registration on the CPU: rotation by a search over candidate angles, on 64 px
    /// then 128 px copies of the 320 px images, translation by phase correlation. The confidence
    /// is the correlation peak's height in standard deviations of the correlation surface.
    /// Results are in pixels of the 320 px image (x = column, y = row, from the centre) and
    /// degrees: a pixel q of the compared image shows what the template shows at R(th) q + (X, Y).
    /// </summary>
    public class CpuRegCore : IShadowRegCore
    {
        const int S = RegCore.AlgoSize, Coarse = 64, Fine = 128;

        int camW, camH;
        float[] meshX, meshY;
        bool canCrop;
        readonly Dictionary<int, byte[]> slots = new();
        readonly Dictionary<int, (float[] coarse, float[] fine)> algos = new();
        Complex[] tCoarse, tFine;
        float[] tFineImg;

        /// <summary>The camera's size and its undistortion mesh: 8 x 8 pixel offsets over the crop.</summary>
        public void Init(int width, int height, float[] meshX, float[] meshY)
        {
            (camW, camH, this.meshX, this.meshY, canCrop) = (width, height, meshX, meshY, true);
        }

        public void InitRegOnly() => canCrop = false;

        public void Load(byte[] image, int regIdx) => slots[regIdx] = image;

        public void Preprocess(int regIdx, int algoIdx)
        {
            var img = slots[regIdx];
            algos[algoIdx] = (Resample(img, Coarse), Resample(img, Fine));
        }

        public void Set(int algoIdx)
        {
            var (c, f) = algos[algoIdx];
            (tCoarse, tFine, tFineImg) = (Spectrum(c, Coarse), Spectrum(f, Fine), f);
        }

        public (float X, float Y, float th, float score) Reg(int algoIdx, bool withPos, float x, float y, float th, float thRange, float xyRange)
        {
            var (c, f) = algos[algoIdx];
            var coarse = new List<(float th, Peak p)>();
            float step = withPos ? 1 : 3, from = withPos ? th - thRange : -180, to = withPos ? th + thRange : 180 - step;
            for (float a = from; a <= to + 1e-3f; a += step)
                coarse.Add((a, Correlate(tCoarse, Rotate(c, Coarse, a), Coarse, withPos, x / 5, y / 5, xyRange / 5 + 2)));
            var best = coarse.MaxBy(p => p.p.z).th;

            var fine = new List<(float th, Peak p)>();
            for (float a = best - step; a <= best + step + 1e-3f; a += 0.5f)
                fine.Add((a, Correlate(tFine, Rotate(f, Fine, a), Fine, withPos, x / 2.5f, y / 2.5f, xyRange / 2.5f + 2)));
            var (bth, bp) = fine.MaxBy(p => p.p.z);
            // the sub-pixel shifts lean towards whole pixels, so the residual turn is taken a few times
            for (int k = 0; k < 4; k++) bth += Residual(Rotate(f, Fine, bth), bp);
            return (bp.x * 2.5f, bp.y * 2.5f, LessMath.normalizeTh(bth), bp.z);
        }

        /// <summary>
        /// The rotation (degrees) left between the template and d, from the shifts of its four
        /// quadrants: a small turn w moves a quadrant centred at c by about w (-c.y, c.x) more
        /// than the whole. Each quadrant of d is taken where the whole shift puts its content.
        /// </summary>
        float Residual(float[] d, Peak whole)
        {
            const int h = Fine / 2;
            int ox = (int)MathF.Round(whole.x), oy = (int)MathF.Round(whole.y);
            float num = 0, den = 0;
            for (int qi = 0; qi < 2; qi++)
                for (int qj = 0; qj < 2; qj++)
                {
                    float[] tp = new float[h * h], dp = new float[h * h];
                    for (int i = 0; i < h; i++)
                        for (int j = 0; j < h; j++)
                        {
                            int ti = qi * h + i, tj = qj * h + j, di = ti - oy, dj = tj - ox;
                            tp[i * h + j] = tFineImg[ti * Fine + tj];
                            if (di >= 0 && dj >= 0 && di < Fine && dj < Fine) dp[i * h + j] = d[di * Fine + dj];
                        }
                    // plain correlation: its broad peak takes a sub-pixel shift without leaning to whole pixels
                    var p = Correlate(Spectrum(tp, h), dp, h, true, whole.x - ox, whole.y - oy, 4, false);
                    float cx = qj * h + h / 2f - Fine / 2f, cy = qi * h + h / 2f - Fine / 2f;
                    float ex = p.x + ox - whole.x, ey = p.y + oy - whole.y;
                    num += cx * ey - cy * ex;
                    den += cx * cx + cy * cy;
                }
            return num / den * 180 / MathF.PI;
        }

        /// <summary>The 320 px crop at the centre of a raw capture, undistorted by the mesh; loaded into slot regIdx.</summary>
        public byte[] Crop(byte[] raw, int regIdx)
        {
            if (!canCrop) throw new InvalidOperationException("core initialised for registration only");
            var ret = new byte[S * S];
            for (int i = 0; i < S; i++)
                for (int j = 0; j < S; j++)
                {
                    float gi = i * 7f / (S - 1), gj = j * 7f / (S - 1);
                    float sx = camW / 2f - S / 2f + j + Mesh(meshX, gi, gj), sy = camH / 2f - S / 2f + i + Mesh(meshY, gi, gj);
                    ret[i * S + j] = (byte)Math.Clamp(Sample(raw, camW, camH, sx, sy), 0, 255);
                }
            slots[regIdx] = ret;
            return ret;
        }

        public void Dispose()
        {
            slots.Clear();
            algos.Clear();
        }

        static float Mesh(float[] m, float gi, float gj)
        {
            if (m == null || m.Length < 64) return 0;
            int i0 = Math.Min((int)gi, 6), j0 = Math.Min((int)gj, 6);
            float fi = gi - i0, fj = gj - j0;
            return (m[i0 * 8 + j0] * (1 - fj) + m[i0 * 8 + j0 + 1] * fj) * (1 - fi) + (m[(i0 + 1) * 8 + j0] * (1 - fj) + m[(i0 + 1) * 8 + j0 + 1] * fj) * fi;
        }

        static float Sample(byte[] img, int w, int h, float x, float y)
        {
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0, v = 0;
            for (int a = 0; a < 2; a++)
                for (int b = 0; b < 2; b++)
                {
                    int xx = x0 + b, yy = y0 + a;
                    if (xx >= 0 && yy >= 0 && xx < w && yy < h)
                        v += img[yy * w + xx] * (b == 1 ? fx : 1 - fx) * (a == 1 ? fy : 1 - fy);
                }
            return v;
        }

        /// <summary>Box-filtered n x n copy of a 320 px image, its mean taken out.</summary>
        static float[] Resample(byte[] img, int n)
        {
            var ret = new float[n * n];
            var cnt = new int[n * n];
            for (int i = 0; i < S; i++)
                for (int j = 0; j < S; j++)
                {
                    int k = i * n / S * n + j * n / S;
                    ret[k] += img[i * S + j];
                    cnt[k]++;
                }
            float mean = 0;
            for (int k = 0; k < ret.Length; k++) mean += ret[k] /= cnt[k];
            mean /= ret.Length;
            for (int k = 0; k < ret.Length; k++) ret[k] -= mean;
            return ret;
        }

        /// <summary>D(q) = img(R(-a) q), about the centre; zero outside.</summary>
        static float[] Rotate(float[] img, int n, float a)
        {
            var ret = new float[n * n];
            float c = MathF.Cos(a / 180 * MathF.PI), s = MathF.Sin(a / 180 * MathF.PI), o = (n - 1) / 2f;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    float qx = j - o, qy = i - o;
                    float sx = c * qx + s * qy + o, sy = -s * qx + c * qy + o;
                    int x0 = (int)MathF.Floor(sx), y0 = (int)MathF.Floor(sy);
                    if (x0 < 0 || y0 < 0 || x0 >= n - 1 || y0 >= n - 1) continue;
                    float fx = sx - x0, fy = sy - y0;
                    ret[i * n + j] = (img[y0 * n + x0] * (1 - fx) + img[y0 * n + x0 + 1] * fx) * (1 - fy)
                                     + (img[(y0 + 1) * n + x0] * (1 - fx) + img[(y0 + 1) * n + x0 + 1] * fx) * fy;
                }
            return ret;
        }

        /// <summary>Hann-windowed 2D spectrum.</summary>
        static Complex[] Spectrum(float[] img, int n)
        {
            var g = new Complex[n * n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    g[i * n + j] = img[i * n + j] * Hann(i, n) * Hann(j, n);
            LessMath.Fft2(g, n, false);
            return g;
        }

        static double Hann(int i, int n) => 0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 0.5) / n);

        struct Peak { public float x, y, z; }

        /// <summary>Phase correlation of the template spectrum with img: the shift t with template(q) = img(q - t).</summary>
        static Peak Correlate(Complex[] t, float[] img, int n, bool withPos, float px, float py, float range, bool phase = true)
        {
            var g = Spectrum(img, n);
            for (int k = 0; k < g.Length; k++)
            {
                var r = t[k] * Complex.Conjugate(g[k]);
                g[k] = !phase ? r : r.Magnitude > 1e-12 ? r / r.Magnitude : Complex.Zero;
            }
            LessMath.Fft2(g, n, true);
            double mean = 0, sq = 0;
            int best = -1;
            for (int k = 0; k < g.Length; k++)
            {
                double v = g[k].Real;
                mean += v; sq += v * v;
                int u = Signed(k % n, n), w = Signed(k / n, n);
                if (withPos && (u - px) * (u - px) + (w - py) * (w - py) > range * range) continue;
                if (best < 0 || v > g[best].Real) best = k;
            }
            mean /= g.Length;
            double std = Math.Sqrt(Math.Max(1e-24, sq / g.Length - mean * mean));
            if (best < 0) return new Peak { z = 0 };
            int bx = best % n, by = best / n;
            double V(int x, int y) => g[((y % n + n) % n) * n + (x % n + n) % n].Real;
            return new Peak
            {
                x = Signed(bx, n) + Vertex((float)V(bx - 1, by), (float)V(bx, by), (float)V(bx + 1, by)),
                y = Signed(by, n) + Vertex((float)V(bx, by - 1), (float)V(bx, by), (float)V(bx, by + 1)),
                z = (float)((g[best].Real - mean) / std),
            };
        }

        static int Signed(int u, int n) => u > n / 2 ? u - n : u;

        /// <summary>Offset (-0.5..0.5) of the vertex of the parabola through three equally spaced values.</summary>
        static float Vertex(float l, float m, float r)
        {
            float d = l - 2 * m + r;
            return Math.Abs(d) < 1e-12f ? 0 : Math.Clamp(0.5f * (l - r) / d, -0.5f, 0.5f);
        }
    }
}
