/*
 * Extension and helper methods that move Map data between flat and interleaved float arrays,
 * pooled byte buffers, WPF bitmaps, Magick.NET images and point clouds, plus grayscale reduction,
 * channel summing and pixel-equality counting. Three static caches hold constant maps sized to
 * BuildOrchestrator.CurrentContext.Resolution. Each cache getter rebuilds its map, disposing the
 * old one, when that resolution changes. A getter returns the shared map unless asked for a copy,
 * so a shared reference taken before a resolution change is disposed by the next call to that
 * getter. Several helpers derive a square side length as the truncated square root of an array
 * length.
 */
using System;
using DalsaTec.Gaea.Engine;
using System.Numerics;
using System.Collections.Generic;
using ImageMagick;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

internal static class MapConversions
{
    /// <summary>
    /// Shared map filled with ones, kept at the current context resolution by GetOnesMap.
    /// </summary>
    internal static Map OnesMap;

    internal static Map ZerosMap;

    /// <summary>
    /// Shared map filled with 4, built by GetScalarMap when white is false.
    /// </summary>
    internal static Map ScalarMapB;

    /// <summary>
    /// Shared map filled with 2, built by GetScalarMap when white is true.
    /// </summary>
    internal static Map ScalarMapA;

    /// <summary>
    /// The inverse flag does not change values: false returns the cached map itself, which stays
    /// owned by this class, and true returns a copy that the caller owns and may change or dispose.
    /// </summary>
    internal static Map GetOnesMap(bool inverse = false)
    {
        // The cache is rebuilt when it is missing or its resolution differs from the current
        // context, and the old map is disposed first, so a shared reference returned earlier is no
        // longer usable after a resolution change.
        if (OnesMap == null || OnesMap.Resolution != BuildOrchestrator.CurrentContext.Resolution)
        {
            OnesMap?.Dispose();
            OnesMap = Map.Generate(BuildOrchestrator.CurrentContext.Resolution, 1, () => Vector<float>.One);
        }
        if (!inverse)
        {
            return OnesMap;
        }
        return OnesMap.Copy();
    }

    /// <summary>
    /// Same caching and copy rules as GetOnesMap, with zeros.
    /// </summary>
    internal static Map GetZerosMap(bool inverse = false)
    {
        if (ZerosMap == null || ZerosMap.Resolution != BuildOrchestrator.CurrentContext.Resolution)
        {
            ZerosMap?.Dispose();
            ZerosMap = Map.Generate(BuildOrchestrator.CurrentContext.Resolution, 1, () => Vector<float>.Zero);
        }
        if (!inverse)
        {
            return ZerosMap;
        }
        return ZerosMap.Copy();
    }

    /// <summary>
    /// white selects the cache filled with 2 and false selects the one filled with 4; inverse only
    /// chooses between the shared map and a caller-owned copy, as in GetOnesMap.
    /// </summary>
    internal static Map GetScalarMap(bool inverse = false, bool white = true)
    {
        if (white)
        {
            if (ScalarMapA == null || ScalarMapA.Resolution != BuildOrchestrator.CurrentContext.Resolution)
            {
                ScalarMapA?.Dispose();
                ScalarMapA = new Map(BuildOrchestrator.CurrentContext.Resolution, 1);
                ScalarMapA.Clear(2f);
            }
            if (!inverse)
            {
                return ScalarMapA;
            }
            return ScalarMapA.Copy();
        }
        if (ScalarMapB == null || ScalarMapB.Resolution != BuildOrchestrator.CurrentContext.Resolution)
        {
            ScalarMapB?.Dispose();
            ScalarMapB = new Map(BuildOrchestrator.CurrentContext.Resolution, 1);
            ScalarMapB.Clear(4f);
        }
        if (!inverse)
        {
            return ScalarMapB;
        }
        return ScalarMapB.Copy();
    }

    /// <summary>
    /// Disposes the maps in enumeration order; a null element throws NullReferenceException and
    /// stops the loop, so later maps stay undisposed.
    /// </summary>
    internal static void DisposeAll(this IReadOnlyCollection<Map> maps)
    {
        foreach (Map item in maps)
        {
            item.Dispose();
        }
    }

    internal static void DisposeAll(this IEnumerable<Map> maps)
    {
        foreach (Map item in maps)
        {
            item.Dispose();
        }
    }

