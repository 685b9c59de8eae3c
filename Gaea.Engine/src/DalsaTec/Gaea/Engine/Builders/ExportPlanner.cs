/*
 * Turns export settings into a resolved plan without running an export. `CreateExportPlan` reads a
 * `BuildDefinition` through the `Get*` helpers, fills an `ExportPlanRequest` and passes it to
 * `Create`. `Create` first downgrades requests that exceed the resolution limit. It then resolves
 * the execution mode, then the bucket size, and from the bucket size the valid tile sizes and the
 * chosen tile size. Bucket and tile counts and the user messages are all worked out from those
 * resolved values rather than from the raw request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine.Fx;
using EngineSession = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Builders;

/// <summary>
/// Resolves export settings into execution mode, processing mode, bucket geometry and tile geometry.
/// </summary>
public static class ExportPlanner
{
    /// <summary>
    /// 16384 pixels per side; this gates both single-image output and direct processing, and caps
    /// the bucket size in Direct mode.
    /// </summary>
    private const int SingleImageResolutionLimit = 16 * 1024;
    /// <summary>
    /// Tile sizes must be strictly greater than this, so 64 itself never appears in the valid list.
    /// </summary>
    private const int MinimumTileSize = 64;

    /// <summary>
    /// Creates an export plan without changing the current build definition.
    /// </summary>
    /// <param name="request">The requested export settings.</param>
    /// <returns>A resolved export plan.</returns>
    public static ExportPlan Create(ExportPlanRequest request)
    {
        var resolution = request.Resolution;
        var singleImageAllowed = resolution <= SingleImageResolutionLimit;
        var directProcessingAllowed = singleImageAllowed;

        var outputMode = request.OutputMode;
        var processingMode = request.ProcessingMode;

        // For example, a 32768 request for SingleImage becomes Tiled, and Direct processing at
        // that size becomes Auto.
        if (!singleImageAllowed && outputMode == ExportOutputMode.SingleImage)
        {
            outputMode = ExportOutputMode.Tiled;
        }

        if (!directProcessingAllowed && processingMode == ExportProcessingMode.Direct)
        {
            processingMode = ExportProcessingMode.Auto;
        }

        // This must run after the downgrades above, because it reads the adjusted output and
        // processing modes.
        var executionMode = ResolveExecutionMode(resolution, outputMode, processingMode);

        var bucketSize = ResolveBucketSize(resolution, outputMode, processingMode);
        var validTileSizes = CreateValidTileSizes(resolution, bucketSize);

        // A manual size that is not in the generated list is replaced below by the first, largest,
        // valid size.
        var tileSize = request.TileSize ?? validTileSizes.FirstOrDefault();

        if (!validTileSizes.Contains(tileSize))
        {
            tileSize = validTileSizes.FirstOrDefault();
        }

        // When the valid list is empty, `FirstOrDefault` gives 0. For example, a 256 single image
        // gives a value of 64 after quartering, so no size is added, and the tile falls back to
        // 256.
        if (tileSize <= 0)
        {
            tileSize = Math.Min(bucketSize, resolution);
        }

        var blend = Math.Clamp(request.Blend, 0d, 1d);
        var overlapPixels = request.Overlap ?? 0;

        // Buckets are counted per side only in BucketTiled execution. For example, 32768 / 5461
        // rounds up to 7 per side, which gives 49 buckets.
        var bucketCount = outputMode == ExportOutputMode.Tiled && executionMode == ExportExecutionMode.BucketTiled
            ? (int)Math.Ceiling(resolution / (double)bucketSize)
            : 1;

        var tileCount = outputMode == ExportOutputMode.Tiled
            ? (int)Math.Ceiling(resolution / (double)tileSize)
            : 1;

        // With bucket 2048 and tile 512 this gives 4 per side and 16 tiles per bucket. Non-tiled
        // output always reports 1.
        var tilesPerBucketSide = outputMode == ExportOutputMode.Tiled
            ? (int)Math.Ceiling(bucketSize / (double)tileSize)
            : 1;

        return new ExportPlan
        {
            Request = request,

            OutputMode = outputMode,
            ProcessingMode = processingMode,
            ExecutionMode = executionMode,

            SingleImageAllowed = singleImageAllowed,
            DirectProcessingAllowed = directProcessingAllowed,

            Resolution = resolution,

            BucketSize = bucketSize,
            TileSize = tileSize,

            Blend = blend,
            OverlapPixels = overlapPixels,

            BucketsPerSide = bucketCount,
            BucketCount = bucketCount * bucketCount,

            TilesPerSide = tileCount,
            TileCount = tileCount * tileCount,

            TilesPerBucketSide = tilesPerBucketSide,
            TilesPerBucket = tilesPerBucketSide * tilesPerBucketSide,

            ValidTileSizes = validTileSizes,
            Messages = GetMessages(resolution, outputMode, executionMode)
        };
    }

    /// <summary>
    /// SingleImage output always runs Direct. Tiled output within the limit, under Auto or Direct,
    /// runs Tiled. Everything else, including any explicit tiled processing mode, runs BucketTiled.
    /// </summary>
    private static ExportExecutionMode ResolveExecutionMode(
        int resolution,
        ExportOutputMode outputMode,
        ExportProcessingMode processingMode)
    {
        if (outputMode == ExportOutputMode.SingleImage)
        {
            return ExportExecutionMode.Direct;
        }

        if (resolution <= SingleImageResolutionLimit
            && processingMode is ExportProcessingMode.Auto or ExportProcessingMode.Direct)
        {
            return ExportExecutionMode.Tiled;
        }

        return ExportExecutionMode.BucketTiled;
    }

    /// <summary>
    /// Single images use the whole resolution as one bucket. Otherwise the bucket is a quarter of
    /// the resolution, capped per mode. The integer caps are 16384/3 = 5461 and 16384/6 = 2730.
    /// </summary>
    private static int ResolveBucketSize(
        int resolution,
        ExportOutputMode outputMode,
        ExportProcessingMode processingMode)
    {
        if (outputMode == ExportOutputMode.SingleImage)
        {
            return resolution;
        }

        var quarterResolution = resolution / 4;

        return processingMode switch
        {
            ExportProcessingMode.Direct =>
                Math.Min(quarterResolution, SingleImageResolutionLimit),

            ExportProcessingMode.FastTiled =>
                Math.Min(quarterResolution, 16 * 1024 / 3),

            ExportProcessingMode.BalancedTiled =>
                Math.Min(quarterResolution, 16 * 1024 / 6),

            ExportProcessingMode.HighQualityTiled =>
                Math.Min(quarterResolution, 4096),

            ExportProcessingMode.Auto =>
                resolution <= SingleImageResolutionLimit
                    ? quarterResolution
                    : resolution <= 16 * 1024 * 5
                        ? Math.Min(quarterResolution, 16 * 1024 / 3)
                        : resolution <= 16 * 1024 * 10
                            ? Math.Min(quarterResolution, 16 * 1024 / 6)
                            : Math.Min(quarterResolution, 4096),

            _ =>
                Math.Min(quarterResolution, 16 * 1024 / 6)
        };
    }

    /// <summary>
    /// Builds a descending list by repeatedly dividing by 4. For example, resolution 8192 with
    /// bucket 2048 yields 2048, 512 and 128, and stops at 32.
    /// </summary>
    private static IReadOnlyList<int> CreateValidTileSizes(int resolution, int bucketSize)
    {
        var sizes = new List<int>();

        var value = Math.Min(bucketSize, resolution);

        // When the bucket covers the whole image, as for single images, it is quartered first. So
        // 4096 yields 1024 and 256 rather than starting at 4096.
        if (value == resolution)
        {
            value /= 4;
        }

        while (value > MinimumTileSize)
        {
            sizes.Add(value);
            value /= 4;
        }

        return sizes;
    }

    /// <summary>
    /// Messages are appended in a fixed order. The resolution note and at most one execution-mode
    /// note can both appear, and Direct execution adds no mode note.
    /// </summary>
    private static IReadOnlyList<string> GetMessages(
        int resolution,
        ExportOutputMode outputMode,
        ExportExecutionMode executionMode)
    {
        var messages = new List<string>();

        if (resolution > SingleImageResolutionLimit)
        {
            messages.Add("Single-image export is only available at resolutions up to 16K.");
        }

        if (executionMode == ExportExecutionMode.Tiled)
        {
            messages.Add("Processing is bucketed, but export is a full image.");
        }

        if (executionMode == ExportExecutionMode.BucketTiled)
        {
            messages.Add("Processing and export are tiled.");
        }

        return messages;
    }

    /// <summary>
    /// Creates a plan from the current <see cref="BuildDefinition"/>.
    /// </summary>
    /// <returns>A resolved export plan immediately, without starting an export.</returns>
    public static ExportPlan GetCurrentPlanFromBuildDefinition()
    {
        // If the session has no current definition, the null check in `CreateExportPlan` throws.
        return CreateExportPlan(EngineSession.CurrentBuildDefinition);
    }

    /// <summary>
    /// Creates a plan from an explicit <see cref="BuildDefinition"/>.
    /// </summary>
    /// <param name="definition">The build definition to read export settings from.</param>
    /// <returns>A resolved export plan immediately, without starting an export.</returns>
    public static ExportPlan CreateExportPlan(BuildDefinition definition)
    {
        // Every `Get*` helper below tolerates missing sub-objects, but not a null definition
        // itself.
        ArgumentNullException.ThrowIfNull(definition);

        return Create(new ExportPlanRequest
        {
            AreaName = GetAreaName(definition),
            Resolution = GetResolution(definition),
            OutputMode = GetOutputMode(definition),
            ProcessingMode = GetProcessingMode(definition),
            TileSize = GetTileSize(definition),
            Overlap = GetOverlapPixels(definition),
            Blend = GetBlend(definition)
        });
    }

    internal static string GetAreaName(BuildDefinition definition)
    {
        // A null scope or portion, and a portion whose text is blank or whitespace, both fall back
        // to "Current".
        if (definition.Scope?.Portion is null)
        {
            return "Current";
        }

        var raw = definition.Scope.Portion.ToString();

        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        return "Current";
    }

    internal static int GetResolution(BuildDefinition definition)
    {
        // Missing sizing and non-positive values both become 4096, so `Create` always receives a
        // positive resolution from this path.
        var resolution = definition.Sizing?.Resolution ?? 4096;

        if (resolution <= 0)
        {
            return 4096;
        }

        return resolution;
    }

    internal static ExportOutputMode GetOutputMode(BuildDefinition definition)
    {
        // Only an explicit Tiled output type maps to Tiled. A missing output or any other type
        // counts as SingleImage.
        if (definition.Output?.Type == OutputType.Tiled)
        {
            return ExportOutputMode.Tiled;
        }

        return ExportOutputMode.SingleImage;
    }

    internal static ExportProcessingMode GetProcessingMode(BuildDefinition definition)
    {
        // Unrecognised subdivision values and a missing mode both resolve to Auto.
        if (definition.Mode?.HybridSubdivision is { } subdivision)
        {
            return subdivision switch
            {
                HybridSubdivision.None => ExportProcessingMode.Direct,
                HybridSubdivision.Faster => ExportProcessingMode.FastTiled,
                HybridSubdivision.Balanced => ExportProcessingMode.BalancedTiled,
                HybridSubdivision.Slower => ExportProcessingMode.HighQualityTiled,
                _ => ExportProcessingMode.Auto
            };
        }

        return ExportProcessingMode.Auto;
    }

    internal static int? GetTileSize(BuildDefinition definition)
    {
        // Returns null rather than 0 for a missing or non-positive tile resolution. This lets
        // `Create` choose the first valid size instead of failing the list lookup.
        var tileResolution = definition.Tiles?.Resolution ?? 0;

        if (tileResolution <= 0)
        {
            return null;
        }

        return tileResolution;
    }

    internal static double GetBlend(BuildDefinition definition)
    {
        var tileResolution = definition.Tiles?.Resolution ?? 0;
        var overlap = definition.Tiles?.OverlappingPixels ?? 0;

        // Explicit pixel overlap takes precedence and becomes a fraction of the tile. For example,
        // 64 / 1024 = 0.0625.
        if (tileResolution > 0 && overlap > 0)
        {
            return Math.Clamp(overlap / (double)tileResolution, 0d, 1d);
        }

        // Without tile overlap, edge blending defaults to 0.05 and is limited to 0.5. `Create`
        // later clamps to 0–1 again.
        return Math.Clamp(definition.Sizing?.EdgeBlending ?? 0.05, 0d, 0.5d);
    }

    internal static int GetOverlapPixels(BuildDefinition definition)
    {
        // Passed through unchanged, with 0 when tiles or the overlap value are absent.
        return definition.Tiles?.OverlappingPixels ?? 0;
    }
}


// ---------------------------------------------------------
// ExportPlanRequest
// ---------------------------------------------------------

/// <summary>
/// UI-facing request data used to calculate an <see cref="ExportPlan"/>.
/// </summary>
public sealed class ExportPlanRequest
{
    /// <summary>
    /// Requested final resolution.
    /// </summary>
    public int Resolution { get; init; }

    /// <summary>
    /// Requested export output mode.
    /// </summary>
    public ExportOutputMode OutputMode { get; init; }

    /// <summary>
    /// Requested processing subdivision mode.
    /// </summary>
    public ExportProcessingMode ProcessingMode { get; init; }

    /// <summary>
    /// Optional manual tile size.
    /// </summary>
    public int? TileSize { get; init; }

    /// <summary>
    /// Requested tile blend as a fraction of the final tile size.
    /// </summary>
    public double Blend { get; init; }

    /// <summary>
    /// Optional manual overlap in pixels.
    /// </summary>
    public int? Overlap { get; init; }

    /// <summary>
    /// Optional area description for tile grid reporting.
    /// </summary>
    public string AreaName { get; init; } = "Current";
}
