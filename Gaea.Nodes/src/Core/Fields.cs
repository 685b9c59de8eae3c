/* Field operations the Bulbous and Craggy processes call and the tree held nowhere. */
using DalsaTec.Gaea.Engine;
namespace DalsaTec.Gaea.Nodes.Core
{
/// <summary>Cellular bulb fields and field-driven displacement over square float arrays.</summary>
internal static class Fields
{
    internal enum FieldMode { Default, Inverted }

    /// <summary>
    /// Bulbs on a jittered grid of cells size pixels wide: each cell is a dome whose top is the
    /// smoothed height at its centre; the dome blends with the sharp height by edgeBlend. Passes
    /// repeat the field with cells half as wide, blurRadius box-blurs the result.
    /// </summary>
    internal static float[] Bulbous(float[] height, float[] smooth, int res, float size, int seed, float jitter, float roundness,
        bool invert, FieldMode mode, int edgeBlend, int blurRadius, int passes, bool keepRange)
    {
        float[] result = (float[])height.Clone();
        float cell = Math.Max(2f, size);
        for (int p = 0; p < Math.Max(1, passes); p++, cell = Math.Max(2f, cell / 2f))
        {
            float[] src = (float[])result.Clone();
            Parallel.For(0, res, y =>
            {
                for (int x = 0; x < res; x++)
                {
                    int cx = (int)(x / cell), cy = (int)(y / cell);
                    float best = float.MaxValue, top = 0f;
                    for (int j = cy - 1; j <= cy + 1; j++)
                    for (int i = cx - 1; i <= cx + 1; i++)
                    {
                        float px = (i + 0.5f + (Hash(i, j, seed) - 0.5f) * jitter / 100f) * cell;
                        float py = (j + 0.5f + (Hash(j, i, seed + 7) - 0.5f) * jitter / 100f) * cell;
                        float d = ((px - x) * (px - x) + (py - y) * (py - y)) / (cell * cell);
                        if (d < best)
                        {
                            best = d;
                            int sx = Math.Clamp((int)px, 0, res - 1), sy = Math.Clamp((int)py, 0, res - 1);
                            top = smooth[sy * res + sx];
                        }
                    }
                    float dome = MathF.Pow(MathF.Max(0f, 1f - best), 1f / Math.Max(0.1f, roundness));
                    if (invert || mode == FieldMode.Inverted) dome = 1f - dome;
                    float bulb = top * dome;
                    int k = y * res + x;
                    result[k] = edgeBlend > 0 ? (bulb + src[k] * edgeBlend) / (1 + edgeBlend) : bulb;
                }
            });
        }
        if (blurRadius > 0) MapTools.BoxBlur(result, res, res, blurRadius);
        if (keepRange) Rescale(result, height.Min(), height.Max());
        return result;
    }

    /// <summary>
    /// Moves each height along the slope of field (and of mask where given), count fields of
    /// doubling sample distance, each weighted strength / shape; passes repeats it, and radius
    /// box-blurs the field first. With fallback a zero field leaves the height as it is.
    /// </summary>
    internal static float[] ApplyMultipleFields(float[] height, float[] field, float[]? mask, int res, float strength, int count, float shape,
        bool fallback, int passes, int seed, int radius)
    {
        float[] f = field;
        if (radius > 0)
        {
            f = (float[])field.Clone();
            MapTools.BoxBlur(f, res, res, radius);
        }
        float[] result = (float[])height.Clone();
        float weight = strength / Math.Max(1f, shape);
        for (int p = 0; p < Math.Max(1, passes); p++)
        {
            float[] src = (float[])result.Clone();
            Parallel.For(0, res, y =>
            {
                for (int x = 0; x < res; x++)
                {
                    int k = y * res + x;
                    if (fallback && f[k] == 0f) continue;
                    float sum = 0f;
                    for (int n = 0, step = 1 + seed % 2; n < Math.Max(1, count); n++, step *= 2)
                    {
                        float gx = f[y * res + Math.Min(res - 1, x + step)] - f[y * res + Math.Max(0, x - step)];
                        float gy = f[Math.Min(res - 1, y + step) * res + x] - f[Math.Max(0, y - step) * res + x];
                        int sx = Math.Clamp(x + (int)(gx * res * weight), 0, res - 1), sy = Math.Clamp(y + (int)(gy * res * weight), 0, res - 1);
                        sum += src[sy * res + sx];
                    }
                    float m = mask == null ? 1f : mask[k];
                    result[k] = src[k] + (sum / Math.Max(1, count) - src[k]) * m;
                }
            });
        }
        return result;
    }

    private static float Hash(int x, int y, int seed)
    {
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
    }

    private static void Rescale(float[] data, float lo, float hi)
    {
        float min = data.Min(), max = data.Max(), span = max - min;
        for (int i = 0; i < data.Length; i++) data[i] = span > 0 ? lo + (data[i] - min) / span * (hi - lo) : lo;
    }
}

/// <summary>Gradient mapping over per-pixel colour stops.</summary>
internal static class MappingTools
{
    /// <summary>
    /// Reads each value of map (0..1) through the gradient whose stops are the channels of
    /// gradient at that pixel, evenly spaced: with three channels, 0 is the first, 0.5 the second
    /// and 1 the third. The result has one channel.
    /// </summary>
    internal static Map GradientMap(Map map, Map gradient)
    {
        int stops = gradient.NumberOfChannels;
        var result = new Map(map.Resolution);
        int w = map.Resolution.X, h = map.Resolution.Y;
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float t = Math.Clamp(map[x, y], 0f, 1f) * (stops - 1);
            int i = Math.Min((int)t, stops - 2 < 0 ? 0 : stops - 2);
            float a = gradient[i, x, y], b = gradient[Math.Min(i + 1, stops - 1), x, y];
            result[x, y] = a + (b - a) * (t - i);
        }
        return result;
    }
}
}
