// Stand-in for the outside FundamentalLib library: an in-memory RGBA bitmap with simple drawing and a PNG encoder.
using System.Drawing;
using System.Drawing.Text;
using System.IO.Compression;

namespace FundamentalLib;

/// <summary>RGBA pixels; a pixel uint is little-endian R,G,B,A (byte0 = R ... byte3 = A).</summary>
public class SoftwareBitmap
{
    public readonly int Width, Height;
    public readonly uint[] pixels;

    public SoftwareBitmap(int w, int h, uint fill)
    {
        if (w < 0 || h < 0) throw new ArgumentOutOfRangeException(nameof(w), "negative bitmap size");
        Width = w; Height = h;
        pixels = new uint[w * h];
        if (fill != 0) Array.Fill(pixels, fill);
    }

    public SoftwareBitmap(int w, int h, byte[] rgba) : this(w, h, 0u)
    {
        Buffer.BlockCopy(rgba, 0, pixels, 0, Math.Min(rgba.Length, pixels.Length * 4));
    }

    public void SetPixel(int x, int y, uint c)
    {
        if ((uint)x < (uint)Width && (uint)y < (uint)Height) pixels[y * Width + x] = c;
    }

    public void DrawLine(int x1, int y1, int x2, int y2, uint c)
    {
        // Liang-Barsky clip to the bitmap (one pixel margin), then Bresenham.
        double t0 = 0, t1 = 1, dx = (double)x2 - x1, dy = (double)y2 - y1;
        bool Clip(double p, double q)
        {
            if (p == 0) return q >= 0;
            double r = q / p;
            if (p < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }
        if (!Clip(-dx, x1 + 1.0) || !Clip(dx, Width - (double)x1) || !Clip(-dy, y1 + 1.0) || !Clip(dy, Height - (double)y1)) return;
        int ax = (int)Math.Round(x1 + t0 * dx), ay = (int)Math.Round(y1 + t0 * dy);
        int bx = (int)Math.Round(x1 + t1 * dx), by = (int)Math.Round(y1 + t1 * dy);
        int sx = ax < bx ? 1 : -1, sy = ay < by ? 1 : -1, ex = Math.Abs(bx - ax), ey = -Math.Abs(by - ay), err = ex + ey;
        while (true)
        {
            SetPixel(ax, ay, c);
            if (ax == bx && ay == by) break;
            int e2 = 2 * err;
            if (e2 >= ey) { err += ey; ax += sx; }
            if (e2 <= ex) { err += ex; ay += sy; }
        }
    }

    /// <summary>Ellipse inscribed in the box (x, y, w, h); outline or filled.</summary>
    public void DrawEllipse(int x, int y, int w, int h, uint c, bool fill)
    {
        if (w <= 0 || h <= 0) return;
        double cx = x + w / 2.0, cy = y + h / 2.0, rx = w / 2.0, ry = h / 2.0;
        bool Inside(long px, long py)
        {
            double u = (px + 0.5 - cx) / rx, v = (py + 0.5 - cy) / ry;
            return u * u + v * v <= 1.0;
        }
        long x0 = Math.Max(x, 0L), x1 = Math.Min((long)x + w, Width), y0 = Math.Max(y, 0L), y1 = Math.Min((long)y + h, Height);
        for (long py = y0; py < y1; py++)
            for (long px = x0; px < x1; px++)
                if (Inside(px, py) && (fill || !Inside(px - 1, py) || !Inside(px + 1, py) || !Inside(px, py - 1) || !Inside(px, py + 1)))
                    pixels[py * Width + px] = c;
    }

    static readonly object textLock = new();

    /// <summary>Text with its top-left corner at (x, y), rasterised by System.Drawing.</summary>
    public void DrawText(int x, int y, string text, uint c)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (!AppContext.TryGetSwitch("System.Drawing.EnableUnixSupport", out _))
            AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
        lock (textLock)
        {
            using var font = new Font(FontFamily.GenericSansSerif, 8.25f);
            Size size;
            using (var probe = new Bitmap(1, 1))
            using (var pg = Graphics.FromImage(probe))
                size = Size.Ceiling(pg.MeasureString(text, font));
            if (size.Width <= 0 || size.Height <= 0) return;
            using var bmp = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                g.DrawString(text, font, Brushes.White, 0, 0);
            }
            for (int j = 0; j < size.Height; j++)
                for (int i = 0; i < size.Width; i++)
                    if (bmp.GetPixel(i, j).A > 127) SetPixel(x + i, y + j, c);
        }
    }

    /// <summary>
    /// Draws src scaled to a 2*halfW x 2*halfH box centred at (cx, cy), rotated by angleDeg (pixel
    /// coordinates, y down), blended over this bitmap with the given alpha (times src's own alpha).
    /// </summary>
    public void DrawBitmapTransformed(SoftwareBitmap src, float cx, float cy, float halfW, float halfH, float angleDeg, float alpha)
    {
        if (src == null || src.Width == 0 || src.Height == 0 || !(halfW > 0) || !(halfH > 0)) return;
        alpha = Math.Clamp(alpha, 0f, 1f);
        double a = angleDeg * Math.PI / 180, co = Math.Cos(a), si = Math.Sin(a);
        double r = Math.Sqrt((double)halfW * halfW + (double)halfH * halfH);
        int x0 = (int)Math.Max(0, Math.Floor(cx - r)), x1 = (int)Math.Min(Width - 1, Math.Ceiling(cx + r));
        int y0 = (int)Math.Max(0, Math.Floor(cy - r)), y1 = (int)Math.Min(Height - 1, Math.Ceiling(cy + r));
        for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                double dx = px + 0.5 - cx, dy = py + 0.5 - cy;
                double u = (co * dx + si * dy) / halfW, v = (-si * dx + co * dy) / halfH; // rotate back by -angle
                if (u < -1 || u > 1 || v < -1 || v > 1) continue;
                int sx = Math.Min(src.Width - 1, (int)((u + 1) / 2 * src.Width));
                int sy = Math.Min(src.Height - 1, (int)((v + 1) / 2 * src.Height));
                uint s = src.pixels[sy * src.Width + sx], d = pixels[py * Width + px];
                float sa = (s >> 24) / 255f * alpha, da = (d >> 24) / 255f, oa = sa + da * (1 - sa);
                if (oa <= 0) continue;
                uint Ch(int sh) => (uint)Math.Round((((s >> sh) & 255) * sa + ((d >> sh) & 255) * da * (1 - sa)) / oa) & 255;
                pixels[py * Width + px] = Ch(0) | Ch(8) << 8 | Ch(16) << 16 | (uint)Math.Round(oa * 255) << 24;
            }
    }

    /// <summary>PNG, 8-bit RGBA (colour type 6), unfiltered scanlines.</summary>
    public byte[] SavePngToBytes()
    {
        if (Width == 0 || Height == 0) throw new InvalidOperationException($"cannot save a {Width}x{Height} bitmap as PNG");
        var ms = new MemoryStream();
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)Width); BE(ihdr, 4, (uint)Height);
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(ms, "IHDR", ihdr);
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true))
        {
            var row = new byte[1 + Width * 4];
            for (int y = 0; y < Height; y++)
            {
                Buffer.BlockCopy(pixels, y * Width * 4, row, 1, Width * 4);
                zs.Write(row);
            }
        }
        Chunk(ms, "IDAT", z.ToArray());
        Chunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

    static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BE(head, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.AsSpan(4)) crc = crcTable[(crc ^ b) & 255] ^ (crc >> 8);
        foreach (var b in data) crc = crcTable[(crc ^ b) & 255] ^ (crc >> 8);
        var tail = new byte[4];
        BE(tail, 0, ~crc);
        s.Write(head); s.Write(data); s.Write(tail);
    }
}
