using System;
using System.Windows;
using System.Linq;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using System.Windows.Input;
using DalsaTec.Gaea.Resources.Localization;
using System.Management;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Collections.Generic;
using Action = DalsaTec.Gaea.Controls.Interactions.Actions;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalsaTec.Gaea;

public sealed partial class GraphControl
{
    #region Properties
    /// <summary>
    /// Returns the visible port of the node that lies in the elliptical capture zone around the
    /// mouse, or null when none qualifies. The port a drag started from is excluded, so a port
    /// can't be picked against itself.
    /// </summary>
    private PortElement GetClosestCompactPort(NodeElement node, Point mousePos, PortElement fromPort)
    {
        PortElement closestPort = null;
        double closestDistance = double.MaxValue;

        double compactRadiusX = MagnetRadiusX; // Horizontal capture zone
        // The vertical radius is never larger than 6, so the capture zone is flatter than the
        // horizontal one and neighbouring ports stacked in a compact node don't overlap.
        double compactRadiusY = System.Math.Min(MagnetRadiusY, 6); // Clamped smaller vertical capture zone

        foreach (Port port in node.Node.Ports)
        {
            var nodePort = node.GetPort(port.Name);
            if (nodePort != null && nodePort != fromPort && nodePort.IsVisible)
            {
                var portCenter = nodePort.GetGlobalPosition();
                double dx = portCenter.X - mousePos.X;
                double dy = portCenter.Y - mousePos.Y;

                // Ensure correct port direction filtering
                if (nodePort.Direction == PortDirection.In && mousePos.X > portCenter.X) continue; // Ignore input ports on the right side
                // An input only captures when the mouse is on its left or level with it, and an
                // output only when it is on its right or level with it. This is checked before the
                // distance test.
                if (nodePort.Direction == PortDirection.Out && mousePos.X < portCenter.X) continue; // Ignore output ports on the left side

                // Compute normalized distance using an elliptical capture zone
                double normDist = (dx * dx) / (compactRadiusX * compactRadiusX) + (dy * dy) / (compactRadiusY * compactRadiusY);

                // Check if inside ellipse and find the closest one
                if (normDist <= 1.0 && normDist < closestDistance)
                {
                    closestDistance = normDist;
                    closestPort = nodePort;
                }
            }
        }

        return closestPort;
    }


    internal void StartPortPicker(PortElement port)
    {
        PickedPort = port;
        Mouse.OverrideCursor = Cursors.Cross;

        // Set the picker cursor and listen for mouse clicks
        ChangeAction(Actions.PickPort);
    }

    internal void ConnectPickedPort(PortElement port)
    {
        // Nothing happens without a pending pick, and re-picking the same port only leaves the
        // pick pending.
        if (PickedPort == null || PickedPort == port)
            return;

        // Swap FROM and TO as needed.
        if (PickedPort.Port.IsIn()) // If the first element we picked is an IN port type, flip the pairing
        {
            ToPort = PickedPort;
            ToNode = ToPort.ParentNode;
            FromPort = port;
            FromNode = port.ParentNode;
        }
        else  // Normal
        {
            FromPort = PickedPort;
            FromNode = FromPort.ParentNode;
            ToPort = port;
            ToNode = port.ParentNode;
        }

        // Make the connection
        CreateConnection(false);

        // The pick is cleared only after a connection attempt, so an early return keeps the
        // pending pick.
        PickedPort = null;
    }

    #endregion


    internal void ExecuteDelete()
    {
        if (Selection.All.Count == 1) ExecuteSingleDelete();
        else ExecuteMassDelete();
    }

    internal void ExecuteSingleDelete()
    {
        AffectedConnections.Clear();
        O.AreEventsDisabled = true;
        switch (Selection.All[0])
        {
            case NodeElement nodeElement:
                {
                    ProjectSession.MarkModified();
                    DeleteNodeElement(nodeElement);
                    break;
                }
            case ConnectionElement connectionElement:
                {
                    // Issues with delete via connection, need to rebuild with 
                    // All nodes in the stack if connection was in a stack
                    ProjectSession.MarkModified();
                    DeleteConnection(connectionElement, true);
                    break;
                }
            case GroupElement groupElement:
                {
                    DeleteGroupElement(groupElement);
                    break;
                }
            case NoteElement noteElement:
                {
                    DeleteNote(noteElement);
                    break;
                }
        }

        // Restore the events
        O.AreEventsDisabled = false;

        Selection.Clear();
        OnSourceUpdated();
    }

