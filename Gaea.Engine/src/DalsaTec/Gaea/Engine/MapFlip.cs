namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Whole-map value operations the build, export and lighting code call: flip, clamp, NaN removal,
/// extents, linear remap, gamma and auto levels. Each works on every channel.
/// </summary>
internal static class MapFlip
{
    /// <summary>Flips the map vertically (row y becomes row height-1-y) into a new map.</summary>
    internal static Map byy(Map map)
    {
        var result = new Map(map.Resolution, map.NumberOfChannels);
        int w = map.Resolution.X, h = map.Resolution.Y;
        for (int c = 0; c < map.NumberOfChannels; c++)
            for (int y = 0; y < h; y++)
                Array.Copy(map[c].Data, y * w, result[c].Data, (h - 1 - y) * w, w);
        return result;
    }

    internal static Map Clamp(Map map) => Apply(map, v => Math.Clamp(v, 0f, 1f));

    internal static Map RemoveNans(Map map) => Apply(map, v => float.IsNaN(v) ? 0f : v);

    /// <summary>Inverts every value in place (1 - value).</summary>
    internal static Map Invert(Map map) => Apply(map, v => 1f - v);

    internal static Map Gamma(Map map, float gamma) => Apply(map, v => MathF.Pow(v, gamma));

    internal static void GetExtents(Map map, out float max, out float min)
    {
        max = float.MinValue;
        min = float.MaxValue;
        for (int c = 0; c < map.NumberOfChannels; c++)
            foreach (var v in map[c].Data)
            {
                if (v > max) max = v;
                if (v < min) min = v;
            }
    }

    /// <summary>Maps [min, max] linearly onto [newMin, newMax]; a flat map becomes newMin.</summary>
    internal static Map Remap(Map map, float max, float min, float newMax, float newMin)
    {
        float ratio = max != min ? (newMax - newMin) / (max - min) : 0f;
        return Apply(map, v => (v - min) * ratio + newMin);
    }

    /// <summary>Stretches the map's own value range to [0, 1].</summary>
    internal static Map AutoLevels(Map map)
    {
        GetExtents(map, out var max, out var min);
        return Remap(map, max, min, 1f, 0f);
    }

    private static Map Apply(Map map, Func<float, float> f)
    {
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            for (int i = 0; i < d.Length; i++) d[i] = f(d[i]);
        }
        return map;
    }
}
