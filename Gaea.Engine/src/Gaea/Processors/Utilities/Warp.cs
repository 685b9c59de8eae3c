/*
 * Displaces a square height field by sampling it at coordinates pushed around by noise, in three
 * ways. FractalWarp and Displacement set up two FNSIMD generators, one driving the X offset and
 * one the Y offset, then run one of three iteration schemes picked by IterativeWarpMode. Real
 * resamples the heights after every pass, Virtual composes coordinate maps and resamples once at
 * the end, and Integral accumulates offsets at positions that move with each pass. Every scheme
 * reads pixels through the bilinear Sample overloads, which apply the EdgeBehaviour rule.
 * DirectionWarp is a single pass that shifts each pixel along one direction by an amount read from
 * a second map.
 */
using Gaea.Lib;
using Gaea.Processors.Makers.Internal;
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Gaea.Processors.Utilities
{
    /// <summary>
    /// All arrays here are row-major N×N, indexed as row * N + column, and every method assumes
    /// data.Length is resolution squared. Terrain scale and height are read from Project.Current,
    /// so FractalWarp, Displacement and Normals need a current project.
    /// </summary>
    public static class Warp
    {
        /// <summary>
        /// Returns a new N×N array and also overwrites the data array in the Real mode and in the
        /// Integral perturbation pass. Noise is sampled at (column, row, height * weight), so a
        /// nonzero zCoeff lets the heights bend the noise field. With a perturbation value and a
        /// non-Perlin noise type, it adds one finer Perlin pass at the end. The modulator map adds
        /// an extra push along the direction angle, and that angle rotates by 360 / iterations
        /// after each pass.
        /// </summary>
        public static float[] FractalWarp(float[] data, int resolution, float size = 0.25f, float strength = 0.25f,
            bool persistStrength = true, float zCoeff = 0f, NoiseType noiseType = NoiseType.PerlinFBN,
            float perturbation = 0f, int octaves = 12, float roughness = 0.5f, bool normalizedWarp = false, int iterations = 1,
            IterativeWarpMode iterativeWarpMode = IterativeWarpMode.Virtual, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge,
            int seed = 0, float[] modulator = null, float modulation = 0f, float direction = 45f, float jitter = 0.45f)
        {
            // Short local names used by the loops below; N0 is the same array object as data, not
            // a copy.
            int N = resolution;
            float[] N0 = data;
            var weight = zCoeff;
            bool result = normalizedWarp;
            var inputMod = modulator;
            var modWeight = modulation;
            var edge_behaviour = edgeBehaviour;

            // Noise frequency is one cycle per size * N pixels. With N = 1024 and size 0.25, f =
            // 256 and frequency = 1/256.
            var output = new float[N * N];
            var f = size * N;
            // Both generators are given the same fixed construction seed; they only diverge once
            // SetSeed gives them different seeds inside the iteration loops.
            var noise_big = new FNSIMD(1337);
            var noise_sml = new FNSIMD(1337);
            var frequency = 1 / f;
            // These are the default settings. The switch below overrides the noise type and return
            // type for each NoiseType value. noise_big keeps the Billow fractal type unless
            // PerlinFBN replaces it with FBM.
            noise_big.SetFractalType(FNSIMD.FractalType.Billow);
            noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
            noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
            noise_big.SetFractalOctaves(octaves);
            noise_big.SetFrequency(frequency);
            noise_big.SetFractalGain(roughness);
            noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
            noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
            noise_sml.SetFractalOctaves(octaves);
            noise_sml.SetFractalGain(roughness);
            noise_sml.SetFrequency(frequency);

            // Each Voronoi member only changes the cellular return type and sets the jitter on
            // noise_big. PerlinFBN switches both generators to FBM Perlin and sets no jitter.
            switch (noiseType)
            {
                case NoiseType.PerlinFBN:
                    noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                    noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                    noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                    break;
                case NoiseType.VoronoiA:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Add);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Add);
                    noise_big.SetCellularJitter(jitter);
                    break;
                case NoiseType.VoronoiD:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Div);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Div);
                    noise_big.SetCellularJitter(jitter);
                    break;
                case NoiseType.VoronoiM:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Mul);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Mul);
                    noise_big.SetCellularJitter(jitter);
                    break;
                case NoiseType.VoronoiP:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2);
                    noise_big.SetCellularJitter(jitter);
                    break;
                case NoiseType.VoronoiR:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance);
                    noise_big.SetCellularJitter(jitter);
                    break;
                case NoiseType.VoronoiS:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
                    noise_big.SetCellularJitter(jitter);
                    break;
            }

            // Warp distance in pixels. With strength 0.25, N 1024 and persistStrength on with size
            // 0.25, this gives 0.25 * 1024 * 0.25 = 64. With persistStrength off it is 256 for any
            // size.
            var strength_ = strength * N * (persistStrength ? size : 1.0f);
            // Scales heights into the noise z coordinate. Example: zCoeff 0.5, N 1024, terrain
            // scale 5000, height 2500 gives 0.5 * 1024 / 5000 * 2500 = 256. With zCoeff 0 every z
            // stays 0, and Virtual and Integral skip their height lookups.
            weight = weight * N / Project.Current.Terrain.Scale * Project.Current.Terrain.Height;
            // Perturbation only applies to Voronoi noise types. PerlinFBN with a nonzero
            // perturbation does no extra pass.
            var perturbing = (noiseType != NoiseType.PerlinFBN && perturbation != 0f);
            // Computed before the perturbation pass is added, so the rotation step uses the count
            // the caller asked for. For example, iterations 2 gives 180 degrees per pass, even
            // after the count below becomes 3.
            var delta_dir = 360f / iterations;

            // Real and Virtual run the perturbation as an extra last loop pass. Integral runs it
            // as a separate step after its loop, so its count is left alone.
            if (perturbing && iterativeWarpMode != IterativeWarpMode.Integral)
                iterations++;

            // iterations below 1 leaves every loop body unrun. Real then returns the all-zero
            // output array, while Virtual and Integral return an unwarped bilinear resample of the
            // input.
            switch (iterativeWarpMode)
            {
                // Each pass warps the current heights into output, then copies output back into
                // N0, so the next pass warps the already-warped field. The caller's data array
                // ends up holding the final result too.
                case IterativeWarpMode.Real:
                    for (int y = 0; y < iterations; y++)
                    {
                        // Degrees to radians (pi / 180).
                        var radii = direction * 0.017453292f;
                        // The unit vector (CD, SD) sets where modulation pushes. At 45 degrees it
                        // is (-0.7071, 0.7071); at 0 degrees it is (-1, 0).
                        var CD = -(float)Math.Cos(radii);
                        var SD = (float)Math.Sin(radii);
                        // The angle rotates after each pass. Starting at 45 with three requested
                        // iterations gives 45, 165 and 285 degrees.
                        direction += delta_dir;
                        // Flips the noise sign on odd passes, giving +1, -1, +1 and so on, so
                        // consecutive passes push in opposite senses.
                        var Scale = (y & 1) == 0 ? 1.0f : -1.0f;

                        // Only on the added last pass: both generators switch to Perlin FBM at
                        // four times the frequency, normalization is turned off, and the strength
                        // comes from perturbation. This state change persists, which is harmless
                        // only because this is the last pass.
                        if (perturbing && y == iterations - 1)
                        {
                            noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_big.SetFrequency(frequency * 4);
                            noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_sml.SetFrequency(frequency * 4);
                            result = false;
                            strength_ = perturbation * N * size * 0.25f;
                            Scale = 1.0f;
                        }

                        // Every pass uses two fresh seeds, so the X and Y noise differ from each
                        // other and from earlier passes. Starting from seed 0 with two passes, the
                        // seeds are 0,1 then 2,3.
                        noise_big.SetSeed(seed++);
                        noise_sml.SetSeed(seed++);

                        // One task per row. Here the lambda parameter x is the row and X is the
                        // column. Each task writes only its own row of output, while reading any
                        // part of N0.
                        Parallel.For(0, N, x =>
                        {
                            // A per-row buffer of noise sample positions: column, row and weighted
                            // height.
                            Vector3[] vsd_t = new Vector3[N];

                            for (int X = 0; X < N; X++)
                                vsd_t[X] = new Vector3((float)X, (float)x, N0[x * N + X] * weight);

                            var vsd = new FNSIMD.VectorSet(vsd_t, N, 1, 1, 0);
                            float[] n_big = new float[N];
                            float[] n_sml = new float[N];

                            noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                            noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                            for (int X = 0; X < N; X++)
                            {
                                // The two noise values become the raw X and Y offsets for this
                                // pixel, before strength is applied.
                                var xx = n_big[X] * Scale;
                                var yy = n_sml[X] * Scale;
                                // Normalization rescales (xx, yy) toward length 0.5, and the 0.1
                                // keeps the divisor nonzero. Example: (0.3, 0.4) gives lensq 0.35
                                // and rlen about 0.845, so the result is about (0.254, 0.338).
                                // Both values at 0 stay 0.
                                if (result)
                                {
                                    var lensq = xx * xx + yy * yy + 0.1f;
                                    var rlen = 0.5f / (float)Math.Sqrt(lensq);
                                    xx *= rlen;
                                    yy *= rlen;
                                }

                                var mod = 0f;

                                // The modulator is centred at 0.5, and its push is measured in
                                // pixels. A value of 0.75 with modulation 0.1 and N 1024 gives
                                // 0.25 * 0.1 * 1024 = 25.6 pixels along (CD, SD). A value of 0.5
                                // gives none.
                                if (inputMod != null && modWeight > 0)
                                    mod = (inputMod[x * N + X] - 0.5f) * modWeight * N * 1f;
                                // The new source position is the pixel position plus the noise
                                // offset times strength plus the modulation push.
                                var xo = X + xx * strength_ + CD * mod;
                                var yo = x + yy * strength_ + SD * mod;
                                // Reads from N0 and writes to the separate output array, so rows
                                // being read are not changed mid-pass.
                                output[N * x + X] = Sample(N0, N, xo, yo, edge_behaviour);
                            }
                        });

                        // This copy is what makes the next pass build on this one, and it is also
                        // what writes the result into the caller's array.
                        Parallel.For(0, N * N, j =>
                        {
                            N0[j] = output[j];
                        });
                    }
                    break;

                // Heights are not touched until the end. xy_old maps each pixel to the source
                // coordinate it will finally read, and each pass composes one more displacement
                // onto that map, so the heights get only one bilinear interpolation.
                case IterativeWarpMode.Virtual:
                    {
                        // Two coordinate buffers that swap roles each pass: xy_old is read and
                        // xy_new is written.
                        Vector2[] xy_new = new Vector2[N * N];
                        Vector2[] xy_old = new Vector2[N * N];

                        // Starts with the identity map, so each pixel points at its own column and
                        // row.
                        Parallel.For(0, N, Y =>
                        {
                            for (int X = 0; X < N; X++)
                            {
                                xy_old[N * Y + X] = new Vector2((float)X, (float)Y);
                            }
                        });

                        // Each pass uses the same angle, sign, seed and perturbation steps as the
                        // Real mode.
                        for (int y = 0; y < iterations; y++)
                        {
                            var radii = direction * 0.017453292f;
                            var CD = -(float)Math.Cos(radii);
                            var SD = (float)Math.Sin(radii);
                            direction += delta_dir;
                            var Scale = (y & 1) == 0 ? 1.0f : -1.0f;

                            if (perturbing && y == iterations - 1)
                            {
                                noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                                noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                                noise_big.SetFrequency(frequency * 4);
                                noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                                noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                                noise_sml.SetFrequency(frequency * 4);
                                result = false;
                                strength_ = perturbation * N * size * 0.25f;
                                Scale = 1.0f;
                            }

                            noise_big.SetSeed(seed++);
                            noise_sml.SetSeed(seed++);

                            // The noise z comes from the height at the pixel's current mapped
                            // source rather than at its own position, so the z input follows the
                            // accumulated warp.
                            Parallel.For(0, N, Y =>
                            {
                                Vector3[] vsd_t = new Vector3[N];

                                for (int X = 0; X < N; X++)
                                {
                                    // When z weighting is on, the noise is looked up using the
                                    // weighted height at the pixel's current warped source.
                                    var d = weight > 0 ? Sample(N0, N, xy_old[N * Y + X].X,
                                        xy_old[N * Y + X].Y, edge_behaviour) * weight : 0f;
                                    // The noise is still sampled at the pixel's own grid position,
                                    // and only z follows the warp.
                                    vsd_t[X] = new Vector3((float)X, (float)Y, d);
                                }

                                var vsd = new FNSIMD.VectorSet(vsd_t, N, 1, 1, 0);
                                float[] n_big = new float[N];
                                float[] n_sml = new float[N];

                                noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                                noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                                for (int X = 0; X < N; X++)
                                {
                                    var xx = n_big[X] * Scale;
                                    var yy = n_sml[X] * Scale;
                                    if (result)
                                    {
                                        var lensq = xx * xx + yy * yy + 0.1f;
                                        var rlen = 0.5f / (float)Math.Sqrt(lensq);
                                        xx *= rlen;
                                        yy *= rlen;
                                    }

                                    var mod = 0f;

                                    if (inputMod != null && modWeight > 0)
                                        mod = (inputMod[Y * N + X] - 0.5f) * modWeight * N * 1f;
                                    // The new map entry is the old map bilinearly read at the
                                    // displaced position, which chains this pass's offset onto all
                                    // the earlier ones.
                                    xx *= strength_;
                                    yy *= strength_;
                                    xy_new[N * Y + X] = Sample(xy_old, N, X + xx + CD * mod, Y + yy + SD * mod, edge_behaviour);
                                }
                            });

                            // After the swap, xy_old holds this pass's map, so both the next pass
                            // and the final resample read the latest one.
                            var swap = xy_new;
                            xy_new = xy_old;
                            xy_old = swap;
                        }

                        // Single final lookup of the original heights through the composed map.
                        Parallel.For(0, N, Y =>
                        {
                            for (int X = 0; X < N; X++)
                            {
                                output[N * Y + X] =
                                    Sample(N0, N, xy_old[Y * N + X].X, xy_old[Y * N + X].Y, edge_behaviour);
                            }
                        });

                        break;
                    }

                // Each pixel carries its own moving position, stored in xyd_int. Offsets are added
                // to that position every pass, and the noise for the next pass is sampled at the
                // moved position itself.
                case IterativeWarpMode.Integral:
                    {
                        // A jagged array, one Vector3 row per image row, so a whole row can be
                        // handed straight to VectorSet as noise input positions.
                        Vector3[][] xyd_int = new Vector3[N][];
                        Parallel.For(0, N, Y =>
                        {
                            Vector3[] xyd_y = new Vector3[N];

                            for (int X = 0; X < N; X++)
                            {
                                xyd_y[X] = new Vector3((float)X, (float)Y, N0[Y * N + X] * weight);
                            }

                            xyd_int[Y] = xyd_y;
                        });

                        // The Integral loop has no perturbation branch; that runs after the loop.
                        for (int y = 0; y < iterations; y++)
                        {
                            var radii = direction * 0.017453292f;
                            var CD = -(float)Math.Cos(radii);
                            var SD = (float)Math.Sin(radii);
                            direction += delta_dir;
                            var Scale = (y & 1) == 0 ? 1.0f : -1.0f;

                            noise_big.SetSeed(seed++);
                            noise_sml.SetSeed(seed++);
                            Parallel.For(0, N, Y =>
                            {
                                // The row's current accumulated positions are the noise inputs, so
                                // the noise field is sampled where each point has moved to.
                                var vsd = new FNSIMD.VectorSet(xyd_int[Y], N, 1, 1, 0);
                                float[] n_big = new float[N];
                                float[] n_sml = new float[N];

                                noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                                noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                                for (int X = 0; X < N; X++)
                                {
                                    var xx = n_big[X] * Scale;
                                    var yy = n_sml[X] * Scale;
                                    if (result)
                                    {
                                        var lensq = xx * xx + yy * yy + 0.1f;
                                        var rlen = 0.5f / (float)Math.Sqrt(lensq);
                                        xx *= rlen;
                                        yy *= rlen;
                                    }

                                    var mod = 0f;

                                    if (inputMod != null && modWeight > 0)
                                        mod = (inputMod[Y * N + X] - 0.5f) * modWeight * N * 1f;
                                    xx *= strength_;
                                    yy *= strength_;
                                    // Offsets add up across passes and are never resampled. Two
                                    // passes of +3 and -1 pixels leave a net shift of +2.
                                    xyd_int[Y][X].X += xx + CD * mod;
                                    xyd_int[Y][X].Y += yy + SD * mod;
                                    // With z weighting on, z is refreshed from the height at the
                                    // new position, so the next pass's noise follows the terrain
                                    // there.
                                    if (weight > 0)
                                        xyd_int[Y][X].Z = Sample(N0, N, xyd_int[Y][X].X, xyd_int[Y][X].Y, edge_behaviour) * weight;
                                }
                            });
                        }

                        // Reads the original heights once at each accumulated position.
                        Parallel.For(0, N, Y =>
                        {
                            for (int X = 0; X < N; X++)
                            {
                                output[N * Y + X] =
                                    Sample(N0, N, xyd_int[Y][X].X, xyd_int[Y][X].Y, edge_behaviour);
                            }
                        });

                        // The extra Perlin pass here works on the finished warp as a fresh height
                        // field.
                        if (perturbing)
                        {
                            // After the swap, N0 is the Integral result and output is the caller's
                            // data array, which this pass overwrites and then returns.
                            var swap = output;
                            output = N0;
                            N0 = swap;
                            noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_big.SetFrequency(frequency * 4);
                            noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_sml.SetFrequency(frequency * 4);
                            result = false;
                            strength_ = perturbation * N * size * 0.25f;
                            
                            // The perturbation pass draws its own two seeds after those used by
                            // the loop.
                            noise_big.SetSeed(seed++);
                            noise_sml.SetSeed(seed++);
                            // Like a single Real pass: noise at each pixel's own position, with z
                            // from the warped heights.
                            Parallel.For(0, N, Y =>
                            {
                                Vector3[] vsd_t = new Vector3[N];

                                for (int X = 0; X < N; X++)
                                    vsd_t[X] = new Vector3((float)X, (float)Y, N0[Y * N + X] * weight);

                                var vsd = new FNSIMD.VectorSet(vsd_t, N, 1, 1, 0);
                                float[] n_big = new float[N];
                                float[] n_sml = new float[N];

                                noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                                noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                                for (int X = 0; X < N; X++)
                                {
                                    // No sign flip and no normalization on this pass; only the
                                    // perturbation strength applies.
                                    var xx = n_big[X];
                                    var yy = n_sml[X];
                                    
                                    xx *= strength_;
                                    yy *= strength_;
                                    
                                    output[N * Y + X] =
                                        Sample(N0, N, X + xx, Y + yy, edge_behaviour);
                                }
                            });
                        }
                        break;
                    }
            }

            // In the Real mode this is a separate array from data, although both then hold the
            // same values.
            return output;
        }
        
        /// <summary>
        /// Has the same parameters and modes as FractalWarp, without modulation, direction or
        /// jitter, and with a default of one octave. In the Real mode the push follows the surface:
        /// a single noise value scales the X and Y parts of the terrain normal, so pixels move
        /// along the slope. Virtual and Integral use the two generators as FractalWarp does.
        /// </summary>
        public static float[] Displacement(float[] data, int resolution, float size = 0.25f, float strength = 0.25f,
            bool persistStrength = true, float zCoeff = 0f, NoiseType noiseType = NoiseType.PerlinFBN,
            float perturbation = 0f, int octaves = 1, float roughness = 0.5f, bool normalizedWarp = false, int iterations = 1,
            IterativeWarpMode iterativeWarpMode = IterativeWarpMode.Virtual, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge,
            int seed = 0)
        {
                // Same aliasing as FractalWarp; N0 refers to the caller's array.
                int N = resolution;
            float[] N0 = data;
            var weight = zCoeff;
            bool result = normalizedWarp;
            var edge_behaviour = edgeBehaviour;
            
            var output = new float[N * N];
            var f = size * N;
            var noise_big = new FNSIMD(1337);
            var noise_sml = new FNSIMD(1337);
            var frequency = 1 / f;
            // Generator setup matches FractalWarp, and with PerlinFBN they are set up the same.
            // The Voronoi cases here set no cellular jitter.
            noise_big.SetFractalType(FNSIMD.FractalType.Billow);
            noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
            noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
            noise_big.SetFractalOctaves(octaves);
            noise_big.SetFrequency(frequency);
            noise_big.SetFractalGain(roughness);
            noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
            noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
            noise_sml.SetFractalOctaves(octaves);
            noise_sml.SetFractalGain(roughness);
            noise_sml.SetFrequency(frequency);

            // Each case picks the noise type and cellular return type for both generators.
            switch (noiseType)
            {
                case NoiseType.PerlinFBN:
                    noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                    noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                    noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                    break;
                case NoiseType.VoronoiA:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Add);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Add);
                    break;
                case NoiseType.VoronoiD:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Div);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Div);
                    break;
                case NoiseType.VoronoiM:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Mul);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Mul);
                    break;
                case NoiseType.VoronoiP:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2);
                    break;
                case NoiseType.VoronoiR:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance);
                    break;
                case NoiseType.VoronoiS:
                    noise_big.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_big.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
                    noise_sml.SetNoiseType(FNSIMD.NoiseType.Cellular);
                    noise_sml.SetCellularReturnType(FNSIMD.CellularReturnType.Distance2Sub);
                    break;
            }

            // The same pixel strength, z weight and perturbation rules as in FractalWarp. The
            // worked numbers there apply here too.
            var strength_ = strength * N * (persistStrength ? size : 1.0f);
            weight = weight * N / Project.Current.Terrain.Scale * Project.Current.Terrain.Height;
            var perturbing = (noiseType != NoiseType.PerlinFBN && perturbation != 0f);
            
            // Adds the perturbation pass to the loop count for Real and Virtual, as in
            // FractalWarp. No rotation step is computed here because there is no direction.
            if (perturbing && iterativeWarpMode != IterativeWarpMode.Integral)
                iterations++;

            // The scheme switch mirrors FractalWarp's, with the modulation push removed.
            switch (iterativeWarpMode)
            {
                // As in FractalWarp, each pass writes output and copies it back into N0, which is
                // the caller's data array.
                case IterativeWarpMode.Real:
                    for (int y = 0; y < iterations; y++)
                    {
                        // Sign alternates per pass, except on the perturbation pass, which forces
                        // +1.
                        var Scale = (y & 1) == 0 ? 1.0f : -1.0f;

                        if (perturbing && y == iterations - 1)
                        {
                            noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_big.SetFrequency(frequency * 4);
                            noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_sml.SetFrequency(frequency * 4);
                            result = false;
                            strength_ = perturbation * N * size * 0.25f;
                            Scale = 1.0f;
                        }

                        noise_big.SetSeed(seed++);
                        noise_sml.SetSeed(seed++);
                        // Normals are recomputed each pass from the current N0, which the copy at
                        // the end of each pass has already changed.
                        var norms = Normals(N0, N);

                        Parallel.For(0, N, x =>
                        {
                            Vector3[] vsd_t = new Vector3[N];

                            for (int X = 0; X < N; X++)
                                vsd_t[X] = new Vector3((float)X, (float)x, N0[x * N + X] * weight);

                            var vsd = new FNSIMD.VectorSet(vsd_t, N, 1, 1, 0);
                            // Only noise_big is filled in this mode, since one noise value drives
                            // both axes through the normal.
                            float[] n_big = new float[N];

                            noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);

                            for (int X = 0; X < N; X++)
                            {
                                // The offset is the noise times the normal's X and Y, so flat
                                // ground, whose normal points straight along Z, gets almost no
                                // push. The Y row flips sign on odd passes like the other modes.
                                var xx = n_big[X] * norms[N * x + X].X * Scale;
                                var yy = n_big[X] * norms[N * x + X].Y * Scale;
                                // Same length rescaling as FractalWarp, applied to the
                                // slope-scaled offset.
                                if (result)
                                {
                                    var lensq = xx * xx + yy * yy + 0.1f;
                                    var rlen = 0.5f / (float)Math.Sqrt(lensq);
                                    xx *= rlen;
                                    yy *= rlen;
                                }

                                // The pixel offset is the normal-scaled noise times the strength
                                // in pixels.
                                var xo = X + xx * strength_;
                                var yo = x + yy * strength_;
                                output[N * x + X] = Sample(N0, N, xo, yo, edge_behaviour);
                            }
                        });

                        // The copy-back lets the next pass and its normals see this pass's result.
                        Parallel.For(0, N * N, j =>
                        {
                            N0[j] = output[j];
                        });
                    }
                    break;

                // The same composed coordinate maps as FractalWarp's Virtual mode; the surface
                // normals are not used here.
                case IterativeWarpMode.Virtual:
                    {
                        Vector2[] xy_new = new Vector2[N * N];
                        Vector2[] xy_old = new Vector2[N * N];

                        Parallel.For(0, N, Y =>
                        {
                            for (int X = 0; X < N; X++)
                            {
                                xy_old[N * Y + X] = new Vector2((float)X, (float)Y);
                            }
                        });

                        for (int y = 0; y < iterations; y++)
                        {
                            // Same sign alternation and last-pass perturbation setup as the Real
                            // branch above.
                            var Scale = (y & 1) == 0 ? 1.0f : -1.0f;

                            if (perturbing && y == iterations - 1)
                            {
                                noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                                noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                                noise_big.SetFrequency(frequency * 4);
                                noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                                noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                                noise_sml.SetFrequency(frequency * 4);
                                result = false;
                                strength_ = perturbation * N * size * 0.25f;
                                Scale = 1.0f;
                            }

                            noise_big.SetSeed(seed++);
                            noise_sml.SetSeed(seed++);

                            // One task per row; each writes only its own row of xy_new.
                            Parallel.For(0, N, Y =>
                            {
                                Vector3[] vsd_t = new Vector3[N];

                                for (int X = 0; X < N; X++)
                                {
                                    // As in FractalWarp's Virtual mode, the sampled height is
                                    // scaled by the z weight here.
                                    var d = weight > 0 ? Sample(N0, N, xy_old[N * Y + X].X,
                                        xy_old[N * Y + X].Y, edge_behaviour) * weight : 0f;
                                    vsd_t[X] = new Vector3((float)X, (float)Y, d);
                                }

                                var vsd = new FNSIMD.VectorSet(vsd_t, N, 1, 1, 0);
                                float[] n_big = new float[N];
                                float[] n_sml = new float[N];

                                noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                                noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                                for (int X = 0; X < N; X++)
                                {
                                    var xx = n_big[X] * Scale;
                                    var yy = n_sml[X] * Scale;
                                    if (result)
                                    {
                                        var lensq = xx * xx + yy * yy + 0.1f;
                                        var rlen = 0.5f / (float)Math.Sqrt(lensq);
                                        xx *= rlen;
                                        yy *= rlen;
                                    }

                                    xx *= strength_;
                                    yy *= strength_;
                                    // Composes this pass's offset onto the accumulated map, with
                                    // no modulation term.
                                    xy_new[N * Y + X] = Sample(xy_old, N, X + xx, Y + yy, edge_behaviour);
                                }
                            });

                            // Swapping leaves the newest map in xy_old for the next pass and for
                            // the final lookup.
                            var swap = xy_new;
                            xy_new = xy_old;
                            xy_old = swap;
                        }

                        // Interpolates the original heights only once, through the final map.
                        Parallel.For(0, N, Y =>
                        {
                            for (int X = 0; X < N; X++)
                            {
                                output[N * Y + X] =
                                    Sample(N0, N, xy_old[Y * N + X].X, xy_old[Y * N + X].Y, edge_behaviour);
                            }
                        });

                        break;
                    }

                // Accumulated moving positions as in FractalWarp, with the perturbation pass after
                // the loop.
                case IterativeWarpMode.Integral:
                    {
                        Vector3[][] xyd_int = new Vector3[N][];
                        Parallel.For(0, N, Y =>
                        {
                            Vector3[] xyd_y = new Vector3[N];

                            for (int X = 0; X < N; X++)
                            {
                                xyd_y[X] = new Vector3((float)X, (float)Y, N0[Y * N + X] * weight);
                            }

                            xyd_int[Y] = xyd_y;
                        });

                        // There is no perturbation branch inside this loop, so the added pass is
                        // not counted.
                        for (int y = 0; y < iterations; y++)
                        {
                            var Scale = (y & 1) == 0 ? 1.0f : -1.0f;

                            noise_big.SetSeed(seed++);
                            noise_sml.SetSeed(seed++);
                            Parallel.For(0, N, Y =>
                            {
                                var vsd = new FNSIMD.VectorSet(xyd_int[Y], N, 1, 1, 0);
                                float[] n_big = new float[N];
                                float[] n_sml = new float[N];

                                noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                                noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                                for (int X = 0; X < N; X++)
                                {
                                    var xx = n_big[X] * Scale;
                                    var yy = n_sml[X] * Scale;
                                    if (result)
                                    {
                                        var lensq = xx * xx + yy * yy + 0.1f;
                                        var rlen = 0.5f / (float)Math.Sqrt(lensq);
                                        xx *= rlen;
                                        yy *= rlen;
                                    }

                                    xx *= strength_;
                                    yy *= strength_;
                                    // Offsets accumulate on each point's own position across
                                    // passes.
                                    xyd_int[Y][X].X += xx;
                                    xyd_int[Y][X].Y += yy;
                                    if (weight > 0)
                                        xyd_int[Y][X].Z = Sample(N0, N, xyd_int[Y][X].X, xyd_int[Y][X].Y, edge_behaviour) * weight;
                                }
                            });
                        }

                        Parallel.For(0, N, Y =>
                        {
                            for (int X = 0; X < N; X++)
                            {
                                output[N * Y + X] =
                                    Sample(N0, N, xyd_int[Y][X].X, xyd_int[Y][X].Y, edge_behaviour);
                            }
                        });

                        // After the swap, the finished warp becomes the input and the caller's
                        // array receives this pass's output.
                        if (perturbing)
                        {
                            var swap = output;
                            output = N0;
                            N0 = swap;
                            noise_big.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_big.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_big.SetFrequency(frequency * 4);
                            noise_sml.SetFractalType(FNSIMD.FractalType.FBM);
                            noise_sml.SetNoiseType(FNSIMD.NoiseType.PerlinFractal);
                            noise_sml.SetFrequency(frequency * 4);
                            result = false;
                            strength_ = perturbation * N * size * 0.25f;
                            
                            noise_big.SetSeed(seed++);
                            noise_sml.SetSeed(seed++);
                            // Perlin pass at four times the base frequency with strength
                            // perturbation * N * size * 0.25. For example, 0.5 * 1024 * 0.25 *
                            // 0.25 = 32 pixels.
                            Parallel.For(0, N, Y =>
                            {
                                Vector3[] vsd_t = new Vector3[N];

                                for (int X = 0; X < N; X++)
                                    vsd_t[X] = new Vector3((float)X, (float)Y, N0[Y * N + X] * weight);

                                var vsd = new FNSIMD.VectorSet(vsd_t, N, 1, 1, 0);
                                float[] n_big = new float[N];
                                float[] n_sml = new float[N];

                                noise_big.FillNoiseSet(n_big, vsd, 0f, 0f, 0f);
                                noise_sml.FillNoiseSet(n_sml, vsd, 0f, 0f, 0f);

                                for (int X = 0; X < N; X++)
                                {
                                    var xx = n_big[X];
                                    var yy = n_sml[X];
                                    
                                    xx *= strength_;
                                    yy *= strength_;
                                    
                                    output[N * Y + X] =
                                        Sample(N0, N, X + xx, Y + yy, edge_behaviour);
                                }
                            });
                        }
                        
                        break;
                    }
            }

            // The caller's data array has been overwritten in the Real mode and in the Integral
            // perturbation pass.
            return output;
        }
        
        /// <summary>
        /// Builds a unit surface normal for each pixel from the 3×3 neighbourhood of heights, with
        /// border neighbours clamped to the edge.
        /// </summary>
        private static Vector3[] Normals(float[] heights, int resolution)
        {
            Vector3[] result = new Vector3[heights.Length];
            // Per-axis factors applied after the slope sums: X and Y are scaled by the terrain
            // height with X negated, and Z by the ground span of one pixel. Both are read from
            // Project.Current.
            Vector3 stepSize = new Vector3(-Project.Current.Terrain.Height, Project.Current.Terrain.Height, Project.Current.Terrain.Scale / resolution);
            
            Parallel.For(0, resolution, y =>
            {
                for (int x = 0; x < resolution; x++)
                {
                    // At the borders, the missing neighbour is replaced by the pixel itself. For x
                    // = 0, x1 becomes 0, so the left column equals the centre column.
                    int x1 = x - 1;
                    int x2 = x + 1;
                    // The else-if only clamps x2 when x1 was not clamped, which matters only when
                    // both ends clamp at once, that is when the resolution is 1.
                    if (x1 < 0)
                        x1 = 0;
                    else if (x2 > resolution - 1)
                        x2 = resolution - 1;
 
                    int y1 = y - 1;
                    int y2 = y + 1;
                    if (y1 < 0)
                        y1 = 0;
                    else if (y2 > resolution - 1)
                        y2 = resolution - 1;
 
                    // The eight neighbours are named by position: t is the row above and b the row
                    // below, in terms of the row index.
                    float tl = heights[y1 * resolution + x1];
                    float t = heights[y1 * resolution + x];
                    float tr = heights[y1 * resolution + x2];
                    float l = heights[y * resolution + x1];
                    float r = heights[y * resolution + x2];
                    float bl = heights[y2 * resolution + x1];
                    float b = heights[y2 * resolution + x];
                    float br = heights[y2 * resolution + x2];
 
                    Vector3 normal;
                    // Sobel-style gradients: the centre row and column count twice, so X is (right
                    // column) minus (left column) with weights 1, 2, 1. A ramp rising by 1 per
                    // pixel gives X = 4 * 2 = 8.
                    normal.X = tr + r + r + br - tl - l - l - bl;
                    normal.Y = tl + t + t + tr - bl - b - b - br;
                    // With Z = 8 and a ramp X of 8, the unscaled vector is (8, 0, 8), which the
                    // stepSize scaling then changes before normalizing.
                    normal.Z = 8.0f;
                    // Component-wise multiply: X is multiplied by -Height, Y by Height and Z by
                    // Scale / resolution.
                    normal *= stepSize;
 
                    // Normalization leaves only direction. Displacement reads just the X and Y of
                    // these unit vectors.
                    result[y * resolution + x] = Vector3.Normalize(normal);
                }
            });
 
            return result;
        }

        /// <summary>
        /// Bilinear read of the height field at a fractional position, where integer + 0.5 is a
        /// pixel centre. Out-of-range positions are brought in by clamping in Edge mode, or by
        /// reflecting in any other mode.
        /// </summary>
        private static float Sample(float[] data, int resolution, float x, float y, EdgeBehaviour edge)
        {
            // Shifts from pixel-centre coordinates to index coordinates, so position 3.5 reads
            // pixel 3 exactly.
            x -= 0.5f;
            y -= 0.5f;
            // Floor rather than a cast keeps negative positions correct: -0.3 gives x0 = -1 and tx
            // = 0.7, not 0.
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            // tx and ty are found before any clamping, so a position past the edge clamps both
            // corners to the same pixel and returns that edge value.
            float tx = x - (float)x0;
            float ty = y - (float)y0;
            // Edge mode repeats the border pixel. For N = 4, index -2 becomes 0 and index 5
            // becomes 3.
            if (edge == EdgeBehaviour.Edge)
            {
                x0 = Math.Min(Math.Max(x0, 0), resolution - 1);
                y0 = Math.Min(Math.Max(y0, 0), resolution - 1);
                x1 = Math.Min(Math.Max(x1, 0), resolution - 1);
                y1 = Math.Min(Math.Max(y1, 0), resolution - 1);
            }
            else
            {
                // Mirror mode takes the absolute value, wraps with period 2N and reflects the
                // upper half. For N = 4, index 5 becomes 8 - 1 - 5 = 2, index 9 wraps to 1, and -2
                // becomes 2.
                x0 = Math.Abs(x0);
                x0 %= resolution * 2;
                // Indices from N to 2N - 1 fold back, so N maps to N - 1 and the border pixel is
                // repeated once at the fold.
                x0 = ((x0 < resolution) ? x0 : (resolution * 2 - 1 - x0));
                x1 = Math.Abs(x1);
                x1 %= resolution * 2;
                x1 = ((x1 < resolution) ? x1 : (resolution * 2 - 1 - x1));
                y0 = Math.Abs(y0);
                y0 %= resolution * 2;
                y0 = ((y0 < resolution) ? y0 : (resolution * 2 - 1 - y0));
                y1 = Math.Abs(y1);
                y1 %= resolution * 2;
                y1 = ((y1 < resolution) ? y1 : (resolution * 2 - 1 - y1));
            }

            // Standard bilinear blend: first across X on rows y0 and y1, then across Y. For tx =
            // 0.2 and ty = 0, the result is 0.8 of the (x0, y0) value plus 0.2 of the (x1, y0)
            // value.
            return (data[resolution * y0 + x0] * (1f - tx) + data[resolution * y0 + x1] * tx) * (1f - ty) +
                   (data[resolution * y1 + x0] * (1f - tx) + data[resolution * y1 + x1] * tx) * ty;
        }

        /// <summary>
        /// Same indexing, edge rules and bilinear weights as the height overload, applied to
        /// coordinate maps, so the Virtual mode can read a composed map at fractional positions.
        /// </summary>
        private static Vector2 Sample(Vector2[] data, int resolution, float x, float y, EdgeBehaviour edge)
        {
            x -= 0.5f;
            y -= 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            float tx = x - (float)x0;
            float ty = y - (float)y0;
            if (edge == EdgeBehaviour.Edge)
            {
                x0 = Math.Min(Math.Max(x0, 0), resolution - 1);
                y0 = Math.Min(Math.Max(y0, 0), resolution - 1);
                x1 = Math.Min(Math.Max(x1, 0), resolution - 1);
                y1 = Math.Min(Math.Max(y1, 0), resolution - 1);
            }
            else
            {
                x0 = Math.Abs(x0);
                x0 %= resolution * 2;
                x0 = ((x0 < resolution) ? x0 : (resolution * 2 - 1 - x0));
                x1 = Math.Abs(x1);
                x1 %= resolution * 2;
                x1 = ((x1 < resolution) ? x1 : (resolution * 2 - 1 - x1));
                y0 = Math.Abs(y0);
                y0 %= resolution * 2;
                y0 = ((y0 < resolution) ? y0 : (resolution * 2 - 1 - y0));
                y1 = Math.Abs(y1);
                y1 %= resolution * 2;
                y1 = ((y1 < resolution) ? y1 : (resolution * 2 - 1 - y1));
            }

            return (data[resolution * y0 + x0] * (1f - tx) + data[resolution * y0 + x1] * tx) * (1f - ty) +
                   (data[resolution * y1 + x0] * (1f - tx) + data[resolution * y1 + x1] * tx) * ty;
        }

        /// <summary>
        /// Single-pass shift: each pixel reads the input at its own position moved along the
        /// direction vector, by an amount read from custom. custom must hold resolution squared
        /// values, and a value of 0.5 means no shift.
        /// </summary>
        public static float[] DirectionWarp(float[] data, float[] custom, int resolution, float strength, float direction = 45f, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Edge)
        {
            var input = data;
            var offset = custom;
            var resolution0 = resolution;
            var power = strength;
            var edge = edgeBehaviour;
            
            var output = new float[resolution0 * resolution0];
            // Degrees to radians.
            var radii = direction * 0.017453292f;
            // Direction vector with a negated cosine, as in FractalWarp's modulation. At 45
            // degrees with strength 20 it becomes about (-14.14, 14.14) pixels.
            var CD = new Vector2(-(float)Math.Cos(radii), (float)Math.Sin(radii));
            CD = CD * power;

            Parallel.For(0, resolution0, y =>
            {
                for (int x = 0; x < resolution0; x++)
                {
                    // The custom value is centred at 0.5, so 1.0 with the vector above gives an
                    // offset of (-7.07, 7.07), and 0.0 gives the opposite offset.
                    var O = (offset[y * resolution0 + x] - 0.5f) * CD;
                    output[y * resolution0 + x] = Sample(input, resolution0, x + O.X, y + O.Y, edge);
                }
            });
            return output;
        }

        /// <summary>
        /// PerlinFBN selects FBM Perlin noise. Each other member selects cellular noise with its
        /// own return type, as set in the warp switches.
        /// </summary>
        public enum NoiseType { PerlinFBN, VoronoiR, VoronoiP, VoronoiA, VoronoiS, VoronoiM, VoronoiD }
        /// <summary>
        /// Edge clamps out-of-range reads to the border pixel, and any other value, Mirror here,
        /// reflects them back inside.
        /// </summary>
        public enum EdgeBehaviour { Edge, Mirror }
        /// <summary>
        /// Real resamples the heights every pass, Virtual composes coordinate maps and resamples
        /// once, and Integral accumulates offsets on moving sample positions.
        /// </summary>
        public enum IterativeWarpMode { Real, Virtual, Integral }
    }
}
