/*
 * Bakes nodes by building them into cache cluster A, then stores preview-ready copies of baked
 * nodes' outputs in cluster B, and can release them again. BakeNode prepares the inputs, hooks
 * bakeEvent to the orchestrator's events, builds, clears the input caches and hands off to
 * RunBake. RunBake defers some baked nodes as Pending and sends the rest to ProcessNode.
 * ProcessNode reloads caches through cacheNode, then either transforms them for a bucket or region
 * build or resizes them through ResizeOutputs. These steps share each node's State, StateOverride
 * and CacheStatus and ProjectSession's per-cluster cache dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using Serilog;
using EngineSession = global::ProjectSession;

internal static class NodeCacheBaker
{
	/// <summary>
	/// Joins the cluster A path, the project file stem and the project id, always ending with a
	/// slash.
	/// </summary>
	internal static string CacheLabel
	{
		get
		{
			return $"{ProjectSession.GetClusterPath(CacheClusters.A)}/{IoHelpers.GetFileStem(ProjectSession.ProjectPath)}_{ProjectSession.project.Id}/";
		}
	}


	/// <summary>
	/// Exceptions are logged and not rethrown; the catch also unhooks bakeEvent, so a failed bake
	/// leaves no handler behind.
	/// </summary>
	internal static void BakeNode(Node node)
	{
		try
		{
			// Nodes whose metadata name is "DisposableFx" are skipped with no state change.
			if (node.Metadata.Name == "DisposableFx") return;


			var buildContext = new BuildContext
			{
				Cluster = CacheClusters.A,
				Resolution = GeneralExtensions.ToResolution(ProjectSession.CurrentTerrainState.BakeResolution)
			};

			ProjectSession.ClearThumbprintBuffers();

			// Input nodes already Pending are left out, so none of the later marking or cache
			// clearing touches them.
			var nodes = BuildOrchestrator
				.CollectInputNodes(node)
				.Where(x => x.CacheStatus != NodeCacheStatus.Pending)
				.ToList();

			ProgressTracker.Log($"Baking {nodes.Count} nodes at {buildContext.Resolution}...");

			// When preview and bake resolutions match, clean inputs reuse their cluster B caches
			// instead of being rebuilt. A B entry is copied only when A has no entry for that
			// node. Every clean input is still marked cache-clean and Baked, even when nothing was
			// copied.
			if (ProjectSession.CurrentTerrainState.PreviewResolution == ProjectSession.CurrentTerrainState.BakeResolution)
			{
				var sourceCaches = ProjectSession.GetClusterDictionary(CacheClusters.B);
				var targetCaches = ProjectSession.GetClusterDictionary(CacheClusters.A);

				nodes.Where(n => n.State == NodeState.Clean)
				     .ToList()
				     .ForEach(
					     n =>
					     {
						     if (!targetCaches.ContainsKey(n.Id) && sourceCaches.ContainsKey(n.Id))
						     {
							     targetCaches.Add(n.Id, new CacheCollection());

							     foreach (var (port, cache) in sourceCaches[n.Id])
							     {
								     targetCaches[n.Id].Add(
									     port,
									     new Cache
									     {
										     Data = cache.Data?.Copy(),
										     Thumbprint = cache.Thumbprint,
										     Node = n.Id,
										     Port = port,
										     Cluster = CacheClusters.A
									     }
								     );
							     }
						     }

						     n.CacheStatus       = NodeCacheStatus.Clean;
						     n.StateOverride     = StateOverride.Baked;

					     }
				     );
			}
			else
			{
				// With differing resolutions, every input and the node itself are marked dirty, so
				// the build recomputes them at bake resolution.
				nodes.ForEach(n => n.State = NodeState.Dirty);
				node.State = NodeState.Dirty;
			}

			// Removing before adding keeps a repeated bake from subscribing bakeEvent twice.
			// Removing a handler that was never added does nothing.
			BuildOrchestrator.NodeFinished -= bakeEvent;
			BuildOrchestrator.NodeFinished += bakeEvent;
			BuildOrchestrator.NodeCompleted    -= bakeEvent;
			BuildOrchestrator.NodeCompleted    += bakeEvent;

			BuildOrchestrator.BuildNode(node, false, buildContext);

			// An input that is still not Clean and has no override was not finished by the build.
			// Its dependencies are rebuilt and the node is invalidated before the throw reaches
			// the catch below.
			if (nodes.Any(x => x.State != NodeState.Clean && x.StateOverride == StateOverride.None))
			{
				BuildOrchestrator.BuildDependencies(node);
				NodeGraphHub.InvalidateNode(node);
				throw new Exception("Failed to bake.");
			}

			BuildOrchestrator.NodeCompleted    -= bakeEvent;
			BuildOrchestrator.NodeFinished -= bakeEvent;

			ProjectSession.ClearPurgeFlags(CacheClusters.A);

			// For each input, the A caches are offloaded and then both clusters' collections are
			// cleared. RunBake then refills cluster B for baked nodes.
			foreach (var n in nodes)
			{
				ProjectSession.GetCacheCollection(n.Id, CacheClusters.A).Values.ToList().ForEach(c => c.Offload());
				ProjectSession.ClearCacheCollection(n.Id, CacheClusters.B);
				ProjectSession.ClearCacheCollection(n.Id, CacheClusters.A);
			}

			RunBake(false);
		}
		catch (Exception e)
		{
			Log.Error("can't bake");
			Log.Error(StringExtensions.Sanitize(e.ToString()));

			BuildOrchestrator.NodeCompleted    -= bakeEvent;
			BuildOrchestrator.NodeFinished -= bakeEvent;
		}
	}

	/// <summary>
	/// Only a finished build marks the node baked. Any other result, a cancelled one included,
	/// throws from inside the build's event.
	/// </summary>
	private static void bakeEvent(Node node, BuildResult buildResult, BuildContext buildContext)
	{
		if (buildResult == BuildResult.Done)
		{
			// Giving the node the Baked override also keeps it out of BakeNode's failure check,
			// which only looks at nodes with no override.
			node.StateOverride = StateOverride.Baked;
			node.State         = NodeState.Baked;
			return;
		}

		throw new Exception("Bake failed");
	}


	/// <summary>
	/// Releases the node and each of its dependency nodes from cluster A, then runs RunBake for the
	/// nodes still baked. The counter starts at 1, so three dependencies log 1/3, 2/3 and 3/3.
	/// </summary>
	internal static void ReleaseNodeTree(Node node)
	{
		var caches = ProjectSession.GetClusterDictionary(CacheClusters.A);
		var nodes  = BuildOrchestrator.GetDependencyNodes(node);

		releaseNode(node, caches);

		var count = nodes.Count();
		var current = 1;

		foreach (var _node in nodes)
		{
			ProgressTracker.Log($"Creating prefab index {current}/{count}");
			releaseNode(_node, caches);
			current += 1;
		}

		RunBake(false);
	}

	/// <summary>
	/// Always reprocesses the node itself, but reprocesses its dependency nodes only when they
	/// carry the Baked override.
	/// </summary>
	internal static void OffloadSubtree(Node node)
	{
		var nodes = BuildOrchestrator.GetDependencyNodes(node);

		ProcessNode(node);

		foreach (var _node in nodes)
		{
			if (_node.StateOverride == StateOverride.Baked)
				ProcessNode(_node);
		}
	}

	/// <summary>
	/// A Pending node is loaded and resized first, so it has preview caches before it loses its
	/// bake. It is then reset to Clean with no override, and its offloaded files are deleted.
	/// </summary>
	private static void releaseNode(Node node, Dictionary<int, CacheCollection> caches)
	{
		if (node.CacheStatus == NodeCacheStatus.Pending)
		{
			cacheNode(node);
			ResizeOutputs(node);
		}

		node.State         = NodeState.Clean;
		node.StateOverride = StateOverride.None;
		node.Touch();

		// This checks the live cluster A dictionary rather than the caches argument.
		// FindOutputCache may return null for a port, hence the null-conditional call.
		if (ProjectSession.GetClusterDictionary(CacheClusters.A).ContainsKey(node.Id))
		{
			foreach (var cache in node.Outs.Select(port => ProjectSession.FindOutputCache(node.Id, port.Name)))
			{
				cache?.DeleteOffloaded();
			}
		}

		// The removal from the passed dictionary happens even when no A entry existed.
		caches.Remove(node.Id);
	}

	/// <summary>
	/// Releases every node with the Baked override. ToArray takes a snapshot first, because
	/// releaseNode clears that override during the loop.
	/// </summary>
	public static void BakeAllNodes()
	{
		var caches = ProjectSession.GetClusterDictionary(CacheClusters.A);
		var nodes  = NodeQueries.NodeArray.Where(x => x.StateOverride == StateOverride.Baked).ToArray();
		var count = nodes.Length;
		var current = 1;

		foreach (var _node in nodes)
		{
			ProgressTracker.Log($"Releasing baked node {current}/{count}");
			releaseNode(_node, caches);
			current += 1;
		}
	}

	internal static List<Node> GetBakeableNodes()
		=> NodeQueries.OverriddenNodes
		              .Where(AllDependenciesBaked)
		              .ToList();

	/// <summary>
	/// With force false, a baked node for which AllDependenciesBaked returns false is kept as
	/// Pending instead of processed. ResizeOutputs and releaseNode pick up Pending nodes later.
	/// With no baked nodes the loop body never runs, so the progress division is never reached.
	/// </summary>
	internal static void RunBake(bool force = false)
	{
		ProgressTracker.Log("Preparing bake...");
		Log.Information("Running bake");

		var count = NodeQueries.NodeArray.Count(x => x.StateOverride == StateOverride.Baked);
		var current = 0;

		foreach (var node in NodeQueries.NodeArray)
		{
			if (node.StateOverride != StateOverride.Baked) continue;

			// The counter is raised before logging, so with four baked nodes the second one logs
			// "2 of 4" and sets progress to 50. Deferred nodes log but set no progress.
			current += 1;
			ProgressTracker.Log($"Baking {current} of {count}...");

			if (!force && !AllDependenciesBaked(node))
			{
				Log.Debug($"Deferring node {node.Id}: {node.Name}");
				node.CacheStatus   = NodeCacheStatus.Pending;
				node.StateOverride = StateOverride.Baked;
				continue;
			}

			Log.Debug($"Baking node {node.Id}: {node.Name}");
			ProcessNode(node);
			ProgressTracker.SetProgress((float)current / count * 100f);
		}

		ProgressTracker.Log("");
	}

	internal static void ProcessNode(Node node)
	{
		try
		{
			cacheNode(node);

			// Portion handling applies only in Build mode with a Bucket or Region build type.
			// Every other case resizes to preview.
			var isPortion = ProjectSession.CurrentBuildMode == BuildMode.Build;

			if (isPortion)
			{
				var type = ProjectSession.CurrentBuildDefinition.Mode.Type;
				isPortion = type == BuildType.Bucket || type == BuildType.Region;
			}

			if (isPortion)
				cachePortion(node);
			else
				ResizeOutputs(node);
		}
		catch (Exception e)
		{
			// On any failure, every baked node is turned back into an unbaked dirty node with its
			// A cache cleared. The log line runs once per reverted node, then a new exception is
			// thrown.
			foreach (var _node in NodeQueries.NodeArray.Where(x => x.StateOverride == StateOverride.Baked))
			{
				_node.StateOverride = StateOverride.None;
				_node.State         = NodeState.Dirty;
				ProjectSession.ClearCacheCollection(_node.Id, CacheClusters.A);
				Log.Information($"Reverted baked nodes after failure in {node.Id} ({node.Name})");
			}

			Log.Error("Can't cache node");
			Log.Error(StringExtensions.Sanitize(e.ToString()));
			throw new Exception("Failed to render node");
		}
	}

	/// <summary>
	/// For each output port, creates an A cache seeded with a map at ToResolution(30) and reloads
	/// it. Only reloaded data wider than 30 marks the node Clean; otherwise that port's cache is
	/// flagged stale. CacheStatus becomes Clean either way. On failure the node is reset and an
	/// exception with an empty message goes to ProcessNode.
	/// </summary>
	private static void cacheNode(Node node)
	{
		try
		{
			foreach (var port in node.Outs)
			{
				var portCache = ProjectSession.CreateCache(node.Id, port.Name, new Map(GeneralExtensions.ToResolution(30), 1), CacheClusters.A);

				portCache.Reload();

				var data = portCache.Data;

				if (data is not null && data.Resolution.X > 30)
				{
					node.State = NodeState.Clean;
				}
				else
				{
					portCache.IsStale = true;
				}
			}

			node.CacheStatus = NodeCacheStatus.Clean;
		}
		catch (Exception)
		{
			node.StateOverride = StateOverride.None;
			node.State         = NodeState.Dirty;
			ProjectSession.ClearCacheCollection(node.Id, CacheClusters.A);
			throw new Exception("");
		}
	}

	/// <summary>
	/// Transforms each port's A data for the current bucket or region, stores it in cluster B, then
	/// clears A. An unmatched build type returns at the first port without clearing A. Failures
	/// reset the node but are swallowed here.
	/// </summary>
	private static void cachePortion(Node node)
	{
		try
		{
			foreach (var port in node.Outs)
			{
				var data = ProjectSession
				          .FindOutputCache(node.Id, port.Name)
				          .Data;

				switch (ProjectSession.CurrentBuildDefinition.Mode.Type)
				{
					case BuildType.Bucket:
						data = TileMapper.TransformBucketMap(data, (object)BuildOrchestrator.currentBucket as Bucket);
						break;

					case BuildType.Region:
						data = TileMapper.CropRegionMap(data, (Region)(object)BuildOrchestrator.currentBucket);
						data = Transformer.Resize(data, ResolutionSettings.FullResolution, Transformer.ResizeMethod.HighQuality);
						break;

					default:
						return;
				}

				ProjectSession.CreateCache(node.Id, port.Name, data, CacheClusters.B);
			}

			ProjectSession.ClearCacheCollection(node.Id, CacheClusters.A);
		}
		catch (Exception)
		{
			node.StateOverride = StateOverride.None;
			node.State         = NodeState.Dirty;
			ProjectSession.ClearCacheCollection(node.Id, CacheClusters.A);
		}
	}

	/// <summary>
	/// Scans every node for one without the Baked override that has a connection to bakedNode. The
	/// scan always runs, but its result is returned only when the two early returns do not apply.
	/// Those returns give true for a node with a SaveDefinition in Build mode, and for a node with
	/// no connected outputs, including one with no outputs at all.
	/// </summary>
	internal static bool AllDependenciesBaked(Node bakedNode)
	{
		var result = false;

		foreach (var node in NodeQueries.NodeArray)
		{
			if (node.StateOverride != StateOverride.Baked && NodeExtensions.HasConnectionTo(node, bakedNode))
			{
				result = true;
				break;
			}
		}

		if (ProjectSession.CurrentBuildMode == BuildMode.Build && bakedNode.SaveDefinition != null)
			return true;

		if (bakedNode.Outs.All(p => !p.IsConnected))
			return true;

		return result;
	}

	/// <summary>
	/// Re-resizes each baked, non-pending node. Unless FeatureSettings.FirstSetting is set, it then
	/// fast-offloads every cache in cluster A.
	/// </summary>
	internal static void RefreshDirtyNodes()
	{
		foreach (var node in NodeQueries.NodeArray)
		{
			if (node.StateOverride == StateOverride.Baked && node.CacheStatus != NodeCacheStatus.Pending)
				ResizeOutputs(node);
		}

		if (!FeatureSettings.FirstSetting)
			FastOffloadAll();
	}

	internal static void FastOffloadAll()
	{
		foreach (var entry in ProjectSession.GetClusterDictionary(CacheClusters.A).SelectMany(x => x.Value))
		{
			entry.Value.FastOffload();
		}
	}

	/// <summary>
	/// A Pending node is processed first. Each port's cache is reloaded if it is not Loaded,
	/// copied, and resized to the portion's preview size. Editor mode uses LinearFast, otherwise
	/// HighQuality. The result is stored in cluster B. Ports with no cache or no data are skipped.
	/// </summary>
	internal static void ResizeOutputs(Node node)
	{
		var previewResolution = GeneralExtensions.ToResolution(ProjectSession.CurrentTerrainState.PreviewResolution);

		if (node.CacheStatus == NodeCacheStatus.Pending)
			ProcessNode(node);

		foreach (var port in node.Outs)
		{
			var cache = ProjectSession.FindOutputCache(node.Id, port.Name);

			if (cache != null && cache.State != CacheState.Loaded)
				cache.Reload();

			var data = cache?.Data?.Copy();

			if (data == null) continue;

			var info = data.Info;
			var method = Transformer.ResizeMethod.HighQuality;

			if (ProjectSession.AppMode == ApplicationMode.Editor)
				method = Transformer.ResizeMethod.LinearFast;

			// Bucket and Region compare against ProjectSession.PreviewResolution, while Whole and
			// any other value use the terrain state's preview resolution computed above.
			switch (ProjectSession.Portion)
			{
				case CurrentPortion.Bucket:
					data = TileMapper.CopyRegionParallel(data, BuildOrchestrator.currentBucket, ProjectSession.CurrentBuildDefinition.Sizing.EdgeBlending);

					if (data.Resolution != ProjectSession.PreviewResolution)
						data = Transformer.Resize(data, ProjectSession.PreviewResolution, method);
					break;

				case CurrentPortion.Region:
					data = TileMapper.CropRegionMap(data, (Region)(object)BuildOrchestrator.currentBucket);

					if (data.Resolution != ProjectSession.PreviewResolution)
						data = Transformer.Resize(data, ProjectSession.PreviewResolution, method);
					break;

				case CurrentPortion.Whole:
				default:
					if (data.Resolution != previewResolution)
						data = Transformer.Resize(data, previewResolution, method);
					break;
			}

			// The Info taken from the copy before transforming is put back, so the stored map
			// carries it even when a transform returns a new map.
			data.Info = info;
			ProjectSession.CreateCache(node.Id, port.Name, data, CacheClusters.B);
			// Dependencies are rebuilt once per port that had data, not once per node.
			BuildOrchestrator.BuildDependencies(node);
		}

		node.Touch();
	}


    /// <summary>
    /// Counts the input nodes and sums their render-cost estimates, then divides by 1024 twice with
    /// integer division. A total of 3,145,728 gives 3.
    /// </summary>
    public static (int nodeCount, long resolutionLength) CountAndSize(Node node, Resolution resolution)
    {
	    var nodes = BuildOrchestrator.CollectInputNodes(node);

	    var estimatedRam = nodes
		    .Sum(x => NodeExtensions.EstimateRenderCost(x, resolution, false)) / 1024 / 1024;

	    return (nodes.Count, estimatedRam);
    }
}
