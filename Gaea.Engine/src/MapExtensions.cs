/*
 * Supplies helpers around Map: constant maps cached per resolution, disposal of map collections,
 * and conversions between float arrays, WPF bitmaps, Magick.NET images and Maps. It also reduces
 * maps to grayscale and counts equal pixels with SIMD. The four cached maps are static fields
 * shared by every caller and are rebuilt, disposing the old instance, whenever
 * BuildOrchestrator.CurrentContext.Resolution changes. Array-to-map conversions infer a square
 * side from the array length. Image conversions scale between 0..1 map values and the Magick
 * quantum range.
 */
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using ImageMagick;
using DalsaTec.Gaea.Engine;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;
using EngineSession = global::ProjectSession;

internal static partial class MapExtensions
{
    #region Static Maps

    /// <summary>
    /// Shared, lazily created single-channel maps. Callers get these instances directly unless they
    /// ask for a copy, so they must not dispose or write to them. A reference held across a
    /// resolution change points to a disposed map.
    /// </summary>
    internal static Map CachedPrimaryMap;
    internal static Map CachedSecondaryMap;
    internal static Map CachedAltFilledMap;
    internal static Map CachedFilledMap;

    /// <summary>
    /// Returns the all-ones map for the current context resolution, rebuilding it when the
    /// resolution differs. copy = true hands back an independent map the caller owns.
    /// </summary>
    internal static Map GetCachedMap(bool copy = false)
    {
        if (CachedPrimaryMap == null || CachedPrimaryMap.Resolution != BuildOrchestrator.CurrentContext.Resolution)
        {
            CachedPrimaryMap?.Dispose();
            CachedPrimaryMap = Map.Generate(BuildOrchestrator.CurrentContext.Resolution, 1, () => Vector<float>.One);
        }

        return copy ? CachedPrimaryMap.Copy() : CachedPrimaryMap;
    }

    /// <summary>
    /// Same rebuild rule as GetCachedMap, but every element is zero.
    /// </summary>
    internal static Map GetCachedSecondaryMap(bool copy = false)
    {
        if (CachedSecondaryMap == null || CachedSecondaryMap.Resolution != BuildOrchestrator.CurrentContext.Resolution)
        {
            CachedSecondaryMap?.Dispose();
            CachedSecondaryMap = Map.Generate(BuildOrchestrator.CurrentContext.Resolution, 1, () => Vector<float>.Zero);
        }

        return copy ? CachedSecondaryMap.Copy() : CachedSecondaryMap;
    }

    /// <summary>
    /// useZeroOutput picks between two separate caches: true gives CachedFilledMap cleared to 0,
    /// and false gives CachedAltFilledMap cleared to 1. Each is rebuilt on its own when the
    /// resolution changes.
    /// </summary>
    internal static Map GetCachedFilledMap(bool copy = false, bool useZeroOutput = true)
    {
        if (useZeroOutput)
        {
            if (CachedFilledMap == null || CachedFilledMap.Resolution != BuildOrchestrator.CurrentContext.Resolution)
            {
                CachedFilledMap?.Dispose();
                CachedFilledMap = new Map(BuildOrchestrator.CurrentContext.Resolution, 1);
                CachedFilledMap.Clear(0);
            }

            return copy ? CachedFilledMap.Copy() : CachedFilledMap;
        }

        if (CachedAltFilledMap == null || CachedAltFilledMap.Resolution != BuildOrchestrator.CurrentContext.Resolution)
        {
            CachedAltFilledMap?.Dispose();
            CachedAltFilledMap = new Map(BuildOrchestrator.CurrentContext.Resolution, 1);
            CachedAltFilledMap.Clear(1);
        }

        return copy ? CachedAltFilledMap.Copy() : CachedAltFilledMap;
    }

    /// <summary>
    /// Each overload disposes every element in order; a null element stops the loop with
    /// NullReferenceException.
    /// </summary>
    internal static void DisposeAll(this IReadOnlyCollection<Map> maps)
    {
        foreach (var map in maps)
            map.Dispose();
    }

    internal static void DisposeAll(this IEnumerable<Map> maps)
    {
        foreach (var map in maps)
            map.Dispose();
    }

    internal static void DisposeAll(this List<Map> maps)
    {
        foreach (var map in maps)
            map.Dispose();
    }

    internal static void DisposeAll(this Map[] maps)
    {
        for (int i = 0; i < maps.Length; i++)
            maps[i].Dispose();
    }

