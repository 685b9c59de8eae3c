/*
 * Orders the nodes reachable from the roots so predecessors come first. It then walks that order,
 * adding each node's render cost to a running total and a live set. CanRelease judges each live
 * node from its export, purge and accumulation flags and whether an unstarted node still reads it.
 * GetPeakFinish takes the largest Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

internal static class NodeScheduler
{
    /// <summary>
    /// requested starts at 1, and Finish is its value right after a node's cost is added, so a
    /// first node costing 3 gets Finish 4. Each live node CanRelease accepts then leaves the set,
    /// its cost moved from requested into peak, which is stored as Delay.
    /// </summary>
    internal static List<NodeTiming> ScheduleNodes(IEnumerable<Node> roots, DalsaTec.Gaea.Engine.Resolution resolution)
    {
        List<Node> sorted = SortTopologically(roots);
        Node[] nodes = sorted.ToArray();
        Dictionary<Node, NodeState> states = new Dictionary<Node, NodeState>(nodes.Length);
        HashSet<Node> live = new HashSet<Node>(nodes.Length);
        List<NodeTiming> timings = new List<NodeTiming>(sorted.Count);
        Node[] array = nodes;
        foreach (Node value in array)
        {
            states[value] = NodeState.NotStarted;
        }
        bool hasAccumulation = nodes.Any((Node x) => x.Metadata.UsesAccumulation);
        long requested = 1L;
        long total;
        foreach (Node item in sorted)
        {
            long cost = NodeExtensions.EstimateRenderCost(item, resolution, false);
            live.Add(item);
            requested += cost;
            long selfExport = requested;
            states[item] = NodeState.FinalReady;
            long peak = 1L;
            // Iterates a copy because the loop removes from the set.
            IEnumerable<Node> ready = live.ToArray();
            foreach (Node node in ready)
            {
                if (CanRelease(node, nodes, states, hasAccumulation))
                {
                    long releasedCost = NodeExtensions.EstimateRenderCost(node, resolution, false);
                    requested -= releasedCost;
                    peak += releasedCost;
                    live.Remove(node);
                }
            }
            total = requested;
            timings.Add(new NodeTiming(item, cost, peak, total, selfExport));
        }
        return timings;
    }

    /// <summary>
    /// Never below 1, so an empty sequence gives 1.
    /// </summary>
    internal static long GetPeakFinish(IEnumerable<NodeTiming> sequence)
    {
        long peak = 1L;
        foreach (var timing in sequence)
        {
            peak = Math.Max(peak, timing.Finish);
        }
        return peak;
    }

    /// <summary>
    /// Flag checks return false early. Otherwise it is false while any NotStarted node has an input
    /// wired to a node with this Id, a full pass over the tree per call.
    /// </summary>
    private static bool CanRelease(Node node, Node[] buildTree, Dictionary<Node, NodeState> dictionary, bool hasAccumulation)
    {
        if ((int)node.ExportState == 0)
        {
            return false;
        }
        if (dictionary[node] != NodeState.FinalReady)
        {
            return false;
        }
        if ((int)node.Purge == 0 || node.Metadata.PreventPurge)
        {
            return false;
        }
        // An accumulation node is held whenever any node in the tree uses accumulation.
        if (node.Metadata.AccumulationType.HasValue && hasAccumulation)
        {
            return false;
        }
        Node[] array = buildTree;
        foreach (Node node2 in array)
        {
            if (dictionary[node2] == NodeState.NotStarted && node2.Ins.Any((Port port) =>
            {
                int? id = port.GetConnectedNode()?.Id;
                int id2 = node.Id;
                return id == id2;
            }))
            {
                return false;
            }
        }
        return true;
    }

    private static List<Node> SortTopologically(IEnumerable<Node> roots)
    {
        var value = (ExportList: new List<Node>(8), Seen: new HashSet<Node>(8));
        {
            foreach (Node root in roots)
            {
                Visit(root, ref value);
            }
            return value.ExportList;
        }
    }

    /// <summary>
    /// Post-order: predecessors are added before the node. Seen stops repeats, so shared inputs and
    /// duplicate roots appear once and a cycle ends the recursion.
    /// </summary>
    private static void Visit(Node node, ref (List<Node> ExportList, HashSet<Node> Seen) values)
    {
        if (!values.Seen.Add(node))
        {
            return;
        }
        Node[] array = NodeOps.GetInputNodes(node).ToArray();
        foreach (Node root in array)
        {
            Visit(root, ref values);
        }
        values.ExportList.Add(node);
    }
}
