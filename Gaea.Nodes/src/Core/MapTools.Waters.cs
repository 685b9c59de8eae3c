/* Map operations and small helpers the water, slope, mixer, weathering, glacier, blur and construction nodes call and the tree held nowhere. */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Core
{
/// <summary>
/// Generalized exact Euclidean distance transform (rows, then columns): each value becomes the
/// distance, over the resolution, to the nearest cell weighted by how far its value is from 1
/// (from 0 when inverted); a cell of value 0 counts as maxDistance away. Squared gives the squared
/// distance; 2, the Euclidean norm, is the only norm.
/// </summary>
internal sealed class CrackFilter
{
    internal float[] Apply(float[] data, int resolution, float maxDistance, float norm, bool invert, bool squared, bool clampToMax)
    {
        int n = resolution;
        var d2 = new float[n * n];
        for (int i = 0; i < d2.Length; i++)
        {
            float v = Math.Clamp(invert ? 1f - data[i] : data[i], 0f, 1f);
            d2[i] = (1f - v) * maxDistance * (1f - v) * maxDistance;
        }
        Parallel.For(0, n, y => Lower(d2, y * n, 1, n));
        Parallel.For(0, n, x => Lower(d2, x, n, n));
        var result = new float[n * n];
        for (int i = 0; i < result.Length; i++)
        {
            float d = MathF.Sqrt(d2[i]);
            if (clampToMax) d = MathF.Min(d, maxDistance);
            result[i] = squared ? d * d / ((float)n * n) : d / n;
        }
        return result;
    }

    // One 1D pass of the lower envelope of parabolas over count values spaced stride apart (the Trees node's transform).
    private static void Lower(float[] f, int start, int stride, int count)
    {
        var scratch = new Trees.DistanceScratch(count);
        for (int i = 0; i < count; i++) scratch.Input[i] = f[start + i * stride];
        Trees.DistanceTransform(scratch, count);
        for (int i = 0; i < count; i++) f[start + i * stride] = scratch.Output[i];
    }
}
}

namespace DalsaTec.Gaea.Nodes
{

internal static partial class MapTools
{
    // Lambert shading under a north-west light 45 degrees up, averaged over octaves blurred 1, 2, 4 ... pixels; strength scales the relief.
    internal static Map HillShade(this Map map, float strength, int octaves)
    {
        int w = map.Width, h = map.Height, n = Math.Max(1, octaves);
        var result = new Map(map.Resolution);
        var light = Vector3.Normalize(new Vector3(-1f, -1f, MathF.Sqrt(2f)));
        for (int o = 0; o < n; o++)
        {
            using var level = o == 0 ? map.Copy() : map.Blur(1 << o);
            var d = level.Data;
            var r = result.Data;
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    var (dx, dy) = Diff(d, w, h, x, y);
                    r[y * w + x] += MathF.Max(0f, Vector3.Dot(Vector3.Normalize(new Vector3(-dx * 0.5f * strength * w, -dy * 0.5f * strength * h, 1f)), light)) / n;
                }
            });
        }
        return result;
    }

    // The construction piece's height shaping: the signed S-curve of Shape (-1 .. 1).
    internal static Map ApplyFalloff(this Map map, float shape) => map.Shape(shape);

    // The slope band of the heights after their pixel-scale detail is boosted by accent (0 gives the plain band).
    internal static Map SlopeFancy(this Map map, float accent, float min, float max, float falloff)
    {
        using var smooth = map.Blur(1f);
        using var sharp = map.Zip(smooth, (v, s) => v + (v - s) * accent);
        return sharp.SlopeNormSpline(min, max, falloff);
    }

    // Closes one-pixel gaps in a thin mask: each value becomes the largest of its 3x3 neighbourhood.
    internal static Map PushStrata(this Map map) => map.ModifyWidth(1f);

    // A one-channel copy of the given channel (the last one when the map has fewer).
    internal static Map ChannelCopy(this Map map, RGBAChannels channel = RGBAChannels.R) =>
        new Map(new Map.Channel(map[Math.Min((int)channel, map.NumberOfChannels - 1)]));

    // A one-channel map holding the value everywhere, at the reference map's resolution.
    internal static Map ToMap(this int value, Map reference) => new Map(reference.Resolution, 1, (float)value);

    // The overlay laid over the map where the mask is set (a linear blend by the mask).
    internal static Map WithBitMask(this Map map, Map overlay, Map mask) => Blends.Blend(map, overlay, mask);

    // A copy scaled to its own 0..1 range, to be reshaped without touching the source.
    internal static Map ToReference(this Map map) => map.GetNormalized();
}

