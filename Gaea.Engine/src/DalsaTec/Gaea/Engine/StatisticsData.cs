using System.Collections.Generic;
using MessagePack;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Statistics Data
/// </summary>
[MessagePackObject]
[System.Serializable]
public class StatisticsData
{
    /// <summary>
    /// Gets or sets the node usage.
    /// </summary>
    [Key(0)] public Dictionary<string, int> NodeUsage = new();

    /// <summary>
    /// Gets or sets the connection stats.
    /// </summary>
    [Key(1)] public Dictionary<string, ConnectionStatistic> ConnectionStats = new();
} 
