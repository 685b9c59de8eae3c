namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Outcome of a build run.
/// </summary>
internal enum BuildRunStatus
{
    /// <summary>
    /// Success is the only value that maps to exit code 0.
    /// </summary>
    Success,
    Failed
}