    /// <summary>
    /// Single-channel maps come back as a plain array; multi-channel maps come back as one array
    /// with the channel values interleaved per pixel.
    /// </summary>
    internal static float[] ToFloatArray(this Map map)
    {
        if (map.NumberOfChannels <= 1) return map.ToArray();
        return map.ToInterleavedArray();
    }

    /// <summary>
    /// The channel count selects the WPF pixel format, so 4-channel data must already be in B, G,
    /// R, A byte order. Any count other than 1, 3 or 4 throws NotSupportedException.
    /// </summary>
    internal static WriteableBitmap ToWriteableBitmap(this PoolArray<byte> poolArray, Resolution resolution, int numChannels = 3)
    {
        PixelFormat pixelFormat;
        switch (numChannels)
        {
            case 1:
                pixelFormat = PixelFormats.Gray8;
                break;
            case 3:
                pixelFormat = PixelFormats.Rgb24;
                break;
            case 4:
                pixelFormat = PixelFormats.Bgra32;
                break;
            default:
                throw new NotSupportedException($"Unsupported number of channels: {numChannels}");
        }

        var bitmap = new WriteableBitmap(resolution.X,
            resolution.Y,
            96,
            96,
            pixelFormat,
            null);

        // Rows are packed with no padding: a 512-wide RGB image has a stride of 1536 bytes, and
        // poolArray.Data must hold at least stride times height bytes.
        var stride = resolution.X * numChannels;
        bitmap.WritePixels(
            new(0, 0, resolution.X, resolution.Y),
            poolArray.Data,
            stride,
            0);

        return bitmap;
    }

    internal static void SaveAsPng(this WriteableBitmap bitmap, string path)
    {
        // Writes a single PNG frame; File.Create overwrites any existing file at path.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var fileStream = File.Create(path))
        {
            encoder.Save(fileStream);
        }
    }
    
    #endregion

    #region Maps

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Map CreateBlankMap(this int resolution, int numChannels = 1)
    {
        var resolution1 = resolution.ToResolution();
        return new Map(resolution1, numChannels);
    }

    internal static Map SumThree(Map a, Map b, Map c)
    {
        return Map.Generate(a, b, c,
            (x, y, z) => x + y + z);
    }

    internal static Map SumFour(Map a, Map b, Map c, Map d)
    {
        return Map.Generate(a, b, c, d,
            (x, y, z, w) => x + y + z + w);
    }

    #endregion

    #region Math Extensions

    /// <summary>
    /// The side is the truncated square root of the length: 1,048,576 floats give 1024, and 1000
    /// floats give 31.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Map ToMap(this float[] array)
    {
        var resolution = GetResolution(array);
        return new Map(resolution, array);
    }

    /// <summary>
    /// Reads the loaded float array as three interleaved channels. The integer argument goes to
    /// ToMapInterleaved as bucketRes, so 0 uses the session bucket size and 2 infers the side from
    /// the array.
    /// </summary>
    internal static Map LoadMap(this string path, int invertChannels = 0)
    {
        return ToMapInterleaved(ExportHelpers.LoadArray<float>(path), invertChannels, 3);
    }

    /// <summary>
    /// Converts the <see cref="Map"/> into a grayscale.
    /// </summary>
    /// <param name="map"></param>
    /// <param name="conversion"></param>
    internal static Map ToGrayscale(
        this Map map,
        GrayscaleConversion conversion = GrayscaleConversion.RedChannel)
    {
        var oneOverThree = new Vector<float>(1f / 3f);

        // A single-channel map is returned as a copy whatever the conversion, and a two-channel
        // map as a copy of its first channel, so the caller owns the result.
        if (map.NumberOfChannels < 3)
            return map.NumberOfChannels == 1 ? map.Copy() : new Map(map[0]);

        // Wraps channels 0, 1 and 2 as single-channel maps for Map.Generate, so at least three
        // channels are needed here. These wrappers are disposed on return, which is why the
        // RedChannel case returns a copy rather than rChannel itself.
        using var rChannel = new Map(map.Resolution, map[0].Data);
        using var gChannel = new Map(map.Resolution, map[1].Data);
        using var bChannel = new Map(map.Resolution, map[2].Data);

        // Average divides the sum by three, so (0.3, 0.6, 0.9) gives 0.6. The BT709 and BT601
        // weights each add up to about 1, which keeps results in the input range. An unlisted
        // conversion value yields null.
        return conversion switch
        {
            GrayscaleConversion.Average => Map.Generate(rChannel,
                gChannel, bChannel,
                (r, g, b) => (r + g + b) * oneOverThree),

            GrayscaleConversion.BT709 => Map.Generate(
                rChannel,
                gChannel,
                bChannel,
                (r, g, b) => r * new Vector<float>(0.2126f) + g * new Vector<float>(0.7152f) +
                             b * new Vector<float>(0.0722f)),

            GrayscaleConversion.BT601 => Map.Generate(
                rChannel,
                gChannel,
                bChannel,
                (r, g, b) => new Vector<float>(0.2989f) * r + new Vector<float>(0.5870f) * g +
                             new Vector<float>(0.1140f) * b),

            GrayscaleConversion.RedChannel => rChannel.Copy(),
            _ => null
        };
    }

