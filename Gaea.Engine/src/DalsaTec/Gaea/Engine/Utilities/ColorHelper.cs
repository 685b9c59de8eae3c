/*
 * Extension and static helpers for colour values: clamping and byte conversion for Color, plus the
 * sRGB transfer curve in both directions for single floats, bytes and Vector3 triples.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Utilities;

/// <summary>
/// The byte overload of SRGBToLinear divides by 255 first, and the Vector3 overloads apply the
/// scalar curve to X, Y and Z on their own. The curve is linear below a small threshold and a 2.4
/// power above it, so 0.5 maps to about 0.214 linear.
/// </summary>
public static class ColorHelper
{
    /// <summary>
    /// Limits R, G and B to [min, max]. The max checks run first, so if min exceeds max, every
    /// channel ends at min.
    /// </summary>
    public static void Clamp(this Color color, float min = 0, float max = 1f)
    {
        if (color.R > max) color.R = max;
        if (color.G > max) color.G = max;
        if (color.B > max) color.B = max;

        if (color.R < min) color.R = min;
        if (color.G < min) color.G = min;
        if (color.B < min) color.B = min;
    }

    /// <summary>
    /// Scales channels from 0..1 to 0..255 by truncation, so 0.5 becomes 127 (127.5 cut down). The
    /// bytes come out in R, G, B order.
    /// </summary>
    public static byte[] ToBytes(this Color color)
    {
        byte[] result = new byte[3]
        {
            (byte)(255f * color.R),
            (byte)(255f * color.G),
            (byte)(255f * color.B)
        };
        return result;
    }

    /// <summary>
    /// sRGB transfer function: byte to linear
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float SRGBToLinear(byte v) => SRGBToLinear(v / 255f);

    /// <summary>
    /// sRGB transfer function: float to linear
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float SRGBToLinear(float v) =>
        v <= 0.04045f
            ? v / 12.92f
            : MathF.Pow((v + 0.055f) / 1.055f, 2.4f);
    
    // linear to sRGB
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float LinearToSRGB(float v) =>
        v <= 0.0031308f ? 12.92f * v 
            : 1.055f * MathF.Pow(v, 1.0f / 2.4f) - 0.055f;
    
    /// <summary>
    /// Vector3 sRGB to linear
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector3 SRGBToLinear(Vector3 v) =>
        new (
            SRGBToLinear(v.X),
            SRGBToLinear(v.Y),
            SRGBToLinear(v.Z));
    
    /// <summary>
    /// Vector3 linear to sRGB
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector3 LinearToSRGB(Vector3 v) =>
        new (
            LinearToSRGB(v.X),
            LinearToSRGB(v.Y),
            LinearToSRGB(v.Z));
}
