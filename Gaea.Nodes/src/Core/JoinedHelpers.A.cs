/* Helpers some node files call under another name; each hands on to the engine member or does the small job its callers describe. */
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
    /// <summary>The node map cache, called by macros under this name.</summary>
    internal static class Memcache
    {
        internal static Cache AddOrUpdate(int node, Map map) => NodeCache.Set(node, "Out", map, CacheClusters.Primary);
        internal static Cache AddOrUpdate(int node, string port, Map map, int cluster) => NodeCache.Set(node, port, map, (CacheClusters)cluster);
        internal static Cache Get(int node, string port) => NodeCache.Get(node, port);
        internal static void Remove(int node) => ProjectSession.ClearCacheCollection(node, CacheClusters.Primary);
    }

    /// <summary>A node's build state by id, called by loops and macros under this name.</summary>
    internal static class Spinners
    {
        internal static Spinner Get(int node) => new(node);
    }

    internal readonly record struct Spinner(int Node)
    {
        /// <summary>Sends the node back to Ready with its caches stale, so it builds again.</summary>
        internal void Reset() => ProjectSession.MarkNodeCachesStale(Node);
    }

    /// <summary>The running build's context, called by nodes under this name.</summary>
    internal static class Context
    {
        internal static BuildContext GetSnapshot() => BuildOrchestrator.CurrentContext.GetSnapshot();
    }

    /// <summary>The user preferences, called by export nodes under this name.</summary>
    internal static class Garden
    {
        internal static Preferences Preferences => NodeRegistry.Preferences;
    }

    /// <summary>Copies a buffer read back from the native erosion core into a managed array.</summary>
    internal static class PoolArray
    {
        internal static float[] ToFloat(float[] data) => (float[])data.Clone();
    }

    internal static class JoinedHelpersA
    {
        /// <summary>Keeps the current first asset in a new slot 0 while a macro runs; PopAssetsHead drops it again.</summary>
        internal static void PushAssetsHead(this Project project) => project.Assets.Insert(0, project.CurrentTerrain);
        internal static void PopAssetsHead(this Project project) => project.Assets.RemoveAt(0);

        /// <summary>Every node upstream of this one, nearest first.</summary>
        internal static List<Node> GetBackwardsDependencyTree(this Node node) =>
            Walk(node, n => n.Ins.Select(p => p.Connection?.TargetNode()));

        /// <summary>Every node downstream of this one in the terrain, nearest first.</summary>
        internal static Node[] GetForwardsDependencyTree(this Node node) =>
            Walk(node, n => ProjectSession.Terrain.Nodes.Values.Where(d => d.Ins.Any(p => p.Connection?.TargetNode() == n))).ToArray();

        private static List<Node> Walk(Node start, System.Func<Node, IEnumerable<Node?>> next)
        {
            var found = new List<Node>();
            var queue = new Queue<Node>([start]);
            while (queue.Count > 0)
                foreach (var n in next(queue.Dequeue()))
                    if (n != null && n != start && !found.Contains(n)) { found.Add(n); queue.Enqueue(n); }
            return found;
        }

        /// <summary>Blends the map toward a constant: amount 1 keeps the map, 0 gives the constant.</summary>
        internal static Map Blend(this Map map, float value, float amount) => map.Each(x => value + (x - value) * amount);

        extension(BuildContext context)
        {
            /// <summary>The build definition's settings the running build follows.</summary>
            internal BuildOutputSettings Output => ProjectSession.CurrentBuildDefinition.Output;
            internal BuildSizingSettings Sizing => ProjectSession.CurrentBuildDefinition.Sizing;
            internal BuildTileSettings Tiles => ProjectSession.CurrentBuildDefinition.Tiles;
        }

        /// <summary>The node's cached map under this key, or null.</summary>
        internal static Map? Find(this Node node, string key) => NodeCache.Get(node.Id, key)?.Data;

        /// <summary>Stretches the map's range onto 0..1, keeping the order of heights.</summary>
        internal static Map RemapMonotonicImpl(this Map map) => MapFlip.AutoLevels(map);

        /// <summary>True when the two key sets differ.</summary>
        internal static bool NotContainsAllOfAny(this string[] a, string[] b) => !a.ToHashSet().SetEquals(b);
    }
}
