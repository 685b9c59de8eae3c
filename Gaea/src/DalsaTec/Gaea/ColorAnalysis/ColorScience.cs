/*
 * Converts 8-bit sRGB colors to OKLCh and measures color relationships there. ToOklch linearizes
 * each channel with the sRGB transfer curve, applies the Oklab matrices and cube roots, and turns
 * the a/b plane into polar chroma and hue. Delta and HueAffinity consume those values.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.ColorAnalysis;

internal static class ColorScience
{
    public static Oklch ToOklch(Byte3 color)
    {
        var rl = SrgbToLinear(color.R / 255.0);
        var gl = SrgbToLinear(color.G / 255.0);
        var bl = SrgbToLinear(color.B / 255.0);

        var l = 0.4122214708 * rl + 0.5363325363 * gl + 0.0514459929 * bl;
        var m = 0.2119034982 * rl + 0.6806995451 * gl + 0.1073969566 * bl;
        var s = 0.0883024619 * rl + 0.2817188376 * gl + 0.6299787005 * bl;

        var lp = Math.Cbrt(l);
        var mp = Math.Cbrt(m);
        var sp = Math.Cbrt(s);

        var lightness = 0.2104542553 * lp + 0.7936177850 * mp - 0.0040720468 * sp;
        var a = 1.9779984951 * lp - 2.4285922050 * mp + 0.4505937099 * sp;
        var b = 0.0259040371 * lp + 0.7827717662 * mp - 0.8086757660 * sp;
        var chroma = Math.Sqrt(a * a + b * b);
        // Atan2 yields -180..180 degrees, and the wrap below moves negative results up, so -90
        // becomes 270.
        var hue = Math.Atan2(b, a) * 180.0 / Math.PI;
        if (hue < 0)
        {
            hue += 360;
        }

        return new Oklch(lightness, chroma, hue);
    }

    public static double Delta(Oklch a, Oklch b)
    {
        // Hues go back to Cartesian a/b before differencing, so hues 359 and 1 with equal chroma
        // come out close rather than 358 apart.
        var aha = a.C * Math.Cos(a.H * Math.PI / 180);
        var ahb = a.C * Math.Sin(a.H * Math.PI / 180);
        var bha = b.C * Math.Cos(b.H * Math.PI / 180);
        var bhb = b.C * Math.Sin(b.H * Math.PI / 180);

        var dl = a.L - b.L;
        var dc = aha - bha;
        var dh = ahb - bhb;
        return Math.Sqrt(dl * dl + dc * dc + dh * dh);
    }

    public static double HueAffinity(double hue, double center, double halfWidth)
    {
        // Takes the shorter way round the circle: hue 350 against center 10 gives min(340, 20) =
        // 20. With halfWidth 40 the ratio 0.5 scores 0.5, distance 0 scores 1, and anything at or
        // past halfWidth scores 0.
        var distance = Math.Abs(hue - center);
        distance = Math.Min(distance, 360 - distance);
        return SmoothStep(1, 0, distance / halfWidth);
    }

    public static double SmoothStep(double edge0, double edge1, double value)
    {
        // Reversed edges, as HueAffinity passes them, make the curve fall from 1 to 0.
        var x = Math.Clamp((value - edge0) / (edge1 - edge0), 0, 1);
        return x * x * (3 - 2 * x);
    }

    private static double SrgbToLinear(double value)
    {
        return value <= 0.04045
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
