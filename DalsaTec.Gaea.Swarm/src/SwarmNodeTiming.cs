namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Timing for one Gaea node execution.
/// </summary>
/// <param name="NodeId">The Gaea node identifier.</param>
/// <param name="NodeName">The Gaea node name.</param>
/// <param name="Duration">Execution duration.</param>
public sealed record SwarmNodeTiming(int NodeId, string NodeName, TimeSpan Duration);
