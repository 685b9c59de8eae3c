/*
 * Export file formats fixed at 0 to 14. Each Description attribute gives the display label with
 * bit depth and extension.
 */
using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.IO
{
    /// <summary>
    /// Supported file formats for exporting.
    /// </summary>
    [Serializable]
    public enum FileFormats : Int32
    {
        [Description(@"Gaea Pure Raw (.graw)")]
        GaeaRaw = 0,
        /// <summary>
        /// HalfRaw and HalfRaw16 are both labelled 16-bit half and differ only in extension, .raw
        /// versus .r16. The Ushort and Float pairs follow the same pattern.
        /// </summary>
        [Description(@"Half Raw 16-bit (.raw)")]
        HalfRaw = 1,
        [Description(@"Half Raw 16-bit (.r16)")]
        HalfRaw16 = 2,
        [Description(@"Ushort Raw 16-bit (.raw)")]
        UshortRaw = 3,
        [Description(@"Ushort Raw 16-bit (.r16)")]
        UshortRaw16 = 4,
        [Description(@"Float Raw 32-bit (.raw)")]
        FloatRaw = 5,
        [Description(@"Float Raw 32-bit (.r32)")]
        FloatRaw32 = 6,
        [Description(@"JPEG 8-bit (.jpg)")]
        JPEG = 7,
        [Description(@"PNG 8-bit (.png)")]
        PNG8 = 8,
        [Description(@"PNG 16-bit (.png)")]
        PNG16 = 9,
        [Description(@"PNG 64-bit (.png)")]
        PNG64 = 10,
        [Description(@"TIFF 8-bit (.tif)")]
        TIFF8 = 11,
        [Description(@"TIFF 16-bit (.tif)")]
        TIFF16 = 12,
        [Description(@"TIFF 32-bit (.tif)")]
        TIFF32 = 13,
        [Description(@"OpenEXR 32-bit (.exr)")]
        EXR = 14,
    }
}
