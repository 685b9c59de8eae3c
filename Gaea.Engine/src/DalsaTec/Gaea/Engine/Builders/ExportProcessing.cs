/*
 * Two export enums: whole terrain or region, and the direct, tiled or hybrid processing path, with
 * Auto at 0 as the default.
 */
namespace DalsaTec.Gaea.Engine.Builders;

public enum ExportAreaMode
{
    WholeTerrain,
    Region
}

public enum ExportProcessingMode
{
    Auto,
    Direct,
    FastTiled,
    BalancedTiled,
    HighQualityTiled,
    Conventional,
    HybridQuarter,
    HybridSingle,
    HybridSixteenth,
}
