/* The map operations the modifiers call as Utils.*: masks by height and slope, min/max with the parent input, threshold. */
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Modifiers;

internal static class Utils
{
    internal static Map Max(Map a, Map b) => a.Zip(b, MathF.Max);

    internal static Map Min(Map a, Map b) => a.Zip(b, MathF.Min);

    internal static Map Threshold(Map map, float level) => map.Copy().Threshold(level);

    /// <summary>1 where the height lies in [min, max], falling to 0 over falloff.</summary>
    internal static Map AdjustHeight(Map map, float min, float max, float falloff) => map.Altitude(min, max, falloff);

    /// <summary>1 where the slope lies in [min, max] degrees, falling to 0 over falloff degrees.</summary>
    internal static Map AdjustSlope(Map map, float min, float max, float falloff) => map.Steepness(min / 90f, max / 90f, falloff / 90f);

    /// <summary>The modified map where the mask is set, the base map elsewhere.</summary>
    internal static Map CombineStandard(Map baseMap, Map map, Map mask) => baseMap.Combine(map, mask);
}
