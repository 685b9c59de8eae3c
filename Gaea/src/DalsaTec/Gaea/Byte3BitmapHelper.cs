/*
 * Builds frozen 512×1 RGB24 WPF bitmaps from either Byte3 pixels or packed RGB bytes, and rejects
 * any other length; freezing makes each result immutable and usable from other threads.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

/// <summary>
/// Converts a row of Byte3 pixels into a frozen single-row RGB24 WPF bitmap.
/// </summary>
internal static class Byte3BitmapHelper
{
    private const int Width = 512;
    private const int BytesPerPixel = 3;
    /// <summary>
    /// Serves as both buffer size and stride: 512 pixels × 3 bytes = 1536 bytes for the single row.
    /// </summary>
    private const int ByteCount = Width * BytesPerPixel;

    public static BitmapSource CreateBitmapSource(Byte3[] colors)
    {
        ArgumentNullException.ThrowIfNull(colors);
        if (colors.Length != Width)
            throw new ArgumentException($"Expected {Width} colors, received {colors.Length}.", nameof(colors));

        // The loop below writes every byte, so the buffer needs no zeroing.
        var bytes = GC.AllocateUninitializedArray<byte>(ByteCount, pinned: false);
        var offset = 0;
        var length = colors.Length;
        for (var i = 0; i < length; i++)
        {
            var color = colors[i];
            // Bytes are written in R, G, B order to match PixelFormats.Rgb24.
            bytes[offset++] = color.R;
            bytes[offset++] = color.G;
            bytes[offset++] = color.B;
        }

        var bitmap = BitmapSource.Create(
            Width,
            1,
            96,
            96,
            PixelFormats.Rgb24,
            null,
            bytes,
            ByteCount);
        bitmap.Freeze();
        return bitmap;
    }

    public static BitmapSource CreateBitmapSource(ReadOnlySpan<byte> rgb)
    {
        if (rgb.Length != ByteCount)
            throw new ArgumentException($"Expected {ByteCount} bytes, received {rgb.Length}.", nameof(rgb));

        // BitmapSource.Create takes an array, so the span is copied first.
        var bytes = rgb.ToArray();
        var bitmap = BitmapSource.Create(
            Width,
            1,
            96,
            96,
            PixelFormats.Rgb24,
            null,
            bytes,
            ByteCount);
        bitmap.Freeze();
        return bitmap;
    }
}
