/* Whole-map and value helpers the nodes call on Map, float, int and float[]; each works on every channel, in place, and returns the map. */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

internal static partial class MapTools
{
    // Applies f to every value of every channel (the first Width*Height values of each array).
    internal static Map Each(this Map map, Func<float, float> f)
    {
        int n = map.Width * map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = map[c].Data;
            for (int i = 0; i < n; i++) d[i] = f(d[i]);
        }
        return map;
    }

    // Combines a with b value by value into a new map (b's first channel is used for channels b lacks).
    internal static Map Zip(this Map a, Map b, Func<float, float, float> f)
    {
        var result = a.Copy();
        int n = a.Width * a.Height;
        for (int c = 0; c < a.NumberOfChannels; c++)
        {
            var d = result[c].Data;
            var e = b[Math.Min(c, b.NumberOfChannels - 1)].Data;
            for (int i = 0; i < n; i++) d[i] = f(d[i], e[i]);
        }
        return result;
    }

    internal static void GetMinMax(this Map map, out float min, out float max)
    {
        MapFlip.GetExtents(map, out max, out min);
    }

    internal static void MinMax(this Map map, out float min, out float max) => map.GetMinMax(out min, out max);

    internal static void CalculateMinMax(this Map map, out float min, out float max) => map.GetMinMax(out min, out max);

    internal static void GetImageMinimumAndRange(this Map map, out float min, out float range)
    {
        map.GetMinMax(out min, out var max);
        range = max - min;
    }

    /// <summary>Scales the map's own range to 0..1.</summary>
    internal static Map Normalize(this Map map) => MapFlip.AutoLevels(map);

    internal static Map GetNormalized(this Map map) => MapFlip.AutoLevels(map.Copy());

    internal static Map Autolevel(this Map map) => MapFlip.AutoLevels(map);

    internal static Map AutoLevel(this Map map) => MapFlip.AutoLevels(map);

    internal static Map Auto(this Map map) => MapFlip.AutoLevels(map);

    internal static Map Invert(this Map map) => MapFlip.Invert(map);

    internal static Map Reverse(this Map map) => MapFlip.Invert(map);

    internal static Map Abs(this Map map) => map.Each(MathF.Abs);

    internal static Map Clamp(this Map map) => MapFlip.Clamp(map);

    internal static Map Clamp(this Map map, float max) => map.Each(v => Math.Clamp(v, 0f, max));

    internal static Map Clamp(this Map map, float min, float max) => map.Each(v => Math.Clamp(v, min, max));

    internal static Map Clamp01(this Map map) => MapFlip.Clamp(map);

    internal static Map Saturate(this Map map) => MapFlip.Clamp(map);

    /// <summary>Maps [min, max] linearly onto [newMin, newMax].</summary>
    internal static Map Remap(this Map map, float min, float max, float newMin, float newMax) => MapFlip.Remap(map, max, min, newMax, newMin);

    internal static Map Range(this Map map, float min, float max, float newMin, float newMax) => MapFlip.Remap(map, max, min, newMax, newMin);

    internal static Map Rescale(this Map map, float min, float max, float newMin, float newMax) => MapFlip.Remap(map, max, min, newMax, newMin);

    /// <summary>Stretches the map's own range onto [newMin, newMax].</summary>
    internal static Map Rescale(this Map map, float newMin = 0f, float newMax = 1f)
    {
        map.GetMinMax(out var min, out var max);
        return MapFlip.Remap(map, max, min, newMax, newMin);
    }

    /// <summary>Contrast around the middle: a negative amount steepens, a positive one flattens.</summary>
    internal static Map Rescale(this Map map, float amount) => map.Each(v => 0.5f + (v - 0.5f) * (1f - amount));

    internal static Map Power(this Map map, float power) => map.Each(v => MathF.Pow(MathF.Max(v, 0f), power));

    internal static Map Gamma(this Map map, float gamma) => MapFlip.Gamma(map, gamma);

    internal static Map Brightness(this Map map, float amount) => map.Each(v => v + amount);

    internal static Map Threshold(this Map map, float threshold) => map.Each(v => v > threshold ? 1f : 0f);

    /// <summary>Mixes each value with a soft-saturated copy (tanh of value times scale, kept in the map's range): amount 0 leaves the map, 1 gives the full bulk.</summary>
    internal static Map MixScale(this Map map, float amount, float scale)
    {
        map.GetMinMax(out _, out var max);
        if (max <= 0f || scale == 0f) return map;
        float k = max / MathF.Tanh(scale);
        return map.Each(v => v + (k * MathF.Tanh(scale * v / max) - v) * amount);
    }

    /// <summary>Linear mix towards other by t.</summary>
    internal static Map Mix(this Map map, Map other, float t) => map.Zip(other, (a, b) => a + (b - a) * t);

    internal static Map Blend(this Map map, Map other, float strength, float offset) => map.Zip(other, (a, b) => a + (b - a) * Math.Clamp(strength * (b - a) + offset + 0.5f, 0f, 1f));

    internal static Map Sub(this Map map, Map other) => map.Zip(other, (a, b) => a - b);

    internal static Map Maximum(this Map map, float[] other)
    {
        int n = map.Width * map.Height;
        var d = map.Data;
        for (int i = 0; i < n; i++) d[i] = MathF.Max(d[i], other[i]);
        return map;
    }

    internal static Map Combine(this Map map, Map other) => map.Zip(other, MathF.Max);

    /// <summary>Takes other where mask is set, map elsewhere.</summary>
    internal static Map Combine(this Map map, Map other, Map mask)
    {
        var result = map.Copy();
        int n = map.Width * map.Height;
        var m = mask.Data;
        for (int c = 0; c < map.NumberOfChannels; c++)
        {
            var d = result[c].Data;
            var o = other[Math.Min(c, other.NumberOfChannels - 1)].Data;
            for (int i = 0; i < n; i++) d[i] += (o[i] - d[i]) * Math.Clamp(m[i], 0f, 1f);
        }
        return result;
    }

    internal static Map MinAll(this Map map, float floor) => map.Each(v => MathF.Max(v, floor));

    /// <summary>An S-shaped contrast curve of the given steepness (0 leaves the map).</summary>
    internal static Map Shape(this Map map, float amount)
    {
        if (amount == 0f) return map;
        float k = 1f + MathF.Abs(amount) * 4f;
        return map.Each(v =>
        {
            float x = Math.Clamp(v, 0f, 1f), a = MathF.Pow(x, k), b = MathF.Pow(1f - x, k);
            float s = a / (a + b);
            return amount > 0 ? s : 2f * x - s;
        });
    }

    internal static Map Sigc(this Map map, float bias = 0.5f) => map.Each(v => 1f / (1f + MathF.Exp(-10f * (v - bias))));

    internal static Map SigmoidReversed(this Map map, float steepness) => map.Each(v => 1f - 1f / (1f + MathF.Exp(steepness * (v - 0.5f))));

    /// <summary>Bends values below max towards 0 with the given power.</summary>
    internal static Map Curve(this Map map, float max, float power) => map.Each(v => max > 0 ? MathF.Pow(Math.Clamp(v / max, 0f, 1f), power) * max : v);

    /// <summary>Levels with a midpoint bias: 0.5 leaves the map.</summary>
    internal static Map MapLevels(this Map map, float bias) => map.Each(v => MathF.Pow(Math.Clamp(v, 0f, 1f), MathF.Log(Math.Clamp(bias, 0.001f, 0.999f)) / MathF.Log(0.5f)));

    internal static Map Resize(this Map map, Resolution resolution) => Transformer.Resize(map, resolution);

    internal static Map FlipX(this Map map) => Flip(map, true, false);

    internal static Map FlipY(this Map map) => Flip(map, false, true);

    internal static Map FlipXY(this Map map) => Flip(map, true, true);

    private static Map Flip(Map map, bool x, bool y)
    {
        var result = new Map(map.Resolution, map.NumberOfChannels);
        int w = map.Width, h = map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    result[c, x ? w - 1 - i : i, y ? h - 1 - j : j] = map[c, i, j];
        return result;
    }

    /// <summary>Box blur of the given pixel radius, repeated passes times, into a new map.</summary>
    internal static Map Blur(this Map map, float radius = 1f, float passes = 1f)
    {
        var result = map.Copy();
        int r = Math.Max(1, (int)MathF.Round(radius));
        for (int p = 0; p < Math.Max(1, (int)passes); p++)
            for (int c = 0; c < result.NumberOfChannels; c++)
                BoxBlur(result[c].Data, map.Width, map.Height, r);
        return result;
    }

    internal static Map BoxBlur(this Map map, float radius) => map.Blur(radius);

    /// <summary>Gaussian approximated by three box passes of the same spread.</summary>
    internal static Map GaussianBlur(this Map map, float sigma) => map.Blur(MathF.Max(1f, sigma), 3);

    internal static Map BlurGaussianFast(this Map map, float radius) => map.Blur(MathF.Max(1f, radius / 2f), 3);

    // Box blur of row-major values in place, rows then columns; at the borders only the values inside are averaged.
    internal static void BoxBlur(float[] d, int w, int h, int r)
    {
        var tmp = new float[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float s = 0; int n = 0;
                for (int k = Math.Max(0, x - r); k <= Math.Min(w - 1, x + r); k++) { s += d[y * w + k]; n++; }
                tmp[y * w + x] = s / n;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float s = 0; int n = 0;
                for (int k = Math.Max(0, y - r); k <= Math.Min(h - 1, y + r); k++) { s += tmp[k * w + x]; n++; }
                d[y * w + x] = s / n;
            }
    }

    /// <summary>Fades the map to zero over the given number of pixels at each border.</summary>
    internal static Map Fade(this Map map, int pixels)
    {
        int w = map.Width, h = map.Height;
        for (int c = 0; c < map.NumberOfChannels; c++)
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int e = Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y));
                    if (e < pixels) map[c, x, y] *= (float)e / pixels;
                }
        return map;
    }

    internal static Map Falloff(this Map map, float width) => map.Fade(Math.Max(1, (int)(width * map.Width)));

    internal static bool IsColor(this Map map) => map.NumberOfChannels >= 3;

    internal static Map Copy(this float[] data) => data.FromFloat();

    /// <summary>A one-channel square map over a flat array (its side is the square root of the length).</summary>
    internal static Map FromFloat(this float[] data)
    {
        int side = (int)MathF.Sqrt(data.Length);
        return new Map(new Resolution(side), (float[])data.Clone());
    }

    internal static Map NewMap(this float[] data) => data.FromFloat();

    internal static void GetMinMax(this float[] data, int resolution, out float min, out float max)
    {
        min = float.MaxValue; max = float.MinValue;
        for (int i = 0; i < resolution * resolution; i++) { min = MathF.Min(min, data[i]); max = MathF.Max(max, data[i]); }
    }

    internal static void Remap(this float[] data, int resolution, float min, float max, float newMin, float newMax)
    {
        float ratio = max != min ? (newMax - newMin) / (max - min) : 0f;
        for (int i = 0; i < resolution * resolution; i++) data[i] = (data[i] - min) * ratio + newMin;
    }

    internal static float[] Subtract(this float[] data, float[] other)
    {
        for (int i = 0; i < data.Length; i++) data[i] -= other[i];
        return data;
    }

    // Value helpers: a 0..1 parameter onto the range [a, b].
    internal static float LinearInterpolation(this float t, float a, float b) => a + (b - a) * t;

    internal static float Remap(this float t, float a, float b) => a + (b - a) * t;

    internal static double Remap(this float t, double a, double b) => a + (b - a) * t;

    internal static double Remap(this int t, double a, double b) => a + (b - a) * t;

    internal static float Map(this float t, float a, float b) => a + (b - a) * t;

    internal static float Range(this float t, float a, float b) => a + (b - a) * t;

    internal static float ErdtreeClamp(this float v, float max, float min = 0f) => Math.Clamp(v, min, max);

    internal static float IntoRange(this float v) => Math.Clamp(v, 0f, 1f);

    internal static float Saturate(this float v) => Math.Clamp(v, 0f, 1f);

    internal static float Saturate2(this float v) => Math.Clamp(v, 0f, 1f);

    internal static float ExSaturate(this float v) => Math.Clamp(v, 0f, 1f);

    internal static float Clamped01(this float v) => Math.Clamp(v, 0f, 1f);

    internal static float Safe(this float v) => float.IsFinite(v) ? v : 0f;

    internal static float Half(this float v) => v * 0.5f;

    internal static float Eased(this float v) => v * v * (3f - 2f * v);

    internal static float Ease(this float v) => v * v * (3f - 2f * v);

    internal static float Curved(this float v) => v * v;

    internal static float GetScaled(this float v) => v;

    internal static float Snap(this float v) => MathF.Round(v, 3);

    internal static float Unsnap(this float v) => v;

    internal static double ToPercent(this float v) => v * 100.0;

    internal static int ToPixels(this float v) => (int)MathF.Round(v);

    internal static Resolution ToPixels(this int v) => new(v);

    internal static Resolution Halve(this Resolution r) => new(Math.Max(1, r.X / 2), Math.Max(1, r.Y / 2));

    internal static int Halve(this int size) => Math.Max(1, size / 2);

    /// <summary>Stretches the map's own range onto [newMin, newMax].</summary>
    internal static Map Remap(this Map map, float newMin, float newMax) => map.Rescale(newMin, newMax);

    /// <summary>Blends b onto a with this mode at the given strength.</summary>
    internal static Map Blend(this BlendMode mode, float strength, Map a, Map b) => MapMath.Fx(mode, strength, a, b);

    internal static float Saturate(this int v) => Math.Clamp(v, 0, 1);
}

