/* The noise fields behind Noises.Perlin, Noises.Voronoi and Noises.Gabor, sampled over the unit square (or the given corners) and levelled to 0..1. */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class Generators
{
    /// <summary>Fills a map with f(u, v), u and v running over [topLeft, bottomRight] (the unit square when both are default) plus offset.</summary>
    private static Map Sample(Resolution res, Vector2 offset, Vector2 topLeft, Vector2 bottomRight, Func<float, float, float> f)
    {
        if (topLeft == default && bottomRight == default) bottomRight = Vector2.One;
        var map = new Map(res);
        var data = map.Data;
        Parallel.For(0, res.Y, y =>
        {
            for (int x = 0; x < res.X; x++)
            {
                float u = topLeft.X + (bottomRight.X - topLeft.X) * x / res.X + offset.X;
                float v = topLeft.Y + (bottomRight.Y - topLeft.Y) * y / res.Y + offset.Y;
                data[y * res.X + x] = f(u, v);
            }
        });
        return map.Normalize();
    }

    private static FastNoiseLite Fractal(int seed, float frequency, int octaves, FastNoiseLite.NoiseType type = FastNoiseLite.NoiseType.OpenSimplex2)
    {
        var n = new FastNoiseLite(seed);
        n.SetNoiseType(type);
        n.SetFrequency(frequency);
        n.SetFractalType(octaves > 1 ? FastNoiseLite.FractalType.FBm : FastNoiseLite.FractalType.None);
        n.SetFractalOctaves(octaves);
        return n;
    }

    /// <summary>Fractal gradient noise: scale sets the feature size, gain the lacunarity of the octaves, type folds it (ridged, billowy); a warp type other than None displaces the lookup by a second noise of the given frequency and amplitude.</summary>
    internal static Map Noise(int resolution, float scale, int octaves, float gain, PerlinNoiseType type, int seed, NoiseWarpType warpType, float frequency, float amplitude, int warpOctaves, float scaleX, float scaleY, Vector2 offset, Vector2 topLeft, Vector2 bottomRight)
    {
        var n = Fractal(seed, 2f / MathF.Max(scale, 0.01f), Math.Max(1, octaves));
        n.SetFractalLacunarity(1f / MathF.Max(gain, 0.05f));
        var w = warpType == NoiseWarpType.None ? null : Fractal(seed + 1, MathF.Max(frequency, 1e-3f) * 40f, Math.Max(1, warpOctaves));
        return Sample(new Resolution(resolution), offset, topLeft, bottomRight, (u, v) =>
        {
            u *= scaleX; v *= scaleY;
            if (w != null) { u += w.GetNoise(u, v) * amplitude; v += w.GetNoise(v + 17.3f, u) * amplitude; }
            float s = n.GetNoise(u, v);
            return type switch
            {
                PerlinNoiseType.Ridged => 1f - MathF.Abs(s),
                PerlinNoiseType.Billowy => MathF.Abs(s),
                _ => s
            };
        });
    }

    /// <summary>Cellular noise: one jittered point per cell, scale setting the cell size; the form picks the nearest distance, the second, or their difference; Manhattan-like functions fold it.</summary>
    internal static Map Voronoi(int resolution, float scale, VoronoiFunction function, VoronoiForm form, int warp, float warpFrequency, float amplitude, int warpOctaves, int seed, float w, float z, float jitter, Vector2 offset, Vector2 topLeft, Vector2 bottomRight)
    {
        var n = Fractal(seed, 2f / MathF.Max(scale, 0.01f), 1, FastNoiseLite.NoiseType.Cellular);
        n.SetJitter(jitter * 2f);
        n.SetCellularReturnType(form switch
        {
            VoronoiForm.F1Minus or VoronoiForm.D => FastNoiseLite.CellularReturnType.Distance2Sub,
            VoronoiForm.N => FastNoiseLite.CellularReturnType.Distance2,
            VoronoiForm.A => FastNoiseLite.CellularReturnType.Distance2Add,
            VoronoiForm.M => FastNoiseLite.CellularReturnType.Distance2Mul,
            _ => FastNoiseLite.CellularReturnType.Distance
        });
        var wn = warp > 0 ? Fractal(seed + 1, MathF.Max(warpFrequency, 1e-3f) * 40f, Math.Max(1, warpOctaves)) : null;
        return Sample(new Resolution(resolution), offset, topLeft, bottomRight, (u, v) =>
        {
            u *= w; v *= z;
            if (wn != null) { u += wn.GetNoise(u, v) * amplitude; v += wn.GetNoise(v + 17.3f, u) * amplitude; }
            float d = n.GetNoise(u, v);
            return function == VoronoiFunction.Squared ? d * d : d;
        });
    }

    /// <summary>Oriented noise: gradient noise stretched by anisotropy along the direction in degrees, entropy adding octaves, each value scaled by the modulation map where given.</summary>
    internal static float[] GaborNoise(int resolution, float size, float entropy, float anisotropy, float direction, int seed, float[] modulation)
    {
        var n = Fractal(seed, 2f / MathF.Max(size, 0.01f), 1 + (int)(Math.Clamp(entropy, 0f, 1f) * 4f));
        float a = direction * MathF.PI / 180f, c = MathF.Cos(a), s = MathF.Sin(a), stretch = 1f + anisotropy * 8f;
        var data = Sample(new Resolution(resolution), default, default, default, (u, v) =>
        {
            float along = u * c + v * s, across = -u * s + v * c;
            return n.GetNoise(along, across * stretch);
        }).Data;
        var result = (float[])data.Clone();
        if (modulation != null)
            for (int i = 0; i < result.Length && i < modulation.Length; i++) result[i] *= modulation[i];
        return result;
    }

    /// <summary>
    /// Multifractal sum: each octave (frequency from size, lacunarity 2) is folded by the noise type
    /// and weighted by gain and, through damping, by the sum so far; variation modulates each
    /// octave's weight with a slower noise at the given contrast, bias shifts the result; with warp
    /// on, the lookup is displaced warpIterations times at the relative warp size and strength
    /// (roughness adding octaves, attenuation shrinking each pass); anisotropy stretches and
    /// rotation (degrees) turns the field.
    /// </summary>
    internal static Map MultiFractal3(Resolution resolution, MultifractalNoiseType type, int octaves, float size, float featureSize, float gain, float edgeSmoothing, VariationType variationType, float variation, float smoothness, float bias, float variationContrast, float damping, bool warp, int warpKind, float relativeWarpSize, float warpStrength, float warpRoughness, float warpAttenuation, int warpIterations, int seed, float anisotropy, float relativeWarpAnisotropy, float rotation, Vector2 offset, Vector2 topLeft, Vector2 bottomRight)
    {
        float frequency = 2f / MathF.Max(size * (0.5f + featureSize), 0.01f);
        var basis = Fractal(seed, frequency, 1);
        var vary = Fractal(seed + 7, frequency * 0.25f, 2);
        var w = warp ? Fractal(seed + 13, frequency / MathF.Max(relativeWarpSize, 0.05f), 1 + (int)(warpRoughness * 6f)) : null;
        float a = rotation * MathF.PI / 180f, c = MathF.Cos(a), s = MathF.Sin(a), stretch = 1f + anisotropy * 4f;
        int count = Math.Max(1, octaves);
        return Sample(resolution, offset, topLeft, bottomRight, (u, v) =>
        {
            float x = (u * c + v * s) * stretch, y = -u * s + v * c;
            if (w != null)
            {
                float strength = warpStrength * 0.2f;
                for (int i = 0; i < Math.Max(1, warpIterations); i++, strength *= 1f - warpAttenuation * 0.5f)
                {
                    float dx = w.GetNoise(x, y), dy = w.GetNoise(y + 31.7f, x);
                    x += dx * strength * relativeWarpAnisotropy; y += dy * strength;
                }
            }
            float sum = 0f, amp = 1f, f = 1f;
            for (int o = 0; o < count; o++, amp *= gain, f *= 2f)
            {
                float n = basis.GetNoise(x * f + o * 19.1f, y * f - o * 7.3f);
                n = type switch
                {
                    MultifractalNoiseType.Ridged or MultifractalNoiseType.Ridge => 1f - MathF.Abs(n),
                    MultifractalNoiseType.Billowy => MathF.Abs(n),
                    _ => n * 0.5f + 0.5f
                };
                n = MathF.Pow(MathF.Max(n, 0f), 1f + smoothness + edgeSmoothing);
                float weight = o == 0 ? 1f : Math.Clamp(1f - damping + damping * sum, 0f, 1f);
                if (variation > 0f) weight *= 1f + variation * variationContrast * vary.GetNoise(x * f, y * f);
                sum += n * amp * weight;
            }
            return sum + (bias - 0.5f);
        });
    }
}