    /// <summary>
    /// bucketRes 0 falls back to the session's bucket size with margin, and 2 derives the side from
    /// the length divided by numChannels. An array no longer than bucketRes squared is read as one
    /// channel: with bucketRes 512, 262,144 floats give one channel, while 786,432 floats give
    /// three interleaved channels.
    /// </summary>
    internal static Map ToMapInterleaved(this float[] arr, int bucketRes = 0, int numChannels = 3)
    {
        if (bucketRes == 0) bucketRes = EngineSession.CurrentBuildDefinition.Sizing.BucketSizeWithMargin;

        if (bucketRes == 2) bucketRes = (int)Math.Sqrt(arr.Length / (float)numChannels);

        if (arr.Length <= bucketRes * bucketRes) return arr.ToMap();

        return Map.FromInterleavedArray(arr, bucketRes.ToResolution(), numChannels);
    }

    /// <summary>
    /// True only for exactly three channels; a four-channel map returns false.
    /// </summary>
    internal static bool IsRgba(this Map map)
    {
        return map.NumberOfChannels == 3;
    }

    internal static Map ToSingleChannelMap(this Map.Channel channel)
    {
        return new Map(channel);
    }

    internal static Map ToMapSquare(float[] array)
    {
        var resolution = GetResolution(array);
        return new Map(resolution, array);
    }

    /// <summary>
    /// The side comes from the length divided by numChannels, so 786,432 floats with 3 channels
    /// give 512 per side.
    /// </summary>
    internal static Map ToMapInterleavedWithChannels(float[] arr, int numChannels = 3)
    {
        return Map.FromInterleavedArray(arr, GetResolution(arr, numChannels), numChannels);
    }

    /// <summary>
    /// Builds a three-channel map whose channels all come from map.R, giving a grey RGB view of the
    /// red channel.
    /// </summary>
    internal static Map ReplicateRedChannel(Map map)
    {
        return new Map(map.R, map.R, map.R);
    }

    internal static Resolution GetResolution(this float[] array, int numChannels = 1)
    {
        var size = (int)Math.Sqrt(array.Length / (float)numChannels);
        return new Resolution(size);
    }

    internal static int GetSide(this float[] array, int numChannels = 1)
    {
        var size = (int)Math.Sqrt(array.Length / (float)numChannels);
        return size;
    }

    /// <summary>
    /// Fraction of pixels that are exactly equal in the chosen channel: 524,288 equal pixels on
    /// 1024 by 1024 maps give 0.5. The denominator uses a's width and b's height, which equals the
    /// pixel count when both maps are the same square size.
    /// </summary>
    internal static float ComputeMatchRatio(this Map a, Map b, int channel = 0)
    {
        var cov = CountEqualPixels(a, b, channel);
        return cov / (float)(a.Resolution.X * b.Resolution.Y);
    }

    /// <summary>
    /// Returns null for a null map. Otherwise it allocates area times channel count bytes and fills
    /// them through LightingProcessor: DecodeMapFromBytes for one channel, EncodeMapToBytes
    /// otherwise. The returned PoolArray belongs to the caller.
    /// </summary>
    // Names the editor's renderers use for the engine's map operations
    internal static PoolArray<byte> ToPoolArray(this Map map) => ToPoolBytes(map);

    internal static Map ToRgb(this Map map) => new Map(map.Resolution, map.ToArray(), map.ToArray(), map.ToArray());

    internal static Map Equalize(this Map map) => map.HistogramFixing();