internal static class MapTools2
{
    internal static Map Normalize(this Map map, bool clear) => map.Normalize();

    internal static Map Normalize(this Map map, float min, float max) => map.Rescale(min, max);

    internal static Map GetMap(this List<Port> ports, Port port) => port.GetMap();

    /// <summary>The port's input as one grey map by the given conversion.</summary>
    internal static Map GetMap(this Port port, GrayscaleConversion method) => port.GetMap()?.ToGray(method);

    /// <summary>One grey map from a colour map by the given conversion (a grey map is copied).</summary>
    internal static Map ToGray(this Map map, GrayscaleConversion method)
    {
        if (map.NumberOfChannels < 3) return new Map(map[0]).Copy();
        (float r, float g, float b) w = method switch
        {
            GrayscaleConversion.BT601 => (0.299f, 0.587f, 0.114f),
            GrayscaleConversion.BT709 => (0.2126f, 0.7152f, 0.0722f),
            GrayscaleConversion.RedChannel or GrayscaleConversion.None => (1f, 0f, 0f),
            _ => (1f / 3f, 1f / 3f, 1f / 3f),
        };
        var result = new Map(map.Resolution);
        int n = map.Width * map.Height;
        for (int i = 0; i < n; i++) result.Data[i] = map[0].Data[i] * w.r + map[1].Data[i] * w.g + map[2].Data[i] * w.b;
        return result;
    }

