/* Map operations and helpers the Cliffs, Colorize, Shade, Sunlight and MountainRange nodes call and the tree held nowhere. */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

namespace DalsaTec.Gaea.Nodes
{
    internal static partial class MapTools
    {
        // Unit surface normal of a height array at (x, y); z scales height units to pixels.
        internal static Vector3 NormalAt(float[] h, int w, int ht, int x, int y, float z)
        {
            var (dx, dy) = Diff(h, w, ht, x, y);
            return Vector3.Normalize(new Vector3(-dx * 0.5f * z, -dy * 0.5f * z, 1f));
        }

        // Direction towards a light at azimuth/elevation in degrees (azimuth clockwise from -y).
        internal static Vector3 LightDir(float azimuth, float elevation)
        {
            float a = azimuth * Core.SafeMath.kDegToRad, e = elevation * Core.SafeMath.kDegToRad;
            return new Vector3(MathF.Sin(a) * MathF.Cos(e), -MathF.Cos(a) * MathF.Cos(e), MathF.Sin(e));
        }

        internal static Map Pow(this Map map, float power) => map.Power(power);

        // Walks the primary-input chain upstream (from depth minDepth) to the first node whose input port is connected.
        internal static Node GetSrcNodeRecursive(this Node node, int port, int minDepth)
        {
            var current = node.In?.GetConnectedNode();
            for (int depth = 1; current != null && depth < 256; depth++, current = current.In?.GetConnectedNode())
                if (depth >= minDepth && current.Ins.Length > port && current.Ins[port].IsConnected)
                    return current;
            return null;
        }

        // The first map up the primary-input chain that is not a colour render.
        internal static Map FindHeightMap(this Node node)
        {
            for (var port = node.In; port?.Connection?.Target != null; port = port.GetConnectedNode()?.In)
                if (port.Connection.Target.RenderIntent is not (RenderIntent.Color or RenderIntent.Render))
                    return port.GetConnectedMap();
            return null;
        }
    }

    // Slider values (0..1) onto the working ranges of sizes and amounts.
    internal static class ValueMapping
    {
        // Exponential: each quarter of the slider doubles the size, 1/16 at 0 to 1 at 1.
        internal static float MapSize(float value) => MathF.Pow(2f, 4f * (Math.Clamp(value, 0f, 1f) - 1f));

        // Quadratic: finer control near zero, 0 stays 0.
        internal static float MapAmount(float value) => value * value;
    }

    // Smoothing pass with the run-settings shape of the engine's kernels.
    internal static class SmoothKernel
    {
        internal sealed class Settings
        {
            internal Resolution Resolution { get; set; }
            internal float Strength { get; set; }
        }

        internal static void Run(Settings settings, ref Map input, ref Map output)
        {
            var src = input.Resolution.X == settings.Resolution.X && input.Resolution.Y == settings.Resolution.Y ? input : Engine.Utilities.Transformer.Resize(input.Copy(), settings.Resolution);
            output = src.Smooth(settings.Strength);
        }
    }

    // The palette (CLUT) library the colour nodes pick from.
    internal static class SatMaps
    {
        internal static GradientLibrary Instance => PluginRegistry.Gradients;

        internal static Task RefreshAsync(bool force) => PluginRegistry.LoadGradientsAsync(force);
    }

    internal static class Selectors
    {
        internal static Map Height(ref Map height, float min, float max, float falloff) => MaskFunctions.HeightMask(height, min, max, falloff);

        internal static Map Slope(Map height, float min, float max, float falloff) => MaskFunctions.SlopeMask(height, min, max, falloff);
    }

    internal static class gm
    {
        // Unsharp mask: adds the difference from a 2-pixel blur, scaled by amount.
        internal static Map Sharpen(Map map, float amount) => map.Zip(map.Blur(2f), (v, b) => v + (v - b) * amount);
    }

    internal static class Algorithms
    {
        // Ridged multifractal (Musgrave): octave weights from the previous signal, spectral exponent h, stretched along x.
        internal static Map mf(int resolution, float scale, float h, float lacunarity, int octaves, float offset, float gain, float amplitude, float stretch, int ridged, int seed)
        {
            var res = new Resolution(resolution);
            var map = new Map(res);
            var data = map.Data;
            var noise = new FastNoiseLite(seed);
            noise.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
            noise.SetFrequency(1f);
            Parallel.For(0, res.Y, y =>
            {
                for (int x = 0; x < res.X; x++)
                {
                    float u = x * scale / res.X / (1f + stretch), v = y * scale / res.Y, f = 1f, weight = 1f, sum = 0f;
                    for (int o = 0; o < Math.Max(1, octaves); o++, f *= lacunarity)
                    {
                        float n = noise.GetNoise(u * f + o * 17.3f, v * f - o * 9.1f);
                        float signal = ridged != 0 ? offset - MathF.Abs(n) : n + offset;
                        signal *= signal * weight;
                        weight = Math.Clamp(signal * gain, 0f, 1f);
                        sum += signal * MathF.Pow(f, -h) * amplitude;
                    }
                    data[y * res.X + x] = sum;
                }
            });
            return map.Normalize();
        }
    }

