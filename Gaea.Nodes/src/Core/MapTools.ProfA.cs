/* Map operations the Profiles, Scree, Simulations, Lake, Trees and Unreal nodes call and that stood nowhere else. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // The eroded height of a classic erosion pass with its default settings.
    internal static Map Erosion(this Map map) => Erosions.Classic(map)[0];

    // Sets every value below the terrain's sea level to value.
    internal static Map SetSea(this Map map, float value) { float sea = Session.Terrain.SeaLevel; return map.Each(v => v < sea ? value : v); }

    // Raises the sea floor to the terrain's sea level, so the heights carry the sea surface.
    internal static Map ApplySea(this Map map) { float sea = Session.Terrain.SeaLevel; return map.Each(v => MathF.Max(v, sea)); }

    // Warps the map along its own slopes by intensity.
    internal static Map Warp(this Map map, float intensity) => SlopeBlurCore.Warp(map, map, intensity);
}

// A directional slope mask: where the terrain rises toward the angle, shaped by a polynomial of the given degree.
internal class PolynomialMask
{
    private readonly Resolution resolution;
    internal Map Result { get; private set; }

    internal PolynomialMask(Resolution resolution) => this.resolution = resolution;

    // Height difference across radius pixels along angle (degrees), times strength, mapped to 0..1 and raised to degree.
    internal void PolynomialGradient(Map map, int degree, int radius, float strength, float angle)
    {
        int w = map.Width, h = map.Height;
        var src = map.Data;
        Result = new Map(resolution);
        var dst = Result.Data;
        float dx = MathF.Cos(angle * MathF.PI / 180f) * Math.Max(1, radius), dy = MathF.Sin(angle * MathF.PI / 180f) * Math.Max(1, radius);
        float At(float x, float y) => src[Math.Clamp((int)MathF.Round(y), 0, h - 1) * w + Math.Clamp((int)MathF.Round(x), 0, w - 1)];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float t = Math.Clamp(0.5f + (At(x + dx, y + dy) - At(x - dx, y - dy)) * strength * 0.5f, 0f, 1f);
                dst[y * w + x] = MathF.Pow(t, Math.Max(1, degree));
            }
        });
    }
}

// The simple water fill of the Lake node.
internal static class WaterSim
{
    internal static class Wrappers
    {
        internal sealed class SimpleOceanLakeOptions
        {
            internal Resolution Resolution { get; set; }
            internal int X { get; set; }
            internal int Y { get; set; }
            internal float WaterLevel { get; set; }
            internal bool Enabled { get; set; }
        }

        // Flood fill from (X, Y) over every connected pixel below the seed height plus WaterLevel: (filled height, lake mask, rivers, depth).
        internal static void SimpleOceanLake(SimpleOceanLakeOptions o, Map map, ref (Map, Map, Map, Map) result)
        {
            int w = map.Width, h = map.Height;
            var src = map.Data;
            var filled = map.Copy(); var lakes = new Map(o.Resolution); var rivers = new Map(o.Resolution); var depth = new Map(o.Resolution);
            int sx = Math.Clamp(o.X, 0, w - 1), sy = Math.Clamp(o.Y, 0, h - 1);
            float level = src[sy * w + sx] + o.WaterLevel;
            var seen = new bool[w * h];
            var queue = new Queue<int>();
            if (o.Enabled) { queue.Enqueue(sy * w + sx); seen[sy * w + sx] = true; }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue(), x = i % w, y = i / w;
                filled.Data[i] = level; lakes.Data[i] = 1f; depth.Data[i] = level - src[i];
                foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                {
                    int n = ny * w + nx;
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h || seen[n] || src[n] >= level) continue;
                    seen[n] = true; queue.Enqueue(n);
                }
            }
            result = (filled, lakes, rivers, depth);
        }
    }
}

internal static partial class MapTools
{
    // Protects the range: a result that left [0, 1] is levelled back into it, one inside is kept.
    internal static Map AltitudeRangeFactor(this Map map)
    {
        GetMinMax(map, out float min, out float max);
        return min < 0f || max > 1f ? map.Normalize() : map;
    }

    // Terrace core: octaves of steps (macro octaves shaped by shape, finer ones by microShape), jittered per layer by thickness/hardness; tectonics gets the top strata layer.
    internal static Map FractalTerrace(this Map map, int res, float spacing, int octaves, float intensity, int seed, float shape, float microShape,
        int macroOctaves, float character, float thicknessUniformity, float hardnessUniformity, Map tectonics, float strataDetails)
    {
        var result = map.Copy();
        var d = result.Data; var t = tectonics.Data;
        int n = Math.Min(d.Length, res * res);
        var rng = new Random(seed);
        float step = Math.Max(spacing, 1e-4f), weight = intensity;
        float Hash(int k, int o) => (float)(((uint)(k * 73856093 ^ o * 19349663 ^ seed * 83492791) % 10007) / 10007.0);
        for (int o = 0; o < octaves; o++)
        {
            float sh = o < macroOctaves ? shape : microShape, phase = (float)rng.NextDouble(), w = o < macroOctaves ? weight : weight * strataDetails;
            float s = step * (thicknessUniformity + (1f - thicknessUniformity) * (0.5f + (float)rng.NextDouble()));
            Parallel.For(0, n, i =>
            {
                float v = d[i] / s + phase; int k = (int)MathF.Floor(v);
                float hard = 1f + 8f * (sh + 0.1f) * (hardnessUniformity + (1f - hardnessUniformity) * Hash(k, o));
                d[i] += ((k + MathF.Pow(v - k, hard) - phase) * s - d[i]) * w;
                if (o == 0) t[i] = Hash(k, o);
            });
            step *= 0.5f; weight *= 0.5f + 0.5f * character;
        }
        return result;
    }
}

// The array helpers the Profiles shaper calls (flat square arrays, count = side length).
internal sealed class MathMethods
{
    // The detail of a over b: a - b.
    internal float[] Lerp(float[] a, float[] b, int count) { var r = new float[a.Length]; for (int i = 0; i < r.Length; i++) r[i] = a[i] - b[i]; return r; }
    internal void Multiply(float[] a, float factor, int count) { for (int i = 0; i < a.Length; i++) a[i] *= factor; }
    internal float[] Add(float[] a, float[] b, int count) { var r = new float[a.Length]; for (int i = 0; i < r.Length; i++) r[i] = a[i] + b[i]; return r; }
}

// Shapes source heights toward the eroded ones: influence blends, radius > 0 smooths the change, clamp keeps [0, 1].
internal static class HeightShape
{
    internal static float[] OnShape(float[] source, float[] shaped, float influence, int radius, bool clamp)
    {
        var diff = new float[source.Length];
        for (int i = 0; i < diff.Length; i++) diff[i] = shaped[i] - source[i];
        if (radius > 0) diff = new DalsaTec.Gaea.Engine.Processing.BGBlur().Blur(diff, (int)MathF.Sqrt(diff.Length), radius, 1);
        for (int i = 0; i < diff.Length; i++) diff[i] = clamp ? Math.Clamp(source[i] + diff[i] * influence, 0f, 1f) : source[i] + diff[i] * influence;
        return diff;
    }
}
