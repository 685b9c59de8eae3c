/* What nodes read of the running session under the names they use: the input map of a port, the current terrain, mode and project, cached maps. */
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

internal static class PortData
{
    internal static Map GetMap(Port port) => port.GetMap();
}

internal static class Session
{
    internal static Terrain Terrain => ProjectSession.Terrain;
    internal static ApplicationMode Mode => ProjectSession.AppMode;
    internal static Project Project => ProjectSession.project;
    internal static BuildDefinition Settings => ProjectSession.CurrentBuildDefinition;

    internal static Cache GetCache(int node, string key) => NodeCache.Get(node, key);

    internal static Cache SetCache(int node, string key, Map map, CacheClusters cluster) => NodeCache.Set(node, key, map, cluster);
}

/// <summary>A node's cached maps, by node id and key, in whichever cache cluster holds them.</summary>
internal static class NodeCache
{
    private static readonly CacheClusters[] Clusters = [CacheClusters.Primary, CacheClusters.Bakes, CacheClusters.HQ, CacheClusters.Temporary, CacheClusters.Mixed];

    internal static Cache Get(int node, string key) =>
        Clusters.Select(c => ProjectSession.FindCache(node, c, key)).FirstOrDefault(c => c != null);

    internal static Cache Set(int node, string key, Map map, CacheClusters cluster) => ProjectSession.CreateCache(node, key, map, cluster);
}

internal static class NodeIds
{
    /// <summary>The cached output of the node with this id on the given port.</summary>
    internal static Cache GetInput(this int node, string port) => NodeCache.Get(node, port);
}

internal static class Application
{
    internal static ApplicationMode Mode => ProjectSession.AppMode;

    /// <summary>Drops the thumbnail buffer held under this thumbprint, so the node's thumbnail is drawn afresh.</summary>
    internal static void QueueForRebuild(Guid thumbprint) => ProjectSession.RemoveThumbprintBuffer(thumbprint);
}

internal static class constants
{
    internal static Terrain Terrain => ProjectSession.Terrain;
}
