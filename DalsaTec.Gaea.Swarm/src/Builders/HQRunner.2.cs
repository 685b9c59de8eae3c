/*
 * Builds only the requested target node with the HQ cache cluster, instead of reporting per-node
 * progress. Execute sets up export and caching state and makes the target node the only buildable
 * entry. It then prepares the build path and makes one ExportValues.Build call. Ancestor-finished
 * events are also routed to the BuildFinished override, which flushes a successful node's caches
 * and drops the HQ cluster. A Failed result is raised as an exception so the caller records a
 * failure.
 */
using System.Diagnostics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Cache;
using DalsaTec.Gaea.Engine.Export;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

internal sealed class HQRunner : BuildRunnerBase
{
    public HQRunner(SwarmContext context) : base(context)
    {
    }

    public override void Execute()
    {
        // Passing true also sends upstream finishes to the override; the finally passes the same
        // flag, so both handlers are detached even when the build throws.
        SubscribeBuildEvents(true);
        try
        {
            Context.Report(new SwarmProgress(SwarmProgressKind.PreparingBuild, "Preparing standard build..."));
            ExportValues.InitExport(true);

            if (Context.Request.IgnoreCache)
            {
                CacheManager.RemoveCache(false);
                ExportValues.CachingEnabled = false;
            }
            else
            {
                ExportValues.CachingEnabled = true;
            }

            // The buildable list holds just the target node, so TotalNodes is 1 while NodeCount
            // records every node in the project.
            Context.Buildable = [ProjectValues.Nodes[Context.Request.TargetNode]];
            Context.TotalNodes = Context.Buildable.Length;
            Context.ResetNodeProgress();
            Context.BuildReport.NodeCount = ProjectValues.Nodes.Count;

            BuildUtilities.CreateBuildPathWithFallback(Context);
            BuildUtilities.CopyTerrainIfRequested();
            GaeaValues.Values.Project.Mode = BuildMode.Full;
            ExportValues.BuildSetup();

            BuildContext buildContext = new(GaeaValues.Values)
            {
                Cluster = CacheClusters.EngineHQ
            };

            // The loop runs once over the single target, so its result alone decides whether the
            // build throws below.
            BuildResult result = BuildResult.Failed;
            Context.Report(new SwarmProgress(SwarmProgressKind.BuildStarted, "Building terrain...", 0, 0));
            foreach (Gaea.Engine.Fx.Node node in Context.Buildable)
            {
                CheckCancellation();
                Log.Information("Building {NodeName}", node.Name);
                result = ExportValues.Build(node, buildContext);
            }

            if (result == BuildResult.Failed) throw new InvalidOperationException("Build failed.");
            // Opening the folder happens only after a non-failed build and only when the project's
            // runtime setting asks for it.
            if (GaeaValues.Values.Project.Mode.Runtime.OpenFolder) Process.Start("explorer.exe", ExportValues.BuildPath);
        }
        finally
        {
            UnsubscribeBuildEvents(true);
        }
    }

    /// <summary>
    /// Because the base handler is not called, no NodeFinished report is sent and no export is
    /// started from this handler.
    /// </summary>
    protected override void BuildFinished(Gaea.Engine.Fx.Node node, BuildResult result, BuildContext buildContext)
    {
        // HQ intentionally does not update node progress because upstream nodes are built silently.
        if (result == BuildResult.Succeeded || result == BuildResult.FinishedDownstream)
        {
            // Only the finished node's caches in the build context's cluster are flushed, and only
            // on success.
            foreach (var cache in CacheManager.GetClusters(node.Id, buildContext.Cluster))
            {
                cache.Value.Flush();
            }
        }

        // The HQ cluster is removed after every finish, whatever the result.
        CacheManager.RemoveCache(CacheClusters.EngineHQ);
    }
}
