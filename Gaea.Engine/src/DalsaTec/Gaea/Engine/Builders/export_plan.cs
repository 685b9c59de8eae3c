/*
 * Turns an export request into an ExportPlan. Create first downgrades modes the resolution can't
 * support, then picks an execution mode, a bucket size and a list of allowed tile sizes, and from
 * these derives blend, overlap, bucket and tile counts and user messages. CreateExportPlan builds
 * the request from a BuildDefinition through the Get helpers, each of which substitutes a default
 * for missing or non-positive settings. GetCurrentPlanFromBuildDefinition applies this to the
 * session's current definition. The single-image limit read at ResourceArrays.GetInt32(77) is
 * shared by Create, GetExecutionMode, GetBucketSize and GetMessages.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Builders
{
    /// <summary>
    /// Result of ExportPlanner.Create; OutputMode and ProcessingMode may differ from the request's
    /// because Create downgrades them, while Request keeps the values as asked.
    /// </summary>
    public sealed class ExportPlan
    {
        public const int MaxSingleImageResolution = 16384;
        public const int MinTileResolution = 64;

        public ExportPlanRequest Request { get; init; }
        public ExportOutputMode OutputMode { get; init; }
        public ExportProcessingMode ProcessingMode { get; init; }
        public ExportExecutionMode ExecutionMode { get; init; }

        /// <summary>
        /// True when the resolution does not exceed the limit at ResourceArrays.GetInt32(77);
        /// DirectProcessingAllowed is always set to the same value.
        /// </summary>
        public bool SingleImageAllowed { get; init; }

        public bool DirectProcessingAllowed { get; init; }

        public int Resolution { get; init; }

        public int BucketSize { get; init; }

        public int TileSize { get; init; }

        public double Blend { get; init; }

        /// <summary>
        /// Pixel overlap passed through from the request without a range check, 0 when absent; it
        /// is not derived from Blend.
        /// </summary>
        public int OverlapPixels { get; init; }

        /// <summary>
        /// 1 unless output is buckets with BucketSplit execution, otherwise ceil(Resolution /
        /// BucketSize); BucketCount is its square.
        /// </summary>
        public int BucketsPerSide { get; init; }
        public int BucketCount { get; init; }

        /// <summary>
        /// Tile grid over the whole image, 1 per side outside bucket output; TileCount is its
        /// square.
        /// </summary>
        public int TilesPerSide { get; init; }
        public int TileCount { get; init; }

        /// <summary>
        /// Tiles needed to cover one bucket side, rounded up, so the last tile can reach past the
        /// bucket edge.
        /// </summary>
        public int TilesPerBucketSide { get; init; }
        public int TilesPerBucket { get; init; }
        /// <summary>
        /// Successive halvings from GetValidTileSizes, largest first; may be empty.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<int> ValidTileSizes { get; init; }
        public System.Collections.Generic.IReadOnlyList<string> Messages { get; init; }
    }

    public static class ExportPlanner
    {
        /// <summary>
        /// Order matters: modes are corrected before GetExecutionMode and GetBucketSize see them,
        /// and tile sizes depend on the resulting bucket size. Example: a Full request over the
        /// limit becomes Buckets, and if it asked for Direct processing that becomes Auto, which
        /// GetExecutionMode then turns into BucketSplit.
        /// </summary>
        public static ExportPlan Create(
            ExportPlanRequest request)
        {
            int resolution = request.Resolution;
            bool singleImageAllowed = resolution <= ResourceArrays.GetInt32(77);

            bool directProcessingAllowed = singleImageAllowed;

            ExportOutputMode outputMode = request.OutputMode;
            ExportProcessingMode processingMode = request.ProcessingMode;

            if (!singleImageAllowed && outputMode == ExportOutputMode.Full)
            {
                outputMode = ExportOutputMode.Buckets;
            }

            if (!directProcessingAllowed && processingMode == ExportProcessingMode.Direct)
            {
                processingMode = ExportProcessingMode.Auto;
            }

            ExportExecutionMode executionMode = GetExecutionMode(resolution, outputMode, processingMode);
            int bucketSize = GetBucketSize(resolution, outputMode, processingMode);

            System.Collections.Generic.IReadOnlyList<int> validTileSizes =
                GetValidTileSizes(resolution, bucketSize);

            // A requested size is kept only if it is in the valid list; otherwise, and when none
            // was requested, the list's first and largest size is used.
            int tileSize = request.TileSize
                        ?? System.Linq.Enumerable.FirstOrDefault(validTileSizes);

            if (!System.Linq.Enumerable.Contains(validTileSizes, tileSize))
            {
                tileSize = System.Linq.Enumerable.FirstOrDefault(validTileSizes);
            }

            // FirstOrDefault yields 0 on an empty list, so this falls back to the smaller of
            // bucket and image size.
            if (tileSize <= 0)
            {
                tileSize = Math.Min(bucketSize, resolution);
            }

            // Create is public and its request need not come from GetBlend, so the range is
            // enforced here as well.
            double blend = Math.Clamp(request.Blend, ResourceArrays.GetDouble(7), ResourceArrays.GetDouble(2));

            int overlap = request.Overlap ?? 0;

            // Example: resolution 8192 with bucket size 4096 gives 2 per side and 4 buckets;
            // Direct execution in bucket output keeps a single bucket.
            int bucketsPerSide = outputMode == ExportOutputMode.Buckets && executionMode == ExportExecutionMode.BucketSplit
                ? (int)Math.Ceiling(resolution / (double)bucketSize)
                : 1;

            int bucketCount = bucketsPerSide * bucketsPerSide;

            // Counted over the whole image in bucket output whatever the execution mode; 8192 with
            // tile 1024 gives 8 per side, 64 tiles.
            int tilesPerSide = outputMode == ExportOutputMode.Buckets
                ? (int)Math.Ceiling(resolution / (double)tileSize)
                : 1;

            int tileCount = tilesPerSide * tilesPerSide;

            // Bucket 4096 with tile 1024 gives 4 per side, 16 per bucket; the ceiling adds a
            // partial tile when the bucket isn't a multiple of the tile.
            int tilesPerBucketSide = outputMode == ExportOutputMode.Buckets
                ? (int)Math.Ceiling(bucketSize / (double)tileSize)
                : 1;

            int tilesPerBucket = tilesPerBucketSide * tilesPerBucketSide;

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
                OverlapPixels = overlap,

                BucketsPerSide = bucketsPerSide,
                BucketCount = bucketCount,

                TilesPerSide = tilesPerSide,
                TileCount = tileCount,

                TilesPerBucketSide = tilesPerBucketSide,
                TilesPerBucket = tilesPerBucket,

                ValidTileSizes = validTileSizes,
                Messages = GetMessages(resolution, outputMode, executionMode)
            };
        }

        /// <summary>
        /// Full output always maps to DirectTiled. Otherwise Direct is chosen only when the
        /// resolution is within the single-image limit and processing is Direct or Auto; a tiled
        /// processing mode, or a resolution over the limit, gives BucketSplit.
        /// </summary>
        private static ExportExecutionMode GetExecutionMode(
            int resolution,
            ExportOutputMode outputMode,
            ExportProcessingMode processingMode)
        {
            if (outputMode == ExportOutputMode.Full)
            {
                return ExportExecutionMode.DirectTiled;
            }

            bool direct = resolution <= ResourceArrays.GetInt32(77);

            if (direct)
            {
                direct = processingMode == ExportProcessingMode.Direct || processingMode == ExportProcessingMode.Auto;
            }

            if (direct)
            {
                return ExportExecutionMode.Direct;
            }

            return ExportExecutionMode.BucketSplit;
        }

        /// <summary>
        /// Full output uses one bucket spanning the whole image. Otherwise a bucket is half the
        /// resolution, capped by a per-mode limit; Auto within the single-image limit takes exactly
        /// half with no cap, and picks its cap above that by comparing the resolution with two
        /// further thresholds. Values not listed use the balanced cap.
        /// </summary>
        private static int GetBucketSize(
            int resolution,
            ExportOutputMode outputMode,
            ExportProcessingMode processingMode)
        {
            if (outputMode == ExportOutputMode.Full)
            {
                return resolution;
            }

            // Integer halving, so an odd resolution such as 4097 gives 2048.
            int half = resolution / 2;

            return processingMode switch
            {
                ExportProcessingMode.Direct => Math.Min(half, ResourceArrays.GetInt32(77)),
                ExportProcessingMode.FastTiled => Math.Min(half, ResourceArrays.GetInt32(64)),
                ExportProcessingMode.BalancedTiled => Math.Min(half, ResourceArrays.GetInt32(2615)),
                ExportProcessingMode.HighQualityTiled => Math.Min(half, ResourceArrays.GetInt32(183)),
                ExportProcessingMode.Auto =>
                    resolution <= ResourceArrays.GetInt32(77) ? half :
                    resolution <= ResourceArrays.GetInt32(2619) ? Math.Min(half, ResourceArrays.GetInt32(64)) :
                    resolution <= ResourceArrays.GetInt32(139) ? Math.Min(half, ResourceArrays.GetInt32(2615)) :
                    Math.Min(half, ResourceArrays.GetInt32(183)),
                _ => Math.Min(half, ResourceArrays.GetInt32(2615))
            };
        }

        /// <summary>
        /// Starts at the smaller of bucket and image size and halves with integer division, adding
        /// each size still above the bound at ResourceArrays.GetInt32(24); the bound itself is
        /// never added, and the list is empty when the start is at or below it.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<int> GetValidTileSizes(
            int resolution,
            int bucketSize)
        {
            var sizes = new System.Collections.Generic.List<int>();

            int size = Math.Min(bucketSize, resolution);

            // A tile as large as the whole image is never offered, as in Full output where the
            // bucket equals the resolution. Example: Full output at 4096 starts the list at 2048,
            // then 1024, 512 and so on.
            if (size == resolution)
            {
                size /= 2;
            }

            while (size > ResourceArrays.GetInt32(24))
            {
                sizes.Add(size);
                size /= 2;
            }

            return sizes;
        }

        /// <summary>
        /// Adds at most two messages: one when the resolution is over the single-image limit, and
        /// one for Direct or BucketSplit execution; DirectTiled adds none for the mode.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<string> GetMessages(
            int resolution,
            ExportOutputMode outputMode,
            ExportExecutionMode executionMode)
        {
            var messages = new System.Collections.Generic.List<string>();

            if (resolution > ResourceArrays.GetInt32(77))
            {
                messages.Add(ResourceStrings.LookupString(2456));
            }

            if (executionMode == ExportExecutionMode.Direct)
            {
                messages.Add(ResourceStrings.LookupString(2513));
            }

            if (executionMode == ExportExecutionMode.BucketSplit)
            {
                messages.Add(ResourceStrings.LookupString(2353));
            }

            return messages;
        }

        /// <summary>
        /// Reads ProjectSession.CurrentBuildDefinition at call time; a null definition then throws
        /// in CreateExportPlan.
        /// </summary>
        public static ExportPlan GetCurrentPlanFromBuildDefinition()
        {
            return CreateExportPlan(ProjectSession.CurrentBuildDefinition);
        }

        /// <summary>
        /// Each Get helper tolerates missing sections and supplies a default, so only a null
        /// definition is rejected.
        /// </summary>
        public static ExportPlan CreateExportPlan(
            BuildDefinition definition)
        {
            ArgumentNullException.ThrowIfNull(definition, ResourceStrings.LookupString(2409));

            return Create(new ExportPlanRequest
            {
                AreaName = GetAreaName(definition),
                Resolution = GetResolution(definition),
                OutputMode = GetOutputMode(definition),
                ProcessingMode = GetProcessingMode(definition),
                TileSize = GetTileSize(definition),
                Overlap = GetOverlap(definition),
                Blend = GetBlend(definition)
            });
        }

        /// <summary>
        /// A missing Scope or Portion and a Portion whose text is blank get two different fallback
        /// strings.
        /// </summary>
        internal static string GetAreaName(
            BuildDefinition definition)
        {
            if (definition.Scope?.Portion == null)
            {
                return ResourceStrings.LookupString(3437);
            }

            string portion = definition.Scope.Portion.ToString();

            return string.IsNullOrWhiteSpace(portion)
                ? ResourceStrings.LookupString(3743)
                : portion;
        }

        /// <summary>
        /// A missing Sizing section and a non-positive resolution both fall back to the default at
        /// ResourceArrays.GetInt32(183).
        /// </summary>
        internal static int GetResolution(
            BuildDefinition definition)
        {
            int resolution = definition.Sizing?.Resolution ?? ResourceArrays.GetInt32(183);

            return resolution <= 0 ? ResourceArrays.GetInt32(183) : resolution;
        }

        /// <summary>
        /// Only an explicit Bucket output type selects bucket output; a missing Output section
        /// means Full.
        /// </summary>
        internal static ExportOutputMode GetOutputMode(
            BuildDefinition definition)
        {
            return definition.Output?.Type == OutputType.Bucket
                ? ExportOutputMode.Buckets
                : ExportOutputMode.Full;
        }

        /// <summary>
        /// A missing Mode section, or a subdivision value not listed, maps to Auto.
        /// </summary>
        internal static ExportProcessingMode GetProcessingMode(
            BuildDefinition definition)
        {
            return definition.Mode?.HybridSubdivision switch
            {
                HybridSubdivision.None => ExportProcessingMode.Direct,
                HybridSubdivision.Faster => ExportProcessingMode.FastTiled,
                HybridSubdivision.Balanced => ExportProcessingMode.BalancedTiled,
                HybridSubdivision.Slower => ExportProcessingMode.HighQualityTiled,
                _ => ExportProcessingMode.Auto
            };
        }

        /// <summary>
        /// Returning null rather than 0 lets Create fall through to the first valid tile size.
        /// </summary>
        internal static int? GetTileSize(
            BuildDefinition definition)
        {
            int tileSize = definition.Tiles?.Resolution ?? 0;

            return tileSize <= 0 ? null : tileSize;
        }

        /// <summary>
        /// When tile resolution and overlap are both positive, blend is their ratio, e.g. 64
        /// overlapping pixels on 1024-pixel tiles gives 0.0625 before clamping. Otherwise
        /// EdgeBlending or a default is clamped with float bounds read at other indices than the
        /// double bounds, and Create clamps the result again with the double bounds.
        /// </summary>
        internal static double GetBlend(
            BuildDefinition definition)
        {
            int tileSize = definition.Tiles?.Resolution ?? 0;
            int overlap = definition.Tiles?.OverlappingPixels ?? 0;

            if (tileSize > 0 && overlap > 0)
            {
                return Math.Clamp(overlap / (double)tileSize, ResourceArrays.GetDouble(7), ResourceArrays.GetDouble(2));
            }

            return Math.Clamp(definition.Sizing?.EdgeBlending ?? ResourceArrays.GetSingle(4), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(1));
        }

        /// <summary>
        /// Passed on without a range check; Create substitutes 0 only for a null request value.
        /// </summary>
        internal static int GetOverlap(
            BuildDefinition definition)
        {
            return definition.Tiles?.OverlappingPixels ?? 0;
        }
    }
}
