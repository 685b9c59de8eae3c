/*
 * Color math in the Oklab space. It converts sRGB bytes to polar lightness, chroma and hue, and
 * measures the distance between two such colors. It also scores how close two hues are with a
 * smoothstep falloff.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;

internal static class OklabColorMath
{
    public static LabTriple ToLchColor(Byte3 color)
    {
        // Removes the sRGB gamma so the Oklab matrices work on linear light.
        double r = ToLinear(color.R / 255.0);
        double g = ToLinear(color.G / 255.0);
        double b = ToLinear(color.B / 255.0);

        double l = 0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b;
        double m = 0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b;
        double s = 0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b;

        // Cube roots apply Oklab's nonlinear response before the second matrix.
        double l_ = Math.Cbrt(l);
        double m_ = Math.Cbrt(m);
        double s_ = Math.Cbrt(s);

        double lightness = 0.2104542553 * l_ + 0.7936177850 * m_ - 0.0040720468 * s_;
        double aAxis = 1.9779984951 * l_ - 2.4285922050 * m_ + 0.4505937099 * s_;
        double bAxis = 0.0259040371 * l_ + 0.7827717662 * m_ - 0.8086757660 * s_;
        double chroma = Math.Sqrt(aAxis * aAxis + bAxis * bAxis);
        // Atan2 returns -180 to 180 degrees, so negative hues are shifted into the 0 to 360 range.
        double hue = Math.Atan2(bAxis, aAxis) * 180.0 / Math.PI;

        if (hue < 0.0)
            hue += 360.0;

        return new LabTriple(lightness, chroma, hue);
    }

    public static double Distance(LabTriple a, LabTriple b)
    {
        // Turns chroma (ChannelA) and hue in degrees (ChannelB) back into Cartesian a and b. This
        // makes the result a straight Euclidean distance, with no special handling for hue
        // wraparound.
        double aACos = a.ChannelA * Math.Cos(a.ChannelB * Math.PI / 180.0);
        double aASin = a.ChannelA * Math.Sin(a.ChannelB * Math.PI / 180.0);
        double bACos = b.ChannelA * Math.Cos(b.ChannelB * Math.PI / 180.0);
        double bASin = b.ChannelA * Math.Sin(b.ChannelB * Math.PI / 180.0);

        double dl = a.Lightness - b.Lightness;
        double da = aACos - bACos;
        double db = aASin - bASin;

        return Math.Sqrt(dl * dl + da * da + db * db);
    }

    public static double HueProximity(double a, double b, double range)
    {
        double distance = Math.Abs(a - b);
        // Takes the shorter way around the circle, so 350 and 10 are 20 degrees apart.
        distance = Math.Min(distance, 360.0 - distance);

        // The reversed edges give 1 for identical hues, falling to 0 once the distance reaches
        // range. For example, a 20-degree gap with range 40 gives 0.5.
        return Smoothstep(1.0, 0.0, distance / range);
    }

    public static double Smoothstep(double edge0, double edge1, double value)
    {
        // With edge0 greater than edge1 the ratio is inverted. Equal edges would divide by zero.
        double t = Math.Clamp((value - edge0) / (edge1 - edge0), 0.0, 1.0);

        return t * t * (3.0 - 2.0 * t);
    }

    private static double ToLinear(double value)
    {
        return value <= 0.04045
            ? value / 12.92
            : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
