/* Two-map blends the terrain nodes call as Core.Blend.*: each returns a new map. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class Blend
{
    internal static Map Max(Map a, Map b) => a.Zip(b, MathF.Max);

    /// <summary>Keeps the higher surface of the two.</summary>
    internal static Map Merge(Map a, Map b) => a.Zip(b, MathF.Max);

    internal static Map Mask(Map source, Map mask) => source.Zip(mask, (s, m) => s * m);

    /// <summary>Raises the source by the noise times amount.</summary>
    internal static Map Displace(Map source, Map noise, float amount) => source.Zip(noise, (s, n) => s + n * amount);

    /// <summary>Moves a towards b by strength, then adds offset.</summary>
    internal static Map LcrBlend(Map a, Map b, float strength, float offset) => a.Zip(b, (x, y) => x + (y - x) * strength + offset);

    /// <summary>One mixer layer: source blended onto the base with the layer's mode and strength.</summary>
    internal static Map Process(BlendMode mode, float blending, Map basemap, Map source) => MapMath.Fx(mode, blending, basemap, source);

    /// <summary>Where the stones stand above the input surface.</summary>
    internal static Map GetStoneMap(Map stones, Map surface) => stones.Zip(surface, (s, h) => MathF.Max(s - h, 0f));
}
