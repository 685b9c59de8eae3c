/*
 * Edits the node graph held in ProjectSession: selection, adding and removing nodes, groups and
 * notes, wiring ports, bypass and save settings, invalidation, and reflection over node
 * parameters. Most mutators raise a "before" event, change the object or session state, and then
 * raise an "after" event, so subscribers can see the state on both sides of the change.
 * ConnectPorts stores each link on the receiving port: the Connection's Target is the upstream
 * port and its Parent is the receiving port, and a ConnectionRecord mirrors this as node ids and
 * port names. Map data is pulled backwards through GetConnectedMap, then the upstream node's
 * GetInputMap, then GetCache, which follows bypassed nodes through their "Disabled Thru" port and
 * resizes the result to the current build resolution. Parameter access reflects over properties
 * that carry ParameterAttribute, and the lookup is cached per node in Node.Props.
 */
using DalsaTec.Gaea.Engine;
using Humanizer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Map = DalsaTec.Gaea.Engine.Map;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea.Nodes")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DalsaTec.Gaea.Swarm")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea.SwarmHost")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Gaea.BuildManager")]

static class NodeGraphHub
{
    /// <summary>
    /// Copied into the GraphIndex of every node, group and note added through AddNode, AddGroup and
    /// AddNote, so items carry the index that was current when they were added; ResetGraph sets it
    /// back to 0.
    /// </summary>
    internal static int graphIndex;
    static Connection selectedConnection;
    static Group selectedGroup;
    /// <summary>
    /// Integer grid sized from two ResourceArrays lookups; ResetNodeLayout replaces it with a
    /// fresh, zero-filled grid of the same dimensions.
    /// </summary>
    static int[,] layoutGrid = new int[ResourceArrays.GetInt32(50), ResourceArrays.GetInt32(50)];
    internal static IntHandler intHandler;

    internal static Node SelectedNode => ProjectSession.SelectedNode;
    /// <summary>
    /// The outgoing selection becomes the secondary node whenever the secondary differs from it.
    /// Example: selected A and secondary B, then SelectNode(C) gives secondary A and selected C. A
    /// null node clears the selection and stores -1 as the terrain state's selected id.
    /// </summary>
    internal static void SelectNode(this Node node)
    {
        RaiseNodeSelecting(node);
        if (ProjectSession.SecondaryNode != ProjectSession.SelectedNode) ProjectSession.SecondaryNode = ProjectSession.SelectedNode;
        ProjectSession.SelectedNode = node;
        ProjectSession.CurrentTerrainState.SelectedNode = node?.Id ?? -1;
        RaiseNodeSelected(node);
    }

    /// <summary>
    /// Unlike SelectNode, this copies the current selection into SecondaryNode unconditionally,
    /// even when nothing was selected, which leaves SecondaryNode null.
    /// </summary>
    internal static void ClearNodeSelection()
    {
        RaiseNodeSelecting(null);
        ProjectSession.SecondaryNode = ProjectSession.SelectedNode;
        ProjectSession.SelectedNode = null;
        ProjectSession.CurrentTerrainState.SelectedNode = -1;
        RaiseNodeSelected(null);
    }

