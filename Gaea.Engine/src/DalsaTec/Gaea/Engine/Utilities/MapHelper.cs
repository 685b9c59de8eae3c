/*
 * Converts engine maps to and from flat float arrays, ImageMagick images, byte buffers and point
 * lists, and keeps cached white, black and grey maps sized to the current build resolution. Most
 * array conversions assume a square map and take its side from the array length through
 * ToResolution, so the length and channel count must agree. The cached maps are shared: a getter
 * disposes and rebuilds its cache when Build.edl.Resolution changes, and hands out a private copy
 * only when asked. CountEqual feeds MatchRatio, and the ImageMagick conversions scale by
 * Quantum.Max to move between 0-1 floats and image samples.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ImageMagick;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Fx.Containers;
using DalsaTec.Gaea.Engine.IO;
using Session = global::ProjectSession;
using Build = global::BuildOrchestrator;


namespace DalsaTec.Gaea.Engine.Utilities;

internal static class MapHelper
{
    /// <summary>
    /// Shared caches behind GetWhite, GetBlack and GetGrey; a reference obtained without copy
    /// belongs to the cache, so the caller must not dispose it or keep it past a resolution change,
    /// when it is disposed and replaced.
    /// </summary>
    internal static Map? White;
    internal static Map? Black;
    internal static Map? Grey25;
    internal static Map? Grey50;

    /// <summary>
    /// Returns a one-channel map of 1s at the build resolution; with copy set, the caller gets its
    /// own map and may modify or dispose it.
    /// </summary>
    internal static Map GetWhite(bool copy = false)
    {
        // The resolution check catches a cache built for an earlier resolution, which is disposed
        // before its replacement is made.
        if (White == null || White.Resolution != Build.edl.Resolution)
        {
            White?.Dispose();
            White = Map.Generate(Build.edl.Resolution, 1, () => Vector<float>.One);
        }

        if (copy) return White.Copy();
        return White;
    }

    /// <summary>
    /// Same caching and ownership rules as GetWhite, filled with zeros.
    /// </summary>
    internal static Map GetBlack(bool copy = false)
    {
        if (Black == null || Black.Resolution != Build.edl.Resolution)
        {
            Black?.Dispose();
            Black = Map.Generate(Build.edl.Resolution, 1, () => Vector<float>.Zero);
        }

        if (copy) return Black.Copy();
        return Black;
    }

    /// <summary>
    /// half = true serves the 0.5 cache and half = false the 0.25 cache; each is rebuilt on its own
    /// when the resolution changes.
    /// </summary>
    internal static Map GetGrey(bool copy = false, bool half = true)
    {
        if (half)
        {
            if (Grey50 == null || Grey50.Resolution != Build.edl.Resolution)
            {
                Grey50?.Dispose();
                Grey50 = new Map(Build.edl.Resolution, 1);
                Grey50.Clear(0.5f);
            }

            if (copy) return Grey50.Copy();
            return Grey50;
        }

        if (Grey25 == null || Grey25.Resolution != Build.edl.Resolution)
        {
            Grey25?.Dispose();
            Grey25 = new Map(Build.edl.Resolution, 1);
            Grey25.Clear(0.25f);
        }

        if (copy) return Grey25.Copy();
        return Grey25;
    }

    /// <summary>
    /// A one-channel map yields its plain channel array; with more channels the samples come back
    /// interleaved, so the reader must know the channel count.
    /// </summary>
    internal static float[] ToFloatArray(this Map map)
    {
        if (map.NumberOfChannels <= 1) return map.ToArray();
        return map.ToInterleavedArray();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Map ToMap(this int size, int channels = 1) => new(BasicFunctions.nj(size), channels);

    /// <summary>
    /// Adds the maps element by element through Map.Generate's vector callback.
    /// </summary>
    internal static Map Sum(Map first, Map second, Map third)
    {
        return Map.Generate(first, second, third, (m1, m2, m3) => m1 + m2 + m3);
    }

    internal static Map Sum(Map first, Map second, Map third, Map fourth)
    {
        return Map.Generate(first, second, third, fourth, (m1, m2, m3, m4) => m1 + m2 + m3 + m4);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Map ToMap(this float[] data)
    {
        var resolution = data.ToResolution();
        return new Map(resolution, [data]);
    }

    /// <summary>
    /// Reads floats from path through ExportService.cpx, then ToBucketMap reads any multi-channel
    /// data as three interleaved channels.
    /// </summary>
    internal static Map LoadMap(this string path, int bucketSize = 0)
    {
        return ExportService.cpx<float>(path).ToBucketMap(bucketSize, 3);
    }

    internal static Map ToGrayscale(this Map map, GrayscaleConversion conversion = GrayscaleConversion.RedChannel)
    {
        // A single-channel input is returned as a copy, and a two-channel input as a copy of its
        // first channel, so the caller always owns the result.
        if (map.NumberOfChannels < 3) return map.NumberOfChannels == 1 ? map.Copy() : new Map(map[0]);

        var c = new Vector<float>(3f);
        // The first three channels are wrapped in temporary one-channel maps so Map.Generate can
        // combine them; the wrappers are disposed when the switch returns, which is why RedChannel
        // takes a copy of r.
        using (var r = new Map(map.Resolution, [map[0].Data]))
        using (var g = new Map(map.Resolution, [map[1].Data]))
        using (var blue = new Map(map.Resolution, [map[2].Data]))
        {
            // Average divides the channel sum by 3, BT709 and BT601 use the Rec. 709 and Rec. 601
            // luma weights, RedChannel keeps the first channel, and any other enum value produces
            // null.
            return conversion switch
            {
                GrayscaleConversion.Average => Map.Generate(r, g, blue, (v1, v2, v3) => (v1 + v2 + v3) / c),
                GrayscaleConversion.BT709 => Map.Generate(r, g, blue, (v1, v2, v3) => v1 * BasicFunctions.ny(0.2126f) + v2 * BasicFunctions.ny(0.7152f) + v3 * BasicFunctions.ny(0.0722f)),
                GrayscaleConversion.BT601 => Map.Generate(r, g, blue, (v1, v2, v3) => v1 * BasicFunctions.ny(0.299f) + v2 * BasicFunctions.ny(0.587f) + v3 * BasicFunctions.ny(0.114f)),
                GrayscaleConversion.RedChannel => r.Copy(),
                _ => null
            };
        }
    }

    /// <summary>
    /// Creates a map from a float[] array: a single-channel map if the array fits one bucket, an interleaved map otherwise.
    /// </summary>
    /// <param name="data">Input</param>
    /// <param name="bucketSize">Bucket size; the session's bucket size with margin when zero</param>
    /// <param name="channels">Number of interleaved channels</param>
    /// <returns></returns>
    internal static Map ToBucketMap(this float[] data, int bucketSize = 0, int channels = 3)
    {
        // Zero means no explicit size, so the session's bucket size with margin is used.
        if (bucketSize == 0)
            bucketSize = Session.efm.BucketSizeWithMargin;
        // Arrays no longer than the limit from BasicFunctions.nm become one square channel; longer
        // ones are split into the given number of interleaved channels.
        if (data.Length <= BasicFunctions.nm(bucketSize))
            return data.ToMap();
        return Map.FromInterleavedArray(data, BasicFunctions.nj(bucketSize), channels);
    }


    /// <summary>
    /// Only exactly three channels counts as RGB; a four-channel map returns false.
    /// </summary>
    internal static bool IsRgb(this Map map)
    {
        return map.NumberOfChannels == 3;
    }

    internal static Map ToMap(this Map.Channel channel)
    {
        return BasicFunctions.ne(channel.Data).ToMap();
    }

    /// <summary>
    /// Creates a single-channel map from a float[] array.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    internal static Map FromArray(float[] data)
    {
        var resolution = data.ToResolution();
        return new Map(resolution, [data]);
    }

    /// <summary>
    /// Creates a map from a float[] array. NumberOfChannels determines interleaved arrangement of data
    /// </summary>
    /// <param name="data"></param>
    /// <param name="channels"></param>
    /// <returns></returns>
    internal static Map FromInterleaved(float[] data, int channels = 3)
    {
        // The side comes from the per-channel count: 786,432 floats over 3 channels are 262,144
        // each, so 512 × 512.
        return Map.FromInterleavedArray(data, data.ToResolution(channels), channels);
    }

    internal static Map ToRgb(Map map)
    {
        var resolution = map.Resolution;
        // Repeats the map's array as three channels, so a grey map becomes RGB with equal red,
        // green and blue.
        return new Map(resolution, new[] { map.ToArray(), map.ToArray(), map.ToArray() });
    }


    /// <summary>
    /// Returns the resolution of a map assuming the input array is square
    /// </summary>
    /// <param name="data"></param>
    /// <param name="channels">Assumes the float[] was returned by ToInterleavedArray. Corresponds to the number of channels.</param>
    /// <returns></returns>
    internal static Resolution ToResolution(this float[] data, int channels = 1)
    {
        // The square root is truncated, so a length that is not a perfect square rounds down: 1000
        // floats give a side of 31.
        return new Resolution((int)(Math.Sqrt(data.Length / (float)channels)));
    }

    internal static int SquareSize(this float[] data, int channels = 1)
    {
        return (int)(Math.Sqrt(data.Length / (float)channels));
    }

    internal static float MatchRatio(this Map first, Map second, int channel = 0)
    {
        // Divides the matching samples in the chosen channel by first's width times second's
        // height; two 512 × 512 maps with 131,072 matches give 0.5.
        return first.CountEqual(second, channel) / (float)(first.Resolution.X * second.Resolution.Y);
    }

    internal static byte[] ToBytes(this Map map)
    {
        if (map == null) return null;
        // One byte per sample, so a 256 × 256 three-channel map needs 196,608 bytes; one-channel
        // maps go to Renderer.anv and others to Renderer.anu.
        var dest = new byte[(int)map.Resolution.Area * map.NumberOfChannels];
        if (map.NumberOfChannels == 1)
        {
            Renderer.anv(map, dest);
            return dest;
        }

        Renderer.anu(map, dest);
        return dest;
    }

    internal static int CountEqual(this Map first, Map second, int channel = 0)
    {
        // Rows are compared in parallel, with first's width used as the row length for both maps.
        var vectorSize = Vector<float>.Count;
        var chunkLength = first.Resolution.X;
        var h = first.Resolution.Y;
        using var _vectorCount = new PoolArray<Vector<int>>(h);
        // A channel index past the last channel falls back to each map's last channel, so channel
        // 5 on a one-channel map compares channel 0.
        var inputA = first[Math.Min(channel, first.NumberOfChannels - 1)];
        var inputB = second[Math.Min(channel, second.NumberOfChannels - 1)];

        Parallel.For(0, h, j =>
        {
            var vectorCounts = Vector<int>.Zero;
            var inputAData = new Span<float>(inputA.Data, j * chunkLength, chunkLength);
            var inputBData = new Span<float>(inputB.Data, j * chunkLength, chunkLength);
            for (var i = 0; i < chunkLength; i += vectorSize)
            {
                var inputAVectors = inputAData.Slice(i, vectorSize);
                var inputBVectors = inputBData.Slice(i, vectorSize);
                var val1 = new Vector<float>(inputAVectors);
                var val2 = new Vector<float>(inputBVectors);
                // Vector.Equals sets a lane to -1 where the floats match and 0 elsewhere, so each
                // lane accumulates minus its matches; with 8 lanes and a fully matching 16-wide
                // row every lane ends at -2.
                vectorCounts += Vector.Equals(val1, val2);
            }

            // Negating makes the lane totals positive, 2 per lane in the example, and each row
            // writes only its own slot, so the parallel loop shares no counter.
            _vectorCount[j] = -vectorCounts;
        });

        // Row vectors are summed lane by lane, then the lanes are added, so the example row
        // contributes 8 × 2 = 16.
        var vectorTotal = Vector<int>.Zero;
        for (var i = 0; i < h; i++)
            vectorTotal += _vectorCount[i];

        var finalCount = 0;
        for (var i = 0; i < vectorSize; i++)
            finalCount += vectorTotal[i];

        return finalCount;
    }

    internal static MagickImage ToMagickImage(this Map map)
    {
        var image = new MagickImage(MagickColors.Black, (uint)map.Resolution.X, (uint)map.Resolution.Y);
        // Multiplying by Quantum.Max spreads the map's 0-1 range over the image's full sample
        // range; the scaled map is disposed when the method returns.
        using var scaled = map * Quantum.Max;
        switch (map.NumberOfChannels)
        {
            // One channel is written as grayscale without alpha, three as sRGB true color, and any
            // other count as sRGB true color with alpha off.
            case 1:
                image.ColorSpace = ColorSpace.Gray;
                image.ColorType = ColorType.Grayscale;
                image.Alpha(AlphaOption.Off);
                break;
            case 3:
                image.ColorSpace = ColorSpace.sRGB;
                image.ColorType = ColorType.TrueColor;
                image.Alpha(AlphaOption.Deactivate);
                break;
            default:
                image.ColorSpace = ColorSpace.sRGB;
                image.ColorType = ColorType.TrueColor;
                image.Alpha(AlphaOption.Off);
                break;
        }

        using var pixels = image.GetPixelsUnsafe();
        pixels.SetPixels(scaled.ToInterleavedArray());
        return image;
    }


    internal static Map ToMap(this MagickImage image, bool dispose = true)
    {
        Map? map = null;
        using (var pixels = image.GetPixelsUnsafe())
        {
            // Fewer than two channels are read as one plane; otherwise the samples are
            // de-interleaved by the image's channel count.
            if (image.ChannelCount < 2)
            {
                image.ColorSpace = ColorSpace.Gray;
                image.ColorType = ColorType.Grayscale;
                image.Alpha(AlphaOption.Off);

                map = new Map(new Resolution((int)image.Width, (int)image.Height), [pixels.GetValues()]);
            }
            else
            {
                image.Alpha(AlphaOption.Off);

                map = Map.FromInterleavedArray(pixels.ToArray(), new Resolution((int)image.Width, (int)image.Height),
                    (int)image.ChannelCount);
            }

            // With dispose left true the image is released here and must not be used afterwards;
            // pass false to keep it.
            if (dispose) image.Dispose();

            // Dividing by Quantum.Max brings samples back to 0-1; the undivided map is disposed
            // once map has been reassigned.
            using (var raw = map) map = raw / Quantum.Max;

            return map;
        }
    }

    /// <summary>
    /// Output a vector 3 of the height map as x,y,z.
    /// </summary>
    /// <param name="map"></param>
    /// <param name="normalized"></param>
    /// <param name="skipZero">Ignores zero height values</param>
    /// <returns></returns>
    internal static Vector3[] ToPoints(this Map map, bool normalized = false, bool skipZero = true)
    {
        // Emits x, y and height for each pixel, and x and y are divided by the width when
        // normalized. Every pixel of the map is covered.
        var ret = new System.Collections.Generic.List<Vector3>(map.Resolution.Area);
        // Normalized mode divides both x and y by the width, so on a 512-wide map x = 256 becomes
        // 0.5.
        if (normalized)
        {
            float size = map.Resolution.X;
            for (var y = 0; y < map.Resolution.Y; y++)
            {
                for (var x = 0; x < map.Resolution.X; x++)
                {
                    var height = map[x, y];
                    // Only heights of exactly zero are skipped, and only when skipZero is true.
                    if (skipZero && height == 0) continue;
                    ret.Add(new Vector3(x / size, y / size, height));
                }
            }
        }
        else
        {
            for (var y = 0; y < map.Resolution.Y; y++)
            {
                for (var x = 0; x < map.Resolution.X; x++)
                {
                    var height = map[x, y];
                    if (skipZero && height == 0) continue;
                    ret.Add(new Vector3(x, y, height));
                }
            }
        }

        return ret.ToArray();
    }
}
