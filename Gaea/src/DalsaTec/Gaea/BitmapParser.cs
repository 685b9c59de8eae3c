/*
 * Reads an image file with Magick.NET into a list of pixel rows, top to bottom, with one Byte3
 * array per row sized to the image width.
 */
using ImageMagick;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

static class BitmapParser
{
    public static List<Byte3[]> ParsePNGRows(string filePath)
    {
        using var image = new MagickImage(filePath);
        var result = new List<Byte3[]>((int)image.Height);
        using var x = image.GetPixelsUnsafe();
        for (var y = 0; y < image.Height; y++)
        {
            var color = new Byte3[image.Width];
            for (var i = 0; i < image.Width; i++)
            {
                var xy = x[i, y];
                var hexStr = xy.ToColor().ToByteArray();
                // Only the first three bytes of each color are kept; any later byte is dropped.
                color[i] =new Byte3(hexStr[0], hexStr[1], hexStr[2]);
            }

            result.Add(color);
        }

        return result;
    }
}
