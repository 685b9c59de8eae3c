using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Shapes a map through the shaper curve (-1..1) of the node's Shaper parameters.
    internal static Map Profile(this Map map, float shaper) => Profiles.Shaper(map, shaper);

    // A copy of the part above the given level, rescaled to 0..1 (the snow above a snow line).
    internal static Map Clone(this Map map, float level) => map.Each(v => Math.Clamp((v - level) / MathF.Max(1f - level, 1e-6f), 0f, 1f));
}

internal static class ToUnit
{
    // A 0..1 unit value as a percentage.
    internal static float PercentFromUnit(float unit) => unit * 100f;
}

internal static class Curves
{
    // The snow intensity curve: more intensity, less resistance (Snowfield.cs uses 1 - Intensity).
    internal static float Apply(float intensity) => 1f - intensity;
}

internal static class Norms
{
    // Deposits the buildup over the terrain where the mask allows.
    internal static Map GlacialDeposition(Map terrain, Map buildup, Map mask) => Blends.Blend(terrain, buildup, mask);
}

internal static class Utilities
{
    // Levels a map for a node's preview (SRivers.cs autolevels its depth the same way).
    internal static Map Thumbnail(Map map) => map?.Autolevel();
}
