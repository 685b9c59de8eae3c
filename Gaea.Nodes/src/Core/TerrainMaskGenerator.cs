/*
 * Builds single-channel 0..1 masks from a style and a bias, optionally weighted by a thresholded
 * height map. Both public overloads go through CreateClampedStyleMask, which fills a map with
 * ones, applies an edge fade through ApplyEffect and, for Terraced, a smoothstep. When
 * thresholding is on, that mask is combined with the source through a hard step or a smoothstep
 * ramp. On failure, the map allocated so far is disposed before the exception is rethrown.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Fx;
using DalsaTec.Gaea.Nodes.Fx.GodMode;
using System;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes.Core;

/// <summary>
/// Generates GOD Mode-inspired 0..1 masks from a height signal.
/// </summary>
public static class TerrainMaskGenerator
{
    /// <summary>
    /// Generates a mask from <paramref name="source"/>. Threshold values are clamped to 0..1; optional threshold controls use the
    /// input signal to scale the selected mask.
    /// </summary>
    public static Map Create(
        Map source,
        TerrainBlendMask style,
        float bias = 0.25f,
        bool useThreshold = false,
        float threshold = 0.02f,
        float thresholdFeather = 0.10f,
        bool invertThreshold = false)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Without thresholding, only the source's Resolution is used, so the channel and disposal
        // checks below are skipped.
        if (!useThreshold)
        {
            return Create(source.Resolution, style, bias);
        }

        if (source.IsDisposed || source.NumberOfChannels != 1)
        {
            throw new ArgumentException("Terrain mask generation requires a single-channel source.", nameof(source));
        }

        if (!float.IsFinite(threshold) || !float.IsFinite(thresholdFeather))
        {
            throw new ArgumentOutOfRangeException(nameof(threshold));
        }

        Map result = CreateClampedStyleMask(source.Resolution, style, bias);
        try
        {
            Vector<float> start = new Vector<float>(Math.Clamp(threshold, 0f, 1f));
            float feather = Math.Clamp(thresholdFeather, 0f, 1f);
            Vector<float> one = Vector<float>.One;
            Vector<float> zero = Vector<float>.Zero;

            // A negative feather clamps to 0 and takes this hard-step branch, so the ramp below
            // never divides by a zero range.
            if (feather == 0f)
            {
                result.Process(result, source, (sourceValues, maskValues) =>
                {
                    // The lambda's second argument is compared with the threshold. With threshold
                    // 0.02, a value of 0.02 gives weight 1 and 0.019 gives 0, and the first
                    // argument is multiplied by that weight, or by 1 minus it when inverted.
                    Vector<float> maskValue = Vector.ConditionalSelect(Vector.GreaterThanOrEqual(maskValues, start), one, zero);
                    return sourceValues * (invertThreshold ? one - maskValue : maskValue);
                });
            }
            else
            {
                Vector<float> range = new Vector<float>(feather);
                Vector<float> two = new Vector<float>(2f);
                Vector<float> three = new Vector<float>(3f);
                result.Process(result, source, (sourceValues, maskValues) =>
                {
                    // The ramp spans threshold to threshold plus feather, then passes through
                    // 3t²−2t³. With threshold 0.02 and feather 0.1, a value of 0.045 gives t =
                    // 0.25 and weight 0.15625, while 0.07 gives 0.5.
                    Vector<float> normalized = Vector.Min(one, Vector.Max(zero, (maskValues - start) / range));
                    Vector<float> smooth = normalized * normalized * (three - (two * normalized));
                    return sourceValues * (invertThreshold ? one - smooth : smooth);
                });
            }

            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Generates a 0..1 mask without requiring or dereferencing an input map.
    /// </summary>
    public static Map Create(Resolution resolution, TerrainBlendMask style, float bias = 0.25f)
    {
        return CreateClampedStyleMask(resolution, style, bias);
    }

    /// <summary>
    /// Generates a 0..1 mask, validates the bias, fills the target with one,
    /// and clamps bias to 0..1 before applying a style. BandPass intentionally reuses
    /// the ThresholdTaper effect keyed as <see cref="TerrainBlendMask.BandPass"/>.
    /// </summary>
    private static Map CreateClampedStyleMask(Resolution resolution, TerrainBlendMask style, float bias)
    {
        if (!float.IsFinite(bias))
        {
            throw new ArgumentOutOfRangeException(nameof(bias));
        }

        Map result = new Map(resolution, 1);
        try
        {
            result.Clear(new float[] { 1f });
            bias = Math.Clamp(bias, 0f, 1f);

            // Styles not listed here leave the mask at a uniform 1.
            switch (style)
            {
                case TerrainBlendMask.ThresholdTaper:
                case TerrainBlendMask.BandPass:
                    result = ApplyEffect(result, source => source.SquareEdgeFade(bias));
                    break;

                case TerrainBlendMask.Terraced:
                    result = ApplyEffect(result, source => source.EllipticalEdgeFade(bias, 1f));
                    break;
            }

            if (style == TerrainBlendMask.Terraced)
            {
                Vector<float> two = new Vector<float>(2f);
                Vector<float> three = new Vector<float>(3f);
                // The smoothstep keeps 0 and 1 fixed and steepens the middle: 0.25 becomes
                // 0.15625, and 0.5 stays 0.5.
                result.Process(values =>
                {
                    return values * values * (three - (two * values));
                });
            }

            return result;
        }
        catch
        {
            // If an effect throws, result is still the filled map. If a later step throws,
            // ApplyEffect has already disposed the filled map and result holds its replacement, so
            // this single Dispose covers both cases.
            result.Dispose();
            throw;
        }
    }

    private static Map ApplyEffect(Map source, Func<Map, Map> effect)
    {
        Map? result = effect(source);
        if (result is null)
        {
            throw new InvalidOperationException("Terrain mask effect returned a null map.");
        }

        // A new map from the effect replaces the input, so the input is disposed. When the effect
        // returns the same instance, that instance stays alive for the caller.
        if (!ReferenceEquals(result, source))
        {
            source.Dispose();
        }

        return result;
    }
}
