/* Map operations the Cliffs share of the nodes call and the tree held nowhere: the cellular pattern, flood fills, per-pixel expressions. */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Evaluates the expression per pixel over a, b, c (0 where a map is missing) and x, y; returns the error text, or null on success.
    internal static string Evaluate(this Map a, string expression, out Map result, Map b, Map c, Map.Opt opt)
    {
        var res = opt != null && opt.ForceResolution.X > 0 ? opt.ForceResolution : a.Resolution;
        bool normalized = opt?.NormalizedCoordinates == true;
        float[] fa = Fit(a), fb = Fit(b), fc = Fit(c);
        var output = new Map(res);
        var data = output.Data;
        try
        {
            Parallel.For(0, res.Y, () => new Jace.CalculationEngine(), (y, _, calc) =>
            {
                for (int x = 0; x < res.X; x++)
                {
                    int i = y * res.X + x;
                    calc.AddConstant("a", fa?[i] ?? 0f);
                    calc.AddConstant("b", fb?[i] ?? 0f);
                    calc.AddConstant("c", fc?[i] ?? 0f);
                    calc.AddConstant("x", normalized ? x / (float)Math.Max(res.X - 1, 1) : x);
                    calc.AddConstant("y", normalized ? y / (float)Math.Max(res.Y - 1, 1) : y);
                    data[i] = (float)calc.Calculate(expression);
                }
                return calc;
            }, _ => { });
        }
        catch (Exception e)
        {
            result = null;
            return (e is AggregateException ae ? ae.Flatten().InnerException ?? e : e).Message;
        }
        result = output;
        return null;

        float[] Fit(Map m) => m == null ? null : (m.Resolution.X == res.X && m.Resolution.Y == res.Y ? m : Transformer.Resize(m, res)).Data;
    }

    // Labels the 4-connected regions of values in [min, max] (and where the constraint, if any, is above 0.5), neighbours joining while they differ by at most tolerance; -1 elsewhere.
    internal static int[] LabelRegions(float[] v, int w, float min, float max, float tolerance, float[] constrain, out int count)
    {
        var label = new int[v.Length];
        Array.Fill(label, -1);
        count = 0;
        var stack = new Stack<int>();
        for (int s = 0; s < v.Length; s++)
        {
            if (label[s] >= 0 || !Inside(s)) continue;
            label[s] = count;
            stack.Push(s);
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % w;
                if (x > 0) Join(i, i - 1);
                if (x < w - 1) Join(i, i + 1);
                if (i >= w) Join(i, i - w);
                if (i + w < v.Length) Join(i, i + w);
            }
            count++;
        }
        return label;

        bool Inside(int i) => v[i] >= min && v[i] <= max && (constrain == null || constrain[i] > 0.5f);
        void Join(int from, int to)
        {
            if (label[to] >= 0 || !Inside(to) || MathF.Abs(v[to] - v[from]) > tolerance) return;
            label[to] = label[from];
            stack.Push(to);
        }
    }

    // A repeatable 0..1 value for one region and slot of a seed.
    internal static float RegionRandom(int seed, int region, int slot) => new Random(HashCode.Combine(seed, region, slot)).NextSingle();
}

/// <summary>The Cellular node's pattern: the cellular generator of Core/NoiseFields.cs as a map.</summary>
internal static class CellularNoise
{
    internal static Map Generate(int resolution, float size, int density, float jitter, int distanceMetric, float metricMorph, float axesJitter, float clustering, float anisotropy, int distanceFunction, int seed) =>
        MapFactory.New(Core.NoiseFields.Cellular(resolution, size, density, jitter, distanceMetric, metricMorph, axesJitter, clustering, anisotropy, distanceFunction, seed));
}

/// <summary>The FloodFill node's fills: regions found by MapTools.LabelRegions.</summary>
internal static class Kernels
{
    internal static class FloodFillMask
    {
        internal struct Settings
        {
            public float Direction, Min, Max, Tolerance, AngularJitter;
            public int Seed;
        }

