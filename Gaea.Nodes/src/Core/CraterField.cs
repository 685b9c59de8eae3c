/* The crater field Landscapes.Crater and Landscapes.Craterfield stamp into a heightmap: craters drawn per unit tile of field space with log-distributed radii, stamped smallest first (bigger craters overwrite smaller ones), each following the local slope, with a rim warped by noise. */
using System.Numerics;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Nodes.Core;

internal sealed class CraterField
{
    private readonly int density;
    private readonly float depthCoeff;
    private readonly int seed;

    // density: crater candidates tried per unit tile (those under half a texel are dropped); depth scales every crater.
    internal CraterField(int density = 10000, float depth = 1f, int seed = 0)
    {
        this.density = density;
        depthCoeff = depth;
        this.seed = seed;
    }

    // Stamps every crater of the field square [topLeft, topLeft + fieldSize] into the map, in place.
    internal void StampField(Map heightmap, Vector2 topLeft, float fieldSize = 1f, float warpStrength = 1f)
    {
        var field = new CraterCanvas(heightmap, this, topLeft, fieldSize, warpStrength, seed);
        float minRadius = field.TexelSize / field.Resolution * 0.5f;
        var craters = new List<(Vector2 Position, float Radius, uint Seed)>();
        // The tile grid reaches one tile past each edge, so craters centred just outside still cut in.
        int n = (int)fieldSize + 3;
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
                craters.AddRange(TileCraters((int)topLeft.X - 1 + x, (int)topLeft.Y - 1 + z, minRadius));
        foreach (var c in craters.OrderBy(c => c.Radius)) Stamp(field, c.Position, c.Radius, c.Seed);
    }

    // Stamps the given craters (field position, field radius), smallest first.
    internal void StampCraters(CraterCanvas field, List<(Vector2, float)> craters)
    {
        foreach (var (position, radius) in craters.OrderBy(c => c.Item2)) Stamp(field, position, radius, RandomUint((uint)seed + 13));
    }

    private IEnumerable<(Vector2, float, uint)> TileCraters(int tileX, int tileZ, float minRadius)
    {
        var random = new Random((int)(RandomUint(Hash(tileX, tileZ)) + (uint)seed));
        const float lnMaxRadius = 12f;
        float logMul = 1f / (MathF.Exp(lnMaxRadius) - 1f);
        var result = new List<(Vector2, float, uint)>();
        for (int i = 0; i < density; i++)
        {
            // The mean of five uniforms mapped through an exponential makes small radii far more common.
            float u = 0f;
            for (int j = 0; j < 5; j++) u += (float)random.NextDouble();
            float radius = (MathF.Exp(u * 0.2f * lnMaxRadius) - 1f) * logMul;
            float x = (float)random.NextDouble(), z = (float)random.NextDouble();
            uint craterSeed = (uint)random.Next();
            if (radius >= minRadius) result.Add((new Vector2(tileX + x, tileZ + z), radius, RandomUint(craterSeed + 13)));
        }
        return result;
    }