    internal static void SelectConnection(Connection connection)
    {
        // Reselecting the current connection returns before any event, so subscribers are not
        // notified twice.
        if (SelectedConnection == connection) return;

        RaiseConnectionUnselected(connection);
        SelectedConnection = connection;
        RaiseConnectionSelected(connection);
    }
    internal static Connection SelectedConnection
    {
        get => selectedConnection;
        private set => selectedConnection = value;
    }
    internal static void ClearConnectionSelection()
    {
        RaiseConnectionUnselected(null);
        SelectedConnection = null;
        RaiseConnectionSelected(null);
    }
    internal static Group SelectedGroup
    {
        get => selectedGroup;
        private set => selectedGroup = value;
    }
    internal static void SelectGroup(Group group)
    {
        RaiseGroupSelecting(group);
        SelectedGroup = group;
        RaiseGroupSelected(group);
    }
    internal static void ClearGroupSelection()
    {
        RaiseGroupSelecting(null);
        SelectedGroup = null;
        RaiseGroupSelected(null);
    }
    internal static void OnNoteClicked(Note note)
    {
    }
    internal static bool CanConnectNodes(this Node from, Node to, Port fromPort, Port toPort)
    {
        return false;
    }
    /// <summary>
    /// Each port's DisconnectPort raises its own PortChanged and PortDisconnecting. The node-level
    /// pair, with a null port, wraps all of them.
    /// </summary>
    internal static void ClearNodePorts(this Node node)
    {
        RaisePortChanged(node, null);
        node.Ports.ForEach(Port => Port.DisconnectPort());
        RaisePortDisconnecting(node, null);
    }
    internal static void DisconnectPort(this Port port)
    {
        // Both the live Connection and its serialized Record are cleared, so the link is gone in
        // both forms.
        RaisePortChanged(port.Parent, port);

        port.Connection = null;
        port.Record = null;

        RaisePortDisconnecting(port.Parent, port);
    }
    /// <summary>
    /// Subscribers to NodeNameChanging still see the old name on the node and the new one as the
    /// argument; NodeRenamed fires after the assignment.
    /// </summary>
    internal static void RenameNode(this Node node, string name)
    {
        RaiseNodeNameChanging(node, name);
        node.Name = name;
        RaiseNodeRenamed(node, name);
    }
    internal static void RenameGroup(this Group group, string name)
    {
        RaiseGroupRenaming(group, name);
        group.Name = name;
        RaiseGroupRenamed(group, name);
    }
    /// <summary>
    /// The underlay and locked ids are cleared before the existence checks, so they are reset even
    /// when the node is not in the terrain's node table. After removal, the node's caches and
    /// variable bindings are dropped, and NodeDeleting fires last.
    /// </summary>
    internal static void RemoveNode(this Node node)
    {
        RaiseNodeMoving(node);
        // If we're marking a node for Deletion that has a UnderlayNode asssigned, we need to remove that assignment
        if (ProjectSession.CurrentTerrainState.UnderlayNode == node.Id) ProjectSession.CurrentTerrainState.UnderlayNode = -1;
        if (ProjectSession.CurrentTerrainState.LockedNode == node.Id) ProjectSession.CurrentTerrainState.LockedNode = -1;

        if (ProjectSession.Terrain.Nodes == null) return;
        if (!ProjectSession.Terrain.Nodes.ContainsKey(node.Id)) return;

        ProjectSession.SelectedNode = null;
        ProjectSession.SecondaryNode = null;
        ProjectSession.Terrain.Nodes.Remove(node.Id);
        ProjectSession.ClearNodeCaches(node.Id);
        VariableStore.RemoveBindingsForNode(node.Id);
        RaiseNodeDeleting(node);
    }
    /// <summary>
    /// Both selections are cleared only when the group exists. With removeChildren, each child id
    /// is resolved through NodeQueries.NodeMap and removed via RemoveNode before the group entry
    /// itself is removed.
    /// </summary>
    internal static void RemoveGroup(this Group group, bool removeChildren = false)
    {
        RaiseGroupRemoving(group);
        if (ProjectSession.Terrain.Groups == null) return;
        if (!ProjectSession.Terrain.Groups.ContainsKey(group.Id)) return;

        ProjectSession.SelectedNode = null;
        ProjectSession.SecondaryNode = null;
        if (removeChildren)
            foreach (var gi in group.Children)
                RemoveNode(NodeQueries.NodeMap[gi]);

        ProjectSession.Terrain.Groups.Remove(group.Id);
        RaiseGroupRemoved(group);
    }
    internal static void RemoveNote(this Note note)
    {
        RaiseNoteRemoving(note);
        if (ProjectSession.Terrain.Notes == null) return;
        if (!ProjectSession.Terrain.Notes.ContainsKey(note.Id)) return;

        ProjectSession.Terrain.Notes.Remove(note.Id);
        RaiseNoteRemoved(note);
    }
    /// <summary>
    /// NodeStateChanging and NodeOverrideApplied fire even for a baked node, whose override and
    /// state stay unchanged.
    /// </summary>
    internal static void ToggleNodeBypass(this Node node)
    {
        RaiseNodeStateChanging(node);

        // Can't bypass baked nodes
        if (node.StateOverride != StateOverride.Baked)
        {
            // Bypassed turns back to None and the node is invalidated so it rebuilds. Any other
            // override, including None, becomes Bypassed.
            if (node.StateOverride == StateOverride.Bypassed)
            {
                node.StateOverride = StateOverride.None;
                node.State = NodeState.Invalidated;
            }
            else
            {
                node.StateOverride = StateOverride.Bypassed;
                node.State = NodeState.Disabled;
            }
        }
        RaiseNodeOverrideApplied(node);
    }
    /// <summary>
    /// Returns right after NodeInitializing when the session is licensed. Otherwise
    /// ProjectSession.RandomSeed is added to every int parameter. Example: a parameter of 10 with
    /// seed 5 becomes 15. The node is then invalidated so it rebuilds.
    /// </summary>
    internal static void OffsetNodeProperties(this Node node)
    {
        RaiseNodeInitializing(node);
        if (ProjectSession.IsLicensed()) return;

        foreach (var prop in node.GetAttributedPropertyList().Where(p => p.PropertyType == typeof(int)))
        {
            prop.SetValue(node, (int)prop.GetValue(node) + ProjectSession.RandomSeed);
        }

        InvalidateNode(node);
        RaiseNodeInitialized(node);
    }
    internal static void SetNodeLocked(this Node node, bool locked)
    {
        if (locked)
        {
            RaiseNodeLockChanged(node, false);
            ProjectSession.LockedNodeId = node.Id;
            ProjectSession.CurrentTerrainState.LockedNode = node.Id;
            RaiseNodeLockChanged(node, false);
        }
        else
        {
            RaiseNodeBypassChanged(node, true);
            ProjectSession.LockedNodeId = -1;
            ProjectSession.CurrentTerrainState.LockedNode = -1;
            RaiseNodeLockChanged(node, true);
        }
    }

    /// <summary>
    /// Renames the file to "Name_Id" when any save-enabled node whose id differs shares the
    /// filename, compared case-insensitively. Example: node 7 named Erosion that collides on
    /// "erosion" becomes "Erosion_7". Nodes without a save definition are left untouched.
    /// </summary>
    internal static void UpdateSaveFilename(Node node)
    {
        if (node.SaveDefinition == null) return;
        if (NodeQueries.SaveEnabledNodes.Any(x => string.Equals(x.SaveDefinition?.Filename, node.SaveDefinition?.Filename, StringComparison.OrdinalIgnoreCase) && x.IsSameNode(node)))
            node.SaveDefinition.Filename = $"{node.Name}_{node.Id}";
    }

    internal static bool IsSameNode(this Node n, Node o) => n.Id != o.Id;

    internal static bool HasNodeId(this Node n, int id) => n.Id != id;

    /// <summary>
    /// Nodes are visited in NodeQueries order, and each rename takes effect before the next node is
    /// checked. With two nodes sharing one filename, the first one visited is renamed, and the
    /// second then no longer matches it.
    /// </summary>
    internal static void UpdateAllSaveDefinitions()
    {
        foreach (var node in NodeQueries.SaveEnabledNodes)
            UpdateSaveFilename(node);
    }

    /// <summary>
    /// Flips between having a save definition and having none; the presence of SaveDefinition is
    /// the only state consulted.
    /// </summary>
    internal static void ToggleSaveDefinition(this Node node)
    {
        if (node.SaveDefinition != null)
            DisableSaveDefinition(node);
        else
            EnableSaveDefinition(node);
    }
    internal static void EnableSaveDefinition(this Node node)
    {
        RaiseNodeModifying(node);
        // The new definition takes the node's id and name and the heightfield format from the
        // preference defaults. Its filename is then passed through the collision check in
        // UpdateSaveFilename.
        node.SaveDefinition = new SaveDefinition(node.Id, node.Name,
            PluginRegistry.Preferences.Defaults.HeightfieldFormat, false, true);
        if (node.Directives.Contains("ignores-colorspace"))
            node.SaveDefinition.IgnoreColorSpace = false;
        foreach (var port in node.Outs)
            port.IsExporting = false;

        UpdateSaveFilename(node);
        RaiseNodeExportChanged(node);
    }
    internal static void DisableSaveDefinition(this Node node)
    {
        RaiseNodeModifying(node);
        node.SaveDefinition = null;
        foreach (var port in node.Outs)
            port.IsExporting = true;

        RaiseNodeExportChanged(node);
    }

