/*
 * Builds one node into the HD cache cluster under a Rec2020 context and tidies up when the engine
 * reports that node done. BuildHD stores the node's id in shared static state and attaches
 * OnBuildFinished once to both engine events. The handler detaches itself, cleans the cluster and
 * resets purge to memory.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;

namespace DalsaTec.Gaea.Engine.IO;

public static class HDService 
{
	private static int HDNodeId { get; set; }
	public static void BuildHD(Node node)
	{
		var context = new BuildContext(ColorSpaceType.Rec2020, CacheClusters.HD);
		HDNodeId = node.Id;
		Ce.OnNodeChanged -= OnBuildFinished;
		Ce.OnNodeChanged += OnBuildFinished;
		Ce.OnNodeBuilt -= OnBuildFinished;
		Ce.OnNodeBuilt += OnBuildFinished;
		node.Purge = Purge.FromDiscHD;
		Ce.Build(node, context);
	}

	private static void OnBuildFinished(Node node, BuildResult a, BuildContext buildContext) 
	{
		if (node.Id != HDNodeId)
			return;
		Ce.OnNodeChanged -= OnBuildFinished;
		Ce.OnNodeBuilt -= OnBuildFinished;
		// A cache retrieval counts as success too; any other result throws after the handler has
		// already detached.
		if (a != BuildResult.Success && a != BuildResult.CacheRetrieve)
			throw new Exception(@"For some reason, the build was unsuccessful.");
		CacheManager.Cleanup(buildContext.Cluster);
		if (node.Id == HDNodeId)
			node.Purge = Purge.FromMemory;
	}
	public static void ClearHD() { CacheManager.GetCacheCluster(CacheClusters.HD).Clear(); }

	public static void ClearHD(int id) { CacheManager.GetCacheCluster(id, CacheClusters.HD).Clear(); }
}
