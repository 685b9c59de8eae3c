using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Layouts;
using DalsaTec.Gaea.UI.Helpers.Drawing;
using DalsaTec.Gaea.UI.Interfaces;
using DalsaTec.Gaea.UI.NodeEditor;
using DalsaTec.Gaea.UI.Nodes;
using DalsaTec.Gaea.UI.Themes;
using DalsaTec.Gaea.UI.Theming;
using DalsaTec.Gaea.UI.Theming.Interfaces;
using DalsaTec.Gaea.UI.Thumbnails;
using DalsaTec.Gaea.UI.ToolWindows;
using DalsaTec.Gaea.Utility.Void;

namespace DalsaTec.Gaea.UI.Graph
{
    /// <summary>
    /// Proivdes the main Graph Context object. This is a primary source for node information (and should be expanded into more nodes such as materials, renders, etc). 
    /// Allows for editing of those objects as well, including saving, creating and deleting. Used in context of other controls as a binding for selected nodes. 
    /// This is the primary UI object that users engage when editing graphs.
    /// </summary>
    public sealed partial class GraphControl : Control
    {
        #region Deletion
        /// <summary>
        /// Deletes a node element
        /// </summary>
        /// <param name="nodeElement">The node element.</param>
        /// <param name="skipUndo">if set to <c>true</c> [skip undo].</param>
        internal void DeleteNodeElement(NodeElement nodeElement, bool skipUndo = false)
        {
            // A node inside a locked group is never deleted, and no undo entry is pushed for it.
            var group = GetElementGroup(nodeElement);
            var flag = true;
            if (group != null)
            {
                flag = group.Group.Locked == false;
            }
            if (!flag)
            {
                return; // Means that this node should be locked into group
            }
            if (!skipUndo)
            {
                Task.UndoStack.Push(new Operation($"Delete Node: {nodeElement.Node} {nodeElement.Id}"));
            }

            // does this node have any inputs linked into it? If so, we want to link its source to its outputs' targets
            var inputPorts = nodeElement.Node.InPorts;
            // Only the first input port is used as the rewiring source. Upstream nodes on any
            // other input are disconnected and not carried over.
            var firstInput = inputPorts.FirstOrDefault(x => x.PortType.HasFlag(PortType.Input));
            Node fromNode = null;
            if (firstInput is { Connection: not null } && firstInput.Connection.FromPort != null)
            {
                fromNode = firstInput.Connection.FromPort.Node;
            }
            // Collects every connection leaving this node. Each one is rewired from the upstream
            // source found above, so a chain A -> this -> B, C becomes A -> B and A -> C.
            var cnxs = Connections.Where(x => x.Connection.FromPort.PortType.HasFlag(PortType.Output) && x.Connection.FromPort.Node.Id == nodeElement.Id).ToArray();
            if (cnxs.Length > 0)
            {
                foreach (var connectionElement in cnxs)
                {
                    var toNode = connectionElement.Connection.ToPort.Node;
                    // Nothing is rewired when the node has no connected input or the target port
                    // has no node. The outgoing connections are then only dropped by
                    // ClearConnections.
                    if (fromNode != null && toNode != null)
                    {
                        // Ports are looked up again by name on the elements held in Source,
                        // because CreateConnection works on those elements and not on the model
                        // nodes reached through the connection.
                        var newFromNode = Source[fromNode.Id];
                        var outPort = newFromNode.OutPortByName(firstInput.Connection.FromPort.Name);
                        var newToNode = Source[toNode.Id];
                        var inPort = newToNode.InPortByName(connectionElement.Connection.ToPort.Name);
                        // FromPort and ToPort are set before CreateConnection. This mirrors the
                        // state a user drag leaves behind, and the new connection is made without
                        // pushing its own undo entry.
                        FromPort = outPort;
                        ToPort = inPort;
                        CreateConnection(newFromNode, outPort, newToNode, inPort, false);
                    }
                }
            }

            // The id must leave the group's ChildNodes before the node goes away. Otherwise
            // collapsing or expanding the group would look it up, find no NodeElement, and fall
            // back to searching Notes.
            if (IsPartOfAnyGroup(nodeElement.Node))
            {
                GetElementGroup(nodeElement).Group.ChildNodes.Remove(nodeElement.Id);
            }
            // remove connections
            ClearConnections(nodeElement);

            // flag test node as paused if in focus
            if (ShellViewModel.Singleton().IsTestNodeId(nodeElement.Id))
            {
                ShellViewModel.Singleton().FocusedOnNodeTest = false;
                ShellViewModel.Singleton().GraphContext.NodeInFocus = 0;
                O.DataViewArea.CollapseNodeLockedButton();
            }

            if (ShellViewModel.Singleton().IsUnderlayNodeId(nodeElement.Id))
            {
                ShellViewModel.Singleton().FocusedOnUnderlay = false;
                ShellViewModel.Singleton().GraphContext.UnderlayInFocus = 0;
                O.DataViewArea.CollapseUnderlayButton();
            }

            if (ShellViewModel.Singleton().SingleCanvasGraph.Bookmarks.ContainsKey(nodeElement.Id))
            {
                ShellViewModel.Singleton().SingleCanvasGraph.Bookmarks.Remove(nodeElement.Id);
                O.Shell.UpdateBookmarkMenu();
            }
            // remove from source graph
            Source.Remove(nodeElement.Id);
            RemoveFromGraph(nodeElement);
            // remove node from Graph
            ShellViewModel.Singleton().CurrentGraph.RemoveNode(nodeElement.Node);
            OnSourceUpdated();
        }