    private void Stamp(CraterCanvas field, Vector2 position, float radius, uint craterSeed)
    {
        int res = field.Resolution, size = field.Size;
        var p = field.ToTexel(position);
        float centerX = p.X, centerZ = p.Y, r = field.ToTexel(radius);
        uint hash = RandomUint(craterSeed + (uint)seed);
        // The outline warp grows with the square root of the radius; the depth with the radius in texels.
        float maxDistortion = res / field.TexelSize * 0.03f * MathF.Sqrt(radius) * (0.8f + 9.765625e-05f * (hash & 4095u));
        float depth = 0.15f * (r / res) * depthCoeff, steepness = 1f / r;
        float n2 = Height(field, centerX - r * 0.5f, centerZ - r * 0.5f), n3 = Height(field, centerX + r * 0.5f, centerZ - r * 0.5f);
        float n4 = Height(field, centerX - r * 0.5f, centerZ + r * 0.5f), n5 = Height(field, centerX + r * 0.5f, centerZ + r * 0.5f);
        float ground = (Height(field, centerX, centerZ) + n2 + n3 + n4 + n5) * 0.2f;
        // The local slope, partly flattened, tilts the crater with the terrain.
        float slopeX = 0.5f * (n3 - n2 + n5 - n4) / (r * 0.5f) * 0.4f, slopeZ = 0.5f * (n4 - n2 + n5 - n3) / (r * 0.5f) * 0.45f;
        int startX = Math.Clamp((int)(centerX - r - maxDistortion) + 1, 0, res - 1), endX = Math.Clamp((int)(centerX + r + maxDistortion), 0, res - 1);
        int startZ = Math.Clamp((int)(centerZ - r - maxDistortion) + 1, 0, res - 1), endZ = Math.Clamp((int)(centerZ + r + maxDistortion), 0, res - 1);
        var offsets = new int[4];
        for (int i = 0; i < 4; i++)
        {
            hash = RandomUint(hash);
            offsets[i] = (int)((hash & 65535u) * 1.5258789e-05f * size / field.TexelSize);
        }
        Parallel.For(startZ, endZ + 1, zz =>
        {
            for (int xx = startX; xx <= endX; xx++)
            {
                float ox = xx + field.OffsetX[size * ((zz + offsets[1]) & (size - 1)) + ((xx + offsets[0]) & (size - 1))] * maxDistortion - centerX;
                float oz = zz + field.OffsetZ[size * ((zz + offsets[3]) & (size - 1)) + ((xx + offsets[2]) & (size - 1))] * maxDistortion - centerZ;
                float distanceSq = ox * ox + oz * oz;
                if (distanceSq >= r * r) continue;
                Bake(MathF.Sqrt(distanceSq) * steepness, radius, out float height, out float mask, out float floor);
                float profile = RoundAntiAliased(ground + slopeX * ox + slopeZ * oz + height * depth, floor * depth + ground, depthCoeff * 0.004f, 0.2f);
                int index = zz * res + xx;
                field.Heights[index] = profile * mask + (1f - mask) * field.Heights[index];
            }
        });
    }

    // The crater shape at a distance normalised to the radius: a cubic bowl inside 0.5, a quadratic rim falling to 0 at 1.
    private static void Bake(float distance, float noiseCoeff, out float height, out float mask, out float floor)
    {
        const float bottom = -1f;
        float rim = 0.4f / (1f + noiseCoeff * 3f), t = 1f - noiseCoeff;
        floor = -1.1f + (1f - t * t * t) * 1.05f;
        if (distance > 1f)
        {
            height = mask = floor = 0f;
            return;
        }
        if (distance < 0.5f)
        {
            height = distance * distance * distance * 8f * (rim - bottom) + bottom;
            mask = 1f;
            return;
        }
        mask = 2f * (1f - distance) * 2f * (1f - distance);
        height = mask * rim;
    }

    // Soft lower clamp of a against b: values below b ease toward b - mag, with a linear tail past 1 - eps; a negative mag clamps from above.
    private static float RoundAntiAliased(float a, float b, float mag, float eps)
    {
        if (mag < 0f) return -RoundAntiAliased(-a, -b, -mag, eps);
        if (a >= b) return a;
        float m = (b - a) / (mag * 2f);
        if (m > 1f - eps) return b - mag * (1f - eps * eps + 2f * eps * (m - 1f + eps));
        m = (1f - m) * (1f - m);
        return b + mag * (m - 1f);
    }