    internal void ExecuteMassDelete()
    {
        // Before a mass delete, the user confirms if any selected element belongs to a graph tab
        // other than the current one. No, or a dismissed dialog, aborts the delete before anything
        // changes.
        if (Selection.All.Any(x => x.GraphIndex != G.GraphTabIndex))
        {
            var msgBoxResult = O.Shell.MBox(Messages.Graph_Delete_OtherElements_Msg, Messages.Graph_DeleteConfirm_Title,
                 MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;

            if (msgBoxResult == QTaskDialogButtonResult.Cancel || msgBoxResult == QTaskDialogButtonResult.No)
            {
                return;
            }

        }

        AffectedConnections.Clear();

        // Create the Undo entry
        U.Add(U.GraphModified("Multiple nodes deleted."));

        O.AreEventsDisabled = true;

        // Dispatcher processing is suspended while elements leave the canvas, so no layout or
        // render pass runs against a half-deleted graph.
        using (Dispatcher.DisableProcessing())
        {

            var selectedElements = Selection.All.ToList();
            for (int i = 0; i < selectedElements.Count; i++)
            {
                var element = selectedElements[i];
                switch (element)
                {
                    case NodeElement nodeElement:
                        {
                            // Links are removed before the node leaves Source, because
                            // ClearConnections looks nodes up by their id.
                            ClearConnections(nodeElement);

                            ProjectSession.MarkModified();

                            // Read before removal, because stack membership is resolved from the
                            // element afterwards.
                            bool wasInStack = nodeElement.IsInStack;

                            Source.Remove(nodeElement.Id);
                            GraphCanvas.Children.Remove(nodeElement);
                            MemoryLink.NodeRemove(nodeElement.Node);

                            if (wasInStack)
                            {
                                // Find the stack that contained this node
                                var stack = Groups.FirstOrDefault(g => g.IsInStack(nodeElement));
                                stack?.ApplyStackChanges();
                            }
                            break;
                        }
                    case ConnectionElement connectionElement:
                        {
                            // Conceptually, we don't need to write out links
                            // for every connection in every node. We do need
                            // to track connections that are being deleted or
                            // replaced, which this does.
                            try
                            {
                                var targetNode = connectionElement.Connection?.Parent?.Parent;
                                var inNode = connectionElement.Connection?.Parent?.Parent;
                                if (targetNode != null && inNode != null)
                                {
                                    ProjectSession.MarkModified();
                                }
                            }
                            catch (Exception)
                            {
                                // Wish this wasn't needed
                            }

                            DeleteConnection(connectionElement, true);
                            break;
                        }
                    case GroupElement groupElement:
                        {
                            DeleteGroupElement(groupElement);
                            break;
                        }
                    case NoteElement noteElement:
                        {
                            DeleteNote(noteElement);
                            break;
                        }
                }
            }
        }

        // Restore the events
        O.AreEventsDisabled = false;

        // Runs after the batch, because deleting nodes can leave connection elements whose Parent
        // or Target is gone.
        ClearOrphanConnections();

        Selection.Clear();
        MemoryLink.Execute();
        OnSourceUpdated();
    }

    internal void ClearOrphanConnections()
    {
        for (int i = 0; i < Connections.Count; i++)
        {
            var co = Connections[i];
            if (co != null && (co.Connection.Parent == null || co.Connection.Target == null))
            {
                Connections.Remove(co);
                GraphCanvas.Children.Remove(co);
                // Steps back one place because Remove shifts the next item into index i.
                i--;
            }
        }
    }


    #region Clear All
    public void ClearGraph()
    {
        Source = new(500);
        Groups = new(50);
        Connections = new(500);
        Notes = new(4);
        GraphCanvas.Children.Clear();
        Elements = new(500);
        AffectedConnections.Clear();
        OnSourceUpdated();
    }
    #endregion

    #region Clear Node Connections
    internal void ClearConnections(NodeElement nodeElement)
    {
        // Matches are collected first and deleted afterwards, because DeleteConnection removes
        // items from Connections and that would break the foreach.
        List<ConnectionElement> connections = new(50);

        foreach (ConnectionElement item in Connections)
        {
            if (item.Connection.Parent.Parent.Id == nodeElement.Id || item.Connection.Target.Parent.Id == nodeElement.Id)
                connections.Add(item);
        }

        if (connections.Count >= 1)
        {
            for (int i = 0; i < connections.Count; i++)
            {
                // Deleted links are dropped from AffectedConnections so that later redraws don't
                // touch them.
                if (AffectedConnections.Contains(connections[i]))
                {
                    AffectedConnections.Remove(connections[i]);
                }
                DeleteConnection(connections[i]);
            }
        }
    }
    #endregion

    #region Unstack/Ungroup

    internal void Unstack(GroupElement groupElement)
    {
        DeleteGroupElement(groupElement);
    }

    internal void UnGroup(GroupElement groupElement)
    {
        DeleteGroupElement(groupElement);
    }

    #endregion


    #region Delete
    internal void DeleteGroupElement(GroupElement groupElement,
                                    bool forceDeleteChild = false,
                                    bool skipUndo = false)
    {
        // A locked group is left untouched, and no undo entry is added.
        if (groupElement.Group.IsLocked) return;

        string t = groupElement.IsStackMode ? "Stack" : "Group";

        if (!skipUndo)
            U.Add(U.GraphModified(t + " deleted."));

        Selection.Clear(false);

        // Holding Shift, or forceDeleteChild, deletes the member nodes together with the group.
        // Otherwise the members are released and kept.
        if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) || forceDeleteChild == true)
        {
            // Delete the items in the group
            List<NodeElement> nodesForDeletion = [];

            if (groupElement.DataContext is Group g)
            {
                foreach (int child in g.Children)
                {
                    foreach (var sourceNode in Source)
                    {
                        if (sourceNode.Key == child)
                        {
                            nodesForDeletion.Add(sourceNode.Value);
                        }
                    }
                }
            }

            foreach (var node in nodesForDeletion)
            {
                DeleteNodeElement(node);
            }
            groupElement.CleanUp();
            MemoryLink.GroupRemove(groupElement.Group);

            Groups.Remove(groupElement);
            RemoveFromGraph(groupElement);
            OnSourceUpdated();
            return;
        }
        ShowGroupItems(groupElement);
        // Reset all nodes
        foreach (var child in groupElement.Group.Children)
        {
            if (Source.TryGetValue(child, out var node) && node != null)
            {
                // Group 0 marks a node as belonging to no group.
                node.Group = 0;
            }
        }