    internal static Map Magick(this Map map, GrayscaleConversion method) => map.ToGray(method);

    /// <summary>The channel as a grey map of its own.</summary>
    internal static Map Magick(this Map.Channel channel) => new Map(channel).Copy();

    /// <summary>A square map of the given side from an interleaved array of the given channel count.</summary>
    internal static Map AsMap(this float[] data, int width, int channels) => DalsaTec.Gaea.Engine.Map.FromInterleavedArray(data, new Resolution(width, data.Length / channels / width), channels);

    /// <summary>The map's values as one span: a single channel as it is, several interleaved (r, g, b, r, g, b ...).</summary>
    internal static Span<float> AsSpan(this Map map) => map.NumberOfChannels > 1 ? map.ToInterleavedArray() : (Span<float>)map;

    /// <summary>The maps as the channels of one map.</summary>
    internal static Map AsMap(this Map[] maps) => new(maps);

    /// <summary>The slope mask with bounds given in 0..1 of a right angle.</summary>
    internal static Map FastSlope(this Map map, float min, float max, float falloff) => map.Steepness(min, max, falloff);

    /// <summary>The slope mask with bounds given in degrees.</summary>
    internal static Map SlopeNormSpline(this Map map, float min, float max, float falloff) => map.Steepness(min / 90f, max / 90f, falloff / 90f);

