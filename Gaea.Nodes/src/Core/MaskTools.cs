/*
 * Mask and edge-fade helpers for Map: blending by a mask, cropping a border, and fading values
 * toward the map edges with elliptical, rectangular or square curves. The fades measure each pixel
 * coordinate from the Map.Generate context relative to the centre and divide it by the half-size,
 * so 0 is the centre and 1 an edge midpoint. They build a ramp from that distance, cap it at 1 and
 * smooth it with HermiteInterpolate, and all but SquareEdgeFalloff multiply the result into the
 * value.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class MaskTools
{
    // Colours b where c is set (blended by c) over the first channel of a elsewhere; as many channels as b.
    internal static Map ColorWhereMasked(Map a, Map b, Map c)
    {
        var result = b.Copy();
        var a0 = a[0].Data;
        var m = c[0].Data;
        for (int ch = 0; ch < result.NumberOfChannels; ch++)
        {
            var d = result[ch].Data;
            // The loop stops at the shortest of the three arrays, so pixels beyond it keep b's
            // value. A mask of 0 gives a's first channel, and a mask of 1 gives b.
            for (int i = 0; i < d.Length && i < a0.Length && i < m.Length; i++) d[i] = a0[i] + (d[i] - a0[i]) * Math.Clamp(m[i], 0f, 1f);
        }
        return result;
    }

    internal static Map Lerp(Map a, Map b, Map c)
    {
        // c = 0 gives a and c = 1 gives b, and c is not clamped here.
        return a * (1f - c) + b * c;
    }

    internal static Map EllipticalEdgeFade(this Map a, float b = 0.5f, float c = 0.25f)
    {
        // The 0.001 floor keeps the feather divisor non-zero.
        var feather = Math.Max(0.001f, Math.Clamp(c, 0.0f, 1.0f));
        var radius = new Vector<float>(1f - Math.Clamp(b, 0f, 1f));
        var cx = new Vector<float>(a.Resolution.X * 0.5f);
        var cy = new Vector<float>(a.Resolution.Y * 0.5f);
        var one = new Vector<float>(1f);
        var zero = new Vector<float>(0f);

        return Map.Generate(a, (value, context) =>
        {
            var distance = MathV.Sqrt((((context.X - cx) / cx) * ((context.X - cx) / cx)) + (((context.Y - cy) / cy) * ((context.Y - cy) / cy)));
            // The fade is full where distance is at most 1 - radius and zero beyond that plus
            // feather. With the defaults it is full inside distance 0.5 and zero from 0.75, so the
            // corners at about 1.41 are always zero.
            var falloff = (((one - distance) - radius) / feather) + one;
            falloff = MathV.Max(zero, MathV.Min(one, falloff));
            falloff = MathVPerlinNoise.HermiteInterpolate(falloff);
            return value * falloff;
        });
    }

    internal static Map RectangularEdgeFade(Map a, float b, float c)
    {
        var width = Math.Clamp(b, 0.01f, 1f);
        var feather = new Vector<float>(Math.Max(0.001f, Math.Clamp(c, 0.0f, 1.0f)));
        var cx = new Vector<float>(a.Resolution.X * 0.5f);
        var cy = new Vector<float>(a.Resolution.Y * 0.5f);
        var one = new Vector<float>(1f);
        var zero = new Vector<float>(0f);
        return Map.Generate(a, (value, context) =>
        {
            var dx = MathV.Abs(context.X - cx) / cx;
            var dy = MathV.Abs(context.Y - cy) / cy;
            // The fade is zero within width * (1 - feather) of the nearest edge and full from
            // width inward. For example, width 0.5 and feather 0.5 give zero within 0.25 and full
            // beyond 0.5.
            var falloff = (MathV.Min(one - dx, one - dy) - width * (one - feather)) / (width * feather);
            falloff = MathV.Max(zero, MathV.Min(one, falloff));
            falloff = MathVPerlinNoise.HermiteInterpolate(falloff);
            return value * falloff;
        });
    }

    internal static Map CropBorder(Map a, int b)
    {
        var pixels = b;
        var width = a.Resolution.X;
        var height = a.Resolution.Y;
        // The border is kept between 1 pixel and a fifth of the shorter side, so 512x256 with b =
        // 100 crops 51 pixels. A side shorter than 5 pixels makes the upper bound 0, below the
        // lower bound, which Math.Clamp rejects with an exception.
        pixels = Math.Clamp(pixels, 1, Math.Min(width, height) / 5);
        var mask = new Map(a.Resolution, 1);
        Parallel.For(0, height, y =>
        {
            var insideY = y >= pixels && y < height - pixels;
            for (var x = 0; x < width; x++)
            {
                var insideX = x >= pixels && x < width - pixels;
                mask[x, y] = insideX && insideY ? 1f : 0f;
            }
        });
        return a * mask;
    }

    /// <summary>
    /// Generates a fresh one-channel mask instead of fading an existing map. Each axis ramps from 0
    /// at the edge to 1 at a normalized distance of 1 - b, so the default 0.9 is full only within a
    /// tenth of the half-size around the centre, and the two axes are multiplied together.
    /// </summary>
    internal static Map SquareEdgeFalloff(Resolution a, float b = 0.9f)
    {
        var cx = new Vector<float>(a.X * 0.5f);
        var cy = new Vector<float>(a.Y * 0.5f);
        var one = new Vector<float>(1f);
        var transitionInv = new Vector<float>(1f / b);
        return Map.Generate(a, 1, context =>
        {
            var dx = MathV.Abs(cx - context.X) / cx;
            var dy = MathV.Abs(cy - context.Y) / cy;
            var fadeX = MathV.Min(one, transitionInv * (one - dx));
            var fadeY = MathV.Min(one, transitionInv * (one - dy));
            var smoothX = MathVPerlinNoise.HermiteInterpolate(fadeX);
            fadeY = MathVPerlinNoise.HermiteInterpolate(fadeY);
            return smoothX * fadeY;
        });
    }

    /// <summary>
    /// Applies the same two-axis falloff as SquareEdgeFalloff, but multiplies it into a's values.
    /// </summary>
    internal static Map SquareEdgeFade(this Map a, float b = 0.9f)
    {
        var cx = new Vector<float>(a.Resolution.X * 0.5f);
        var cy = new Vector<float>(a.Resolution.Y * 0.5f);
        var one = new Vector<float>(1f);
        var transitionInv = new Vector<float>(1f / b);
        return Map.Generate(a, (value, context) =>
        {
            var dx = MathV.Abs(cx - context.X) / cx;
            var dy = MathV.Abs(cy - context.Y) / cy;
            var fadeX = MathV.Min(one, transitionInv * (one - dx));
            var fadeY = MathV.Min(one, transitionInv * (one - dy));
            fadeX = MathVPerlinNoise.HermiteInterpolate(fadeX);
            fadeY = MathVPerlinNoise.HermiteInterpolate(fadeY);
            return value * fadeX * fadeY;
        });
    }
}
