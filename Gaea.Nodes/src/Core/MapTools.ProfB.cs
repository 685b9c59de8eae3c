/* Map operations the Adjust, Combine, Transform, Peaks, Normals and Steps nodes call and that stood nowhere else. */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Drops the values to 8-bit precision (256 levels over 0..1).
    internal static Map TypeConvert(this Map map) => map.Each(v => MathF.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f);

    // Soft edge fade: fades to zero over pixels at the borders, then relaxes that band by iterations of the discrete Laplacian.
    internal static Map DivergenceLaplace(this Map map, int iterations, int pixels)
    {
        map.Fade(pixels);
        int w = map.Width, h = map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
            for (int it = 0; it < iterations; it++)
            {
                var d = map[c].Data;
                var s = (float[])d.Clone();
                for (int y = 1; y < h - 1; y++)
                    for (int x = 1; x < w - 1; x++)
                    {
                        if (Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y)) >= pixels) continue;
                        int i = y * w + x;
                        d[i] = s[i] + 0.25f * (s[i - 1] + s[i + 1] + s[i - w] + s[i + w] - 4f * s[i]);
                    }
            }
        return map;
    }

    // Central differences of row-major values at (x, y), edges clamped: the change across two pixels in x and in y.
    internal static (float dx, float dy) Diff(float[] d, int w, int h, int x, int y) =>
        (d[y * w + Math.Min(x + 1, w - 1)] - d[y * w + Math.Max(x - 1, 0)], d[Math.Min(y + 1, h - 1) * w + x] - d[Math.Max(y - 1, 0) * w + x]);

    // Slope magnitude (central differences, edges clamped) of one channel's values, per pixel.
    internal static float[] SlopeOf(float[] d, int w, int h)
    {
        var s = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (dx, dy) = Diff(d, w, h, x, y);
                s[y * w + x] = MathF.Sqrt(dx * dx + dy * dy);
            }
        return s;
    }

    // Keeps the heights where the terrain is flat: each value times one minus its slope relative to the steepest.
    internal static Map LowSlope(this Map map)
    {
        var s = SlopeOf(map[0].Data, map.Width, map.Height);
        float max = s.Length > 0 ? s.Max() : 0f;
        if (max <= 0f) return map;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            for (int i = 0; i < s.Length; i++) d[i] *= 1f - s[i] / max;
        }
        return map;
    }

    // Extends the map by other: where other (raised by extend) stands above it, ratio of the excess is added.
    internal static Map Extend(this Map map, Map other, float ratio, float extend) => map.Zip(other, (a, b) => a + ratio * MathF.Max(0f, b + extend - a));

    // Blends other in where it exceeds threshold (soft over boundary), flattened toward the threshold level by flatten.
    internal static Map Mask(this Map map, Map other, float ratio, float threshold, float flatten, float boundary) => map.Zip(other, (a, b) =>
    {
        float m = Math.Clamp((b - threshold) / MathF.Max(boundary, 1e-6f), 0f, 1f);
        m = m * m * (3f - 2f * m) * ratio;
        return a + (b + (threshold - b) * flatten - a) * m;
    });

    // Keeps the source where the region map is 0 and the combined result where it is 1.
    internal static Map CombineRemainingRegions(this Map source, Map combined, Map regions)
    {
        var result = combined.Copy();
        int n = result.Width * result.Height;
        var r = regions[0].Data;
        for (int c = 0; c < result.NumberOfChannels; c++)
        {
            var d = result[c].Data;
            var s = source[Math.Min(c, source.NumberOfChannels - 1)].Data;
            for (int i = 0; i < n; i++) d[i] = s[i] + (d[i] - s[i]) * Math.Clamp(r[i], 0f, 1f);
        }
        return result;
    }

    // Normalizes to 0..1 and passes the values through a continuous cubic (smoothstep) spline.
    internal static Map ContinuousSampleNormSpline(this Map map) => map.Normalize().Each(v => v * v * (3f - 2f * v));

    // Peak shaping: mode 0 keeps the top amount of the range as 0..1; mode 1 hardens the edges of what is above 0 by (1 - amount).
    internal static Map Noise3(this Map map, float amount, int mode = 0) => mode == 0
        ? map.Each(v => amount <= 0f ? 0f : Math.Clamp((v - (1f - amount)) / amount, 0f, 1f))
        : map.Each(v => v * amount + (v > 0f ? 1f : 0f) * (1f - amount));

    // Normal map (3 channels in 0..1) from the heights: height scales the slopes, width is the map's horizontal extent.
    internal static Map ObjectNormals(this Map map, float width, float height, Handedness handedness, UpAxis upAxis)
    {
        int w = map.Width, h = map.Height;
        var d = map[0].Data;
        var result = new Map(map.Resolution, 3);
        float step = 2f * MathF.Max(width, 1e-6f) / w;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (dx, dy) = Diff(d, w, h, x, y);
                var n = Vector3.Normalize(new Vector3(-dx * height, -dy * height, step));
                if (handedness == Handedness.Left) n.Y = -n.Y;
                if (upAxis == UpAxis.YUp) n = new Vector3(n.X, n.Z, n.Y);
                result[0, x, y] = n.X * 0.5f + 0.5f;
                result[1, x, y] = n.Y * 0.5f + 0.5f;
                result[2, x, y] = n.Z * 0.5f + 0.5f;
            }
        return result;
    }
}

// Shapes a single 0..1 value by a smooth S-curve (smoothstep).
internal static class ValueShaper
{
    internal static float Shape(float value) { float x = Math.Clamp(value, 0f, 1f); return x * x * (3f - 2f * x); }
}
