/*
 * Adjusts the value ranges and orientation of Map objects and flat float arrays: finding extremes,
 * clamping, linear remapping, normalizing, contrast, soft clipping, blurring, histogram-driven
 * remapping and flips. ComputeRangeByRows is the shared range scan behind EnsureUnitRange,
 * EnsureNonNegative, NormalizeArray and GetValueRange. GetValueRange and RemapValueRange together
 * make up NormalizeChannels, which the histogram filters call first. Some methods return the map
 * they were given or change an array in place, while others, such as ApplyContrast,
 * WrapMapIntoRange, ThresholdMap and the flips, build a copy, so callers must know which kind they
 * hold. The row-based helpers read data as square blocks whose side is the row length.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

internal static partial class MapExtensions
{
    /// <summary>
    /// Scans the map row by row for its extremes and clamps only when a value lies outside 0 to 1.
    /// The map returned by ClampToUnit is discarded, so any effect comes through the map passed in.
    /// </summary>
    internal static void EnsureUnitRange(this Map map)
    {
        ComputeRangeByRows(map.Data, map.Resolution.X, out var max, out var min);

        if (max > 1 || min < 0)
        {
            ClampToUnit(map);
        }
    }

    internal static Map ClampToUnit(this Map map)
    {
        // Each vector is raised to at least 0 and then lowered to at most 1, so 1.4 becomes 1 and
        // -0.2 becomes 0. The same map instance is returned.
        map.Process(map, (Vector<float> input) =>
        {
            input = Vector.Max(input, new Vector<float>(0));
            input = Vector.Min(input, new Vector<float>(1));
            return input;
        });

        return map;
    }

    /// <summary>
    /// Works on a copy of the array. With the default offset 0 and scale 1 it only clamps to 0..1.
    /// Otherwise each value becomes value*scale + offset before clamping: with scale 2 and offset
    /// -0.5, 0.6 becomes 0.7, and 0.9 becomes 1.3, which clamps to 1.
    /// </summary>
    internal static float[] RescaleValues(float[] map, float offset = 0, float scale = 1)
    {
        var returnValue = GeneralExtensions.CopyFloats(map);

        if (offset == 0 && scale == 1)
        {
            Parallel.For(0, map.Length, i =>
            {
                if (returnValue[i] < 0)
                {
                    returnValue[i] = 0;
                }

                if (returnValue[i] > 1)
                {
                    returnValue[i] = 1;
                }
            });

            return returnValue;
        }

        Parallel.For(0, map.Length, i =>
        {
            returnValue[i] = (map[i] * scale) + offset;

            if (returnValue[i] < 0)
            {
                returnValue[i] = 0;
            }

            if (returnValue[i] > 1)
            {
                returnValue[i] = 1;
            }
        });

        return returnValue;
    }

    internal static Map LerpRange(this Map map, float min = 0, float max = 1)
    {
        var vMax = new Vector<float>(max - min);
        // Maps 0..1 linearly onto min..max: with min 0.2 and max 0.6, an input of 0.5 gives 0.2 +
        // 0.5*0.4 = 0.4.
        return Map.Generate(map, input => new Vector<float>(min) + (input * vMax));
    }

    [Obsolete]
    internal static Map ApplyObsoleteFilter(Map map, float strength, int length)
    {
        return MapConversions.FromArray(new FixedPointSmoother().Smooth(map.ToArray(), map.Resolution.X, strength, length));
    }

    internal static Map BlurByFraction(this Map map, float shift)
    {
        // The shift is divided by a ResourceArrays constant and multiplied by the map width to get
        // the radius in pixels handed to BlurMap4. BlurByPixels passes its shift through
        // unchanged.
        return NativeBindings.FastBlur.BlurMap4(map, shift / ResourceArrays.GetSingle(23) * map.Resolution.X);
    }

    internal static Map BlurByPixels(Map map, float shift)
    {
        return NativeBindings.FastBlur.BlurMap4(map, shift);
    }

    internal static Map InvertMap(this Map map)
    {
        // Mirrors values around 0.5 within the unit range: 0.3 becomes 0.7.
        map.Process((Vector<float> input) => Vector<float>.One - input);

        return map;
    }

    /// <summary>
    /// Only the minimum is used. Values are shifted down by it and capped through
    /// ShiftAndCapValues, so with a minimum of 0.2 a value of 0.7 becomes 0.5 and a value above 1
    /// becomes 0.8. stepSize serves as the row length for the scan.
    /// </summary>
    internal static float[] NormalizeArray(float[] values, int stepSize)
    {
        ComputeRangeByRows(GeneralExtensions.CopyFloats(values), stepSize, out _, out var min);
        return ShiftAndCapValues(GeneralExtensions.CopyFloats(values), min, 1f);
    }

    internal static Map EnsureNonNegative(this Map map)
    {
        ComputeRangeByRows(map.Data, map.Resolution.X, out _, out var min);

        // Returns the same instance untouched when the minimum is zero or above, and also when it
        // is NaN, since the comparison is then false. Otherwise a shifted copy comes back.
        if (!(min < 0))
        {
            return map;
        }

        return map.SubtractMinimum();
    }

    internal static Map SubtractMinimum(this Map map)
    {
        // The running minimum starts at 1, so a map whose values are all above 1 is shifted by 1
        // rather than by its own minimum.
        var dv = 1f;
        var d = map.Data;

        for (var i = 0; i < d.Length; i += 1)
        {
            dv = MathF.Min(d[i], dv);
        }

        // WrapMapIntoRange subtracts dv and clamps into 0..1 on a copy, so the lowest value lands
        // at 0. ShiftFromMinimum below performs the same steps.
        return WrapMapIntoRange(map, dv, 1);
    }

    internal static Map ShiftFromMinimum(Map map)
    {
        var dv = 1f;
        var d = map.Data;

        for (var i = 0; i < d.Length; i += 1)
        {
            dv = MathF.Min(d[i], dv);
        }

        return WrapMapIntoRange(map, dv, 1);
    }

    /// <summary>
    /// Wrapper that uses the map width as the row length.
    /// </summary>
    internal static void GetValueRange(Map map, out float max, out float min)
    {
        ComputeRangeByRows(map.Data, map.Resolution.X, out max, out min);
    }

    /// <summary>
    /// Determines the maximum and minimum values in the specified data array.
    /// </summary>
    /// <remarks>This method uses array pooling to optimize memory usage and parallel processing to
    /// improve performance for large data sets. The returned values are the maximum and minimum found across the
    /// entire array.</remarks>
    /// <param name="data">The array of single-precision floating-point values to evaluate.</param>
    /// <param name="counterSize">The row length; each row is scanned in parallel.</param>
    /// <param name="max">When this method returns, contains the maximum value found in the array.</param>
    /// <param name="min">When this method returns, contains the minimum value found in the array.</param>
    internal static void ComputeRangeByRows(float[] data, int counterSize, out float max, out float min)
    {
        // Allocate buffers once
        var maxBuffer = ArrayPool<Vector<float>>.Shared.Rent(counterSize);
        // Each buffer holds one partial max/min vector per row. Rent can return longer arrays, but
        // only the first counterSize entries are written and read.
        var minBuffer = ArrayPool<Vector<float>>.Shared.Rent(counterSize);

        try
        {
            // The data is treated as counterSize rows of counterSize values, with one parallel
            // task per row. Each step loads Vector<float>.Count values, so the row length must be
            // a multiple of that count; with a row of 8 and a count of 4, each row takes two
            // loads.
            Parallel.For(0, counterSize, j =>
            {
                // The seeds come from ResourceArrays slots 25 and 24. They must be no higher than
                // any data value (for max) and no lower than any data value (for min), or a seed
                // would win the comparison and be reported.
                var localMax = new Vector<float>(ResourceArrays.GetSingle(25));
                var localMin = new Vector<float>(ResourceArrays.GetSingle(24));

                for (var i = 0; i < counterSize; i += Vector<float>.Count)
                {
                    var loaded = new Vector<float>(data, j * counterSize + i);
                    localMax = Vector.Max(localMax, loaded);
                    localMin = Vector.Min(localMin, loaded);
                }

                maxBuffer[j] = localMax;
                minBuffer[j] = localMin;
            });

            var vMax = new Vector<float>(ResourceArrays.GetSingle(25));
            var vMin = new Vector<float>(ResourceArrays.GetSingle(24));

            // The second stage folds the per-row vectors into one vector, and the lane loop below
            // then reduces that vector's lanes to the scalar results.
            for (var i = 0; i < counterSize; i += 1)
            {
                vMax = Vector.Max(vMax, maxBuffer[i]);
                vMin = Vector.Min(vMin, minBuffer[i]);
            }

            var maxArray = new float[Vector<float>.Count];
            var minArray = new float[Vector<float>.Count];

            vMax.CopyTo(maxArray);
            vMin.CopyTo(minArray);

            max = ResourceArrays.GetSingle(25);
            min = ResourceArrays.GetSingle(24);

            for (var i = 0; i < Vector<float>.Count; i += 1)
            {
                max = Math.Max(max, maxArray[i]);
                min = Math.Min(min, minArray[i]);
            }
        }
        finally
        {
            // Returned in finally so the pooled buffers go back even if a parallel task throws.
            ArrayPool<Vector<float>>.Shared.Return(maxBuffer);
            ArrayPool<Vector<float>>.Shared.Return(minBuffer);
        }
    }

    /// <summary>
    /// Builds value*ratio + intercept, which sends min to newMin and max to newMax: min 2 and max 4
    /// give ratio 0.5 and intercept -1, so 3 becomes 0.5. When the range does not exceed the slot
    /// 26 threshold, the ratio is zero and every value becomes newMin. Arguments are ordered max
    /// before min.
    /// </summary>
    internal static Map RemapValueRange(Map map, float max, float min, float newMax = 1f,
        float newMin = 0f)
    {
        var dRatio = MathF.Abs(max - min) > ResourceArrays.GetSingle(26) ?
            new Vector<float>((newMax - newMin) / (max - min)) : Vector<float>.Zero;

        var dIntercept = new Vector<float>(newMin) - (new Vector<float>(min)) * dRatio;

        map.Process(input => (input * dRatio) + dIntercept);

        return map;
    }

    /// <summary>
    /// Applies the same transform as RemapValueRange directly to a square array of counterSize by
    /// counterSize values, one parallel task per row. It has the same multiple-of-vector-width
    /// requirement as ComputeRangeByRows.
    /// </summary>
    internal static void RemapArrayInPlace(float[] data, int counterSize, float max, float min, float newMax = 1f,
        float newMin = 0f)
    {
        var dRatio = MathF.Abs(max - min) > ResourceArrays.GetSingle(26) ? (newMax - newMin) / (max - min) : 0f;

        var dIntercept = new Vector<float>(newMin) - (new Vector<float>(min)) * dRatio;

        Parallel.For(0, counterSize, BuildOrchestrator.ParallelSettings.CreateParallelOptions(-1), i =>
        {
            var vIndex = i * counterSize;

            for (var j = 0; j < counterSize; j += Vector<float>.Count)
            {
                var v = new Vector<float>(data, vIndex + j);

                v = (v * dRatio) + dIntercept;

                v.CopyTo(data, vIndex + j);
            }
        });
    }

    internal static Map NormalizeChannels(this Map map)
    {
        // Multi-channel maps are split into R, G and B, each normalized as its own single-channel
        // map, and recombined into a new map, so three channels come back. The temporaries are
        // disposed when the method exits.
        if (map.NumberOfChannels > 1)
        {
            using var red = NormalizeChannels(new Map(map.Resolution, new[] { map.R.Data }));
            using var green = NormalizeChannels(new Map(map.Resolution, new[] { map.G.Data }));
            using var blue = NormalizeChannels(new Map(map.Resolution, new[] { map.B.Data }));

            return new Map(new[] { red, green, blue });
        }

        // Single-channel maps are stretched so their own minimum becomes 0 and their maximum 1,
        // and the same instance is returned.
        GetValueRange(map, out var max, out var min);
        RemapValueRange(map, max, min, 1f, 0f);

        return map;
    }

    internal static Map ScaleChannels(this Map map, float strength = 0f)
    {
        // Nothing happens when strength equals the ResourceArrays slot 7 value. Otherwise strength
        // is scaled by the slot 27 constant and each channel is passed to ScaleExpInPlace with the
        // width as row length.
        if (strength != ResourceArrays.GetDouble(7))
        {
            strength *= ResourceArrays.GetSingle(27);

            var ops = new ArrayBlender();

            for (var channel = 0; channel < map.NumberOfChannels; channel += 1)
            {
                ops.ScaleExpInPlace(map[channel].Data, strength, map.Resolution.X);
            }
        }

        return map;
    }

    internal static Map ApplyContrast(Map map, float brightness, float strength, bool down = true)
    {
        // Strength is capped at the slot 28 constant before the gain is derived.
        strength = Math.Min(strength, ResourceArrays.GetSingle(28));

        var copy = map.Copy();

        // Negative strength lowers the gain linearly (-0.5 gives 0.5), while positive strength
        // raises it hyperbolically (0.5 gives 2).
        var a = strength < 0 ? 1f + strength : 1f / (1 - strength);

        var vA = new Vector<float>(a);
        // The output equals (input + brightness - p)*a + p, where p is the slot 2 constant: the
        // input is shifted by brightness and then scaled around p.
        var vB = new Vector<float>((brightness - ResourceArrays.GetSingle(2)) * a + ResourceArrays.GetSingle(2));

        // With down true the result is clamped to 0..1; with down false it is left unbounded. Both
        // paths work on a copy.
        var idx = !down ? 1 : 0;

        if (idx == 0)
        {
            copy.Process((Vector<float> input) => MathV.Clamp(input * vA + vB, Vector<float>.Zero, Vector<float>.One));
        }
        else
        {
            copy.Process((Vector<float> input) => input * vA + vB);
        }

        return copy;
    }

    /// <summary>
    /// Works in place: adds the absolute value of min, then divides by max - min, so min -2 and max
    /// 2 turn 0 into 0.5. Equal min and max divide by zero.
    /// </summary>
    internal static float[] ShiftAndDivideValues(float[] data, float min, float max)
    {
        var range = max - min;
        var adjust = Math.Abs(min);

        for (var i = 0; i < data.Length; i += 1)
        {
            data[i] += adjust;
            data[i] /= range;
        }

        return data;
    }

    /// <summary>
    /// Works in place and reverses a 0..1 normalisation: with min 2 and max 6, 0.5 becomes 4.
    /// </summary>
    internal static float[] LerpArrayValues(float[] data, float min, float max)
    {
        var range = max - min;

        for (var i = 0; i < data.Length; i += 1)
        {
            data[i] = data[i] * range + min;
        }

        return data;
    }

    internal static float[] RemapArrayParallel(float[] data, float min, float max)
    {
        Parallel.For(0, data.Length, i =>
        {
            // Maps the source interval 0..min onto 1..max: with min 2 and max 3, a value of 1
            // becomes 0.5*2 + 1 = 2.
            data[i] = RemapValue(ref data[i], 0f, min, 1f, max);
        });

        return data;
    }

    internal static float RemapValue(ref float x, float A, float B, float a, float b)
    {
        // Linear interpolation that sends A to a and B to b. x is read but not changed, and A
        // equal to B divides by zero.
        return ((x - A) / (B - A) * (b - a)) + a;
    }

    internal static void ShiftArrayDown(ref float[] localHistogram)
    {
        for (var i = 0; i < localHistogram.Length; i += 1)
        {
            // Subtracts the slot 2 constant from each element in place.
            localHistogram[i] -= ResourceArrays.GetSingle(2);
        }
    }

    /// <summary>
    /// Works on a copy: subtracts value, then clamps to 0..1 in a second pass, so a value of 0.3
    /// turns 0.2 into 0 and 0.9 into 0.6.
    /// </summary>
    internal static Map OffsetAndClampMap(Map map, float value = 0f, float f = 1f)
    {
        var result = map.Copy();

        var aV = new Vector<float>(value);

        result.Process((Vector<float> input) => input - aV);

        result.Process((Vector<float> input) => MathV.Max(MathV.Min(Vector<float>.One, input), Vector<float>.Zero));

        return result;
    }

    internal static float[] ShiftAndCapValues(float[] data, float min = 0f, float max = 1f)
    {
        // Results go to a copy while the over-max test reads the original data. Values above max
        // become max - min, the others are shifted down by min, and everything is then clamped to
        // 0..1. With min 0.2 and max 0.9, 0.95 becomes 0.7 and 0.1 becomes 0.
        var result = GeneralExtensions.CopyFloats(data);

        Parallel.For(0, data.Length, i =>
        {
            result[i] -= min;

            if (data[i] > max)
            {
                result[i] = max - min;
            }

            if (result[i] < 0)
            {
                result[i] = 0;
            }

            if (result[i] > 1)
            {
                result[i] = 1;
            }
        });

        return result;
    }

    internal static Map WrapMapIntoRange(Map map, float min = 0f, float max = 1f)
    {
        var result = map.Copy();

        var vMin = new Vector<float>(min);

        result.Process((Vector<float> input) => input - vMin);

        var vMax = new Vector<float>(max);
        var vMaxMin = new Vector<float>(max - min);
        var vZero = Vector<float>.Zero;
        var vOne = Vector<float>.One;

        result.Process((Vector<float> input) =>
        {
            // The test runs on values that are already shifted, so a shifted value above max is
            // replaced by max - min before the final clamp to 0..1. With min -0.5 and max 1, 0.8
            // shifts to 1.3 and ends at 1.
            var returnValue = Vector.ConditionalSelect(Vector.GreaterThan(input, vMax), vMaxMin, input);

            return Vector.Min(Vector.Max(returnValue, vZero), vOne);
        });

        return result;
    }

    internal static Map ThresholdMap(Map map, float min = 0f, float max = 1f)
    {
        var result = map.Copy();

        // Reads the original map and writes the copy, so parallel iterations never see each
        // other's output. Values above max become 1, values below min become 0, and values in
        // between keep their value.
        Parallel.For(0, map.Data.Length, i =>
        {
            if (map.Data[i] > max)
            {
                result.Data[i] = 1f;
            }

            if (map.Data[i] < min)
            {
                result.Data[i] = 0f;
            }
        });

        return result;
    }

    /// <summary>
    /// Treats the map as a square with side length. The data is copied first because SoftClipArray
    /// works in place.
    /// </summary>
    internal static Map SoftClipMap(Map map, int length, bool greater, float offset,
        float width = 0f, float softness = 0f)
    {
        return MapConversions.FromArray(
            SoftClipArray(GeneralExtensions.CopyFloats(map.Data), length, greater, offset, width, softness, null));
    }

    internal static float[] SoftClipArray(float[] data, int length, bool greater, float offset,
        float width = 0f,
        float softness = 0f, float[] offsets = null)
    {
        Parallel.For(0, length, i =>
        {
            for (var j = 0; j < length; j += 1)
            {
                // With an offsets array, each pixel's threshold is its own offset plus the shared
                // offset. width and softness are passed on as the max and curvature of
                // SoftClipValue.
                var v = offsets == null ? offset : offsets[i * length + j] + offset;

                data[i * length + j] = SoftClipValue(data[i * length + j], greater,
                    v, width, softness);
            }
        });

        return data;
    }

    /// <summary>
    /// Values at or above min are returned as they are. Below min, the distance d = (min -
    /// input)/(2*max) picks a branch: a quadratic bend min + max*((1 - d)^2 - 1) up to d =
    /// curvature, and a straight line beyond it, with both giving the same value where they meet.
    /// With min 0.5, max 0.2 and curvature 0.5, 0.4 gives 0.4125 and 0.1 gives 0.25. Curvature 0
    /// returns the input unchanged.
    /// </summary>
    internal static float SoftClipValue(float input, bool greater, float min, float max, float curvature)
    {
        var invCurvature = 1f - curvature;

        // lower and higher remap
        if (greater)
        {
            // Negating the input and the threshold mirrors the test, so with greater true the
            // values above min are bent down instead.
            input = -input;
            min = -min;
            if (input < min)
            {
                var xNormLie = (min - input) / (max * 2f);
                if (xNormLie > 1f - invCurvature)
                {
                    input =
                        min - (max * (1f - (invCurvature * invCurvature) + 2f * invCurvature *
                            (xNormLie - 1f + invCurvature)));
                }
                else
                {
                    xNormLie = 1f - xNormLie;
                    xNormLie *= xNormLie;
                    input = min + (max * (xNormLie - 1f));
                }
            }

            input = -input;
        }

        else if (input < min)
        {
            var xNormLie = (min - input) / (max * 2f);
            if (xNormLie > 1f - invCurvature)
            {
                input =
                    min - (max * (1f - (invCurvature * invCurvature) +
                                  (2f * invCurvature * (xNormLie - 1f + invCurvature))));
            }
            else
            {
                xNormLie = 1f - xNormLie;
                xNormLie *= xNormLie;
                input = min + (max * (xNormLie - 1f));
            }
        }

        return input;
    }

    /// <summary>
    /// Mirrors along x into a new map. Each parallel row writes distinct cells, so no locking is
    /// needed.
    /// </summary>
    internal static Map FlipHorizontally(Map map)
    {
        var resultMap = new Map(map.Resolution, map.NumberOfChannels);
        var lastIndex = map.Resolution.X - 1;

        // Use a single loop to process segments by channel
        for (var channel = 0; channel < map.NumberOfChannels; channel++)
        {
            Parallel.For(0, map.Resolution.Y, i =>
            {
                for (var j = 0; j < map.Resolution.X; j++)
                {
                    resultMap[channel][lastIndex - j, i] = map[channel][j, i];
                }
            });
        }

        return resultMap;
    }

    internal static Map FlipVertically(Map map)
    {
        var resultMap = new Map(map.Resolution, map.NumberOfChannels);
        // lastIndex comes from the width but is applied to the y index, so the flip covers the
        // whole map only when width equals height.
        var lastIndex = map.Resolution.X - 1; // Precompute once

        // Use a single loop to process segments by channel
        for (var channel = 0; channel < map.NumberOfChannels; channel++)
        {
            Parallel.For(0, map.Resolution.Y, iy =>
            {
                for (var ix = 0; ix < map.Resolution.X; ix++)
                {
                    // Flip vertically: write from bottom to top
                    resultMap[channel][ix, lastIndex - iy] = map[channel][ix, iy];
                }
            });
        }

        return resultMap;
    }

    internal static Map Rotate180(Map map)
    {
        var resultMap = new Map(map.Resolution, map.NumberOfChannels);
        // Both coordinates are mirrored with the width-based lastIndex, which again expects a
        // square map.
        var lastIndex = map.Resolution.X - 1; // Precompute once

        // Use a single loop to process segments by channel
        for (var channel = 0; channel < map.NumberOfChannels; channel++)
        {
            Parallel.For(0, map.Resolution.Y, iy =>
            {
                for (var ix = 0; ix < map.Resolution.X; ix++)
                {
                    resultMap[channel][lastIndex - ix, lastIndex - iy] = map[channel][ix, iy];
                }
            });
        }

        return resultMap;
    }

    internal static Map ApplyDefaultFilter(this Map map)
    {
        // Uses the bin count from ResourceArrays slot 77 instead of the 16384 default.
        return ApplyFilterWithRadius(map, ResourceArrays.GetInt32(77));
    }

    internal static Map ApplyFilterWithRadius(Map map, int increments = 16384)
    {
        // A single-channel map is normalized in place, so the caller's map changes before the
        // histogram is built from it and used to remap it.
        Map tempMap = NormalizeChannels(map);

        return Histogram.FromMap(tempMap, increments).RemapMap(tempMap);
    }

    /// <summary>
    /// Matches the source map's value distribution to the reference's distribution.
    /// </summary>
    internal static Map ApplyReferenceFilter(Map map, Map reference, int maxLength = 65536)
    {
        Map normalized = NormalizeChannels(map);
        Histogram sourceDistribution = Histogram.FromMap(normalized, maxLength);

        GetValueRange(reference, out float max, out float min);

        // The reference is normalized on a copy, so the caller's reference stays unchanged.
        Map referenceCopy = reference.Copy();
        RemapValueRange(referenceCopy, max, min, 1f, 0f);

        Histogram referenceDistribution = Histogram.FromMap(referenceCopy, maxLength);
        Map result = Histogram.Remap(normalized, sourceDistribution, referenceDistribution);

        // Swapping the range arguments maps 0..1 back to the reference's original span: for a
        // reference spanning 10 to 50, a result value of 0.25 becomes 20.
        RemapValueRange(result, 1f, 0f, max, min);

        return result;
    }
}
