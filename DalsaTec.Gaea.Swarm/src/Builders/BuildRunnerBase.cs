/*
 * Forwards the engine's static node build and export events to a runner. Each event goes first to
 * the optional diagnostics sink, then to a virtual handler that logs, reports SwarmProgress
 * through the shared SwarmContext and checks for cancellation. Runners subscribe before building
 * and unsubscribe in a finally block, because the events are static and would otherwise keep
 * calling a finished runner. A successful or cached finish advances the overall count and starts
 * that node's export.
 */
using System.IO;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Swarm.Builders;

/// <summary>
/// Shared event wiring and progress reporting for all build runners.
/// </summary>
internal abstract class BuildRunnerBase
{
    protected readonly SwarmContext Context;

    protected BuildRunnerBase(SwarmContext context)
    {
        this.Context = context;
    }

    public abstract void Execute();

    /// <summary>
    /// Each call must be paired with UnsubscribeBuildEvents using the same flag. The ancestor event
    /// uses the same finish handler, so ancestor completions are counted and exported too.
    /// </summary>
    protected void SubscribeBuildEvents(bool includeAncestorFinished = false)
    {
        BuildOrchestrator.Progress += ProgressUpdated;
        BuildOrchestrator.NodeStarted += ObserveStarted;
        BuildOrchestrator.NodeFinished += ObserveFinished;
        TerrainBuilder.ExportStarted += ObserveExportStarted;
        TerrainBuilder.ExportFinished += ObserveExportFinished;
        if (includeAncestorFinished)
        {
            BuildOrchestrator.NodeCompleted += ObserveFinished;
        }
    }

    protected void UnsubscribeBuildEvents(bool includeAncestorFinished = false)
    {
        BuildOrchestrator.Progress -= ProgressUpdated;
        BuildOrchestrator.NodeStarted -= ObserveStarted;
        BuildOrchestrator.NodeFinished -= ObserveFinished;
        TerrainBuilder.ExportStarted -= ObserveExportStarted;
        TerrainBuilder.ExportFinished -= ObserveExportFinished;
        if (includeAncestorFinished)
        {
            BuildOrchestrator.NodeCompleted -= ObserveFinished;
        }
    }

    private void ObserveStarted(Node node)
    {
        Context.Diagnostics?.NodeStarted(node);
        BuildStarted(node);
    }

    private void ObserveFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        Context.Diagnostics?.NodeFinished(node, result.ToString());
        BuildFinished(node, result, buildContext);
    }

    private void ObserveExportStarted(Node node, string artifact)
    {
        Context.Diagnostics?.ExportStarted(node, artifact);
        ExportStarted(node, artifact);
    }

    private void ObserveExportFinished(Node node, string artifact)
    {
        Context.Diagnostics?.ExportFinished(node, artifact);
        ExportFinished(node, artifact);
    }

    protected virtual void BuildStarted(Node node)
    {
        CheckCancellation();
        Log.Information("[{NodeId}] {NodeName} - Build Started", node.Id, node.Name);
        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeStarted,
            $"Building {node.Name}...",
            Progress: 0,
            NodeId: node.Id,
            NodeName: node.Name));
    }

    protected virtual void BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        Log.Information("[{NodeId}] {NodeName} - Build Finished: {Result}", node.Id, node.Name, result);

        // Only Success, Cached and Skipped advance the completed-node counter; any other result
        // reports overall progress as 0.
        var overall = result is BuildResult.Success or BuildResult.WasCached or BuildResult.Skipped
            ? Context.CompleteNode()
            : 0;

        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeFinished,
            result == BuildResult.Failed
                ? $"{node.Name} failed."
                : $"{node.Name} complete.",
            Progress: 1,
            OverallProgress: overall,
            NodeId: node.Id,
            NodeName: node.Name));

        // Checked after the report so the finish status reaches listeners before a cancellation
        // exception can be thrown.
        CheckCancellation();

        // Skipped nodes count as complete but start no export.
        if (result is BuildResult.Success or BuildResult.WasCached)
        {
            node.StartExport();
        }
    }

    protected virtual void ExportStarted(Node? node, string artifact)
    {
        CheckCancellation();
        Context.Report(new SwarmProgress(
            SwarmProgressKind.ExportStarted,
            $"Exporting {node?.Name} - {Path.GetFileName(artifact)}...",
            NodeId: node?.Id,
            NodeName: node?.Name));
    }

    protected virtual void ExportFinished(Node? node, string artifact)
    {
        Context.Report(new SwarmProgress(
            SwarmProgressKind.ExportFinished,
            $"Exported {Path.GetFileName(artifact)}.",
            NodeId: node?.Id,
            NodeName: node?.Name));
    }

    protected virtual void ProgressUpdated(int progress, int total)
    {
        // The engine's progress step over its step count, clamped to 0–1. For example, 45 of 100
        // gives 0.45 and 130 of 100 gives 1. No node id is attached to this report.
        var nodeProgress = total > 0 ? Math.Clamp((double)progress / total, 0, 1) : 0;
        Context.Report(new SwarmProgress(
            SwarmProgressKind.NodeProgress,
            string.Empty,
            Progress: nodeProgress));
    }

    /// <summary>
    /// Stops on either the context's cancellation token or the engine's TerrainBuilder.Keep flag
    /// being false. The latter throws an OperationCanceledException tied to the context token even
    /// when that token was not cancelled.
    /// </summary>
    protected void CheckCancellation()
    {
        Context.ThrowIfCancellationRequested();
        if (!TerrainBuilder.Keep)
        {
            throw new OperationCanceledException(Context.CancellationToken);
        }
    }
}