    /// <summary>The slope of every pixel, 0 flat .. 1 vertical (the three values bound a band; all 0 keeps the raw slope).</summary>
    internal static Map GetSlope(this Map map, float min, float max, float falloff) =>
        min == 0f && max == 0f ? map.Steepness(0f, 0f, 1f).Each(v => 1f - v) : map.Steepness(min, max, falloff);

    /// <summary>The height map as a triangle mesh (native mesh port).</summary>
    internal static NativeBindings.MeshPort.MeshHandle ExportMesh(this Map map, bool readback) => NativeBindings.MeshPort.HeightmapToMesh(map);

    /// <summary>The height map as a mesh with the given subdivisions, for the rasterizer.</summary>
    internal static NativeBindings.MeshPort.MeshHandle CreateRasterizerMesh(this Map map, bool aoOnly, int subs) => NativeBindings.MeshPort.HeightmapToMesh(map, false, subs);

    internal static Map Fade(this Port port, int pixels) => port.GetMap().Copy().Fade(pixels);

    internal static Map Multiply(this Map map, Map other) => DalsaTec.Gaea.Engine.Map.Multiply(map, other);

    internal static Map Multiply(this Map map, float factor) => DalsaTec.Gaea.Engine.Map.Multiply(map, factor);

    internal static Map Add(this Map map, float value) => DalsaTec.Gaea.Engine.Map.Add(map, value);

