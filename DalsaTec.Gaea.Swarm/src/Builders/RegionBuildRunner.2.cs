/*
 * Runs a region build. It sets up node ordering, progress counters, the output path and per-node
 * cache folders, then builds every enabled node, in descending X order, into one shared
 * BuildContext. Build events are subscribed before any work starts. The finally block unsubscribes
 * them and opens the output folder when configured.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm.Builders;

/// <summary>
/// Builds a region of a project.
/// </summary>
internal sealed class RegionBuildRunner : BuildRunnerBase {
    /// <summary>
    /// Initializes a new instance of the <see cref="RegionBuildRunner"/> class.
    /// </summary>
    /// <param name="context">The swarm context.</param>
    public RegionBuildRunner(SwarmContext context) : base(context) { }

    /// <inheritdoc />
    public override void Execute() {
        SubscribeBuildEvents();
        // Captured before the try so the finally block has a folder to open even if path creation
        // fails.
        var buildRoot = Build.BuildContext;

        try {
            context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing region build..."));
            Build.IsRegionBuild = true;

            context.Buildable = context.Project.Nodes.OrderByDescending(x => x.Position.X).ToArray();
            context.TotalNodes = context.Buildable.Length;
            context.ResetNodeProgress();
            context.BuildReport.NodeCount = context.Project.Nodes.Count;

            BuildUtilities.CreateBuildPathWithFallback(context);
            // Re-read after the output path has been created, so the folder opened later is the
            // one actually used.
            buildRoot = Build.BuildContext;
            BuildUtilities.CopyTerrainIfRequested();

            Build.Config.Mode = BuildMode.Region;

            foreach (var node in Project.Nodes.Where(x => x.State != NodeState.RenderCache)) {
                Build.InitializeCacheFolder(node);
            }

            context.Buildable = context.Project.Nodes.OrderByDescending(x => x.Position.X).ToArray();
            // The context is built from the X resolution only.
            var buildContext = new BuildContext(new Resolution(Build.Config.Sizing.Resolution.X));
            Build.BuildContext = buildContext;

            context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building region...", 0, 0));
            foreach (var node in context.Buildable) {
                CheckCancellation();
                // Disabled nodes are skipped here but were still counted in TotalNodes above.
                if (node.State == NodeState.Disabled) continue;
                Build.BuildNode(node, buildContext);
            }
        }
        finally {
            if (Build.Config.Runtime.OpenFolder) {
                Process.Start("explorer.exe", buildRoot);
            }

            UnsubscribeBuildEvents();
        }
    }
}
