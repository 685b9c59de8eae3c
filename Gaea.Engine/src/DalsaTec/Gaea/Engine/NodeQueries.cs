/*
 * Static lookups over the terrain held by ProjectSession.Terrain: its node, group and note
 * dictionaries, filtered node arrays, the set of connections, and id allocation. The properties
 * re-read the session on every access and yield null when no terrain is loaded, while the methods
 * enumerate them and expect one to be present. Ids are drawn at random until one is free across
 * nodes, groups, notes and an optional caller set. The Assign extensions then write that id and
 * return the same object, so creation and registration can be chained.
 */
using System.Drawing;
using System.Numerics;
using DalsaTec.Gaea.Engine.Fx;
using Constants = DalsaTec.Gaea.Constants;
using Path = System.IO.Path;
using Rectangle = System.Drawing.Rectangle;

// ReSharper disable InconsistentNaming
#pragma warning disable CA2211
// ReSharper disable RedundantUsingDirective
using FQuaternion = System.Numerics.Quaternion;

namespace DalsaTec.Gaea.Engine;

/// <summary>
///     Terrain helpers
/// </summary>
internal static class NodeQueries {
    /// <summary>
    ///     Access Nodes
    /// </summary>
    internal static Dictionary<int, Node> NodeMap => ProjectSession.Terrain?.Nodes;

    /// <summary>
    ///     Access Nodes
    /// </summary>
    internal static Node[] NodeArray => ProjectSession.Terrain?.Nodes.Values.ToArray();

    /// <summary>
    ///     Get all published ports in the current graph
    /// </summary>
    internal static Port[] GetPublishingPorts() {
        // Ports come only from each node's outputs that have IsPublishing set, in the order the
        // node dictionary yields them.
        List<Port> ports = new();
        foreach (Node node in NodeArray) {
            ports.AddRange(node.Outs.Where(x => x.IsPublishing));
        }

        return ports.ToArray();
    }

    /// <summary>
    /// Except compares with default equality and returns distinct items, so the array holds every
    /// node of the terrain except the given one.
    /// </summary>
    internal static Node[] GetOtherNodes(Node node) => ProjectSession.Terrain?.Nodes.Values.Except(new[] { node }).ToArray();

    /// <summary>
    ///     Access nodes that are saved or are sources
    /// </summary>
    internal static Node[] SaveEnabledNodes => ProjectSession.Terrain?.Nodes.Values.Where(n => n.SaveDefinition?.IsEnabled == true || n.Metadata.Classification == Classification.Source).ToArray();

    /// <summary>
    ///     Access nodes with the Baked override
    /// </summary>
    internal static Node[] OverriddenNodes => ProjectSession.Terrain?.Nodes.Values.Where(n => n.StateOverride == StateOverride.Baked).ToArray();

    /// <summary>
    ///     Access Groups
    /// </summary>
    internal static Dictionary<int, Group> GroupMap => ProjectSession.Terrain?.Groups;

    /// <summary>
    ///     Access Notes
    /// </summary>
    internal static Dictionary<int, Note> NoteMap => ProjectSession.Terrain?.Notes;

    /// <summary>
    ///     Get all connections in a Terrain
    /// </summary>
    internal static HashSet<Connection> GetAllConnections() {
        // Connections are read from each input port's Connection, skipping unconnected inputs; the
        // HashSet keeps a single entry if the same connection object is reached more than once.
        HashSet<Connection> list = new(ResourceArrays.GetInt32(7));
        foreach (Node n in NodeMap.Values) {
            foreach (var input in n.Ins) {
                if (input.Connection != null)
                    list.Add(input.Connection);
            }
        }

        return list;
    }

    /// <summary>
    ///     Find Node by index
    /// </summary>
    internal static Node FindNode(int id) {
        // An unknown id returns null instead of the KeyNotFoundException the indexer would throw.
        if (!NodeMap.ContainsKey(id)) return null;
        return NodeMap[id];
    }

    /// <summary>
    ///     Generate a unique node id
    /// </summary>
    /// <param name="additionalChecks">Set of additional ids to check</param>
    internal static int GenerateUniqueId(IReadOnlySet<int> additionalChecks = null) {
        int attempts = ResourceArrays.GetInt32(1);
        int newId;
        do {
            // attempts is raised before every draw, and once it passes the limit read from
            // ResourceArrays the method throws, so a crowded id range cannot loop forever.
            if (++attempts > ResourceArrays.GetInt32(69)) throw new InvalidOperationException(ResourceStrings.LookupString(25898));
            newId = Global.Random.NextInt(ResourceArrays.GetInt32(70), Constants.MaxId);
        } while (NodeMap.ContainsKey(newId) || GroupMap.ContainsKey(newId) || NoteMap.ContainsKey(newId) || additionalChecks?.Contains(newId) == true);

        // After a free id is found, when the node count exceeds a fraction of Constants.MaxId and
        // MaxId is still within a cap, the shared MaxId is multiplied, so later calls draw from a
        // wider range.
        if (NodeMap.Count > Constants.MaxId * ResourceArrays.GetDouble(0) && Constants.MaxId <= ResourceArrays.GetInt32(71)) Constants.MaxId *= ResourceArrays.GetInt32(27);

        return newId;
    }

    internal static Node AssignNodeId(this Node node, IReadOnlySet<int> additionalChecks = null) {
        node.Id = GenerateUniqueId(additionalChecks);
        return node;
    }

    /// <summary>
    /// Same as AssignNodeId, but with no extra set of ids to avoid.
    /// </summary>
    internal static Node AssignNodeIdDefault(this Node node) {
        node.Id = GenerateUniqueId();
        return node;
    }

    internal static Group AssignGroupId(this Group group) {
        group.Id = GenerateUniqueId();
        return group;
    }

    internal static Note AssignNoteId(this Note Note) {
        Note.Id = GenerateUniqueId();
        return Note;
    }

    /// <summary>
    /// Returns the dictionary entries whose GraphIndex equals index, as an empty array when none
    /// match; the two methods below do the same for groups and notes.
    /// </summary>
    internal static KeyValuePair<int, Node>[] FindNodesByGraphIndex(int index) => [.. NodeMap.Where(x => x.Value.GraphIndex == index)];

    internal static KeyValuePair<int, Group>[] FindGroupsByGraphIndex(int index) => [.. GroupMap.Where(x => x.Value.GraphIndex == index)];

    internal static KeyValuePair<int, Note>[] FindNotesByGraphIndex(int index) => [.. NoteMap.Where(x => x.Value.GraphIndex == index)];
}
