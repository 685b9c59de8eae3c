/* Map and image conversions the nodes call: the engine holds each twice (MapConversions and MapExtensions), so these point the nodes at MapConversions. */
using DalsaTec.Gaea.Engine;
using ImageMagick;

namespace DalsaTec.Gaea.Nodes;

internal static class MagickMaps
{
    internal static MagickImage ToMagickImage(this Map map) => MapConversions.ToMagickImage(map);

    internal static MagickImage ToMagick(this Map map) => MapConversions.ToMagickImage(map);

    internal static Map ToMap(this MagickImage image, bool dispose = true) => MapConversions.FromMagickImage(image, dispose);

    internal static void DisposeAll(this Map[] maps) => MapConversions.DisposeAll(maps);

    internal static void DisposeAll(this List<Map> maps) => MapConversions.DisposeAll(maps);
}
