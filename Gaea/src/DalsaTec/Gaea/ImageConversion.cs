// ImageConversion: the viewport's colour bytes as grey, for the flat view.
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea;

internal static class ImageConversion
{
    /// <summary>
    /// The RGB bytes (3 per pixel) with each pixel's luminance (Rec. 709 weights, computed in 16 bits) in all three
    /// channels; a new buffer of the same length.
    /// </summary>
    internal static PoolArray<byte> ToGray16(PoolArray<byte> rgb)
    {
        var grey = new PoolArray<byte>(rgb.Length);
        for (int i = 0; i + 2 < rgb.Length; i += 3)
        {
            byte g = (byte)((rgb[i] * 13933 + rgb[i + 1] * 46871 + rgb[i + 2] * 4732) >> 16);
            grey[i] = grey[i + 1] = grey[i + 2] = g;
        }
        return grey;
    }
}