        // Delink all group member connections
        var nodeConnections = Connections.Where(ce => ce.Group == groupElement.Id);
        foreach (ConnectionElement ce in nodeConnections!)
        {
            // Connections are detached from the group id in the same way, so none still refer to
            // the removed group.
            ce.Group = 0;
        }

        // Check if this is a stack group and restore connections
        if (groupElement.Mode == GroupMode.Stack)
        {
            // Restore all connections that were hidden when this stack
            // was built, in case both are deleted.
            groupElement.RestoreStackNodes();
        }

        // Cleanup and Update
        groupElement.CleanUp();
        MemoryLink.GroupRemove(groupElement.Group);

        Groups.Remove(groupElement);
        RemoveFromGraph(groupElement);
        OnSourceUpdated();
    }


    internal void DeleteNote(NoteElement NoteElement, bool skipUndo = false)
    {
        if (!skipUndo)
            U.Add(U.GraphModified("Note (" + NoteElement.Name + ") deleted"));

        // Delete from Groups
        GroupElement parentGroup = GetElementGroup(NoteElement);
        if (parentGroup != null)
        {
            if (parentGroup.Group.Children.Contains(NoteElement.Id))
                parentGroup.Group.Children.Remove(NoteElement.Id);
        }

        MemoryLink.NoteRemove(NoteElement.Note);
        Notes.Remove(NoteElement);
        RemoveFromGraph(NoteElement);
        OnSourceUpdated();
    }

    internal void DeleteNodeElement(NodeElement nodeElement, bool skipUndo = false)
    {
        var group = GetElementGroup(nodeElement);
        bool delete = true;
        if (group != null)
        {
            delete = !group.Group.IsLocked;
        }
        if (!delete) return;

        if (!skipUndo)
            U.Add(U.GraphModified("Node deleted: " + nodeElement.Node.Name + "."));

        // CHOKEPOINT/SWASTIKA FIX
        var inputPort = nodeElement.Node.Ports.FirstOrDefault(x => x.Type.HasFlag((PortType.In | PortType.Out)));
        Node newTarget = null;
        if (inputPort != null && inputPort.IsConnected && inputPort.Connection.Target != null)
        {
            newTarget = inputPort.Connection.Target.Parent;
        }
        // Stage 1 -- Isolate all transposes that want to use this node as a
        // target (they are children of this node).
        var outPorts = Connections.Where(x =>
            // Improved, check if a portal also
            x.Connection.Target.Type.HasFlag(PortType.Portal | PortType.Either)
            && x.Connection.Target.Parent.Id == nodeElement.Id).ToArray();

        if (outPorts.Length != 0)
        {
            // Stage 2 -- Isolate transposes that originate on this
            // node (they are parents of this node), and replace their
            // links, pointing to the children.
            foreach (var originNode in outPorts)
            {
                var originParentNode = originNode.Connection.Parent.Parent;
                if (newTarget != null && originParentNode != null)
                {
                    var originFromNode = Source[newTarget.Id];
                    var origintNode = Source[originParentNode.Id];
                    PortElement transposeSourcePort = null;
                    PortElement transposeTargetPort = null;
                    transposeSourcePort = originFromNode.OutPortByName(inputPort.Connection.Target.Name);

                    transposeTargetPort = origintNode.InPortByName(originNode.Connection.Parent.Name);

                    // CreateConnection reads FromPort and ToPort, so they are set to the rewired
                    // pair before the call.
                    FromPort = transposeSourcePort;
                    ToPort = transposeTargetPort;

                    CreateConnection(originFromNode, transposeSourcePort, origintNode, transposeTargetPort, false);
                }
            }
        }

        if (IsPartOfAnyGroup(nodeElement.Node))
        {
            GetElementGroup(nodeElement).Group.Children.Remove(nodeElement.Id);
        }

        // Clearing happens after the rewiring, because the rewiring reads this node's existing
        // connections.
        ClearConnections(nodeElement);

        // The selection, lock, preview, underlay and bookmark entries that pointed at the deleted
        // id are reset, so none of them refers to a node that is gone.
        if (ProjectSession.CurrentTerrainState.SelectedNode == nodeElement.Id)
        {
            ProjectSession.CurrentTerrainState.SelectedNode = 0;
            ProjectSession.CurrentTerrainState.LockedNode = 0;
            O.Explorer.CollapseNodeLockedButton();
        }

        if (ProjectSession.CurrentTerrainState.UnderlayNode == nodeElement.Id)
        {
            ProjectSession.CurrentTerrainState.UnderlayNode = 0;
            O.Explorer.CollapseUnderlayButton();
        }

        if (ProjectSession.CurrentTerrainState.NodeBookmarks.Contains(nodeElement.Id))
        {
            ProjectSession.CurrentTerrainState.NodeBookmarks.Remove(nodeElement.Id);
            O.Shell.UpdateBookmarkMenu();
        }

        Source.Remove(nodeElement.Id);

        RemoveFromGraph(nodeElement);
        Selection.Remove(nodeElement, true);
        MemoryLink.NodeRemove(nodeElement.Node);

        if (group != null) group.RefreshNodeStack();
        ClearConnectionReferences();
        OnSourceUpdated();
    }

    internal void DeleteConnection(ConnectionElement connectionElement, bool userInitiated = false)
    {
        // Don't drop
        if (connectionElement?.Connection?.Parent == null) return;

        if (userInitiated)
            U.Add(U.GraphModified("Connection deleted."));

        connectionElement.Pairing.FromPort.Background = connectionElement.Pairing.FromNode.Background;
        connectionElement.Pairing.ToPort.Background = connectionElement.Pairing.ToNode.Background;

        MemoryLink.DeleteSafeTempEntries(connectionElement.Connection.Parent);

        var nodeElement = connectionElement;

        // Decouple both ports
        connectionElement.Pairing.ToPort.IsConnected = false;
        Connections.Remove(connectionElement);

        // If there are multiple connections between two node ports,
        // only disconnect if that are no OTHER connections between
        // those same two ports left.
        if (Connections
            .Where(x => x.Connection.Target == nodeElement.Pairing.FromPort.Port
            && x.Connection.TargetNode() == nodeElement.Pairing.FromNode.Node).Any() == false)
        {
            // Disconnect source port ONLY if we have no other connections left
            connectionElement.Pairing.FromPort.IsConnected = false;
        }

        RemoveFromGraph(connectionElement);

        if (MemoryLink.TempIdCache.ContainsKey(connectionElement.Connection.GrandParent.Id))
        {
            MemoryLink.ConnectionRemove(connectionElement.Connection.GrandParent);
        }

        // The model link is cleared so that later passes treat this element as an orphan.
        connectionElement.Connection = null;
        RefreshAll();
    }
    #endregion


    #region Portal
    /// <summary>The publishing portal outputs of every graph tab (what an input can link to as a portal).</summary>
    internal Port[] GetPortals() => [.. ProjectSession.Terrain.Nodes.Values.SelectMany(n => n.Outs.Where(p => p.IsPublishing))];

    /// <summary>
    /// The nodes of this graph that can feed an input of <paramref name="node"/>: every other node
    /// with an output whose branch (itself and its upstream) does not hold node, so no cycle forms.
    /// </summary>
    internal Node[] GetViableConnections(Node node) =>
        node == null ? [] : [.. Nodes.Where(n => n.Id != node.Id && n.Outs.Length > 0 && !n.GetBranch().Contains(node.Id))];

    public void RemovePortal(PortElement portElement)
    {
        // Get all connections where output matches provided input
        foreach (var item in Connections)
        {
            // Only downstream ports that are portals are reset. Their connections are queued in
            // AffectedConnections for the refresh.
            if (item.Pairing.FromPort == portElement && item.Pairing.ToPort.IsPortal == true)
            {
                item.Pairing.ToPort.SetPortalState(PortalState.None);
                AffectedConnections.Add(item);
            }
        }
        portElement.SetPortalState(PortalState.None);
        Refresh();
    }


    internal void RemovePortal(Port port)
    {
        var con = Connections.FirstOrDefault(x => x.Connection.Target == port);
        port.SetPortalState(PortalState.None);

        // The connection is put back on the canvas if a portal had taken it off.
        if (!GraphCanvas.Children.Contains(con) && con != null)
            GraphCanvas.Children.Add(con);

        var node = GetNodeElement(port.Parent.Id);
        var nodePort = node.GetPort(port.Name);
        if (nodePort != null)
        {
            nodePort.IsPortal = false;
        }

        var c = Connections.FirstOrDefault(x => x.Pairing.ToPort.Port == port);
        if (c != null) DeleteConnection(c, true);

        // A layer under it doesn't refresh the port colors
        AffectedConnections.Clear();

        MemoryLink.DeleteSafeTempEntries(port);
        node.Construct();
        MemoryLink.ConnectionRemove(node.Node);
        RefreshAll();

        MemoryLink.Execute();
    }

    internal void ConvertOutToPortal(Port p)
    {
        // Setting the FromPort.IsPortal flag appears insufficient, it
        // works only partially (connection colors etc. don't update).

        p.SetPortalState(PortalState.Publishing);

        // With Properties page on graph elements, this is actually comparatively easy.
        // Take the output port and its parent out of the collection:
        NodeElement node = O.Graph.GetNodeElement(p.Parent.Id);
        if (node != null)
        {
            // Set the appearance of the port per the nodePort by looking it up
            PortElement nodePort = node.GetPort(p.Name);
            nodePort.IsPortal = true;
            nodePort.SetFriendlyName();
            O.Graph.Refresh();

            // Rebuilds Icons to new colorized watch icons, from pencil icons
            node.Construct();

            // Finally, render any changes to the file
            MemoryLink.Execute();
        }
    }


    internal void InsertChokepointWithPortal(Port p)
    {
        // Isolate the Position from the exposed Port in the GraphElements
        var graphPosition = p.Parent.Position;

        // -----------------------------------------------------------------
        // Node placement considerations
        // Properly place the new node with the outport, and add clear space
        // -----------------------------------------------------------------
        // By placing the new node +300 units to the right, other nodes
        // don't seem to get in the way in most cases, and there is enough
        // spacing to autoformat the graph.
        // -----------------------------------------------------------------
        var nodeX = graphPosition.X;
        var nodeY = graphPosition.Y;

        // The relay node is placed 300 units to the right of the source node at the same height.
        nodeX += 300;
        graphPosition = new Float2(nodeX, nodeY);

        // Create a placeholder node, to enable early connections
        var chokepoint = new Chokepoint()
        {
            NodeSize = NodeSize.Compact
        };
        // Create and connect the proxy node
        var xform = O.Graph.AddNode(MemoryLink.NodeAdd(chokepoint), graphPosition, true);
        xform.Node.Name = p.Name;

        // Connect the source node to it
        O.Graph.FromNode = O.Graph.Source[p.Parent.Id];
        O.Graph.FromPort = O.Graph.FromNode.GetPort(p.Name);
        O.Graph.ToNode = xform;
        // "In" and "Out" are the port names looked up on the relay node created here.
        O.Graph.ToPort = xform.GetPort("In");
        O.Graph.CreateConnection(false);

        // Setting the FromPort.IsPortal flag appears insufficient, it
        // works only partially (connection colors etc. don't update).
        var outport = xform.GetPort("Out");
        outport.IsPortal = true;

        O.Graph.Refresh();

        // Rebuilds Icons to new colorized watch icons, from pencil icons
        xform.Construct();

        // Finally, render any changes to the file
        MemoryLink.Execute();
    }
    #endregion


    #region Shared
    internal void PrepareToPushElements()
    {
        // Only elements whose left edge is to the right of the press point are collected and
        // moved. Stacks are skipped because they move with their own nodes.
        mouseDownPoint = DragArrangePoint = ReturnPoint(Mouse.GetPosition(this));
        DragArrangeList = new(50);

        foreach (var item in Source)
        {
            if (item.Value.Position.X > DragArrangePoint.X)
                DragArrangeList.Add(item.Value);
        }

        foreach (var item in Groups.Where(x => !x.IsStackMode))
        {
            if (item.Position.X > DragArrangePoint.X)
                DragArrangeList.Add(item);
        }

        foreach (var item in Notes)
        {
            if (item.Position.X > DragArrangePoint.X)
                DragArrangeList.Add(item);
        }

        WPF.SetCanvasPosition(VerticalDragRect, mouseDownPoint.X, 0);
        VerticalDragRect.Height = GraphCanvas.ActualHeight;
        Mouse.OverrideCursor = CursorPush;
    }

    internal void PushElements()
    {
        var mouseUpPoint = ReturnPoint(Mouse.GetPosition(this));
        foreach (Element item in DragArrangeList)
        {
            if (item is NodeElement nr)
            {
                foreach (var con in Connections)
                {
                    // Links touching a moved node are queued so that they are redrawn to its new
                    // position.
                    if (con.Connection.Parent.Parent == nr.Node || con.Connection.Target.Parent.Id == nr.Id)
                    {
                        if (!AffectedConnections.Contains(con)) AffectedConnections.Add(con);
                    }
                }
            }
            // Each call moves the elements by the delta since the previous call. With
            // DragArrangePoint.X = 400 and the mouse at 450, every element moves 50 to the right.
            // DragArrangePoint is then updated, so the next call adds only the new movement.
            double newLeft = item.Position.X - (DragArrangePoint.X - mouseUpPoint.X);
            Canvas.SetLeft(item, newLeft);
            item.Position = new((float)newLeft, item.Position.Y);
            item.UpdatePosition();
            VerticalDragRect.Width = Math.Max(0, mouseUpPoint.X - mouseDownPoint.X);
        }

        RedrawConnections(AffectedConnections.ToArray(), true);
        DragArrangePoint = mouseUpPoint;
    }

    internal void DragArrangeStarted()
    {
        if (!GraphCanvas.Children.Contains(VerticalDragRect))
            GraphCanvas.Children.Add(VerticalDragRect);
    }

    internal void DragArrangeCompleted()
    {
        DragArrangePoint = new(0, 0);
        Mouse.OverrideCursor = null;

        if (GraphCanvas.Children.Contains(VerticalDragRect))
            GraphCanvas.Children.Remove(VerticalDragRect);

        VerticalDragRect.Width = 0;
        // The guide rectangle is parked off-canvas at -1000 with zero width, so it is hidden until
        // the next push.
        Canvas.SetLeft(VerticalDragRect, -1000);
    }
    #endregion


    #region StackNode

    public GroupElement AddStackGroup(Group group, GroupMode mode)
    {
        var stackGroup = AddGroup(group, default, default, mode);
        // The mode is set again on the returned element after AddGroup.
        stackGroup.Mode = mode;
        return stackGroup;
    }
    #endregion
}
