/*
 * Helpers that clamp, rescale, blur, flip and histogram-adjust Map height data and flat float
 * arrays, mostly through Vector<float> callbacks handed to Map.Process or Map.Generate, or through
 * Parallel.For loops over rows. CalculateFastMinMax finds a data range; Compress uses that range
 * to stretch values linearly, and CompressHdr and HistogramMatching rely on this pair. Many
 * row-based loops use Resolution.X both as row length and as row count, so they expect a square
 * map whose data holds resolution * resolution floats. Some methods return the same Map instance
 * they were given, while others call Copy first and leave the source untouched.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using static DalsaTec.Gaea.Engine.Processing.Native;
using DalsaTec.Gaea.Engine.Utilities;
using Build = global::BuildOrchestrator;

namespace DalsaTec.Gaea.Engine;

internal static class Adjustments
{
    [Obsolete]
    internal static Map BoxBlur(Map map, float size, int iterations)
    {
        var bgBlurI64 = new DalsaTec.Gaea.Engine.Processing.BGBlurI64();
        // The map is treated as square: only Resolution.X is passed, and ToMapSquare rebuilds a
        // map from the blurred flat array.
        var bgBlurI64Data = bgBlurI64.Blur(map.Data, map.Resolution.X, size, iterations);
        var result = MapExtensions.ToMapSquare(bgBlurI64Data);
        return result;
    }
    internal static Map Blur(this Map map, float size)
    {
        // The size is taken relative to the map width; for example, width 1024 and size 11 give a
        // radius of 1024 * 0.5 = 512.
        float scale = map.Resolution.X * (size / 22f);
        return DalsaTec.Gaea.Engine.Processing.Native.FastBlur.Process4(map, scale);
    }
    internal static Map BlurRadius(Map map, float size)
    {
        // Unlike Blur, the size is passed through as an absolute radius without scaling by
        // resolution.
        return FastBlur.Process4(map, size);
    }
    internal static void CheckClamp(this Map map)
    {
        CalculateFastMinMax(map.Data, map.Resolution.X, out var max, out var min);
        // Clamping only runs when some value lies outside 0..1, so maps already in range skip the
        // extra pass.
        if ((max > 1f) | (min < 0f))
        {
            map.Clamp();
        }
    }
    internal static Map Clamp(this Map map)
    {
        Map map2 = map;
        map2.Process(map2, delegate(Vector<float> src)
        {
            // Max with 0 and then Min with 1 limits every lane to the 0..1 range.
            src = Vector.Max(src, new Vector<float>(0f));
            src = Vector.Min(src, new Vector<float>(1f));
            return src;
        });
        return map;
    }
    internal static float[] ClampFlatArray(float[] flat, float minValue = 0f, float maxValue = 1f)
    {
        var res = BasicFunctions.Copy(flat);
        // With the default bounds the copy is only clamped. Otherwise each value is first scaled
        // by maxValue and offset by minValue, then clamped; for example, 0.5 with min 0.2 and max
        // 0.4 gives 0.5 * 0.4 + 0.2 = 0.4.
        if (minValue == 0f && maxValue == 1f)
        {
            System.Threading.Tasks.Parallel.For(0, flat.Length, delegate(int i)
            {
                if (res[i] < 0f)
                {
                    res[i] = 0f;
                }
                if (res[i] > 1f)
                {
                    res[i] = 1f;
                }
            });
        }
        else
        {
            System.Threading.Tasks.Parallel.For(0, flat.Length, delegate(int i)
            {
                // This branch reads from the source array, so the copy made above only sets the
                // size of the result.
                res[i] = flat[i] * maxValue + minValue;
                if (res[i] < 0f)
                {
                    res[i] = 0f;
                }
                if (res[i] > 1f)
                {
                    res[i] = 1f;
                }
            });
        }
        return res;
    }
    internal static Map ClampMap(this Map map, float minValue = 0f, float maxValue = 1f)
    {
        // Values are mapped linearly into minValue..maxValue with no clamping; for example, 0.5
        // with range 0.2..0.6 gives 0.2 + 0.5 * 0.4 = 0.4.
        Vector<float> clampHighV = new Vector<float>(maxValue - minValue);
        Map result = Map.Generate(map, delegate(Vector<float> item)
        {
            Vector<float> vector2 = new Vector<float>(minValue) + item * clampHighV;
            return vector2;
        });
        return result;
    }
    /// <summary>A new map holding 1 where a value lies above level and 0 elsewhere.</summary>
    internal static Map Threshold(Map map, float level)
    {
        return Map.Generate(map, v => Vector.ConditionalSelect(Vector.GreaterThan(v, new Vector<float>(level)), Vector<float>.One, Vector<float>.Zero));
    }
    internal static Map Invert(this Map map)
    {
        Map map2 = map;
        map2.Process(delegate(Vector<float> item)
        {
            // One minus the value mirrors the 0..1 range, so 0.2 becomes 0.8.
            return Vector<float>.One - item;
        });
        return map;
    }
    internal static float[] SubtractMinimum(float[] data, int resolution)
    {
        // Only the minimum is used. ContrastMinMax then shifts every value down by it and clamps
        // the result to 0..1, with 1 as the cut-off.
        CalculateFastMinMax(BasicFunctions.Copy(data), resolution, out _, out var min);
        return ContrastMinMax(BasicFunctions.Copy(data), min, 1f);
    }
    internal static Map CheckNegative(this Map map)
    {
        CalculateFastMinMax(map.Data, map.Resolution.X, out _, out var min);
        // Maps with no negative value are returned as they are; only a negative minimum triggers
        // the shift.
        if (!(min < 0f))
        {
            return map;
        }
        return SubtractMinimum(map);
    }
    internal static Map SubtractMinimum(this Map map)
    {
        // Because the search starts at 1, the minimum found is never above 1. If every value is 1
        // or more, 1 is used as the minimum.
        float min = 1f;
        float[] data = map.Data;
        for (int i = 0; i < data.Length; i += 1)
        {
            min = MathF.Min(data[i], min);
        }
        return ContrastMinMax(map, min, 1f);
    }
    internal static Map SubtractMinimumOf(Map map)
    {
        float min = 1f;
        float[] data = map.Data;
        for (int i = 0; i < data.Length; i += 1)
        {
            min = MathF.Min(data[i], min);
        }
        return ContrastMinMax(map, min, 1f);
    }
    internal static void CalculateDepth(Map map, out float max, out float min)
    {
        CalculateFastMinMax(map.Data, map.Resolution.X, out max, out min);
    }
    internal static void CalculateFastMinMax(float[] data, int resolution, out float max, out float min)
    {
        // Each row is scanned in parallel in Vector<float>.Count steps, and lane-wise maxima and
        // minima are kept per row. The rows are then reduced serially, and finally the lanes.
        // Every read needs Count floats from its offset, so the row length should be a multiple of
        // Count; with width 8 and Count 8, each row is one vector.
        int vectorSize = System.Numerics.Vector<float>.Count;
        max = float.MinValue;
        min = float.MaxValue;
        // Each row writes only its own slot, so parallel iterations never share a target. Rented
        // arrays may be longer than requested, and only the first resolution entries are read.
        Vector<float>[] _vectorMax = ArrayPool<Vector<float>>.Shared.Rent(resolution);
        Vector<float>[] _vectorMin = ArrayPool<Vector<float>>.Shared.Rent(resolution);
        System.Threading.Tasks.Parallel.For(0, resolution, delegate(int y)
        {
            Vector<float> x = new Vector<float>(float.MinValue);
            Vector<float> y2 = new Vector<float>(float.MaxValue);
            for (int j = 0; j < resolution; j += vectorSize)
            {
                Vector<float> vector = new Vector<float>(data, y * resolution + j);
                x = Vector.Max(x, vector);
                y2 = Vector.Min(y2, vector);
            }
            _vectorMax[y] = x;
            _vectorMin[y] = y2;
        });
        Vector<float> maxVector = new Vector<float>(float.MinValue);
        Vector<float> minVector = new Vector<float>(float.MaxValue);
        for (int i = 0; i < resolution; i += 1)
        {
            maxVector = Vector.Max(maxVector, _vectorMax[i]);
            minVector = Vector.Min(minVector, _vectorMin[i]);
        }
        // The lane values are copied out so the final reduction can compare them one by one.
        float[] maxLanes = new float[vectorSize];
        float[] minLanes = new float[vectorSize];
        maxVector.CopyTo(maxLanes);
        minVector.CopyTo(minLanes);
        for (int j = 0; j < vectorSize; j += 1)
        {
            max = System.Math.Max(max, maxLanes[j]);
            min = System.Math.Min(min, minLanes[j]);
        }
        ArrayPool<Vector<float>>.Shared.Return(_vectorMax);
        ArrayPool<Vector<float>>.Shared.Return(_vectorMin);
    }
    internal static Map Compress(Map map, float max, float min, float compressHigh = 1f, float compressLow = 0f)
    {
        // The map is stretched linearly from min..max onto compressLow..compressHigh with multi =
        // range ratio and item = compressLow - min * multi. For example, with min 2 and max 6 into
        // 0..1, multi is 0.25, item is -0.5, and 4 becomes 0.5. Equal max and min divide by zero.
        Vector<float> multi = new Vector<float>((compressHigh - compressLow) / (max - min));
        Vector<float> item = new Vector<float>(compressLow) - new Vector<float>(min) * multi;

        map.Process(Src);

        return map;

        Vector<float> Src(Vector<float> src)
        {
            return src * multi + item;
        }
    }
    internal static void Compress(float[] data, int resolution, float max, float min, float compressHigh = 1f, float compressLow = 0f)
    {
        int vectorSize = System.Numerics.Vector<float>.Count;
        // This is the same linear remap as the Map overload, written back into data in place one
        // row at a time. It has the same row-length requirement as CalculateFastMinMax.
        float multiplier = (compressHigh - compressLow) / (max - min);
        Vector<float> multiVector = new Vector<float>(compressLow) - new Vector<float>(min) * multiplier;

        System.Threading.Tasks.Parallel.For(0, resolution, Build.ParallelSettings.CreateParallelOptions(-1), delegate(int y)
        {
            int rowStart = y * resolution;
            for (int j = 0; j < resolution; j += vectorSize)
            {
                Vector<float> vector = new Vector<float>(data, rowStart + j) * multiplier + multiVector;
                vector.CopyTo(data, rowStart + j);
            }
        });
    }
    internal static Map CompressHdr(this Map map)
    {
        // Each of R, G and B is normalized on its own, so each channel is stretched to its own
        // range. The result is rebuilt from those three channels.
        if (map.NumberOfChannels > 1)
        {
            var r = CompressHdr(new Map(map.Resolution, new[] { map.R.Data }));
            var g = CompressHdr(new Map(map.Resolution, new[] { map.G.Data }));
            var b = CompressHdr(new Map(map.Resolution, new[] { map.B.Data }));
            return new Map(new[] { r, g, b });
        }

        // A single channel is stretched from its own min..max to 0..1 through the same map
        // instance.
        CalculateDepth(map, out var max, out var min);
        Compress(map, max, min);
        return map;
    }
    internal static Map CompressHighlights(this Map map, float highLevel = 0f)
    {
        if (highLevel != 0f)
        {
            // The level is doubled before it reaches Exponental; zero skips the work and
            // returns the map unchanged.
            highLevel *= 2f;
            var shaperCore = new DalsaTec.Gaea.Engine.Processing.ShaperCore();
            for (int i = 0; i < map.NumberOfChannels; i++)
            {
                shaperCore.Exponental(map[i].Data, highLevel, map.Resolution.X);
            }
        }

        return map;
    }
    internal static float[] CompressMaxScale(float[] floats, float bottom, float top)
    {
        float range = top - bottom;
        // The shift is the absolute value of bottom, which equals -bottom only when bottom is not
        // positive. For example, with bottom -2 and top 2, 0 becomes 2 / 4 = 0.5. The array is
        // changed in place.
        float shift = System.Math.Abs(bottom);
        for (int i = 0; i < floats.Length; i += 1)
        {
            floats[i] += shift;
            floats[i] /= range;
        }
        return floats;
    }
    internal static float[] CompressScale(float[] floats, float min, float max)
    {
        float range = max - min;
        for (int i = 0; i < floats.Length; i += 1)
        {
            // This is the reverse of 0..1 normalization; 0.5 with min 2 and max 6 becomes 0.5 * 4
            // + 2 = 4.
            floats[i] = floats[i] * range + min;
        }
        return floats;
    }
    internal static float[] RemapScale(float[] data, float min, float max)
    {
        System.Threading.Tasks.Parallel.For(0, data.Length, delegate(int i)
        {
            // The arguments fill CompressValue's parameters in the order 0, min, 1, max, giving v
            // / min * (max - 1) + 1. For example, v 1 with min 2 and max 3 gives 0.5 * 2 + 1 = 2.
            data[i] = CompressValue(ref data[i], 0f, min, 1f, max);
        });
        return data;
    }
    internal static float CompressValue(ref float value, float min, float max, float compressLow, float compressHigh)
    {
        // Value 4 taken from 2..6 into 0..1 gives (4 - 2) / 4 * 1 + 0 = 0.5.
        return (value - min) / (max - min) * (compressHigh - compressLow) + compressLow;
    }
    internal static void OffsetByHalf(ref float[] split)
    {
        for (int i = 0; i < split.Length; i += 1)
        {
            split[i] -= 0.5f;
        }
    }
    internal static Map ContrastMap(Map map, float minValue = 0f, float maxValue = 1f)
    {
        // Work is done on a copy, so the source map keeps its values.
        var map2 = map.Copy();

        var lowVector = new Vector<float>(minValue);

        map2.Process(delegate(Vector<float> item)
        {
            // The shift comes first and the clamp second, so 0.3 with minValue 0.5 becomes -0.2
            // and then 0.
            item = item - lowVector;
            return item;
        });

        map2.Process(delegate(Vector<float> item) { return MathV.Max(MathV.Min(new Vector<float>(1f), item), new Vector<float>(0f)); });

        return map2;
    }
    internal static Map ContrastMinMax(Map map, float minValue = 0f, float maxValue = 1f)
    {
        return MapExtensions.ToMapSquare(ContrastMinMax(map.ToArray(), minValue, maxValue));
    }
    internal static float[] ContrastMinMax(float[] flat, float minValue = 0f, float maxValue = 1f)
    {
        var res = BasicFunctions.Copy(flat);
        System.Threading.Tasks.Parallel.For(0, flat.Length, delegate(int i)
        {
            // Inputs above maxValue are replaced by maxValue - minValue before clamping. For
            // example, with min 0.2 and max 0.8, 0.9 becomes 0.6 and 0.1 becomes 0.
            res[i] = res[i] - minValue;
            if (flat[i] > maxValue)
            {
                res[i] = maxValue - minValue;
            }
            if (res[i] < 0f)
            {
                res[i] = 0f;
            }
            if (res[i] > 1f)
            {
                res[i] = 1f;
            }
        });
        return res;
    }
    internal static Map ClampToRange(Map map, float minValue = 0f, float maxValue = 1f)
    {
        var result = map.Copy();
        // Only out-of-range values change, and they become 1 or 0 rather than the bounds
        // themselves. With max 0.8, 0.9 becomes 1 while 0.5 is kept.
        System.Threading.Tasks.Parallel.For(0, map.Data.Length, delegate(int i)
        {
            if (map.Data[i] > maxValue)
            {
                result.Data[i] = 1f;
            }
            if (map.Data[i] < minValue)
            {
                result.Data[i] = 0f;
            }
        });
        return result;
    }
    internal static Map SoftClip(Map map, int resolution, bool clipAboveThreshold, float threshold, float softness = 0f, float clipping = 0f)
    {
        // The data is copied so the source map is untouched, and no per-pixel threshold is used.
        return MapExtensions.ToMapSquare(SoftClip(BasicFunctions.Copy(map.Data), resolution, clipAboveThreshold, threshold, softness, clipping, null));
    }
    internal static float[] SoftClip(float[] data, int resolution, bool clipAboveThreshold, float threshold, float softness = 0f, float clipping = 0f, float[] thresholdData = null)
    {
        System.Threading.Tasks.Parallel.For(0, resolution, delegate(int y)
        {
            for (int x = 0; x < resolution; x += 1)
            {
                int index = y * resolution + x;
                // With thresholdData, threshold acts as an offset added to each pixel's own level.
                // The data array is written in place and must hold resolution * resolution values.
                float t = thresholdData == null ? threshold : thresholdData[index] + threshold;
                data[index] = SoftClipValue(data[index], clipAboveThreshold, t, softness, clipping);
            }
        });
        return data;
    }
    /// <summary>
    /// When open is set, values and threshold are negated so the same below-threshold curve
    /// softens values above t. Below t, a parabola eases toward t - s over a span of 4s; past the
    /// point set by u it continues as a straight line. A zero s divides by zero.
    /// </summary>
    internal static float SoftClipValue(float in_x, bool open, float t, float s, float u)
    {
        // The knee decides where the curve turns into a line. With u = 0, any positive distance
        // takes the line branch, and t - s * 4 * distance gives back the input, so the value is
        // unchanged.
        float knee = 1f - u;
        int notOpen;
        if (open)
        {
            notOpen = 0;
        }
        else
        {
            notOpen = 1;
        }
        // A zero here means open was true, so this is the negated path that softens values above
        // t.
        if (notOpen == 0)
        {
            in_x = 0f - in_x;
            t = 0f - t;
            if (in_x < t)
            {
                // Take t 0.5, s 0.1 and u 1: input 0.3 gives distance 0.5, then (1 - 0.5)^2 =
                // 0.25, and 0.5 + 0.1 * (0.25 - 1) = 0.425. Inputs far below, with distance above
                // 1, settle at t - s = 0.4.
                float distance = (t - in_x) / (s * 4f);
                if (distance > 1f - knee)
                {
                    in_x = t - s * (1f - (knee * knee) + 4f * knee * (distance - 1f + knee));
                }
                else
                {
                    distance = 1f - distance;
                    distance *= distance;
                    in_x = t + s * (distance - 1f);
                }
            }
            in_x = 0f - in_x;
        }
        else if (in_x < t)
        {
            float distance = (t - in_x) / (s * 4f);
            if (distance > 1f - knee)
            {
                in_x = t - s * (1f - (knee * knee) + 4f * knee * (distance - 1f + knee));
            }
            else
            {
                distance = 1f - distance;
                distance *= distance;
                in_x = t + s * (distance - 1f);
            }
        }
        return in_x;
    }
    internal static Map FlipX(Map src)
    {
        var item = new Map(src.Resolution, 1);
        // Column j goes to column width - j; with a width of 4 pixels, column 0 lands in column 3.
        int width = src.Resolution.X - 1;
        for (int i = 0; i < src.NumberOfChannels; i++)
        {
            System.Threading.Tasks.Parallel.For(0, src.Resolution.Y, delegate(int y)
            {
                for (int j = 0; j < src.Resolution.X; j += 1)
                {
                    item[i][width - j, y] = src[i][j, y];
                }
            });
        }
        return item;
    }
    internal static Map FlipY(Map src)
    {
        var item = new Map(src.Resolution, 1);
        // Rows are mirrored using Resolution.X - 1, so this method expects a square map.
        int width = src.Resolution.X - 1;
        for (int i = 0; i < src.NumberOfChannels; i++)
        {
            System.Threading.Tasks.Parallel.For(0, src.Resolution.Y, delegate(int y)
            {
                for (int j = 0; j < src.Resolution.X; j += 1)
                {
                    item[i][j, width - y] = src[i][j, y];
                }
            });
        }
        return item;
    }
    internal static Map FlipXY(Map src)
    {
        var item = new Map(src.Resolution, 1);
        // Both axes are mirrored with Resolution.X - 1, which expects a square map; pixel (0, 0)
        // lands at the opposite corner.
        int width = src.Resolution.X - 1;
        for (int i = 0; i < src.NumberOfChannels; i++)
        {
            System.Threading.Tasks.Parallel.For(0, src.Resolution.Y, delegate(int y)
            {
                for (int j = 0; j < src.Resolution.X; j += 1)
                {
                    item[i][width - j, width - y] = src[i][j, y];
                }
            });
        }
        return item;
    }
    internal static Map HistogramFixing(this Map map)
    {
        // A call with only a map resolves to this overload, because C# prefers candidates that
        // need no default arguments. It therefore uses 65536 buckets rather than the other
        // overload's 16384.
        int bucketSize = 65536;
        return HistogramFixing(map, bucketSize);
    }
    internal static Map HistogramFixing(Map map, int bucketSize = 16384)
    {
        // The copy is normalized to 0..1 before the histogram is built, so the buckets span the
        // map's actual range.
        var mapCompressed = map.Copy().CompressHdr();
        var histSelf = DalsaTec.Gaea.Engine.Processing.Histogram.Of(mapCompressed, bucketSize);
        return histSelf.Equalize(mapCompressed);
    }
    internal static Map HistogramMatching(Map src, Map dest, int bucketSize = 65536)
    {
        var mapCompressed = src.Copy().CompressHdr();
        var histSelf = DalsaTec.Gaea.Engine.Processing.Histogram.Of(mapCompressed, bucketSize);

        // The destination's original range is recorded here so it can be restored after matching.
        CalculateDepth(dest, out var maxParent, out var minParent);
        var destPostCompress = dest.Copy();
        Compress(destPostCompress, maxParent, minParent, 1f, 0f);

        var histTarget = DalsaTec.Gaea.Engine.Processing.Histogram.Of(destPostCompress, bucketSize);

        var matched = DalsaTec.Gaea.Engine.Processing.Histogram.HistogramMatch(mapCompressed, histSelf, histTarget);

        // The matched 0..1 values are mapped back to the destination range; with a range of
        // 10..50, 0.25 becomes 0.25 * 40 + 10 = 20.
        Compress(matched, 1f, 0f, maxParent, minParent);

        return matched;
    }
}