    internal static Map Add(this Map map, Map other) => DalsaTec.Gaea.Engine.Map.Add(map, other);

    internal static Map Clip(this Map map, float min, float max) => map.Clamp(min, max);

    /// <summary>A deep copy of a settings object (through its JSON form).</summary>
    internal static T Copy<T>(this T source) where T : class => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(source))!;

    internal static Map Normal(this Map map) => map.Clamp();

    /// <summary>Lifts the map so its lowest value is 0.</summary>
    internal static Map Lift(this Map map)
    {
        map.GetMinMax(out var min, out _);
        return map.Each(v => v - min);
    }

    internal static Map Merge(this Map map, Map other, float ratio) => map.Mix(other, ratio);

    internal static Map ScreenBlend(this Map map, Map other) => map.Zip(other, (a, b) => 1f - (1f - a) * (1f - b));

    /// <summary>Replaces values that are not finite numbers by 0.</summary>
    internal static Map Sanitize(this Map map) => map.Each(v => float.IsFinite(v) ? v : 0f);

    internal static Map Clean(this Map map) => map.Sanitize();

    internal static Map Smooth(this Map map, float radius) => map.Blur(radius);

    internal static Map TileableBlurFast(this Map map) => map.Blur(1f);

    internal static Map DownSample(this Map map, int factor, int channels) => map.Resize(new Resolution(Math.Max(1, map.Width / Math.Max(1, factor))));

    /// <summary>1 where the height lies in [min, max], falling to 0 over falloff outside.</summary>
    internal static Map Altitude(this Map map, float min, float max, float falloff) => map.Copy().Each(v => Band(v, min, max, falloff));

    /// <summary>1 where the slope (0 flat .. 1 vertical, from the height differences of neighbours) lies in [min, max].</summary>
    internal static Map Steepness(this Map map, float min, float max, float falloff)
    {
        int w = map.Width, h = map.Height;
        var result = new Map(map.Resolution);
        var d = map[0].Data;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (dx, dy) = MapTools.Diff(d, w, h, x, y);
                dx *= w * 0.5f;
                dy *= h * 0.5f;
                result[x, y] = Band(MathF.Atan(MathF.Sqrt(dx * dx + dy * dy)) / (MathF.PI / 2f), min, max, falloff);
            }
        return result;
    }

    private static float Band(float v, float min, float max, float falloff)
    {
        if (v >= min && v <= max) return 1f;
        if (falloff <= 0f) return 0f;
        float d = v < min ? min - v : v - max;
        return Math.Clamp(1f - d / falloff, 0f, 1f);
    }
    /// <summary>A kept copy of a simulation's output (the simulation may reuse its buffers).</summary>
    internal static Map Save(this Map map) => map.Copy();

    /// <summary>Widens bright features: each value becomes the largest within width pixels.</summary>
    internal static Map ModifyWidth(this Map map, float width)
    {
        int r = Math.Max(1, (int)MathF.Round(width)), w = map.Width, h = map.Height;
        var result = map.Copy();
        for (int c = 0; c < map.NumberOfChannels; c++)
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float m = float.MinValue;
                    for (int j = Math.Max(0, y - r); j <= Math.Min(h - 1, y + r); j++)
                        for (int i = Math.Max(0, x - r); i <= Math.Min(w - 1, x + r); i++)
                            m = MathF.Max(m, map[c, i, j]);
                    result[c, x, y] = m;
                }
        return result;
    }
}

