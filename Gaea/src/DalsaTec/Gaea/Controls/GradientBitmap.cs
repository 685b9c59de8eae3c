/*
 * Turns a 512-stop gradient into a frozen WPF bitmap one pixel tall, or into an image brush that
 * stretches it. The Byte3 overload packs the stops into an R,G,B byte array and passes it to the
 * byte overload. The byte overload checks the length before it builds the bitmap, and CreateBrush
 * wraps that bitmap.
 */
using DalsaTec.Gaea.Engine.Fx;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalsaTec.Gaea.Controls;

public static class GradientBitmap
{
    public const int StopCount = 512;
    private const int BytesPerPixel = 3;

    public static BitmapSource Create(byte[] rgb)
    {
        ArgumentNullException.ThrowIfNull(rgb);

        var expected = StopCount * BytesPerPixel;
        if (rgb.Length != expected) throw new ArgumentException($"Expected {expected} RGB bytes, but received {rgb.Length}.", nameof(rgb));

        // The stride is one row of 512 × 3 = 1536 bytes. Freezing makes the bitmap immutable, so
        // it can be shared across threads.
        var bitmap = BitmapSource.Create( StopCount, 1, 96, 96, PixelFormats.Rgb24, null, rgb, StopCount * BytesPerPixel);
        bitmap.Freeze();
        return bitmap;
    }

    public static ImageBrush CreateBrush(byte[] rgb)
    {
        var brush = new ImageBrush(Create(rgb))
        {
            Stretch = Stretch.Fill,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Center
        };
        brush.Freeze();
        return brush;
    }

    public static BitmapSource Create(Byte3[] gradient)
    {
        ArgumentNullException.ThrowIfNull(gradient);
        if (gradient.Length != StopCount) throw new ArgumentException($"Expected {StopCount} stops, but received {gradient.Length}.", nameof(gradient));

        // The array can start uninitialized because the loop below writes every one of its 1536
        // bytes, three per stop.
        var rgb = GC.AllocateUninitializedArray<byte>(StopCount * BytesPerPixel);
        var index = 0;
        for (var i = 0; i < gradient.Length; i++)
        {
            var color = gradient[i];
            rgb[index++] = color.R;
            rgb[index++] = color.G;
            rgb[index++] = color.B;
        }

        return Create(rgb);
    }
}
