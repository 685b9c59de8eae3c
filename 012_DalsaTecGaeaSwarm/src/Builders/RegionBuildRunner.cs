/*
 * Builds the project's region graph. It marks every node not in the Normal state dirty and orders
 * region nodes by descending X position. It then builds each node that is not already Done, using
 * a build context created from the bounds' X value and stored on the project version. Build
 * results are not inspected. The output folder is opened in the finally block, so it also opens
 * after a cancellation or error.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Components;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Renderers;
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
            Node.ClearMiniChart();

            // Nodes further right come first. For example, X values 10, 40 and 25 build in the
            // order 40, 25, 10.
            Context.Buildable = [.. TerrainBuilder.Project.LatestVersion.RegionGraph!.OrderByDescending(x => x.Position.X)];
            Context.TotalNodes = Context.Buildable.Length;
            Context.ResetNodeProgress();
            Context.BuildReport.NodeCount = TerrainBuilder.Project.GraphContainer.Count;

            BuildUtilities.CreateBuildPathWithFallback(Context);
            BuildUtilities.CopyTerrainIfRequested();

            TerrainBuilder.Project.LatestVersion.BuildMode = BuildMode.Render;
            foreach (var node in TerrainBuilder.Project.GraphContainer.Where(x => x.State != NodeState.Normal))
            {
                node.MarkNodeDirty(false);
            }

            Context.Buildable = [.. TerrainBuilder.Project.LatestVersion.RegionGraph!.OrderByDescending(x => x.Position.X)];

            var buildContext = new BuildContext(new(TerrainBuilder.Project.LatestVersion.Bounds.X));
            TerrainBuilder.Project.LatestVersion.BuildContext = buildContext;

            Context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building region...", Progress: 0, OverallProgress: 0));
            foreach (var node in Context.Buildable)
            {
                CheckCancellation();
                // Nodes in the Done state are passed over without a build call.
                if (node.State != NodeState.Done)
                {
                    Node.Build(node, buildContext);
                }
            }
        }
        finally
        {
            UnsubscribeBuildEvents();

            if (TerrainBuilder.Project.LatestVersion.Runtime.OpenFolder)
            {
                Process.Start("explorer.exe", Node.LastRenderer!.FormattedArtifactPath);
            }
        }
    }
}
