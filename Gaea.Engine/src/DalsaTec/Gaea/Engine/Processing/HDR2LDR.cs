/*
 * Tone-mapping curves that compress linear high-range RGB toward display range; each is a pure
 * function of one Vector3 and none share state. Most first take a weighted luminance (0.2126,
 * 0.7152, 0.0722), blend it with the colour into a per-channel driver z, run z through a
 * compressive curve, then scale x by curve(z)/z. The weights sum to one, so for a grey pixel z
 * equals x.
 */
using System;
using System.Linq;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Processing;

internal static class HDR2LDR
{
    /// <summary>
    /// Doubles, caps at one, then multiplies by one minus itself: 0.25 gives 0.5*0.5=0.25, 0.4
    /// gives 0.8*0.2=0.16, and any x of 0.5 or more returns 0.
    /// </summary>
    public static Vector3 Simple(Vector3 x)
    {
        x *= 2f;
        x = Vector3.Min(x, Vector3.One);
        x *= new Vector3(1f) - x;
        return x;
    }

    /// <summary>
    /// bias 1 drives each channel by luminance alone; with luminance 1 every channel is scaled by
    /// tanh(1), about 0.76.
    /// </summary>
    public static Vector3 Drago(Vector3 x, float bias = 1f)
    {
        var luminance = 0.2126F * x.X + 0.7152F * x.Y + 0.0722F * x.Z;
        var c = new Vector3(bias * luminance) + new Vector3((float)(1 - bias)) * x;
        Vector3 divisor;
        divisor.X = MathF.Tanh(c.X);
        divisor.Y = MathF.Tanh(c.Y);
        divisor.Z = MathF.Tanh(c.Z);

        divisor /= c;
        x *= divisor;

        return x;
    }

    public static Vector3 Mitchell(Vector3 x)
    {
        float c = 20f;
        float pivot = 0.1f;

        x = Vector3.Max(Vector3.Zero, x - new Vector3(0f));

        var luminance = 0.2126F * x.X + 0.7152F * x.Y + 0.0722F * x.Z;
        // Driver is 20*luminance - 19*channel, so channels below the luminance get larger drivers
        // than channels above it.
        var z = new Vector3((float)(c * luminance)) + new Vector3((float)(1 - c)) * x;

        // Rational curve z(0.1z+2)/(z(0.1z+50)+10); at z=10 that is 30/520, about 0.058.
        Vector3 divisor = (z * ((pivot * z) + new Vector3(2))) /
                     (z * ((pivot * z) + new Vector3(50f)) + new Vector3(10f));

        divisor /= z;
        x *= divisor;

        return x;
    }

    public static Vector3 Filmic(Vector3 x)
    {
        // Clamped rational fit: x=1 gives 2.54/3.16, about 0.80.
        return Vector3.Clamp(x * ((2.51f * x) + new Vector3(0.03f)) / ((x * ((2.43f * x) + new Vector3(0.59f))) + new Vector3(0.14f)), Vector3.Zero, Vector3.One);
    }

    public static Vector3 ACES(Vector3 x)
    {
        var luminance = 0.2126F * x.X + 0.7152F * x.Y + 0.0722F * x.Z;
        var c = 20;
        var z = new Vector3((float)(c * luminance)) + new Vector3((float)(1 - c)) * x;
        // Amount 20 extrapolates to x+20*(luminance-x); the result reduces to x/(z+1), so grey 1
        // maps to 0.5.
        z = Vector3.Lerp(x, new Vector3(luminance), c);
        var divisor = z / (z + Vector3.One);

        divisor /= z;
        x *= divisor;
        return x;
    }

    public static Vector3 HillACES(Vector3 x)
    {
        var luminance = 0.2126F * x.X + 0.7152F * x.Y + 0.0722F * x.Z;
        var c = 20;
        var z = new Vector3((float)(c * luminance)) + new Vector3((float)(1 - c)) * x;
        Vector3 divisor;
        divisor.X = MathF.Tanh(z.X);
        divisor.Y = MathF.Tanh(z.Y);
        divisor.Z = MathF.Tanh(z.Z);

        divisor = z;

        divisor = Vector3.Clamp(divisor, Vector3.Zero, Vector3.One);
        // Cubic d*d*(2.752-0.155d) on the clamped driver; grey 0.5 gives about 0.669.
        divisor *= divisor * (new Vector3(2.752f) - new Vector3(0.155f) * divisor);

        divisor /= z;
        x *= divisor;
        return x;
    }

    public static Vector3 Pow(Vector3 x, float gamma)
    {
        float c = 12f;
        float gammaDivider = 2.8f;
        float offset = 12f;
        var luminance = 0.2126F * x.X + 0.7152F * x.Y + 0.0722F * x.Z;
        var z = new Vector3((float)(c * luminance)) + new Vector3((float)(1 - c)) * x;
        Vector3 divisor2;
        divisor2.X = MathF.Tanh(gamma * z.X + offset);
        divisor2.Y = MathF.Tanh(gamma * z.Y + offset);
        divisor2.Z = MathF.Tanh(gamma * z.Z + offset);
        var divisor3 = new Vector3(MathF.Tanh(offset));

        divisor2 -= divisor3;

        // Shifting by tanh(offset) maps a zero driver to zero.
        divisor2 /= Vector3.One - divisor3;

        divisor2 /= z;
        // Keeps 20% of the original colour, then raises each channel to 1/2.8; 0.5 becomes about
        // 0.78.
        x = Vector3.Lerp(x, x * divisor2, 0.8f);

        x.X = MathF.Pow(x.X, 1 / gammaDivider);
        x.Y = MathF.Pow(x.Y, 1 / gammaDivider);
        x.Z = MathF.Pow(x.Z, 1 / gammaDivider);
        return x;
    }

    public static Vector3 Logistic(Vector3 x, float k)
    {
        float maxWhite = 12f;

        float threshold = 0.5f;
        var luminance = 0.2126F * x.X + 0.7152F * x.Y + 0.0722F * x.Z;
        var z = new Vector3((float)(maxWhite * luminance)) + new Vector3((float)(1 - maxWhite)) * x;
        var y = z;
        y *= k;
        var t = y;
        // Only scaled drivers above 0.5 are compressed; others keep t=y, so that channel passes
        // unchanged. y=1 gives tanh(1)*0.5, about 0.38.
        if (y.X > threshold)
        {
            t.X = MathF.Tanh((y.X - threshold) / (1 - threshold)) * (1 - threshold);
        }

        if (y.Y > threshold)
        {
            t.Y = MathF.Tanh((y.Y - threshold) / (1 - threshold)) * (1 - threshold);
        }

        if (y.Z > threshold)
        {
            t.Z = MathF.Tanh((y.Z - threshold) / (1 - threshold)) * (1 - threshold);
        }

        t /= y;
        x = x * t;

        return x;
    }
}
