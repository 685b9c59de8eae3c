namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Status of a build request.
/// </summary>
internal enum BuildRunStatus
{
    /// <summary>
    /// Build completed successfully.
    /// </summary>
    Success,

    /// <summary>
    /// Build was cancelled.
    /// </summary>
    Cancelled,

    /// <summary>
    /// Build failed with compilation or runtime errors.
    /// </summary>
    Failed,
}
