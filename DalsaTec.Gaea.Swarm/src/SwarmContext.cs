/*
 * Carries one build's request, cancellation token, progress callback, report, optional diagnostics
 * and buildable nodes through the build. Before a build, ResetNodeProgress zeroes the
 * finished-node count. Each CompleteNode call then raises it atomically and turns it into a
 * fraction of TotalNodes, so TotalNodes must be set first or progress stays at zero.
 */
using System.Threading;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Per-build context bag holding the request, cancellation, progress reporting, the buildable nodes, and diagnostics.
/// </summary>
internal sealed class SwarmContext
{
    /// <summary>
    /// The incoming swarm request.
    /// </summary>
    public required SwarmRequest Request { get; init; }

    /// <summary>
    /// Cancellation token observed during the build.
    /// </summary>
    public required CancellationToken CancellationToken { get; init; }

    /// <summary>
    /// Callback invoked to report progress milestones.
    /// </summary>
    public required Action<SwarmProgress> Report { get; init; }

    /// <summary>
    /// Build report being populated during execution.
    /// </summary>
    public required SwarmBuildReport BuildReport { get; init; }

    /// <summary>Build diagnostics/profiler.</summary>
    public SwarmDiagnostics? Diagnostics { get; set; }

    /// <summary>
    /// Buildable engine nodes.
    /// </summary>
    public Node[] Buildable { get; set; } = [];

    /// <summary>
    /// Total nodes tracked for progress accounting.
    /// </summary>
    public int TotalNodes { get; set; }

    /// <summary>
    /// Finished-node count, changed only by ResetNodeProgress and CompleteNode.
    /// </summary>
    private int completedNodes;

    /// <summary>
    /// Throws <see cref="OperationCanceledException"/> if cancellation has been requested.
    /// </summary>
    public void ThrowIfCancellationRequested()
        => CancellationToken.ThrowIfCancellationRequested();

    /// <summary>
    /// Resets per-build node progress counters before a build begins.
    /// </summary>
    public void ResetNodeProgress()
        => completedNodes = 0;

    /// <summary>
    /// Records that another node finished and returns the resulting 0..1 node progress.
    /// </summary>
    public double CompleteNode()
    {
        // Interlocked keeps the count exact when nodes finish on several threads at once.
        var done = Interlocked.Increment(ref completedNodes);
        // With TotalNodes 8, the third call gives 3/8 = 0.375; calls past 8 clamp to 1.0, and
        // TotalNodes 0 always yields 0.
        return TotalNodes > 0 ? Math.Clamp((double) done / TotalNodes, 0.0, 1.0) : 0.0;
    }
}
