/*
 * One counted connection: a source node, its port and the target it was wired to. It is stored
 * with MessagePack under fixed keys 0–3 and indexed by StatisticsStore with a "node:port:target"
 * string. The parameterless constructor lets the deserializer build instances before it sets the
 * properties.
 */
using MessagePack;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Connection Statistic
/// </summary>
[System.Serializable]
[MessagePackObject]
public class ConnectionStatistic
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionStatistic"/> class.
    /// </summary>
    public ConnectionStatistic()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionStatistic"/> class.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="port">The port.</param>
    /// <param name="target">The target.</param>
    public ConnectionStatistic(string node, string port, string target)
    {
        // Count keeps its initializer of 1, so creating an entry already counts one use.
        Node = node;
        Port = port;
        Target = target;
    }

    /// <summary>
    /// Gets or sets the node.
    /// </summary>
    [Key(0)]
    public string Node
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the port.
    /// </summary>
    [Key(1)]
    public string Port
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the target.
    /// </summary>
    [Key(2)]
    public string Target
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the count.
    /// </summary>
    [Key(3)]
    public int Count
    {
        // A fresh instance starts at 1. On load, the deserializer sets Count from the stored
        // value.
        get; set;
    } = 1;
}
