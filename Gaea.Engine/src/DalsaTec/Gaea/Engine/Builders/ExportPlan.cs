/*
 * Fixed description of an export's tiling choices, covering modes, resolution, bucket and tile
 * sizes and counts, blend, overlap, allowed tile sizes and messages. Every property is init-only,
 * so a plan cannot change after its initializer.
 */
using System.Collections.Generic;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Builders;

public sealed class ExportPlan
{
    /// <summary>
    /// Pixel limits exposed to callers; the class itself never enforces them.
    /// </summary>
    public const int MaxSingleImageResolution = 16384;

    public const int MinTileResolution = 64;

    public ExportPlanRequest Request { get; init; }

    public ExportOutputMode OutputMode { get; init; }

    public ExportProcessingMode ProcessingMode { get; init; }

    public ExportExecutionMode ExecutionMode { get; init; }

    public bool SingleImageAllowed { get; init; }

    public bool DirectProcessingAllowed { get; init; }

    public int Resolution { get; init; }

    public int BucketSize { get; init; }

    public int TileSize { get; init; }

    public double Blend { get; init; }

    public int OverlapPixels { get; init; }

    public int BucketsPerSide { get; init; }

    public int BucketCount { get; init; }

    public int TilesPerSide { get; init; }

    public int TileCount { get; init; }

    public int TilesPerBucketSide { get; init; }

    public int TilesPerBucket { get; init; }

    public IReadOnlyList<int> ValidTileSizes { get; init; }

    public IReadOnlyList<string> Messages { get; init; }
}
