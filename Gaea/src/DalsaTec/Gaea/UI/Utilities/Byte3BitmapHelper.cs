/*
 * Turns an array of Byte3 values into one 64-by-1 Rgb48 bitmap, for example a gradient strip:
 * CreateInterleavedArray joins each element's interleaved bytes, and
 * CreateBitmapSourceFromInterleavedArray wraps the resulting bytes.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Utilities;

internal static class Byte3BitmapHelper
{
    internal static byte[] CreateInterleavedArray(Byte3[] array)
    {
        var list = new List<byte>(array.Length * 6);
        for (var i = 0; i < array.Length; i++)
        {
            list.AddRange(array[i].GetInterleaved());
        }

        return list.ToArray();
    }

    public static BitmapSource CreateBitmapSourceFromInterleavedArray(byte[] interleavedArray)
    {
        // Rgb48 uses 6 bytes per pixel, so one 64-pixel row has a stride of 384 bytes and the
        // buffer must hold at least that many.
        return BitmapSource.Create(64, 1, 96.0, 96.0, PixelFormats.Rgb48, null, interleavedArray, 64 * 6);
    }
}
