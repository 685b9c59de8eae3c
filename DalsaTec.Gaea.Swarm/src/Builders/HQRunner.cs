/*
 * Builds one requested node with the display cache cluster. It optionally flushes all caches,
 * resolves the target from Context.Request.TargetNode, builds it once and throws on a failed
 * result. Its finish handler replaces the base one without calling it. It flushes the finished
 * node's caches for the display cluster and then clears that cluster, so the base's progress
 * report, node counting and export start do not run here.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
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

            TerrainBuilder.ClearMiniChart();
            // IgnoreCache is static and set in both branches, so a previous run's setting never
            // carries over.
            if (Context.Request.IgnoreCache)
            {
                ProjectSession.ClearAllCaches(ProjectSession.GetAllClusters());
                TerrainBuilder.IgnoreCache = true;
            }
            else
            {
                TerrainBuilder.IgnoreCache = false;
            }

            // Buildable holds only the target, so TotalNodes is 1 while the report's NodeCount
            // covers the whole graph container.
            Context.Buildable = [BuildSession.Terrain.Nodes[Context.Request.TargetNode]];
            Context.TotalNodes = Context.Buildable.Length;
            Context.ResetNodeProgress();
            Context.BuildReport.NodeCount = BuildSession.Graph.Length;

            BuildUtilities.CreateBuildPathWithFallback(Context);
            BuildUtilities.CopyTerrainIfRequested();

            BuildSession.BuildMode = BuildMode.Production;
            TerrainBuilder.ResetTempFilenames();

            var buildContext = new BuildContext(ProjectSession.SizingResolution)
            {
                Cluster = CacheClusters.HQ
            };

            var buildResult = BuildResult.Failed;

            Context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building terrain...", Progress: 0, OverallProgress: 0));
            foreach (var node in Context.Buildable)
            {
                CheckCancellation();
                Log.Information("Building {NodeName}", node.Name);
                buildResult = TerrainBuilder.Build(node, buildContext);
            }

            if (buildResult == BuildResult.Failed)
            {
                throw new InvalidOperationException("Build failed.");
            }

            if (BuildSession.CurrentFx.Runtime.OpenFolder)
            {
                // Reached only when the build did not throw, because this call sits inside the try
                // rather than the finally. It opens Explorer on the last renderer's artifact path.
                Process.Start("explorer.exe", BuildEvents.BuildPath);
            }
        }
        finally
        {
            UnsubscribeBuildEvents(includeAncestorFinished: true);
        }
    }

    protected override void BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        if (result is BuildResult.Success or BuildResult.WasCached)
        {
            foreach (var cache in ProjectSession.GetCacheCollection(node.Id, buildContext.Cluster))
            {
                cache.Value.Flush();
            }
        }

        ProjectSession.ClearAllCaches(ProjectSession.GetClusterDictionary(CacheClusters.HQ));
    }
}