        /// <summary>
        /// Deletes the connection element
        /// </summary>
        /// <param name="connectionElement">The connection element.</param>
        /// <param name="userInitiated">if set to <c>true</c> [user initiated].</param>
        internal void DeleteConnection(ConnectionElement connectionElement, bool userInitiated = false)
        {
            // make sure connection can be deleted
            var conn = connectionElement.Connection;
            Port inPort = conn?.ToPort;
            if (inPort == null)
            {
                return;
            }
            // The undo label is built before anything is unregistered, because the connection's
            // ports are still readable at this point.
            var undo = new Operation($"Delete Connection: {inPort.Connection?.FromPort.Node} -> {inPort.Connection?.ToPort.Node}");
            if (userInitiated)
            {
                Task.UndoStack.Push(undo);
            }
            // Both ends are unregistered from their node elements. The input port is always marked
            // disconnected, since an input takes at most one connection here.
            var fnodeElement = Source[connectionElement.Pairing.FromNode.Node.Id];
            fnodeElement.UnRegisterPort(connectionElement.Pairing.FromPort);
            var tnodeElement = Source[connectionElement.Pairing.ToNode.Node.Id];
            tnodeElement.UnRegisterPort(connectionElement.Pairing.ToPort);
            connectionElement.Pairing.ToPort.IsConnected = false;
            Connections.Remove(connectionElement);

            // the output port stays connected only while another connection still leaves it
            if (!Connections.Any(x => x.Connection.FromPort == connectionElement.Pairing.FromPort.Port && x.Connection.FromPort.Node == connectionElement.Pairing.FromNode.Node))
            {
                connectionElement.Pairing.FromPort.IsConnected = false;
            }

            RemoveFromGraph(connectionElement);
            // The connection is nulled after removal, so any handler still holding this element
            // cannot follow it back into the graph.
            connectionElement.Connection = null;
            RefreshAll();
        }
        #endregion