    /// <summary>
    /// Returns silently on null. A baked node returns after NodeValidating, so its caches,
    /// thumbprint buffer and timings stay as they were. Otherwise its caches are marked stale, its
    /// build time and last error are reset, and it is stamped with the current time.
    /// </summary>
    internal static void InvalidateNode(this Node node)
    {
        // If node is null, it might have been deleted, causing the node is to become null
        if (node == null) return;

        RaiseNodeValidating(node);
        // Baked nodes keep their cached results. NodeValidating has already fired, but
        // NodeUpdated does not.
        if (node.StateOverride == StateOverride.Baked) return;

        node.IsHQ = true;
        ProjectSession.MarkNodeCachesStale(node.Id);
        node.WhenInvalidated();
        ProjectSession.RemoveThumbprintBuffer(node.Thumbprint);
        node.BuildTime = 0f;
        node.LastError = null;
        node.LastUpdate = DateTime.Now;
        RaiseNodeUpdated(node);
    }

    /// <summary>
    /// Any override other than None (Bypassed, Baked or another value) stops after
    /// NodeInvalidating, so neither the modifiers nor the parameter defaults are touched.
    /// </summary>
    internal static void RefreshNodeState(this Node node)
    {
        RaiseNodeInvalidating(node);
        // Don't run processes / queue a node that isn't enabled
        if (node.StateOverride != StateOverride.None) return;

        node.ClearModifiers();
        RaiseNodeCompiled(node);
    }

    /// <summary>
    /// Only the modifiers, the save definition and the output ports' IsExporting flags carry over,
    /// the latter matched by port name. Parameter values are not copied here; the clone gets
    /// whatever Metadata.Create produces. The clone gets its own id, and the source gains an empty
    /// modifier list if it had none.
    /// </summary>
    internal static Node CloneNode(this Node node)
    {
        RaiseNodeCloning(node);
        node.Modifiers ??= new List<Modifier>();
        var modifiers = NodeExtensions.CloneObjectThroughJson(node.Modifiers) as List<Modifier>;
        var clone = node.Metadata.Create();
        clone.Modifiers = modifiers;
        if (node.SaveDefinition != null)
        {
            clone.SaveDefinition = NodeExtensions.CloneObjectThroughJson(node.SaveDefinition) as SaveDefinition;
            foreach (var port in node.Outs)
            {
                var outPort = clone.Outs.FirstOrDefault(x => x.Name == port.Name);
                if (outPort == null) continue;
                outPort.IsExporting = port.IsExporting;
            }
        }

        NodeQueries.AssignNodeIdDefault(clone);
        RaiseNodeCloned(node);
        return clone;
    }

    internal static void SetPortalState(this Port port, PortalState state)
    {
        RaisePortalStateChanging(port, state);
        port.PortalState = state;
        RaisePortalStateChanged(port, state);
    }

    internal static void ResetGraph()
    {
        // GraphReset fires before the index is zeroed; RefreshRequested fires after.
        RaiseGraphReset();
        graphIndex = 0;
        RaiseRefreshRequested();
    }

    /// <summary>
    /// The terrain is swapped on the project's current terrain slot between TerrainChanging and
    /// TerrainSwapped.
    /// </summary>
    internal static void SetTerrain(Terrain terrain)
    {
        RaiseTerrainChanging();
        ProjectSession.project.CurrentTerrain.Terrain = terrain;
        RaiseTerrainSwapped();
    }

    internal static void ReloadView()
    {
        RaiseViewRefreshed();
        RaiseTerrainReloaded();
    }

    internal static void SetNodeSize(this Node node, NodeSize expansionState)
    {
        RaiseNodeSizeChanging(node, expansionState);
        node.NodeSize = expansionState;
        RaiseNodeSizeChanged(node, expansionState);
    }

    /// <summary>
    /// skipEvent suppresses only NodeAdding. The id is assigned before insertion, and Terrain.Nodes
    /// must already exist, because, unlike Groups and Notes, it is not created here.
    /// </summary>
    internal static Node AddNode(this Node node, bool skipEvent = false)
    {
        if (!skipEvent) RaiseNodeAdding(node);

        NodeQueries.AssignNodeIdDefault(node);
        node.GraphIndex = graphIndex;
        ProjectSession.Terrain.Nodes.Add(node.Id, node);
        UsageStatistics.IncrementNodeUsage(node.Metadata.Name);
        return node;
    }
    /// <summary>
    /// GroupModified fires before the id is assigned; the Groups table is created on first use.
    /// </summary>
    internal static Group AddGroup(this Group group)
    {
        RaiseGroupModified(group);
        NodeQueries.AssignGroupId(group);
        group.GraphIndex = graphIndex;
        ProjectSession.Terrain.Groups ??= new();
        ProjectSession.Terrain.Groups.Add(group.Id, group);
        RaiseGroupAdded(group);
        return group;
    }
    internal static Note AddNote(this Note note)
    {
        RaiseNoteAdding(note);
        NodeQueries.AssignNoteId(note);
        note.GraphIndex = graphIndex;
        ProjectSession.Terrain.Notes ??= new();
        ProjectSession.Terrain.Notes.Add(note.Id, note);
        RaiseNoteAdded(note);
        return note;
    }
    internal static Connection ConnectNodes(this Node from, Node to)
    {
        return from.ConnectPorts(to, from.Out, to.In);
    }
    /// <summary>
    /// ConnectionAdded fires before any wiring. Input ports that already hold a connection matching
    /// the exact triple tested below are disconnected first.
    /// </summary>
    internal static Connection ConnectPorts(this Node from, Node to, Port fromPort, Port toPort)
    {
        RaiseConnectionAdded(from, fromPort, to, toPort);
        foreach (var node in ProjectSession.Terrain.Nodes.Values)
            foreach (var floor in node.Ins)
                if (floor.IsConnected)
                {
                    var basement = floor.Connection;
                    if (basement.Parent == fromPort && basement.Target == toPort && basement.Parent.Parent == to)
                        floor.DisconnectPort();
                }

        // The connection lives on the receiving port. Target points at the upstream output, and
        // Parent points back at the receiving port itself.
        toPort.Connection = new()
        {
            Target = fromPort,
            Parent = toPort
        };

        // The owning nodes are written onto both ports, so GetConnectedNode and the record's node
        // ids resolve from the connection alone.
        toPort.Connection.Target.Parent = from;
        toPort.Connection.Parent.Parent = to;

        // The persisted record is refreshed from the new connection, so the ids and port names
        // match what was just wired.
        toPort.UpdateConnectionRecord();

        return toPort.Connection;
    }

    /// <summary>
    /// Reallocates the grid with the same ResourceArrays dimensions, then asks PlaceNode to start
    /// the given node at the origin.
    /// </summary>
    internal static void ResetNodeLayout(Node node)
    {
        layoutGrid = new int[ResourceArrays.GetInt32(50), ResourceArrays.GetInt32(50)];
        PlaceNode(node, new Int2(0, 0));
    }

