/*
 * How an export writes its result, as one image or as tiles, numbered 0 to 3.
 */
namespace DalsaTec.Gaea.Engine.Builders;

public enum ExportOutputMode
{
    SingleImage,
    ImageTiles,
    Tiled,
    TileExport,
}
