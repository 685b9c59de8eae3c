/* Map operations the CliffsB share of the nodes call and the tree held nowhere: shatter, seamless tiling, easing, wind exposure, pass chaining. */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx.Animation;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Breaks the map in place into `shatters` seeded Voronoi pieces; a `coverage` share of them is tilted and lifted by up to `size`.
    internal static Map Shatter(this Map map, int shatters, float size, float coverage, int seed)
    {
        var rng = new Random(seed);
        int n = Math.Max(1, shatters), w = map.Width, h = map.Height;
        var points = new Vector2[n];
        var tilts = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            points[i] = new Vector2(rng.NextSingle() * w, rng.NextSingle() * h);
            bool broken = rng.NextSingle() < coverage;
            tilts[i] = broken ? new Vector3(rng.NextSingle() - 0.5f, rng.NextSingle() - 0.5f, (rng.NextSingle() - 0.5f) * 0.2f) * size : Vector3.Zero;
        }
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int k = 0;
                float best = float.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    float d = Vector2.DistanceSquared(points[i], new Vector2(x, y));
                    if (d < best) { best = d; k = i; }
                }
                float offset = tilts[k].X * (x - points[k].X) / w + tilts[k].Y * (y - points[k].Y) / h + tilts[k].Z;
                for (int c = 0; c < map.NumberOfChannels; c++) map[c].Data[y * w + x] += offset;
            }
        });
        return map;
    }

    // Repeats the map tiles × tiles times in a new map of the same size, mirroring every other tile so the joins are seamless, scaled by height.
    internal static Map SeamlessAssimilate(this Map map, int tiles, float height)
    {
        int t = Math.Max(1, tiles), w = map.Width, h = map.Height;
        var result = new Map(map.Resolution, map.NumberOfChannels);
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            float[] src = map[c].Data, dst = result[c].Data;
            Parallel.For(0, h, y =>
            {
                int ly = y * t % h, sy = (y * t / h) % 2 == 1 ? h - 1 - ly : ly;
                for (int x = 0; x < w; x++)
                {
                    int lx = x * t % w, sx = (x * t / w) % 2 == 1 ? w - 1 - lx : lx;
                    dst[y * w + x] = src[sy * w + sx] * height;
                }
            });
        }
        return result;
    }

    // Thermal shaping of the map with the given influence.
    internal static Map ThermalImpl(this Map map, float amount) => Profiles.ThermalShaper(map, amount);

    // A copy with pixel steps smoothed out over a radius of `amount` pixels.
    internal static Map Unpixelize(this Map map, float amount) => map.Blur(amount);

    // A mesh of the heightfield, one vertex per pixel, over the session terrain's size.
    internal static NativeBindings.MeshPort.MeshHandle ToMesh(this Map map) => NativeBindings.MeshPort.HeightmapToMesh(map);

    // Moves each value (taken in 0..1) toward its eased value by amount (0 keeps the map, 1 applies the curve fully), in place.
    internal static Map ApplyEasing(this Map map, Easing easing, float amount) =>
        map.Each(v => v + (EasingFunctions.Apply(easing, Math.Clamp(v, 0f, 1f)) - v) * amount);

    // Colours the mask with the positive values of `positive` laid over it toward white; the mask alone when there are none.
    internal static Map ColorMapPositive(this Map mask, Map positive) =>
        positive == null ? mask : mask.Zip(positive, (m, p) => m + (1 - m) * Math.Clamp(p, 0f, 1f));
}

internal static partial class Noises
{
    // Billow shaping of a 0..1 value: folded about 0.5 and squared.
    internal static float QuadBillow(float v)
    {
        float b = MathF.Abs(2 * v - 1);
        return b * b;
    }
}

// Exposure of a heightfield to a wind blowing from a direction: 0.5 on flat ground, toward 1 on slopes facing the wind, toward 0 in their lee.
internal sealed class Directional
{
    private readonly Resolution resolution;
    private Map result;

    internal Directional(Resolution resolution) => this.resolution = resolution;

    // Computes the exposure of height to a wind from `direction` degrees; `falloff` is the height step per pixel that counts as steep, `shape` shapes the result.
    internal void Execute(Map height, Func<float, float> shape, RidgeType ridge, float falloff, float direction)
    {
        var h = height.Resolution.X == resolution.X && height.Resolution.Y == resolution.Y ? height : DalsaTec.Gaea.Engine.Utilities.Transformer.Resize(height, resolution);
        int w = resolution.X, ht = resolution.Y;
        float rad = direction * MathF.PI / 180f, dx = MathF.Cos(rad), dy = MathF.Sin(rad);
        float gain = w / Math.Max(falloff * 10f, 1e-3f);
        result = new Map(resolution);
        var d = result.Data;
        var hd = h[0].Data;
        Parallel.For(0, ht, y =>
        {
            for (int x = 0; x < w; x++)
            {
                var (gx, gy) = MapTools.Diff(hd, w, ht, x, y);
                gx *= 0.5f;
                gy *= 0.5f;
                // A slope rising against the wind (gradient opposite to the wind's travel) faces it.
                float facing = -(gx * dx + gy * dy) * gain;
                float v = 0.5f + 0.5f * MathF.Tanh(facing);
                d[y * w + x] = ridge == RidgeType.SharpRidge ? shape(v) : v;
            }
        });
    }

    // The last exposure computed, stretched to 0..1 when normalize is set.
    internal Map Execute(bool normalize) => normalize ? MapFlip.AutoLevels(result.Copy()) : result.Copy();
}

// Whole-map passes as steps: each returns the processed map.
internal static class Smooth
{
    internal static Map Execute(Map map) => map.Blur(1f);
}

internal static class Clamp
{
    internal static Map Execute(Map map) => MapFlip.Clamp(map);
}

internal static class Invert
{
    internal static Map Execute(Map map) => MapFlip.Invert(map);
}

// Carries a working map through a chain of passes, releasing each intermediate a pass supersedes.
internal static class Combiner
{
    internal static Map ApplyErosion(Map map, Map eroded) => Replace(map, eroded);

    internal static Map ApplyWarp(Map map, Map warped) => Replace(map, warped);

    private static Map Replace(Map map, Map next)
    {
        if (!ReferenceEquals(map, next)) map.Dispose();
        return next;
    }
}
