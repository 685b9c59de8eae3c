/*
 * Base for modifiers attached to a node. By default they do nothing: Process returns null and
 * OnRemove is empty. FindNearestHeightfield picks the node that height-dependent logic should read
 * from: the session's current node first, otherwise an upstream height source of the modifier's
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Serialization.Converters;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Base class for modifiers within Gaea Engine.
    /// </summary>
    [Serializable]
    public class Modifier:IPropable
    {
        /// <summary>
        /// Gets or sets the name of the modifier.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the parent node of the modifier.
        /// </summary>
        public Node Parent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether has UI.
        /// </summary>
        public bool HasUI { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether it is an intrinsic modifier.
        /// </summary>
        public bool Intrinsic { get; set; }

        /// <summary>
        /// Gets or sets the order of the modifier in the stack.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Processes the input map and returns a modified map.
        /// </summary>
        /// <param name="map">The input map to process.</param>
        /// <returns>The processed map.</returns>
        internal virtual Map Process(Map map) => null;

        /// <summary>
        /// Called when the modifier is removed.
        /// </summary>
        internal virtual void OnRemove()
        {
        }

        /// <summary>
        /// Finds the nearest Height node for this modifier.
        /// Returns the session's current node when it is present in the graph; otherwise
        /// searches the ancestor chain (excluding the parent itself) and returns the last
        /// qualifying node in dependency order.
        /// </summary>
        /// <returns>The nearest Height node, or null if none found.</returns>
        internal Node FindNearestHeightfield()
        {
            // Whenever the current node id is in the graph, that node is returned. This happens
            // without checking that it is a heightfield or that it is not faulted.
            if (GraphNodes.Nodes.ContainsKey(EngineSession.CurrentNodeId)) return GraphNodes.Nodes[EngineSession.CurrentNodeId];
            List<Node> ancestors = BuildOrchestrator.CollectUpstreamNodes(this.Parent);
            // The parent is removed so a modifier never picks the node it is attached to.
            if (ancestors.Contains(this.Parent)) ancestors.Remove(this.Parent);
            // The last match in the list from CollectUpstreamNodes wins; faulted nodes and nodes
            // that are not heightfields are skipped, and an empty list or no match gives null.
            return ancestors.LastOrDefault((Node x) => x.State != CacheState.Faulted && x.IsHeightfield);
        }
    }
}