/// <summary>
/// Directional light over a height field: Output is 1 where the sun (azimuth in degrees, elevation
/// in degrees) reaches a cell and 1 - Strength where the terrain toward the sun rises above its ray.
/// </summary>
internal sealed class ShadowLighting
{
    private Vector2 direction = new(1f, 0f);
    private float slope;

    internal float Strength { get; set; } = 1f;

    internal Map Output { get; private set; }

    internal void SetDirection(float azimuth, float elevation)
    {
        float a = azimuth * MathF.PI / 180f;
        direction = new Vector2(MathF.Cos(a), MathF.Sin(a));
        slope = MathF.Tan(Math.Clamp(elevation, 0f, 89f) * MathF.PI / 180f);
    }

    // Marches from every cell toward the sun; heights are fractions of the terrain height over a map one terrain width wide.
    internal void Run(Map height, Map? mask)
    {
        int w = height.Width, h = height.Height;
        float rise = Session.Terrain.Width > 0 ? (float)Session.Terrain.Height / Session.Terrain.Width * w : 1f;
        var d = height.Data;
        height.GetMinMax(out _, out float top);
        top *= rise;
        var output = new Map(height.Resolution);
        var o = output.Data;
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float h0 = d[y * w + x] * rise;
                bool shadowed = false;
                for (int t = 1; !shadowed && h0 + t * slope <= top; t++)
                {
                    int sx = (int)MathF.Round(x + direction.X * t), sy = (int)MathF.Round(y + direction.Y * t);
                    if (sx < 0 || sy < 0 || sx >= w || sy >= h) break;
                    shadowed = d[sy * w + sx] * rise > h0 + t * slope;
                }
                float lit = shadowed ? 1f - Strength : 1f;
                o[y * w + x] = mask is null ? lit : 1f + (lit - 1f) * mask.Data[y * w + x];
            }
        });
        Output = output;
    }
}

/// <summary>
/// Horizon ambient occlusion of a height field, as Weathering sets it up: along Directions azimuths,
/// Quality samples out to Radius (a fraction of the width with MapResolutionRelativity, else pixels)
/// find each cell's highest horizon, weighted from the near to the far radius-curve value; the map
/// is the mean open sky, smoothed Iterations times, stretched to 0..1 with Normalize, inverted with
/// Flip. Samples crowd toward the cell with RelativePowerDistribution; MapSizeRelativity reads
/// heights in terrain proportions; Shadows and LightingModel are carried for the renderers.
/// </summary>
internal sealed class Lightingproperties
{
    private readonly Resolution resolution;
    private float near = 1f, far = 1f;
    private Map? heights;

    internal Lightingproperties(Resolution resolution) => this.resolution = resolution;

    internal bool RelativePowerDistribution { get; set; }
    internal int Quality { get; set; } = 8;
    internal int Iterations { get; set; }
    internal int Directions { get; set; } = 8;
    internal float Radius { get; set; } = 0.05f;
    internal bool MapSizeRelativity { get; set; }
    internal bool Flip { get; set; }
    internal bool MapResolutionRelativity { get; set; }
    internal bool Normalize { get; set; }
    internal bool Shadows { get; set; }
    internal LightingAmbientOcclusionModel LightingModel { get; set; }

    internal void SetRadiusCurve(float nearWeight, float farWeight) => (near, far) = (nearWeight, farWeight);

    internal void SetInputs(Map height, Map? mask) => heights = mask is null ? height : height * mask;

    internal Map AmbientOcclusionModel => Compute(heights ?? throw new InvalidOperationException("SetInputs was not called."));

    private Map Compute(Map map)
    {
        using var h = map.Resolution == resolution ? map.Copy() : map.Resize(resolution);
        int w = h.Width, ht = h.Height, dirs = Math.Max(1, Directions), steps = Math.Max(1, Quality);
        float radius = MathF.Max(1f, MapResolutionRelativity ? Radius * w : Radius);
        float rise = MapSizeRelativity && Session.Terrain.Width > 0 ? (float)Session.Terrain.Height / Session.Terrain.Width * w : 1f;
        var d = h.Data;
        var result = new Map(resolution);
        var o = result.Data;
        Parallel.For(0, ht, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float open = 0f;
                for (int k = 0; k < dirs; k++)
                {
                    float a = MathF.Tau * k / dirs, horizon = 0f;
                    for (int s = 1; s <= steps; s++)
                    {
                        float f = (float)s / steps, t = (RelativePowerDistribution ? f * f : f) * radius;
                        int sx = Math.Clamp((int)MathF.Round(x + MathF.Cos(a) * t), 0, w - 1), sy = Math.Clamp((int)MathF.Round(y + MathF.Sin(a) * t), 0, ht - 1);
                        float sine = (d[sy * w + sx] - d[y * w + x]) * rise / MathF.Sqrt(t * t + MathF.Pow((d[sy * w + sx] - d[y * w + x]) * rise, 2));
                        horizon = MathF.Max(horizon, sine * (near + (far - near) * f));
                    }
                    open += 1f - Math.Clamp(horizon, 0f, 1f);
                }
                o[y * w + x] = open / dirs;
            }
        });
        for (int i = 0; i < Iterations; i++) result = result.Blur(1f);
        if (Normalize) result = result.Normalize();
        return Flip ? result.Invert() : result;
    }
}

