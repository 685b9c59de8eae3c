using MessagePack;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using Serilog;
using Fx = DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine
{
	/// <summary>
	/// Object containing statistics for user analytics.
	/// </summary>
	[Serializable]
	[MessagePackObject] public class StatisticsData
	{
		/// <summary>
		/// Lists how many times a node has been built.
		/// </summary>
		[Key (0)] public Dictionary<string, int> NodeUsage = [];
		/// <summary>
		/// Lists how many times a node connection has been used.
		/// </summary>
		[Key (1)] public Dictionary<string, ConnectionStatistic> ConnectionStats = [];
	}
}

/// <summary>
/// Default object for very simplified analytics.
/// </summary>
/// <remarks>
/// Only node type names, node connections, their usage counts and build times are tracked.
/// This does NOT include any file information or node values.
/// </remarks>
internal static class UsageStatistics
{
	/// <summary>
	/// The active session of <see cref="StatisticsData"/>
	/// </summary>
	internal static StatisticsData Statistics = new();
	/// <summary>
	/// The path to the statistics file
	/// </summary>
	private static string DataFile = Paths.Settings + "Statistics.stat";

	/// <summary>
	/// Statistics load when the class is first used; a missing or corrupt file leaves an empty
	/// StatisticsData.
	/// </summary>
	static UsageStatistics()
	{
		LoadStatistics();
	}

	/// <summary>
	/// Returns the node with the highest build time
	/// </summary>
	public static Fx.Node GetNodeWithLongestBuildTime()
	{
		// First throws InvalidOperationException when NodeArray is empty.
		var result = NodeQueries.NodeArray.OrderByDescending(n => n.BuildTime).First();
		return result;
	}

	/// <summary>
	/// Returns the node with the shortest build time
	/// </summary>
	public static Fx.Node GetNodeWithShortestBuildTime()
	{
		// First throws when NodeArray is empty; ties keep the array order because LINQ ordering is
		// stable.
		var result = NodeQueries.NodeArray.OrderBy(n => n.BuildTime).First();
		return result;
	}

	/// <summary>
	/// Returns all nodes with a build time less than 1ms
	/// </summary>
	public static Fx.Node[] GetQuickNodes()
	{
		// Nodes that were never built and still report zero build time are also included.
		var result = NodeQueries.NodeArray.Where(n => n.BuildTime < 1).ToArray();
		return result;
	}

	public static Fx.Node[] GetNodesByBuildTimeDescending()
	{
		var result = NodeQueries.NodeArray.OrderByDescending(n => n.BuildTime).ToArray();
		return result;
	}

	/// <summary>
	/// Gets the times a node has been built by type name
	/// </summary>
	/// <param name="typeName">The name of the node to look up</param>
	/// <returns>How many times the node has been built per <see cref="UsageStatistics.Statistics"/></returns>
	internal static int GetNodeUsage(string typeName) => Statistics.NodeUsage.GetValueOrDefault(typeName, 0);
	/// <summary>
	/// Adds a count of node executions to the current session
	/// </summary>
	/// <param name="typeName">The type name of the node</param>
	internal static void IncrementNodeUsage(string typeName)
	{
		// A missing key starts at 1, so counts mean the number of builds recorded.
		if (Statistics.NodeUsage.ContainsKey(typeName))
		{
			Statistics.NodeUsage[typeName] += 1;
		}
		else
		{
			Statistics.NodeUsage.Add(typeName, 1);
		}
	}

	internal static void RecordConnection(string node, string port, string target)
	{
		// The key joins node, port and target with ':'; parts that contain ':' can produce the
		// same key for different triples.
		var guid = $"{node}:{port}:{target}";
		if (Statistics.ConnectionStats.ContainsKey(guid))
		{
			Statistics.ConnectionStats[guid].Count += 1;
		}
		else
		{
			// A new ConnectionStatistic starts with Count 1, so the first use is counted here.
			Statistics.ConnectionStats.Add(guid, new ConnectionStatistic(node, port, target));
		}
	}

	internal static string[] GetTopConnectionTargets(string node, string port, int count = 5)
	{
		// A connection needs more than three uses (Count of 4 or more) to be suggested; at most
		// count targets come back, most used first.
		var result = Statistics.ConnectionStats
			.Where(n => n.Value.Node == node)
			.Where(n => n.Value.Port == port)
			.Where(n => n.Value.Count > 3)
			.OrderByDescending(n => n.Value.Count)
			.Take(count)
			.Select(n => n.Value.Target)
			.ToArray();
		return result;

	}

	/// <summary>
	/// Loads the statistics file into the active session.
	/// </summary>
	internal static void LoadStatistics()
	{
		if (File.Exists(DataFile))
		{
			try
			{
				var bytes = File.ReadAllBytes(DataFile);
				// A failed read or deserialize keeps the statistics already in memory and only
				// logs the error.
				Statistics = MessagePackSerializer.Deserialize<StatisticsData>(bytes);
			}
			catch (Exception e)
			{
				Log.Error($"Error while trying to load statistics:\n{e}", e);
			}
		}
	}
	/// <summary>
	/// Writes the statistic data to a file.
	/// </summary>
	internal static void SaveStatistics()
	{
		try
		{
			var bytes = MessagePackSerializer.Serialize(Statistics);
			// The whole file is rewritten on every save; errors are logged and not thrown.
			File.WriteAllBytes(DataFile, bytes);
		}
		catch (Exception e)
		{
			Log.Error($"Error while trying to save statistics:\n{e}", e);
		}
	}
}

namespace DalsaTec.Gaea.Engine
{
	/// <summary>
	/// Encapsulates the connection between two nodes
	/// </summary>
	[Serializable]
	[MessagePackObject] public class ConnectionStatistic
	{
		/// <summary>
		/// Initializes a new instance of <see cref="ConnectionStatistic"/>
		/// </summary>
		public ConnectionStatistic() { }
		/// <summary>
		/// Initializes a new instance of <see cref="ConnectionStatistic"/>
		/// </summary>
		public ConnectionStatistic(string node, string port, string target)
		{
			Node = node;
			Port = port;
			Target = target;
		}
		/// <summary>
		/// The uniqueid of the node from which the connection originates
		/// </summary>
		[Key (0)] public string Node { get; set; }
		/// <summary>
		/// The name of the connection port on the node
		/// </summary>
		[Key (1)] public string Port { get; set; }
		/// <summary>
		/// The uniqueid of the node connection
		/// </summary>
		[Key (2)] public string Target { get; set; }
		/// <summary>
		/// The number of times this connection has been used
		/// </summary>
		[Key (3)] public int Count { get; set; } = 1;
	}
}