    internal static void PlaceNode(Node node, Int2 pos)
    {
    }

    /// <summary>
    /// A seed of 0 advances RandomSeed by one, and any other seed replaces it. Example: 4 with seed
    /// 0 gives 5, while seed 9 gives 9. Every node then goes through OffsetNodeProperties, so
    /// repeated calls keep adding the new seed on top of earlier offsets when unlicensed.
    /// </summary>
    public static void RefreshNodeScale(int seed = 0)
    {
        if (seed == 0)
            ProjectSession.RandomSeed += 1;
        else
            ProjectSession.RandomSeed = seed;

        foreach (var node in NodeQueries.NodeArray)
            OffsetNodeProperties(node);
    }

    /// <summary>
    /// Each Raise method invokes its event with the null-conditional operator, so no subscribers
    /// means a no-op. Handlers run synchronously in subscription order, and an exception from one
    /// handler stops the rest and propagates to the mutator that raised it.
    /// </summary>
    internal static void RaiseGraphChanged()
    {
        GraphChanged?.Invoke();
    }

    internal static void RaiseGroupAdded(Group group)
    {
        GroupAdded?.Invoke(group);
    }

    internal static void RaiseGroupRemoved(Group group)
    {
        GroupRemoved?.Invoke(group);
    }

    internal static void RaiseNoteAdded(Note note)
    {
        NoteAdded?.Invoke(note);
    }

    internal static void RaiseNoteRemoved(Note note)
    {
        NoteRemoved?.Invoke(note);
    }

    internal static void RaiseNodeAdded(Node node)
    {
        NodeAdded?.Invoke(node);
    }

    internal static void RaiseNodeSelected(Node node)
    {
        NodeSelected?.Invoke(node);
    }

    internal static void RaiseConnectionSelected(Connection connection)
    {
        ConnectionSelected?.Invoke(connection);
    }

    internal static void RaiseConnectionUnselected(Connection connection)
    {
        ConnectionUnselected?.Invoke(connection);
    }

    internal static void RaiseGroupSelected(Group group)
    {
        GroupSelected?.Invoke(group);
    }

    internal static void RaiseGroupSelecting(Group group)
    {
        GroupSelecting?.Invoke(group);
    }

    internal static void RaiseConnectionLinked(Node fromNode, Port fromPort, Node toNode, Port toPort)
    {
        ConnectionLinked?.Invoke(fromNode, fromPort, toNode, toPort);
    }

    internal static void RaiseNodeDeleting(Node node)
    {
        NodeDeleting?.Invoke(node);
    }

    internal static void RaiseNodeRemoved(Node node)
    {
        NodeRemoved?.Invoke(node);
    }

    internal static void RaiseNoteChanged(Note note)
    {
        NoteChanged?.Invoke(note);
    }

    internal static void RaiseGroupChanged(Group group)
    {
        GroupChanged?.Invoke(group);
    }

    internal static void RaiseGraphTabChanged(GraphTab graph)
    {
        GraphTabChanged?.Invoke(graph);
    }

    internal static void RaisePortDisconnecting(Node node, Port port)
    {
        PortDisconnecting?.Invoke(node, port);
    }

    internal static void RaiseNodeUpdated(Node node)
    {
        NodeUpdated?.Invoke(node);
    }

    internal static void RaiseNodeRefreshed(Node node)
    {
        NodeRefreshed?.Invoke(node);
    }

    internal static void RaiseNodeLockChanged(Node node, bool locked)
    {
        NodeLockChanged?.Invoke(node, locked);
    }

    internal static void RaiseNodeRenamed(Node node, string name)
    {
        NodeRenamed?.Invoke(node, name);
    }

    internal static void RaiseNodeStateChanged(Node node)
    {
        NodeStateChanged?.Invoke(node);
    }

    internal static void RaiseGroupModified(Group group)
    {
        GroupModified?.Invoke(group);
    }

    internal static void RaiseGroupRemoving(Group group)
    {
        GroupRemoving?.Invoke(group);
    }

    internal static void RaiseNoteAdding(Note note)
    {
        NoteAdding?.Invoke(note);
    }

    internal static void RaiseNoteRemoving(Note note)
    {
        NoteRemoving?.Invoke(note);
    }

    internal static void RaiseNodeAdding(Node node)
    {
        NodeAdding?.Invoke(node);
    }

    internal static void RaiseNodeSelecting(Node node)
    {
        NodeSelecting?.Invoke(node);
    }

    internal static void RaiseConnectionAdded(Node fromNode, Port fromPort, Node toNode, Port toPort)
    {
        ConnectionAdded?.Invoke(fromNode, fromPort, toNode, toPort);
    }

    internal static void RaiseNodeMoving(Node node)
    {
        NodeMoving?.Invoke(node);
    }

    internal static void RaisePortChanged(Node node, Port port)
    {
        PortChanged?.Invoke(node, port);
    }

    internal static void RaiseNodeValidating(Node node)
    {
        NodeValidating?.Invoke(node);
    }

    internal static void RaiseNodeBypassChanged(Node node, bool value)
    {
        NodeBypassChanged?.Invoke(node, value);
    }

    internal static void RaiseNodeNameChanging(Node node, string name)
    {
        NodeNameChanging?.Invoke(node, name);
    }

    internal static void RaiseRefreshRequested()
    {
        RefreshRequested?.Invoke();
    }

    internal static void RaiseTerrainSwapped()
    {
        TerrainSwapped?.Invoke();
    }

    internal static void RaiseTerrainReloaded()
    {
        TerrainReloaded?.Invoke();
    }

    internal static void RaiseGraphReset()
    {
        GraphReset?.Invoke();
    }

    internal static void RaiseTerrainChanging()
    {
        TerrainChanging?.Invoke();
    }

    internal static void RaiseViewRefreshed()
    {
        ViewRefreshed?.Invoke();
    }

    internal static void RaiseNodeStateChanging(Node node)
    {
        NodeStateChanging?.Invoke(node);
    }

    internal static void RaiseNodeOverrideApplied(Node node)
    {
        NodeOverrideApplied?.Invoke(node);
    }

    internal static void RaiseNodeModifying(Node node)
    {
        NodeModifying?.Invoke(node);
    }

    internal static void RaiseNodeExportChanged(Node node)
    {
        NodeExportChanged?.Invoke(node);
    }

    internal static void RaiseNodeInvalidating(Node node)
    {
        NodeInvalidating?.Invoke(node);
    }

    internal static void RaiseNodeCompiled(Node node)
    {
        NodeCompiled?.Invoke(node);
    }

