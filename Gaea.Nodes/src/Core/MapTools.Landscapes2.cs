/* Map operations that Landscapes (Canyon, Craterfield), Surfaces, Sea, Render and Mesher call and that stood nowhere in the tree. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // In place: each value becomes 1 minus its slope levelled to 0..1, so flats are 1 and the steepest cliffs 0.
    internal static Map Cliffs_Invert(this Map map)
    {
        int w = map.Width, h = map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            var slope = SlopeOf(d, w, h);
            float max = MathF.Max(slope.Max(), 1e-6f);
            for (int i = 0; i < slope.Length; i++) d[i] = 1f - slope[i] / max;
        }
        return map;
    }

    // In place: no value stands above the highest of its four neighbours (single-pixel spikes are cut down).
    internal static Map RemoveOverhangs(this Map map)
    {
        int w = map.Width, h = map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            var src = (float[])d.Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float top = MathF.Max(MathF.Max(src[y * w + Math.Max(x - 1, 0)], src[y * w + Math.Min(x + 1, w - 1)]),
                        MathF.Max(src[Math.Max(y - 1, 0) * w + x], src[Math.Min(y + 1, h - 1) * w + x]));
                    d[y * w + x] = MathF.Min(src[y * w + x], top);
                }
        }
        return map;
    }
}

internal static partial class Noises
{
    // One octave of simplex noise levelled to 0..height.
    internal static Map Simplex(Resolution resolution, float height = 1f, int seed = 0) =>
        Core.Generators.Noise(resolution.X, 0.5f, 1, 0.5f, PerlinNoiseType.FBM, seed, NoiseWarpType.None, 0f, 0f, 1, 1f, 1f, default, default, default) * height;
}

internal static class ColorMaps
{
    // A flat pale-ice colour map at the build resolution (the Sea preview of a terrain wholly under the sea).
    internal static Map Arctic() => new Map(BuildOrchestrator.CurrentContext.Resolution, 3, new[] { 0.86f, 0.92f, 0.96f });
}

internal static class Merge
{
    // Per pixel the layer whose guide value is the higher wins: b where the guide is above its midrange, a elsewhere.
    internal static Map Execute(Map a, Map b, Map guide, BlendType type)
    {
        guide.GetMinMax(out float min, out float max);
        float mid = (min + max) * 0.5f;
        return a.Combine(b, guide.Copy().Each(v => v > mid ? 1f : 0f));
    }
}

internal static partial class Profiles
{
    // A copy in which every strict 3 x 3 peak is also written into its eight neighbours, so a coarser mesh still samples it.
    internal static Map PeakPreserve(Map map)
    {
        var result = map.Copy();
        int w = map.Width, h = map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            float[] d = map[c].Data, r = result[c].Data;
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    float v = d[y * w + x];
                    bool peak = true;
                    for (int j = -1; j <= 1 && peak; j++)
                        for (int i = -1; i <= 1; i++)
                            if ((i != 0 || j != 0) && d[(y + j) * w + x + i] >= v) { peak = false; break; }
                    if (!peak) continue;
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++) r[(y + j) * w + x + i] = MathF.Max(r[(y + j) * w + x + i], v);
                }
        }
        return result;
    }
}

internal static partial class Profiles
{
    // Rock noise: cellular cracks (second minus first cell distance) of cells size wide, octave after octave frequency-weighted and
    // ClusterScale-jittered until the cells are a pixel; Anisotropy stretches them, SharpScale sharpens the cracks, relief mixes in
    // the plain cell distance; the sum is levelled to 0..height and final added.
    internal static Map Rock(int octaves, int resolution, float size, float SharpScale = 0.5f, float ClusterScale = 0.5f, float Anisotropy = 0f,
        float height = 1f, float relief = 0f, float final = 0f, float frequency = 0.5f, int vh2 = 0)
    {
        var layers = new List<(FastNoiseLite Cracks, FastNoiseLite Cells, float Weight)>();
        float f = 1f / MathF.Max(size, 1e-3f), weight = 1f;
        for (int o = 0; o < octaves && f < resolution; o++, f *= 2f, weight *= frequency)
        {
            var cracks = new FastNoiseLite(vh2 + o);
            cracks.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            cracks.SetFrequency(f);
            cracks.SetJitter(0.5f + ClusterScale * 0.5f);
            cracks.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
            var cells = new FastNoiseLite(vh2 + o);
            cells.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            cells.SetFrequency(f);
            cells.SetJitter(0.5f + ClusterScale * 0.5f);
            layers.Add((cracks, cells, weight));
        }
        var map = new Map(new Resolution(resolution));
        var d = map.Data;
        float stretch = 1f + Anisotropy * 4f, sharp = MathF.Pow(4f, -SharpScale);
        Parallel.For(0, resolution, y =>
        {
            for (int x = 0; x < resolution; x++)
            {
                float u = (float)x / resolution, v = (float)y / resolution * stretch, sum = 0f;
                foreach (var (cracks, cells, w) in layers)
                    sum += w * (MathF.Pow(MathF.Abs(cracks.GetNoise(u, v)), sharp) * (1f - relief) + MathF.Abs(cells.GetNoise(u, v)) * relief);
                d[y * resolution + x] = sum;
            }
        });
        return map.Normalize().Each(value => value * height + final);
    }
}

internal static class FieldSolver
{
    // Screened Poisson solve by Jacobi sweeps: the field stays near source (by weight) while taking the Laplacian of guide
    // (times guideScale); a mask limits the change to where it is set; step is the stencil reach in pixels, wrap joins
    // opposite edges, sweeps stop after iterations or once no value moves more than tolerance; offset is added at the end.
    internal static float[] Solve(float[] source, float[] guide, float[]? mask, int resolution, float weight, float guideScale, float offset, bool wrap, int step, float tolerance, int iterations)
    {
        int n = resolution, s = Math.Max(1, step);
        int At(int x, int y) => wrap ? ((y % n + n) % n) * n + (x % n + n) % n : Math.Clamp(y, 0, n - 1) * n + Math.Clamp(x, 0, n - 1);
        var laplace = new float[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                laplace[y * n + x] = guideScale * (guide[At(x - s, y)] + guide[At(x + s, y)] + guide[At(x, y - s)] + guide[At(x, y + s)] - 4f * guide[y * n + x]);
        var field = (float[])source.Clone();
        var next = new float[n * n];
        for (int it = 0; it < iterations; it++)
        {
            float change = 0f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    int i = y * n + x;
                    float solved = (weight * source[i] + field[At(x - s, y)] + field[At(x + s, y)] + field[At(x, y - s)] + field[At(x, y + s)] - laplace[i]) / (weight + 4f);
                    next[i] = mask == null ? solved : source[i] + (solved - source[i]) * Math.Clamp(mask[i], 0f, 1f);
                    change = MathF.Max(change, MathF.Abs(next[i] - field[i]));
                }
            (field, next) = (next, field);
            if (change <= tolerance) break;
        }
        for (int i = 0; i < field.Length; i++) field[i] += offset;
        return field;
    }
}