    // Thickens a sparse mask: each value becomes the largest of its own and its 8 neighbours' values times density, at most 1.
    internal static Map Densify(Map map, float density)
    {
        var result = map.Copy();
        int w = map.Resolution.X, h = map.Resolution.Y;
        float[] src = map.Data, dst = result.Data;
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float m = src[y * w + x];
                for (int j = Math.Max(0, y - 1); j <= Math.Min(h - 1, y + 1); j++)
                    for (int i = Math.Max(0, x - 1); i <= Math.Min(w - 1, x + 1); i++)
                        m = MathF.Max(m, src[j * w + i] * density);
                dst[y * w + x] = MathF.Min(1f, m);
            }
        });
        return result;
    }

    internal static Map Normalize(this Map map) => MapFlip.AutoLevels(map);

    internal static Map FlipVertical(Map map) => Adjustments.FlipY(map);

    internal static Map Clut(this Map map, Color[] colors) => DalsaTec.Gaea.Engine.Processing.Cluter.ApplyColorRamp(map, colors);

    internal static Map Clut(this Map map, Vector3[] palette) => DalsaTec.Gaea.Engine.Processing.Cluter.ApplyPaletteMap(map, palette);

    internal static void Minimum(this Map map, out float min, out float max) => MapFlip.GetExtents(map, out max, out min);

    internal static PoolArray<byte> ToPoolBytes(this Map map)
    {
        if (map == null) return null;

        var arr = new PoolArray<byte>(map.Resolution.Area * map.NumberOfChannels);

        if (map.NumberOfChannels == 1)
            LightingProcessor.DecodeMapFromBytes(map, arr);
        else
            LightingProcessor.EncodeMapToBytes(map, arr);

        return arr;
    }

    /// <summary>
    /// Rows are compared in parallel, and each writes only its own slot of parallelSumBuffer, so no
    /// locking is needed. The slots are summed afterwards on one thread.
    /// </summary>
    internal static int CountEqualPixels(this Map a, Map b, int channel = 0)
    {
        var localLanes = Vector<float>.Count;
        var width = a.Resolution.X;
        var height = a.Resolution.Y;
        var parallelSumBuffer = new PoolArray<Vector<int>>(height);
        try
        {
            // A channel index past the last channel is clamped to the last one, so channel 2 on a
            // single-channel map compares channel 0.
            var t = a[Math.Min(channel, a.NumberOfChannels - 1)];
            var t1 = b[Math.Min(channel, b.NumberOfChannels - 1)];

            Parallel.For(0, height, y =>
            {
                var perRowMatchesVector = new Vector<int>(0);

                var rowA = new Span<float>(t.Data, y * width, width);
                var rowB = new Span<float>(t1.Data, y * width, width);

                var x = 0;
                // Steps a full vector at a time while one fits in the row; the rest of the row is
                // compared one value at a time below. b must be at least as large as a.
                while (x + localLanes <= width)
                {
                    var spanA = rowA.Slice(x, localLanes);
                    var spanB = rowB.Slice(x, localLanes);

                    var vecA = new Vector<float>(spanA);
                    var vecB = new Vector<float>(spanB);

                    // Vector.Equals sets a lane to -1 where the floats match and 0 otherwise, so
                    // this sum counts matches as negative numbers.
                    perRowMatchesVector += Vector.Equals(vecA, vecB);

                    x += localLanes;
                }

                var tail = 0;
                for (; x < width; x += 1)
                {
                    if (rowA[x] == rowB[x])
                        tail += 1;
                }

                // Negation makes the counts positive: with 8 lanes and a fully matching 16-wide
                // row, each lane holds -2 and is stored as 2. The remainder's matches go into the
                // first lane.
                parallelSumBuffer[y] = -perRowMatchesVector + Vector<int>.Zero.WithElement(0, tail);
            });

            var laneAccumulator = new Vector<int>(0);
            for (var y = 0; y < height; y += 1)
            {
                laneAccumulator += parallelSumBuffer[y];
            }

            var totalEqual = 0;

            // Adds the lanes together; in the example above, 8 lanes of 2 give 16 for that row.
            for (var i = 0; i < localLanes; i += 1)
            {
                totalEqual += laneAccumulator[i];
            }

            return totalEqual;
        }
        finally
        {
            // The pooled buffer is disposed even when a row throws.
            parallelSumBuffer?.Dispose();
        }
    }

    #endregion

    #region Image Magick

    /// <summary>
    /// Switches magickImage's format to PNG as a side effect and encodes it into memory. OnLoad
    /// makes EndInit read the whole stream, so disposing the stream on return does not affect the
    /// bitmap. Freeze lets the bitmap be used from other threads.
    /// </summary>
    public static BitmapImage ToBitmapImage(this MagickImage magickImage)
    {
        using var memoryStream = new MemoryStream();
        magickImage.Format = MagickFormat.Png;
        magickImage.Write(memoryStream);
        memoryStream.Position = 0;

        var bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.StreamSource = memoryStream;
        bitmapImage.EndInit();
        bitmapImage.Freeze();

        return bitmapImage;
    }

    internal static MagickImage ToMagickImage(this Map map)
    {
        var image = new MagickImage(MagickColors.Black, (uint)map.Resolution.X, (uint)map.Resolution.Y);
        // Scales 0..1 map values up to the Magick quantum range, so 0.5 becomes half of
        // Quantum.Max.
        using var newMap = map * Quantum.Max;
        // One channel yields a grayscale image without alpha, four yield an sRGB image with alpha,
        // and any other count yields an sRGB image without alpha.
        switch (map.NumberOfChannels)
        {
            case 1:
                image.ColorSpace = ColorSpace.Gray;
                image.ColorType = ColorType.Grayscale;
                image.Alpha(AlphaAction.Remove);
                break;
            case 4:
                image.ColorSpace = ColorSpace.sRGB;
                image.ColorType = ColorType.TrueColor;
                image.Alpha(AlphaAction.Activate);
                break;
            default:
                image.ColorSpace = ColorSpace.sRGB;
                image.ColorType = ColorType.TrueColor;
                image.Alpha(AlphaAction.Remove);
                break;
        }

        using var pixels = image.GetPixelsUnsafe();
        pixels.SetPixels(Array.ConvertAll(newMap.ToInterleavedArray(), v => (byte)Math.Clamp(v, 0f, 255f)));
        return image;
    }

    /// <summary>
    /// With disposeImage left true, the caller's image is disposed here and must not be used
    /// afterwards.
    /// </summary>
    internal static Map FromMagickImage(this MagickImage image, bool disposeImage = true)
    {
        Map finalMap = null;

        using var pixels = image.GetPixelsUnsafe();

        // Images with fewer than three channels become a single-channel map. Otherwise the pixel
        // array is read as ChannelCount interleaved channels.
        if (image.ChannelCount < 3)
        {
            image.ColorSpace = ColorSpace.Gray;
            image.ColorType = ColorType.Grayscale;
            image.Alpha(AlphaAction.Remove);
            finalMap = new Map(new Resolution((int)image.Width, (int)image.Height), Array.ConvertAll(pixels.GetValues(), b => (float)b));
        }
        else
        {
            image.Alpha(AlphaAction.Remove);
            finalMap = Map.FromInterleavedArray(Array.ConvertAll(pixels.ToArray(), b => (float)b), new Resolution((int)image.Width, (int)image.Height), (int)image.ChannelCount);
        }
        
        if (disposeImage) image.Dispose();

        // Divides back from the quantum range so values land in 0..1, undoing the scaling in
        // ToMagickImage.
        using (var raw = finalMap) finalMap = raw / Quantum.Max;
        return finalMap;
    }

    #endregion

    /// <summary>
    /// Emits one point per pixel, skipping cells that are exactly zero when ignoreZero is set. With
    /// swap, the first two coordinates are divided by the width, so on a 512 map index 256 becomes
    /// 0.5; without it they stay as raw indices.
    /// </summary>
    internal static Vector3[] ToPointArray(this Map map, bool swap = false, bool ignoreZero = true)
    {
        var vvs = new List<Vector3>(map.Resolution.Area);
        if (swap)
        {
            var mapSize = (float)map.Resolution.X;

            for (var i = 0; i < map.Resolution.Y; i += 1)
            {
                for (var j = 0; j < map.Resolution.X; j += 1)
                {
                    var cell = map[j, i];
                    if (ignoreZero && cell == 0) continue;

                    vvs.Add(new Vector3(
                        j / mapSize,
                        i / mapSize,
                        cell));
                }
            }
        }
        else
        {
            for (var i = 0; i < map.Resolution.Y; i += 1)
            {
                for (var j = 0; j < map.Resolution.X; j += 1)
                {
                    var cell = map[j, i];
                    if (ignoreZero && cell == 0) continue;

                    vvs.Add(new Vector3(j,
                        i,
                        cell));
                }
            }
        }

        return vvs.ToArray();
    }
}
