/*
 * Declares five positional records with value equality and init-only properties, so every sample,
 * stage and check stays fixed once constructed.
 */

namespace DalsaTec.Gaea.Swarm;

public sealed record SwarmMemorySample(double ElapsedMs, long WorkingSetBytes, long ManagedHeapBytes, long AllocatedBytes);

/// <summary>
/// Tile is nullable, so a stage can be recorded without a tile number.
/// </summary>
public sealed record SwarmStage(string Name, double ElapsedMs, int? Tile);

public sealed record SwarmEnvironment(string OS, string Architecture, int LogicalProcessors, long AvailableManagedMemoryBytes);

/// <summary>
/// Either estimate may be null, while Warning is a required non-nullable string.
/// </summary>
public sealed record SwarmAnalysis(int TargetCount, int GraphNodeCount, long? EstimatedPeakBytes, long? EstimatedAllocatedBytes, string Warning);

public sealed record SwarmCheck(string Name, string Status, string Detail);
