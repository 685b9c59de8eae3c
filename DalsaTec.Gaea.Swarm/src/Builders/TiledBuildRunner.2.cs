/*
 * Builds a project as a grid of square buckets and then combines the results into the final
 * output. Execute prepares shared orchestrator state: the context, the bucket list, and the output
 * and artifact folders. Then, for each bucket, it sets the bucket as current, clears all cluster
 * caches and builds every graph node into a bucket-sized context, reporting progress per bucket.
 * The BuildStarted and BuildFinished overrides turn node events into overall progress from the
 * bucket fields and export each successful bucket result. FinishBuild blends seams, writes output
 * by type and clears the temporary artifacts.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm.Builders;

/// <summary>
/// Builds a project bucket by bucket.
/// </summary>
internal sealed class TiledBuildRunner : BuildRunnerBase {
    /// <summary>
    /// 1-based index of the bucket being built; it is 0 before the loop starts.
    /// </summary>
    private int bucketIndex;
    private int totalBuckets;
    /// <summary>
    /// Node count for the current bucket and how many of them have finished; both are reset in
    /// PerformBuild for each bucket.
    /// </summary>
    private int bucketBuildableCount;
    private int bucketFinishedCount;
    /// <summary>
    /// Output folder recorded by PrepareBuild; it stays null if PrepareBuild fails before reaching
    /// that point.
    /// </summary>
    private string? buildRoot;
    private int chunkCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="TiledBuildRunner"/> class.
    /// </summary>
    /// <param name="context">The swarm context.</param>
    public TiledBuildRunner(SwarmContext context) : base(context) { }

    /// <inheritdoc />
    public override void Execute() {
        SubscribeBuildEvents(includeAncestorFinished: true);

        try {
            Context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing tiled build..."));
            BuildSession.BuildMode = BuildMode.Production;
            BuildEvents.Scope = CurrentPortion.Bucket;
            Context.Buildable = BuildSession.Graph.OrderByDescending(x => x.Position.X).ToArray();
            // For example, a 4096 resolution with 1024 tiles gives 4 tiles per axis.
            BuildSession.CurrentFx.Tiles.CountPerAxis = BuildSession.CurrentFx.Sizing.Resolution / BuildSession.CurrentFx.Tiles.Resolution;

            PrepareBuild();
            BuildUtilities.CopyTerrainIfRequested();

            // Must follow PrepareBuild, which fills the bucket list.
            totalBuckets = BuildOrchestrator.buckets.Length;
            Context.BuildReport.NodeCount = BuildSession.Graph.Length;
            bucketIndex = 0;

            foreach (var bucket in BuildOrchestrator.buckets) {
                CheckCancellation();
                bucketIndex++;
                // Overall fraction before this bucket starts; for example, bucket 3 of 4 starts at
                // 0.5.
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.BucketStarted,
                    $"Building bucket {bucketIndex} of {totalBuckets}...",
                    0,
                    (double)(bucketIndex - 1) / totalBuckets,
                    ItemIndex: bucketIndex,
                    ItemCount: totalBuckets));

                SetBucket(bucket);

                // Clears cached results in every cluster so the new bucket does not reuse data
                // from the previous one.
                ProjectSession.ClearAllCaches(ProjectSession.GetAllClusters());

                PerformBuild();

                Context.Report(new SwarmProgress(
                    SwarmProgressKind.BucketFinished,
                    $"Bucket {bucketIndex} of {totalBuckets} complete.",
                    1,
                    (double)bucketIndex / totalBuckets,
                    ItemIndex: bucketIndex,
                    ItemCount: totalBuckets));
            }

            FinishBuild();
        }
        finally {
            // This is set in PrepareBuild which could fail before we can do it so put it back here to be safe
            if (buildRoot != null) {
                BuildOrchestrator.OutputFolder = buildRoot;
            }

            if (BuildSession.CurrentFx.Runtime.OpenFolder) {
                Process.Start("explorer.exe", BuildOrchestrator.OutputFolder);
            }

            // The flag matches the subscribe call, so the ancestor-finished handler is removed as
            // well.
            UnsubscribeBuildEvents(includeAncestorFinished: true);
        }
    }

    /// <inheritdoc />
    protected override void BuildStarted(Node node) {
        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeStarted,
            $"{node.Name} - bucket {bucketIndex} of {totalBuckets}",
            0,
            (double)(bucketIndex - 1) / totalBuckets,
            NodeId: node.Id,
            NodeName: node.Name,
            ItemIndex: bucketIndex,
            ItemCount: totalBuckets));
    }

    /// <inheritdoc />
    protected override void BuildFinished(Node node, BuildResult result, BuildContext buildContext) {
        // Skipped counts toward progress but is not exported; Failed is neither counted nor
        // exported.
        if (result == BuildResult.Success || result == BuildResult.WasCached || result == BuildResult.Skipped) {
            bucketFinishedCount++;
        }

        if (result == BuildResult.Success || result == BuildResult.WasCached) {
            node.ExportBucket();
        }

        // For example, bucket 2 of 4 with 3 of 6 nodes finished gives (1 + 0.5) / 4 = 0.375; zero
        // counts yield 0 instead of dividing by zero.
        var nodeFraction = bucketBuildableCount <= 0 ? 0d : (double)bucketFinishedCount / bucketBuildableCount;
        var bucketFraction = totalBuckets <= 0 ? 0d : (bucketIndex - 1 + nodeFraction) / totalBuckets;

        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeFinished,
            result == BuildResult.Failed ? $"{node.Name} failed." : $"{node.Name} complete.",
            1,
            bucketFraction,
            NodeId: node.Id,
            NodeName: node.Name,
            ItemIndex: bucketIndex,
            ItemCount: totalBuckets));
    }

    private void PrepareBuild() {
        BuildOrchestrator.CurrentContext = new BuildContext(GeneralExtensions.ToResolution(BuildSession.CurrentFx.Sizing.BucketSizeWithMargin));
        // Buckets per axis; for example, 4096 / 1024 = 4, giving 16 buckets.
        chunkCount = BuildSession.CurrentFx.Sizing.Resolution / BuildSession.CurrentFx.Sizing.BucketResolution;
        BuildOrchestrator.buckets = GetBucketCoordinates(chunkCount, BuildSession.CurrentFx.Sizing.BucketResolution);
        BuildUtilities.CreateBuildPathWithFallback(Context);
        // Saved so the finally block in Execute can set OutputFolder back after the build.
        buildRoot = BuildOrchestrator.OutputFolder;

        // Artifacts - Temporary tile files to be saved, these will be combined later
        BuildOrchestrator.TempDirectory = Path.Combine(BuildOrchestrator.OutputFolder, ".BuildArtifacts");
        // Created before any bucket is built; FinishBuild calls ClearTempDirectory once the output
        // is written.
        Directory.CreateDirectory(BuildOrchestrator.TempDirectory);
    }

    private void PerformBuild() {

        Context.Buildable = BuildSession.Graph.OrderByDescending(x => x.Position.X).ToArray();
        bucketBuildableCount = Context.Buildable.Length;
        bucketFinishedCount = 0;

        // With a single bucket the context uses the plain bucket resolution; with more buckets it
        // uses the size with margin, as in PrepareBuild.
        var buildContext = new BuildContext(GeneralExtensions.ToResolution(chunkCount == 1 ? BuildSession.CurrentFx.Sizing.BucketResolution : BuildSession.CurrentFx.Sizing.BucketSizeWithMargin));
        BuildOrchestrator.CurrentContext = buildContext;

        foreach (var node in Context.Buildable) {
            CheckCancellation();
            BuildOrchestrator.BuildNode(node, false, buildContext);
        }
    }

    private static void SetBucket(Bucket bucket) {
        BuildOrchestrator.currentPosition = bucket.Position;
        BuildOrchestrator.currentBucket = bucket;
    }

    /// <summary>
    /// Splits the terrain into chunkCount by chunkCount buckets of the bucket resolution, row by row.
    /// </summary>
    private static Bucket[] GetBucketCoordinates(int chunkCount, int bucketResolution) =>
        [.. from y in Enumerable.Range(0, chunkCount)
            from x in Enumerable.Range(0, chunkCount)
            select new Bucket { Name = $"{y}-{x}", Position = new Int2(x, y), Width = bucketResolution }];

    private void FinishBuild() {
        // A cancellation after the last bucket stops the build before integration starts.
        CheckCancellation();
        Context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Blending bucket edges..."));
        // Seams are blended once, after every bucket is built and before any output is written.
        BuildOrchestrator.BlendBucketSeams();

        // Output types other than cropped tiles and a single image write nothing here but still reach the cache
        // clean below.
        switch (BuildSession.CurrentFx.Output.Type) {
            case OutputType.CroppedTiles:
                Context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Cropping tiles..."));
                var tiles = BuildOrchestrator.CollectTileExports();

                Context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Matching tile edges..."));
                BuildOrchestrator.ExpandOverlappingTiles(tiles);
                Context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Writing tiles..."));
                BuildOrchestrator.WriteExportedFiles(tiles);
                break;

            case OutputType.SingleImage:
                Context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Writing final image..."));
                BuildOrchestrator.ExportBucketMaps();
                break;
        }

        Context.Report(new SwarmProgress(SwarmProgressKind.Integrating, "Cleaning tiled cache..."));
        BuildOrchestrator.ClearTempDirectory();
    }
}