        #region Statically called by Shell or from other node elements
        public GroupElement AddGroup(Group group, Float2 position = new Float2(), string color = "Gray", Float2 size=new())
        {
            group.Color = color; // set default group color

            // Create the GroupElement with the color from the group object
            var groupElement = new GroupElement(group.Color, color)
            {
                Id = group.Key,
                Position = position,
                Graph = this,
                Group = group,
                DataContext = group
            };
            // see if all or part of a group was passed in
            if (position != new Float2() || size != new Float2())
            {
                // resize according to size sent
                groupElement.Position = position;
                groupElement.Width = size.X;    
                groupElement.Height = size.Y;
            }
            else
            {
                // see if it is a live box creation around the selected items
                Element[] nodes = null;
                if (SelectedItems.Count >= 1)
                {
                    // Connections are left out of the bounds, so only nodes and notes decide where
                    // the box is placed.
                    nodes = SelectedItems.Where(x => (x is ConnectionElement) == false).ToArray();
                }
                if (nodes != null && nodes.Length >= 1)
                {
                    // get bounds of selected items
                    Rect rect = GetBoundingBox(nodes,3);
                    // add the box at the perimeter of the selected items
                    groupElement.Position = new Float2((float)rect.Left - 11, (float)rect.Top-3);

                    double w = rect.Width;
                    double h = rect.Height;
                    // A selection narrower than GroupMinWidth gets exactly the minimum, without
                    // the margin. Height works the same way against GroupMinHeight.
                    groupElement.Width = w < GroupMinWidth ? GroupMinWidth:w+19;
                    groupElement.Height = h < GroupMinHeight ? GroupMinHeight : h+20;
                }
                else
                {
                    // just drop it at the mouse position
                    var p = ReturnPoint(Mouse.GetPosition(this));
                    groupElement.Position = new Float2((float)p.X, (float)p.Y);
                    groupElement.Width = GroupMinWidth;
                    groupElement.Height= GroupMinHeight;
                    // When only connections are selected, the group is dropped 8 below the start
                    // point of the first one instead of at the mouse.
                    if (SelectedItems.Count > 0 && SelectedItems.All(x=> x is ConnectionElement))
                    {
                        groupElement.Position = new Float2((float)((ConnectionElement)SelectedItems.First()).StartPoint.X, (float)((ConnectionElement)SelectedItems.First()).StartPoint.Y+8);
                    }
                }
            }
            Canvas.SetLeft(groupElement, groupElement.Position.X);
            Canvas.SetTop(groupElement, groupElement.Position.Y);

            // add events so a changed group can be immediately processed
            groupElement.OnGroupCollapsed += GroupElement_OnGroupCollapsed;
            groupElement.OnGroupUnCollapsed += GroupElement_OnGroupUnCollapsed;
            groupElement.SizeChanged += GroupElement_OnSizeChanged;
            Groups.Add(groupElement);

            groupElement.SetGraphIndex(ShellViewModel.Singleton().CurrentIndex);    // set to the current graph
            AddToGraph(groupElement);
            SelectedItems.Clear();
            ClearAllSelection();
            groupElement.IsSelected = true;
            OnSourceUpdated();
            // The model's position and size are written back only after layout values are final,
            // so a saved group reopens exactly where it was placed.
            groupElement.Group.Position = groupElement.Position;
            groupElement.Group.Size = new Float2((float)groupElement.Width, (float)groupElement.Height);

            // Every group on the current graph index re-tags the connections it touches. Group
            // records the group of the source node and Group2 the group of the target node. A node
            // held by several groups ends up tagged with the last one visited.
            foreach (var g in Groups.Where(x => ShellViewModel.Singleton().GraphContext.Source[x.Group.Key] == ShellViewModel.Singleton().CurrentIndex))
            {
                if(g.Group is Group childGroup)
                {
                    foreach(var con in Connections)
                    {
                        if(childGroup.ChildNodes.Any(i => i == con.Connection.FromPort.Node.Id))
                            con.Group = g.Id;
                        if(childGroup.ChildNodes.Any(i => i == con.Connection.ToPort.Node.Id))
                            con.Group2 = g.Id;
                    }
                }
            }

            // A group loaded in the collapsed state must hide its members straight away, because
            // no collapse event will fire for it.
            if (group.Collapsed)
            {
                GroupCollapsed(groupElement);       // Group was a collapsed load, so manually set hidden items now
            }
            else
            {
                GroupUnCollapsed(groupElement);
            }
            return groupElement;
        }
        
        private void GroupElement_OnSizeChanged(GroupElement groupElement)
        {
        }

        private void GroupElement_OnGroupCollapsed(GroupElement groupElement)
        {
            GroupCollapsed(groupElement);
        }

        private void GroupCollapsed(GroupElement groupElement)
        {
            HideGroupItems(groupElement);
            // RefreshAll is queued at Render priority so it runs after the visibility changes have
            // been processed by layout.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RefreshAll));
        }

