/* Helpers the AO, erosion, noise and stones nodes call that stood nowhere in the tree. */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Makes sure the map is live before its data is handed on.
    internal static Map Begin(this Map map) => map.IsDisposed ? throw new ObjectDisposedException(nameof(Map)) : map;

    // The map as an alpha mask (0..1).
    internal static Map ToAlpha(this Map map) => map.Copy().Clamp(0f, 1f);

    // The map of the node's default (fallback) input port.
    internal static Map? GetDefaultMap(this Node node) => node.Ports.FirstOrDefault(p => p.Type.HasFlag(PortType.Default))?.GetConnectedMap();
}

// The AO node's ambient-occlusion pass over the engine's Lighting2.
internal sealed partial class Lighting
{
    private readonly Lighting2 light;
    internal Lighting(Resolution resolution) => light = new Lighting2(resolution);
    internal bool Persistent { get; set; }
    internal int AmbientOcclusionSteps { get => light.HybridAOOctaves; set => light.HybridAOOctaves = value; }
    internal int AmbientOcclusionRays { get => light.HybridAOQuality; set => light.HybridAOQuality = value; }
    internal int AmbientOcclusionRadius { get => light.RaytracedAOQuality; set => light.RaytracedAOQuality = value; }
    internal float AmbientOcclusionStrength { get => light.AmbientIntensity; set => light.AmbientIntensity = value; }
    internal bool AntiAliasing { get; set; }
    internal bool UseHighNormals { get; set; }
    internal bool AmbientOcclusionEnabled { get => light.useAmbientOcclusion; set => light.useAmbientOcclusion = value; }
    internal bool RawAmbientOcclusion { get; set; }
    internal bool IsIllumination { get => light.useDirectLighting; set => light.useDirectLighting = light.useShadows = value; }
    internal LightingAmbientOcclusionModel AmbientOcclusionAttenuation { get => light.AOModel; set => light.AOModel = value; }
    internal void SetLightAngle(float azimuth, float elevation) => light.ComputeSunPosition(azimuth, elevation);
    internal void Render(Map heightmap, Map? indirect) => light.Render(heightmap, indirect!);
    internal Map AmbientOcclusionResult => RawAmbientOcclusion || light.Light == null ? light.AmbientOcclusion! : light.AmbientOcclusion!.Zip(light.Light, (a, l) => a * l);
}

// Position bias (radial band) and normalized masks.
internal static class Normal
{
    // Band min..max (with falloff) of the distance from the map's centre, 0 centre .. 1 corner.
    internal static Map R(Map map, float min, float max, float falloff)
    {
        var r = new Map(map.Resolution, 1);
        int w = map.Width, h = map.Height;
        float cx = (w - 1) / 2f, cy = (h - 1) / 2f, dmax = MathF.Sqrt(cx * cx + cy * cy);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                r.Data[y * w + x] = MathF.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / MathF.Max(dmax, 1e-6f);
        return r.Altitude(min, max, falloff);
    }

    // The map normalized to 0..1 and multiplied by factor.
    internal static Map M(Map map, float factor) => map.Copy().Normalize().Each(v => v * factor);
}

internal static class Graphic
{
    // The adjusted map brought back into the original map's brightness range.
    internal static Map BrightContrast(Map map, Map adjusted)
    {
        map.GetMinMax(out var min, out var max);
        adjusted.GetMinMax(out var amin, out var amax);
        float k = amax > amin ? (max - min) / (amax - amin) : 0f;
        return adjusted.Copy().Each(v => min + (v - amin) * k);
    }
}

// Node maps that the engine's constant kernel serves.
internal sealed class NodeSycl
{
    // The rock a sediment-removal pass starts from: full rock everywhere at the build resolution.
    internal Map SourceRockMap(bool rgb) => Engine.SyclFunctions.Constant.Run(true, rgb);
}

internal static partial class RandomNoises
{
    // Uniform white noise at the build resolution (a fixed seed when deterministic).
    internal static Map WhiteNoise(bool deterministic) =>
        Random(BuildOrchestrator.CurrentContext.Resolution, 0f, 1f, deterministic ? 0 : Environment.TickCount);
}

internal static partial class Texturize
{
    // Brushes the map: blends it toward its blurred copy by amount.
    internal static Map Brush(Map map, float amount) => map.Mix(map.Copy().Blur(1f + 8f * MathF.Abs(amount)), Math.Clamp(MathF.Abs(amount), 0f, 1f));
}

public partial class Slope
{
    // The height plus its steepness (0 flat .. 1 vertical).
    internal static Map Add(Map map) => map.Zip(map.Steepness(0f, 0f, 1f).Each(v => 1f - v), (h, s) => h + s);

    // The map blurred along its own slope.
    internal static Map Blur(Map map) => SlopeBlurCore.Blur(map, map);
}

internal static class NoiseBlends
{
    // The fine detail a warp adds to the map, scaled by height.
    internal static Map Micro(Map map, Map warped, float height) => warped.Zip(map, (w, m) => (w - m) * height);
}
