/*
 * Runs a standard, non-tiled build. It optionally cleans the cache and turns off node caching,
 * orders nodes by descending X and creates the output path. It then ensures node caches exist and
 * builds each node into one BuildContext created from the configured sizing. Subscribing with
 * cache events is paired with the matching unsubscribe in the finally block, which also opens the
 * output folder when configured.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

/// <summary>
/// Standard (non tiled) build runner
/// </summary>
internal sealed class StandardBuildRunner : BuildRunnerBase {
    /// <summary>
    /// Initializes a new instance of the <see cref="StandardBuildRunner"/> class.
    /// </summary>
    /// <param name="context">The swarm context.</param>
    public StandardBuildRunner(SwarmContext context) : base(context) { }

    /// <inheritdoc />
    public override void Execute() {
        SubscribeBuildEvents(setupCacheEvents: true);

        try {
            context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing standard build..."));
            Build.IsRegionBuild = true;

            // IgnoreCache both cleans the existing cache and sets AllowNodeCache to false for this
            // run.
            if (context.Request.IgnoreCache) {
                Cache.Clean(false);
                Build.AllowNodeCache = false;
            } else {
                Build.AllowNodeCache = true;
            }

            context.Buildable = context.Project.Nodes.OrderByDescending(x => x.Position.X).ToArray();
            context.TotalNodes = context.Buildable.Length;
            context.ResetNodeProgress();
            context.BuildReport.NodeCount = context.Project.Nodes.Count;

            BuildUtilities.CreateBuildPathWithFallback(context);
            BuildUtilities.CopyTerrainIfRequested();

            Build.Config.Mode = BuildMode.Standard;
            Build.EnsureNodeCaches();

            var buildContext = new BuildContext(Build.Config.Sizing);
            // Ends up holding only the last node's result; with no buildable nodes it stays Failed
            // and the build throws.
            var result = BuildResult.Failed;

            context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building terrain...", 0, 0));
            foreach (var node in context.Buildable) {
                CheckCancellation();
                Log.Information("Building {NodeName}", node.Name);
                result = Build.BuildNode(node, buildContext);
            }

            // Throwing inside the try still runs the finally block, so events are unsubscribed on
            // failure too.
            if (result == BuildResult.Failed) {
                throw new InvalidOperationException("Build failed.");
            }
        }
        finally {
            if (Build.Config.Runtime.OpenFolder) {
                Process.Start("explorer.exe", Build.BuildContext);
            }

            UnsubscribeBuildEvents(setupCacheEvents: true);
        }
    }
}
