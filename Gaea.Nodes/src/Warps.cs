/*
 * Warps square heightmaps by reading each cell from a displaced position; the offsets come from
 * gradients of two FastNoiseLite generators, or, in the direction warps, from a custom map scaled
 * along a compass direction. FractalWarp and Displacement configure the generators (nx drives x,
 * ny drives y) and decide whether to add a final higher-frequency perturbation pass. They then run
 * one of three modes: Real resamples the heights every pass, Virtual composes a coordinate field
 * and samples once, and Integral accumulates offsets per cell. Every sampling step goes through
 * the InterpolateBilinear overloads, which clamp or mirror out-of-range coordinates. Work is split
 * by row with Parallel.For, and each row writes only its own output cells.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>
    /// Holds no fields; each call allocates its own noise generators and buffers.
    /// </summary>
    internal static class Warps
    {
        /// <summary>
        /// Returns a new Map at the input's resolution. Each cell is the input height read at its
        /// own position plus a noise-gradient offset, repeated over the given iterations in the
        /// chosen mode. Grids are treated as square: only Resolution.X is read, and every flat
        /// index is row * resolution + column, so modmap must share that layout. Offsets are in
        /// pixels: zWarp scales the gradients, and modulation pushes along direction by up to half
        /// of modulation * resolution.
        /// </summary>
        internal static Map FractalWarp(this Map map,
            float size = 0.5f,
            float strength = 0.5f,
            bool persistStrength = true,
            float zCoeff = 0.0f,
            WarpNoiseType noiseType = WarpNoiseType.PerlinFBM,
            float perturbation = 0.5f,
            int octaves = 12,
            float roughness = 0.5f,
            bool normalizedWarp = false,
            int iterations = 1,
            IterativeWarpMode iterativeWarpMode = IterativeWarpMode.Virtual,
            EdgeBehaviour edgeBehaviour = EdgeBehaviour.Clamp,
            int seed = 0,
            Map modmap = null,
            float modulation = 0.0f,
            float direction = 45.0f,
            float jitter = 0.45f,
            float detailsStrength = 0.5f)
        {
            // Produce some noise!
            var resolution = map.Resolution.X;
            // Real mode writes each pass's result back into this array, and Integral's
            // perturbation step swaps it in as an output buffer, so it is working storage as well
            // as the source.
            var data = map.ToArray();
            // Clamped so the frequency below stays finite; at size 0.01 and resolution 1024 the
            // feature scale is 10.24 cells.
            size = Math.Max(.01f, size);
            float[] modulator = null;
            // A null modmap leaves modulator null, which switches modulation off below even when
            // modulation is positive.
            if (modmap != null)
            {
                // Read with the same row * resolution + column index as the heights, so the
                // modifier map must match the main map's resolution.
                modulator = modmap.ToArray();
            }
            // Output buffer. Each sampling pass writes here while reading data or a coordinate
            // field, so no row reads cells that another thread is writing.
            var heightmap = new float[resolution * resolution];

            // Offset scale in pixels per unit of gradient. Example: strength 0.5, resolution 1024
            // and size 0.5 with persistStrength give 0.5 * 1024 * 0.5 = 256; without
            // persistStrength it is 512. persistStrength therefore keeps the offset proportional
            // to the feature size.
            var zWarp = strength * resolution * (persistStrength ? size : 1.0f);
            // Feature scale is resolution * size cells: size 0.5 at 1024 gives frequency 1/512.
            var frequency = 1.0f / (resolution * size);
            // Height is scaled into the noise sampling space as (zCoeff * resolution /
            // Session.Terrain.Width) * Session.Terrain.Height. With zCoeff 0 the noise is sampled on a flat plane
            // and heights do not bend the warp.
            zCoeff = zCoeff * resolution / Session.Terrain.Width * Session.Terrain.Height;

            // Both generators get the same constructor argument; they are told apart by the seeds
            // set in each pass, which take consecutive values from seed.
            var nx = new FastNoiseLite(1413);
            var ny = new FastNoiseLite(1413);

            // Initialize noise functions for the x and y coordinates of the warp field
            nx.SetFractalType(FastNoiseLite.FractalType.None);
            // The switch below replaces the noise type and, for the Voronoi cases, the cellular
            // return type; these settings remain only for a value the switch does not list.
            nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
            // Octaves, lacunarity and gain matter only while a fractal type is active, as with
            // PerlinFBM or the final perturbation pass.
            nx.SetFractalOctaves(octaves);
            nx.SetFrequency(frequency);
            // roughness is used as the lacunarity, the factor applied to frequency at each octave:
            // 0.5 halves it per octave and 2 doubles it.
            nx.SetFractalLacunarity(roughness);
            // detailsStrength is the gain, the factor applied to amplitude at each octave: 0.5
            // halves every further octave under FBm.
            nx.SetFractalGain(detailsStrength);

            ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
            ny.SetFractalOctaves(octaves);
            ny.SetFractalLacunarity(roughness);
            ny.SetFractalGain(detailsStrength);
            ny.SetFrequency(frequency);

            // Only PerlinFBM turns on FBm. The Voronoi cases choose the cellular distance
            // combination, and jitter is applied to nx only.
            switch (noiseType)
            {
                case WarpNoiseType.PerlinFBM:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                    nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                    ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                    break;
                case WarpNoiseType.VoronoiA:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Add);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Add);
                    nx.SetJitter(jitter);
                    break;
                case WarpNoiseType.VoronoiD:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Div);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Div);
                    nx.SetJitter(jitter);
                    break;
                case WarpNoiseType.VoronoiM:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Mul);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Mul);
                    nx.SetJitter(jitter);
                    break;
                case WarpNoiseType.VoronoiP:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2);
                    nx.SetJitter(jitter);
                    break;
                case WarpNoiseType.VoronoiR:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
                    nx.SetJitter(jitter);
                    break;
                case WarpNoiseType.VoronoiS:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
                    nx.SetJitter(jitter);
                    break;
            }
            // Determine if we need to repeat the sample domain
            bool repeat = false;
            // Worked cases: VoronoiA with perturbation 0.5 sets repeat; PerlinFBM never does,
            // whatever the perturbation; any noise type with perturbation exactly 0 does not.
            if (noiseType != WarpNoiseType.PerlinFBM && perturbation != 0.0f)
            {
                repeat = true;
            }
            else
            {
                repeat = false;
            }

            // Computed before the extra repeat pass is added. With iterations 2 and repeat set,
            // direction therefore advances 64 degrees per pass over three passes.
            var directionDelta = 128.0f / iterations;

            // iterative warping
            if (repeat && iterativeWarpMode != IterativeWarpMode.Integral)
            {
                // Real and Virtual get one more pass to carry the perturbation; Integral runs it
                // instead as a separate step after its final sampling.
                iterations++;
            }

            // Unit vector for the modulation push, recomputed each pass from direction: 45 degrees
            // gives about (-0.707, 0.707).
            float mx = 0.0f, my = 0.0f;

            switch (iterativeWarpMode)
            {
                // Each pass warps the heights and copies the result back into data, so a pass
                // samples terrain already moved by the passes before it, and interpolation blur
                // adds up.
                case IterativeWarpMode.Real:
                    // This is a less aggressive domain warping mode. It produces a reduced coverage effect.
                    for (int runcounter = 0; runcounter < iterations; runcounter += 1)
                    {
                        // Taken from the current direction before it is advanced for the next
                        // pass.
                        mx = -MathF.Cos(direction * 0.0174532924f); /*pi / 180.0f*/
                        my = MathF.Sin(direction * 0.0174532924f); /*pi / 180.0f*/

                        // Rotates the modulation push between passes; with the default 45 degrees
                        // and one iteration, the single pass uses 45 and direction ends at 173.
                        direction += directionDelta;

                        // fun trick for flow, alternating bias switch
                        var sign = (runcounter & 1) == 0 ? 1.0f : -1.0f;

                        // On the last pass when repeat is set, the generators switch to
                        // OpenSimplex2 FBm at four times the frequency, normalisation is dropped,
                        // and zWarp is recomputed from perturbation. These settings persist, and
                        // no later pass reads them.
                        if (repeat && runcounter == iterations - 1)
                        {
                            nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                            nx.SetFrequency(frequency * 4.0f);
                            ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                            ny.SetFrequency(frequency * 4.0f);
                            normalizedWarp = false;
                            // This offset ignores strength and persistStrength. Example:
                            // perturbation 0.5, resolution 1024 and size 0.5 give 0.5 * 1024 * 0.5
                            // * 0.3 = 76.8 pixels.
                            zWarp = perturbation * resolution * size * 0.3f;

                            // Forces a positive push on the perturbation pass even when it falls
                            // on an odd pass number.
                            sign = 1.0f;
                        }
                        // Seeds advance by one per generator and pass: seed 0 with two passes
                        // gives nx 0 and ny 1, then 2 and 3, so nx and ny draw different seeds in
                        // every pass.
                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, InitUvTerrain);
                        // Runs only after every row of the pass has finished, so no row reads
                        // heights already replaced in this pass; the next pass then reads the new
                        // heights from data.
                        Parallel.For(0, resolution * resolution, i =>
                        {
                            data[i] = heightmap[i];
                        });
                        //actual warping
                        void InitUvTerrain(int row)
                        {
                            // Each row builds its own sample coordinates from column, row and the
                            // current height times zCoeff. With zCoeff above 0, cells with the
                            // same x and y but different heights get different noise.
                            var uv = new Vector3[resolution];

                            for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                            {
                                uv[columnIdx] = new(columnIdx, row,
                                data[row * resolution + columnIdx] * zCoeff);
                            }
                            var st = new Span<Vector3>(uv);
                            var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            // The generators are shared by all rows and only read here; their
                            // settings change only between Parallel.For calls, never inside one.
                            ny.GetGradientFanSpan(gradientsY, st2);

                            // Remap heightmap in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column] * sign;
                                // sign flips the whole field on odd passes (pass 0 +1, pass 1 -1,
                                // pass 2 +1), so consecutive passes push in opposite directions
                                // before any normalisation.
                                float sampleGy = gradientsY[column] * sign;

                                // Normalize gradients if required
                                if (normalizedWarp)
                                {
                                    // Rescales the gradient to a length of about 0.5, so every
                                    // cell moves about 0.5 * zWarp whatever the gradient strength.
                                    // Example: (3, 4) gives magnitude 25.0001, normalizer about
                                    // 0.1, and (0.3, 0.4). The 0.0001 keeps a zero gradient from
                                    // dividing by zero, and that gradient stays (0, 0).
                                    float magnitude = sampleGx * sampleGx + sampleGy * sampleGy + 0.0001f;
                                    float normalizer = 0.5f / MathF.Sqrt(magnitude);
                                    sampleGx *= normalizer;
                                    sampleGy *= normalizer;
                                }

                                // Apply modulation if required
                                float mod = 0.0f;
                                // Both conditions are needed: a null modulator has nothing to
                                // read, and a modulation of 0 or less is treated as off.
                                if (modulator != null && modulation > 0.0f)
                                {
                                    // Shifts the sample point along (mx, my). Modulator 1.0,
                                    // modulation 0.2 and resolution 1024 give 0.5 * 0.2 * 1024 =
                                    // 102.4 pixels; modulator 0.5 gives no shift, and values below
                                    // 0.5 push the opposite way.
                                    mod = (modulator[row * resolution + column] - 0.5f) * modulation * resolution;
                                }

                                // Interpolate to get the warped height value
                                heightmap[resolution * row + column] = InterpolateBilinear(
                                    data, resolution,
                                    column + (sampleGx * zWarp) + mx * mod,
                                    row + (sampleGy * zWarp) + my * mod,
                                    edgeBehaviour
                                );
                            }
                        };
                    }
                    break;
                // Composes the warps in a coordinate field and reads the heights once at the end,
                // so the terrain is interpolated a single time however many passes run.
                case IterativeWarpMode.Virtual:
                    // This is a more aggressive domain warping mode. It supports larger perturbations and more coverage effect.
                    var vectorField = new System.Numerics.Vector2[resolution * resolution];
                    // Second buffer for ping-ponging: each pass reads vectorField and writes
                    // vectorField2, then the two are swapped.
                    var vectorField2 = new System.Numerics.Vector2[resolution * resolution];

                    // Rows fill separate slices of the field, so this initialisation needs no
                    // locking.
                    Parallel.For(0, resolution, row =>
                    {
                        for (int i = 0; i < resolution; i += 1)
                        {
                            // Starts as the identity field, in which cell (i, row) points at
                            // itself; with zero offsets the final sampling reads every cell at its
                            // own position.
                            vectorField[row * resolution + i] = new Vector2(i, row);
                        }
                    });

                    for (int runcounter = 0; runcounter < iterations; runcounter += 1)
                    {
                        mx = -MathF.Cos(direction * 0.0174532924f); /*pi / 180.0f*/
                        my = MathF.Sin(direction * 0.0174532924f); /*pi / 180.0f*/

                        direction += directionDelta;

                        // fun trick for flow, alternating bias switch
                        var sign = (runcounter & 1) == 0 ? 1.0f : -1.0f;

                        // Same perturbation setup as in Real mode, applied to the last composed
                        // pass.
                        if (repeat && runcounter == iterations - 1)
                        {
                            nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                            nx.SetFrequency(frequency * 4.0f);
                            ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                            ny.SetFrequency(frequency * 4.0f);
                            normalizedWarp = false;
                            zWarp = perturbation * resolution * size * 0.3f;

                            sign = 1.0f;
                        }
                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, InitUvTerrain);
                        void InitUvTerrain(int row)
                        {
                            var uv = new Vector3[resolution];

                            for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                            {
                                float value = 0.0f;
                                // With zCoeff at 0 or below, the third coordinate stays 0 and one
                                // interpolation per cell is skipped; unlike Real mode, a negative
                                // zCoeff is not applied here.
                                if (zCoeff > 0.0f)
                                {
                                    // The height is read where the current field points, so the
                                    // noise follows terrain that has already been warped. Here the
                                    // value is multiplied by zCoeff.
                                    value = InterpolateBilinear(data, resolution, vectorField[row * resolution + columnIdx].X, vectorField[row * resolution + columnIdx].Y, edgeBehaviour) * zCoeff;
                                }
                                uv[columnIdx] = new(columnIdx, row, value);
                            }

                            var st = new Span<Vector3>(uv);
                            var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            // Reads only vectorField, which no row writes during this pass, so
                            // rows can run in any order.
                            ny.GetGradientFanSpan(gradientsY, st2);

                            // Remap vectorField2 in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column] * sign;
                                float sampleGy = gradientsY[column] * sign;

                                // Normalize gradients if required
                                if (normalizedWarp)
                                {
                                    float magnitude = sampleGx * sampleGx + sampleGy * sampleGy + 0.0001f;
                                    float normalizer = (0.5f) / MathF.Sqrt(magnitude);
                                    sampleGx *= normalizer;
                                    sampleGy *= normalizer;
                                }

                                // Apply modulation if required
                                float mod = 0.0f;
                                if (modulator != null && modulation > 0.0f)
                                {
                                    mod = (modulator[row * resolution + column] - 0.5f) * modulation * resolution;
                                }

                                // Interpolate to get the warped height value
                                vectorField2[resolution * row + column] = InterpolateBilinear(
                                    vectorField, resolution,
                                    column + (sampleGx * zWarp) + mx * mod,
                                    row + (sampleGy * zWarp) + my * mod,
                                    edgeBehaviour
                                );
                            }
                        };
                        //flip the vectorfields to prepare for next iteration
                        var temp = vectorField;
                        // After the swap, vectorField holds the newest field, which both the next
                        // pass and the final sampling rely on. A new field at p is the old field
                        // read at p plus this pass's offset d, so after two passes p points at q +
                        // d1(q), where q = p + d2(p).
                        vectorField = vectorField2;
                        vectorField2 = temp;
                    }
                    // Do the final sampling
                    Parallel.For(0, resolution, row =>
                    {
                        for (int i = 0; i < resolution; i += 1)
                        {
                            // Each cell reads the input heights once, at its composed coordinate.
                            heightmap[resolution * row + i] = InterpolateBilinear(data, resolution, vectorField[row * resolution + i].X, vectorField[row * resolution + i].Y, edgeBehaviour);
                        }
                    });
                    break;
                // Keeps running per-cell coordinates in warpVectors: each pass adds its offset to
                // them directly, heights are sampled only at the end, and the optional
                // perturbation then follows as a separate step.
                case IterativeWarpMode.Integral:
                    // This is the accumulative mode. A lot of sampling noise, but this can help transfer details further away.
                    var warpVectors = new Vector3[resolution][];

                    // Each task builds one row array and writes only its own slot of warpVectors.
                    Parallel.For(0, resolution, row =>
                    {
                        var warpRow = new Vector3[resolution];
                        for (int i = 0; i < resolution; i += 1)
                        {
                            // Z starts as height times zCoeff, matching the third coordinate that
                            // Real mode uses.
                            warpRow[i] = new Vector3(i, row, data[resolution * row + i] * zCoeff);
                        }
                        warpVectors[row] = warpRow;
                    });

                    // No extra pass is added in this mode, so iterations counts the accumulation
                    // passes exactly.
                    for (int runcounter = 0; runcounter < iterations; runcounter += 1)
                    {
                        mx = -MathF.Cos(direction * 0.0174532924f); /*pi / 180.0f*/
                        my = MathF.Sin(direction * 0.0174532924f); /*pi / 180.0f*/

                        direction += directionDelta;

                        // fun trick for flow, alternating bias switch
                        var sign = (runcounter & 1) == 0 ? 1.0f : -1.0f;

                        // Seeds advance by two per pass, as in the other modes.
                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, row =>
                        {
                            // Noise is sampled at the accumulated positions, so each pass's
                            // gradient depends on where earlier passes moved the cell.
                            var st2 = new CoordinateCollection2f(warpVectors[row], resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            ny.GetGradientFanSpan(gradientsY, st2);

                            // Accumulate warpVector in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column] * sign;
                                float sampleGy = gradientsY[column] * sign;

                                // Normalize gradients if required
                                if (normalizedWarp)
                                {
                                    float magnitude = sampleGx * sampleGx + sampleGy * sampleGy + 0.0001f;
                                    float normalizer = (0.5f) / MathF.Sqrt(magnitude);
                                    sampleGx *= normalizer;
                                    sampleGy *= normalizer;
                                }

                                // Apply modulation if required
                                float mod = 0.0f;
                                if (modulator != null && modulation > 0.0f)
                                {
                                    mod = (modulator[row * resolution + column] - 0.5f) * modulation * resolution;
                                }

                                // Offsets add up across passes: with zWarp 256 and a sign-adjusted
                                // gradient x of 0.1 in each of three passes, X moves 3 * 25.6 =
                                // 76.8 pixels.
                                warpVectors[row][column].X += sampleGx * zWarp + mx * mod;
                                warpVectors[row][column].Y += sampleGy * zWarp + my * mod;
                                // Z is refreshed from the height at the new position only when
                                // zCoeff is positive, and otherwise keeps its initial value; data
                                // is only read here, and each row writes only its own cells.
                                if (zCoeff > 0.0f)
                                {
                                    warpVectors[row][column].Z = InterpolateBilinear(data, resolution, warpVectors[row][column].X, warpVectors[row][column].Y, edgeBehaviour) * zCoeff;
                                }
                            }
                        });
                    }

                    // Do the final sampling
                    Parallel.For(0, resolution, row =>
                    {
                        for (int i = 0; i < resolution; i += 1)
                        {
                            heightmap[resolution * row + i] = InterpolateBilinear(data, resolution, warpVectors[row][i].X, warpVectors[row][i].Y, edgeBehaviour);
                        }
                    });

                    // The perturbation runs as one Real-style pass: data and heightmap swap, so
                    // the accumulated result becomes the source and the former source buffer
                    // receives the output.
                    if (repeat)
                    {
                        var heightmap2 = data;
                        data = heightmap;
                        heightmap = heightmap2;

                        // The generators are reconfigured only after the last accumulation pass
                        // has finished, so no running pass sees the change.
                        nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                        nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                        nx.SetFrequency(frequency * 4.0f);
                        ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                        ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                        ny.SetFrequency(frequency * 4.0f);
                        normalizedWarp = false;
                        zWarp = perturbation * resolution * size * 0.3f;

                        nx.SetSeed(seed++);
                        // Seeds continue from the accumulation passes: with seed 0 and two passes,
                        // this step uses 4 and 5.
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, InitUvTerrain);
                        //actual warping
                        void InitUvTerrain(int row)
                        {
                            var uv = new Vector3[resolution];

                            for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                            {
                                // The third coordinate uses the accumulated result, which data now
                                // holds.
                                uv[columnIdx] = new(columnIdx, row,
                                data[row * resolution + columnIdx] * zCoeff);
                            }
                            var st = new Span<Vector3>(uv);
                            var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            ny.GetGradientFanSpan(gradientsY, st2);

                            // Remap heightmap in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column];
                                // This pass applies no sign, normalisation or modulation; the
                                // offset is the raw gradient times the perturbation zWarp.
                                float sampleGy = gradientsY[column];

                                // Interpolate to get the warped height value
                                heightmap[resolution * row + column] = InterpolateBilinear(
                                    data, resolution,
                                    column + (sampleGx * zWarp),
                                    row + (sampleGy * zWarp),
                                    edgeBehaviour
                                );
                            }
                        };
                    }
                    break;
            }

            // The heights come from whichever buffer the last pass wrote, which after the Integral
            // swap is the array that first held the input.
            return new Map(map.Resolution, heightmap);
        }

        /// <summary>
        /// Runs the same pipeline as FractalWarp on a raw float array, with no modulation map and
        /// no direction push, while Real mode here displaces along terrain normals. The caller's
        /// data array is used as working storage: Real mode copies each pass into it, and Integral
        /// with repeat returns that same array holding the output. The defaults are milder: size
        /// and strength 0.25, one octave, and no perturbation.
        /// </summary>
        internal static float[] Displacement(float[] data, int resolution,
            float size = 0.25f,
            float strength = 0.25f,
            bool persistStrength = true,
            float zCoeff = 0.0f,
            WarpNoiseType noiseType = WarpNoiseType.PerlinFBM,
            float perturbation = 0.0f,
            int octaves = 1,
            float roughness = 0.5f,
            bool normalizedWarp = false,
            int iterations = 1,
            IterativeWarpMode iterativeWarpMode = IterativeWarpMode.Virtual,
            EdgeBehaviour edgeBehaviour = EdgeBehaviour.Clamp,
            int seed = 0)
        {
            // Produce some noise!
            var heightmap = new float[resolution * resolution];

            // Same pixel scale as FractalWarp: strength 0.25, resolution 1024 and size 0.25 give
            // 64 pixels.
            var zWarp = strength * resolution * (persistStrength ? size : 1.0f);
            var frequency = 1.0f / (resolution * size);
            // Same rescaling of zCoeff into noise space as in FractalWarp.
            zCoeff = zCoeff * resolution / Session.Terrain.Width * Session.Terrain.Height;

            // Same generator setup as FractalWarp, except that fractal gain is not set.
            var nx = new FastNoiseLite(1413);
            var ny = new FastNoiseLite(1413);

            // Initialize noise functions for the x and y coordinates of the warp field
            nx.SetFractalType(FastNoiseLite.FractalType.None);
            nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
            nx.SetFractalOctaves(octaves);
            nx.SetFrequency(frequency);
            nx.SetFractalLacunarity(roughness);

            ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
            ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
            ny.SetFractalOctaves(octaves);
            ny.SetFractalLacunarity(roughness);
            ny.SetFrequency(frequency);

            // No case sets jitter here, so the Voronoi cases run with the generators' own jitter
            // setting.
            switch (noiseType)
            {
                case WarpNoiseType.PerlinFBM:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                    nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                    ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                    break;
                case WarpNoiseType.VoronoiA:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Add);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Add);
                    break;
                case WarpNoiseType.VoronoiD:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Div);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Div);
                    break;
                case WarpNoiseType.VoronoiM:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Mul);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Mul);
                    break;
                case WarpNoiseType.VoronoiP:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2);
                    break;
                case WarpNoiseType.VoronoiR:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance);
                    break;
                case WarpNoiseType.VoronoiS:
                    nx.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    nx.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
                    ny.SetNoiseType(FastNoiseLite.NoiseType.Cellular);
                    ny.SetCellularReturnType(FastNoiseLite.CellularReturnType.Distance2Sub);
                    break;
            }
            // Determine if we need to repeat the sample domain
            bool repeat = false;
            // Same rule as FractalWarp, but perturbation defaults to 0 here, so repeat stays off
            // unless the caller sets it.
            if (noiseType != WarpNoiseType.PerlinFBM && perturbation != 0.0f)
            {
                repeat = true;
            }
            else
            {
                repeat = false;
            }

            // iterative warping
            if (repeat && iterativeWarpMode != IterativeWarpMode.Integral)
            {
                // As in FractalWarp, only Real and Virtual gain the extra perturbation pass.
                iterations++;
            }

            switch (iterativeWarpMode)
            {
                // Moves each cell along its terrain normal, scaled by a single noise gradient from
                // nx; ny is seeded but not sampled in this mode.
                case IterativeWarpMode.Real:
                    // This is a less aggressive domain warping mode. It produces a reduced coverage effect.
                    for (int runcounter = 0; runcounter < iterations; runcounter += 1)
                    {

                        // fun trick for flow, alternating bias switch
                        var sign = (runcounter & 1) == 0 ? 1.0f : -1.0f;

                        // Same final perturbation switch as FractalWarp's Real mode.
                        if (repeat && runcounter == iterations - 1)
                        {
                            nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                            nx.SetFrequency(frequency * 4.0f);
                            ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                            ny.SetFrequency(frequency * 4.0f);
                            normalizedWarp = false;
                            // As in FractalWarp, this offset ignores strength: perturbation 0.5,
                            // resolution 512 and size 0.25 give 0.5 * 512 * 0.25 * 0.3 = 19.2
                            // pixels.
                            zWarp = perturbation * resolution * size * 0.3f;

                            sign = 1.0f;
                        }
                        // Both seeds advance although only nx is sampled, so the seed sequence
                        // moves by two per pass, as in the other modes.
                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        var normals = ComputeTerrainNormals(data, resolution);

                        // Normals are recomputed from data at the start of every pass, because the
                        // copy at the end of the previous pass changed the terrain they describe.
                        Parallel.For(0, resolution, InitUvTerrain);
                        void InitUvTerrain(int row)
                        {
                            // The third coordinate is the current height times zCoeff, read from
                            // data after the previous pass's copy.
                            var uv = new Vector3[resolution];

                            for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                            {
                                uv[columnIdx] = new(columnIdx, row,
                                data[row * resolution + columnIdx] * zCoeff);
                            }
                            var st = new Span<Vector3>(uv);
                            var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];

                            // Calculate the gradients
                            nx.GetGradientFanSpan(gradientsX, st2);

                            // Remap heightmap in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column] * normals[resolution * row + column].X * sign;
                                // Both components scale the same gradient value, so the offset
                                // follows the normal's x and y projection. Example: gradient 0.2
                                // and normal (0.6, 0, 0.8) give (0.12, 0), moving the sample along
                                // x only.
                                float sampleGy = gradientsX[column] * normals[resolution * row + column].Y * sign;


                                // Normalize gradients if required
                                if (normalizedWarp)
                                {
                                    float magnitude = sampleGx * sampleGx + sampleGy * sampleGy + 0.0001f;
                                    float normalizer = 0.5f / MathF.Sqrt(magnitude);
                                    sampleGx *= normalizer;
                                    sampleGy *= normalizer;
                                }

                                // Interpolate to get the warped height value
                                heightmap[resolution * row + column] = InterpolateBilinear(
                                    data, resolution,
                                    column + (sampleGx * zWarp),
                                    row + (sampleGy * zWarp),
                                    edgeBehaviour
                                );
                            }
                        };
                        // Copies into the caller's array after all rows have finished, so the next
                        // pass and the caller both see the displaced heights.
                        Parallel.For(0, resolution * resolution, i =>
                        {
                            data[i] = heightmap[i];
                        });
                    }
                    break;
                // Same composed-field approach as FractalWarp's Virtual mode, without modulation
                // or direction push.
                case IterativeWarpMode.Virtual:
                    // This is a more aggressive domain warping mode. It supports larger perturbations and more coverage effect.
                    var vectorField = new System.Numerics.Vector2[resolution * resolution];
                    var vectorField2 = new System.Numerics.Vector2[resolution * resolution];

                    Parallel.For(0, resolution, row =>
                    {
                        for (int i = 0; i < resolution; i += 1)
                        {
                            vectorField[row * resolution + i] = new Vector2(i, row);
                        }
                    });

                    for (int runcounter = 0; runcounter < iterations; runcounter += 1)
                    {

                        // fun trick for flow, alternating bias switch
                        var sign = (runcounter & 1) == 0 ? 1.0f : -1.0f;

                        // Last-pass perturbation switch, identical to the Real case above.
                        if (repeat && runcounter == iterations - 1)
                        {
                            nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                            nx.SetFrequency(frequency * 4.0f);
                            ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                            ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                            ny.SetFrequency(frequency * 4.0f);
                            normalizedWarp = false;
                            zWarp = perturbation * resolution * size * 0.3f;

                            sign = 1.0f;
                        }
                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, InitUvTerrain);
                        void InitUvTerrain(int row)
                        {
                            var uv = new Vector3[resolution];

                            for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                            {
                                var value = 0.0f;
                                if (zCoeff > 0.0f)
                                {
                                    // As in FractalWarp's Virtual mode, the sampled height here
                                    // is multiplied by zCoeff.
                                    value = InterpolateBilinear(data, resolution, vectorField[row * resolution + columnIdx].X, vectorField[row * resolution + columnIdx].Y, edgeBehaviour) * zCoeff;
                                }

                                uv[columnIdx] = new(columnIdx, row, value);
                            }

                            var st = new Span<Vector3>(uv);
                            var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            ny.GetGradientFanSpan(gradientsY, st2);


                            // Remap vectorField2 in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column] * sign;
                                float sampleGy = gradientsY[column] * sign;

                                // Normalize gradients if required
                                if (normalizedWarp)
                                {
                                    float magnitude = sampleGx * sampleGx + sampleGy * sampleGy + 0.0001f;
                                    float normalizer = (0.5f) / MathF.Sqrt(magnitude);
                                    sampleGx *= normalizer;
                                    sampleGy *= normalizer;
                                }

                                // Interpolate to get the warped height value
                                vectorField2[resolution * row + column] = InterpolateBilinear(
                                    vectorField, resolution,
                                    column + (sampleGx * zWarp),
                                    row + (sampleGy * zWarp),
                                    edgeBehaviour
                                );

                            }
                        };
                        //flip the vectorfields to prepare for next iteration
                        var temp = vectorField;
                        // The swap leaves the newest field in vectorField, both for the next pass
                        // and for the final sampling.
                        vectorField = vectorField2;
                        vectorField2 = temp;
                    }
                    // Do the final sampling
                    Parallel.For(0, resolution, row =>
                    {
                        for (int i = 0; i < resolution; i += 1)
                        {
                            // Single read of the heights at the composed coordinates.
                            heightmap[resolution * row + i] = InterpolateBilinear(data, resolution, vectorField[row * resolution + i].X, vectorField[row * resolution + i].Y, edgeBehaviour);
                        }
                    });
                    break;
                // Accumulates offsets per cell as in FractalWarp's Integral mode, without
                // modulation.
                case IterativeWarpMode.Integral:
                    // This is the accumulative mode. A lot of sampling noise, but this can help transfer details further away.
                    var warpVectors = new Vector3[resolution][];
                    Parallel.For(0, resolution, row =>
                    {
                        var warpRow = new Vector3[resolution];
                        for (int i = 0; i < resolution; i += 1)
                        {
                            // Initial Z is height times zCoeff, as in FractalWarp.
                            warpRow[i] = new Vector3(i, row, data[resolution * row + i] * zCoeff);
                        }
                        warpVectors[row] = warpRow;
                    });

                    for (int runcounter = 0; runcounter < iterations; runcounter += 1)
                    {

                        // fun trick for flow, alternating bias switch
                        var sign = (runcounter & 1) == 0 ? 1.0f : -1.0f;

                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, row =>
                        {
                            // Each row samples noise at its own running positions and touches only
                            // warpVectors[row].
                            var st2 = new CoordinateCollection2f(warpVectors[row], resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            ny.GetGradientFanSpan(gradientsY, st2);
                            
                             // Accumulate warpVector in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column] * sign;
                                float sampleGy = gradientsY[column] * sign;

                                // Normalize gradients if required
                                if (normalizedWarp)
                                {
                                    float magnitude = sampleGx * sampleGx + sampleGy * sampleGy + 0.0001f;
                                    float normalizer = (0.5f) / MathF.Sqrt(magnitude);
                                    sampleGx *= normalizer;
                                    sampleGy *= normalizer;
                                }
                                                       

                                // Running sum of offsets, read by the next pass's noise and by the
                                // final sampling.
                                warpVectors[row][column].X += sampleGx * zWarp;
                                warpVectors[row][column].Y += sampleGy * zWarp;
                                if (zCoeff > 0.0f)
                                {
                                    // Heights are read from data, which nothing writes during this
                                    // pass.
                                    warpVectors[row][column].Z = InterpolateBilinear(data, resolution, warpVectors[row][column].X, warpVectors[row][column].Y, edgeBehaviour) * zCoeff;
                                }
                            }
                        });
                    }

                    // Do the final sampling
                    Parallel.For(0, resolution, row =>
                    {
                        for (int i = 0; i < resolution; i += 1)
                        {
                            heightmap[resolution * row + i] = InterpolateBilinear(data, resolution, warpVectors[row][i].X, warpVectors[row][i].Y, edgeBehaviour);
                        }
                    });

                    // Swapping here puts the accumulated result in data and makes heightmap the
                    // caller's input array, so the array returned is the caller's, overwritten
                    // with the perturbed output.
                    if (repeat)
                    {
                        var heightmap2 = data;
                        data = heightmap;
                        heightmap = heightmap2;

                        nx.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                        nx.SetFractalType(FastNoiseLite.FractalType.FBm);
                        nx.SetFrequency(frequency * 4.0f);
                        ny.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
                        ny.SetFractalType(FastNoiseLite.FractalType.FBm);
                        ny.SetFrequency(frequency * 4.0f);
                        normalizedWarp = false;
                        // Perturbation offset: perturbation 0.5 at resolution 1024 with the
                        // default size 0.25 gives 0.5 * 1024 * 0.25 * 0.3 = 38.4 pixels.
                        zWarp = perturbation * resolution * size * 0.3f;

                        nx.SetSeed(seed++);
                        ny.SetSeed(seed++);
                        // Generate noise in parallel
                        Parallel.For(0, resolution, InitUvTerrain);
                        //actual warping
                        void InitUvTerrain(int row)
                        {
                            var uv = new Vector3[resolution];

                            for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                            {
                                // data now holds the accumulated result, so the noise follows the
                                // warped heights.
                                uv[columnIdx] = new(columnIdx, row,
                                data[row * resolution + columnIdx] * zCoeff);
                            }
                            var st = new Span<Vector3>(uv);
                            var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                            var gradientsX = new float[resolution];
                            var gradientsY = new float[resolution];

                            // Calculate both gradients in a single pass
                            nx.GetGradientFanSpan(gradientsX, st2);
                            ny.GetGradientFanSpan(gradientsY, st2);

                            // Remap heightmap in a single parallel pass
                            for (int column = 0; column < resolution; column++)
                            {
                                // Retrieve pre-calculated gradients
                                float sampleGx = gradientsX[column];
                                // Raw gradients scaled by the perturbation zWarp, with no sign
                                // flip or normalisation.
                                float sampleGy = gradientsY[column];

                                // Interpolate to get the warped height value
                                heightmap[resolution * row + column] = InterpolateBilinear(
                                    data, resolution,
                                    column + (sampleGx * zWarp),
                                    row + (sampleGy * zWarp),
                                    edgeBehaviour
                                );
                            }
                        };
                    }
                    break;
            }

            return heightmap;
        }


        /// <summary>
        /// The x component comes from the generator's gradient times -Session.Terrain.Height. The y
        /// component is always zero, and z is Session.Terrain.Width / resolution, before normalising.
        /// </summary>
        private static Vector3[] ComputeTerrainNormals(float[] data, int resolution)
        {
            // normalCoeff: x = -(terrainHeight), y = (terrainHeight), z = (terrainWidth / resolution)
            var normals = new Vector3[data.Length];
            var normalCoeff = new Vector3(
                -(Session.Terrain.Height),
                (Session.Terrain.Height),
                (Session.Terrain.Width / resolution)
            );

            // Rows run in parallel. For each column the whole row's coordinates are rebuilt and
            // gradients are taken from a fresh default FastNoiseLite, of which only the entry for
            // that column is kept.
            Parallel.For(0, resolution, row =>
            {
                for (int column = 0; column < resolution; column++)
                {
                    // uv and gradientsX are allocated per column inside the row task, so tasks
                    // share no buffers.
                    var uv = new Vector3[resolution];

                    for (int columnIdx = 0; columnIdx < resolution; columnIdx++)
                    {
                        // Heights are scaled by 0.1 for the third coordinate, independent of
                        // zCoeff.
                        uv[columnIdx] = new(columnIdx, row,
                        data[row * resolution + columnIdx] * 0.1f);
                    }
                    var st = new Span<Vector3>(uv);
                    var st2 = new CoordinateCollection2f(st, resolution, 1, 1, 0);

                    var gradientsX = new float[resolution];

                    // Created per column, so no generator is shared between threads.
                    FastNoiseLite zeroer = new FastNoiseLite();
                    zeroer.GetGradientFanSpan(gradientsX, st2);

                    // Calculate normalized terrain normal
                    normals[resolution * row + column] = new Vector3(
                        gradientsX[column] * normalCoeff.X,
                        0f * normalCoeff.Y,
                        1 * normalCoeff.Z
                    ).Normalized();

                }
            });

            return normals;
        }


        /// <summary>
        /// Bilinear read of a flat row-major array at a fractional position. Example: x 2.25 and y
        /// 3.5 read cells 2 and 3 on rows 3 and 4, weighted 0.75 and 0.25 across and 0.5 and 0.5
        /// down.
        /// </summary>
        private static float InterpolateBilinear(float[] map, int resolution, float x, float y, EdgeBehaviour edgeBehaviour)
        {
            // It's role is simply to handle interpolation for floating point map positions
            var x1 = (int)x;
            // The cast truncates toward zero, so for positive y it gives the lower neighbour.
            var y1 = (int)y;
            var x2 = x1 + 1;
            var y2 = y1 + 1;
            float ux = x - x1;
            float uy = y - y1;
            // Clamp pins every index to 0..resolution-1. Any other edge behaviour mirrors: an
            // index i becomes |i| mod 2*resolution, and values at or above resolution fold back to
            // 2*resolution-1-i. At resolution 4, index 5 becomes 2 and -3 becomes 3.
            if (edgeBehaviour == EdgeBehaviour.Clamp)
            {
                // Clamping can make x1 and x2 equal at an edge: x 1023.6 at resolution 1024 reads
                // cell 1023 twice, so the result stays at the border height.
                x1 = Math.Min(Math.Max(x1, 0), resolution - 1);
                y1 = Math.Min(Math.Max(y1, 0), resolution - 1);
                x2 = Math.Min(Math.Max(x2, 0), resolution - 1);
                y2 = Math.Min(Math.Max(y2, 0), resolution - 1);
            }
            else
            {
                x1 = Math.Abs(x1);
                x1 = x1 % (resolution * 2);
                // Mirror fold with resolution 4: 6 mod 8 is 6, which folds to 8-1-6 = 1, and 4
                // folds to 3, so the edge cell is repeated once.
                x1 = x1 < resolution ? x1 : (resolution * 2) - 1 - x1;
                x2 = Math.Abs(x2);
                x2 = x2 % (resolution * 2);
                x2 = x2 < resolution ? x2 : (resolution * 2) - 1 - x2;
                y1 = Math.Abs(y1);
                y1 = y1 % (resolution * 2);
                y1 = y1 < resolution ? y1 : (resolution * 2) - 1 - y1;
                y2 = Math.Abs(y2);
                y2 = y2 % (resolution * 2);
                y2 = y2 < resolution ? y2 : (resolution * 2) - 1 - y2;
            }

            // The weights sum to 1, so with ux and uy in 0..1 the result lies between the four
            // cell values.
            float value = ((map[resolution * y1 + x1] * (1 - ux) + map[resolution * y1 + x2] * ux) * (1 - uy)) +
            ((map[resolution * y2 + x1] * (1 - ux) + map[resolution * y2 + x2] * ux) * uy);
            return value;
        }

        /// <summary>
        /// Same sampling as the array overload, but it reads the Map with [x, y] indexing;
        /// DirectionWarp uses it.
        /// </summary>
        private static float InterpolateBilinear(Map map, int resolution, float x, float y, EdgeBehaviour edgeBehaviour)
        {
            // It's role is simply to handle interpolation for floating point map positions
            var x1 = (int)x;
            var y1 = (int)y;
            var x2 = x1 + 1;
            var y2 = y1 + 1;
            float ux = x - x1;
            float uy = y - y1;
            if (edgeBehaviour == EdgeBehaviour.Clamp)
            {
                x1 = Math.Min(Math.Max(x1, 0), resolution - 1);
                y1 = Math.Min(Math.Max(y1, 0), resolution - 1);
                x2 = Math.Min(Math.Max(x2, 0), resolution - 1);
                y2 = Math.Min(Math.Max(y2, 0), resolution - 1);
            }
            else
            {
                x1 = Math.Abs(x1);
                x1 = x1 % (resolution * 2);
                x1 = x1 < resolution ? x1 : (resolution * 2) - 1 - x1;
                x2 = Math.Abs(x2);
                x2 = x2 % (resolution * 2);
                x2 = x2 < resolution ? x2 : (resolution * 2) - 1 - x2;
                y1 = Math.Abs(y1);
                y1 = y1 % (resolution * 2);
                y1 = y1 < resolution ? y1 : (resolution * 2) - 1 - y1;
                y2 = Math.Abs(y2);
                y2 = y2 % (resolution * 2);
                y2 = y2 < resolution ? y2 : (resolution * 2) - 1 - y2;
            }

            // Column-first indexing, [x, y], matching DirectionWarp's own reads and writes.
            float value = ((map[x1, y1] * (1 - ux) + map[x2, y1] * ux) * (1 - uy)) +
            ((map[x1, y2] * (1 - ux) + map[x2, y2] * ux) * uy);
            return value;
        }

        /// <summary>
        /// Vector overload that Virtual mode uses to read the coordinate field between cells, so
        /// composed positions blend linearly. Example: between (10, 5) and (11, 5) at ux 0.3 it
        /// returns (10.3, 5).
        /// </summary>
        private static Vector2 InterpolateBilinear(Vector2[] map, int resolution, float x, float y, EdgeBehaviour edgeBehaviour)
        {
            // It's role is simply to handle interpolation for floating point map positions
            var x1 = (int)x;
            var y1 = (int)y;
            var x2 = x1 + 1;
            var y2 = y1 + 1;
            float ux = x - x1;
            float uy = y - y1;
            if (edgeBehaviour == EdgeBehaviour.Clamp)
            {
                x1 = Math.Min(Math.Max(x1, 0), resolution - 1);
                y1 = Math.Min(Math.Max(y1, 0), resolution - 1);
                x2 = Math.Min(Math.Max(x2, 0), resolution - 1);
                y2 = Math.Min(Math.Max(y2, 0), resolution - 1);
            }
            else
            {
                x1 = Math.Abs(x1);
                x1 = x1 % (resolution * 2);
                x1 = x1 < resolution ? x1 : (resolution * 2) - 1 - x1;
                x2 = Math.Abs(x2);
                x2 = x2 % (resolution * 2);
                x2 = x2 < resolution ? x2 : (resolution * 2) - 1 - x2;
                y1 = Math.Abs(y1);
                y1 = y1 % (resolution * 2);
                y1 = y1 < resolution ? y1 : (resolution * 2) - 1 - y1;
                y2 = Math.Abs(y2);
                y2 = y2 % (resolution * 2);
                y2 = y2 < resolution ? y2 : (resolution * 2) - 1 - y2;
            }

            // Vector2 arithmetic blends X and Y with the same weights.
            Vector2 value = ((map[resolution * y1 + x1] * (1 - ux) + map[resolution * y1 + x2] * ux) * (1 - uy)) +
            ((map[resolution * y2 + x1] * (1 - ux) + map[resolution * y2 + x2] * ux) * uy);
            return value;
        }

        /// <summary>
        /// Performs cubic interpolation between four sample values based on a normalized fade parameter.
        /// </summary>
        /// <param name="sample0">The first sample value.</param>
        /// <param name="sample1">The second sample value.</param>
        /// <param name="sample2">The third sample value.</param>
        /// <param name="sample3">The fourth sample value.</param>
        /// <param name="fade">The fade parameter used for interpolation.</param>
        /// <returns>The interpolated value.</returns>

        private static float cubic(float sample0, float sample1, float sample2, float sample3, float fade)
        {
            // Catmull-Rom coefficients: at fade 0 the result is sample1 and at fade 1 it is
            // sample2, while sample0 and sample3 only shape the tangents. Check at fade 1: a + b +
            // c + sample1 sums to sample2.
            var c = (3.0f * (sample1 - sample2) - sample0 + sample3) * 0.5f;
            var b = sample2 + sample2 + sample0 - (5.0f * sample1 + sample3) * 0.5f;
            var a = (sample2 - sample0) * 0.5f;
            // Horner form of c*f^3 + b*f^2 + a*f + sample1.
            return ((((c * fade) + b) * fade) + a) * fade + sample1;
        }

        /// <summary>
        /// Bicubic read over a 4 by 4 neighbourhood with clamped indices: four cubic passes along
        /// x, at y0..y3 with fade ux, then one along y with fade uy. The array is indexed as
        /// resolution * x + y. Example: x 5.25 gives x0 = 4, samples 4..7 and ux 0.25.
        /// </summary>
        private static float InterpolateCubic(float[] map, int resolution, float x, float y)
        {
            // It's role is simply to handle interpolation for floating point map positions
            var x0 = (int)x - 1;
            var y0 = (int)y - 1;
            // For non-negative inputs ux and uy are the fractional parts, since x0 + 1 equals the
            // truncated x.
            float ux = x - x0 - 1.0f;
            float uy = y - y0 - 1.0f;
            var x1 = x0 + 1;
            var y1 = y0 + 1;
            var x2 = x0 + 2;
            var y2 = y0 + 2;
            var x3 = x0 + 3;
            var y3 = y0 + 3;
            // Border samples repeat: x 0.5 gives x0 = -1, clamped to 0, so cells 0, 0, 1 and 2 are
            // used.
            x0 = Math.Min(Math.Max(x0, 0), resolution - 1);
            y0 = Math.Min(Math.Max(y0, 0), resolution - 1);
            x1 = Math.Min(Math.Max(x1, 0), resolution - 1);
            y1 = Math.Min(Math.Max(y1, 0), resolution - 1);
            x2 = Math.Min(Math.Max(x2, 0), resolution - 1);
            y2 = Math.Min(Math.Max(y2, 0), resolution - 1);
            x3 = Math.Min(Math.Max(x3, 0), resolution - 1);
            y3 = Math.Min(Math.Max(y3, 0), resolution - 1);

            var temp = map[resolution * x0 + y0];
            var temp2 = map[resolution * x1 + y0];
            var sample2 = map[resolution * x2 + y0];
            var sample3 = map[resolution * x3 + y0];
            var value0 = cubic(temp, temp2, sample2, sample3, ux);
            temp = map[resolution * x0 + y1];
            temp2 = map[resolution * x1 + y1];
            sample2 = map[resolution * x2 + y1];
            sample3 = map[resolution * x3 + y1];
            var value1 = cubic(temp, temp2, sample2, sample3, ux);
            temp = map[resolution * x0 + y2];
            temp2 = map[resolution * x1 + y2];
            sample2 = map[resolution * x2 + y2];
            sample3 = map[resolution * x3 + y2];
            var value2 = cubic(temp, temp2, sample2, sample3, ux);
            temp = map[resolution * x0 + y3];
            temp2 = map[resolution * x1 + y3];
            sample2 = map[resolution * x2 + y3];
            sample3 = map[resolution * x3 + y3];
            var value3 = cubic(temp, temp2, sample2, sample3, ux);
            // The four row results become the samples of a last cubic along y; uy 0 returns
            // value1, the row at the truncated y.
            var value = cubic(value0, value1, value2, value3, uy);
            return value;
        }

        /// <summary>
        /// Shifts each cell along a fixed direction by (custom - 0.5) * strength pixels; here
        /// strength is already in pixels, unlike DirectionWarp. Example: direction 45, strength 20
        /// and custom 1.0 give about (-7.07, 7.07), custom 0.5 gives no shift, and custom 0 gives
        /// the opposite shift.
        /// </summary>
        internal static float[] DirectionWarpF(float[] data, float[] custom, int resolution, float strength, float direction = 45.0f,
EdgeBehaviour edgeBehaviour = EdgeBehaviour.Clamp)
        {
            var heightmap = new float[resolution * resolution];
            Vector2 directionVector = new Vector2(-MathF.Cos(direction * 0.0174532924f), /*pi / 180.0f*/ MathF.Sin(direction * 0.0174532924f)); /*pi / 180.0f*/
            // Scaling once here lets each cell below multiply by a single scalar.
            directionVector *= strength;
            Parallel.For(0, resolution, (int row) =>
            {
                for (int columnIdx = 0; columnIdx < resolution; columnIdx += 1)
                {
                    // custom is read with the same row-major index as data; a value of 0.5 means
                    // no shift.
                    Vector2 dv = ((custom[(row * resolution) + columnIdx]) - 0.5f) * directionVector;
                    heightmap[(resolution * row) + columnIdx] = InterpolateBilinear(data, resolution, columnIdx + dv.X, row + dv.Y, edgeBehaviour);
                }
            });
            return heightmap;
        }

        /// <summary>
        /// Map version, in which strength is a fraction of resolution: 0.1 at 1024 becomes 102.4
        /// pixels, and custom 1.0 at 45 degrees shifts by about (-36.2, 36.2). data and custom must
        /// share a resolution, since only data's is read.
        /// </summary>
        internal static Map DirectionWarp(Map data, Map custom, float strength, float direction = 45.0f, EdgeBehaviour edgeBehaviour = EdgeBehaviour.Clamp)
        {
            var resolution = data.Resolution.X;
            var heightmap = new Map(data.Resolution, 1);
            // From here on, strength is in pixels.
            strength *= resolution;
            Vector2 directionVector = new Vector2(-MathF.Cos(direction * 0.0174532924f), /*pi / 180.0f*/ MathF.Sin(direction * 0.0174532924f)); /*pi / 180.0f*/
            directionVector *= strength;
            // Each row writes only its own cells of the new map and reads only data and custom, so
            // rows are independent.
            Parallel.For(0, resolution, (int y) =>
            {
                for (int columnIdx = 0; columnIdx < resolution; columnIdx += 1)
                {
                    Vector2 dv = ((custom[columnIdx, y]) - 0.5f) * directionVector;
                    heightmap[columnIdx, y] = InterpolateBilinear(data, resolution, columnIdx + dv.X, y + dv.Y, edgeBehaviour);
                }
            });
            return heightmap;
        }
    }
}
