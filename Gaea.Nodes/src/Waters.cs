/*
 * Computes water features over a square heightmap whose side length is taken from Resolution.X:
 * rivers through RiverSolver, and lakes and sea through a native ErosionWrapperW. Lakes and Sea
 * each create an event and a wrapper, attach the event with SetEvent and call SetVars before any
 * erosion call, then pack their arrays into a six-slot Map array with slot 4 left null. Sea builds
 * a binary sea mask and hands it, with raw and smoothed heights, to Coastline, which reshapes
 * heights near the water level. Coastline uses distance fields, blurs, optional billow noise and
 * the smoothing helpers at the end.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using System.Numerics;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec;

namespace DalsaTec.Gaea.Nodes
{
    internal static class Waters
    {

        /// <summary>
        /// Returns all six outputs as null when the solver fails. Otherwise it returns whatever
        /// RiverSolver.TryRun wrote into the tuple, which starts as default.
        /// </summary>
        internal static (Map river, Map hydro, Map flat, Map mask, Map wetness, PoolArray<Vector3> headwater_positions) Rivers(
            Map height, Map headwaters, int headwatersQuantity, float waterAmount, float width, float depth, float downcutting, int octaveCorrection, bool renderWaterSurface,
            int seed = 0, bool exportHeadwaterPositions = false)
        {
            // The solver resolution is taken from the height map, so headwaters is expected to
            // match it.
            var settings = new RiverSolver.Settings
            {
                Seed = seed,
                Resolution = height.Resolution,
                Width = width,
                Depth = depth,
                Downcutting = downcutting,
                HeadwatersQuantity = headwatersQuantity,
                WaterAmount = waterAmount,
                RenderWaterSurface = renderWaterSurface,
                OctaveCorrection = octaveCorrection,
                ExportHeadwaterPositions = exportHeadwaterPositions
            };
            (Map river, Map hydro, Map flat, Map mask, Map wetness, PoolArray<Vector3> headwater_positions) outputs = default;
            (Map height, Map headwaters) inputs = (height, headwaters);
            // Callers must null-check every element, because a failed run gives six nulls rather
            // than throwing.
            if (!RiverSolver.TryRun(settings, ref inputs, ref outputs))
                return (null, null, null, null, null, null);
            return outputs;
        }
        /// <summary>
        /// Returns slots 0 lake heightmap, 1 depth, 2 surface, 3 shore and 5 binary lake mask; slot
        /// 4 stays null.
        /// </summary>
        internal static Map[] Lakes(Map h, Map precipitationMap, float Precipitation, float SmallLakes, bool FloodControl, float WaterFloor, float ShoreSize, float AltitudeBias, float SizeBias)
        {
            CppEventW evt = new CppEventW();
            ErosionWrapperW erosion = new ErosionWrapperW();

            erosion.SetEvent(evt);
            float[] precipitation = precipitationMap?.ToArray();
            // The flag is set to true exactly when a precipitation map is supplied. Without one, a
            // zero-filled array of Resolution.Area values is passed instead.
            bool defaultPrecipitation = false;
            if (precipitation != null)
            {
                defaultPrecipitation = true;
            }
            else
            {
                precipitation = new float[h.Resolution.Area];
            }
            // With FloodControl off, 0 is passed in place of WaterFloor. The terrain width and
            // height come from the global Session.
            erosion.SetVars(h.Resolution.X, Precipitation, FloodControl ? WaterFloor : 0, SmallLakes, ShoreSize, AltitudeBias, SizeBias, defaultPrecipitation, Session.Terrain.Width, Session.Terrain.Height);

            float[] heightmap = h.ToArray();

            // Heightmap and precipitation are passed by ref, so the wrapper may replace these
            // local arrays.
            erosion.ErodeTerrain(ref heightmap, ref precipitation, false);

            float[] lakemap = PoolArray.ToFloat(erosion.results);
            float[] depth = PoolArray.ToFloat(erosion.depth);
            float[] shore = PoolArray.ToFloat(erosion.shore);
            float[] surface = PoolArray.ToFloat(erosion.surface);
            float[] lakes = new float[depth.Length];
            // A pixel counts as lake when its depth is above zero, e.g. depth 0.02 gives 1 and
            // depth 0 gives 0.
            Parallel.For(0, depth.Length, i =>
            {
                lakes[i] = depth[i] > 0 ? 1 : 0;
            });
            var result = new Map[6];
            result[0] = lakemap.FromFloat();
            result[1] = depth.FromFloat();
            result[3] = shore.FromFloat();
            result[2] = surface.FromFloat();
            result[5] = lakes.FromFloat();
            return result;
        }
        /// <summary>
        /// Returns slots 0 coast-shaped heights, 1 sea mask, 2 shore mask, 3 depth after coastline
        /// shaping, and 5 water surface; slot 4 stays null.
        /// </summary>
        internal static Map[] Sea(Map h, Map edgeMap, SeaArrangement SeaArrangement, float Level, bool CoastalErosion, float ShoreSize, float ShoreHeight, float Variation, bool UniformVariations, bool ExtraCliffDetails, bool RenderSurface)
        {
            float[] surface;
            float[] depth;
            CppEventW evt = new CppEventW();
            ErosionWrapperW erosion = new ErosionWrapperW();

            erosion.SetEvent(evt);
            int resolution = h.Resolution.X;
            // Only ShoreSize and the terrain size are set here; the lake-related parameters are
            // zero.
            erosion.SetVars(resolution, 0, 0, 0, ShoreSize, 0, 0, false, Session.Terrain.Width, Session.Terrain.Height);

            float[] d = h.ToArray();
            var blur = new Filters.BoxBlur();

            float[] sea = new float[resolution * resolution];
            float level = Level;
            // Coastal erosion runs only when both ShoreSize and ShoreHeight are nonzero.
            bool coastalErosion = CoastalErosion && ShoreHeight * ShoreSize != 0;
            // Example: resolution 1024, ShoreSize 0.5 and ShoreHeight 0.3 give a blur radius of
            // 1024 × 0.00276 × 0.3 ≈ 0.85 pixels.
            float radius = resolution * 0.00276f * Math.Min(ShoreSize, ShoreHeight);
            // Without coastal erosion, smooth is the same array as d, not a copy.
            float[] smooth = coastalErosion ? blur.Blur(d, resolution, radius, 2) : d;
            // The standard arrangement puts a flat surface at the level everywhere, and depth is
            // level minus the smoothed height, clamped at 0. With level 0.2, a height of 0.15
            // gives depth 0.05 and a height of 0.3 gives 0.
            if (SeaArrangement == SeaArrangement.Std)
            {
                depth = new float[resolution * resolution];
                surface = new float[resolution * resolution];
                Parallel.For(0, resolution, y =>
                {
                    for (int x = 0; x < resolution; x += 1)
                    {
                        surface[y * resolution + x] = level;
                        float v = MathF.Max(0, level - smooth[y * resolution + x]);
                        depth[y * resolution + x] = v;
                    }
                });
            }
            else
            {
                erosion.EdgeFill(smooth, level, false, edgeMap?.ToArray());
                // Other arrangements use the wrapper's EdgeFill; its depth and surface arrays are
                // cloned so later writes don't touch the wrapper's arrays.
                depth = erosion.depth.Clone() as float[]; surface = erosion.surface.Clone() as float[];
            }
            Parallel.For(0, depth.Length, i =>
            {
                sea[i] = depth[i] > 0 ? 1 : 0;
            });

            // Coastline's depth replaces the earlier depth, but surface keeps the value computed
            // before coastline shaping.
            var coast = Coastline(resolution, coastalErosion, ShoreSize, ShoreHeight, level, Variation, UniformVariations, d, smooth, sea, RenderSurface, ExtraCliffDetails);
            depth = coast.depth;
            var result = new Map[6];
            result[0] = coast.result.FromFloat();
            result[1] = sea.FromFloat();
            result[3] = depth.FromFloat();
            result[2] = coast.shore.FromFloat();
            result[5] = surface.FromFloat();
            return result;


        }

        /// <summary>
        /// Works per pixel on heights relative to the level, divided by the doubled shore height.
        /// Without coastal erosion, result equals the input heightmap. Depth is recorded only below
        /// the level and outside background pixels.
        /// </summary>
        internal static (float[] result, float[] shore, float[] depth) Coastline(int resolution, bool coastalErosion, float shoreSize, float shoreHeight, float level, float variation, bool uniformVariationMorphing, float[] heightmap, float[] smooth, float[] mask, bool renderSurface, bool extraCliffDetails)
        {
            coastalErosion = coastalErosion && shoreHeight * shoreSize != 0;
            // The square root widens small variations, e.g. 0.25 becomes 0.5.
            variation = MathF.Sqrt(variation);
            // The shore height is doubled before the blur radius, the noise frequency and every
            // normalisation below use it.
            shoreHeight *= 2;

            float[] result = new float[resolution * resolution];
            float[] shore = new float[resolution * resolution];
            float[] depth = new float[resolution * resolution];
            var distance = new CrackFilter();
            // Two distance fields are built from the sea mask with opposite flag settings. Their
            // reach differs: resolution × shoreSize × 2 for the land field, resolution × shoreSize
            // for the sea field.
            float[] landDistance = distance.Apply(mask, resolution, resolution * shoreSize * 2, 2, false, false, true);
            float[] seaDistance = distance.Apply(mask, resolution, resolution * shoreSize, 2, true, false, false);

            var blur = new Filters.BoxBlur();
            float radius = resolution * 0.00276f * MathF.Min(shoreSize, shoreHeight);

            landDistance = blur.Blur(landDistance, resolution, radius, 2);
            seaDistance = blur.Blur(seaDistance, resolution, radius, 2);
            // Heights blurred at 1.5× the radius feed the land factor on the above-water branch.
            float[] analysis = blur.Blur(heightmap, resolution, radius * 1.5f, 2);

            Noise n = null;
            // Example: resolution 1024 and a doubled shore height of 0.6 give noiseFreq ≈ 2.46, a
            // frequency of ≈ 0.41 and (int)(0.90 × 5.6 + 5) = 10 octaves. When noiseFreq is below
            // 1 the logarithm is negative, and SetFractalOctaves clamps the count to at least 1.
            float noiseFreq = resolution * 0.00401f * shoreHeight;
            if (coastalErosion && extraCliffDetails)
            {
                n = new Noise(33);
                n.SetFrequency(1 / noiseFreq);
                n.SetFractalType(Noise.FractalType.Billow);
                n.SetFractalOctaves((int)(MathF.Log(noiseFreq) * 5.6f + 5));
                n.SetFractalWeightedStrength(0.63f);
            }

            // Rows run in parallel; each row writes only its own indices and owns its perlin
            // buffer.
            Parallel.For(0, resolution, y =>
            {
                float[] perlin;
                if (coastalErosion && extraCliffDetails)
                {
                    perlin = new float[resolution];
                    n.GenerateHeightArray(perlin, 0, y, 0, resolution, 1, 1, 1);
                }
                else
                {
                    perlin = null;
                }
                for (int x = 0; x < resolution; x += 1)
                {
                    // Distances are scaled by 126 and capped at 1 in place, e.g. 0.004 becomes
                    // 0.504.
                    landDistance[y * resolution + x] = MathF.Min(1, landDistance[y * resolution + x] * 126);
                    seaDistance[y * resolution + x] = MathF.Min(1, seaDistance[y * resolution + x] * 126);
                    float hm = heightmap[y * resolution + x] - level;
                    float sm = smooth[y * resolution + x] - level;
                    float land = 0;
                    float shoreMask = 0;
                    bool background;
                    if (coastalErosion)
                    {

                        sm /= shoreHeight;
                        hm /= shoreHeight;
                        float lm;
                        float sh;
                        float mountainMask;
                        float pm = 0;
                        float blend;
                        if (sm < 0)
                        {
                            // With t = min(-sm, 1), lm = (t(1 − t))², which is 0 at the shoreline
                            // and at depth 1 and peaks at 0.0625 when t = 0.5.
                            lm = MathF.Min(-sm, 1);
                            mountainMask = seaDistance[y * resolution + x];
                            lm *= (1 - lm);
                            lm *= lm;
                            sh = lm;
                        }
                        else
                        {
                            lm = MathF.Min(sm / 2, 1);
                            sh = MathF.Min(hm / 2, 1);
                            land = MathF.Max(MathF.Min((analysis[y * resolution + x] - level) / shoreHeight / 2, 1), 0);
                            land = MathF.Min(land, lm);
                            mountainMask = landDistance[y * resolution + x];
                            // When land × variation is 0 and mountainMask is positive, the
                            // quotient is +infinity, and Smoothstep returns 1.
                            float interiorCliffs = uniformVariationMorphing ? Smoothstep(mountainMask / (land * variation) - 0.3f) : Smoothstep(mountainMask / (lm * variation) - 0.35f);
                            if (extraCliffDetails)
                            {
                                // perlin is non-null here only because this branch already
                                // requires coastal erosion.
                                interiorCliffs += 0 - MathF.Abs(perlin[x]) * 0.35f;
                            }
                            float filletSize = 0.85f;
                            pm = MathF.Min(mountainMask, 1);
                            // This maps pm into 0.85 to 2.85, and pm then serves as the smoothing
                            // width k of Smax.
                            pm = Smoothstep(pm * 3 - 0.1f) * 2 + 0.85f;
                            // Since filletSize − 1 is −0.15, the cliff term adds 0.15 ×
                            // interiorCliffs.
                            float m = MathF.Min(1, Smax(0, lm * filletSize - interiorCliffs * (filletSize - 1), pm));
                            float hmask = MathF.Min(1, Smax(0, sh * filletSize - interiorCliffs * (filletSize - 1), pm));
                            float m5 = m * m;
                            m5 *= m5;
                            float hmask5 = hmask * hmask;
                            hmask5 *= hmask5;
                            // Combined with the next steps the remap keeps 0 at 0 and sends 1 to
                            // (1 − 0.3)/0.7 = 1, then to 0.4 + 0.3 = 0.7.
                            m = (m - m5 * 0.3f) / 0.7f;
                            hmask = (hmask - hmask5 * 0.3f) / 0.7f;
                            m = m * 0.4f + 0.3f * m * m;
                            hmask = hmask * 0.4f + 0.3f * hmask * hmask;
                            lm = m;
                            sh = hmask;
                            shoreMask = 1 - MathF.Min(m / pm, 1);
                        }
                        // Background pixels are land well inside the distance field, or non-sea
                        // pixels below the level. They keep their original height, because lm is
                        // forced to 1.
                        if ((sm > 0 && mountainMask >= 1) || (mask[y * resolution + x] == 0 && sm < 0))
                        {
                            background = true;
                            mountainMask = 1;
                        }
                        else
                        {
                            background = false;
                        }
                        // Ten percent of the normalised height is the floor that blended land may
                        // not drop below.
                        float old = sm * 0.1f;
                        if (sm < 0)
                        {
                            mountainMask = MathF.Min(mountainMask, 1);
                            mountainMask *= mountainMask;
                            lm = lm * (1 - mountainMask) + mountainMask;
                            // The underwater profile 0.1(−sm − 2)² − 0.4 is 0 at the shoreline,
                            // −0.3 at sm = −1 and −0.4 at sm = −2.
                            sm = (0.1f * ((-sm - 2) * (-sm - 2)) - 0.4f) * (1 - lm) + sm * lm;
                            shoreMask = Smoothstep((1 - lm) * 3);      // Shoreline level
                            blend = shoreMask;
                        }
                        else
                        {
                            mountainMask = MathF.Min(mountainMask, 1);
                            // This stays 0 until mountainMask reaches 2/3 and reaches 1 at
                            // mountainMask 1.
                            mountainMask = Smoothstep(mountainMask * 3 - 2);
                            blend = shoreMask * (1 - mountainMask) + mountainMask;
                            shoreMask *= 1 - MathF.Min(mountainMask, 1);
                            lm = lm * (1 - mountainMask) + mountainMask;
                            hm = hm * (1 - mountainMask) + mountainMask;
                            sm = old * (1 - lm) + sm * lm;
                            // Where sh is 0, the height keeps only a tenth of its value.
                            hm = hm * 0.1f * (1 - sh) + hm * sh;
                        }
                        shore[y * resolution + x] = background ? 0 : shoreMask;
                        if (background)
                        {
                            lm = 1;
                        }
                        if (sm > 0)
                        {
                            // Land heights move toward hm by 1 − blend and are floored at old.
                            // They are then converted back to world units and mixed with the
                            // original height by lm.
                            float diff = hm - sm;
                            sm = sm + diff * (1 - blend);
                            if (sm < old)
                            {
                                sm = old;
                            }
                            sm = sm * shoreHeight + level;
                            sm = (1 - lm) * sm + lm * heightmap[y * resolution + x];
                        }
                        else
                        {
                            sm = (1 - lm) * (sm * shoreHeight + level) + lm * heightmap[y * resolution + x];
                        }
                    }
                    else
                    {
                        sm = hm + level;
                        background = false;
                    }
                    // Example: level 0.2 and a shaped height of 0.12 on a non-background pixel
                    // give depth 0.08.
                    depth[y * resolution + x] = sm < level && !background ? level - sm : 0;
                    if (renderSurface && !background)
                    {
                        // With renderSurface on, non-background pixels below the level are raised
                        // to the water level.
                        sm = MathF.Max(sm, level);
                    }
                    result[y * resolution + x] = sm;
                }
            });
            return (result, shore, depth);
        }

        internal static float Smoothstep(float x)
        {
            // Clamps to 0 below 0 and to 1 from 1 up.
            return x <= 0 ? 0 : (x < 1 ? CubicSmoothstep(x) : 1);
        }
        internal static float CubicSmoothstep(float x)
        {
            // This is 6x⁵ − 15x⁴ + 10x³, e.g. 0.5 maps to 0.125 × (10 − 6) = 0.5.
            return x * x * x * (10 + x * (6 * x - 15));

        }
        /// <summary>
        /// When |a − b| is at least k, the result is the plain minimum. At a = b it lowers the
        /// value by k/6. A k of 0 divides by zero.
        /// </summary>
        internal static float Smin(float a, float b, float k)
        {
            var h = MathF.Max(k - MathF.Abs(a - b), 0) / k;
            return MathF.Min(a, b) - h * h * h * k * (1f / 6f);
        }
        /// <summary>
        /// Example: Smax(0, 0.5, 1) gives h = 0.5 and 0.5 + 0.125/6 ≈ 0.521. Coastline passes k ≥
        /// 0.85.
        /// </summary>
        internal static float Smax(float a, float b, float k)
        {
            var h = MathF.Max(k - MathF.Abs(a - b), 0) / k;
            return MathF.Max(a, b) + h * h * h * k * (1f / 6f);
        }

        /// <summary>
        /// The fractal noise the coastline's cliff detail reads: gradient noise octaves (gain 0.5,
        /// lacunarity 2) summed as fBm or, for Billow, as 2|n| - 1; weighted strength lets each
        /// octave's amplitude follow the previous octave's value. Values are about -1 .. 1.
        /// </summary>
        private sealed class Noise
        {
            internal enum FractalType { FBm, Billow }

            private readonly int seed;
            private float frequency = 0.01f;
            private FractalType fractal = FractalType.FBm;
            private int octaves = 3;
            private float weightedStrength;

            internal Noise(int seed) => this.seed = seed;

            internal void SetFrequency(float value) => frequency = value;
            internal void SetFractalType(FractalType value) => fractal = value;
            /// <summary>
            /// The octave count is never below 1.
            /// </summary>
            internal void SetFractalOctaves(int value) => octaves = Math.Max(1, value);
            internal void SetFractalWeightedStrength(float value) => weightedStrength = value;

            // Fills output with the noise of the xSize by ySize by zSize block starting at (xStart, yStart, zStart), z shifting both axes.
            internal void GenerateHeightArray(float[] output, int xStart, int yStart, int zStart, int xSize, int ySize, int zSize, float scale)
            {
                // Fresh layers are built on each call, seeded seed + o, at frequency 1, so all
                // scaling happens in the coordinates. Concurrent calls therefore share no mutable
                // state beyond the settings.
                var layers = new FastNoiseLite[octaves];
                for (int o = 0; o < octaves; o++) { layers[o] = new FastNoiseLite(seed + o); layers[o].SetFrequency(1f); }
                int i = 0;
                // The output length must be at least xSize × ySize × zSize; z offsets both x and
                // y.
                for (int z = zStart; z < zStart + zSize; z++)
                    for (int y = yStart; y < yStart + ySize; y++)
                        for (int x = xStart; x < xStart + xSize; x++)
                            output[i++] = At(layers, (x + z) * scale * frequency, (y + z) * scale * frequency);
            }

            private float At(FastNoiseLite[] layers, float x, float y)
            {
                float sum = 0f, amp = 1f, bound = 0f;
                foreach (var layer in layers)
                {
                    float n = layer.GetNoise(x, y);
                    if (fractal == FractalType.Billow) n = MathF.Abs(n) * 2f - 1f;
                    sum += n * amp;
                    bound += amp;
                    // With weightedStrength 0.63, an octave value of −1 shrinks the next amplitude
                    // by 0.5 × (1 − 0.63) = 0.185, while a value of 1 halves it.
                    amp *= 0.5f * (1f + (MathF.Min(n + 1f, 2f) * 0.5f - 1f) * weightedStrength);
                    x *= 2f; y *= 2f;
                }
                // Dividing by the summed amplitudes keeps the result in the range of a single
                // octave.
                return sum / bound;
            }
        }
    }
}