        /// <summary>
        /// Hides the items in the group.
        /// </summary>
        /// <param name="groupElement">The group element.</param>
        private void HideGroupItems(GroupElement groupElement)
        {
            NodeElement child = null;
            var group = groupElement.Group as Group;
            if(group == null)
                return;
            foreach (var childNode in group.ChildNodes)
            {
                child = null;
                if (Source.TryGetValue(childNode, out NodeElement childNodeElement))
                {
                    child = childNodeElement;
                }
                if (child != null)
                {
                    WPF.Collapse(child);
                }
                else
                {
                    var note = Notes.FirstOrDefault(x => x.Id == childNode);
                    if (note != null)
                    {
                        WPF.Collapse(note);
                    }
                }
            }
            foreach (var con in Connections)
            {
                // Connections with both ends inside the group are hidden together with their
                // nodes.
                if (group.ChildNodes.Any(i => i == con.Connection.FromPort.Node.Id)==true && group.ChildNodes.Any(i => i == con.Connection.ToPort.Node.Id))
                {
                    con.CollapsedInGroup = true;
                    // A connection can be added to AffectedConnections more than once, both across
                    // repeated collapses and within a single pass.
                    AffectedConnections.Add(con);
                    con.GroupEnter = false;
                }

                // Connections leaving the group are marked as exits and those entering it as
                // entries. An internal connection matches neither of these two tests because both
                // ends are members.
                if (group.ChildNodes.Any(i => i == con.Connection.FromPort.Node.Id)==true)
                {
                    if (group.ChildNodes.Any(i => i == con.Connection.ToPort.Node.Id)==false)
                    {
                        con.GroupExit = true;
                        con.GroupEnter = false;
                        AffectedConnections.Add(con);
                    }
                }
                if (group.ChildNodes.Any(i => i == con.Connection.ToPort.Node.Id)==true)
                {
                    if (group.ChildNodes.Any(i => i == con.Connection.FromPort.Node.Id)==false)
                    {
                        con.GroupEnter = true;
                        con.GroupExit = false;
                        AffectedConnections.Add(con);
                    }
                }
                // AffectedGroupElement is set only when there is at least one connection, so with
                // no connections it keeps its earlier value.
                AffectedGroupElement = groupElement;
            }
        }



        private void GroupElement_OnGroupUnCollapsed(GroupElement groupElement)
        {
            GroupUnCollapsed(groupElement);
        }

        private void GroupUnCollapsed(GroupElement groupElement)
        {
            ShowGroupItems(groupElement);
            // Expanding redraws the connections instead of running a full RefreshAll as collapsing
            // does.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RedrawConnections));
        }

        /// <summary>
        /// Shows the group items.
        /// </summary>
        /// <param name="groupElement">The group element.</param>
        private void ShowGroupItems(GroupElement groupElement)
        {
            NodeElement child = null;
            var group = groupElement.Group as Group;
            if(group == null)
                return;

            foreach (var childNode in group.ChildNodes)
            {
                child = null;
                if (Source.TryGetValue(childNode, out NodeElement childNodeElement))
                {
                    child = childNodeElement;
                }
                if (child != null)
                {
                    WPF.Visible(child);
                }
                else
                {
                    var note = Notes.FirstOrDefault(x => x.Id == childNode);
                    // A member id that matches neither a node nor a note is skipped, so stale ids
                    // in ChildNodes do no harm.
                    if (note == null)
                    {
                        continue;
                    }
                    WPF.Visible(note);
                }
            }
            foreach (var con in Connections)
            {
                if (group.ChildNodes.Any(i => i == con.Connection.FromPort.Node.Id)==true && group.ChildNodes.Any(i => i == con.Connection.ToPort.Node.Id))
                {
                    con.CollapsedInGroup = false;
                    AffectedConnections.Add(con);
                }

                // Every connection whose source is inside the group has its entry and exit flags
                // cleared here.
                if (group.ChildNodes.Any(i => i == con.Connection.FromPort.Node.Id)==true)
                {
                    con.GroupEnter = false;
                    con.GroupExit = false;
                }
            }

            OnSourceUpdated();
        }
        #endregion
    }
}