    /// <summary>
    /// The List and array overloads are more specific than the IEnumerable one, so overload
    /// resolution picks them for those argument types.
    /// </summary>
    internal static void DisposeAll(this List<Map> maps)
    {
        foreach (Map item in maps)
        {
            item.Dispose();
        }
    }

    internal static void DisposeAll(this Map[] maps)
    {
        Map[] array = maps;
        for (int i = 0; i < array.Length; i++)
        {
            array[i].Dispose();
        }
    }

    /// <summary>
    /// A multi-channel map is flattened pixel by pixel with its channels interleaved; a
    /// single-channel map returns its channel values.
    /// </summary>
    internal static float[] ToFlatArray(this Map map)
    {
        if (map.NumberOfChannels > 1)
        {
            return map.ToInterleavedArray();
        }
        return map.ToArray();
    }

    /// <summary>
    /// bpp selects the WPF pixel format (1 Gray8, 3 Rgb24, 4 Bgra32) and sets the stride; for
    /// example 512 pixels wide at bpp 3 gives 1536 bytes per row, so pixels.Data must hold at least
    /// width × height × bpp bytes in that layout.
    /// </summary>
    internal static WriteableBitmap ToWriteableBitmap(this PoolArray<byte> pixels, Resolution resolution, int bpp = 3)
    {
        PixelFormat pixelFormat = bpp switch
        {
            1 => PixelFormats.Gray8,
            3 => PixelFormats.Rgb24,
            4 => PixelFormats.Bgra32,
            _ => throw new NotSupportedException($"Unsupported bpp value: {bpp}"),
        };
        // 96 DPI on both axes keeps one bitmap pixel per device-independent unit.
        WriteableBitmap writeableBitmap = new WriteableBitmap(resolution.X, resolution.Y, 96.0, 96.0, pixelFormat, null);
        int stride = resolution.X * bpp;
        writeableBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, resolution.X, resolution.Y), pixels.Data, stride, 0);
        return writeableBitmap;
    }

    /// <summary>
    /// Encodes a single PNG frame and creates or overwrites the file at path; the stream is closed
    /// when the method returns.
    /// </summary>
    internal static void SavePng(this WriteableBitmap bitmap, string path)
    {
        PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
        pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        pngBitmapEncoder.Save(stream);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Map FromSize(this int resolution, int channels = 1)
    {
        return new Map(GeneralExtensions.ToResolution(resolution), channels);
    }

    /// <summary>
    /// Adds the three maps element by element into a new map, so 0.2, 0.3 and 0.1 give 0.6; there
    /// is no clamping.
    /// </summary>
    internal static Map Combine3(Map Left, Map Middle, Map Right)
    {
        return Map.Generate(Left, Middle, Right, (Vector<float> a, Vector<float> b, Vector<float> c) => a + b + c);
    }

    /// <summary>
    /// Four-input version of Combine3.
    /// </summary>
    internal static Map Combine4(Map Back, Map Left, Map Middle, Map Right)
    {
        return Map.Generate(Back, Left, Middle, Right, (Vector<float> a, Vector<float> b, Vector<float> c, Vector<float> d) => a + b + c + d);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Map FromArray(this float[] array)
    {
        // The whole array becomes the single channel of a square map whose side is the truncated
        // square root of its length, so 65,536 floats give 256 × 256.
        Resolution resolution = GetResolution(array);
        return new Map(resolution, new float[1][] { array });
    }

    internal static Map FromString(this string path, int bitDepth = 0)
    {
        // The file is loaded as floats and read as three interleaved channels; bitDepth 0 takes
        // the side length from the current build definition, as in FromInterleaved.
        return FromInterleaved(MapExport.LoadArray<float>(path), bitDepth, 3);
    }

    /// <summary>
    /// Maps with three or more channels are reduced using only channels 0 to 2, and a two-channel
    /// map gives its first channel; the caller owns the result. An unknown mode returns null.
    /// </summary>
    internal static Map ToGrayscale(this Map map, GrayscaleConversion grayscaleConversionMode = GrayscaleConversion.RedChannel)
    {
        if (map.NumberOfChannels < 3)
        {
            return map.NumberOfChannels == 1 ? map.Copy() : new Map(map[0]);
        }
        // Channels 0, 1 and 2 are each wrapped as a one-channel map for Map.Generate; these
        // temporaries are disposed on return, so every branch builds a new map or copy and never
        // returns one of them.
        Resolution resolution = map.Resolution;
        float[][] leftChannels = new float[1][];
        float[] red = map[0].Data;
        leftChannels[0] = red;
        using Map left = new Map(resolution, leftChannels);
        Resolution resolution2 = map.Resolution;
        float[][] middleChannels = new float[1][];
        float[] green = map[1].Data;
        middleChannels[0] = green;
        using Map middle = new Map(resolution2, middleChannels);
        Resolution resolution3 = map.Resolution;
        float[][] rightChannels = new float[1][];
        float[] blue = map[2].Data;
        rightChannels[0] = blue;
        using Map right = new Map(resolution3, rightChannels);
        Vector<float> divisor = GeneralExtensions.ToVector(3f);
        // For a pixel (1, 0, 0), Average gives 0.333, BT709 gives 0.2126, BT601 gives 0.299 and
        // RedChannel gives 1.
        Map result = grayscaleConversionMode switch
        {
            GrayscaleConversion.Average => Map.Generate(left, middle, right, (Vector<float> a, Vector<float> b, Vector<float> c) => (a + b + c) / divisor),
            GrayscaleConversion.BT709 => Map.Generate(left, middle, right, (Vector<float> a, Vector<float> b, Vector<float> c) => a * GeneralExtensions.ToVector(0.2126f) + b * GeneralExtensions.ToVector(0.7152f) + c * GeneralExtensions.ToVector(0.0722f)),
            GrayscaleConversion.BT601 => Map.Generate(left, middle, right, (Vector<float> a, Vector<float> b, Vector<float> c) => a * GeneralExtensions.ToVector(0.299f) + b * GeneralExtensions.ToVector(0.587f) + c * GeneralExtensions.ToVector(0.114f)),
            GrayscaleConversion.RedChannel => left.Copy(),
            _ => null,
        };
        return result;
    }

    /// <summary>
    /// bitDepth is the side length of a square map: 0 takes BucketSizeWithMargin from the current
    /// build definition, and -1 derives it from the array, so 3 × 512 × 512 floats with 3 channels
    /// give 512.
    /// </summary>
    internal static Map FromInterleaved(this float[] array, int bitDepth = 0, int channels = 3)
    {
        if (bitDepth == 0)
        {
            bitDepth = ProjectSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin;
        }
        if (bitDepth == -1)
        {
            bitDepth = (int)Math.Sqrt((float)array.Length / (float)channels);
        }
        // An array no longer than side squared is read as one channel through FromArray, whose
        // side comes from the array length and not from bitDepth; longer arrays are read as
        // interleaved channels.
        if (array.Length <= GeneralExtensions.Square(bitDepth))
        {
            return array.FromArray();
        }
        return Map.FromInterleavedArray(array, GeneralExtensions.ToResolution(bitDepth), channels);
    }

    /// <summary>
    /// True only for exactly three channels; a four-channel map returns false.
    /// </summary>
    internal static bool IsRgba(this Map map)
    {
        return map.NumberOfChannels == 3;
    }

    internal static Map FromChannel(this Map.Channel Channel)
    {
        return new Map(new Map.Channel[1] { Channel });
    }

    /// <summary>
    /// Behaves like FromArray: one channel, with the side taken from the array length.
    /// </summary>
    internal static Map FromSquareArray(float[] array)
    {
        Resolution resolution = GetResolution(array);
        return new Map(resolution, new float[1][] { array });
    }

    /// <summary>
    /// The side is derived per channel, so 3 × 256 × 256 floats with 3 channels give 256 × 256.
    /// </summary>
    internal static Map FromInterleavedChannels(float[] array, int channels = 3)
    {
        return Map.FromInterleavedArray(array, GetResolution(array, channels), channels);
    }

    internal static Map ReplicateRed(Map map)
    {
        // All three output channels are taken from the source's R channel.
        return new Map(new Map.Channel[3] { map.R, map.R, map.R });
    }

    /// <summary>
    /// The cast truncates, so a length that is not a perfect square loses its remainder; for
    /// example 10 floats give side 3.
    /// </summary>
    internal static Resolution GetResolution(this float[] array, int channels = 1)
    {
        return new Resolution((int)Math.Sqrt((float)array.Length / (float)channels));
    }

    /// <summary>
    /// Same truncated side calculation as GetResolution, returned as an int.
    /// </summary>
    internal static int GetSide(this float[] array, int channels = 1)
    {
        return (int)Math.Sqrt((float)array.Length / (float)channels);
    }

    /// <summary>
    /// Divides the count of equal values in the chosen channel by left width times right height, so
    /// 49,152 matches on two 256 × 256 maps give 0.75.
    /// </summary>
    internal static float Similarity(this Map left, Map right, int channel = 0)
    {
        return (float)CountEqualPixels(left, right, channel) / (float)(left.Resolution.X * right.Resolution.Y);
    }

    /// <summary>
    /// Returns null for a null map; otherwise it allocates area × channels bytes, which the caller
    /// then owns, and fills them with ExtractChannels for one channel or FillChannels for more.
    /// </summary>
    internal static PoolArray<byte> ToPoolBytes(this Map map)
    {
        if (map == null)
        {
            return null;
        }
        PoolArray<byte> poolArray = new PoolArray<byte>(map.Resolution.Area * map.NumberOfChannels);
        if (map.NumberOfChannels == 1)
        {
            LightingBaker.ExtractChannels(map, poolArray);
        }
        else
        {
            LightingBaker.FillChannels(map, poolArray);
        }
        return poolArray;
    }

    internal static int CountEqualPixels(this Map left, Map right, int channel = 0)
    {
        int vectorCount = Vector<float>.Count;
        int x = left.Resolution.X;
        int y = left.Resolution.Y;
        using PoolArray<Vector<int>> poolArray = new PoolArray<Vector<int>>(y);
        // A channel index past the last channel falls back to the last one, so channel 2 on a
        // one-channel map compares channel 0.
        Map.Channel La = left[Math.Min(channel, left.NumberOfChannels - 1)];
        Map.Channel Ra = right[Math.Min(channel, right.NumberOfChannels - 1)];
        // Each row writes only its own slot in poolArray, so rows run in parallel without locking;
        // rows of the right map are read using the left map's width.
        Parallel.For(0, y, delegate(int i)
        {
            Vector<int> matches = new Vector<int>(0);
            Span<float> leftRow = new Span<float>(La.Data, i * x, x);
            Span<float> rightRow = new Span<float>(Ra.Data, i * x, x);
            int column = 0;
            // Full vectors are compared while they fit in the row; the rest of the row is
            // compared one value at a time below.
            while (column + vectorCount <= x)
            {
                Span<float> leftSlice = leftRow.Slice(column, vectorCount);
                Span<float> rightSlice = rightRow.Slice(column, vectorCount);
                Vector<float> leftVector = new Vector<float>(leftSlice);
                Vector<float> rightVector = new Vector<float>(rightSlice);
                matches += Vector.Equals(leftVector, rightVector);
                column += vectorCount;
            }
            // For a 10-pixel row with 8-lane vectors, columns 0 to 7 are compared as one vector
            // and columns 8 and 9 in this loop.
            int tail = 0;
            for (; column < x; column += 1)
            {
                // NaN never compares equal, here or in Vector.Equals, so NaN pixels are never
                // counted as matches.
                if (leftRow[column] == rightRow[column])
                {
                    tail += 1;
                }
            }
            // Vector.Equals gives -1 per matching lane, so the sum is negated to make the count
            // positive. The scalar matches of the row's remainder go into the first lane.
            poolArray[i] = -matches + Vector<int>.Zero.WithElement(0, tail);
        });
        // Row vectors are summed lane by lane, and then the lanes are added to give the total.
        Vector<int> Zero = new Vector<int>(0);
        for (int y2 = 0; y2 < y; y2 += 1)
        {
            Zero += poolArray[y2];
        }
        int Count = 0;
        for (int x2 = 0; x2 < vectorCount; x2 += 1)
        {
            Count += Zero[x2];
        }
        return Count;
    }

    public static BitmapImage ToBitmapImage(this MagickImage image)
    {
        using MemoryStream stream = new MemoryStream();
        // The caller's image has its Format set to BMP as a side effect.
        image.Format = MagickFormat.Bmp;
        image.Write(stream);
        stream.Position = 0L;
        BitmapImage bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        // OnLoad makes EndInit read the whole stream, so the bitmap stays valid after the stream
        // is disposed; Freeze lets it be used from other threads.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.StreamSource = stream;
        bitmapImage.EndInit();
        bitmapImage.Freeze();
        return bitmapImage;
    }

    internal static MagickImage ToMagickImage(this Map map)
    {
        // Starts from a black image of the map's size; the channel count then sets the color space
        // and alpha: 1 gives grayscale without alpha, 4 gives sRGB with alpha, and any other count
        // gives sRGB without alpha.
        MagickImage magickImage = new MagickImage(MagickColors.Black, (uint)map.Resolution.X, (uint)map.Resolution.Y);
        // Scales [0, 1] floats to the quantum range.
        using Map map2 = map * Quantum.Max;
        switch (map.NumberOfChannels)
        {
            case 1:
                magickImage.ColorSpace = ColorSpace.Gray;
                magickImage.ColorType = ColorType.Grayscale;
                magickImage.Alpha(AlphaAction.Remove);
                break;
            case 4:
                magickImage.ColorSpace = ColorSpace.sRGB;
                magickImage.ColorType = ColorType.TrueColor;
                magickImage.Alpha(AlphaAction.Activate);
                break;
            default:
                magickImage.ColorSpace = ColorSpace.sRGB;
                magickImage.ColorType = ColorType.TrueColor;
                magickImage.Alpha(AlphaAction.Remove);
                break;
        }
        using var Pixels = magickImage.GetPixelsUnsafe();
        // Scaled values are interleaved per pixel, clamped to 0..255 and truncated to bytes, so
        // 0.5 scaled by a quantum maximum of 255 gives 127.
        Pixels.SetPixels(Array.ConvertAll(map2.ToInterleavedArray(), v => (byte)Math.Clamp(v, 0f, 255f)));
        return magickImage;
    }

    /// <summary>
    /// dispose decides whether the source image is disposed after its pixels have been read into
    /// the map.
    /// </summary>
    internal static Map FromMagickImage(this MagickImage image, bool dispose = true)
    {
        Map result = null;
        using (var pixelCollection = image.GetPixelsUnsafe())
        {
            // Images with fewer than three channels are switched to grayscale and read as one
            // channel; others have alpha removed and are read as interleaved channels.
            if (image.ChannelCount < 3)
            {
                image.ColorSpace = ColorSpace.Gray;
                image.ColorType = ColorType.Grayscale;
                image.Alpha(AlphaAction.Remove);
                result = new Map(new Resolution((int)image.Width, (int)image.Height), new float[1][] { Array.ConvertAll(pixelCollection.GetValues(), b => (float)b) });
            }
            else
            {
                image.Alpha(AlphaAction.Remove);
                result = Map.FromInterleavedArray(Array.ConvertAll(pixelCollection.ToArray(), b => (float)b), new Resolution((int)image.Width, (int)image.Height), (int)image.ChannelCount);
            }
            if (dispose)
            {
                image.Dispose();
            }
            // Values are divided by Quantum.Max to bring them back to 0..1, and the unscaled map
            // is disposed once the scaled one exists.
            using (var raw = result) result = raw / Quantum.Max;
            return result;
        }
    }

    /// <summary>
    /// Rows run to Resolution.Y and columns to Resolution.X. With ignoreEdges, every zero-valued
    /// pixel is skipped, not only border ones.
    /// </summary>
    internal static Vector3[] ToPointCloud(this Map map, bool elevationAsHeight = false, bool ignoreEdges = true)
    {
        // Capacity covers every pixel; with ignoreEdges, fewer points may be added.
        List<Vector3> points = new List<Vector3>(map.Resolution.Area);
        if (elevationAsHeight)
        {
            // Both coordinates are divided by the width, so on a 512-wide map, column 256 and row
            // 128 become (0.5, 0.25, value).
            float size = map.Resolution.X;
            for (int i = 0; i < map.Resolution.Y; i++)
            {
                for (int j = 0; j < map.Resolution.X; j++)
                {
                    float value = map[j, i];
                    if (!ignoreEdges || value != 0f)
                    {
                        points.Add(new Vector3(j / size, i / size, value));
                    }
                }
            }
        }
        else
        {
            // Without elevationAsHeight, x and y are the raw column and row indices.
            for (int k = 0; k < map.Resolution.Y; k++)
            {
                for (int l = 0; l < map.Resolution.X; l++)
                {
                    float value = map[l, k];
                    if (!ignoreEdges || value != 0f)
                    {
                        points.Add(new Vector3(l, k, value));
                    }
                }
            }
        }
        return points.ToArray();
    }
}
