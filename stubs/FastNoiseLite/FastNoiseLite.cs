// Stand-in for the FastNoiseLite library: seeded 2D gradient and cellular noise with fBm, written from the warp code's calls.
using System.Numerics;

/// <summary>A run of sample points (x, y, z) read as noise coordinates: x and y scaled, z shifts both.</summary>
public readonly ref struct CoordinateCollection2f
{
    public readonly ReadOnlySpan<Vector3> Points;
    public readonly int Count;
    public readonly float ScaleX, ScaleY, Offset;

    public CoordinateCollection2f(ReadOnlySpan<Vector3> points, int count, float scaleX, float scaleY, float offset)
    {
        Points = points; Count = count; ScaleX = scaleX; ScaleY = scaleY; Offset = offset;
    }
}

public class FastNoiseLite
{
    public enum NoiseType { OpenSimplex2, Cellular }
    public enum FractalType { None, FBm }
    public enum CellularReturnType { Distance, Distance2, Distance2Add, Distance2Sub, Distance2Mul, Distance2Div }

    private int _seed = 1337;
    private float _frequency = 0.01f;
    private NoiseType _noiseType = NoiseType.OpenSimplex2;
    private FractalType _fractalType = FractalType.None;
    private CellularReturnType _cellularReturn = CellularReturnType.Distance;
    private int _octaves = 3;
    private float _lacunarity = 2f;
    private float _gain = 0.5f;
    private float _jitter = 1f;

    public FastNoiseLite(int seed = 1337) => _seed = seed;

    public void SetSeed(int seed) => _seed = seed;
    public void SetFrequency(float frequency) => _frequency = frequency;
    public void SetNoiseType(NoiseType type) => _noiseType = type;
    public void SetFractalType(FractalType type) => _fractalType = type;
    public void SetCellularReturnType(CellularReturnType type) => _cellularReturn = type;
    public void SetFractalOctaves(int octaves) => _octaves = Math.Max(1, octaves);
    public void SetFractalLacunarity(float lacunarity) => _lacunarity = lacunarity;
    public void SetFractalGain(float gain) => _gain = gain;
    public void SetJitter(float jitter) => _jitter = jitter;

    /// <summary>Writes the noise value of each point of the collection into output.</summary>
    public void GetGradientFanSpan(float[] output, CoordinateCollection2f coordinates)
    {
        int n = Math.Min(Math.Min(coordinates.Count, coordinates.Points.Length), output.Length);
        for (int i = 0; i < n; i++)
        {
            var p = coordinates.Points[i];
            output[i] = GetNoise(p.X * coordinates.ScaleX + p.Z + coordinates.Offset, p.Y * coordinates.ScaleY + p.Z + coordinates.Offset);
        }
    }

    /// <summary>Noise in about -1..1 at (x, y).</summary>
    public float GetNoise(float x, float y)
    {
        x *= _frequency; y *= _frequency;
        if (_fractalType == FractalType.None) return Single(_seed, x, y);
        float sum = 0f, amp = 1f, norm = 0f;
        int seed = _seed;
        for (int o = 0; o < _octaves; o++)
        {
            sum += Single(seed++, x, y) * amp;
            norm += amp;
            amp *= _gain;
            x *= _lacunarity; y *= _lacunarity;
        }
        return sum / norm;
    }

    private float Single(int seed, float x, float y) => _noiseType == NoiseType.Cellular ? Cellular(seed, x, y) : Gradient(seed, x, y);

    private static uint Hash(int seed, int x, int y)
    {
        uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du;
        h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
        return h;
    }

    // Gradient noise: a pseudo-random unit gradient at each lattice corner, blended with a quintic fade.
    private static float Gradient(int seed, float x, float y)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        float Corner(int cx, int cy, float dx, float dy)
        {
            float a = Hash(seed, cx, cy) * (MathF.Tau / uint.MaxValue);
            return MathF.Cos(a) * dx + MathF.Sin(a) * dy;
        }
        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        float u = Fade(fx), v = Fade(fy);
        float a0 = Corner(x0, y0, fx, fy), a1 = Corner(x0 + 1, y0, fx - 1, fy);
        float b0 = Corner(x0, y0 + 1, fx, fy - 1), b1 = Corner(x0 + 1, y0 + 1, fx - 1, fy - 1);
        float a = a0 + (a1 - a0) * u, b = b0 + (b1 - b0) * u;
        return (a + (b - a) * v) * 1.41421356f;
    }

    // Cellular noise: one jittered feature point per cell; returns the nearest or the two nearest distances combined.
    private float Cellular(int seed, float x, float y)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float d1 = float.MaxValue, d2 = float.MaxValue;
        for (int cy = yi - 1; cy <= yi + 1; cy++)
            for (int cx = xi - 1; cx <= xi + 1; cx++)
            {
                uint h = Hash(seed, cx, cy);
                float px = cx + 0.5f + ((h & 0xFFFF) / 65535f - 0.5f) * _jitter;
                float py = cy + 0.5f + ((h >> 16) / 65535f - 0.5f) * _jitter;
                float d = (px - x) * (px - x) + (py - y) * (py - y);
                if (d < d1) { d2 = d1; d1 = d; }
                else if (d < d2) d2 = d;
            }
        d1 = MathF.Sqrt(d1); d2 = MathF.Sqrt(d2);
        return _cellularReturn switch
        {
            CellularReturnType.Distance => d1 - 1f,
            CellularReturnType.Distance2 => d2 - 1f,
            CellularReturnType.Distance2Add => (d1 + d2) * 0.5f - 1f,
            CellularReturnType.Distance2Sub => d2 - d1 - 1f,
            CellularReturnType.Distance2Mul => d1 * d2 * 0.5f - 1f,
            _ => d1 / MathF.Max(d2, 1e-6f) - 1f,
        };
    }
}