/// <summary>The rugged surfaces' clean-up before they are blended: each is stretched to its own 0..1 range.</summary>
internal static class Cd
{
    internal static Map Defrag(Map map) => MapTools.Normalize(map);
}

/// <summary>
/// The rivers the water nodes carve, run by the engine's native river solver
/// (NativeBindings.Hydrology.ComputeRivers): its outputs in its order are the carved height, the
/// rivers, the sources, the slope blur, the erosion and the headwater positions.
/// </summary>
internal static class RiverSolver
{
    internal sealed class Settings
    {
        internal int Seed;
        internal Resolution Resolution;
        internal float Width;
        internal float Depth;
        internal float Downcutting;
        internal int HeadwatersQuantity;
        internal float WaterAmount;
        internal bool RenderWaterSurface;
        internal int OctaveCorrection;
        internal bool ExportHeadwaterPositions;
    }

    internal static bool TryRun(Settings settings, ref (Map height, Map headwaters) inputs, ref (Map river, Map hydro, Map flat, Map mask, Map wetness, PoolArray<Vector3> headwater_positions) outputs)
    {
        var parameters = new NativeBindings.Hydrology.RiversParameters
        {
            Size = settings.Resolution,
            Steps = settings.OctaveCorrection,
            Depth = settings.Depth,
            Slope = settings.Width,
            CustomCount = settings.HeadwatersQuantity,
            UseCustomCount = settings.HeadwatersQuantity > 0,
            Erosion = settings.Downcutting,
            Sediment = settings.WaterAmount,
            Smooth = settings.RenderWaterSurface,
            Seed = settings.Seed,
        };
        bool ok = NativeBindings.Hydrology.ComputeRivers(parameters, (inputs.height, inputs.headwaters), out var result);
        var positions = result.outputFlux;
        if (!settings.ExportHeadwaterPositions)
        {
            positions?.Dispose();
            positions = null;
        }
        outputs = (result.final, result.outputRiver, result.outputSource, result.outputSlopeBlur, result.outputErosion, positions);
        return ok;
    }
}

/// <summary>Scales the glacier node shows and passes on squared (0.5 gives 0.25).</summary>
internal static class Formatter
{
    internal static float TextScale(float value) => value * value;
}

/// <summary>
/// The per-pixel variable-radius blur the VariableBlur node runs: each pixel is averaged over a
/// radius of multiplier times its modulator value (the map's own value when no modulator is
/// connected) plus offset, through the engine's summed-area VariableBlurX.
/// </summary>
internal sealed class Operation
{
    internal float[] Apply(float[] source, float[]? modulator, int resolution, float multiplier, float offset)
    {
        var radii = (float[])(modulator ?? source).Clone();
        for (int i = 0; i < radii.Length; i++) radii[i] = MathF.Max(0f, radii[i] + offset);
        return new VariableBlurX().RadialBlur(source, radii, resolution, multiplier);
    }
}

/// <summary>Gradient lengths of drift noise as a fraction of the width: Small for the streaks (0.05 .. 0.5), Large for the broad layers (0.25 .. 2).</summary>
internal static class ScaleCurve
{
    internal static float Small(float scale) => 0.05f + Math.Clamp(scale, 0f, 1f) * 0.45f;

    internal static float Large(float scale) => 0.25f + Math.Clamp(scale, 0f, 1f) * 1.75f;
}

/// <summary>The colouring the host lays under the water nodes' previews; null when none is set.</summary>
internal static class Colorizer
{
    internal static Func<Map, Map>? CustomColor { get; set; }
}

/// <summary>Maps a node reads when its own input is missing.</summary>
internal static class Get
{
    // The output of the nearest built heightfield upstream of the node, or null.
    internal static Map? Source(Node node) =>
        BuildOrchestrator.CollectUpstreamNodes(node).LastOrDefault(x => x != node && x.IsHeightfield)?.Out.GetMap();
}
}
