using DalsaTec.Gaea.Engine.Fx;
using System.Threading;

namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Execution context for a single Swarm run.
/// </summary>
internal sealed class SwarmContext
{
    #region Fields
    private int nodeProgressDone;
    #endregion

    #region Properties
    public required SwarmRequest Request { get; init; }

    public required CancellationToken CancellationToken { get; init; }

    public required Action<SwarmProgress> Report { get; init; }

    public required SwarmBuildReport BuildReport { get; init; }

    public Node[] Buildable { get; set; } = Array.Empty<Node>();

    /// <summary>
    /// Denominator for CompleteNode; zero or less makes progress read 0.
    /// </summary>
    public int TotalNodes { get; set; }
    #endregion

    #region Methods
    public void ThrowIfCancellationRequested() => CancellationToken.ThrowIfCancellationRequested();

    /// <summary>
    /// Resets per-node progress.
    /// </summary>
    public void ResetNodeProgress() => nodeProgressDone = 0;

    /// <summary>
    /// Counts a completed node and returns the completed ratio against the node count.
    /// </summary>
    public double CompleteNode()
    {
        // Interlocked keeps the count exact when nodes finish on parallel threads.
        var done = Interlocked.Increment(ref nodeProgressDone);
        // Clamped so extra completions never push past 1; with 5 of 4 nodes done it returns 1, and
        // with no nodes it returns 0 instead of dividing by zero.
        return TotalNodes > 0 ? Math.Clamp(done / (double)TotalNodes, 0d, 1d) : 0d;
    }
    #endregion
}