    internal static void RaiseNodeCloning(Node node)
    {
        NodeCloning?.Invoke(node);
    }

    internal static void RaiseNodeCloned(Node node)
    {
        NodeCloned?.Invoke(node);
    }

    internal static void RaisePortalStateChanging(Port port, PortalState state)
    {
        PortalStateChanging?.Invoke(port, state);
    }

    internal static void RaisePortalStateChanged(Port port, PortalState state)
    {
        PortalStateChanged?.Invoke(port, state);
    }

    internal static void RaiseNodeSizeChanging(Node node, NodeSize expansionState)
    {
        NodeSizeChanging?.Invoke(node, expansionState);
    }

    internal static void RaiseNodeSizeChanged(Node node, NodeSize expansionState)
    {
        NodeSizeChanged?.Invoke(node, expansionState);
    }

    internal static void RaiseNodeInitializing(Node node)
    {
        NodeInitializing?.Invoke(node);
    }

    internal static void RaiseNodeInitialized(Node node)
    {
        NodeInitialized?.Invoke(node);
    }

    internal static void RaiseGroupRenaming(Group group, string name)
    {
        GroupRenaming?.Invoke(group, name);
    }

    internal static void RaiseGroupRenamed(Group group, string name)
    {
        GroupRenamed?.Invoke(group, name);
    }

    /// <summary>
    /// Static events shared by every caller. A subscriber that never unsubscribes stays referenced
    /// for the life of the process.
    /// </summary>
    internal static event VoidHandler GraphChanged;
    internal static event VoidHandler RefreshRequested;
    internal static event VoidHandler TerrainSwapped;
    internal static event VoidHandler TerrainReloaded;
    internal static event GroupHandler GroupAdded;
    internal static event GroupHandler GroupRemoved;
    internal static event NodeHandler NodeAdded;
    internal static event NodeHandler NodeSelected;
    internal static event ConnectionHandler ConnectionUnselected;
    internal static event ConnectionHandler ConnectionSelected;
    internal static event NoteHandler NoteAdded;
    internal static event NoteHandler NoteRemoved;
    internal static event NoteHandler NoteChanged;
    internal static event GroupHandler GroupChanged;
    internal static event GraphTabHandler GraphTabChanged;
    internal static event GroupHandler GroupSelecting;
    internal static event GroupHandler GroupSelected;
    internal static event ConnectionCreatedHandler ConnectionLinked;
    internal static event NodeHandler NodeDeleting;
    internal static event NodePortHandler PortDisconnecting;
    internal static event NodeHandler NodeUpdated;
    internal static event NodeLockHandler NodeLockChanged;
    internal static event NodeHandler NodeRefreshed;
    internal static event NodeRenameHandler NodeRenamed;
    internal static event NodeHandler NodeStateChanged;
    internal static event NodeHandler NodeRemoved;
    internal static event VoidHandler GraphReset;
    internal static event VoidHandler TerrainChanging;
    internal static event VoidHandler ViewRefreshed;
    internal static event GroupHandler GroupModified;
    internal static event GroupHandler GroupRemoving;
    internal static event NodeHandler NodeAdding;
    internal static event NodeHandler NodeSelecting;
    internal static event NoteHandler NoteAdding;
    internal static event NoteHandler NoteRemoving;
    internal static event ConnectionAddedHandler ConnectionAdded;
    internal static event NodeHandler NodeMoving;
    internal static event NodePortChangedHandler PortChanged;
    internal static event NodeHandler NodeValidating;
    internal static event NodeLockHandler NodeBypassChanged;
    internal static event NodeNameChangingHandler NodeNameChanging;
    internal static event NodeHandler NodeStateChanging;
    internal static event NodeHandler NodeOverrideApplied;
    internal static event NodeHandler NodeModifying;
    internal static event NodeHandler NodeExportChanged;
    internal static event NodeHandler NodeInvalidating;
    internal static event NodeHandler NodeCompiled;
    internal static event NodeHandler NodeCloning;
    internal static event NodeHandler NodeCloned;
    internal static event PortalStateChangingHandler PortalStateChanging;
    internal static event PortalStateChangedHandler PortalStateChanged;
    internal static event NodeSizeChangingHandler NodeSizeChanging;
    internal static event NodeSizeChangedHandler NodeSizeChanged;
    internal static event NodeHandler NodeInitializing;
    internal static event NodeHandler NodeInitialized;
    internal static event GroupRenamingHandler GroupRenaming;
    internal static event GroupRenamedHandler GroupRenamed;

    /// <summary>
    /// From is the upstream node (the Target side) and To is the receiving node (the Parent side);
    /// the port names are stored alongside.
    /// </summary>
    internal static ConnectionRecord ToConnectionRecord(this Connection c) =>
        new ConnectionRecord(c.TargetNodeId(), c.ParentId(), c.Target.Name, c.Parent.Name);

    /// <summary>
    /// Checks only that both node ids are present in NodeQueries.NodeMap; the port names are not
    /// verified.
    /// </summary>
    internal static bool IsRecordValid(this ConnectionRecord c)
    {
        return NodeQueries.NodeMap.ContainsKey(c.From) && NodeQueries.NodeMap.ContainsKey(c.To);
    }

    internal static void UpdateConnectionRecord(this Port p)
    {
        // A port with no connection keeps whatever record it already had.
        if (p.Connection != null)
            p.Record = p.Connection.ToConnectionRecord();
    }

    /// <summary>
    /// Rebuilds the pair from ids and names. Both ports are found with FindInputPort, which
    /// searches all of a node's ports by name, so a missing port name yields a null port rather
    /// than an exception.
    /// </summary>
    internal static Connection ToConnection(this ConnectionRecord c)
    {
        try
        {
            var from = NodeQueries.NodeMap[c.From];
            var fromPort = from.FindInputPort(c.FromPort);
            var to = NodeQueries.NodeMap[c.To];
            var toPort = to.FindInputPort(c.ToPort);
            return new()
            {
                Target = fromPort,
                Parent = toPort,
            };
        }
        catch (Exception)
        {
            // A missing node id, or any other exception, produces an empty Connection with null
            // Target and Parent instead of failing the load.
            return new();
        }
    }

    /// <summary>
    /// Despite the name, these search every port on the node, inputs and outputs alike, and return
    /// the first name match or null.
    /// </summary>
    internal static Port FindInputPort(this Node node, string name) => node.Ports.FirstOrDefault(x => x.Name == name);
    internal static Port FindPortByDisplayName(this Node node, string displayName) => node.Ports.FirstOrDefault(x => x.DisplayName == displayName);

