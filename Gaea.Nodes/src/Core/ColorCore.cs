/* Colour operations of the colour nodes: a grey map through a colour table (the engine's Cluter), and hue/saturation/lightness shifts. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

internal static class ColorCore
{
    /// <summary>Colours a grey map with a palette spread evenly over 0..1 (the engine's colour ramp).</summary>
    internal static Map Clut(Map gray, Color[] palette) => DalsaTec.Gaea.Engine.Processing.Cluter.ApplyColorRamp(gray, palette);

    /// <summary>Colours a grey map with gradient stops (X, Y, Z the colour, W the position).</summary>
    internal static Map Clut(Map gray, Float4[] stops) => DalsaTec.Gaea.Engine.Processing.Cluter.ApplyGradient(gray, stops);

    /// <summary>Shifts hue (-1..1 is a full turn either way), saturation and lightness (-1..1 each) of a colour map.</summary>
    internal static Map HSL(Map map, float hue, float saturation, float lightness)
    {
        if (map.NumberOfChannels < 3) return map.Copy().Each(v => Math.Clamp(v + lightness, 0f, 1f));
        var result = map.Copy();
        int n = map.Width * map.Height;
        var r = result[0].Data; var gr = result[1].Data; var bl = result[2].Data;
        for (int i = 0; i < n; i++)
        {
            float max = MathF.Max(r[i], MathF.Max(gr[i], bl[i])), min = MathF.Min(r[i], MathF.Min(gr[i], bl[i]));
            float l = (max + min) / 2f, d = max - min, h = 0f, s = 0f;
            if (d > 0f)
            {
                s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
                h = max == r[i] ? (gr[i] - bl[i]) / d + (gr[i] < bl[i] ? 6f : 0f) : max == gr[i] ? (bl[i] - r[i]) / d + 2f : (r[i] - gr[i]) / d + 4f;
                h /= 6f;
            }
            h = ((h + hue) % 1f + 1f) % 1f;
            s = Math.Clamp(s * (1f + saturation), 0f, 1f);
            l = Math.Clamp(l + lightness * (lightness > 0 ? 1f - l : l), 0f, 1f);
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s, p = 2f * l - q;
            r[i] = Channel(p, q, h + 1f / 3f); gr[i] = Channel(p, q, h); bl[i] = Channel(p, q, h - 1f / 3f);
        }
        return result;
    }

    private static float Channel(float p, float q, float t)
    {
        t = (t % 1f + 1f) % 1f;
        return t < 1f / 6f ? p + (q - p) * 6f * t : t < 0.5f ? q : t < 2f / 3f ? p + (q - p) * (2f / 3f - t) * 6f : p;
    }
}
