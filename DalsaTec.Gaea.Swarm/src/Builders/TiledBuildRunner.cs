/*
 * Runs a tiled terrain build: it switches the project to tiled mode, splits it into buckets,
 * builds the project's nodes once per bucket, then blends bucket edges and writes either tiles or
 * one image. Execute drives the order PrepareBuild, then SetBucket and PerformBuild for each
 * bucket, then FinishBuild. While build events are subscribed, the base class reports each node
 * through BuildStarted and BuildFinished. The bucket and node counter fields are shared between
 * the loop and those callbacks so progress fractions can be computed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.Swarm.Builders;
internal sealed class TiledBuildRunner : BuildRunnerBase
{
    /// <summary>
    /// One-based index of the bucket being built; zero until the first bucket starts.
    /// </summary>
    private int _bucketIndex;
    private int _bucketCount;
    /// <summary>
    /// Node total and finished count for the current bucket only; PerformBuild resets both for
    /// every bucket.
    /// </summary>
    private int _nodeCount;
    private int _completedNodeCount;
    private string _buildFolder;
    public TiledBuildRunner( SwarmContext context)
        : base(context)
    {
    }
    public override void Execute()
    {
        SubscribeBuildEvents(true);
        try
        {
            Context.Report(new SwarmProgress(
                SwarmProgressKind.Preparing,
                "Preparing tiled build..."));
            // Tiled mode is set before node sizes are assigned, so the sizing runs against the
            // tiled configuration.
            Context.Project.Project.BuildOptions.BuildMode = BuildMode.Tiled;
            Context.Project.Project.Recipe.AssignNodeSizes(true);
            Context.Buildable = Context.Project.Project.Nodes
                .OrderByDescending(x => x.Position.X)
                .ToArray();
            // Tiles per axis is the overall resolution over the tile resolution, e.g. 4096 / 1024
            // = 4; integer division drops any remainder.
            Context.Project.Project.BuildOptions.Tiles.CountPerAxis =
                Context.Project.Project.BuildOptions.Sizing.Resolution /
                Context.Project.Project.BuildOptions.Tiles.Resolution;
            // PrepareBuild creates Context.Bucket, so it must run before the loop below enumerates
            // it.
            PrepareBuild();
            BuildUtilities.CopyTerrainIfRequested();
            _bucketCount = Context.Project.Project.BuildOptions.Sizing.BucketCount;
            Context.BuildReport.NodeCount = Context.Project.Project.Nodes.Length;
            _bucketIndex = 0;
            foreach (var bucket in Context.Bucket)
            {
                CheckCancellation();
                _bucketIndex++;
                // The start fraction counts only earlier buckets, e.g. bucket 2 of 4 reports (2 -
                // 1) / 4 = 0.25.
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.BucketStarted,
                    $"Building bucket {_bucketIndex} of {_bucketCount}...",
                    0,
                    (double)(_bucketIndex - 1) / _bucketCount,
                    BucketIndex: _bucketIndex,
                    BucketCount: _bucketCount));
                Context.Bucket.IterateBuildSteps();
                // SetBucket points the shared world portion at this bucket before any node builds.
                SetBucket(bucket);
                Context.Oven.SaveHtml = true;
                PerformBuild();
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.BucketFinished,
                    $"Bucket {_bucketIndex} of {_bucketCount} complete.",
                    1,
                    (double)_bucketIndex / _bucketCount,
                    BucketIndex: _bucketIndex,
                    BucketCount: _bucketCount));
            }
            FinishBuild();
        }
        finally
        {
            UnsubscribeBuildEvents(true);
            // Stays null if PrepareBuild never reached its assignment, and then the current output
            // folder is kept.
            if (_buildFolder is not null)
            {
                Context.OutputFolder = _buildFolder;
            }
            if (Context.Project.Project.BuildOptions.Runtime.OpenFolder)
            {
                Process.Start("explorer.exe", Context.OutputFolder);
            }
        }
    }
    protected override void BuildStarted(Node node)
    {
        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeStarted,
            $"{node.Name} - bucket {_bucketIndex} of {_bucketCount}",
            0,
            (double)(_bucketIndex - 1) / _bucketCount,
            NodeId: node.Id,
            NodeName: node.Name,
            BucketIndex: _bucketIndex,
            BucketCount: _bucketCount));
    }
    protected override void BuildFinished(Node node, BuildResult result, BuildContext? buildContext)
    {
        // Canceled and gated nodes count as done for progress, but only successful and gated nodes
        // export their bucket output.
        if (result is BuildResult.Success or BuildResult.Canceled or BuildResult.Gated)
        {
            _completedNodeCount++;
        }
        if (result is BuildResult.Success or BuildResult.Gated)
        {
            node.ExportBucket();
        }
        // Example: bucket 2 of 4 with 3 of 6 nodes done gives 0.5 for the bucket and (1 + 0.5) / 4
        // = 0.375 overall; zero counts report 0 instead of dividing.
        var bucketCompletion = _nodeCount <= 0 ? 0 : (double)_completedNodeCount / _nodeCount;
        var totalCompletion = _bucketCount <= 0 ? 0 : ((_bucketIndex - 1) + bucketCompletion) / _bucketCount;
        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeFinished,
            result == BuildResult.Error ? node.Name + " failed." : node.Name + " complete.",
            1,
            totalCompletion,
            NodeId: node.Id,
            NodeName: node.Name,
            BucketIndex: _bucketIndex,
            BucketCount: _bucketCount));
    }
    private void PrepareBuild()
    {
        Context.Context = new BuildContext(new Resolution(Context.Project.Project.BuildOptions.Sizing.BucketSizeWithMargin));
        // This ratio of overall resolution to bucket resolution is later compared with 1 to tell
        // whether a single bucket covers the whole terrain.
        Context.BucketResolution = Context.Project.Project.BuildOptions.Sizing.Resolution / Context.Project.Project.BuildOptions.Sizing.BucketResolution;
        Context.Bucket = Context.Project.Project.SplitIntoBuckets(Context.BucketResolution, Context.Project.Project.BuildOptions.Sizing.BucketResolution);
        BuildUtilities.CreateBuildPathWithFallback(Context);
        _buildFolder = Context.OutputFolder;
        // The artifact cache sits inside the output folder and is emptied by FinishBuild.
        Context.TiledCachePath = Path.Combine(Context.OutputFolder, ".BuildArtifacts");
        Directory.CreateDirectory(Context.TiledCachePath);
    }
    private void PerformBuild()
    {
        // Bypassed nodes are not prepared, yet they are still included in the buildable list
        // below.
        foreach (var node in Context.Project.Project.Nodes.Where(x => x.StateOverride != StateOverride.Bypassed))
        {
            node.PrepareNodeToBake();
        }
        Context.Buildable = Context.Project.Project.Nodes
            .OrderByDescending(x => x.Position.X)
            .ToArray();
        _nodeCount = Context.Buildable.Length;
        _completedNodeCount = 0;
        // When one bucket covers everything, the plain bucket resolution is used; otherwise the
        // size includes the blending margin.
        var bucketBuildContext = new BuildContext(new Resolution(Context.BucketResolution == 1 ? Context.Project.Project.BuildOptions.Sizing.BucketResolution : Context.Project.Project.BuildOptions.Sizing.BucketSizeWithMargin));
        Context.Context = bucketBuildContext;
        foreach (var node in Context.Buildable)
        {
            CheckCancellation();
            BuildNode(node, bucketBuildContext);
        }
    }
    private static void SetBucket(Bucket bucket)
    {
        // Writes static state, so it affects every reader of WorldPortion until the next bucket
        // replaces it.
        WorldPortion.Position = bucket.Position;
        WorldPortion.Bucket = bucket;
    }
    private void FinishBuild()
    {
        CheckCancellation();
        Context.Report(new SwarmProgress(
            SwarmProgressKind.Integrating,
            "Blending bucket edges..."));
        // Edges are feathered once, after all buckets are built and before any cropping or export.
        Context.Canvas.AddFeather();
        // Output types other than tile and image write nothing here, but the cache is still
        // cleaned.
        switch (Context.Project.Project.BuildOptions.Output.Type)
        {
            case OutputType.Tile:
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.Integrating,
                    "Cropping tiles..."));
                Tile[] tiles = Context.Canvas.CropTiles();
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.Integrating,
                    "Matching tile edges..."));
                Context.TileManager.MatchTermsOnEdges(tiles);
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.Integrating,
                    "Writing tiles..."));
                Context.TileManager.ExportTiles(tiles);
                break;
            case OutputType.Image:
                Context.Report(new SwarmProgress(
                    SwarmProgressKind.Integrating,
                    "Writing final image..."));
                Context.TileManager.ExportImage();
                break;
        }
        Context.Report(new SwarmProgress(
            SwarmProgressKind.Integrating,
            "Cleaning tiled cache..."));
        Context.Bucket.CleanOutputFromCacheFolder();
    }
}
