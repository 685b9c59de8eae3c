/*
 * Keeps per-user counts of node-type use and of node:port:target connections in memory. They are
 * loaded from usage.dat in the settings folder the first time the class is touched. Record methods
 * only change the in-memory data, and nothing reaches disk until SaveStatistics writes the whole
 * MessagePack blob. The build-time queries rank the nodes in GraphNodes.AllNodesInTheUniverse by
 * their BuildTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;

internal static class StatisticsStore
{
    /// <summary>
    /// The statistics data
    /// </summary>
    internal static DalsaTec.Gaea.Engine.StatisticsData Statistics = new ();

    /// <summary>
    /// The file name
    /// </summary>
    private static string _fileName;

    /// <summary>
    /// Initializes static members of the <see cref="StatisticsStore"/> class.
    /// </summary>
    static StatisticsStore()
    {
        // The path is joined with a backslash, not Path.Combine.
        _fileName = DalsaTec.Gaea.Paths.Settings + "\\usage.dat";
        // Loading in the static constructor means the first use of any member triggers the read. A
        // missing or unreadable file leaves the empty default data.
        LoadStatistics();
    }

    /// <summary>
    /// Gets the slowest node.
    /// </summary>
    /// <returns></returns>
    public static DalsaTec.Gaea.Engine.Fx.Node GetLongestBuildNode()
    {
        // First throws InvalidOperationException when the node collection is empty. The same
        // applies to GetShortestBuildNode.
        return GraphNodes.AllNodesInTheUniverse.OrderByDescending(n => n.BuildTime).First();
    }

    /// <summary>
    /// Gets the fastest node.
    /// </summary>
    /// <returns></returns>
    public static DalsaTec.Gaea.Engine.Fx.Node GetShortestBuildNode()
    {
        return GraphNodes.AllNodesInTheUniverse.OrderBy(n => n.BuildTime).First();
    }

    /// <summary>
    /// Gets the nodes reporting zero usage.
    /// </summary>
    /// <returns></returns>
    public static DalsaTec.Gaea.Engine.Fx.Node[] GetFastNodes()
    {
        // This keeps nodes whose BuildTime is below 1 and returns an empty array if there are
        // none.
        return GraphNodes.AllNodesInTheUniverse.Where(n => n.BuildTime < 1).ToArray();
    }

    /// <summary>
    /// Gets all nodes ordered by build time.
    /// </summary>
    /// <returns></returns>
    public static DalsaTec.Gaea.Engine.Fx.Node[] GetNodesByBuildTimeDesc()
    {
        return GraphNodes.AllNodesInTheUniverse.OrderByDescending(n => n.BuildTime).ToArray();
    }

    /// <summary>
    /// Gets the usage value for the type.
    /// </summary>
    /// <param name="type">The type.</param>
    /// <returns></returns>
    internal static int GetNodeUsage(string type)
    {
        // A type that has never been recorded reads as 0.
        return Statistics.NodeUsage.GetValueOrDefault(type, 0);
    }

    /// <summary>
    /// Increments the type.
    /// </summary>
    /// <param name="type">The type.</param>
    internal static void RecordNodeUsage(string type)
    {
        // The first record of a type stores 1, and each later call adds one.
        if (Statistics.NodeUsage.ContainsKey(type))
        {
            Statistics.NodeUsage[type]++;
        }
        else
        {
            Statistics.NodeUsage.Add(type, 1);
        }
    }

    /// <summary>
    /// Adds the connection statistics.
    /// </summary>
    /// <param name="nodeType">Type of the node.</param>
    /// <param name="port">The port.</param>
    /// <param name="targetNode">The target node.</param>
    internal static void RecordConnection(string nodeType, string port, string targetNode)
    {
        // For node "A", port "Out" and target "B" the key is "A:Out:B". A repeat call finds it and
        // raises Count from 1 to 2.
        var key = $"{nodeType}:{port}:{targetNode}";
        if (Statistics.ConnectionStats.ContainsKey(key))
        {
            Statistics.ConnectionStats[key].Count++;
        }
        else
        {
            // A new entry starts at Count 1 from the ConnectionStatistic initializer.
            Statistics.ConnectionStats.Add(key, new (nodeType, port, targetNode));
        }
    }

    /// <summary>
    /// Gets the watching node targets.
    /// </summary>
    /// <param name="node">The node.</param>
    /// <param name="port">The port.</param>
    /// <param name="count">The count.</param>
    /// <returns></returns>
    internal static string[] GetTopConnections(string node, string port, int count = 5)
    {
        // Only pairs recorded more than 25 times qualify. With counts 30, 26 and 25, the first two
        // targets come back, highest first, and the result holds at most count entries.
        return Statistics.ConnectionStats.
            Where(a=> a.Value.Node == node && a.Value.Port == port && a.Value.Count > 25)
            .OrderByDescending(a=>a.Value.Count)
            .Take(count)
            .Select(a=> a.Value.Target)
            .ToArray();
    }

    /// <summary>
    /// Loads the data.
    /// </summary>
    internal static void LoadStatistics()
    {
        if (File.Exists(_fileName))
        {
            try
            {
                // A successful read replaces the whole Statistics object, discarding anything
                // recorded before the load.
                Statistics = MessagePack.MessagePackSerializer.Deserialize<DalsaTec.Gaea.Engine.StatisticsData>(File.ReadAllBytes(_fileName));
            }
            catch (Exception ex)
            {
                // On failure the exception text is written into the log message and the current
                // data stays in place.
                Log.Error($"Exception during Stats.LoadData\r\n{ex}", ex);
            }
        }
    }

    /// <summary>
    /// Saves the data.
    /// </summary>
    internal static void SaveStatistics()
    {
        try
        {
            var ser = MessagePack.MessagePackSerializer.Serialize(Statistics);
            // The file is overwritten in full with the current snapshot on every save.
            File.WriteAllBytes(_fileName, ser);
        }
        catch (Exception ex)
        {
            Log.Error($"Exception during Stats.SaveData\r\n{ex}", ex);
        }
    }
}
