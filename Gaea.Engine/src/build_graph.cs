/*
 * Simulates how the estimated render cost of resident node results rises and falls across a build.
 * GetBuildOrder places every upstream node before its consumers. ComputeTimings walks that order,
 * adding each node's cost, recording the total right after the addition, then releasing resident
 * nodes that IsRetained no longer keeps. GetPeakUsage takes the largest recorded total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Duration is the node's own cost, DependencyCost the cost released after it, RunningTotal the
/// total after release, and EndTime the total before release.
/// </summary>
internal readonly record struct NodeTiming(Node OwnerNode, long Duration, long DependencyCost, long RunningTotal, long EndTime);

internal static class NodeScheduler
{
    internal static List<NodeTiming> ComputeTimings(
        IEnumerable<Node> nodes,
        Resolution resolution)
    {
        List<Node> order = GetBuildOrder(nodes);
        Node[] buildTree = order.ToArray();
        var states = new Dictionary<Node, NodeState>(buildTree.Length);
        var resident = new HashSet<Node>(buildTree.Length);
        var timings = new List<NodeTiming>(order.Count);

        foreach (Node node in buildTree)
        {
            states[node] = NodeState.Waiting;
        }

        // One node using accumulation makes IsRetained keep every node with an accumulation type
        // for the whole run.
        bool usesAccumulation = buildTree.Any(x => x.Metadata.UsesAccumulation);
        long total = 0;

        foreach (Node node in order)
        {
            long cost = NodeExtensions.EstimateRenderCost(node, resolution, false);
            // The node just added is itself a release candidate. Example: A (cost 10) feeds B
            // (cost 5); after A the total is 10, A kept because B waits; after B the peak is 15,
            // and if neither is otherwise retained both are released, leaving 0.
            _ = resident.Add(node);
            total += cost;
            long peak = total;
            states[node] = NodeState.Completed;

            long released = 0;
            // Iterating a snapshot allows removing from resident inside the loop; changing a
            // HashSet while enumerating it throws.
            Node[] candidates = resident.ToArray();
            for (int index = 0; index < candidates.Length; index += 1)
            {
                Node candidate = candidates[index];
                if (!IsRetained(candidate, buildTree, states, usesAccumulation))
                {
                    // The cost is estimated again with the same arguments rather than stored when
                    // the node was added.
                    long candidateCost = NodeExtensions.EstimateRenderCost(candidate, resolution, false);
                    total -= candidateCost;
                    released += candidateCost;
                    _ = resident.Remove(candidate);
                }
            }

            timings.Add(new NodeTiming(node, cost, released, total, peak));
        }

        return timings;
    }

    /// <summary>
    /// Returns 0 for an empty sequence.
    /// </summary>
    internal static long GetPeakUsage(
        IEnumerable<NodeTiming> timings)
    {
        long peak = 0;

        foreach (NodeTiming timing in timings)
        {
            peak = Math.Max(peak, timing.EndTime);
        }

        return peak;
    }

    /// <summary>
    /// Kept if the node has no export state, hasn't run, can't be purged, takes part in
    /// accumulation, or any still-waiting node has an input connected to it by Id; released only
    /// when none holds.
    /// </summary>
    private static bool IsRetained(
        Node node,
        Node[] buildTree,
        Dictionary<Node, NodeState> states,
        bool usesAccumulation)
    {
        if (node.ExportState == ExportState.None)
        {
            return true;
        }
        if (states[node] != NodeState.Completed)
        {
            return true;
        }
        if (node.Purge == PurgeState.None || node.Metadata.PreventPurge)
        {
            return true;
        }
        if (node.Metadata.AccumulationType.HasValue && usesAccumulation)
        {
            return true;
        }

        Node[] tree = buildTree;
        for (int index = 0; index < tree.Length; index += 1)
        {
            Node other = tree[index];
            if (states[other] == NodeState.Waiting && other.Ins.Any(port => NodeGraphHub.GetConnectedNode(port)?.Id == node.Id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first post-order: upstream nodes are appended before their users, including upstream
    /// nodes absent from the input.
    /// </summary>
    private static List<Node> GetBuildOrder(
        IEnumerable<Node> nodes)
    {
        var ordered = new List<Node>(ResourceArrays.GetInt32(7));
        var visited = new HashSet<Node>(ResourceArrays.GetInt32(7));

        foreach (Node node in nodes)
        {
            Visit(node);
        }

        return ordered;

        void Visit(Node current)
        {
            // Marking before recursing skips shared upstream nodes and keeps a cycle from
            // recursing forever.
            if (!visited.Add(current))
            {
                return;
            }

            foreach (Node upstream in NodeGraphHub.GetUpstreamNodes(current))
            {
                Visit(upstream);
            }

            ordered.Add(current);
        }
    }
}
