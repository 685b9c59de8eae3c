/*
 * Creates nodes and can wire them to the current selection or to a dragged connection. It also
 * drives rectangle selection, selection of ancestors and descendants, connection dimming, grid and
 * guideline snapping, inserting a dragged node into a stack group, and removing elements with a
 * fade-out. The methods share state on the control. FromNode, FromPort, ToNode and ToPort are
 * filled before CreateConnection is called. RelativePos holds element ids that KeepSelection turns
 * back into a selection. _dragStart must be set by StartSelectionRect before UpdateSelectionRect.
 * _hoveredStack and _hoveredInsertIndex must be set by UpdateStackHover before
 * TryAddMovedNodeToStack can succeed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Resources;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Shapes;
using System.Windows.Threading;
using Action = DalsaTec.Gaea.Controls.Interactions.Action;
using AnimationComplete = System.EventHandler;
using Binding = System.Windows.Data.Binding;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea;

public sealed partial class GraphControl : Control
{
    /// <summary>
    /// Returns null without touching connection state when tag is null or no node instance can be
    /// built; otherwise it returns the new element after wiring it and clearing ConnectNodes and
    /// the dragged preview connection.
    /// </summary>
    private NodeElement CreateConnectedNode(object tag, bool select = false, FoundItem item = null, bool suppressAddSelection = false)
    {
        // Captured before the new node is added, so it refers to whatever was selected when the
        // call began.
        NodeElement currentSelection = Selection.Current as NodeElement;
        NodeElement newNode = null;

        if (tag?.GetType() != null)
        {
            DalsaTec.Gaea.Engine.Fx.Node newNodeInstance = CreateNodeInstance(tag, item);
            if (newNodeInstance == null) return null;

            // Successive nodes in multi-select are spaced 300 units apart: with MousePos (500,200)
            // and ConnectedNodeCount 2 the node lands at (1100,200). The counter only advances in
            // multi-select, so single creations always use the mouse X.
            var position = new Float2(((float)MousePos.X) + (ConnectedNodeCount * 300), (float)MousePos.Y);
            if (SearchX.IsMultiSelect) ConnectedNodeCount++;
            newNode = AddNode(newNodeInstance.AddNode(), position, !suppressAddSelection);
            // The non-short-circuit & still needs both flags true; the node is then shown as
            // selected without having been added to Selection.
            if (select & suppressAddSelection) newNode.SelectVisualOnly();
        }
        else return null;

        if (FromNode != null && FromPort != null)
        {
            ToNode = newNode;
            // A drag from an Out port is wired to the new node's first input; a drag from an input
            // to its first output, so the dragged connection lands on the side that can accept it.
            ToPort = FromPort.IsOut() ? newNode?.InPort(0) : newNode?.OutPort(0);
            O.EnableEvents();
            CreateConnection(false);
        }
        else
        {
            // In this branch no dragged connection is complete, so the current selection becomes
            // the source, or null when nothing is selected, in which case no connection is made.
            FromNode = currentSelection;
            if (currentSelection != null)
            {
                FromPort = currentSelection.OutPort(0);
                ToNode = newNode;
                ToPort = ToNode?.InPort(0);
                // For a single creation the new node is moved 100 units right of the selection's
                // right edge at the same Y, e.g. selection at X 200 with width 150 gives X 450.
                // Position and the Canvas attached properties are both set before UpdatePosition.
                if (ToNode != null && !SearchX.IsMultiSelect)
                {
                    ToNode.Position = new Float2(
                        (float)(currentSelection.Position.X + currentSelection.ActualWidth + 100),
                        currentSelection.Position.Y);
                    Canvas.SetLeft(ToNode, currentSelection.Position.X + currentSelection.ActualWidth + 100);
                    Canvas.SetTop(ToNode, currentSelection.Position.Y);
                    ToNode.UpdatePosition();
                }

                O.EnableEvents();
                CreateConnection(false);
            }
        }
        ConnectNodes = false;
        RemoveDraggedConnection();
        return newNode;
    }

    /// <summary>
    /// Does nothing unless the current selection is a node; otherwise it records that node and its
    /// position and opens the node search there with the connected-node offset reset to 0.
    /// </summary>
    public void ReplaceNode()
    {
        NodeElement currentSelection = Selection.Current as NodeElement;
        if (currentSelection == null) return;
        IsReplaceMode = true;
        CurrentNodeToReplace = currentSelection;
        ReplacePos = new Point(CurrentNodeToReplace.Position.X,
            CurrentNodeToReplace.Position.Y);
        ConnectedNodeCount = 0;
        SearchX.SearchNodes(ReplacePos);
    }

    /// <summary>
    /// Normalises two corners so dragging up or left still gives a positive size: pt1 (100,50) and
    /// pt2 (40,80) give top-left (40,50), width 60, height 30.
    /// </summary>
    private void UpdateDragSelectionRect(Point pt1, Point pt2)
    {
        if (SelectionRect is null) return;
        double x, y, w, h;

        // set top-left coordinates of the rectangle.
        x = Math.Min(pt1.X, pt2.X);
        y = Math.Min(pt1.Y, pt2.Y);


        // set width and height of the rectangle.
        w = Math.Abs((pt2.X - pt1.X));
        h = Math.Abs((pt2.Y - pt1.Y));
        WPF.SetCanvasPosition(SelectionRect, x, y);
        SelectionRect.Width = w;
        SelectionRect.Height = h;
    }

    /// <summary>
    /// Initializes the drag selection rectangle
    /// </summary>
    private void InitDragSelectionRect()
    {
        if (SelectionRect is null) return;
        // Reset the resizing rectangle.
        SelectionRect.Width = 0;
        SelectionRect.Height = 0;
        WPF.Visible(SelectionRect);
    }

    /// <summary>
    /// Determines if there is any intersection between the figure represented
    /// by the points and a rectangle.
    /// </summary>
    /// <param name="ce">first line</param>
    /// <param name="rect">rectangle</param>
    /// <returns>true if there is any intersection</returns>
    public static bool LineIntersectsRect(ConnectionElement ce, Rect rect)
    {
        // The connection is treated as the straight segment between its start and end points; p3
        // to p6 are the top-left, top-right, bottom-left and bottom-right corners.
        var p1 = new Point(ce.StartPoint.X, ce.StartPoint.Y);
        var p2 = new Point(ce.EndPoint.X, ce.EndPoint.Y);
        var p3 = new Point(rect.Left, rect.Top);
        var p4 = new Point(rect.Right, rect.Top);
        var p5 = new Point(rect.Left, rect.Bottom);
        var p6 = new Point(rect.Right, rect.Bottom);
        // The four edges are tested in order top, right, bottom, left; the containment checks
        // catch a segment lying fully inside the rectangle, which crosses no edge.
        return LineIntersectsLine(p1, p2, p3, p4) || LineIntersectsLine(p1, p2, p4, p6) ||
               LineIntersectsLine(p1, p2, p6, p5) || LineIntersectsLine(p1, p2, p5, p3) ||
               rect.Contains(p1) || rect.Contains(p2);
    }

    /// <summary>
    /// Solves both segments parametrically: r is the crossing's position along the first segment
    /// and s along the second, both in 0..1 for a real crossing. E.g. (0,0)-(2,2) against
    /// (0,2)-(2,0): d = -8, first q = -4, so r = 0.5, then s = 0.5, returning true.
    /// </summary>
    public static bool LineIntersectsLine(Point l1p1, Point l1p2, Point l2p1, Point l2p2)
    {
        double q = (l1p1.Y - l2p1.Y) * (l2p2.X - l2p1.X) - (l1p1.X - l2p1.X) * (l2p2.Y - l2p1.Y);
        double d = (l1p2.X - l1p1.X) * (l2p2.Y - l2p1.Y) - (l1p2.Y - l1p1.Y) * (l2p2.X - l2p1.X);

        // d is the cross product of the two direction vectors; zero means parallel or collinear,
        // and such pairs always report no intersection, even when collinear segments overlap.
        if (d == 0)
        {
            return false;
        }

        double r = q / d;

        q = (l1p1.Y - l2p1.Y) * (l1p2.X - l1p1.X) - (l1p1.X - l2p1.X) * (l1p2.Y - l1p1.Y);
        double s = q / d;

        // The bounds are inclusive, so segments that only touch at an endpoint count as
        // intersecting.
        if (r < 0 || r > 1 || s < 0 || s > 1)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only clears the IsSelected flag on canvas elements; the Selection list itself is left as it
    /// is.
    /// </summary>
    internal void ClearAllSelection()
    {
        foreach (var child in GraphCanvas.Children)
        {
            if (child is Element element)
                element.IsSelected = false;
        }
    }

    /// <summary>
    /// Rebuilds Selection from the ids held as keys of RelativePos, then replaces it with an empty
    /// dictionary so the same ids are not restored twice; ids matching no node, group or note are
    /// skipped.
    /// </summary>
    private void KeepSelection()
    {
        if (RelativePos.Count < 1) return;
        this.Selection.Clear(false);
        foreach (var pair in RelativePos)
        {
            Element item = null;
            if (Source.TryGetValue(pair.Key, out var node)) item = node;
            // Lookup order is nodes, then groups, then notes, so a node wins when ids coincide.
            item ??= Groups.FirstOrDefault(x => x.Id == pair.Key);
            item ??= Notes.FirstOrDefault(x => x.Id == pair.Key);
            if (item == null) continue;
            item.IsSelected = true;
            this.Selection.Add(item);
        }

        RelativePos = new Dictionary<int, Float2>();
        // With exactly one node selected, Select is called on it as well.
        if (this.Selection.Nodes.Count == 1) this.Selection.Nodes[0].Select();
    }

    internal void SelectAll()
    {
        if (GraphCanvas.Children.Count < 1) return;
        // The selection list is cleared, then every element is added back to Selection, which
        // flags it IsSelected.
        Selection.Clear(false);
        foreach (var child in GraphCanvas.Children)
        {
            if (child is Element element)
            {
                Selection.Add(element);
            }
        }
    }
    
    /// <summary>
    /// Returns null for an unknown id or an empty Source.
    /// </summary>
    public NodeElement GetNodeElement(int id)
    {
        if (Source.Count >= 1 && Source.TryGetValue(id, out var element)) return element;
        return null;
    }

    /// <summary>
    /// Walks upstream through each connected input and sets each matching connection to 0.4
    /// opacity; without a visited set, an ancestor reached by several paths is processed once per
    /// path.
    /// </summary>
    public void HighlightAncestors(DalsaTec.Gaea.Engine.Fx.Node node)
    {
        foreach (var port in node.Ins)
        {
            if (!port.IsConnected) continue;
            // Recursion continues only when a connection element exists for the port; the upstream
            // node is the parent of the connection's Target.
            var connectionElement =
                Connections.FirstOrDefault(x => x.Connection.Parent == port);
            if (connectionElement is not null)
            {
                connectionElement.Opacity = 0.4;
                HighlightAncestors(port.Connection.Target.Parent);
            }
        }
    }

    /// <summary>
    /// Here a connection's Target is an output of this node and its Parent is the downstream input
    /// port, whose owner's id finds the next element to recurse into.
    /// </summary>
    public void HighlightDescendants(DalsaTec.Gaea.Engine.Fx.Node node)
    {
        foreach (var port in node.Outs)
        {
            foreach (var connectionElement in
                Connections.Where(x => x.Connection.Target == port))
            {
                connectionElement.Opacity = 0.4;
                var el = GetNodeElement(connectionElement.Connection.Parent.Parent.Id);
                HighlightDescendants(el.Node);
                // IsConnectionMuted becomes true only if at least one outgoing connection was
                // dimmed.
                IsConnectionMuted = true;
            }
        }
    }

    public void SelectDescendants(DalsaTec.Gaea.Engine.Fx.Node node)
    {
        HashSet<int> visited = new();
        SelectDescendants(node, visited);
    }

    /// <summary>
    /// visited.Add returns false for an id already seen, so each node is handled once even when
    /// reached through several paths. A node without an element stops the walk along that branch.
    /// </summary>
    private void SelectDescendants(DalsaTec.Gaea.Engine.Fx.Node node, HashSet<int> visited)
    {
        if (node == null || !visited.Add(node.Id)) return;

        var nodeElement = GetNodeElement(node.Id);
        if (nodeElement == null) return;

        if (!Selection.All.Contains(nodeElement))
            Selection.Add(nodeElement);

        foreach (var outPort in node.Outs)
        {
            // Downstream inputs are found by scanning every input port of every node in O.Nodes,
            // so each level costs a full pass over the graph's ports.
            foreach (var target in O.Nodes.Values.SelectMany(n => n.Ins)
                         .Where(p => p.Connection != null && p.Connection.Target == outPort))
            {
                if (target.Parent != null)
                    SelectDescendants(target.Parent, visited);
            }
        }
    }

    /// <summary>
    /// Sets IsSelected directly as well as adding to Selection; ancestors reached by several paths
    /// are revisited.
    /// </summary>
    public void SelectAncestors(DalsaTec.Gaea.Engine.Fx.Node node)
    {
        // The node itself is selected before the loop, so a node with no inputs is also selected.
        var el = GetNodeElement(node.Id);
        el.IsSelected = true;
        if (!Selection.All.Contains(el)) Selection.Add(el);
        foreach (var port in node.Ins)
        {
            if (!port.IsConnected) continue;
            SelectAncestors(port.Connection.Target.Parent);
        }
    }

    /// <summary>
    /// Stores the anchor corner that UpdateSelectionRect measures against, and shows the rectangle
    /// at zero size there.
    /// </summary>
    public void StartSelectionRect(Point start)
    {
        _dragStart = start;
        SelectionRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(SelectionRect, start.X);
        Canvas.SetTop(SelectionRect, start.Y);
        SelectionRect.Width = 0;
        SelectionRect.Height = 0;
    }

    public void UpdateSelectionRect(Point current)
    {
        // Same corner normalisation as UpdateDragSelectionRect, but positioned through
        // Canvas.SetLeft and SetTop directly.
        _dragCurrent = current;

        double x = Math.Min(_dragStart.X, current.X);
        double y = Math.Min(_dragStart.Y, current.Y);
        double width = Math.Abs(_dragStart.X - current.X);
        double height = Math.Abs(_dragStart.Y - current.Y);

        Canvas.SetLeft(SelectionRect, x);
        Canvas.SetTop(SelectionRect, y);
        SelectionRect.Width = width;
        SelectionRect.Height = height;
    }

    public void EndSelectionRect()
    {
        var rect = SelectionRect;
        if (rect is null) return;
        // The rectangle is collapsed, not removed, so a later StartSelectionRect can reuse it.
        rect.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Rounds each coordinate to the nearest GridUnit multiple. With GridUnit 20 and GridUnitHalf
    /// 10, left 47 has remainder 7, giving offset -7 and 40; left 55 has remainder 15, giving
    /// offset +5 and 60. A remainder equal to the half rounds down.
    /// </summary>
    private void SnapElementToGrid(UIElement element)
    {
        var left = Canvas.GetLeft(element) % GridUnit;
        var top = Canvas.GetTop(element) % GridUnit;
        if (left <= GridUnitHalf)
            left *= -1;
        else
            left = GridUnit - left;

        if (top <= GridUnitHalf)
            top *= -1;
        else
            top = GridUnit - top;

        // The snapped coordinates are computed and written back to the element.
        left = Canvas.GetLeft(element) + left;
        top = Canvas.GetTop(element) + top;
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
    }

    /// <summary>
    /// Called once per candidate; closestSnapDistance ends at the smallest distance seen and
    /// snapDirection at its direction. The strict comparison means ties keep the earlier candidate.
    /// </summary>
    private void CheckAndSnap(ref double closestSnapDistance, double distance, SnapDirection direction,
        Action performSnap)
    {
        if (distance < closestSnapDistance)
        {
            snapDirection = direction;
            closestSnapDistance = distance;
        }
    }

    private static double SafeGetPosition(double? position)
    {
        // A missing position is read as 0.0.
        return position ?? 0.0;
    }

    /// <summary>
    ///     Shows snap lines based on snap result
    /// </summary>
    internal void UpdateSnapLines(Element draggedShape, SnapResult snap)
    {
        // Ensure snap lines exist
        AddSnappingLines();

        // Hide all first
        SnapLine1.Visibility = Visibility.Collapsed;
        SnapLine2.Visibility = Visibility.Collapsed;

        // Vertical guideline (X axis snap)
        if (snap.HasX && snap.XTarget != null)
        {
            SnapLine1.Visibility = Visibility.Visible;
            SnapLine1.X1 = snap.GuideX;
            SnapLine1.X2 = snap.GuideX;
            // The guide spans from the higher top to the lower bottom of the two elements: target
            // Y 100, height 50, dragged Y 180, height 40 gives 100 to 220.
            SnapLine1.Y1 = Math.Min(snap.XTarget.Position.Y, draggedShape.Position.Y);
            SnapLine1.Y2 = Math.Max(snap.XTarget.Position.Y + snap.XTarget.ActualHeight,
                draggedShape.Position.Y + draggedShape.ActualHeight);
        }

        // Horizontal guideline (Y axis snap)
        if (snap.HasY && snap.YTarget != null)
        {
            SnapLine2.Visibility = Visibility.Visible;
            SnapLine2.Y1 = snap.GuideY;
            SnapLine2.Y2 = snap.GuideY;
            // Likewise spans from the leftmost left edge to the rightmost right edge of the two
            // elements.
            SnapLine2.X1 = Math.Min(snap.YTarget.Position.X, draggedShape.Position.X);
            SnapLine2.X2 = Math.Max(snap.YTarget.Position.X + snap.YTarget.ActualWidth,
                draggedShape.Position.X + draggedShape.ActualWidth);
        }
    }

    /// <summary>
    ///     Hides snap lines
    /// </summary>
    internal void HideSnapLines()
    {
        if (SnapLine1 != null) SnapLine1.Visibility = Visibility.Collapsed;
        if (SnapLine2 != null) SnapLine2.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Draws along the element's top or bottom edge from its left side to the dragged shape's right
    /// side; when not visible the line keeps its old coordinates.
    /// </summary>
    private static void UpdateHorizontalSnapLine(Line snapLine,
        NodeElement element, Element draggedShape,
        bool isVisible, bool isBottomLine = false)
    {
        if (!isVisible)
            return;

        snapLine.X1 = element.Position.X;
        snapLine.Y1 = isBottomLine ? element.Position.Y + element.ActualHeight : element.Position.Y;
        snapLine.X2 = draggedShape.Position.X + draggedShape.ActualWidth;
        snapLine.Y2 = snapLine.Y1;
    }

    /// <summary>
    /// Vertical counterpart, along the element's left or right edge down to the dragged shape's
    /// bottom.
    /// </summary>
    private static void UpdateVerticalSnapLine(Line snapLine,
        NodeElement element, Element draggedShape,
        bool isVisible, bool isRightLine = false)
    {
        if (!isVisible)
            return;

        snapLine.X1 = isRightLine ? element.Position.X + element.ActualWidth : element.Position.X;
        snapLine.Y1 = element.Position.Y;
        snapLine.X2 = snapLine.X1;
        snapLine.Y2 = draggedShape.Position.Y + draggedShape.ActualHeight;
    }

    /// <summary>
    /// Adds each snap line to the canvas only once and collapsed, so calling it on every drag
    /// update creates no duplicates.
    /// </summary>
    internal void AddSnappingLines()
    {
        if (!GraphCanvas.Children.Contains(SnapLine1))
        {
            SnapLine1.Visibility = Visibility.Collapsed;
            GraphCanvas.Children.Add(SnapLine1);
        }

        if (!GraphCanvas.Children.Contains(SnapLine2))
        {
            SnapLine2.Visibility = Visibility.Collapsed;
            GraphCanvas.Children.Add(SnapLine2);
        }
    }

    internal void RemoveSnappingLines()
    {
        if (GraphCanvas.Children.Contains(SnapLine1)) GraphCanvas.Children.Remove(SnapLine1);
        if (GraphCanvas.Children.Contains(SnapLine2)) GraphCanvas.Children.Remove(SnapLine2);
    }

    /// <summary>
    /// Returns false when no stack is hovered, the insert index is -1, the stack is locked, or the
    /// node already belongs to that stack. An out-of-range index is clamped, e.g. 7 with 3 children
    /// becomes 3. A Group above 0 names the node's current group, which loses the node first. Hover
    /// state is cleared only after a successful insert.
    /// </summary>
    internal bool TryAddMovedNodeToStack(NodeElement node)
    {
        if (node == null || _hoveredStack == null || _hoveredInsertIndex < 0) return false;
        var stack = _hoveredStack;
        if (stack.IsLocked) return false;

        var insertIndex = Math.Clamp(_hoveredInsertIndex, 0, stack.Group.Children.Count);
        var sourceStack = node.Group > 0 ? Groups.FirstOrDefault(x => x.Id == node.Group) : null;
        if (sourceStack == stack) return false;

        if (sourceStack is not null) sourceStack.RemoveChildren(node);

        if (!stack.InsertNodeIntoStack(node, insertIndex)) return false;
        ClearStackHover();
        return true;
    }

    private static Point GetNodeCenter(NodeElement node)
    {
        // Falls back to Width and Height while ActualWidth or ActualHeight is still 0. Position
        // (100,40), size 200×80 gives centre (200,80).
        var width = node.ActualWidth > 0 ? node.ActualWidth : node.Width;
        var height = node.ActualHeight > 0 ? node.ActualHeight : node.Height;
        return new Point(node.Position.X + (width / 2), node.Position.Y + (height / 2));
    }

    /// <summary>
    /// The same centre-in-bounds test as FindStackUnderNode, applied to one given stack.
    /// </summary>
    private static bool IsNodeOverStack(NodeElement node, GroupElement stack)
    {
        var width = stack.ActualWidth > 0 ? stack.ActualWidth : stack.Width;
        var height = stack.ActualHeight > 0 ? stack.ActualHeight : stack.Height;
        var bounds = new Rect(stack.Position.X, stack.Position.Y, width, height);
        return bounds.Contains(GetNodeCenter(node));
    }

    /// <summary>
    /// When the hovered stack changes, the old marker is hidden and the index reset to -1, so the
    /// new stack's marker is drawn even if the index matches. The marker is only redrawn when the
    /// index changes. A locked stack stays hovered but keeps index -1, so TryAddMovedNodeToStack
    /// refuses it.
    /// </summary>
    internal void UpdateStackHover(NodeElement node)
    {
        var newHoveredStack = FindStackUnderNode(node);
        if (!ReferenceEquals(_hoveredStack, newHoveredStack))
        {
            _hoveredStack?.HideStackInsertionMarker();
            _hoveredStack = newHoveredStack;
            _hoveredInsertIndex = -1;
        }

        if (_hoveredStack == null)
        {
            _hoveredInsertIndex = -1;
            return;
        }

        if (_hoveredStack.IsLocked)
        {
            _hoveredStack.HideStackInsertionMarker();
            _hoveredInsertIndex = -1;
            return;
        }

        var newInsertIndex = _hoveredStack.GetStackInsertIndex(GetNodeCenter(node));
        if (newInsertIndex != _hoveredInsertIndex)
        {
            _hoveredInsertIndex = newInsertIndex;
            _hoveredStack.ShowStackInsertionMarker(_hoveredInsertIndex, node, StackInsertionMarkerType.Insert);
        }
    }

    internal GroupElement FindStackUnderNode(NodeElement node)
    {
        if (node is null) return null;
        var center = GetNodeCenter(node);
        // The first group in Mode Stack, in Groups order, whose bounds contain the node's centre
        // wins when stacks overlap.
        return Groups.Where(group => group.Mode == GroupMode.Stack).FirstOrDefault(group =>
        {
            var width = group.ActualWidth > 0 ? group.ActualWidth : group.Width;
            var height = group.ActualHeight > 0 ? group.ActualHeight : group.Height;
            var bounds = new Rect(group.Position.X, group.Position.Y, width, height);
            return bounds.Contains(center);
        });
    }

    internal void ClearStackHover()
    {
        _hoveredStack?.HideStackInsertionMarker();
        _hoveredStack = null;
        _hoveredInsertIndex = -1;
    }

    internal void AddToGraph(Element element)
    {
        GraphCanvas.Children.Add(element);
        Refresh();
    }

    internal void RemoveFromGraph(Element element)
    {
        // With events disabled on O the element is removed at once, with no animation.
        if (O.AreEventsDisabled)
        {
            WPF.Collapse(element);
            GraphCanvas.Children.Remove(element);
            Refresh();
            return;
        }

        // Play shrink animation
        var fadeOutAnimation = new DoubleAnimation
        {
            From = 1.0,
            To = 0.0,
            Duration = TimeSpan.FromSeconds(0.15)
        };

        // The handler is declared before it is assigned so the lambda can unsubscribe itself; the
        // element stays a canvas child for the 0.15 seconds of the fade.
        AnimationComplete handler = null;
        handler = (_, _) =>
        {
            WPF.Collapse(element);
            // Cleanup AFTER the animation completes
            fadeOutAnimation.Completed -= handler;
            GraphCanvas.Children.Remove(element);
            Refresh();
        };

        fadeOutAnimation.Completed += handler;
        element.BeginAnimation(OpacityProperty, fadeOutAnimation);
    }

    internal void UpdateGraph()
    {
    }

}
