namespace DalsaTec.Gaea.BuildManager.Model;

/// <summary>
/// Lifecycle of one tile bucket.
/// </summary>
public enum BucketState
{
    Pending,      // Not yet built
    InProgress,   // Being processed by a worker
    Completed,    // Successfully built
    Failed        // Encountered an error
}