// The same operations as plain functions, for files that call them unqualified (using static).
internal static class MapFunctions
{
    // The upper bound for values without a finite limit (gizmo scales).
    internal const float InfinityLimit = float.PositiveInfinity;

    internal static Map Clamp01(Map map) => map.Clamp01();

    internal static Map Clamp01(Map map, float max) => map.Clamp(0f, Math.Min(1f, max));

    internal static Map Normalize(Map map) => map.Normalize();

    internal static Map Invert(Map map) => map.Invert();

    internal static float Saturate(float value) => Math.Clamp(value, 0f, 1f);

    /// <summary>Stretches [min, max] onto 0..1 and clamps.</summary>
    internal static Map Remap(Map map, float min, float max = 1f) => map.Remap(min, max, 0f, 1f).Clamp();

    /// <summary>Spreads the values to their neighbours (a gaussian-like blur of a few pixels).</summary>
    internal static Map Diffuse(Map map) => map.GaussianBlur(2f);
}

// Map-making members the nodes call on the Map type itself.
internal static class MapMaking
{
    /// <summary>A map of the running build's resolution filled with the value.</summary>
    internal static Map ToMap(this float value) => Filled(Current, 1, value);

    private static Resolution Current => BuildContext.Current?.Resolution ?? new Resolution(1024);

    private static Map Filled(Resolution resolution, int channels, float value)
    {
        var map = new Map(resolution, channels);
        map.Clear(Enumerable.Repeat(value, channels).ToArray());
        return map;
    }

    extension(Map)
    {
        /// <summary>A zero map at the running build's resolution.</summary>
        internal static Map New(bool clear, int channels) => Filled(Current, channels, 0f);

        internal static Map Empty(bool clear) => Filled(Current, 1, 0f);

        internal static Map Fill(float value) => Filled(Current, 1, value);

        internal static Map Zero(int size) => Filled(new Resolution(size), 1, 0f);
    }
}

internal static class NodeMaps
{
    /// <summary>Disconnects every port of the node (the engine's ClearNodePorts).</summary>
    internal static void ClearConnections(this Node node) => node.ClearNodePorts();

    extension(Node)
    {
        /// <summary>The name of the optional source port.</summary>
        internal static string PORT_SOURCE => "Source";
    }

    extension(Port port)
    {
        /// <summary>The port's connection as a list (empty when unconnected).</summary>
        internal List<Connection> Connections => port.Connection is null ? [] : [port.Connection];

        /// <summary>The terrain of the session's current asset.</summary>
        internal Terrain Terrain => ProjectSession.Terrain;
    }

    extension(Project)
    {
        internal static Terrain Terrain => ProjectSession.Terrain;

        /// <summary>Every node of the open project.</summary>
        internal static IEnumerable<Node> Nodes => NodeQueries.NodeMap.Values;
    }

    internal static Port FindPort(this Node node, string name) => node.GetPort(name);

    extension(Node node)
    {
        /// <summary>The map on the node's primary output.</summary>
        internal Map Map => node.GetInputMap(node.Out.Name);
    }
}
