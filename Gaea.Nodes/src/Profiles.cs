/*
 * Reshapes square heightmaps: it remaps height values through periodic sine, triangle and sawtooth
 * profiles, sharpens or smooths slopes with a 3x3 gradient pass, splits maps into frequency bands
 * and reweights them, and builds terraces. Most methods read Resolution.X as both width and
 * height. Recurve and FastRocks multiply heights by 4096 before their neighbor pass, divide by
 * 4096 afterwards, and report progress through Logger. ComplexTerraces, Iterracions and
 * Iterracions2 call the FractalTerrace extension several times with parameters drawn from one
 * seeded XorShift64Star. Each of them returns a pair: the terraced heights, then the tectonics
 * map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Nodes;

internal static partial class Profiles
{
    /// <summary>
    /// With preserve, the map is resized to 1024, processed with the given duration and factor
    /// 35000, and resized back to its own width. Without preserve, it is processed at its own
    /// width: duration scales with width/2048 and factor comes from a table keyed by exact width.
    /// Example: width 4096, duration 3, preserve false gives duration 6 and factor 157500.
    /// </summary>
    internal static Map Recurve(Map map, float power = 1, int duration = 3, bool inflate = false, bool preserve = true, float scale = 0.1f)
    {
        // Only the non-preserve branch uses this. At width 512 it is 0.25, so duration 3 becomes
        // (int)0.75 = 0, and Math.Max raises it to 1.
        var scaleFactor = map.Resolution.X / 2048f;
        // This is captured before any resize so that the preserve branch can restore the input
        // width at the end.
        var originalSize = map.Resolution.X;

        // This is the value used at 1024 under preserve, and the fallback for widths that are not
        // in the table.
        var factor = 35000;

        if (preserve)
        {
            map = map.Copy().Resize(new Resolution(1024));
        }
        else
        {
            duration = Math.Max(1, (int)(duration * scaleFactor));
            factor = map.Resolution.X switch
            {
                4096 => 157500,
                2048 => 35000,
                1024 => 7500,
                512 => 630,
                256 => 150,
                _ => factor
            };
        }

        map *= 4096f;
        map = RecurveInternal(map, duration, power, scale, inflate, factor);

        map /= 4096f;

        if (preserve)
        {
            map = map.Copy().Resize(new Resolution(originalSize));
        }
        return map;
    }
    /// <summary>
    /// Adds sin((x + y) * frequency * guide) * amplitude to each pixel in place, which draws
    /// diagonal stripes whose local frequency the guide scales. Rows run in parallel, and each
    /// writes only its own pixels.
    /// </summary>
    internal static void Sine(Map heightfield, Map guide, float frequency, float amplitude)
    {
        var size = heightfield.Resolution.X;
        Parallel.For(0, size, y =>
        {
            for (var x = 0; x < size; x++)
            {
                heightfield[x, y] += MathF.Sin((x + y) * (frequency * guide[x, y])) * amplitude;
            }
        });
    }

    /// <summary>
    /// Maps each height a to 0.5 + 0.5 * sin(2π * folds * a), so the output stays in 0..1 with
    /// folds periods over a 0..1 input. Example: folds 2 and a = 0.125 gives sin(π/2) = 1, which
    /// maps to 1.0. The symmetric variant shifts the phase so that a = 0.5 maps to 0.5.
    /// </summary>
    internal static Map Sine(Map heightfield, float folds, bool symmetric = false)
    {
        var _2Pi = new Vector<float>(2.0f * MathF.PI);
        var _0_5 = new Vector<float>(0.5f);
        if (!symmetric)
        {
            return Map.Generate(heightfield, a => MathV.Sin(a * folds * _2Pi) * _0_5 + _0_5);
        }
        else
        {
            return Map.Generate(heightfield, a => MathV.Sin((a - _0_5) * folds * _2Pi) * _0_5 + _0_5);
        }
    }
    /// <summary>
    /// Same profile as the overload above, but foldsMask scales the fold count per pixel. A null
    /// mask falls back to the uniform overload.
    /// </summary>
    internal static Map Sine(Map heightfield, Map foldsMask, float folds, bool symmetric = false)
    {
        if (foldsMask == null)
        {
            return Sine(heightfield, folds, symmetric);
        }

        var _2Pi = new Vector<float>(2.0f * MathF.PI);
        var _0_5 = new Vector<float>(0.5f);

        if (!symmetric)
        {
            return Map.Generate(heightfield, foldsMask, (a, fm) => MathV.Sin(a * fm * folds * _2Pi) * _0_5 + _0_5);
        }
        else
        {
            return Map.Generate(heightfield, foldsMask, (a, fm) => MathV.Sin((a - _0_5) * fm * folds * _2Pi) * _0_5 + _0_5);
        }
    }

    /// <summary>
    /// Triangle wave 1 - |2 * fract(a * folds + 0.25) - 1|, with range 0..1 and period 1/folds.
    /// Example: folds 1 gives 0.5 at a = 0 and a peak of 1 at a = 0.25. The symmetric form centres
    /// the phase on a = 0.5.
    /// </summary>
    internal static Map Triangle(Map heightfield, float folds, bool symmetric = false)
    {
        var _0_5 = new Vector<float>(0.5f);
        var _0_25 = new Vector<float>(0.25f);

        if (!symmetric)
        {
            return Map.Generate(heightfield, a => Vector<float>.One - MathV.Abs(MathV.Fract(a * folds + _0_25) * 2f - Vector<float>.One));
        }
        else
        {
            return Map.Generate(heightfield, a => Vector<float>.One - MathV.Abs(MathV.Fract((a - _0_5) * folds + _0_25) * 2f - Vector<float>.One));
        }
    }

    /// <summary>
    /// The mask multiplies folds per pixel. A null mask delegates to the uniform triangle profile.
    /// </summary>
    internal static Map Triangle(Map heightfield, Map foldsMask, float folds, bool symmetric = false)
    {
        if (foldsMask == null)
        {
            return Triangle(heightfield, folds, symmetric);
        }

        var _0_5 = new Vector<float>(0.5f);
        var _0_25 = new Vector<float>(0.25f);

        if (!symmetric)
        {
            return Map.Generate(heightfield, foldsMask,
                (a, fm) => Vector<float>.One - MathV.Abs(MathV.Fract(a * folds * fm + _0_25) * 2f - Vector<float>.One));
        }
        else
        {
            return Map.Generate(heightfield, foldsMask,
                (a, fm) => Vector<float>.One - MathV.Abs(MathV.Fract((a - _0_5) * folds * fm + _0_25) * 2f - Vector<float>.One));
        }
    }

    /// <summary>
    /// Sawtooth fract(a * folds + 0.5). It is 0.5 at a = 0, rises linearly and drops to 0 wherever
    /// a * folds + 0.5 is an integer. Example: folds 2 and a = 0.25 gives fract(1.0) = 0.
    /// </summary>
    internal static Map Sawtooth(Map heightfield, float folds, bool symmetric = false)
    {
        var _0_5 = new Vector<float>(0.5f);
        if (!symmetric)
        {
            return Map.Generate(heightfield, a => MathV.Fract(a * folds + _0_5));
        }
        else
        {
            return Map.Generate(heightfield, a => MathV.Fract((a - _0_5) * folds + _0_5));
        }
    }

    /// <summary>
    /// The mask multiplies folds per pixel. A null mask delegates to the uniform sawtooth.
    /// </summary>
    internal static Map Sawtooth(Map heightfield, Map foldsMask, float folds, bool symmetric = false)
    {
        if (foldsMask == null)
        {
            return Sawtooth(heightfield, folds, symmetric);
        }

        var _0_5 = new Vector<float>(0.5f);

        if (!symmetric)
        {
            return Map.Generate(heightfield, foldsMask, (a, fm) => MathV.Fract(a * folds * fm + _0_5));
        }
        else
        {
            return Map.Generate(heightfield, foldsMask, (a, fm) => MathV.Fract((a - _0_5) * folds * fm + _0_5));
        }
    }

    /// <summary>
    /// Writes into a copy while reading the unmodified input, so each pixel sees only original
    /// values. The multiplier comes from SineDistortionEquation.
    /// </summary>
    internal static Map SineDistortion(Map heightfield, float frequency)
    {
        var size = heightfield.Resolution.X;
        var distorted = heightfield.Copy();

        Parallel.For(0, size, y =>
        {
            for (var x = 0; x < size; x++)
            {
                distorted[x, y] = SineDistortionEquation(heightfield[x, y], x, y, frequency);
            }
        });

        return distorted;
    }

    /// <summary>
    /// Runs duration passes over interior pixels. Each pass takes a 1-2-1 weighted gradient,
    /// normalizes it with inflationFactor added under the root, bilinearly samples toward one
    /// diagonal neighbor, and subtracts eroPow times the difference. Results go to a separate map,
    /// so a pass reads only the previous pass's heights.
    /// </summary>
    private static Map RecurveInternal(Map heightMap, int duration, float eroPow, float scale, bool inflate, int factor = 600000)
    {
        var size = heightMap.Resolution.X;
        var currentHMap = new Map(heightMap.Resolution);
        currentHMap.Clear();

        // Example: scale 0.1 and factor 35000 give 3500. A slope of about 59 along one axis then
        // gives len = sqrt(3500 + 3500) ≈ 83.7 and nx2 ≈ 0.707, so flatter slopes move far less
        // than steep ones.
        var inflationFactor = scale * factor;

        for (var itr = 0; itr < duration; itr++)
        {
            for (var i = 1; i < size - 1; i++)
            {
                for (var j = 1; j < size - 1; j++)
                {
                    // nx is the difference across i, taken over columns j+1, j and j-1 with
                    // weights 1, 2 and 1, then quartered. nz does the same across j and is
                    // negated.
                    var nx = ((heightMap[i - 1, j + 1] - heightMap[i + 1, j + 1])
                        + 2 * (heightMap[i - 1, j] - heightMap[i + 1, j])
                        + (heightMap[i - 1, j - 1] - heightMap[i + 1, j - 1])) * 0.25f;

                    var nz = -((heightMap[i - 1, j + 1] - heightMap[i - 1, j - 1])
                        + 2 * (heightMap[i, j + 1] - heightMap[i, j - 1])
                        + (heightMap[i + 1, j + 1] - heightMap[i + 1, j - 1])) * 0.25f;

                    // While inflationFactor is positive, len is positive and above the gradient
                    // length, so nx2 and nz2 stay strictly inside -1..1.
                    var len = MathF.Sqrt(nx * nx + nz * nz + inflationFactor);

                    var nx2 = nx / len;
                    var nz2 = nz / len;

                    var anx = MathF.Abs(nx2);
                    var anz = MathF.Abs(nz2);

                    var inverseAnx = 1f - anx;
                    var inverseAnz = 1f - anz;

                    int x;
                    int z;

                    // inflate samples the neighbor on the side the gradient points away from.
                    // Otherwise the sample is taken on the side it points toward.
                    if (inflate)
                    {
                        x = nx2 > 0 ? i - 1 : i + 1;
                        z = nz2 > 0 ? j - 1 : j + 1;
                    }
                    else
                    {
                        x = nx2 < 0 ? i - 1 : i + 1;
                        z = nz2 < 0 ? j - 1 : j + 1;
                    }

                    var current = heightMap[i, j];
                    var currentz = heightMap[i, z];
                    var xcurrent = heightMap[x, j];
                    var xcurrentz = heightMap[x, z];

                    // Bilinear blend of the pixel, its x neighbor, its z neighbor and the
                    // diagonal. Example: anx 0.5 and anz 0 give asd = 0.5 * current + 0.5 *
                    // xcurrent, and erosion = eroPow * 0.5 * (current - xcurrent).
                    var az = (inverseAnx * current) + (anx * xcurrent);
                    var bz = (inverseAnx * currentz) + (anx * xcurrentz);
                    var asd = (inverseAnz * az) + (anz * bz);

                    var erosionAmount = eroPow * (current - asd);

                    currentHMap[i, j] = heightMap[i, j] - erosionAmount;
                }
            }

            // Border rows and columns are skipped by the interior loop, so they copy their inner
            // neighbor. This loop covers both axes with one index because the map is square.
            for (var i = 0; i < size; i++)
            {
                currentHMap[i, 0] = currentHMap[i, 1];
                currentHMap[i, size - 1] = currentHMap[i, size - 2];

                currentHMap[0, i] = currentHMap[1, i];
                currentHMap[size - 1, i] = currentHMap[size - 2, i];
            }

            // The copy becomes the next pass's input while currentHMap is overwritten again.
            heightMap = currentHMap.Copy();

            // Progress runs from 0 up to 92 * (duration - 1) / duration. Example: duration 3
            // reports 0, about 30.7 and about 61.3.
            var progress = (float)itr / duration * 92f;
            Logger.SetProgress(progress);
        }

        currentHMap.Dispose();

        return heightMap;
    }

    /// <summary>
    /// A single slope pass. Interior pixels become exactly the bilinear blend, because height -
    /// (height - blend) = blend. A larger power raises the root term, shrinks the weights and keeps
    /// results closer to the original. Unlike RecurveInternal, the gradient here runs along j for
    /// nx and along i for nz.
    /// </summary>
    internal static Map FastRocks(Map heightMap, float power)
    {
        var size = heightMap.Resolution.X;
        // Keyed by exact width. Other widths use 35000.
        var scaleFactor = size switch
        {
            4096 => 157500,
            2048 => 35000,
            1024 => 7500,
            512 => 630,
            256 => 150,
            _ => 35000
        };

        var inflationFactor = power * scaleFactor;

        var duration = 1;

        heightMap *= 4096f;

        size = heightMap.Resolution.X;
        var currentHMap = new Map(heightMap.Resolution);

        for (var itr = 0; itr < duration; itr++)
        {
            for (var i = 1; i < size - 1; i++)
            {
                for (var j = 1; j < size - 1; j++)
                {
                    var iP1 = i + 1;
                    var iM1 = i - 1;
                    var jP1 = j + 1;
                    var jM1 = j - 1;

                    var nx = ((heightMap[iP1, jM1] - heightMap[iP1, jP1])
                        + 2 * (heightMap[i, jM1] - heightMap[i, jP1])
                        + (heightMap[iM1, jM1] - heightMap[iM1, jP1])) * 0.25f;

                    var nz = -((heightMap[iP1, jM1] - heightMap[iM1, jM1])
                        + 2 * (heightMap[iP1, j] - heightMap[iM1, j])
                        + (heightMap[iP1, jP1] - heightMap[iM1, jP1])) * 0.25f;

                    var len = MathF.Sqrt(nx * nx + nz * nz + inflationFactor);

                    var nx2 = nx / len;
                    var nz2 = nz / len;

                    // x picks the neighbor along the second index and z along the first, each on
                    // the side where its normalized component is positive.
                    var x = nx2 > 0 ? jP1 : jM1;
                    var z = nz2 > 0 ? iP1 : iM1;

                    var cornerA = heightMap[i, j];
                    // The four weights (1-a)(1-b) + a(1-b) + b(1-a) + ab always sum to 1, so the
                    // blend stays within the four sampled heights.
                    var blend = (1 - MathF.Abs(nz2)) * (1 - MathF.Abs(nx2)) * cornerA
                        + MathF.Abs(nx2) * (1 - MathF.Abs(nz2)) * heightMap[i, x]
                        + MathF.Abs(nz2) * (1 - MathF.Abs(nx2)) * heightMap[z, j]
                        + MathF.Abs(nx2) * MathF.Abs(nz2) * heightMap[z, x];

                    var dif = cornerA - blend;

                    currentHMap[i, j] = heightMap[i, j] - dif;
                }
            }

            // Edge rows and columns copy their inner neighbor, as in RecurveInternal.
            for (var i = 0; i < size; i++)
            {
                currentHMap[i, 0] = currentHMap[i, 1];
                currentHMap[i, size - 1] = currentHMap[i, size - 2];

                currentHMap[0, i] = currentHMap[1, i];
                currentHMap[size - 1, i] = currentHMap[size - 2, i];
            }

            heightMap = currentHMap.Copy();

            // With duration 1, this reports 0 once.
            var progress = (float)itr / duration * 92f;
            Logger.SetProgress(progress);
        }

        currentHMap.Dispose();

        heightMap /= 4096f;
        return heightMap;
    }

    /// <summary>
    /// Halves shape and scales the data by it. With localEffect, a blurred local map and shape
    /// scale the Lerp of data and blur, and that result is added to the blur. With fineDetails, the
    /// Lerp of data and a finer blur is set aside and added back at the end. Whenever either option
    /// is on, the output is remapped to the input's min and max.
    /// </summary>
    internal static Map Shaper(Map map, float shape, bool localEffect = false, float localArea = 0.5f, bool fineDetails = false, float detailSize = 0.75f)
    {
        shape *= 0.5f;
        // Only a shape argument of exactly 0 hits this. It returns the same map instance rather
        // than a new one.
        if (shape == 0)
        {
            return map;
        }

        var resX = map.Resolution.X;
        // The flat array is addressed row by row with stride resX, which is why every helper below
        // receives resX.
        var data0 = map.ToArray();

        var _methods = new MathMethods();
        var _erode = new BGBlur();

        var temp = Array.Empty<float>();

        var cleanMin = 0f;
        var cleanMax = 0f;
        if (fineDetails | localEffect)
        {
            // The range is recorded before any change so that the final Remap can restore it.
            data0.GetMinMax(resX, out cleanMin, out cleanMax);
        }

        if (fineDetails)
        {
            // With detailSize 0.75, the size argument is resX * 1.1875.
            var fineDetailMap = _erode.Blur(data0, resX, resX * (1 + (detailSize * 0.25f)), 6);
            temp = _methods.Lerp(data0, fineDetailMap, resX);
            data0 = fineDetailMap;
        }

        if (localEffect)
        {
            // With localArea 0.5, the size argument is resX * 3.
            var localMap = _erode.Blur(data0, resX, resX * 4f * (localArea + 0.25f), 6);
            var delta_1 = _methods.Lerp(data0, localMap, resX);

            // Multiply's return value is not used, so its effect on delta_1 carries the scaling.
            _methods.Multiply(delta_1, shape, resX);
            data0 = _methods.Add(localMap, delta_1, resX);
        }
        else
        {
            // Without either option, this scaling is the whole effect, and no range restoration
            // follows.
            _methods.Multiply(data0, shape, resX);
        }

        if (fineDetails)
        {
            data0 = _methods.Add(data0, temp, resX);
        }

        if (fineDetails | localEffect)
        {
            data0.GetMinMax(resX, out var currentMin, out var currentMax);
            data0.Remap(resX, currentMin, currentMax, cleanMin, cleanMax);
        }

        return data0.NewMap();
    }

    /// <summary>
    /// Adds an optional warped linear tilt and an optional modulator to a working copy, terraces
    /// the sum through the inner FractalTerrace overload, then subtracts the same tilt and
    /// modulator maps. The terrace levels therefore follow the tilted surface. Returns the result,
    /// followed by the tectonics map that was handed to the inner call.
    /// </summary>
    internal static Map[] FractalTerrace(this Map map, Map modulator = null, float spacing = 0.1f, int octaves = 12,
    float intensity = 0.5f, float shape = 0f, int seed = -1, bool shapesSeparation = false, int macroOctaves = 5,
    float microShape = 0f, float character = 0f, float thicknessUniformity = 0f, float hardnessUniformity = 0f,
    float strataDetails = 0.6f, bool protectRange = false, bool modulating = false, bool tilt = false,
    float tiltAmount = 0.5f, int tiltSeed = -1,
    int direction = 0, float warpAmount = 0.33f, float warpSize = 0.33f, ABCD warpStyle = ABCD.A)
    {
        // Main Inputs
        var resX = map.Resolution.X;
        var tectonics = new Map(map.Resolution);
        var mapData = map.Copy();

        // TILT
        Map tiltData = null;
        if (tilt)
        {
            tiltData = Gradients.LinearGradient(resX, resX.Sqrt(), resX.Sqrt(),
                resX, direction, GradientEdgeBehaviour.Wrap);

            if (tiltAmount < 1f)
            {
                tiltData = tiltData.Blend(0, tiltAmount);
            }

            if (warpAmount > 0)
            {
                // A and D warp once, with Perlin and OpenSimplex2 respectively. B and C warp with
                // OpenSimplex2 or OpenSimplex2S, then again with Perlin at half size and half
                // amount. All passes use tiltSeed, and any other style leaves the tilt unwarped.
                tiltData = warpStyle switch
                {
                    ABCD.A => tiltData.FractalWarp(warpSize, warpAmount, true, 0, WarpNoiseType.Perlin, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.None, tiltSeed),
                    ABCD.B => tiltData.FractalWarp(warpSize, warpAmount, true, 0, WarpNoiseType.OpenSimplex2, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.None, tiltSeed).FractalWarp(warpSize / 2f, warpAmount / 2f, true, 0, WarpNoiseType.Perlin, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.None, tiltSeed),
                    ABCD.C => tiltData.FractalWarp(warpSize, warpAmount, true, 0, WarpNoiseType.OpenSimplex2S, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.None, tiltSeed).FractalWarp(warpSize / 2f, warpAmount / 2f, true, 0, WarpNoiseType.Perlin, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.None, tiltSeed),
                    ABCD.D => tiltData.FractalWarp(warpSize, warpAmount, true, 0, WarpNoiseType.OpenSimplex2, 0.5f, 13, 0.5f, false, 1, IterativeWarpMode.None, EdgeBehaviour.None, tiltSeed),
                    _ => tiltData,
                };
            }

            mapData = mapData.Add(tiltData);
        }

        // MODULATING
        Map modulatordata = null;
        if (modulating)
        {
            modulatordata = modulator;
            // modulator defaults to null, so callers that set modulating must also supply a
            // modulator.
            mapData = mapData.Add(modulatordata);
        }

        // TERRACES
        var mapDataOutput = mapData.FractalTerrace(resX, spacing, octaves, intensity, seed, shape,
            shapesSeparation ? microShape : 0.1f, macroOctaves, character,
            thicknessUniformity, hardnessUniformity, tectonics, strataDetails);

        // MODULATING
        if (modulating)
        {
            mapDataOutput = mapDataOutput - modulatordata;
        }

        // TILT
        if (tilt)
        {
            mapDataOutput = mapDataOutput - tiltData;
        }
        // Protect Range / Output
        if (protectRange)
        {
            // protectRange uses AltitudeRangeFactor. Otherwise the output goes through Blend(0,
            // 1f).
            mapDataOutput = mapDataOutput.AltitudeRangeFactor();
        }
        else
        {
            mapDataOutput = mapDataOutput.Blend(0, 1f);
        }

        Map[] outputs = new Map[2];
        outputs[0] = mapDataOutput;
        outputs[1] = tectonics;
        return outputs;
    }

    #region Math

    /// <summary>
    /// Builds a list of terrace levels, jitters the interior ones, then moves every height below
    /// 0.97 toward a smoothstep between its two bracketing levels, mixed with the original by
    /// intensity. Heights from 0.97 up are left unchanged.
    /// </summary>
    internal static Map Terrace(this Map src, int num, float uniformity, float steepness, float intensity, int seed,
        bool forceZero = false)
    {
        var dst = src.ToArray();
        // forceZero adds one slot. terraces[0] stays 0, terraces[1] is 0.2, and the later levels
        // step up from there.
        var terraces = new float[forceZero ? num + 1 : num];
        var rng = new XorShift64Star(seed);
        // Example: num 5 gives step 0.25 and levels 0, 0.25, 0.5, 0.75 and 1. With forceZero, the
        // levels are 0, 0.2, 0.45, 0.7, 0.95 and 1.2.
        var level = 1.0f / (num - 1);
        if (forceZero)
        {
            terraces[1] = 0.2f;
        }

        for (var i = forceZero ? 2 : 1; i < terraces.Length; i++)
        {
            terraces[i] = terraces[i - 1] + level;
        }

        // Ten passes. Each moves level a toward a random point between its neighbors, weighted by
        // 1 - uniformity. Index a runs from 1 to num - 2, so level 0 and level num - 1 never move,
        // and uniformity 1 leaves every level as built.
        for (var i = 0; i < 10; i++)
        {
            for (var a = 1; a < num - 1; a++)
            {
                var b = terraces[a + 1] - terraces[a - 1];
                var d = rng.NextFloat(); // Random Value
                var c = terraces[a - 1] + (b * d);
                terraces[a] = terraces[a] * uniformity + c * (1 - uniformity);
            }
        }

        Parallel.For(0, dst.Length, i =>
        {
            var height = dst[i];
            if (height < 0.97f)
            {
                var index = 0;
                // index ends at the first level pair whose upper value exceeds height.
                for (var j = 0; j < num - 1; j++)
                {
                    if (terraces[index + 1] > height || (index + 1 == num))
                    {
                        break;
                    }
                    index++;
                }
                var span = terraces[index + 1] - terraces[index];
                var t = (height - terraces[index]) / span;
                var blend = (3f * t * t) - (2f * t * t * t);
                blend = (blend - 0.5f) * 2f;
                var negative = blend < 0;
                blend = Math.Abs(blend);
                if (negative)
                {
                    blend = -blend;
                }
                blend = (blend / 2f) + 0.5f;
                // steepness 0 keeps the smoothstep. As steepness nears 1, the exponent nears 0 and
                // blend is pulled toward 1, the upper level. Example: num 5, uniformity 1, height
                // 0.3 gives index 1 and t 0.2. That yields blend 0.104 and output 0.25 * 0.896 +
                // 0.5 * 0.104 = 0.276 at intensity 1.
                blend = MathF.Pow(blend, 1 - steepness);
                dst[i] = (((terraces[index] * (1 - blend)) + (terraces[index + 1] * blend)) * intensity) + (dst[i] * (1 - intensity));
            }
        });

        return dst.NewMap();
    }

    /// <summary>
    /// Three tilted terrace passes. The second terraces the first's output with wider spacing; the
    /// third terraces the combination of the first two. Each pass uses a random extra tilt and a
    /// rotated direction. Heights and tectonics are combined separately, and every intermediate map
    /// is disposed.
    /// </summary>
    internal static Map[] ComplexTerraces(Map map, float Intensity = 0.5f, float Shape = 0f, float Spacing = 0.1f,
    float TiltAmount = 0.5f, int Direction = 0,
    int Octaves = 12, int Seed = 0)
    {
        var rng = new XorShift64Star(Seed);
        var dir = Direction;

        // C# evaluates arguments left to right, so in each call NextFloat for the tilt is drawn
        // before NextInt for the tilt seed. Reordering the arguments changes the results for a
        // given Seed.
        var iterr = Profiles.FractalTerrace(map, null, Spacing, Octaves, Intensity, Shape,
                Seed, false, 6, 0, 0, 0, 0, 0.6f, false, false, true, TiltAmount + rng.NextFloat(0.05f, 0.6f), rng.NextInt(0, 10000), dir, 0.33f, 0.33f);
        // The caller's map is disposed here and must not be used after the call.
        map.Dispose();
        dir += rng.NextInt(6, 18);

        // Spacing grows by 35 to 65 percent. Example: 0.1 becomes a value between 0.135 and 0.165.
        var iterr2 = Profiles.FractalTerrace(iterr[0], null, Spacing + (Spacing * rng.NextFloat(0.35f, 0.65f)),
            Octaves, Intensity, Shape, Seed, false, 6, 0, 0, 0, 0,
            0.6f, false, false, true, TiltAmount + rng.NextFloat(0.05f, 0.6f), rng.NextInt(0, 10000),
            dir, 0.33f, 0.33f);

        var mData0 = iterr[0].Combine(iterr2[0]);
        var mData1 = iterr[1].Combine(iterr2[1]);

        dir += rng.NextInt(24, 42);

        var iterr3 = Profiles.FractalTerrace(mData0, null, Spacing + (Spacing * rng.NextFloat(0.35f, 0.65f)),
            Octaves, Intensity, Shape, Seed, false, 6, 0, 0, 0, 0,
            0.6f, false, false, true, TiltAmount + rng.NextFloat(0.05f, 0.6f), rng.NextInt(0, 10000),
            dir, 0.33f, 0.33f);

        var mData2 = mData0.Combine(iterr3[0]);
        var mData3 = mData1.Combine(iterr3[1]);

        // Only mData2 and mData3 survive, so both outputs own maps that none of the disposed
        // intermediates share.
        iterr[0].Dispose();
        iterr[1].Dispose();
        iterr2[0].Dispose();
        iterr2[1].Dispose();
        iterr3[0].Dispose();
        iterr3[1].Dispose();
        mData0.Dispose();
        mData1.Dispose();
        Logger.SetProgress("");

        Map[] output = new Map[2];
        output[0] = mData2;
        output[1] = mData3;
        return output;
    }

    /// <summary>
    /// Each iteration terraces a copy of the running map with protectRange on, a randomized
    /// intensity and a shape jittered by ±0.25. It then combines that result into the running map
    /// and the tectonics into tect. The direction takes a random step each time. The final heights
    /// are normalized, and tect is not.
    /// </summary>
    internal static Map[] Iterracions(Map map, int iterations = 3, float Intensity = 0.5f, float Shape = 0f, float Spacing = 0.1f,
    float TiltAmount = 0.5f, int Direction = 0,
    int Octaves = 12, int Seed = 0)
    {
        var rng = new XorShift64Star(Seed);
        var dir = Direction;
        // Tectonics accumulation starts from Singleton.Black().
        var tect = Singleton.Black();

        for (var i = 0; i < iterations; i++)
        {
            // Each layer is computed from the map as combined so far, so later layers build on
            // earlier ones.
            var newLayer = Profiles.FractalTerrace(map.Copy(), null, Spacing.IntoRange(),
            Octaves, Intensity.IntoRange() + (Intensity.IntoRange() * rng.NextFloat()), Shape + rng.NextFloat(-0.25f, 0.25f),
            Seed, false, 6, 0, 0, 0, 0,
            0.6f, true, false, true, TiltAmount, rng.NextInt(0, 10000), dir, 0.33f, 0.33f);

            dir += rng.NextInt(-42, 42);

            map = map.Combine(newLayer[0]);
            tect = tect.Combine(newLayer[1]);

            // i starts at 0, so the first message reads "Iteration number 0 / 3".
            Logger.SetProgress($"Iteration number {i} / {iterations}");
        }
        map = MapOps.Normalize(map);
        Map[] output = new Map[2];
        output[0] = map;
        output[1] = tect;
        return output;
    }

    /// <summary>
    /// Like Iterracions, but with protectRange off and no final normalization. Chaos sets the shape
    /// offset and the direction step.
    /// </summary>
    internal static Map[] Iterracions2(Map map, int iterations = 3, float Intensity = 0.5f, float Shape = 0f, float Spacing = 0.1f,
        float TiltAmount = 0.5f, int Direction = 0, float Chaos = 0.15f,
        int Octaves = 12, int Seed = 0)
    {
        var rng = new XorShift64Star(Seed);
        var dir = Direction;
        var tect = Singleton.Black();
        // Example: Chaos 0.15 gives (int)13.8 = 13. The shape offset is then drawn with bounds
        // 15/13 ≈ 1.154 and 1/13 ≈ 0.077, and the direction step with bounds -13 and 13.
        var intChaos = (int)(92 * Chaos);
        for (var i = 0; i < iterations; i++)
        {
            var newLayer = Profiles.FractalTerrace(map.Copy(), null, Spacing.IntoRange(),
            Octaves, Intensity.IntoRange() + (Intensity.IntoRange() * rng.NextFloat()),
            Shape + rng.NextFloat(15f / intChaos, 1f / intChaos),
            Seed, false, 6, 0, 0, 0, 0,
            0.6f, false, false, true, TiltAmount, rng.NextInt(0, 10000), dir, 0.33f, 0.33f);

            dir += rng.NextInt(-intChaos, intChaos);

            map = map.Combine(newLayer[0]);
            tect = tect.Combine(newLayer[1]);

            // Progress stays fixed at 1. The status text carries the iteration count.
            Logger.SetProgress(1);
            Logger.SetStatus($"Iteration number {i} / {iterations}");
        }
        Map[] output = new Map[2];
        output[0] = map;
        output[1] = tect;
        return output;
    }

    /// <summary>
    /// Delegates directly to FrequencyFilter.Run with unchanged arguments.
    /// </summary>
    internal static Map Filter(this Map map, float frequency, float gain, float q, FilterMode a, bool keepDC)
    {
        return FrequencyFilter.Run(map, frequency, gain, q, a, keepDC);
    }

    /// <summary>
    /// Splits the map into eight bands: the first blur, six differences between successive blurs,
    /// and the original minus the last blur. It sums them with per-band gains. With every gain 1,
    /// the sum telescopes back to the original map. The fifth band always has gain 1, and the seven
    /// parameters set the others.
    /// </summary>
    internal static Map GraphicEQ(this Map map,
        float band1 = 1f,
        float band2 = 1f,
        float band3 = 1f,
        float band4 = 1f,
        float band5 = 1f,
        float band6 = 1f,
        float band7 = 1f)
    {
        var data0 = map.Copy();
        var result = new Map(map.Resolution);
        result.Clear();

        var resolution = map.Resolution;
        var k = MathF.Log(0.25f) / MathF.Log(4.0f);
        var minimumSize = 82f;
        var bandData0 = map.Copy();
        // This is first read at band 1. Band 0 uses the blur directly.
        var bandData0Previous = bandData0.Copy();

        var bandGains = new float[8];
        bandGains[0] = band1;
        bandGains[1] = band2;
        bandGains[2] = band3;
        bandGains[3] = band4;
        bandGains[4] = 1f;
        bandGains[5] = band5;
        bandGains[6] = band6;
        bandGains[7] = band7;

        for (var band = 0; band < 8; band++)
        {
            var blurSize = resolution.X / minimumSize;

            // Band 7 does no blur. It keeps the last blur as bandData0 and adds the remaining
            // detail, the original minus that blur.
            if (band < 7)
            {
                bandData0 = data0.BoxBlur(blurSize);
            }

            // Rows run in parallel. Each thread adds only to its own row of result, so the +=
            // updates never overlap.
            Parallel.For(0, resolution.Y, y =>
            {
                for (var x = 0; x < resolution.X; x++)
                {
                    float bandData1;
                    if (band < 7)
                    {
                        switch (band)
                        {
                            case 0:
                                bandData1 = bandData0[x, y];
                                break;
                            default:
                                bandData1 = bandData0[x, y] - bandData0Previous[x, y];
                                break;
                        }
                    }
                    else
                    {
                        bandData1 = data0[x, y] - bandData0Previous[x, y];
                    }
                    var val = bandData1;

                    result[x, y] += val * bandGains[band];
                }
            });

            // The next band subtracts this band's blur, so each band keeps only the detail between
            // two consecutive blur sizes.
            bandData0Previous = bandData0;

            minimumSize *= k;
        }
        return result;
    }

    /// <summary>
    /// Erodes an array copy of the map with fixed talus, clamp and catchment settings and the given
    /// Shape. It then passes the original heights and erode.results to HeightShape.OnShape with
    /// Influence to produce the output map.
    /// </summary>
    internal static Map ThermalShaper(Map map,
        float Influence = 1f,
        float Shape = 0.25f)
    {
        var events = new CppEventTS();
        var erode = new ErosionWrapperTS();
        // The event object is attached before SetVars and ErodeTerrain run.
        erode.SetEvent(events);
        erode.SetVars(map.Resolution.X, AriaSV.Talus, AriaSV.Clamp, AriaSV.CatchmentArea, Shape);
        var result = map.ToArray();
        erode.ErodeTerrain(ref result);

        return HeightShape.OnShape(map.ToArray(), erode.results, Influence, 0, true).NewMap();
    }

    /// <summary>
    /// Scales value by 1 + SmoothStep(sin((x + y) * frequency)). The sine value lies in -1..1,
    /// which gives multipliers of 1 at sine 0, 2 at sine 1 and at sine -0.5, and 6 at sine -1.
    /// </summary>
    internal static float SineDistortionEquation(float value, int x, int y, float frequency)
    {
        var sineV = SmoothStep(MathF.Sin((x + y) * frequency));
        return value * (1f + sineV);
    }

    /// <summary>
    /// The cubic 3v² - 2v³ runs from 0 to 1 as v goes from 0 to 1. Outside that range it is not
    /// clamped; v = -1, for example, gives 5.
    /// </summary>
    internal static float SmoothStep(float value)
    {
        return value * value * (3f - 2f * value);
    }
    #endregion
}
