/*
 * Builds the project's region graph. It marks every node not in the Normal state dirty and orders
 * region nodes by descending X position. It then builds each node that is not already Done, using
 * a build context created from the bounds' X value and stored on the project version. Build
 * results are not inspected. The output folder is opened in the finally block, so it also opens
 * after a cancellation or error.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

internal sealed class RegionBuildRunner : BuildRunnerBase
{
    public RegionBuildRunner(SwarmContext context) : base(context) { }

    public override void Execute()
    {
        SubscribeBuildEvents();
        try
        {
            Context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing region build..."));
            TerrainBuilder.ClearMiniChart();

            // Nodes further right come first. For example, X values 10, 40 and 25 build in the
            // order 40, 25, 10.
            Context.Buildable = [.. BuildSession.Graph.OrderByDescending(x => x.Position.X)];
            Context.TotalNodes = Context.Buildable.Length;
            Context.ResetNodeProgress();
            Context.BuildReport.NodeCount = BuildSession.Graph.Length;

            BuildUtilities.CreateBuildPathWithFallback(Context);
            BuildUtilities.CopyTerrainIfRequested();

            BuildSession.BuildMode = BuildMode.Production;
            foreach (var node in BuildSession.Graph.Where(x => x.State != NodeState.Default))
            {
                node.IsDirty = true;
            }

            Context.Buildable = [.. BuildSession.Graph.OrderByDescending(x => x.Position.X)];

            var buildContext = new BuildContext(ProjectSession.SizingResolution);
            BuildOrchestrator.CurrentContext = buildContext;

            Context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building region...", Progress: 0, OverallProgress: 0));
            foreach (var node in Context.Buildable)
            {
                CheckCancellation();
                // Nodes in the Done state are passed over without a build call.
                if (node.State != NodeState.Built)
                {
                    TerrainBuilder.Build(node, buildContext);
                }
            }
        }
        finally
        {
            UnsubscribeBuildEvents();

            if (BuildSession.CurrentFx.Runtime.OpenFolder)
            {
                Process.Start("explorer.exe", BuildEvents.BuildPath);
            }
        }
    }
}