        // Item1: per region a 0..1 ramp along Direction (degrees, turned per region by up to AngularJitter); Item2: 1 where a region was filled.
        internal static void Run(Settings s, (Map, Map) inputs, ref (Map, Map) result)
        {
            var input = inputs.Item1;
            int w = input.Resolution.X;
            var label = MapTools.LabelRegions(input.Data, w, s.Min, s.Max, s.Tolerance, inputs.Item2?.Data, out int count);
            var cos = new float[count];
            var sin = new float[count];
            var low = new float[count];
            var high = new float[count];
            Array.Fill(low, float.MaxValue);
            Array.Fill(high, float.MinValue);
            for (int r = 0; r < count; r++)
            {
                float angle = (s.Direction + (MapTools.RegionRandom(s.Seed, r, 0) - 0.5f) * s.AngularJitter) * MathF.PI / 180f;
                cos[r] = MathF.Cos(angle);
                sin[r] = MathF.Sin(angle);
            }
            for (int i = 0; i < label.Length; i++)
            {
                int r = label[i];
                if (r < 0) continue;
                float p = (i % w) * cos[r] + (i / w) * sin[r];
                low[r] = MathF.Min(low[r], p);
                high[r] = MathF.Max(high[r], p);
            }
            var profile = new Map(input.Resolution, 1, 0f);
            var mask = new Map(input.Resolution, 1, 0f);
            for (int i = 0; i < label.Length; i++)
            {
                int r = label[i];
                if (r < 0) continue;
                float p = (i % w) * cos[r] + (i / w) * sin[r];
                profile.Data[i] = high[r] > low[r] ? (p - low[r]) / (high[r] - low[r]) : 1f;
                mask.Data[i] = 1f;
            }
            result = (profile, mask);
        }

        internal static void Run(Settings s, Map input, out Map result)
        {
            (Map, Map) maps = default;
            Run(s, (input, null), ref maps);
            result = maps.Item1;
        }
    }

    internal static class FloodFillColor
    {
        internal struct Settings
        {
            public float Min, Max, Tolerance, Hue, Saturation, Value;
            public ColorSource ColorSource;
            public Vector3 SolidColor;
            public uint Seed;
        }

        // Each region in one colour (solid, random, the source at its centre, or the source's mean over it), varied per region in hue, saturation and value; black outside.
        internal static void Run(Settings s, (Map, Map) inputs, out Map result)
        {
            var input = inputs.Item1;
            var source = inputs.Item2 ?? input;
            int w = input.Resolution.X, seed = (int)s.Seed;
            var label = MapTools.LabelRegions(input.Data, w, s.Min, s.Max, s.Tolerance, null, out int count);
            var sum = new Vector3[count];
            var centre = new Vector2[count];
            var size = new int[count];
            for (int i = 0; i < label.Length; i++)
            {
                int r = label[i];
                if (r < 0) continue;
                sum[r] += Sample(i);
                centre[r] += new Vector2(i % w, i / w);
                size[r]++;
            }
            var colors = new Vector3[count];
            for (int r = 0; r < count; r++)
            {
                var c = centre[r] / size[r];
                Vector3 color = s.ColorSource switch
                {
                    ColorSource.Solid => s.SolidColor,
                    ColorSource.Random => new Vector3(MapTools.RegionRandom(seed, r, 1), MapTools.RegionRandom(seed, r, 2), MapTools.RegionRandom(seed, r, 3)),
                    ColorSource.Center => Sample((int)MathF.Round(c.Y) * w + (int)MathF.Round(c.X)),
                    _ => sum[r] / size[r]
                };
                colors[r] = Vary(color, r);
            }
            result = new Map(input.Resolution, 3, 0f);
            for (int i = 0; i < label.Length; i++)
            {
                if (label[i] < 0) continue;
                var c = colors[label[i]];
                result[0].Data[i] = c.X;
                result[1].Data[i] = c.Y;
                result[2].Data[i] = c.Z;
            }

            Vector3 Sample(int i) => source.NumberOfChannels >= 3
                ? new Vector3(source[0].Data[i], source[1].Data[i], source[2].Data[i])
                : new Vector3(source.Data[i]);

            Vector3 Vary(Vector3 rgb, int r)
            {
                float max = MathF.Max(rgb.X, MathF.Max(rgb.Y, rgb.Z)), min = MathF.Min(rgb.X, MathF.Min(rgb.Y, rgb.Z)), d = max - min;
                float h = d == 0f ? 0f : max == rgb.X ? 60f * ((rgb.Y - rgb.Z) / d % 6f) : max == rgb.Y ? 60f * ((rgb.Z - rgb.X) / d + 2f) : 60f * ((rgb.X - rgb.Y) / d + 4f);
                float sat = max == 0f ? 0f : d / max;
                h = ((h + (MapTools.RegionRandom(seed, r, 4) - 0.5f) * 360f * s.Hue) % 360f + 360f) % 360f;
                sat = Math.Clamp(sat + (MapTools.RegionRandom(seed, r, 5) - 0.5f) * s.Saturation, 0f, 1f);
                float v = Math.Clamp(max + (MapTools.RegionRandom(seed, r, 6) - 0.5f) * s.Value, 0f, 1f);
                return new Vector3(Channel(5f), Channel(3f), Channel(1f));

                float Channel(float n)
                {
                    float k = (n + h / 60f) % 6f;
                    return v - v * sat * Math.Clamp(MathF.Min(k, 4f - k), 0f, 1f);
                }
            }
        }
    }
}