    /// <summary>
    /// Returns the cache's data without checking staleness, unlike the cache branch of GetInputMap.
    /// </summary>
    internal static Map GetOutputMap(this Node node) => node.GetCache()?.Data;
    internal static Map GetInputMap(this Node node, string portName)
    {
        var port = node.FindInputPort(portName);
        // When the name is an input port on this node, the data comes from upstream, resized if
        // needed, rather than from this node's own cache.
        if (port != null && port.IsIn())
            return port.GetConnectedMap();

        var cache = node.GetCache(portName);
        // Null when there is no cache or it is stale. Only a fresh cache returns data.
        return cache is not { IsStale: false }
            ? null
            : cache.Data;
    }
    internal static Cache GetCache(this Node node, string portName = "Out")
    {
        // A bypassed node passes data through. It returns the cache of whatever node feeds its
        // "Disabled Thru" port, or null when that port is missing or unconnected.
        if (node.StateOverride == StateOverride.Bypassed)
        {
            var connected = node.FindInputPort("Disabled Thru")?.GetConnectedNode();
            // The requested port name is not forwarded, so the upstream lookup always uses "Out";
            // a chain of bypassed nodes recurses until it reaches one that is not bypassed.
            return connected?.GetCache();
        }
        // This is only reached for nodes that are not Bypassed. The primary cache is looked up by
        // node id and port name, with "Out" as the default.
        return ProjectSession.FindPrimaryCache(node.Id, portName);
    }

    /// <summary>
    /// Doesn't copy protected items that don't support setters.
    /// </summary>
    internal static void CopyProperty<T>(T source, T target, string propertyName)
    {
        // Properties are resolved on the compile-time type T, so a property declared only on a
        // derived runtime type is not found and nothing is copied.
        var propInfo = typeof(T).GetProperty(propertyName);
        if (propInfo == null || !propInfo.CanRead || !propInfo.CanWrite)
            return;

        var value = propInfo.GetValue(source);
        propInfo.SetValue(target, value);
    }

    internal static object ReadProperty<T>(T source, string propertyName)
    {
        // Returns null for read-only properties as well as missing ones, because both CanRead and
        // CanWrite are required.
        var propInfo = typeof(T).GetProperty(propertyName);
        return propInfo is not { CanRead: true, CanWrite: true }
            ? null
            : propInfo.GetValue(source);
    }

    internal static string[] GetEnumOptions(this Node node)
    {
        var prop = node.FindEnumProperty();
        return prop.GetEnumNames();
    }

    internal static System.Reflection.PropertyInfo FindEnumProperty(this Node node)
    {
        // Takes the first attributed property on the metadata's instance that carries exactly
        // IsPrimeAttribute, and returns it only when its type is an enum, otherwise null.
        var prop = node.Metadata.Instance.GetAttributedProperties()
            .FirstOrDefault(p => p.FindAttribute(typeof(IsPrimeAttribute)) != null);
        return prop is { PropertyType: { IsEnum: true } } ? prop : null;
    }

    internal static (string[] Options, System.Reflection.PropertyInfo Property)? GetEnumOptionsWithProperty(this Node node)
    {
        // The nullable tuple lets callers tell "no enum parameter" apart from an enum with
        // options.
        var prop = node.FindEnumProperty();
        if (prop == null)
            return null;

        var options = prop.GetEnumNames();
        return (options, prop);
    }

    /// <summary>
    /// Returns null for non-enum properties. The names follow Enum.GetValues order, e.g. enum { Low
    /// = 0, High = 1 } gives ["Low", "High"]; aliases sharing a value print the same name more than
    /// once.
    /// </summary>
    internal static string[] GetEnumNames(this System.Reflection.PropertyInfo property)
    {
        if (!property.PropertyType.IsEnum)
            return null;

        var options = Enum.GetValues(property.PropertyType)
            .Cast<Enum>()
            .Select(e => e.ToString())
            .ToArray();
        return options;
    }

    internal static System.Reflection.PropertyInfo[] GetAttributedProperties(this Node node)
    {
        // Built once per node and then reused. Later calls, along with FindProperty,
        // FindParameterProperty and GetParameterValue, read this dictionary; a ParameterAttribute
        // subclass also qualifies here.
        node.Props ??= node.GetType().GetProperties()
            .Where(p => p.GetCustomAttributes().Any(a => a is ParameterAttribute))
            .ToDictionary(p => p.Name, p => p);

        return node.Props.Values.ToArray();
    }

    /// <summary>
    /// The cache holds only attributed properties, so the fallback finds any public property by
    /// name, attributed or not, or returns null.
    /// </summary>
    internal static System.Reflection.PropertyInfo FindProperty(this Node node, string name)
    {
        if (node.Props != null && node.Props.ContainsKey(name))
            return node.Props[name];

        var prop = node.GetType().GetProperties().FirstOrDefault(p => p.Name == name);
        return prop;
    }

    /// <summary>
    /// A null node yields null, and cached properties are read directly; anything else goes through
    /// FindProperty's scan.
    /// </summary>
    internal static object GetPropertyValue(this Node node, string name)
    {
        return node?.Props == null || !node.Props.ContainsKey(name)
            ? node?.FindProperty(name)?.GetValue(node)
            : node?.Props[name]?.GetValue(node);
    }

    internal static System.Reflection.PropertyInfo[] GetUnattributedProperties(this Node node)
    {
        // Uses FindAttribute's exact type match, so a property carrying only a subclass of
        // ParameterAttribute lands in both this list and the attributed one.
        var props = new List<System.Reflection.PropertyInfo>(32);
        var details = node.GetType().GetProperties();
        foreach (var p in details)
        {
            var attr = p.FindAttribute(typeof(ParameterAttribute));
            if (attr == null)
                props.Add(p);
        }
        return props.ToArray();
    }

    internal static System.Reflection.PropertyInfo[] GetAttributedPropertyList(this Node source) => source.GetAttributedProperties();

    internal static System.Reflection.PropertyInfo[] GetUnattributedPropertyList(this Node source) => source.GetUnattributedProperties();

