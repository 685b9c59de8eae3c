/*
 * Converts 8-bit sRGB colors to Oklab lightness, chroma and hue, and compares them. ToLch
 * linearizes the channels, applies the LMS matrix and cube roots, then turns a/b into polar chroma
 * and hue. ColorDistance reverses that polar step to get a straight Oklab distance, and
 * HueSimilarity fades hue closeness through Smoothstep.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// sRGB → Oklab lightness, chroma and hue, plus distance and similarity helpers.
/// </summary>
internal static class ColorMetrics
{
    /// <summary>sRGB color → lightness, chroma and hue (degrees).</summary>
    public static LabValue ToLch(Byte3 color)
    {
        // Each channel is scaled from 0..255 to 0..1 and decoded to linear light, which Oklab
        // requires.
        double r = Linearize(color.R / 255.0);
        double g = Linearize(color.G / 255.0);
        double b = Linearize(color.B / 255.0);

        double l = (0.4122214708 * r) + (0.5363325363 * g) + (0.0514459929 * b);
        double m = (0.2119034982 * r) + (0.6806995451 * g) + (0.1073969566 * b);
        double s = (0.0883024619 * r) + (0.2817188376 * g) + (0.6299787005 * b);

        double lCube = Math.Cbrt(l);
        double mCube = Math.Cbrt(m);
        double sCube = Math.Cbrt(s);

        double labL = (0.2104542553 * lCube) + (0.7936177850 * mCube) - (0.0040720468 * sCube);
        double labA = (1.9779984951 * lCube) - (2.4285922050 * mCube) + (0.4505937099 * sCube);
        double labB = (0.0259040371 * lCube) + (0.7827717662 * mCube) - (0.8086757660 * sCube);

        double chroma = Math.Sqrt((labA * labA) + (labB * labB));
        // Atan2 gives -180..180 degrees; the shift keeps hue in [0, 360), so -90 becomes 270.
        double hue = Math.Atan2(labB, labA) * 180.0 / Math.PI;
        if (hue < 0)
        {
            hue += 360.0;
        }

        return new LabValue(labL, chroma, hue);
    }

    /// <summary>Euclidean distance in Oklab (<c>ΔL</c> plus the Cartesian <c>a/b</c> plane).</summary>
    public static double ColorDistance(LabValue a, LabValue b)
    {
        // A is read as chroma and B as hue in degrees, as ToLch builds them; going back to
        // Cartesian a/b avoids the 360 wrap.
        double aCart = a.A * Math.Cos(a.B * Math.PI / 180.0);
        double aSin = a.A * Math.Sin(a.B * Math.PI / 180.0);
        double bCart = b.A * Math.Cos(b.B * Math.PI / 180.0);
        double bSin = b.A * Math.Sin(b.B * Math.PI / 180.0);

        double dL = a.L - b.L;
        double da = aCart - bCart;
        double db = aSin - bSin;

        return Math.Sqrt((dL * dL) + (da * da) + (db * db));
    }

    /// <summary>Hue similarity: 1 for equal hues, falling smoothly to 0 at <paramref name="tolerance"/> degrees apart.</summary>
    public static double HueSimilarity(double hueA, double hueB, double tolerance)
    {
        double diff = Math.Abs(hueA - hueB);
        // Takes the shorter way around the circle: hues 350 and 10 give 340, reduced to 20.
        diff = Math.Min(diff, 360.0 - diff);
        // Smoothstep(1, 0, x) is 1 at x = 0 and 0 from x = 1 on; with tolerance 30 and diff 15, x
        // = 0.5 gives 0.5.
        return Smoothstep(1.0, 0.0, diff / tolerance);
    }

    public static double Smoothstep(double edge0, double edge1, double value)
    {
        double t = Math.Clamp((value - edge0) / (edge1 - edge0), 0.0, 1.0);
        return t * t * (3.0 - (2.0 * t));
    }

    private static double Linearize(double channel)
    {
        return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
    }
}
