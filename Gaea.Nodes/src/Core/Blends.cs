/* Map blending and levelling the nodes call as Blends.*, MapOps.* and MapMath.*: each returns a new map, values combined pixel by pixel. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

internal static class Blends
{
    /// <summary>Takes b where mask is 1 and a where it is 0.</summary>
    internal static Map Blend(Map a, Map b, Map mask) => a.Combine(b, mask);

    /// <summary>Mixes a towards b by the power-weighted difference (mode 2 keeps the higher, others the mean).</summary>
    internal static Map Blend(Map a, Map b, int mode) => a.Zip(b, (x, y) => mode == 2 ? MathF.Max(x, y) : (x + y) * 0.5f);

    internal static Map Difference(Map a, Map b) => a.Zip(b, (x, y) => MathF.Abs(x - y));

    internal static Map Lerp(Map a, Map b, float t) => a.Zip(b, (x, y) => x + (y - x) * t);

    internal static Map Mix(Map a, Map b, float t) => Lerp(a, b, t);

    internal static Map Max(Map a, Map b) => a.Zip(b, MathF.Max);

    internal static Map Min(Map a, Map b) => a.Zip(b, MathF.Min);

    internal static Map Add(Map a, Map b, float strength) => a.Zip(b, (x, y) => x + y * strength);

    /// <summary>Adds b to a and scales the sum back into a's range.</summary>
    internal static Map Combine(Map a, Map b)
    {
        a.GetMinMax(out var min, out var max);
        return a.Zip(b, (x, y) => x + y).Rescale(min, max);
    }
}

internal static class MapOps
{
    internal static Map Normalize(Map map) => map.Copy().Normalize();

    internal static Map AutoLevel(Map map) => map.Copy().Normalize();

    /// <summary>Levels to 0..1, cutting the given share off both ends of the range.</summary>
    internal static Map Autolevel(Map map, float cut)
    {
        map.GetMinMax(out var min, out var max);
        float span = max - min;
        return map.Copy().Remap(min + span * cut, max - span * cut, 0f, 1f).Clamp();
    }

    internal static Map Clamp(Map map, float min, float max) => map.Copy().Clamp(min, max);

    /// <summary>A full mask that falls to zero over the given share of the width at each border.</summary>
    internal static Map Mask(Resolution resolution, float border)
    {
        var map = new Map(resolution);
        map.Clear(1f);
        return map.Fade(Math.Max(1, (int)(border * resolution.X)));
    }

    /// <summary>Raises (level above 0.5) or lowers the midtones: a gamma of log(0.5)/log(level).</summary>
    internal static Map Level(Map map, float level) => map.Copy().MapLevels(1f - Math.Clamp(level, 0.001f, 0.999f));

    internal static Map Soften(Map map) => map.Blur(2f);

    internal static Map Relax(Map map) => map.Blur(1f, 2f);

    /// <summary>Shifts each row sideways in proportion to its height (x) and each column by its width (y), wrapping.</summary>
    internal static Map Shear(Map map, float x, float y)
    {
        int w = map.Width, h = map.Height;
        var result = new Map(map.Resolution, map.NumberOfChannels);
        for (int c = 0; c < map.NumberOfChannels; c++)
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int si = ((i + (int)(x * j / h * w)) % w + w) % w;
                    int sj = ((j + (int)(y / 360f * i / w * h)) % h + h) % h;
                    result[c, i, j] = map[c, si, sj];
                }
        return result;
    }

    /// <summary>Overlay blend of b onto a, then c added.</summary>
    internal static Map Overlay(Map a, Map b, Map c)
    {
        var o = a.Zip(b, (x, y) => x < 0.5f ? 2f * x * y : 1f - 2f * (1f - x) * (1f - y));
        return o.Zip(c, (x, y) => x + y);
    }
}

internal static class MapMath
{
    internal static Map Subtract(Map a, Map b) => a.Zip(b, (x, y) => x - y);

    internal static Map Div(Map a, Map b) => a.Zip(b, (x, y) => y != 0f ? x / y : 0f);

    internal static Map Mult(Map a, Map b) => a.Zip(b, (x, y) => x * y);

    internal static Map Inv(Map map) => map.Copy().Invert();

    internal static Map Normalize(Map map) => map.Copy().Normalize();

    /// <summary>White where a is at least b minus the tolerance, black elsewhere.</summary>
    internal static Map WhiteIfGreaterOrEqual(Map a, Map b, float tolerance) => a.Zip(b, (x, y) => x >= y - tolerance ? 1f : 0f);

    /// <summary>Carves the flow map into the height by depth.</summary>
    internal static Map Seed(Map height, Map flow, float depth) => height.Zip(flow, (x, y) => x - y * depth);

    internal static Map Blend(Map a, Map b) => a.Zip(b, (x, y) => (x + y) * 0.5f);

    /// <summary>Averages the map with itself blurred by the given radius.</summary>
    internal static Map Blend(Map map, int radius) => Blend(map, map.Blur(radius));

    internal static Map Fx(BlendMode mode, float strength, Map a, Map b) => mode switch
    {
        BlendMode.Additive or BlendMode.Add => a.Zip(b, (x, y) => x + y * strength),
        BlendMode.Subtract => a.Zip(b, (x, y) => x - y * strength),
        BlendMode.Multiply => a.Zip(b, (x, y) => x * (1f + (y - 1f) * strength)),
        BlendMode.Max => a.Zip(b, (x, y) => x + (MathF.Max(x, y) - x) * strength),
        BlendMode.Min => a.Zip(b, (x, y) => x + (MathF.Min(x, y) - x) * strength),
        _ => a.Zip(b, (x, y) => x + (y - x) * strength),
    };
}

internal static class Mix
{
    internal static Map Add(Map a, Map b) => a.Zip(b, (x, y) => x + y);

    /// <summary>The sum of a and b, clamped to [min, max].</summary>
    internal static Map Add(Map a, float min, float max) => a.Copy().Clamp(min, max);

    internal static Map Diff(Map a, Map b) => a.Zip(b, (x, y) => x - y);

    internal static Map Power2(Map map) => map.Copy().Each(v => v * v);
}

internal static class Levels
{
    /// <summary>The map scaled to 0..1 (the guide map and the three level points are for colour maps: a height map has one level).</summary>
    internal static Map[] Normalize(Map map, Map? guide, float low, float mid, float high) => [map.Copy().Normalize().MapLevels(mid)];

    internal static Map Normalize(Map map) => map.Copy().Normalize();

    internal static Map Clamp(Map map) => map.Copy().Clamp();

    internal static Map Gamma(Map map, float gamma, float max = 1f) => map.Copy().Each(v => MathF.Pow(Math.Clamp(v / max, 0f, 1f), gamma) * max);
}

internal static class MapFactory
{
    private static Resolution Current => BuildContext.Current?.Resolution ?? new Resolution(1024);

    internal static Map New(float[] data) => data.FromFloat();

    internal static Map FromData(float[] data) => data.FromFloat();

    /// <summary>A zero map at the running build's resolution (colour: three channels).</summary>
    internal static Map CreateBlank(bool color, bool clear) => Zero(new Map(Current, color ? 3 : 1));

    internal static Map CreateEmpty(bool clear) => Zero(new Map(Current, 1));

    private static Map Zero(Map map)
    {
        map.Clear();
        return map;
    }
}

internal static class Balance
{
    /// <summary>The map levelled to 0..1.</summary>
    internal static Map Auto(Map map) => map.Copy().Normalize();

    /// <summary>The map levelled to 0..1, then its top cut at the given share (0..1) and levelled again.</summary>
    internal static Map Auto(Map map, double cut) => MapOps.Autolevel(map.Copy().Normalize(), (float)Math.Clamp(cut, 0.0, 0.49));
}

internal static class MathUtil
{
    internal static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

    /// <summary>A 0..1 value onto [a, b].</summary>
    internal static float Remap(float t, float a, float b) => a + (b - a) * t;
}

internal static class MaskFunctions
{
    internal static Map HeightMask(Map map, float min, float max, float falloff) => map.Altitude(min, max, falloff);

    internal static Map SlopeMask(Map map, float min, float max, float falloff) => map.Steepness(min, max, falloff);

    /// <summary>1 along the edges of the areas at or above level, 0 elsewhere.</summary>
    internal static Map Boundary(Map map, float level)
    {
        int w = map.Width, h = map.Height;
        var result = new Map(map.Resolution);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                bool inside = map[x, y] >= level;
                bool edge = inside && ((x > 0 && map[x - 1, y] < level) || (x < w - 1 && map[x + 1, y] < level) || (y > 0 && map[x, y - 1] < level) || (y < h - 1 && map[x, y + 1] < level));
                result[x, y] = edge ? 1f : 0f;
            }
        return result;
    }

    /// <summary>1 where the slope faces within [min, max] degrees of the azimuth, falling off over falloff degrees.</summary>
    internal static Map AngleMask(Map map, float azimuth, float min, float max, float falloff)
    {
        int w = map.Width, h = map.Height;
        var result = new Map(map.Resolution);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float dx = map[Math.Max(0, x - 1), y] - map[Math.Min(w - 1, x + 1), y];
                float dy = map[x, Math.Max(0, y - 1)] - map[x, Math.Min(h - 1, y + 1)];
                float facing = MathF.Atan2(dy, dx) * 180f / MathF.PI;
                float diff = MathF.Abs(((facing - azimuth) % 360f + 540f) % 360f - 180f);
                float v = diff >= min && diff <= max ? 1f : falloff > 0 ? Math.Clamp(1f - MathF.Min(MathF.Abs(diff - min), MathF.Abs(diff - max)) / falloff, 0f, 1f) : 0f;
                result[x, y] = dx == 0 && dy == 0 ? 0f : v;
            }
        return result;
    }
}

/// <summary>The node library's text resources (node and port names); they are read from its embedded resource table.</summary>
internal static class Lang
{
    private static readonly System.Resources.ResourceManager Resources = new("DalsaTec.Gaea.Nodes.Lang", typeof(Lang).Assembly);

    internal static string Node_Fct => Resources.GetString(nameof(Node_Fct))!;
    internal static string Node_Pattern => Resources.GetString(nameof(Node_Pattern))!;
    internal static string Node_Rck => Resources.GetString(nameof(Node_Rck))!;
    internal static string Resources_Hashmap => Resources.GetString(nameof(Resources_Hashmap))!;
}

internal static class CurvatureTools
{
    internal static Map GetCurvature(Map map, float min, float max, float falloff, CurvatureType type) => Core.SurfaceMasks.GetCurvature(map, min, max, falloff, type);
}

internal static class MapEx
{
    internal static Map Clamp(Map map) => map.Copy().Clamp();
}

internal static class MaskOps
{
    internal static Map Difference(Map a, Map b) => Blends.Difference(a, b);
}

internal static class MaskBlend
{
    /// <summary>The source over the base where the mask is set.</summary>
    internal static Map Process(Map basemap, Map source, Map mask) => Blends.Blend(basemap, source, mask);
}

internal static class Maps
{
    internal static Map Empty(bool clear) => MapFactory.CreateEmpty(clear);

    internal static Map HillShade(Map map, float strength, int octaves) => MapTools.HillShade(map, strength, octaves);
}

internal static class NullMap
{
    internal static Map New(bool color, bool clear) => MapFactory.CreateBlank(color, clear);
}

internal static class Blurs
{
    internal static Map Fast(Map map, float radius) => map.Blur(MathF.Max(1f, radius));
}

internal static class BuildingBlocks
{
    /// <summary>Takes b, scaled by amount, away from a.</summary>
    internal static Map SetMinus(Map a, Map b, float amount) => a.Zip(b, (x, y) => x - y * amount);
}