    /// <summary>
    /// The property list comes from the target, so source must be an instance these PropertyInfos
    /// apply to, or GetValue throws.
    /// </summary>
    internal static void CopyNodeParameters(this Node target, Node source)
    {
        var props = target.GetAttributedProperties();
        foreach (var prop in props)
        {
            var val = prop.GetValue(source);
            // Reference types other than string are deep-copied by a JSON round trip with the
            // default settings, so target and source do not share mutable parameter objects; value
            // types and strings are assigned directly.
            if (val != null && prop.PropertyType is { IsValueType: false }
                            && prop.PropertyType != typeof(string))
            {
                val = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(val, IoHelpers.DefaultJsonSettings), prop.PropertyType, IoHelpers.DefaultJsonSettings);
            }

            prop.SetValue(target, val);
        }
    }

    /// <summary>
    /// Keys are parameter names. Unknown keys are skipped, and any conversion or assignment failure
    /// is logged per key without stopping the remaining keys.
    /// </summary>
    internal static void ApplyParameterValues(this Node target, Dictionary<string, object> values)
    {
        foreach (var (propKey, val) in values)
            try
            {
                var prop = target.FindParameterProperty(propKey);
                if (prop == null)
                    continue;

                // Enums are parsed from strings. FloatN values come from JObject, and their lists
                // from JArray, falling back to a default or empty value on any other input.
                // Everything else goes through Convert.ChangeType, e.g. a JSON long 5 into an int
                // property gives 5.
                object value = prop.PropertyType switch
                {
                    { IsEnum: true } when val is string s => Enum.Parse(prop.PropertyType, s),
                    Type t when t == typeof(Float2) =>
                        val is JObject jo ? jo.ToObject<Float2>() : new Float2(),
                    Type t when t == typeof(Float3) =>
                        val is JObject jo ? jo.ToObject<Float3>() : new Float3(),
                    Type t when t == typeof(Float4) =>
                        val is JObject jo ? jo.ToObject<Float4>() : new Float4(),
                    Type t when t == typeof(List<Float2>) =>
                        val is JArray ja ? ja.ToObject<List<Float2>>() : new List<Float2>(),
                    Type t when t == typeof(List<Float3>) =>
                        val is JArray ja ? ja.ToObject<List<Float3>>() : new List<Float3>(),
                    Type t when t == typeof(List<Float4>) =>
                        val is JArray ja ? ja.ToObject<List<Float4>>() : new List<Float4>(),
                    _ => Convert.ChangeType(val, prop.PropertyType)
                };
                prop.SetValue(target, value);
            }
            catch (Exception e)
            {
                // The exception text is sanitized before logging, and the failing key leaves its
                // property unchanged.
                Serilog.Log.Error(StringExtensions.Sanitize(e.ToString()));
            }
    }

    internal static void ClearModifiers(this Node node)
    {
        // Parameters are restored to their defaults before the list is emptied. A node with a null
        // Modifiers list throws after the restore.
        NodeExtensions.RestoreParameterDefaults(node);
        node.Modifiers.Clear();
    }

    internal static System.Reflection.PropertyInfo[] GetModifierProperties(this Modifier node)
    {
        // Same selection rule as GetAttributedProperties, a ParameterAttribute or a subclass, but
        // uncached and run on every call.
        var props = new List<System.Reflection.PropertyInfo>(32);
        var details = node.GetType().GetProperties();
        foreach (var p in details)
        {
            var attr = p.GetCustomAttributes().ToList();
            if (attr.Any(a => a is ParameterAttribute))
                props.Add(p);
        }
        return props.ToArray();
    }

    internal static System.Reflection.PropertyInfo FindParameterProperty(this Node node, string name)
    {
        // The cache is consulted first. The fallback scan accepts a property only if it carries a
        // ParameterAttribute and matches the name exactly, otherwise null.
        if (node.Props != null && node.Props.ContainsKey(name))
            return node.Props[name];

        var details = node.GetType().GetProperties();
        foreach (var p in details)
        {
            var attr = p.GetCustomAttributes().ToList();
            if (attr.Any(a => a is ParameterAttribute) && p.Name == name)
                return p;
        }
        return null;
    }

    internal static object GetParameterValue(this Node node, string name)
    {
        // Returns the value of the named parameter, or null when no attributed property has that
        // name, because FirstOrDefault yields null for object.
        if (node.Props != null && node.Props.ContainsKey(name))
            return node.Props[name].GetValue(node);

        var details = node.GetType().GetProperties();
        return (from p in details let attr = p.GetCustomAttributes().ToList() where attr.Any(a => a is ParameterAttribute) && p.Name == name select p.GetValue(node)).FirstOrDefault();
    }

    internal static object GetDefaultValue(this System.Reflection.PropertyInfo property)
    {
        // Only an attribute of exactly ParameterAttribute is found, so a subclass's Default is not
        // returned; null when there is none.
        return (property.FindAttribute(typeof(ParameterAttribute)) as ParameterAttribute)?.Default;
    }

    internal static string GetDisplayName(this System.Reflection.PropertyInfo property)
    {
        // Falls back to the humanized property name in title case, e.g. "ErosionStrength" gives
        // "Erosion Strength".
        return (property.FindAttribute(typeof(NameAttribute)) as NameAttribute)?.Name ?? property.Name.Humanize(LetterCasing.Title);
    }

    internal static Attribute FindAttribute(this System.Reflection.PropertyInfo property, Type attributeType)
    {
        // Compares types exactly, so attributes derived from attributeType are not matched.
        var result = property.GetCustomAttributes().FirstOrDefault(aq => aq.GetType() == attributeType);
        return result;
    }

    internal static bool HasConnectedInput(this Node n)
    {
        return (n.FindInputPort("Thumbs") ?? n.FindInputPort("Thumbnail")) is { IsConnected: true } ||
               n.FindInputPort("File") is { } or { IsConnected: true };
    }

    internal static bool IsSourceNode(this Node n)
    {
        // A node with a "Front Env Mask" port is never a source node, even if it also has "Front
        // Mask".
        if (n.FindInputPort("Front Env Mask") is not null)
            return false;
        return n.FindInputPort("Front Mask") is not null;
    }

    internal static Node GetNodeIfPortsExist(this Node n)
    {
        // Returns the node itself when it has either an "Ex Env" or an "Ex Group" port, and null
        // otherwise.
        if (n.FindInputPort("Ex Env") == null && n.FindInputPort("Ex Group") == null)
            return null;
        return n;
    }

    /// <summary>
    /// Gets each node that is leading in to this node.
    /// </summary>
    /// <param name="node">Search of connection on these ports.</param>
    internal static Node[] GetUpstreamNodes(this Node node)
    {
        // One entry per connected input in port order, so a node feeding two inputs appears twice.
        var connections = new List<Node>(32);
        for (var i = 0; i < node.Ins.Length; i++)
        {
            var port = node.Ins[i];
            if (port.IsConnected)
                connections.Add(port.Connection.Target.Parent);
        }

        return connections.ToArray();
    }

    internal static Node[] GetDownstreamNodes(this Node node)
    {
        // Each connected output contributes the node reached through its connection's Target, in
        // port order.
        var connections = new List<Node>(32);

        for (var i = 0; i < node.Outs.Length; i++)
        {
            var port = node.Outs[i];
            if (port.IsConnected)
                connections.Add(port.GetConnectedNode());
        }

        return connections.ToArray();
    }

    internal static Node GetConnectedNode(this Port port)
    {
        // Null when the port is unconnected or the connection has no Target.
        return port.Connection?.Target?.Parent;
    }

    internal static Map GetConnectedMap(this Port port)
    {
        var node = port.GetConnectedNode();
        // The upstream port is normally an output, so GetInputMap falls through to that node's
        // cache for the port and returns null when the cache is stale or missing.
        var map = node?.GetInputMap(port.Connection.Target.Name);
        if (map == null)
            return null;

        // A map at another resolution is resized from Copy() rather than the cached map itself; a
        // map already at the build resolution is returned as is.
        return map.Resolution != BuildOrchestrator.CurrentContext.Resolution
            ? Transformer.Resize(map.Copy(), BuildOrchestrator.CurrentContext.Resolution)
            : map;
    }

    /// <summary>
    /// Delegate shapes for the events above. The Changing/Changed pairs carry the incoming value so
    /// subscribers see it before and after assignment.
    /// </summary>
    internal delegate void VoidHandler();
    internal delegate void NodeHandler(Node sender);
    internal delegate void ConnectionHandler(Connection sender);
    internal delegate void NodeLockHandler(Node sender, bool value);
    internal delegate void GroupHandler(Group sender);
    internal delegate void NoteHandler(Note sender);
    internal delegate void GraphTabHandler(GraphTab sender);
    internal delegate void ConnectionRemovedHandler(Connection sender);
    internal delegate void ConnectionCreatedHandler(Node fromNode, Port fromPort, Node toNode, Port toPort);
    internal delegate void NodePortHandler(Node sender, Port port);
    internal delegate void NodeRenameHandler(Node sender, string name);
    internal delegate void ConnectionChangedHandler(Connection sender);
    internal delegate void ConnectionAddedHandler(Node fromNode, Port fromPort, Node toNode, Port toPort);
    internal delegate void NodePortChangedHandler(Node sender, Port port);
    internal delegate void NodeNameChangingHandler(Node sender, string name);
    internal delegate void PortalStateChangingHandler(Port port, PortalState state);
    internal delegate void PortalStateChangedHandler(Port port, PortalState state);
    internal delegate void NodeSizeChangingHandler(Node node, NodeSize expansionState);
    internal delegate void NodeSizeChangedHandler(Node node, NodeSize expansionState);
    internal delegate void GroupRenamingHandler(Group group, string name);
    internal delegate void GroupRenamedHandler(Group group, string name);
    internal delegate void IntHandler(int value);

    // The node library reads a port's input map and upstream node under many names: all of them
    // lead to GetConnectedMap and GetConnectedNode.
    internal static Map GetMap(this Port port) => port.GetConnectedMap();
    internal static Map SafeGetMap(this Port port) => port.GetConnectedMap();
    internal static Map ReadMap(this Port port) => port.GetConnectedMap();
    internal static Map GetInMap(this Port port) => port.GetConnectedMap();
    internal static Map GetSourceMap(this Port port) => port.GetConnectedMap();
    internal static Map GetData(this Port port) => port.GetConnectedMap();
    internal static Map GetImage(this Port port) => port.GetConnectedMap();
    internal static Map GetNormalized(this Port port) => port.GetConnectedMap();
    internal static Map AsHeightfield(this Port port) => port.GetConnectedMap();
    internal static Map AsHeightMap(this Port port) => port.GetConnectedMap();
    internal static Map AsMap(this Port port) => port.GetConnectedMap();
    internal static Map AsTerrainLevel(this Port port) => port.GetConnectedMap();
    internal static Map FastRead(this Port port) => port.GetConnectedMap();
    internal static Map GetRawHeightMap(this Port port) => port.GetConnectedMap();
    internal static Map GetSingleMap(this Port port) => port.GetConnectedMap();
    internal static Map Get(this Port port) => port.GetConnectedMap();

    /// <summary>Drops the cached maps of the node feeding this port, so an unused branch holds no memory.</summary>
    internal static void ReleaseInput(this Port port)
    {
        // Does nothing when the port has no upstream node.
        if (port.GetConnectedNode() is { } node) ProjectSession.ClearNodeCaches(node.Id);
    }
    internal static Map TempMap(this Port port) => port.GetConnectedMap();
    internal static Map Connected(this Port port) => port.GetConnectedMap();
    internal static Map edq(this Port port) => port.GetConnectedMap();
    internal static Map __n3bb254ec5029f060b306b7df(this Port port) => port.GetConnectedMap();
    internal static Map Output(this Port port, BuildContext context) => port.GetConnectedMap();
    /// <summary>
    /// These return Copy() of the connected map, or null when nothing is connected.
    /// </summary>
    internal static Map Copy(this Port port) => port.GetConnectedMap()?.Copy();
    internal static Map GetCopy(this Port port) => port.GetConnectedMap()?.Copy();
    internal static Map Clone(this Port port) => port.GetConnectedMap()?.Copy();
    internal static float[] ToArray(this Port port) => port.GetConnectedMap()?.ToArray();
    internal static Node GetSafeNode(this Port port) => port.GetConnectedNode();
    internal static Node GetSourceNode(this Port port) => port.GetConnectedNode();
    internal static Node GetParentNode(this Port port) => port.GetConnectedNode();
    internal static Node GetNode(this Port port) => port.GetConnectedNode();
    internal static Node GetPreviousNode(this Port port) => port.GetConnectedNode();

    /// <summary>
    /// A C# extension block that adds properties to Port, each reading through GetConnectedMap or
    /// GetConnectedNode, the same way as the methods above.
    /// </summary>
    extension(Port port)
    {
        internal Map Map => port.GetConnectedMap();
        internal Map Input => port.GetConnectedMap();
        internal Map Primary => port.GetConnectedMap();
        internal Node Node => port.GetConnectedNode();
        // The upstream output port itself, not its node.
        internal Port Source => port.Connection?.Target;
        // With nothing connected, or a stale upstream cache, these report 0 channels and the
        // default Resolution rather than null.
        internal int NumberOfChannels => port.GetConnectedMap()?.NumberOfChannels ?? 0;
        internal DalsaTec.Gaea.Engine.Resolution Resolution => port.GetConnectedMap()?.Resolution ?? default;
    }
}
