// ImageUtils: turns the viewport's captured pixels into an image and writes it as PNG.
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class ImageUtils
{
    /// <summary>The pixels (rows of RGB, or BGRA when 4 channels) as a frozen bitmap.</summary>
    internal static BitmapSource ToImage(PoolArray<byte> pixels, Resolution resolution, int channels)
    {
        var format = channels == 4 ? PixelFormats.Bgra32 : PixelFormats.Rgb24;
        var image = BitmapSource.Create(resolution.X, resolution.Y, 96, 96, format, null, pixels.Data, resolution.X * channels);
        image.Freeze();
        return image;
    }

    internal static void Save(BitmapSource image, string filename)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(filename);
        encoder.Save(stream);
    }
}
