namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Timing, cache, or failure details for a Gaea node execution event.
/// </summary>
/// <param name="NodeId">The Gaea node identifier.</param>
/// <param name="NodeName">The Gaea node name.</param>
/// <param name="Result">The node execution result.</param>
/// <param name="Tile">The tile index when reported.</param>
/// <param name="ElapsedMs">Elapsed time in milliseconds when reported.</param>
public sealed record SwarmNodeExecution(
    int NodeId,
    string NodeName,
    string Result,
    int? Tile,
    double? ElapsedMs);

/// <summary>
/// Node export completion details.
/// </summary>
/// <param name="NodeId">The exported node identifier.</param>
/// <param name="Artifact">The exported file or directory path.</param>
/// <param name="Tile">The exported tile index when reported.</param>
/// <param name="ElapsedMs">Export elapsed milliseconds when reported.</param>
/// <param name="Bytes">Bytes written when reported.</param>
public sealed record SwarmExportExecution(
    int? NodeId,
    string Artifact,
    int? Tile,
    double? ElapsedMs,
    long? Bytes);