    // Cast-shadow, occlusion and shading passes of a height field under one light.
    internal sealed class BasicRender(Resolution resolution)
    {
        internal LightingAmbientOcclusionModel AoModel { get; set; }
        internal bool SoftShadows { get; set; }
        internal int AoQuality { get; set; } = 8;
        internal float AoDispersion { get; set; } = 0.5f;
        internal float Bump { get; set; } = 1f;
        internal bool Sunlight { get; set; } = true;
        internal float AoStrength { get; set; } = 1f;
        internal bool Smooth { get; set; }
        internal bool Shadows { get; set; } = true;
        internal float ReflectSky { get; set; }
        internal float ReflectFloor { get; set; }
        internal float ShadowsHardness { get; set; } = 1f;
        internal Map ShadesOut { get; private set; }
        internal Map ReflectiveOut { get; private set; }
        internal Map HillOut { get; private set; }
        internal Map OcclusionOut { get; private set; }
        internal Map SoftOut { get; private set; }
        private Vector3 light = MapTools.LightDir(315f, 45f);

        internal void AmbientLighting(float azimuth, float elevation) => light = MapTools.LightDir(azimuth, elevation);

        internal void MakeRenders(Map heights, Map color)
        {
            var (h, w, ht) = Prepare(heights);
            float z = w * 0.25f * Bump;
            var hill = new float[w * ht];
            var refl = new float[w * ht];
            var shade = new float[w * ht];
            var ao = Occlusion(h, w, ht, z);
            Parallel.For(0, ht, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    var n = MapTools.NormalAt(h, w, ht, x, y, z);
                    float direct = MathF.Max(0f, Vector3.Dot(n, light));
                    float sky = n.Z * ReflectSky, floor = (1f - n.Z) * 0.5f * ReflectFloor;
                    hill[i] = Math.Clamp((Sunlight || (ReflectSky == 0 && ReflectFloor == 0) ? direct : 0f) + sky + floor, 0f, 1f);
                    float shadow = Shadows ? Shadow(h, w, ht, x, y, z) : 1f;
                    shade[i] = Math.Clamp(direct * shadow * 0.8f + ao[i] * 0.2f, 0f, 1f);
                    refl[i] = Math.Clamp(MathF.Max(0f, Vector3.Reflect(-light, n).Z) * n.Z, 0f, 1f);
                }
            });
            HillOut = new Map(resolution, hill);
            OcclusionOut = new Map(resolution, ao);
            ShadesOut = color.Zip(new Map(resolution, shade), (c, s) => c * s);
            ReflectiveOut = color.Zip(new Map(resolution, refl), (c, r) => c * r);
        }

        // Wrapped diffuse light with soft shadows; tilt and turn (radians) offset the light.
        internal void SoftLighting(Map heights, float tilt, float turn, float elevation, float azimuth)
        {
            light = MapTools.LightDir(azimuth + turn * Core.SafeMath.kRadToDeg, elevation + tilt * Core.SafeMath.kRadToDeg);
            SoftShadows = true;
            var (h, w, ht) = Prepare(heights);
            float z = w * 0.25f * Bump;
            var soft = new float[w * ht];
            Parallel.For(0, ht, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float wrap = (Vector3.Dot(MapTools.NormalAt(h, w, ht, x, y, z), light) + 1f) * 0.5f;
                    soft[y * w + x] = wrap * wrap * Shadow(h, w, ht, x, y, z);
                }
            });
            SoftOut = new Map(resolution, soft);
        }

        private (float[] h, int w, int ht) Prepare(Map heights)
        {
            var m = heights.Resolution.X == resolution.X && heights.Resolution.Y == resolution.Y ? heights : Engine.Utilities.Transformer.Resize(heights.Copy(), resolution);
            if (Smooth) m = m.Blur(1f);
            return (m.Data, resolution.X, resolution.Y);
        }

        // 1 lit, 0 shadowed; soft shadows fade by how closely the ray clears the terrain.
        private float Shadow(float[] h, int w, int ht, int x, int y, float z)
        {
            if (light.Z <= 0f) return 0f;
            var step = Vector2.Normalize(new Vector2(light.X, light.Y) + new Vector2(1e-6f));
            float rise = light.Z / new Vector2(light.X, light.Y).Length() / z, start = h[y * w + x], lit = 1f;
            for (int s = 1; s < w; s++)
            {
                int px = (int)(x + step.X * s), py = (int)(y + step.Y * s);
                if (px < 0 || py < 0 || px >= w || py >= ht) break;
                float clearance = start + rise * s - h[py * w + px];
                if (clearance < 0f) return 0f;
                if (SoftShadows) lit = MathF.Min(lit, clearance * z / s * 8f * ShadowsHardness);
            }
            return Math.Clamp(lit, 0f, 1f);
        }

        // Horizon-based ambient occlusion over AoQuality directions within an AoDispersion-scaled radius.
        private float[] Occlusion(float[] h, int w, int ht, float z)
        {
            var ao = new float[w * ht];
            int dirs = Math.Max(1, AoQuality), radius = Math.Max(2, (int)(AoDispersion * w / 16f));
            bool accumulate = AoModel == LightingAmbientOcclusionModel.Accumulation;
            Parallel.For(0, ht, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float occ = 0f;
                    for (int d = 0; d < dirs; d++)
                    {
                        float a = MathF.Tau * d / dirs, maxTan = 0f, sum = 0f;
                        for (int s = 1; s <= radius; s++)
                        {
                            int px = (int)(x + MathF.Cos(a) * s), py = (int)(y + MathF.Sin(a) * s);
                            if (px < 0 || py < 0 || px >= w || py >= ht) break;
                            float t = (h[py * w + px] - h[y * w + x]) * z / s;
                            maxTan = MathF.Max(maxTan, t);
                            sum += MathF.Max(0f, t / MathF.Sqrt(1f + t * t)) / radius;
                        }
                        occ += accumulate ? sum : maxTan / MathF.Sqrt(1f + maxTan * maxTan);
                    }
                    ao[y * w + x] = Math.Clamp(1f - occ / dirs * AoStrength, 0f, 1f);
                }
            });
            return ao;
        }
    }

    // Sun exposure integrated over a span of the year (128 steps) at a latitude, north rotated by degrees.
    internal sealed class SunlightCalculation(Resolution resolution)
    {
        internal Map Map { get; private set; }

        internal void Sunlight(Map heights, int fromStep, int toStep, int latitude, float north)
        {
            var m = heights.Resolution.X == resolution.X && heights.Resolution.Y == resolution.Y ? heights : Engine.Utilities.Transformer.Resize(heights.Copy(), resolution);
            int w = resolution.X, ht = resolution.Y;
            float[] h = m.Data, sum = new float[w * ht];
            float phi = latitude * Core.SafeMath.kDegToRad, z = w * 0.25f;
            var suns = new List<Vector3>();
            int days = Math.Max(1, toStep - fromStep), dayStep = Math.Max(1, days / 8), samples = 0;
            for (int d = fromStep; d <= Math.Max(fromStep, toStep); d += dayStep)
                for (int hour = -180; hour < 180; hour += 15, samples++)
                {
                    float decl = -23.44f * Core.SafeMath.kDegToRad * MathF.Cos(MathF.Tau * (d / 128f + 10f / 365f));
                    float ha = hour * Core.SafeMath.kDegToRad;
                    float sinE = MathF.Sin(phi) * MathF.Sin(decl) + MathF.Cos(phi) * MathF.Cos(decl) * MathF.Cos(ha);
                    if (sinE <= 0f) continue;
                    float az = MathF.Atan2(MathF.Sin(ha), MathF.Cos(ha) * MathF.Sin(phi) - MathF.Tan(decl) * MathF.Cos(phi)) * Core.SafeMath.kRadToDeg + 180f;
                    suns.Add(MapTools.LightDir(az + north, MathF.Asin(sinE) * Core.SafeMath.kRadToDeg));
                }
            Parallel.For(0, ht, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    var n = MapTools.NormalAt(h, w, ht, x, y, z);
                    float e = 0f;
                    foreach (var s in suns) e += MathF.Max(0f, Vector3.Dot(n, s));
                    sum[y * w + x] = e / Math.Max(1, samples);
                }
            });
            Map = new Map(resolution, sum);
        }
    }
}

namespace DalsaTec.Gaea.Nodes.Core
{
    internal static class Masking
    {
        // Takes other where the mask is set, map elsewhere.
        internal static Map Combine(Map map, Map other, Map mask) => map.Combine(other, mask);
    }
}
