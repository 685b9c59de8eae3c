/*
 * Builds one requested node with the display cache cluster. It optionally flushes all caches,
 * resolves the target from Context.Request.TargetNode, builds it once and throws on a failed
 * result. Its finish handler replaces the base one without calling it. It flushes the finished
 * node's caches for the display cluster and then clears that cluster, so the base's progress
 * report, node counting and export start do not run here.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Components;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Renderers;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

internal sealed class HQRunner : BuildRunnerBase
{
    public HQRunner(SwarmContext context) : base(context) { }

    public override void Execute()
    {
        SubscribeBuildEvents(includeAncestorFinished: true);
        try
        {
            Context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing standard build..."));

            Node.ClearMiniChart();
            // IgnoreCache is static and set in both branches, so a previous run's setting never
            // carries over.
            if (Context.Request.IgnoreCache)
            {
                Cache.FlushAll();
                Node.IgnoreCache = true;
            }
            else
            {
                Node.IgnoreCache = false;
            }

            // Buildable holds only the target, so TotalNodes is 1 while the report's NodeCount
            // covers the whole graph container.
            Context.Buildable = [TerrainBuilder.Project.LatestVersion.Graph[Context.Request.TargetNode]];
            Context.TotalNodes = Context.Buildable.Length;
            Context.ResetNodeProgress();
            Context.BuildReport.NodeCount = TerrainBuilder.Project.GraphContainer.Count;

            BuildUtilities.CreateBuildPathWithFallback(Context);
            BuildUtilities.CopyTerrainIfRequested();

            TerrainBuilder.Project.LatestVersion.BuildMode = BuildMode.Render;
            Node.ResetTempFilenames();

            var buildContext = new BuildContext(TerrainBuilder.Project.LatestVersion.Bounds)
            {
                Cluster = CacheClusters.Display
            };

            var buildResult = BuildResult.Fail;

            Context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building terrain...", Progress: 0, OverallProgress: 0));
            foreach (var node in Context.Buildable)
            {
                CheckCancellation();
                Log.Information("Building {NodeName}", node.Name);
                buildResult = Node.Build(node, buildContext);
            }

            if (buildResult == BuildResult.Fail)
            {
                throw new InvalidOperationException("Build failed.");
            }

            if (TerrainBuilder.Project.LatestVersion.Runtime.OpenFolder)
            {
                // Reached only when the build did not throw, because this call sits inside the try
                // rather than the finally. It opens Explorer on the last renderer's artifact path.
                Process.Start("explorer.exe", Node.LastRenderer!.FormattedArtifactPath);
            }
        }
        finally
        {
            UnsubscribeBuildEvents(includeAncestorFinished: true);
        }
    }

    protected override void BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        if (result is BuildResult.Success or BuildResult.Cached)
        {
            foreach (var cache in TerrainBuilder.Project.LatestVersion.GetCaches(node.Id, buildContext.Cluster))
            {
                cache.Value.Flush();
            }
        }

        TerrainBuilder.Project.LatestVersion.ClearCaches(CacheClusters.Display);
    }
}
