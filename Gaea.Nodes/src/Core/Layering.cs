/* The sandstone stratification the Sandstone and Cliffs nodes call: bands of random hardness along planes tilted towards a direction and warped by chaos, worn pass by pass into terraces. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class Layering
{
    // Output 0 is the terraced map, output 1 each pixel's band hardness (0..1); progress counts Global.NodeID up to Global.PassTweaks.
    internal static Map[] Stratify(Map map, int passes, int iterations, float spacing, float intensity, float convexity, float tilt, int direction, float chaos, int seed, bool chipped, float chipping)
    {
        int w = map.Width, h = map.Height;
        var result = map.Copy();
        var layers = new Map(map.Resolution);
        float[] r = result[0].Data, l = layers[0].Data;
        map.GetMinMax(out float min, out float max);
        float range = MathF.Max(max - min, 1e-6f), cos = MathF.Cos(direction * MathF.PI / 180f), sin = MathF.Sin(direction * MathF.PI / 180f);
        // Negative convexity bulges the risers out (convex), positive lets them sag (concave).
        float exponent = MathF.Pow(3f, convexity);
        var rand = new XorShift64Star(seed);
        for (int p = 0; p < passes; p++)
        {
            // Each band is at least spacing of the range thick, at most twice that.
            var floors = new List<float> { min - range };
            var hardness = new List<float>();
            while (floors[^1] < max + range)
            {
                floors.Add(floors[^1] + range * MathF.Max(spacing, 0.01f) * (1f + rand.NextFloat()));
                hardness.Add(rand.NextFloat());
            }
            var noise = Noises.Simplex(map.Resolution, 1f, seed + p)[0].Data;
            Global.NodeID += 2;
            for (int it = 0; it < iterations; it++)
            {
                Parallel.For(0, h, y =>
                {
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        float plane = ((x / (float)w - 0.5f) * cos + (y / (float)h - 0.5f) * sin) * tilt * range + (noise[i] - 0.5f) * chaos * range;
                        float s = r[i] + plane;
                        int k = floors.BinarySearch(s);
                        k = Math.Clamp(k < 0 ? ~k - 1 : k, 0, hardness.Count - 1);
                        float bottom = floors[k], top = floors[k + 1], t = Math.Clamp((s - bottom) / (top - bottom), 0f, 1f);
                        // Chipped hard bands keep a sharp riser over the chipping share of the band; the others follow the convexity curve.
                        float riser = chipped && hardness[k] > 0.5f ? Math.Clamp((t - 1f + chipping) / MathF.Max(chipping, 1e-3f), 0f, 1f) : MathF.Pow(t, exponent);
                        // Soft bands wear faster into the terrace below them.
                        r[i] += (bottom + (top - bottom) * riser - plane - r[i]) * intensity * (1f - hardness[k] * 0.5f) / iterations;
                        l[i] = hardness[k];
                    }
                });
                Global.NodeID++;
                Logger.SetProgress(Global.PassTweaks > 0 ? (float)Global.NodeID / Global.PassTweaks : 1f);
            }
        }
        return [result, layers];
    }
}