    // Bilinear height at texel centres; points off the map read the edge texels.
    private static float Height(CraterCanvas field, float x, float z)
    {
        int size = field.Resolution;
        x -= 0.5f;
        z -= 0.5f;
        int left = (int)x, bottom = (int)z;
        float tx = x - left, tz = z - bottom;
        int l = Math.Clamp(left, 0, size - 1), rt = Math.Clamp(left + 1, 0, size - 1), b = Math.Clamp(bottom, 0, size - 1), t = Math.Clamp(bottom + 1, 0, size - 1);
        float upper = field.Heights[size * b + l] * (1f - tx) + field.Heights[size * b + rt] * tx;
        float lower = field.Heights[size * t + l] * (1f - tx) + field.Heights[size * t + rt] * tx;
        return upper * (1f - tz) + lower * tz;
    }

    private static uint Hash(int x, int z) => unchecked((uint)(((-2128831035 ^ x) * 16777619 ^ z) * 16777619));

    private static uint RandomUint(uint value) => unchecked(1402024253u * value + 586950981u);

    /// <summary>The heightmap a field is stamped into, its field-space window and the warp offsets of the crater outlines.</summary>
    internal sealed class CraterCanvas
    {
        internal Resolution MapResolution;
        internal readonly float[] Heights;
        internal readonly CraterField Parent;
        internal readonly Vector2 TopLeft;
        internal readonly float TexelSize;
        internal readonly int Size;
        internal readonly float[] OffsetX, OffsetZ;

        // texelSize is the field size the map covers; warpStrength scales the outline warp.
        internal CraterCanvas(Map heightmap, CraterField parent, Vector2 topLeft, float texelSize, float warpStrength, int seed)
        {
            MapResolution = heightmap.Resolution;
            Heights = heightmap[0].Data;
            Parent = parent;
            TopLeft = topLeft;
            TexelSize = texelSize;
            Size = MapResolution.X;
            OffsetX = new float[Size * Size];
            OffsetZ = new float[Size * Size];
            const float frequency = 0.5f / 20f;
            var noiseX = Warp(seed + 8, frequency);
            var noiseZ = Warp(seed + 9, frequency);
            // The warp fades to zero over a border band, so outlines meet the map edges unwarped.
            float warpScale = 0.5f * (Size * frequency / texelSize);
            Parallel.For(0, Size, z =>
            {
                var points = new Vector3[Size];
                for (int x = 0; x < Size; x++) points[x] = new Vector3(topLeft.X + texelSize * x / Size, topLeft.Y + texelSize * z / Size, 0f);
                var set = new SimplexNoise.VectorSet(points, Size, 1f, 1f, 0f);
                float[] nx = new float[Size], nz = new float[Size];
                noiseX.FillVectors(nx, set, 0f, 0f, 0f);
                noiseZ.FillVectors(nz, set, 0f, 0f, 0f);
                float fadeZ = Ease(MathF.Min(MathF.Min(z, Size - 1 - z) / warpScale, 1f));
                for (int x = 0; x < Size; x++)
                {
                    float fade = Ease(MathF.Min(MathF.Min(x, Size - 1 - x) / warpScale, 1f)) * fadeZ * warpStrength;
                    OffsetX[z * Size + x] = nx[x] * fade;
                    OffsetZ[z * Size + x] = nz[x] * fade;
                }
            });
        }

        internal int Resolution => MapResolution.X;

        // Texel position to field position (the inverse of ToTexel).
        internal Vector2 ToField(Vector2 texel) => texel * (TexelSize / Resolution) + TopLeft;

        // Texel length to field length.
        internal float ToFieldLength(float texels) => texels * TexelSize / Resolution;

        internal Vector2 ToTexel(Vector2 position) => (position - TopLeft) * (Resolution / TexelSize);

        internal float ToTexel(float length) => length * Resolution / TexelSize;

        private static SimplexNoise Warp(int seed, float frequency)
        {
            var noise = new SimplexNoise(seed);
            noise.SetDimension(SimplexNoise.Dimension.Two);
            noise.SetFractalType(SimplexNoise.FractalKind.FBM);
            noise.SetLacunarity(1f / frequency);
            noise.SetGain(0.45f);
            return noise;
        }

        // Quintic smoothstep: 0 at 0, 1 at 1, flat at both ends.
        private static float Ease(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
    }
}
