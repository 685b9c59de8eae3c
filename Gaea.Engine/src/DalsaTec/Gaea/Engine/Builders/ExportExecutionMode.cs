/*
 * Export execution modes; after the two bit values, BucketTiled, Direct and Tiled keep counting at
 * 3, 4 and 5.
 */
namespace DalsaTec.Gaea.Engine.Builders;

public enum ExportExecutionMode
{
    DirectSingleImage = 0,
    SliceAfterExport = 1 << 0,
    TiledProcessing = 1 << 1,
    BucketTiled,
    Direct,
    Tiled,
}
