/*
 * Describes one progress update: its kind, message, optional fractions, and the node or item it
 * concerns.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Swarm;

public sealed record SwarmProgress(
    SwarmProgressKind Kind,
    string Message,
    double? Progress = null,
    double? OverallProgress = null,
    int? NodeId = null,
    string? NodeName = null,
    int? ItemIndex = null,
    int? ItemCount = null);
