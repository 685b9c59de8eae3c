/*
 * Abstract base for the build runners: each subclass implements Execute, and this class turns the
 * engine's static build, export and progress events into SwarmProgress reports sent through the
 * shared SwarmContext. The handlers are attached to static events, so every SubscribeBuildEvents
 * call must be matched by an UnsubscribeBuildEvents call with the same flag. Otherwise they stay
 * attached after the run. Cancellation is checked when a node or export starts and after a node
 * finishes. A node that finishes with Succeeded or FinishedDownstream then starts its own export.
 */
using System.IO;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Cache;
using DalsaTec.Gaea.Engine.Export;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

internal abstract class BuildRunnerBase
{
    protected readonly SwarmContext Context;

    protected BuildRunnerBase(SwarmContext context)
    {
        Context = context;
    }

    public abstract void Execute();

    /// <summary>
    /// When the flag is true, ancestor-finished events go to the same BuildFinished handler as
    /// normal finishes.
    /// </summary>
    protected void SubscribeBuildEvents(bool includeAncestorFinished = false)
    {
        Fx._ProgressUpdated += ProgressUpdated;
        Build._BuildStarted += BuildStarted;
        Build._BuildFinished += BuildFinished;
        Build._ExportStarted += ExportStarted;
        Build._ExportFinished += ExportFinished;
        if (includeAncestorFinished) Build._AncestorFinished += BuildFinished;
    }

    protected void UnsubscribeBuildEvents(bool includeAncestorFinished = false)
    {
        Fx._ProgressUpdated -= ProgressUpdated;
        Build._BuildStarted -= BuildStarted;
        Build._BuildFinished -= BuildFinished;
        Build._ExportStarted -= ExportStarted;
        Build._ExportFinished -= ExportFinished;
        if (includeAncestorFinished) Build._AncestorFinished -= BuildFinished;
    }

    protected virtual void BuildStarted(Gaea.Engine.Fx.Node node)
    {
        // Checking first means a cancelled run throws before another node's start is logged or
        // reported.
        CheckCancellation();
        Log.Information("[{NodeId}] {NodeName} - Build Started", node.Id, node.Name);
        Context.Report(new SwarmProgress(SwarmProgressKind.NodeStarted, $"Building {node.Name}...", 0, nodeId: node.Id, nodeName: node.Name));
    }

    protected virtual void BuildFinished(Gaea.Engine.Fx.Node node, BuildResult result, BuildContext buildContext)
    {
        Log.Information("[{NodeId}] {NodeName} - Build Finished: {Result}", node.Id, node.Name, result);
        // Only these three results advance the shared completed-node count; any other result, such
        // as Failed, reports an overall progress of 0 instead of the current value.
        double overallProgress = result is BuildResult.Succeeded or BuildResult.FinishedDownstream or BuildResult.UpdatedIO
            ? Context.CompleteNode()
            : 0;

        Context.Report(new SwarmProgress(SwarmProgressKind.NodeFinished,
            result == BuildResult.Failed ? node.Name + " failed." : node.Name + " complete.", 1, overallProgress, node.Id, node.Name));
        // Cancellation is checked only after the finish is reported, so the last finished node
        // still shows up in progress before the throw.
        CheckCancellation();

        // UpdatedIO counts toward progress above but does not start an export.
        if (result is BuildResult.Succeeded or BuildResult.FinishedDownstream)
        {
            node.StartExport();
        }
    }

    protected virtual void ExportStarted(Gaea.Engine.Fx.Node node, string artifact)
    {
        CheckCancellation();
        // The node may be null here; the null-conditional accesses then give an empty name in the
        // message and null id and name.
        Context.Report(new SwarmProgress(
            SwarmProgressKind.ExportStarted,
            $"Exporting {node?.Name} - {Path.GetFileName(artifact)}...",
            nodeId: node?.Id,
            nodeName: node?.Name));
    }

    protected virtual void ExportFinished(Gaea.Engine.Fx.Node node, string artifact)
    {
        Context.Report(new SwarmProgress(
            SwarmProgressKind.ExportFinished,
            $"Exported {Path.GetFileName(artifact)}.",
            nodeId: node?.Id,
            nodeName: node?.Name));
    }

    protected virtual void ProgressUpdated()
    {
        // Fx.Progress is read as a percentage, so 45 becomes 0.45, and an out-of-range 120 is
        // clamped to 1.
        Context.Report(new SwarmProgress(SwarmProgressKind.NodeProgress, string.Empty, Math.Clamp(Fx.Progress / 100.0, 0, 1)));
    }

    protected void CheckCancellation()
    {
        Context.ThrowIfCancellationRequested();
        // The global StopFlag is a second cancellation source; it raises
        // OperationCanceledException with the context token, so SwarmRunner records it as
        // Cancelled rather than Failed.
        if (StopFlag.Stop) throw new OperationCanceledException(Context.CancellationToken);
    }
}
