/*
 * Stamps single craters into a square heightmap, changing it in place with each RenderCrater call.
 * The constructor fills two warp grids twice the heightmap's width from seeded FBM Perlin noise
 * and seeds one shared Random. Every call draws its distortion factor and grid patch from that
 * Random, so output depends on the number and order of calls. Each crater fits a tilted plane to
 * the terrain around its centre, adds a bowl-and-rim profile from Bake, and blends it over the
 * original heights by a mask that fades toward the edge.
 */
using Gaea.Processors.Makers.Internal;
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Gaea.Processors.Utilities
{
    internal class RoundCratersHelper
    {
        private float[] _offsetX;
        private float[] _offsetZ;
        private int _resolution;
        private int _size;
        private Random _random;
        private float _craterDepthCoeff;
        private float _warpStrength;

        /// <summary>
        /// resolution is the heightmap width. The warp grids are 2 · resolution square, so a
        /// crater's box plus a random shift fits inside them. warpStrength feeds both the
        /// lacunarity and the distortion amplitude.
        /// </summary>
        public RoundCratersHelper(int resolution, float craterDepthCoeff, float warpStrength = 1, int seed = 0)
        {
            _resolution = resolution;
            _warpStrength = warpStrength;
            _craterDepthCoeff = craterDepthCoeff;
            _size = resolution * 2;
            _offsetX = new float[_size * _size];
            _offsetZ = new float[_size * _size];
            FNSIMD warpNoise = new FNSIMD(1337);
            // This value feeds only the lacunarity, as its reciprocal. Example: resolution 512 and
            // warpStrength 1 give 12.8, so lacunarity ≈ 0.078.
            float frequency = (float)resolution * 0.025f * warpStrength;
            int octaves = 7;
            float gain = 0.45f;
            float lacunarity = 1f / frequency;
            warpNoise.SetFractalType(FNSIMD.FractalType.FBM);
            warpNoise.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
            warpNoise.SetFractalOctaves(octaves);
            warpNoise.SetFractalLacunarity(lacunarity);
            warpNoise.SetFractalGain(gain);
            warpNoise.SetSeed(seed + 8);
            // One generator, reseeded between fills, produces the X offsets from seed + 8 and the
            // Z offsets from seed + 9.
            warpNoise.FillNoiseSet(_offsetX, 0, 0, 0, _size, _size, 1, 1f);
            warpNoise.SetSeed(seed + 9);
            warpNoise.FillNoiseSet(_offsetZ, 0, 0, 0, _size, _size, 1, 1f);
            _random = new Random(seed + 7);
        }

        /// <summary>
        /// Same cubic bowl and squared outer fall-off as the Craterfield profile, but the inner
        /// half mixes in a floor directly: 30% bowl plus 70% of its maximum with −1.1 + 1.05 · (1 −
        /// (1 − c)³). Example: c = 0.5 gives a floor of about −0.18, so the centre becomes 0.3 ·
        /// (−1) + 0.7 · (−0.18) ≈ −0.43.
        /// </summary>
        private void Bake(float distance, out float height, out float mask, float noiseCoeff = 0f)
        {
            float halfCraterRadius = -1f;
            float craterRim = 0.4f;
            craterRim /= 1f + noiseCoeff * 3f;
            if (distance > 1f) {
                height = 0f;
                mask = 0f;
                return;
            }
            if (distance < 0.5f) {
                height = distance * distance * distance * 8f;
                height = height * (craterRim - halfCraterRadius);
                height += halfCraterRadius;
                float t = 1f - noiseCoeff;
                t *= t * t;
                t = 1f - t;
                float noise = -1.1f + t * 1.05f;
                height = height * 0.3f + 0.7f * Math.Max(height, noise);
                mask = 1f;
                return;
            }
            height = 2f * (1f - distance);
            height *= height;
            mask = height;
            height *= craterRim;
        }

        /// <summary>
        /// centerX, centerZ and r are in texels. texelRadius scales the distortion by its square
        /// root and goes to Bake as the noise coefficient.
        /// </summary>
        public void RenderCrater(float[] heightmap, float centerX, float centerZ, float r, float texelRadius)
        {
            // Distortion in texels: resolution · 0.03 · √texelRadius, times a random factor in
            // [0.7, 1.3), times warpStrength. Example: resolution 1024, texelRadius 0.25 and
            // factor 1 give 15.36.
            float maxDistortion = (float)_resolution * 0.03f * (float)Math.Sqrt(texelRadius) * (0.7f + 0.6f * (float)_random.NextDouble()) * _warpStrength;
            float depth = 0.1f * (r / (float)_resolution) * _craterDepthCoeff;
            float steepness = 1f / r;
            float noise1 = GetHeightTexel(heightmap, centerX, centerZ),
                noise2 = GetHeightTexel(heightmap, centerX - r * 0.5f, centerZ - r * 0.5f),
                noise3 = GetHeightTexel(heightmap, centerX + r * 0.5f, centerZ - r * 0.5f),
                noise4 = GetHeightTexel(heightmap, centerX - r * 0.5f, centerZ + r * 0.5f),
                noise5 = GetHeightTexel(heightmap, centerX + r * 0.5f, centerZ + r * 0.5f);
            noise1 += noise2 + noise3 + noise4 + noise5;
            noise1 *= 0.2f;
            int startX = (int)(centerX - r - maxDistortion) + 1,
                endX = (int)(centerX + r + maxDistortion),
                startZ = (int)(centerZ - r - maxDistortion) + 1,
                endZ = (int)(centerZ + r + maxDistortion);
            float slopeX = 0.5f * (noise3 - noise2 + noise5 - noise4) / (r * 0.5f),
                slopeZ = 0.5f * (noise4 - noise2 + noise5 - noise3) / (r * 0.5f);
            slopeX *= 0.5f;
            slopeZ *= 0.5f;
            startX = Math.Max(Math.Min(startX, _resolution - 1), 0);
            endX = Math.Max(Math.Min(endX, _resolution - 1), 0);
            startZ = Math.Max(Math.Min(startZ, _resolution - 1), 0);
            endZ = Math.Max(Math.Min(endZ, _resolution - 1), 0);
            // Random shift into the 2 · resolution grids. Next(size − span) − startX keeps x +
            // patchOffsetX within 0..size − 1 across the box, and Z works the same way. Both grids
            // are read at the same shifted index.
            int patchOffsetX = _random.Next(_size - (endX - startX)) - startX,
                patchOffsetZ = _random.Next(_size - (endZ - startZ)) - startZ;
            // Rows run in parallel. The plane samples are taken before the loop, and each texel
            // reads and writes only its own entry.
            Parallel.For(startZ, endZ + 1, z => {
                for (int x = startX; x <= endX; x++) {
                    float cx = (float)x + _offsetX[_size * (z + patchOffsetZ) + x + patchOffsetX] * maxDistortion,
                        cz = (float)z + _offsetZ[_size * (z + patchOffsetZ) + x + patchOffsetX] * maxDistortion,
                        distanceSq = (cx - centerX) * (cx - centerX) + (cz - centerZ) * (cz - centerZ);
                    if (!(distanceSq < r * r)) {
                        continue;
                    }
                    float originalHeight = heightmap[z * _resolution + x];
                    Bake((float)Math.Sqrt(distanceSq) * steepness, out float height, out float mask, texelRadius);
                    height *= depth;
                    heightmap[z * _resolution + x] = (noise1 + (cx - centerX) * slopeX + (cz - centerZ) * slopeZ + height) *
                    mask + (1f - mask) * originalHeight;
                }
            });
        }

        /// <summary>
        /// Bilinear sample with texel centres at +0.5 and neighbours clamped to the edge. Example:
        /// x = 3.5, z = 7.5 returns texel (3, 7) exactly.
        /// </summary>
        private float GetHeightTexel(float[] heightmap, float x, float z)
        {
            x -= 0.5f;
            z -= 0.5f;
            int left = (int)x,
                bottom = (int)z,
                right = left + 1,
                top = bottom + 1;
            float tx = x - (float)left,
                tz = z - (float)bottom;
            left = Math.Min(Math.Max(left, 0), _resolution - 1);
            bottom = Math.Min(Math.Max(bottom, 0), _resolution - 1);
            right = Math.Min(Math.Max(right, 0), _resolution - 1);
            top = Math.Min(Math.Max(top, 0), _resolution - 1);
            return (heightmap[_resolution * bottom + left] * (1f - tx) + heightmap[_resolution * bottom + right] * tx) * (1f -
                tz) + (heightmap[_resolution * top + left] * (1f - tx) + heightmap[_resolution * top + right] * tx) * tz;
        }
    }
}
