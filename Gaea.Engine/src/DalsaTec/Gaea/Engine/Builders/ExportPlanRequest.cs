/*
 * Holds the settings for one export request: resolution, area name (which defaults to "export"),
 * output and processing modes, and blend, with an optional tile size and overlap that may be left
 * unset.
 */
using DalsaTec.Gaea.Engine.Common;

namespace DalsaTec.Gaea.Engine.Builders
{
    public sealed class ExportPlanRequest
    {
        public int    Resolution     { get; init; }
        public string AreaName       { get; init; } = "export";
        public ExportOutputMode      OutputMode     { get; init; }
        public ExportProcessingMode  ProcessingMode { get; init; }
        public int?  TileSize        { get; init; }
        public double Blend          { get; init; }
        public int?  Overlap         { get; init; }
    }
}
