/*
 * Declares two option sets for colour and texture sources, whose defaults are Constant and Blobs,
 * each at value 0.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
namespace DalsaTec.Gaea.Nodes.Fx.Colors
{
    public enum ColorSourceType
    {
        Constant,
        Gradient,
        CLUT,
        Lookup,
        Bitmap,
    }
    public enum TextureSourceType
    {
        Blobs,
        Regions,
        Natural,
        Peaks,
        Custom
    }
}
