/* Map operations the Cartographer, Cartography, Outcrops, Rockfield, RockNoise and Volcano nodes call and that stood nowhere else. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Maps values from the range [min, min + range] onto [newMin, newMin + newRange].
    internal static Map Blend(this Map map, float min, float range, float newMin, float newRange)
        => map.Each(v => newMin + (range == 0f ? 0f : (v - min) / range) * newRange);

    // Rounds values down to the given number of levels.
    internal static Map Quantize(this Map map, int levels = 256) => map.Each(v => MathF.Floor(v * levels) / levels);

    // Warps the map along its own surface normals by strength (in 1/256ths of the width) and mixes the warp in by amount.
    internal static Map DomainWarpStrataNormalMapped(this Map map, float strength, float amount = 1f)
    {
        int w = map.Width, h = map.Height;
        var src = map.Data;
        var result = new Map(map.Resolution);
        var dst = result.Data;
        float reach = strength * w / 256f;
        float At(int x, int y) => src[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float gx = (At(x + 1, y) - At(x - 1, y)) * 0.5f * w, gy = (At(x, y + 1) - At(x, y - 1)) * 0.5f * h;
                float len = MathF.Sqrt(gx * gx + gy * gy + 1f);
                float sx = x - gx / len * reach, sy = y - gy / len * reach;
                int x0 = (int)MathF.Floor(sx), y0 = (int)MathF.Floor(sy);
                float fx = sx - x0, fy = sy - y0;
                float top = At(x0, y0) + (At(x0 + 1, y0) - At(x0, y0)) * fx;
                float bottom = At(x0, y0 + 1) + (At(x0 + 1, y0 + 1) - At(x0, y0 + 1)) * fx;
                float warped = top + (bottom - top) * fy;
                dst[y * w + x] = src[y * w + x] + (warped - src[y * w + x]) * amount;
            }
        });
        return result;
    }
}

internal static class Functions
{
    // Builds a square map from the values and rounds them to the given number of levels.
    internal static Map Posterize(float[] data, int levels = 4)
    {
        var result = new Map(new Resolution((int)MathF.Sqrt(data.Length)), (float[])data.Clone());
        return result.Each(v => MathF.Round(v * levels) / levels);
    }

    // Repeats the map count times along each axis, at scale times its size.
    internal static Map Tile(Map map, int count, float scale)
    {
        int w = map.Width, h = map.Height, ow = Math.Max(1, (int)(w * scale)), oh = Math.Max(1, (int)(h * scale));
        var result = new Map(new Resolution(ow, oh));
        var src = map.Data; var dst = result.Data;
        Parallel.For(0, oh, y =>
        {
            int sy = (int)((long)y * count * h / oh % h);
            for (int x = 0; x < ow; x++) dst[y * ow + x] = src[sy * w + (int)((long)x * count * w / ow % w)];
        });
        return result;
    }
}

internal static class ProfileShape
{
    // The fold count of a profile: t places it between the shape's low and high values.
    internal static float Create(float t, float low, float high) => low + (high - low) * t;
}

internal static class Ks
{
    // Variety crack kernels, each a rock-noise tile with its own seed.
    internal static Map[] PrecomputeRockNoiseKernels(int resolution, int variety, int seed)
    {
        int size = Math.Max(16, resolution / 4);
        return Enumerable.Range(0, Math.Max(1, variety)).Select(i => Profiles.Rock(3, size, 0.25f, vh2: seed + i * 31)).ToArray();
    }

    // Sums octaves stamps of the kernels, each tiled across the map at a random scale between size.X and size.Y of the width and a random offset.
    internal static Map RockNoise(int resolution, int variety, int octaves, Float2 size, int seed, Map[] kernels)
    {
        var rng = new Random(seed);
        var result = new Map(new Resolution(resolution));
        var dst = result.Data;
        for (int o = 0; o < octaves; o++)
        {
            var k = kernels[rng.Next(Math.Min(variety, kernels.Length))];
            int kw = k.Width, kh = k.Height;
            var kd = k.Data;
            float s = size.X + (size.Y - size.X) * (float)rng.NextDouble();
            float cell = Math.Max(1f, s * resolution), ox = (float)rng.NextDouble() * kw, oy = (float)rng.NextDouble() * kh;
            Parallel.For(0, resolution, y =>
            {
                int ky = ((int)(y / cell * kh + oy) % kh + kh) % kh;
                for (int x = 0; x < resolution; x++)
                    dst[y * resolution + x] += s * kd[ky * kw + ((int)(x / cell * kw + ox) % kw + kw) % kw];
            });
        }
        return result.Normalize();
    }
}
