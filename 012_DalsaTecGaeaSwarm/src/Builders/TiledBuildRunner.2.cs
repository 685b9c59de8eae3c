using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm.Builders;

/// <summary>
/// Builds a project bucket by bucket.
/// </summary>
internal sealed class TiledBuildRunner : BuildRunnerBase {
    private int bucketIndex;
    private int totalBuckets;
    private int bucketBuildableCount;
    private int bucketFinishedCount;
    private string? buildRoot;

    /// <summary>
    /// Initializes a new instance of the <see cref="TiledBuildRunner"/> class.
    /// </summary>
    /// <param name="context">The swarm context.</param>
    public TiledBuildRunner(SwarmContext context) : base(context) { }

    /// <inheritdoc />
    public override void Execute() {
        SubscribeBuildEvents(setupCacheEvents: true);

        try {
            context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing tiled build..."));
            Build.Config.Mode = BuildMode.Buckets;
            Build.IsRegionBuild = true;
            context.Buildable = context.Project.Nodes.OrderByDescending(x => x.Position.X).ToArray();
            // Tiles per axis come from whole-terrain resolution over tile resolution, for example
            // 4096 / 1024 gives 4.
            Build.Config.Tiles.CountPerAxis = Build.Config.Sizing.Resolution / Build.Config.Tiles.Resolution;

            PrepareBuild();
            BuildUtilities.CopyTerrainIfRequested();

            // Used as the divisor in every progress fraction; both fractions are guarded against
            // zero only in BuildFinished.
            totalBuckets = Build.GetBucketCounts(Build.Config.Sizing.BucketCount);
            context.BuildReport.NodeCount = context.Project.Nodes.Length;
            bucketIndex = 0;

            foreach (var bucket in Build.Buckets) {
                CheckCancellation();
                // Counting starts at 1, so a started bucket reports (bucketIndex - 1) /
                // totalBuckets and a finished one bucketIndex / totalBuckets.
                bucketIndex++;
                context.Report(new SwarmProgress(
                    SwarmProgressKind.BucketStarted,
                    $"Building bucket {bucketIndex} of {totalBuckets}...",
                    0,
                    (double)(bucketIndex - 1) / totalBuckets,
                    bucketIndex: bucketIndex,
                    bucketCount: totalBuckets));

                Build.EnsureNodeCaches();
                SetBucket(bucket);

                // Cleaned once per bucket, after SetBucket, so each bucket starts without the
                // previous bucket's cached results.
                Cache.Clean(true);

                PerformBuild();

                context.Report(new SwarmProgress(
                    SwarmProgressKind.BucketFinished,
                    $"Bucket {bucketIndex} of {totalBuckets} complete.",
                    1,
                    (double)bucketIndex / totalBuckets,
                    bucketIndex: bucketIndex,
                    bucketCount: totalBuckets));
            }

            FinishBuild();
        }
        finally {
            // This is set in PrepareBuild which could fail before we can do it so put it back here to be safe
            if (buildRoot != null) {
                // PerformBuild overwrites BuildContext per bucket, so the build root is put back
                // before opening the folder.
                Build.BuildContext = buildRoot;
            }

            if (Build.Config.Runtime.OpenFolder) {
                Process.Start("explorer.exe", Build.BuildContext);
            }

            UnsubscribeBuildEvents(setupCacheEvents: true);
        }
    }

    /// <inheritdoc />
    protected override void BuildStarted(Node node) {
        context.Report(new SwarmProgress(
            SwarmProgressKind.NodeStarted,
            $"{node.Name} - bucket {bucketIndex} of {totalBuckets}",
            0,
            (double)(bucketIndex - 1) / totalBuckets,
            nodeId: node.Id,
            nodeName: node.Name,
            bucketIndex: bucketIndex,
            bucketCount: totalBuckets));
    }

