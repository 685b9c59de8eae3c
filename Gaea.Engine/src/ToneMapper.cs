/*
 * Maps colour vectors through several tone curves. Most of them form a weighted channel sum l,
 * blend it with the colour by a saturation factor into tc, pass tc through a curve, and divide the
 * result by tc to get a gain that then multiplies the original colour. ToneMapping.DivideOrDefault
 * supplies the gain for channels where tc is zero. SoftClipUnit and FilmicClamp instead apply
 * their curve directly to each channel.
 */
using System;
using System.Numerics;

/// <summary>
/// Color processing operations.
/// </summary>
internal static class ToneMapper
{
  /// <summary>
  /// Each channel is scaled, capped at one from above, and then multiplied by (k − x), which is a
  /// downward parabola. Negative input is not clamped from below.
  /// </summary>
  public static Vector3 SoftClipUnit(Vector3 color)
  {
    color *= ResourceArrays.GetSingle(2);
    color = Vector3.Min(color, Vector3.One);
    color *= new Vector3(ResourceArrays.GetSingle(0)) - color;
    return color;
  }

  public static Vector3 SoftClipTanh(Vector3 color, float saturation = 1f)
  {
    float l = ResourceArrays.GetSingle(123) * color.X + ResourceArrays.GetSingle(124) * color.Y + ResourceArrays.GetSingle(125) * color.Z;
    Vector3 tc = new Vector3(saturation * l) + (new Vector3(ResourceArrays.GetSingle(1) - saturation) * color);

    Vector3 ratio;
    ratio.X = MathF.Tanh(tc.X);
    ratio.Y = MathF.Tanh(tc.Y);
    ratio.Z = MathF.Tanh(tc.Z);
    // Divides the curve by its input to get a per-channel gain that keeps hue; a zero channel in
    // tc takes tanh(x)/x's limit, one.
    ratio = ToneMapping.DivideOrDefault(ratio, tc, 1f);

    color *= ratio;
    return color;
  }

  public static Vector3 RationalToneMap(Vector3 color)
  {
    float saturation = ResourceArrays.GetSingle(7);
    // A constant offset is subtracted and the result is clamped at zero before any curve, so
    // channels at or below the offset come out black.
    color = Vector3.Max(Vector3.Zero, color - new Vector3(ResourceArrays.GetSingle(126)));

    float l = ResourceArrays.GetSingle(123) * color.X + ResourceArrays.GetSingle(124) * color.Y + ResourceArrays.GetSingle(125) * color.Z;
    Vector3 tc = new Vector3(saturation * l) + (new Vector3(ResourceArrays.GetSingle(1) - saturation) * color);

    // The curve is x(ax + b)/(x(ax + c) + d) on each channel of tc. Because the numerator and
    // denominator share the quadratic coefficient, the curve levels off as tc grows.
    Vector3 numerator = tc * (ResourceArrays.GetSingle(127) * tc + new Vector3(ResourceArrays.GetSingle(2)));
    Vector3 denominator = (tc * (ResourceArrays.GetSingle(127) * tc + new Vector3(ResourceArrays.GetSingle(128)))) + new Vector3(ResourceArrays.GetSingle(129));
    Vector3 ratio = numerator / denominator;
    // Turns the rational curve into a gain on the original colour; tc of zero gives a gain of zero.
    ratio = ToneMapping.DivideOrDefault(ratio, tc, 0f);

    color *= ratio;
    return color;
  }

  public static Vector3 FilmicClamp(Vector3 color)
  {
    // This uses the same rational shape with separate coefficients, applied to the colour itself
    // with no gain step; Clamp bounds the result to [0, 1].
    Vector3 numerator = color * (ResourceArrays.GetSingle(130) * color + new Vector3(ResourceArrays.GetSingle(131)));
    Vector3 denominator = (color * (ResourceArrays.GetSingle(132) * color + new Vector3(ResourceArrays.GetSingle(133)))) + new Vector3(ResourceArrays.GetSingle(134));
        
    return Vector3.Clamp(numerator / denominator, Vector3.Zero, Vector3.One);
  }

  public static Vector3 ReinhardLerp(Vector3 color)
  {
    float saturation = ResourceArrays.GetSingle(7);
    float l = ResourceArrays.GetSingle(123) * color.X + ResourceArrays.GetSingle(124) * color.Y + ResourceArrays.GetSingle(125) * color.Z;
    // Vector3.Lerp moves the colour toward the grey value l by the saturation factor.
    Vector3 tc = Vector3.Lerp(color, new Vector3(l), saturation);

    // Reinhard x/(x+1) as a gain, so very bright values approach one; a zero channel in tc takes
    // the limit, one.
    Vector3 ratio = tc / (tc + Vector3.One);
    ratio = ToneMapping.DivideOrDefault(ratio, tc, 1f);

    color *= ratio;
    return color;
  }

