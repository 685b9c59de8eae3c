/* The seeded gradient noise the water and wind nodes sample: 2D or 3D, optional fBm, with a drift that moves the field along the third coordinate (time). */
using System.Numerics;

namespace DalsaTec.Gaea.Nodes.Core;

internal sealed class SimplexNoise
{
    internal enum Dimension { One = 1, Two = 2, Three = 3 }
    internal enum NoiseKind { Simplex }
    internal enum FractalKind { None, FBM }

    /// <summary>A row of sample points, each scaled by (scaleX, scaleY) and offset.</summary>
    internal sealed class VectorSet(Vector3[] points, int count, float scaleX, float scaleY, float offset)
    {
        internal readonly Vector3[] Points = points;
        internal readonly int Count = count;
        internal readonly float ScaleX = scaleX, ScaleY = scaleY, Offset = offset;
    }

    private int _seed;
    private Dimension _dimension = Dimension.Three;
    private FractalKind _fractal = FractalKind.None;
    private float _frequency = 0.01f, _gain = 0.5f, _lacunarity = 2f;
    private Vector3 _drift;
    private const int Octaves = 3;

    internal SimplexNoise(int seed) => _seed = seed;

    internal void SetSeed(int seed) => _seed = seed;
    internal void SetDimension(Dimension dimension) => _dimension = dimension;
    internal void SetNoiseType(NoiseKind kind) { }
    internal void SetFractalType(FractalKind kind) => _fractal = kind;
    internal void SetGain(float gain) => _gain = gain;
    internal void SetLacunarity(float lacunarity) => _lacunarity = lacunarity;
    internal void SetFrequency(float frequency) => _frequency = frequency;
    internal void SetDrift(float x, float y, float z) => _drift = new Vector3(x, y, z);

    /// <summary>Fills count values of row y at time z, starting at x0 and stepping stepX.</summary>
    internal void FillRow(float[] output, int x0, int y, float z, int count, float stepX, float stepY, float scale)
    {
        for (int i = 0; i < count; i++) output[i] = Sample(new Vector3((x0 + i * stepX) * scale, y * stepY * scale, z));
    }

    /// <summary>Fills one value per point of the set, offset by (x, y, z).</summary>
    internal void FillVectors(float[] output, VectorSet set, float x, float y, float z)
    {
        for (int i = 0; i < set.Count; i++)
        {
            var p = set.Points[i];
            output[i] = Sample(new Vector3(p.X * set.ScaleX + set.Offset + x, p.Y * set.ScaleY + set.Offset + y, p.Z + z));
        }
    }

    private float Sample(Vector3 p)
    {
        // The drift moves the field with time (the third coordinate).
        p = new Vector3(p.X + _drift.X * p.Z, p.Y + _drift.Y * p.Z, p.Z * _drift.Z) * _frequency;
        if (_dimension != Dimension.Three) p.Z = 0f;
        if (_fractal == FractalKind.None) return Gradient(_seed, p);
        float sum = 0f, amp = 1f, norm = 0f;
        for (int o = 0; o < Octaves; o++)
        {
            sum += Gradient(_seed + o, p) * amp;
            norm += amp;
            amp *= _gain;
            p *= _lacunarity;
        }
        return sum / norm;
    }

    private static float Gradient(int seed, Vector3 p)
    {
        int x0 = (int)MathF.Floor(p.X), y0 = (int)MathF.Floor(p.Y), z0 = (int)MathF.Floor(p.Z);
        var f = p - new Vector3(x0, y0, z0);
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        float Corner(int i, int j, int k)
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)(x0 + i) * 0x85EBCA77u ^ (uint)(y0 + j) * 0xC2B2AE3Du ^ (uint)(z0 + k) * 0x27D4EB2Fu;
            h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12;
            // One of twelve cube-edge directions.
            var d = f - new Vector3(i, j, k);
            return (h % 12) switch
            {
                0 => d.X + d.Y, 1 => -d.X + d.Y, 2 => d.X - d.Y, 3 => -d.X - d.Y,
                4 => d.X + d.Z, 5 => -d.X + d.Z, 6 => d.X - d.Z, 7 => -d.X - d.Z,
                8 => d.Y + d.Z, 9 => -d.Y + d.Z, 10 => d.Y - d.Z, _ => -d.Y - d.Z,
            };
        }
        float u = Fade(f.X), v = Fade(f.Y), w = Fade(f.Z);
        float L(float a, float b, float t) => a + (b - a) * t;
        return L(L(L(Corner(0, 0, 0), Corner(1, 0, 0), u), L(Corner(0, 1, 0), Corner(1, 1, 0), u), v),
                 L(L(Corner(0, 0, 1), Corner(1, 0, 1), u), L(Corner(0, 1, 1), Corner(1, 1, 1), u), v), w);
    }
}
