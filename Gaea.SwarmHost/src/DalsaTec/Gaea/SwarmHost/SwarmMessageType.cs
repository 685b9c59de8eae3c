namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Describes the semantic role of a line from standard output or standard error.
/// </summary>
internal enum SwarmMessageType : byte
{
    /// <summary>
    /// The line was written to standard output.
    /// </summary>
    Output,

    /// <summary>
    /// The line was written to standard error.
    /// </summary>
    Error,

    /// <summary>
    /// The line is a completion marker.
    /// </summary>
    Completed,
}
