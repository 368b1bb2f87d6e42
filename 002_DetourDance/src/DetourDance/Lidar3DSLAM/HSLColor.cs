/*
 * Converts a hue, saturation and luminosity colour to an RGB Color by the usual piecewise-linear
 * HSL formula.
 */
using System;
using System.Drawing;

namespace DetourDance.Lidar3DSLAM;

/// <summary>A colour given as hue, saturation and luminosity, each 0..1 (hue 0 and 1 are red); converts to a Color.</summary>
public readonly struct HSLColor
{
    public readonly double hue, saturation, luminosity;

    public HSLColor(double hue, double saturation, double luminosity)
    {
        this.hue = hue;
        this.saturation = Math.Clamp(saturation, 0, 1);
        this.luminosity = Math.Clamp(luminosity, 0, 1);
    }

    public static implicit operator Color(HSLColor c)
    {
        // Hue wraps into [0,1), so 1.25 becomes 0.25 and -0.25 becomes 0.75.
        double h = c.hue - Math.Floor(c.hue), s = c.saturation, l = c.luminosity;
        // q and p are the largest and smallest values any channel can take.
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
        static double Channel(double p, double q, double t)
        {
            t -= Math.Floor(t);
            if (t < 1 / 6.0) return p + (q - p) * 6 * t;
            if (t < 1 / 2.0) return q;
            if (t < 2 / 3.0) return p + (q - p) * (2 / 3.0 - t) * 6;
            return p;
        }
        int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        // The channels read the same ramp a third of a turn apart; for example, hue 0, saturation
        // 1 and luminosity 0.5 give q 1 and p 0, which yields red 255, green 0 and blue 0.
        return Color.FromArgb(Byte(Channel(p, q, h + 1 / 3.0)), Byte(Channel(p, q, h)), Byte(Channel(p, q, h - 1 / 3.0)));
    }
}
