// NodeUtility: refreshes nodes, their caches and the graph's view of them (the HQ build and the preview command call it).
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class NodeUtility
{
    /// <summary>The views re-read the graph; <paramref name="invalidate"/> also invalidates every node so that each builds again.</summary>
    internal static void Refresh(bool invalidate)
    {
        if (invalidate)
            foreach (Node node in U.Nodes.ToArray()) node.InvalidateNode();
        NodeGraphHub.ReloadView();
    }

    /// <summary>Brings the node's offloaded output back into memory; true when its output holds a map.</summary>
    internal static bool Refresh(Node node)
    {
        Cache cache = ProjectSession.FindPrimaryCache(node.Id);
        if (cache?.State == CacheState.Offloaded) cache.Reload();
        return cache?.Data != null;
    }

    /// <summary>The node elements take their nodes' current cache status.</summary>
    internal static void RefreshNodes() => ProjectSession.TriggerCacheStatusChanged();
}
