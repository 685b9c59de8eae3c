/*
 * Rebuilds the visual graph from the in-memory node, group, note and connection data, and holds
 * helpers for geometry, tree walks, ID allocation and colour menus. Reconstruct clears the graph
 * and creates the tabs. It adds node elements first, then calls ReconstructConnections, which
 * needs those elements in Source to resolve both ends. It then adds groups and notes, and assigns
 * group membership for the current tab to connections, nodes and notes. It finishes with
 * UpdateGraphElements, which hides everything and shows only ungrouped elements or those in an
 * uncollapsed group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea;

/// <summary>
/// https://learn.microsoft.com/en-us/dotnet/desktop/wpf/controls/walkthrough-authoring-a-custom-control?view=netframeworkdesktop-4.8
/// https://learn.microsoft.com/en-us/dotnet/desktop/wpf/controls/walkthrough-creating-a-custom-control-with-the-visual-designer?view=netframeworkdesktop-4.8
/// https://stackoverflow.com/questions/41687912/wpf-create-a-custom-control-with-style-and-data-template
/// </summary>
/// <summary>
/// Graph View Canvas
/// </summary>
public sealed partial class GraphControl : Control
{
    /// <summary>
    /// Reconstruct All Nodes From Memory
    /// </summary>
    public void Reconstruct()
    {
        ClearGraph();

        OnCreateGraphTabs?.Invoke();

        // The events-disabled flag is raised only while node elements are built and the preview
        // lock is restored, and it is lowered again before connections are rebuilt.
        O.AreEventsDisabled = true;
        
        int graphIndex;
        foreach (var node in GaeaNodes.All)
        {
            // The graph index is read before AddNode and applied to the new element afterwards, so
            // each element lands on the tab its node belongs to.
            graphIndex = node.GraphIndex;
            var nodeElement = AddNode(node, node.Position, false);
            nodeElement.SetGraphIndex(graphIndex);
            nodeElement.ApplyTemplate();

            if (node.State == NodeState.Locked)
            {
                node.State = NodeState.Locked;
            }
        }

        // Source is keyed by node ID, so FirstOrDefault yields a default pair with a null Value
        // when no node is preview-locked; the null check below relies on that.
        var wasLocked = Source.FirstOrDefault(x => x.Value.Node.IsPreviewLocked);
        var lockedNode = wasLocked.Value;
        if (lockedNode != null && lockedNode.Node.IsPreviewLocked)
        {
            lockedNode.IsPreviewLocked = true;
        }
        
        O.AreEventsDisabled = false;

        // Must run after every node has been added, because each connection looks up both of its
        // end nodes in Source and is skipped when either is missing.
        ReconstructConnections();

        foreach (var (id, group) in Project.Groups)
        {
            graphIndex = group.GraphIndex;
            GroupMode mode = group.IsStack ? GroupMode.Stack : GroupMode.Free;
            AddGroup(group, group.Position, group.Size, mode);
            // AddGroup does not hand back the element here, so the element is found again by ID;
            // the graph index is copied to both the model and the element.
            var groupElement = Groups.FirstOrDefault(x => x.Id == id);
            if (groupElement != null)
            {
                groupElement.Group.GraphIndex = graphIndex;
                groupElement.GraphIndex = graphIndex;
            }

            // Removes duplicate child IDs, so each member is only processed once when membership
            // and the stack are rebuilt.
            group.Children = group.Children.Distinct().ToList();
            groupElement?.RefreshNodeStack();
        }

        foreach (var (_, note) in Project.Notes)
        {
            graphIndex = note.GraphIndex;
            var noteElement = O.Graph.AddNote(note, note.Position);
            noteElement.SetGraphIndex(graphIndex);
            noteElement.ApplyTemplate();
        }
        
        // Only groups on the currently shown graph tab get their membership applied to elements.
        foreach (var groupElement in Groups.Where(x => x.Group.GraphIndex == Project.GraphIndex))
        {
            var group = groupElement.DataContext as Group;
            if (group != null)
            {
                foreach (var ce in Connections)
                {
                    // Group is set when the node on the connection's Target side is a child, and
                    // Group2 when the node on its Parent side is. A connection can belong to two
                    // groups this way.
                    if (group.Children.Any(i => i == ce.Connection.Target.Parent.Id))
                    {
                        ce.Group = groupElement.Id;
                    }

                    if (group.Children.Any(i => i == ce.Connection.Parent.Parent.Id))
                    {
                        ce.Group2 = groupElement.Id;
                    }
                }

                var nodes = Source.Values.Where(nodeElement => groupElement.Group.Children.Contains(nodeElement.Id));
                foreach (var nodeElement in nodes)
                {
                    nodeElement.Group = groupElement.Id;
                    nodeElement.Node.Group = groupElement.Id;
                }
                
                var notes = O.Graph.Notes.Where(noteElement => groupElement.Group.Children.Contains(noteElement.Id));
                foreach (var noteElement in notes)
                {
                    noteElement.Group = groupElement.Id;
                    noteElement.Note.Group = groupElement.Id;
                }

                // Queued at Render priority, so it runs after Reconstruct returns. It then applies
                // the stored collapsed or expanded state to every group on the current tab.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    foreach (var groupItem in Groups.Where(x => x.Group.GraphIndex == Project.GraphIndex))
                    {
                        if (groupItem.Group.IsCollapsed)
                        {
                            GroupCollapsed(groupItem);
                        }
                        else
                        {
                            GroupUnCollapsed(groupItem);
                        }
                    }
                });
            }
        }

        // Stack groups are laid out before their node stack is refreshed, so the refresh works
        // from current sizes.
        foreach (var groupElement in Groups.Where(x => x.Mode == GroupMode.Stack))
        {
            groupElement.UpdateLayout();
            groupElement.RefreshNodeStack();
        }

        OnSourceUpdated();
        UpdateGraphElements();
    }

    /// <summary>
    /// Reconnect All Nodes From Memory
    /// </summary>
    internal void ReconstructConnections()
    {
        // Connections are found only through input ports, so each stored connection yields one
        // element per connected input.
        foreach (var node in GaeaNodes.All)
        {
            foreach (var nodePort in node.Ins)
            {
                if (!nodePort.IsConnected)
                {
                    continue;
                }

                var connection = nodePort.Connection;
                if (connection != null)
                {
                    var targetPort = connection.Target;
                    var parentPort = connection.Parent;
                    // A connection whose ports or port owners are unresolved is logged and skipped
                    // instead of throwing.
                    if (targetPort?.Parent == null || parentPort?.Parent == null)
                    {
                        Log.Warning($"Unresolved connection: {node.Id}:{nodePort.Name}");
                        continue;
                    }
                    // Both end nodes must already have elements in Source, or the connection is
                    // logged and skipped.
                    if (Source.TryGetValue(targetPort.Parent.Id, out var targetNodeElement) == false || Source.TryGetValue(parentPort.Parent.Id, out var parentNodeElement) == false)
                    {
                        Log.Warning($"Connection skipped: Missing node. {targetPort.Parent.Id}:{targetPort.Name} -> {parentPort.Parent.Id}:{parentPort.Name}");
                        continue;
                    }

                    // The port names must also resolve on the rebuilt node elements; a renamed or
                    // removed port drops the connection with a warning.
                    if(targetNodeElement.TryGetPort(targetPort.Name, out var targetDataContext) == false || parentNodeElement.TryGetPort(parentPort.Name, out var parentDataContext) == false)
                    {
                        Log.Warning($"Connection skipped: Missing port. {targetPort.Parent.Id}:{targetPort.Name} -> {parentPort.Parent.Id}:{parentPort.Name}");
                        continue;
                    }

                    var pairing = new Pairing(
                        in targetDataContext,
                        in targetNodeElement,
                        in parentNodeElement,
                        in parentDataContext
                        ); 

                    var element = new ConnectionElement
                    {
                        Graph = this,
                        Pairing = pairing,
                        Connection = connection
                    };
                    // The connection gets a graph index only when both ends are on the same tab;
                    // otherwise GraphIndex keeps whatever value ConnectionElement starts with.
                    if (targetNodeElement.Node.GraphIndex == parentNodeElement.Node.GraphIndex)
                    {
                        element.GraphIndex = targetNodeElement.Node.GraphIndex;
                    }
                    Connections.Add(element);
                    AddToGraph(element);
                }
            }
        }
    }

    /// <summary>
    /// Update Graph State
    /// Call this only after a graph update such as switching tabs
    /// </summary>
    internal void UpdateGraphElements()
    {
        // Everything is collapsed first, so the pass over Elements below decides visibility from
        // scratch.
        foreach (var node in Source.Values)
        {
            WPF.Collapse(node);
        }

        foreach (var groupElement in Groups)
        {
            WPF.Collapse(groupElement);
        }

        foreach (var element in Connections)
        {
            WPF.Collapse(element);
        }

        foreach (var note in Notes)
        {
            WPF.Collapse(note);            
        }
        
        foreach (var element in Elements)
        {
            // A grouped element is shown only if its group exists and is not collapsed. An element
            // whose group ID matches no group stays hidden.
            if (element.Group != 0)
            {
                var g = Groups.FirstOrDefault(x => x.Id == element.Group);
                if (g != null && !g.Collapsed) WPF.Visible(element);
            }
            else
            {
                WPF.Visible(element);
            }
        }

        RefreshAll();
    }

    public void Rename(NodeElement nodeElement, string newName)
    {
        nodeElement.Node.Rename(newName);
        // The element's Construct is called again after the model is renamed.
        nodeElement.Construct();
    }

    public void Rename(GroupElement groupElement, string newName)
    {
        groupElement.RenameGroup(newName);
        groupElement.Refresh();
    }

    internal void ToggleExpansion()
    {
        foreach (var element in Selection.All)
        {
            // Nodes inside a stack are left out, and options are saved once for each node that
            // cycles its size.
            if (element is NodeElement nodeElement && nodeElement.IsInStack == false)
            {
                nodeElement.CycleNodeSizes();
                User.SaveOptions();
            }
        }
    }

    public event CreateGraphTabs? OnCreateGraphTabs;

    /// <summary>
    /// Get the bounding box for the given collection of elements with optional inflation value.
    /// </summary>
    /// <param name="elements">Collection of elements.</param>
    /// <param name="inflate">Value used for inflation (see Rect.Inflate for details). Pass non-positive value to go inside rect.</param>
    /// <returns>Bounding box for the give elements with given bounds.</returns>
    public Rect GetBoundingBox(Element[] elements, double inflate = 0)
    {
        // Throws on an empty array, because Min and Max have no element to work from. The right
        // and bottom edges are the largest sum of each element's position and its width or
        // height, so the box ends at the outermost element.
        // Example: (0,0,100 wide) and (500,0,20 wide) gives a width of 520.
        double x1 = elements.Min(x => x.Position.X);
        double x2 = elements.Max(x => x.Position.X + x.ActualWidth);
        double y1 = elements.Min(x => x.Position.Y);
        double y2 = elements.Max(x => x.Position.Y + x.ActualHeight);

        var r = new Rect(x1, y1, x2 - x1, y2 - y1);
        // Rect.Inflate adds the value to every side. For example, 10 turns a 520-wide box into 540
        // wide, and a negative value shrinks it.
        r.Inflate(inflate, inflate);
        return r;
    }

    /// <summary>
    /// Get Parent Group
    /// </summary>
    static GroupElement? FindParentGroupElement(FrameworkElement element)
    {
        // Climbs visual parents until a GroupElement is found. It returns null when it reaches a
        // parent that is not a FrameworkElement, or the root.
        while (element != null)
        {
            if (element is GroupElement groupElement)
            {
                return groupElement;
            }
            var parent = VisualTreeHelper.GetParent(element) as FrameworkElement;
            if (parent == null)
            {
                return null;
            }
            element = parent;
        }
        return null;
    }

    /// <summary>
    /// Current mouse position in the Element Canvas
    /// </summary>
    public Point CurrentMousePos()
    {
        return Mouse.GetPosition(GraphCanvas);
    }

    /// <summary>
    /// Gets the next available unique ID for a new element.
    /// </summary>
    /// <returns>The next ID to use.</returns>
    public int GetNextId()
    {
        // DefaultIfEmpty(0) keeps Max from throwing on an empty graph, which then yields 1. For
        // example, node keys 3 and 7 with group ID 5 give 8, so the ID is unique across nodes and
        // groups.
        var maxNodeId = Source.Select(x => x.Key).DefaultIfEmpty(0).Max();
        var maxGroupId = Groups.Select(x => x.Id).DefaultIfEmpty(0).Max();
        return Math.Max(maxNodeId, maxGroupId) + 1;
    }

    /// <summary>
    /// Find any elements in parents
    /// </summary>
    public Element? FindCanvasChild(DependencyObject depObj)
    {
        while (depObj != null)
        {
            // The first Element that is a direct child of GraphCanvas ends the walk. Nested
            // elements below it are passed over on the way up.
            if (depObj is Element element && GraphCanvas.Children.Contains(element))
            {
                break;
            }

            // Go up the visual tree
            depObj = depObj is Visual || depObj is Visual3D
                ? VisualTreeHelper.GetParent(depObj)
                : LogicalTreeHelper.GetParent(depObj);
        }

        // Null when the walk runs out of parents without reaching a canvas child.
        return depObj as Element;
    }

    /// <summary>
    /// Stacking Context Ignored Translation
    /// </summary>
    public Point ReturnPoint(Point p)
    {
        // The inverse of the canvas transform maps a point in control space back into canvas
        // coordinates, undoing pan and zoom.
        return Transform.Inverse.Transform(p);
    }

    /// <summary>
    /// Returns the current extents (region) of the viewport
    /// </summary>
    public Rect GetViewportFrustum()
    {
        var offset = TranslatePoint(default, this);
        var pA = ReturnPoint(offset);
        // The two corners are the viewport origin and its far corner by actual size, each mapped
        // into canvas space. Rect built from two points orders them itself, so the result is the
        // visible canvas region.
        offset = TranslatePoint(new Point(Viewport.ActualWidth, Viewport.ActualHeight), this);
        var pB = ReturnPoint(offset);
        return new Rect(pA, pB);
    }

    #region Helpers

    internal static MenuItem CreateColorMenuItem(int colorIndex, string? header = null)
    {
        var menuItem = new MenuItem{ Header = header, Icon = "generic-stripes" };
        QA.SetActionId(menuItem, "node.set-node-color");
        // The colour index goes in as a string parameter of the set-node-color action, and Click
        // routes to Execute.
        QA.SetParameter(menuItem, colorIndex.ToString());
        menuItem.Click += Execute;

        return menuItem;
    }

    /// <summary>The node colour entries of a menu: "Clear Color", then the 16 mark brushes.</summary>
    internal static void AddColorMenuItems(ItemsControl target)
    {
        // Index 0 is the clear entry, and the separator keeps it apart from the colours.
        target.Items.Add(CreateColorMenuItem(0, "Clear Color"));
        target.Items.Add(new Separator());

        for (int i = 1; i <= 16; i++)
        {
            // Menu index i uses brush and name index i - 1, so index 1 shows MarkBrushNames[0] and
            // brush 0. This keeps 0 free for clearing.
            MenuItem color = CreateColorMenuItem(i, WPF.MarkBrushNames[i - 1]);
            color.BorderBrush = WPF.GetBrush((MarkBrushes)(i - 1));

            target.Items.Add(color);
        }
    }

    #endregion
}