    /// <inheritdoc />
    protected override void BuildFinished(Node node, BuildResult result, BuildContext buildContext) {
        // Skipped nodes advance progress, but only Success or Cached nodes export a bucket below.
        if (result == BuildResult.Success || result == BuildResult.Cached || result == BuildResult.Skipped) {
            bucketFinishedCount++;
        }

        if (result == BuildResult.Success || result == BuildResult.Cached) {
            node.ExportBucket();
        }

        // Guarded against zero so no division by zero happens before PerformBuild sets the count.
        var nodeFraction = bucketBuildableCount <= 0 ? 0d : (double)bucketFinishedCount / bucketBuildableCount;
        // Overall fraction spans all buckets: with 4 buckets, bucket 2 and 3 of 6 nodes done gives
        // (1 + 0.5) / 4 = 0.375.
        var bucketFraction = totalBuckets <= 0 ? 0d : (bucketIndex - 1 + nodeFraction) / totalBuckets;

        context.Report(new SwarmProgress(
            SwarmProgressKind.NodeFinished,
            result == BuildResult.Failed ? $"{node.Name} failed." : $"{node.Name} complete.",
            1,
            bucketFraction,
            nodeId: node.Id,
            nodeName: node.Name,
            bucketIndex: bucketIndex,
            bucketCount: totalBuckets));
    }

    private void PrepareBuild() {
        Build.BuildContext = new BuildContext(new Resolution(Build.Config.Sizing.BucketSizeWithMargin));
        // For example a resolution of 8192 with buckets of 2048 gives 4 chunks.
        Build.ChunkCount = Build.Config.Sizing.Resolution / Build.Config.Sizing.BucketResolution;
#pragma warning disable CS0618 // Type or member is obsolete
        Build.Buckets = Build.GetBucketCoordinates(Build.ChunkCount, Build.Config.Sizing.BucketResolution);
#pragma warning restore CS0618 // Type or member is obsolete
        BuildUtilities.CreateBuildPathWithFallback(context);
        // Saved right after the build path is created, before per-bucket contexts replace
        // BuildContext.
        buildRoot = Build.BuildContext;

        // Artifacts - Temporary tile files to be saved, these will be combined later
        Build.ArtifactPath = Path.Combine(Build.BuildContext, ".BuildArtifacts");
        // Artifacts sit under the build root and are combined in FinishBuild.
        Directory.CreateDirectory(Build.ArtifactPath);
    }

    private void PerformBuild() {

        foreach (var node in Project.Nodes.Where(x => x.StateOverride != StateOverride.Cached)) {
            Build.InitializeCacheFolder(node);
        }

        context.Buildable = context.Project.Nodes.OrderByDescending(x => x.Position.X).ToArray();
        // Per-bucket progress counters are reset for each bucket, before any node of that bucket
        // finishes.
        bucketBuildableCount = context.Buildable.Length;
        bucketFinishedCount = 0;

        // A single chunk has no neighbours to blend, so it is built without the margin.
        var buildContext = new BuildContext(new Resolution(Build.ChunkCount == 1 ? Build.Config.Sizing.BucketResolution : Build.Config.Sizing.BucketSizeWithMargin));
        Build.BuildContext = buildContext;

        foreach (var node in context.Buildable) {
            CheckCancellation();
            Build.BuildNode(node, buildContext);
        }
    }

    private static void SetBucket(Bucket bucket) {
#pragma warning disable CS0618 // Type or member is obsolete
        // Both the coordinates and the bucket are set, since engine code may read either one.
        Build.BucketCoordinates = bucket.Position;
#pragma warning restore CS0618 // Type or member is obsolete
        Build.Bucket = bucket;
    }

    private void FinishBuild() {
        CheckCancellation();
        context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Blending bucket edges..."));
        // Bucket edges are blended before any cropping or writing, so the output uses the blended
        // data.
        Build.BlendBuckets();

        // Output types other than GeoTiff and Image write nothing here but still reach the cache
        // clean below.
        switch (Build.Config.Output.Type) {
            case OutputType.GeoTiff:
                context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Cropping tiles..."));
                var tiles = Build.CropBucketsToTiles();

                context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Matching tile edges..."));
                // Edges are captured and matched before writing, so adjacent GeoTIFF tiles agree
                // at their borders.
                Build.CaptureEdgesAndMatch(tiles);
                context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Writing tiles..."));
                Build.CombineGeoTiffs(tiles);
                break;

            case OutputType.Image:
                context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Writing final image..."));
                Build.CombineImages();
                break;
        }

        context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Cleaning tiled cache..."));
        Build.CleanTiledCache();
    }
}
