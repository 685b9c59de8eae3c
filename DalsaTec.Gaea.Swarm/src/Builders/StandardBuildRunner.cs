/*
 * Builds the whole latest graph. It optionally flushes all caches and orders every node by
 * descending X position. It then builds the nodes in turn with one shared context over the project
 * bounds and throws when the last build fails. Progress, node counting and exports come from the
 * base handlers, including for ancestor-finished events.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

internal sealed class StandardBuildRunner : BuildRunnerBase
{
    public StandardBuildRunner(SwarmContext context) : base(context) { }

    public override void Execute()
    {
        SubscribeBuildEvents(includeAncestorFinished: true);
        try
        {
            Context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing standard build..."));

            TerrainBuilder.ClearMiniChart();
            if (Context.Request.IgnoreCache)
            {
                ProjectSession.ClearAllCaches(ProjectSession.GetAllClusters());
                TerrainBuilder.IgnoreCache = true;
            }
            else
            {
                TerrainBuilder.IgnoreCache = false;
            }

            // Uses the same right-to-left order as the region build: the node with the largest
            // Position.X is built first.
            Context.Buildable = [.. BuildSession.Graph.OrderByDescending(x => x.Position.X)];
            Context.TotalNodes = Context.Buildable.Length;
            Context.ResetNodeProgress();
            Context.BuildReport.NodeCount = BuildSession.Graph.Length;

            BuildUtilities.CreateBuildPathWithFallback(Context);
            BuildUtilities.CopyTerrainIfRequested();

            BuildSession.BuildMode = BuildMode.Production;
            TerrainBuilder.ResetTempFilenames();

            var buildContext = new BuildContext(ProjectSession.SizingResolution);

            var nodeBuildResult = BuildResult.Failed;

            Context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building terrain...", Progress: 0, OverallProgress: 0));
            foreach (var node in Context.Buildable)
            {
                CheckCancellation();
                Log.Information("Building {NodeName}", node.Name);
                nodeBuildResult = TerrainBuilder.Build(node, buildContext);
            }

            // Only the result of the last node built is tested. An empty Buildable leaves the
            // value at Fail and throws.
            if (nodeBuildResult == BuildResult.Failed)
            {
                throw new InvalidOperationException("Build failed.");
            }
        }
        finally
        {
            UnsubscribeBuildEvents(includeAncestorFinished: true);

            // Runs in finally, so Explorer opens on the last renderer's artifact path even after a
            // cancellation or failure.
            if (BuildSession.CurrentFx.Runtime.OpenFolder)
            {
                Process.Start("explorer.exe", BuildEvents.BuildPath);
            }
        }
    }
}
