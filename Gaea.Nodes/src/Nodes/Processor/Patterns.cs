/* The pattern maps the Pattern node draws: parallel lines, engraving ramps, and a grid of squares or dots. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Nodes.Processor;

internal static class Patterns
{
    /// <summary>Position across the stripes, in periods, for stripes turned by direction degrees.</summary>
    private static Map Stripes(Resolution res, int steps, int direction, Func<float, float> profile)
    {
        var map = new Map(res);
        var data = map.Data;
        float a = direction * MathF.PI / 180f, cos = MathF.Cos(a), sin = MathF.Sin(a);
        Parallel.For(0, res.Y, y =>
        {
            for (int x = 0; x < res.X; x++)
            {
                float u = (x * cos + y * sin) / res.X * steps;
                data[y * res.X + x] = profile(u - MathF.Floor(u));
            }
        });
        return map;
    }

    /// <summary>White lines covering size of each of the steps periods.</summary>
    internal static Map Lines(Resolution res, float size, int steps, int direction) =>
        Stripes(res, steps, direction, f => f < size ? 1f : 0f);

    /// <summary>Ramps that rise across each period; the two widths set the rising and falling parts.</summary>
    internal static Map Engraving(Resolution res, float rise, float fall, int steps, int direction) =>
        Stripes(res, steps, direction, f =>
        {
            float r = MathF.Max(rise, 1e-4f), d = MathF.Max(fall, 1e-4f);
            return f < 0.5f ? MathF.Min(1f, f * 2f / r) : MathF.Min(1f, (1f - f) * 2f / d);
        });

    /// <summary>A cell every spacing of the width, each holding a square (or a round dot) of dotSize of the cell.</summary>
    internal static Map Dots(Resolution res, float spacing, float dotSize, bool round)
    {
        var map = new Map(res);
        var data = map.Data;
        float cell = MathF.Max(1f, spacing * res.X), r = dotSize * 0.5f;
        Parallel.For(0, res.Y, y =>
        {
            for (int x = 0; x < res.X; x++)
            {
                float u = x / cell, v = y / cell;
                float du = u - MathF.Floor(u) - 0.5f, dv = v - MathF.Floor(v) - 0.5f;
                bool inside = round ? du * du + dv * dv <= r * r : MathF.Abs(du) <= r && MathF.Abs(dv) <= r;
                data[y * res.X + x] = inside ? 1f : 0f;
            }
        });
        return map;
    }
}
