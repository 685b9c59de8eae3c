/*
 * Controls what the graph canvas shows. It adds and removes the snap lines and elements, rebuilds
 * the canvas children for the root graph (GraphIndex 0), and rebuilds every node, connection,
 * group and note element from O.Graph.Behavior. Reconstruct adds nodes while events are disabled,
 * then connections, groups and notes, then assigns group ids to connections, nodes and notes.
 * Last, UpdateGraphElements sets visibility from each group's collapsed state. Connection and
 * group redraws are queued on the Dispatcher at ApplicationIdle, so they run after pending layout
 * work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Helpers;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
    #region Graph canvas

    /// <summary>
    /// Each snap line is added only when it is not already a child, so repeated calls never insert
    /// it twice. The lines start hidden.
    /// </summary>
    internal void AddSnappingLines()
    {
        if(!GraphCanvas.Children.Contains(SnapLine1))
        {
            SnapLine1.Visibility = Visibility.Hidden;
            GraphCanvas.Children.Add(SnapLine1);
        }

        if(!GraphCanvas.Children.Contains(SnapLine2))
        {
            SnapLine2.Visibility = Visibility.Hidden;
            GraphCanvas.Children.Add(SnapLine2);
        }
    }

    /// <summary>
    /// The Contains checks let this run whether or not the snap lines are currently on the canvas.
    /// </summary>
    internal void RemoveSnappingLines()
    {
        if(GraphCanvas.Children.Contains(SnapLine1))
        {
            GraphCanvas.Children.Remove(SnapLine1);
        }

        if(GraphCanvas.Children.Contains(SnapLine2))
        {
            GraphCanvas.Children.Remove(SnapLine2);
        }
    }

    /// <summary>
    /// Appends without a duplicate check and refreshes at once.
    /// </summary>
    internal void AddToGraph(Element element)
    {
        GraphCanvas.Children.Add(element);
        Refresh();
    }

    /// <summary>
    /// While events are disabled the element is collapsed and removed at once. Otherwise its
    /// opacity fades from 1.0 to 0.3 over 250 ms, and removal happens only when the animation
    /// completes.
    /// </summary>
    internal void RemoveFromGraph(Element element)
    {
        if(O.AreEventsDisabled)
        {
            element.Collapse();
            GraphCanvas.Children.Remove(element);
            Refresh();
            return;
        }

        var fadeOutAnimation = new DoubleAnimation
                               {
                                   From = 1.0,
                                   To = 0.3,
                                   Duration = TimeSpan.FromMilliseconds(250)
                               };
        // Declared as null first so the lambda can refer to itself and unsubscribe.
        EventHandler? handler = null;

        handler =
            (_,
             _) =>
            {
                element.Collapse();
                // Detaching inside the handler makes the cleanup run once per animation.
                fadeOutAnimation.Completed -= handler;
                GraphCanvas.Children.Remove(element);
                Refresh();
            };

        fadeOutAnimation.Completed += handler;

        element.BeginAnimation(OpacityProperty, fadeOutAnimation);
    }

    #endregion

    #region Chunks of code at use throughout

    /// <summary>
    /// Rebuilds the canvas from scratch with only root-graph items. The selection rectangle goes
    /// first, then notes, groups and nodes, so with equal z-index later children draw on top.
    /// </summary>
    internal void UpdateGraph()
    {
        GraphCanvas.Children.Clear();

        SelectionRect.Collapse();
        GraphCanvas.Children.Add(SelectionRect);
        SelectionRect.Radius(10);

        foreach(var note in Notes.Where(x => x.Note.GraphIndex == 0))
        {
            GraphCanvas.Children.Add(note);
        }

        foreach(var group in Groups.Where(x => x.Group.GraphIndex == 0))
        {
            GraphCanvas.Children.Add(group);
        }

        foreach(var node in Source.Values.Where(x => x.Node.GraphIndex == 0))
        {
            GraphCanvas.Children.Add(node);
        }

        foreach(var connection in Connections)
        {
            // A connection is shown only when both endpoint nodes are on graph 0, so cross-graph
            // links stay off the root canvas.
            if(connection.Pairing.FromNode.Node.GraphIndex == 0 &&
               connection.Pairing.ToNode.Node.GraphIndex ==
               0)
            {
                GraphCanvas.Children.Add(connection);
            }
        }

        // Marks every connection as affected before the idle-priority redraw is queued.
        AffectedConnections = Connections;

        Dispatcher.InvokeAsync(RedrawConnections, DispatcherPriority.ApplicationIdle);

        // A selected node whose Id is no longer in Source, or a selected note no longer in Notes,
        // is cleared and OnSelectionChanged is raised. Other selected types are kept.
        var item = SelectedItem;

        if(item is NodeElement nodeElement)
        {
            if(!Source.ContainsKey(nodeElement.Id))
            {
                SelectedItem = null;
                OnSelectionChanged();
                return;
            }
        }
        else if(item is NoteElement noteElement)
        {
            if(!Notes.Contains(noteElement))
            {
                SelectedItem = null;
                OnSelectionChanged();
            }
        }
    }

    #endregion

    #region Reconstruction

    public void Reconstruct()
    {
        // The graph is cleared and OnCreateGraphTabs is raised before any element is created from
        // O.Graph.Behavior.
        ClearGraph();


        OnCreateGraphTabs?.Invoke();
        O.Graph.Edit.GraphSettings.Seed = 0;

        O.Graph.Edit.GraphSettings.Size = 0;
        // Events stay disabled while nodes are created and the preview lock is restored. They are
        // re-enabled before connections, groups and notes are added.
        O.AreEventsDisabled = true;

        // Construct the graph party
        foreach(var n in O.Graph.Behavior.Nodes)
        {
            // The node's GraphIndex is read before AddNode and written back onto the new element
            // afterwards.
            var graphIndex = n.GraphIndex;

            NodeElement nodeElement = AddNode(n, n.Position);

            nodeElement.SetGraphIndex(graphIndex);

            nodeElement.UpdateLayout();

            if(n.State == NodeState.Custom)
            {
                n.State = NodeState.Custom;
            }
        }

        // Set preview node
        var previewNode = Source.FirstOrDefault(x => x.Value.Node.Id == O.Graph.Behavior.Metadata.PreviewNode)
                         .Value;

        // For a locked preview node, the stored Locked flag is cleared and the lock is applied
        // again through LockPreview while events are still disabled.
        if(previewNode is not null)
        {
            if(previewNode.Node.Locked)
            {
                previewNode.Node.Locked = false;
                LockPreview(previewNode, true);
            }
        }

        O.AreEventsDisabled = false;

        // Add connections
        foreach(var n in O.Graph.Behavior.Nodes)
        {
            // One ConnectionElement is built for each connected port. Both ends are resolved
            // through Source by node id and port.
            foreach(var port in n.Ports)
            {
                if(!port.IsConnected)
                {
                    continue;
                }

                var connectionElement = new ConnectionElement
                                        {
                                            Graph = this,
                                            Pairing = new(Source[port.Connection.From.Node.Id].GetPort(port.Connection.From.Port),
                                                          Source[port.Connection.From.Node.Id],
                                                          Source[port.Connection.To.Node.Id],
                                                          Source[port.Connection.To.Node.Id].GetPort(port.Connection.To.Port)),
                                            Connection = port.Connection,
                                        };

                // GraphIndex is assigned only when both ends share a graph. Otherwise the element
                // keeps its default value.
                if(connectionElement.Pairing.FromNode.Node.GraphIndex == connectionElement.Pairing.ToNode.Node.GraphIndex)
                {
                    connectionElement.GraphIndex = connectionElement.Pairing.FromNode.Node.GraphIndex;
                }

                Connections.Add(connectionElement);
                AddToGraph(connectionElement);
            }
        }

        // Add groups
        foreach(KeyValuePair<int, Group> pair in O.Graph.Behavior.GetGroups())
        {
            var id = pair.Key;
            var group = pair.Value;
            var gi = group.GraphIndex;

            // After AddGroup the element is looked up by id to restore its GraphIndex. If no
            // element matches, that step is skipped.
            AddGroup(group, group.Position, group.Width, group.Height);

            var groupElement = Groups.FirstOrDefault(x => x.Id == id);

            if(groupElement is not null)
            {
                groupElement.Group.GraphIndex = gi;
                groupElement.GraphIndex = gi;
            }

            // Duplicate member ids are removed from the model group after its element is created.
            group.Members = group.Members
                                 .Distinct()
                                 .ToList();
        }

        // Notes
        foreach(KeyValuePair<int, Note> pair in O.Graph.Behavior.GetNotes())
        {
            pair.Deconstruct(out var note_id, out var note);
            var ngi = note.GraphIndex;

            var noteElement = O.Graph.AddNote(note, note.Position);
            noteElement.SetGraphIndex(ngi);

            noteElement.UpdateLayout();
        }

        // Place connections & nodes into groups
        foreach(var group in Groups.Where(x => x.Group.GraphIndex == 0))
        {
            var groupParent = group.DataContext as Group;

            // Groups whose DataContext is not a Group are skipped entirely.
            if(groupParent == null)
            {
                continue;
            }

            foreach(ConnectionElement connection in Connections)
            {
                if(groupParent.Members.Any(x => x == connection.FromNode))
                {
                    connection.Group = group.Id;
                }

                if(groupParent.Members.Any(x => x == connection.ToNode))
                {
                    connection.Group2 = group.Id;
                }
            }

            foreach(NodeElement node in Source.Values.Where(x => group.Group.Members.Contains(x.Node.Id)))
            {
                node.Group = group.Id;
                node.Node.GroupId = group.Id;
            }

            foreach(NoteElement note in O.Graph.Notes.Where(x => group.Group.Members.Contains(x.Note.Id)))
            {
                note.Group = group.Id;
                note.Note.GroupId = group.Id;
            }

            // A group redraw is queued at idle priority once per group processed.
            Dispatcher.InvokeAsync(RedrawGroups, DispatcherPriority.ApplicationIdle);
        }

        OnSourceUpdated();

        UpdateGraphElements();
    }

    #endregion

    #region Graph events

    /// <summary>
    /// Collapses every node, group, connection and note, then makes visible each item of Elements
    /// that is ungrouped (Group 0) or whose group exists and is not collapsed. An element in a
    /// collapsed group, or whose group id matches no GroupElement, stays hidden. For example, a
    /// node with Group 5 whose GroupElement has Collapsed set stays collapsed.
    /// </summary>
    internal void UpdateGraphElements()
    {
        foreach(NodeElement element in Source.Values)
        {
            element.Collapse();
        }

        foreach(GroupElement element in Groups)
        {
            element.Collapse();
        }

        foreach(ConnectionElement element in Connections)
        {
            element.Collapse();
        }

        foreach(NoteElement element in Notes)
        {
            element.Collapse();
        }

        foreach(Element element in Elements)
        {
            if(element.Group != 0)
            {
                GroupElement? g = Groups.FirstOrDefault(x => x.Id == element.Group);

                if(g != null)
                {
                    if(!g.Collapsed)
                    {
                        element.Visible();
                    }
                }
            }
            else
            {
                element.Visible();
            }
        }

        RefreshAll();
    }

    #endregion

    #region Graph events

    /// <summary>
    /// The node element is rebuilt with Construct so the new name is shown.
    /// </summary>
    public void Rename(NodeElement nodeElement, string newName)
    {
        nodeElement.Node.Name = newName;
        nodeElement.Construct();
    }

    /// <summary>
    /// The group overload only refreshes the existing element.
    /// </summary>
    public void Rename(GroupElement groupElement, string newName)
    {
        groupElement.Group.Name = newName;
        groupElement.Refresh();
    }

    #endregion

    #region External events

    /// <summary>
    /// Only selected NodeElements cycle their size. Other selected items are skipped.
    /// </summary>
    internal void ToggleExpansion()
    {
        foreach(Element element in SelectedItems)
        {
            if(element is not NodeElement nodeElement)
            {
                continue;
            }

            nodeElement.CycleNodeSizes();
            // Forces a full garbage collection after each node is cycled.
            GC.GetTotalMemory(true);
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised through a null-conditional call in Reconstruct, so having no subscribers is fine.
    /// </summary>
    public delegate void CreateGraphTabs();

    public event CreateGraphTabs OnCreateGraphTabs;

    #endregion
}