  public static Vector3 TanhSmoothstep(Vector3 color)
  {
    float saturation = ResourceArrays.GetSingle(7);
    float l = ResourceArrays.GetSingle(123) * color.X + ResourceArrays.GetSingle(124) * color.Y + ResourceArrays.GetSingle(125) * color.Z;
    Vector3 tc = new Vector3(saturation * l) + (new Vector3(ResourceArrays.GetSingle(1) - saturation) * color);

    Vector3 ratio = tc;
    // The clamp keeps the cubic x²(a − b·x) on [0, 1]. Negative tc gives zero gain, and tc above
    // one is held at the curve's value at one.
    ratio = Vector3.Clamp(ratio, Vector3.Zero, Vector3.One);
    ratio *= ratio * (new Vector3(ResourceArrays.GetSingle(31)) - new Vector3(ResourceArrays.GetSingle(0)) * ratio);
    ratio = ToneMapping.DivideOrDefault(ratio, tc, 0f);

    color *= ratio;
    return color;
  }

  public static Vector3 GammaTonemap(Vector3 color, float contrast)
  {
    float saturation = ResourceArrays.GetSingle(2);
    float gamma = ResourceArrays.GetSingle(135);
    float offset = ResourceArrays.GetSingle(7);

    float l = ResourceArrays.GetSingle(123) * color.X + ResourceArrays.GetSingle(124) * color.Y + ResourceArrays.GetSingle(125) * color.Z;
    Vector3 tc = new Vector3(saturation * l) + (new Vector3(ResourceArrays.GetSingle(1) - saturation) * color);

    Vector3 ratio;
    // Subtracting tanh(offset) below makes tc = 0 map to zero. For positive contrast, dividing by
    // 1 − tanh(offset) makes very large tc map to one.
    ratio.X = MathF.Tanh(contrast * tc.X + offset);
    ratio.Y = MathF.Tanh(contrast * tc.Y + offset);
    ratio.Z = MathF.Tanh(contrast * tc.Z + offset);

    Vector3 baseline = new Vector3(MathF.Tanh(offset));
    ratio -= baseline;
    ratio /= Vector3.One - baseline;
    ratio = ToneMapping.DivideOrDefault(ratio, tc, 0f);

    // The ungained and gained colours are blended by a fixed weight before each channel is raised
    // to 1/gamma. MathF.Pow gives NaN for a negative channel when the exponent is not an integer.
    color = Vector3.Lerp(color, color * ratio, ResourceArrays.GetSingle(12));
    color.X = MathF.Pow(color.X, ResourceArrays.GetSingle(1) / gamma);
    color.Y = MathF.Pow(color.Y, ResourceArrays.GetSingle(1) / gamma);
    color.Z = MathF.Pow(color.Z, ResourceArrays.GetSingle(1) / gamma);
    return color;
  }

  public static Vector3 ShoulderCompress(Vector3 color, float exposure)
  {
    float saturation = ResourceArrays.GetSingle(7);
    float threshold = ResourceArrays.GetSingle(2);

    float l = ResourceArrays.GetSingle(123) * color.X + ResourceArrays.GetSingle(124) * color.Y + ResourceArrays.GetSingle(125) * color.Z;
    Vector3 tc = new Vector3(saturation * l) + (new Vector3(ResourceArrays.GetSingle(1) - saturation) * color);
    // Exposure scales only tc, so the gain compares the compressed value with the exposed value.
    tc *= exposure;

    Vector3 compressed = tc;
    // Above the threshold a channel follows threshold + tanh(u)·s, where s is the span above the
    // threshold. The curve meets the identity with equal value and slope at the threshold and
    // never exceeds threshold + s. Values at or below the threshold, negatives included, pass
    // through unchanged.
    if (tc.X > threshold)
    {
      compressed.X = threshold + MathF.Tanh((tc.X - threshold) / (ResourceArrays.GetSingle(1) - threshold)) * (ResourceArrays.GetSingle(1) - threshold);
    }
    if (tc.Y > threshold)
    {
      compressed.Y = threshold + MathF.Tanh((tc.Y - threshold) / (ResourceArrays.GetSingle(1) - threshold)) * (ResourceArrays.GetSingle(1) - threshold);
    }
    if (tc.Z > threshold)
    {
      compressed.Z = threshold + MathF.Tanh((tc.Z - threshold) / (ResourceArrays.GetSingle(1) - threshold)) * (ResourceArrays.GetSingle(1) - threshold);
    }
    // An uncompressed channel divides by itself and so gets a gain of one.
    compressed = ToneMapping.DivideOrDefault(compressed, tc, 1f);

    color *= compressed;
    return color;
  }
}
