using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Multiplies every channel by weight(x, y) into a new map.
    internal static Map Weighted(this Map map, Func<int, int, float> weight)
    {
        var result = map.Copy();
        int w = map.Width, h = map.Height;
        for (int c = 0; c < result.NumberOfChannels; c++)
        {
            var d = result[c].Data;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) d[y * w + x] *= weight(x, y);
        }
        return result;
    }

    // Ramp from 0 at t = 0 to 1 at t = size; softness blends the linear ramp into a smoothstep.
    internal static float EdgeRamp(float t, float size, float softness)
    {
        float m = Math.Clamp(t / MathF.Max(size, 1e-4f), 0f, 1f);
        return m + (m * m * (3f - 2f * m) - m) * softness;
    }
}

internal static class Edges
{
    // Sets a border the given number of pixels wide to zero.
    internal static Map Precise(Map map, int pixels) => map.Weighted((x, y) => Math.Min(Math.Min(x, y), Math.Min(map.Width - 1 - x, map.Height - 1 - y)) < pixels ? 0f : 1f);

    // Fades toward the four edges over size (a fraction of half the map).
    internal static Map Square(Map map, float size, float softness) => map.Weighted((x, y) =>
        MapTools.EdgeRamp(MathF.Min(MathF.Min(x, map.Width - 1 - x) / (map.Width * 0.5f), MathF.Min(y, map.Height - 1 - y) / (map.Height * 0.5f)), size, softness));

    // Fades toward the circle that touches the edges.
    internal static Map Round(Map map, float size, float softness) => map.Weighted((x, y) =>
    {
        float dx = (x - (map.Width - 1) * 0.5f) / (map.Width * 0.5f), dy = (y - (map.Height - 1) * 0.5f) / (map.Height * 0.5f);
        return MapTools.EdgeRamp(1f - MathF.Sqrt(dx * dx + dy * dy), size, softness);
    });
}

// The gradient (CLUT) library TextureBase reads, joined to the plugin registry's.
internal static class ResourceWorkflows
{
    internal static GradientLibrary _Visual => PluginRegistry.Gradients;

    internal static Task EnsureLoaded(bool force) => PluginRegistry.LoadGradientsAsync(force);
}

internal static partial class Erosions
{
    // Short thermal pass (Rockfield): arguments mapped by meaning onto Simulations.Thermal; returns its eroded/deposit/wear maps.
    internal static Map[] Thermal(Map map, int featureScale, int angle, float duration, float strength, float anisotropy, float settling, float sedimentRemoval, float verticality, int seed, bool realScale)
        => Simulations.Thermal(map, null, null, duration, strength, anisotropy, angle, settling, sedimentRemoval, realScale, featureScale, 10000, (int)MathF.Round(verticality * 1000f), seed);
}
