// Members the graph canvas calls on the engine's NodeGraphHub (under its name MemoryLink) when a connection goes.
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

internal static class NodeGraphHubEditorMembersgraph
{
    extension(NodeGraphHub)
    {
        /// <summary>Drops the model link the input port holds (an unconnected port is left as it is).</summary>
        internal static void DeleteSafeTempEntries(Port port)
        {
            if (port?.Connection != null) port.DisconnectPort();
        }

        /// <summary>The nodes holding cached results, by id (the primary cache cluster).</summary>
        internal static Dictionary<int, CacheCollection> TempIdCache => ProjectSession.GetClusterDictionary(CacheClusters.Primary);

        /// <summary>The node lost an input: its caches go stale and it is built again.</summary>
        internal static void ConnectionRemove(Node node) => node.InvalidateNode();
    }
}
