namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// The kind of a <see cref="SwarmProgress"/> update.
/// </summary>
public enum SwarmProgressKind
{
    Stage,
    Initializing,
    Opening,
    PreparingBuild,
    BuildStarted,
    NodeStarted,
    NodeProgress,
    NodeFinished,
    ExportStarted,
    ExportFinished,
    BucketStarted,
    BucketFinished,
    TileStarted,
    TileFinished,
    Integrating,
    Warning,
    Completed,
    Cancelled,
    Failed,
}
