/*
 * Moves per-node caches of the default cluster out of memory and back, working over the nodes in
 * NodeQueries.NodeArray. Offloading goes through OffloadNode, which first checks the node's
 * primary disk cache. RefreshAllNodes reloads the output caches of each non-baked node and uses
 * the loaded resolution to decide whether the node counts as complete. Progress is reported per
 * node, and per-node failures are logged rather than thrown.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class NodeCacheManager
{
	private static bool enabled;
	/// <summary>
	/// The path joins the default cluster path, the project file stem, " - " and the project Id,
	/// and ends in a slash.
	/// </summary>
	internal static string CacheDirectory => ProjectSession.GetClusterPath(CacheClusters.Default) + "/" + IoHelpers.GetFileStem(ProjectSession.ProjectPath) + " - " + ProjectSession.project.Id + "/";
	public static bool Enabled
	{
		get
		{
			return enabled;
		}
		set
		{
			enabled = value;
		}
	}

	internal static void OffloadNode(Node node)
	{
		try
		{
			// A node with no primary cache counts as valid, so offloading goes on over whatever
			// caches its collection holds.
			if (!HasValidDiskCache(node))
			{
				Log.Debug("Cache destroyed prematurly, not safe to proceed.");
				return;
			}
			ProgressTracker.Log("Cache for [" + node.Name + "] was not valid, but forcing deletion as we were asked to ignore.");
			foreach (Cache value in ProjectSession.GetCacheCollection(node.Id, CacheClusters.Default).Values)
			{
				value.Offload();
			}
		}
		catch (Exception ex)
		{
			Log.Error("Node caching problem");
			Log.Error(StringExtensions.Sanitize(ex.ToString()));
		}
	}

	internal static bool HasValidDiskCache(Node node)
	{
		Cache cache = ProjectSession.FindPrimaryCache(node.Id, "default");
		if (cache != null)
		{
			return cache.IsDiskCacheValid();
		}
		return true;
	}

	internal static void OffloadCompletedNodes()
	{
		Log.Information("Offloading Nodes...");
		// Only completed nodes with no state override are offloaded. Progress is reported before
		// each node, so four nodes report 0, 25, 50 and 75.
		Node[] nodes = NodeQueries.NodeArray.Where((Node x) => x.State == NodeState.Complete && x.StateOverride == 0).ToArray();
		for (int i = 0; i < nodes.Length; i++)
		{
			ProgressTracker.SetProgress((float)i / (float)nodes.Length * 100f);
			OffloadNode(nodes[i]);
		}
	}

	internal static void OffloadOutdatedNodes()
	{
		Log.Information("Freezing Nodes...");
		// Same filter as OffloadCompletedNodes, further limited to nodes whose last update has
		// passed the session's cache idle interval.
		Node[] nodes = NodeQueries.NodeArray.Where((Node x) => x.State == NodeState.Complete && x.StateOverride == 0 && ExceptionFormatter.IsExpired(x.LastUpdate, ProjectSession.CacheIdleInterval)).ToArray();
		for (int i = 0; i < nodes.Length; i++)
		{
			ProgressTracker.SetProgress((float)i / (float)nodes.Length * 100f);
			OffloadNode(nodes[i]);
		}
	}

	internal static bool ClearOffloadedCaches()
	{
		// When the cache folder is absent this returns false without touching caches. Otherwise
		// every cache of every node in the default cluster deletes its offloaded copy.
		if (Directory.Exists(CacheDirectory))
		{
			foreach (KeyValuePair<int, CacheCollection> item in ProjectSession.GetClusterDictionary(CacheClusters.Default))
			{
				foreach (Cache value in item.Value.Values)
				{
					value.DeleteOffloaded();
				}
			}
			return true;
		}
		return false;
	}

	internal static void RefreshAllNodes()
	{
		if (!Directory.Exists(CacheDirectory))
		{
			return;
		}
		Log.Information("Checking caches for offloading...");
		for (int i = 0; i < NodeQueries.NodeArray.Length; i++)
		{
			Node node = NodeQueries.NodeArray[i];
			if (node.StateOverride != StateOverride.Baked)
			{
				RefreshNode(node);
			}
			ProgressTracker.SetProgress((float)i / (float)NodeQueries.NodeArray.Length * 100f);
		}
	}

	private static void RefreshNode(Node node)
	{
		if (node.StateOverride == StateOverride.Baked)
		{
			return;
		}
		Port[] outs = node.Outs;
		for (int i = 0; i < outs.Length; i++)
		{
			Port port = outs[i];
			try
			{
				// A missing file is only logged; the cache is still marked Ready and reloaded.
				// Only data wider than 2 along X marks the node Complete, any other result flags
				// the cache stale, and the offloaded copy is deleted either way. A failure on one
				// port is logged and the next port is still processed.
				Cache cache = ProjectSession.CreateCache(node.Id, port.Name, new Map(GeneralExtensions.ToResolution(2), 1), CacheClusters.Default);
				if (!File.Exists(cache.Filename))
				{
					Log.Debug("cache file missing at cache check for offload [" + node.Name + "]");
				}
				cache.State = CacheState.Ready;
				cache.Reload();
				if (cache.Data != null && cache.Data.Resolution.X > 2)
				{
					node.State = NodeState.Complete;
				}
				else
				{
					cache.IsStale = true;
				}
				cache.DeleteOffloaded();
			}
			catch (Exception ex)
			{
				Log.Error(StringExtensions.Sanitize(ex.ToString()));
			}
		}
	}
}
