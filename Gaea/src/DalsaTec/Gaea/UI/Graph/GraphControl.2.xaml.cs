/*
 * Turns pointer gestures on the graph canvas into selection and drag positions. A rubber-band
 * rectangle is turned into selected elements, with a separate hit test for each kind of element.
 * Other entry points select everything, clear the selection, or rebuild a selection from the ids
 * kept in RelativePos. Node graphs can be walked through port connections to select, or thicken
 * the links of, upstream and downstream chains. During a drag the target position is kept in the
 * shared pos field, which grid rounding and edge or centre snapping rewrite while two guide lines
 * are shown.
 */
global using MouseNext;
global using DalsaTec.Gaea.Engine.UI;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.ViewModels;


namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
    /// <summary>
    /// Ends a rubber-band drag by turning the rectangle's canvas position and size into a Rect. The
    /// new selection replaces SelectedItems, but IsSelected is not cleared on elements that were
    /// selected before.
    /// </summary>
    private void ApplyDragSelectionRect()
    {
        if (SelectionRect == null)
        {
            return;
        }
        WPF.Collapse(SelectionRect);
        double num = Canvas.GetLeft(SelectionRect);
        double num2 = Canvas.GetTop(SelectionRect);
        double num3 = SelectionRect.Width;
        double height = SelectionRect.Height;
        Rect selection = new(num, num2, num3, height);
        // Emptying RelativePos means KeepSelection will not restore an earlier selection over this
        // one.
        RelativePos = new Dictionary<int, Float2>();
        SelectedItem = null;
        SelectedItems.Clear();
        SelectItemsInRect(selection);
        // Mouse capture is released only after the selection is built.
        GraphCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Skips locked elements and adds each hit element once, in the order of Elements.
    /// </summary>
    private void SelectItemsInRect(Rect selection)
    {
        foreach (Element element in Elements)
        {
            if (!element.Locked)
            {
                bool flag;
                if (element is ConnectionElement ce)
                {
                    // Connections are tested as a straight segment from StartPoint to EndPoint,
                    // not by their drawn path.
                    flag = LineIntersectsRect(ce, selection);
                }
                else
                {
                    flag = selection.IntersectsWith(element.GetBoundingBox(0.0, 0.0));
                    // A group replaces the overlap result with a full-containment test, so
                    // touching part of a group does not select it.
                    if (element is GroupElement ge)
                    {
                        flag = selection.Contains(ge.GetBoundingBox(0.0, 0.0));
                    }
                }
                if (flag)
                {
                    element.IsSelected = true;
                    SelectedItems.Add(element);
                }
            }
        }
    }

    /// <summary>
    /// True when the segment crosses any of the four edges or when either endpoint lies inside the
    /// rectangle. The second case catches a segment that lies wholly inside.
    /// </summary>
    public static bool LineIntersectsRect(ConnectionElement ce, Rect rect)
    {
        Point p = new(ce.StartPoint.X, ce.StartPoint.Y);
        Point end2 = new(ce.EndPoint.X, ce.EndPoint.Y);
        if (!LineIntersectsLine(p, end2, new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top)) && !LineIntersectsLine(p, end2, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom)) && !LineIntersectsLine(p, end2, new Point(rect.Right, rect.Bottom), new Point(rect.Left, rect.Bottom)) && !LineIntersectsLine(p, end2, new Point(rect.Left, rect.Bottom), new Point(rect.Left, rect.Top)) && !rect.Contains(p))
        {
            // Reached only when no edge is crossed and the start point lies outside, so the end
            // point decides.
            return rect.Contains(end2);
        }
        return true;
    }

    /// <summary>
    /// Solves both segments in parametric form and reports a hit when both parameters fall in
    /// [0,1], endpoints included. For example, (0,0)-(2,2) against (0,2)-(2,0) gives num = -4 and
    /// num2 = -8, so both parameters are 0.5 and the segments meet at (1,1).
    /// </summary>
    public static bool LineIntersectsLine(Point l1p1, Point l1p2, Point l2p1, Point l2p2)
    {
        double num = (l1p1.Y - l2p1.Y) * (l2p2.X - l2p1.X) - (l1p1.X - l2p1.X) * (l2p2.Y - l2p1.Y);
        double num2 = (l1p2.X - l1p1.X) * (l2p2.Y - l2p1.Y) - (l1p2.Y - l1p1.Y) * (l2p2.X - l2p1.X);
        // A zero denominator means the segments are parallel or collinear, and both cases return
        // false.
        if (num2 == 0.0)
        {
            return false;
        }
        double num3 = num / num2;
        num = (l1p1.Y - l2p1.Y) * (l1p2.X - l1p1.X) - (l1p1.X - l2p1.X) * (l1p2.Y - l1p1.Y);
        double num4 = num / num2;
        if (num3 < 0.0 || num3 > 1.0 || num4 < 0.0 || num4 > 1.0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Walks the canvas children rather than SelectedItems, so the flag is cleared on every Element
    /// on the canvas.
    /// </summary>
    internal void ClearAllSelection()
    {
        foreach (UIElement child in GraphCanvas.Children)
        {
            if (child is Element element)
            {
                element.IsSelected = false;
            }
        }
        SelectedItem = null;
        SelectedItems.Clear();
    }

    /// <summary>
    /// Restores a selection whose element ids are the keys of RelativePos. It also resets the drag
    /// and mouse flags, and does nothing when the dictionary is empty.
    /// </summary>
    private void KeepSelection()
    {
        if (RelativePos.Count >= 1)
        {
            IsDragging = false;
            IsDraggingSelectionRect = false;
            IsLeftMouseButtonDownOnWindow = false;
            SelectedItems.Clear();
            foreach (KeyValuePair<int, Float2> item in RelativePos)
            {
                Element element = null;
                // The id is looked up in node elements first, then in groups, then in notes, so a
                // node id shadows a group or note with the same id. Ids with no match are skipped.
                if (Source.TryGetValue(item.Key, out var value))
                {
                    element = value;
                }
                if (element == null)
                {
                    element = System.Linq.Enumerable.FirstOrDefault(Groups, (GroupElement x) => x.Id == item.Key);
                }
                if (element == null)
                {
                    element = System.Linq.Enumerable.FirstOrDefault(Notes, (NoteElement x) => x.Id == item.Key);
                }
                if (element != null)
                {
                    element.IsSelected = true;
                    SelectedItems.Add(element);
                }
            }
            // Emptying the dictionary makes a second call do nothing.
            RelativePos = new Dictionary<int, Float2>();
        }
    }

    /// <summary>
    /// Unlike the rectangle selection, this also selects locked elements.
    /// </summary>
    internal void SelectAll()
    {
        if (GraphCanvas.Children.Count < 1)
        {
            return;
        }
        SelectedItems.Clear();
        SelectedItem = null;
        foreach (UIElement child in GraphCanvas.Children)
        {
            if (child is Element element)
            {
                element.IsSelected = true;
                SelectedItems.Add(element);
            }
        }
    }

    /// <summary>
    /// Returns null when no node element is registered under the id.
    /// </summary>
    public NodeElement GetNodeElement(int id)
    {
        if (Source.TryGetValue(id, out var value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Thickens every connection feeding the node, then recurses into each upstream node. Paths are
    /// not merged, so an ancestor reached along two paths is walked twice.
    /// </summary>
    public void HighlightAncestors(Node node)
    {
        Port[] inputsInOrder = node.GetInputsInOrder();
        int num = 0;
        while (num < inputsInOrder.Length)
        {
            Port port = inputsInOrder[num];
            if (port.IsConnected)
            {
                // Only the first connection element bound to this input port is thickened.
                ConnectionElement connectionElement = System.Linq.Enumerable.FirstOrDefault(Connections, (ConnectionElement x) => x.Connection.InputPort == port);
                if (connectionElement != null)
                {
                    connectionElement.Thickness = 4.0;
                    HighlightAncestors(port.Connection.OutputPort.Node);
                }
            }
            num++;
        }
    }

    /// <summary>
    /// An output can feed many inputs, so every connection from each output port is thickened and
    /// followed.
    /// </summary>
    public void HighlightDescendants(Node node)
    {
        Port[] outputsInOrder = node.GetOutputsInOrder();
        int num = 0;
        while (num < outputsInOrder.Length)
        {
            Port port = outputsInOrder[num];
            foreach (ConnectionElement connectionElement in System.Linq.Enumerable.Where(Connections, (ConnectionElement x) => x.Connection.OutputPort == port))
            {
                connectionElement.Thickness = 4.0;
                NodeElement nodeElement = GetNodeElement(connectionElement.Connection.InputPort.Node.NodeID);
                HighlightDescendants(nodeElement.Node);
                // The flag is set only when at least one outgoing connection is found, after that
                // branch has been walked.
                IsConnectionMuted = true;
            }
            num++;
        }
    }

    /// <summary>
    /// Selects the node and everything reachable from its outputs. The Contains checks stop a node
    /// that is reached along several paths from being added to SelectedItems more than once.
    /// </summary>
    public void SelectDescendants(Node node)
    {
        NodeElement nodeElement = GetNodeElement(node.NodeID);
        nodeElement.IsSelected = true;
        if (!SelectedItems.Contains(nodeElement))
        {
            SelectedItems.Add(nodeElement);
        }
        Port[] outputsInOrder = node.GetOutputsInOrder();
        int num = 0;
        while (num < outputsInOrder.Length)
        {
            Port port = outputsInOrder[num];
            foreach (ConnectionElement connectionElement in System.Linq.Enumerable.Where(Connections, (ConnectionElement x) => x.Connection.OutputPort == port))
            {
                NodeElement nodeElement2 = GetNodeElement(connectionElement.Connection.InputPort.Node.NodeID);
                nodeElement2.IsSelected = true;
                if (!SelectedItems.Contains(nodeElement2))
                {
                    SelectedItems.Add(nodeElement2);
                }
                // The recursive call selects nodeElement2 again, and the Contains check above
                // keeps that from adding a duplicate.
                SelectDescendants(nodeElement2.Node);
            }
            num++;
        }
    }

    public void SelectAncestors(Node node)
    {
        // The node itself is selected before the loop, so a node with no inputs is also selected.
        NodeElement self = GetNodeElement(node.NodeID);
        self.IsSelected = true;
        if (!SelectedItems.Contains(self))
        {
            SelectedItems.Add(self);
        }
        Port[] inputsInOrder = node.GetInputsInOrder();
        int num = 0;
        while (num < inputsInOrder.Length)
        {
            Port port = inputsInOrder[num];
            if (port.IsConnected)
            {
                SelectAncestors(port.Connection.OutputPort.Node);
            }
            num++;
        }
    }

    /// <summary>
    /// Rounds the element's left and top to the nearest grid line and writes the result to pos, not
    /// to the element. With GridUnit 20 and GridUnitHalf 10, 47 has remainder 7 and becomes 40,
    /// while 55 has remainder 15 and becomes 60.
    /// </summary>
    private void SnapElementToGrid(UIElement element)
    {
        double num = Canvas.GetLeft(element) % GridUnit;
        double num2 = Canvas.GetTop(element) % GridUnit;
        // In C# a negative position gives a negative remainder, which always passes the test here,
        // so with the same numbers -15 moves up to 0.
        num = ((!(num <= GridUnitHalf)) ? (GridUnit - num) : (num * -1.0));
        num2 = ((!(num2 <= GridUnitHalf)) ? (GridUnit - num2) : (num2 * -1.0));
        num += Canvas.GetLeft(element);
        num2 += Canvas.GetTop(element);
        pos.X = (float)num;
        pos.Y = (float)num2;
    }

    /// <summary>
    /// Aligns the dragged shape's edges or centre with nearby nodes by rewriting pos. num5 holds
    /// the best horizontal-position distance so far and num6 the best vertical one, so each axis
    /// keeps only its closest candidate.
    /// </summary>
    private void SnapToOtherShapes(Element draggedShape)
    {
        // rect and the centres are taken before any snap changes pos, so every check measures from
        // the same unsnapped spot.
        Rect rect = new Rect(pos.X, pos.Y, draggedShape.ActualWidth, draggedShape.ActualHeight);
        double num3 = pos.X + draggedShape.ActualWidth / 2.0;
        double num4 = pos.Y + draggedShape.ActualHeight / 2.0;
        double num5 = double.MaxValue;
        double num6 = double.MaxValue;
        // Snap targets are built once and cached in snapElements, then reused on later calls while
        // IsSnapShapesSetup stays true. The list holds node elements in the viewport, minus the
        // group's Node when a group is dragged.
        if (!IsSnapShapesSetup)
        {
            GroupElement ge = draggedShape as GroupElement;
            snapElements = ge != null ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Source.Values, (NodeElement e) => e != ge.Node)) : System.Linq.Enumerable.ToArray(Source.Values);
            ViewportFrustum viewport = GetViewportFrustum();
            snapElements = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(snapElements, (NodeElement element) => element.IntersectsWith(ref viewport)));
            IsSnapShapesSetup = true;
        }
        NodeElement[] array = snapElements;
        for (int i = 0; i < array.Length; i++)
        {
            NodeElement element = array[i];
            // The shape being dragged is never a snap target for itself.
            if (element != draggedShape)
            {
                double left = SafeGetPosition(Canvas.GetLeft(element));
                double top = SafeGetPosition(Canvas.GetTop(element));
                Rect targetBounds = new Rect(left, top, element.ActualWidth, element.ActualHeight);
                double targetHorizontalCenter = left + element.ActualWidth / 2.0;
                double targetVerticalCenter = top + element.ActualHeight / 2.0;
                // The top-to-top and bottom-to-bottom checks share num6 with the vertical-centre
                // check, so whichever of these Y snaps is closest wins.
                CheckAndSnap(ref num6, Math.Abs(rect.Top - targetBounds.Top), SnapDirection.HORIZONTAL, () =>
                {
                    pos.Y = targetBounds.Top;
                    UpdateSnapLines(draggedShape, element, true, false);
                });
                CheckAndSnap(ref num6, Math.Abs(rect.Bottom - targetBounds.Bottom), SnapDirection.HORIZONTAL, () =>
                {
                    pos.Y = targetBounds.Bottom - draggedShape.ActualHeight;
                    UpdateSnapLines(draggedShape, element, false, true);
                });
                // Right-to-left and left-to-right put the dragged shape flush beside the target.
                // They share num5 with the horizontal-centre check.
                CheckAndSnap(ref num5, Math.Abs(rect.Right - targetBounds.Left), SnapDirection.VERTICAL, () =>
                {
                    pos.X = targetBounds.Left - draggedShape.ActualWidth;
                    UpdateSnapLines(draggedShape, element, true, false);
                });
                CheckAndSnap(ref num5, Math.Abs(rect.Left - targetBounds.Right), SnapDirection.VERTICAL, () =>
                {
                    pos.X = targetBounds.Right;
                    UpdateSnapLines(draggedShape, element, false, true);
                });
                // Centre snaps pass false for both lines, so they hide any guide lines shown by an
                // earlier snap.
                CheckAndSnap(ref num5, Math.Abs(num3 - targetHorizontalCenter), SnapDirection.VERTICAL, () =>
                {
                    pos.X = targetHorizontalCenter - draggedShape.ActualWidth / 2.0;
                    UpdateSnapLines(draggedShape, element, false, false);
                });
                CheckAndSnap(ref num6, Math.Abs(num4 - targetVerticalCenter), SnapDirection.HORIZONTAL, () =>
                {
                    pos.Y = targetVerticalCenter - draggedShape.ActualHeight / 2.0;
                    UpdateSnapLines(draggedShape, element, false, false);
                });
            }
        }
    }

    private void CheckAndSnap(ref double closestSnapDistance, double distance, SnapDirection direction, Action performSnap)
    {
        // Strictly less-than: on a tie the first check, in target and test order, wins. There
        // is a limit of GridUnitHalf here, so the closest target on each axis snaps only when near.
        if (distance < closestSnapDistance && distance <= GridUnitHalf)
        {
            // snapDirection must be set before performSnap, because the snap action calls
            // UpdateSnapLines, which reads it to decide how to draw the lines.
            snapDirection = direction;
            performSnap();
            closestSnapDistance = distance;
        }
    }

    /// <summary>
    /// Turns a missing position into 0.
    /// </summary>
    private static double SafeGetPosition(double? position)
    {
        return position ?? 0.0;
    }

    /// <summary>
    /// Both line visibilities are reset on every call, so only the guides of the most recent snap
    /// stay visible.
    /// </summary>
    private void UpdateSnapLines(Element draggedShape, NodeElement element, bool showFirstLine, bool showSecondLine)
    {
        SnapLine1.Visibility = showFirstLine ? Visibility.Visible : Visibility.Hidden;
        SnapLine2.Visibility = showSecondLine ? Visibility.Visible : Visibility.Hidden;
        if (showFirstLine || showSecondLine)
        {
            if (snapDirection == SnapDirection.HORIZONTAL)
            {
                UpdateHorizontalSnapLine(SnapLine1, element, draggedShape, showFirstLine, isBottomLine: false);
                UpdateHorizontalSnapLine(SnapLine2, element, draggedShape, showSecondLine, isBottomLine: true);
            }
            else
            {
                UpdateVerticalSnapLine(SnapLine1, element, draggedShape, showFirstLine, isRightLine: false);
                UpdateVerticalSnapLine(SnapLine2, element, draggedShape, showSecondLine, isRightLine: true);
            }
        }
    }

    /// <summary>
    /// Draws a horizontal guide at the target's top or bottom edge, running from the target's left
    /// edge to the dragged shape's right edge.
    /// </summary>
    private static void UpdateHorizontalSnapLine(Line snapLine, NodeElement element, Element draggedShape, bool isVisible, bool isBottomLine = false)
    {
        if (isVisible)
        {
            snapLine.X1 = element.Position.X;
            snapLine.Y1 = isBottomLine ? (element.Position.Y + element.ActualHeight) : element.Position.Y;
            snapLine.X2 = draggedShape.Position.X + draggedShape.ActualWidth;
            snapLine.Y2 = snapLine.Y1;
        }
    }

    /// <summary>
    /// Draws a vertical guide at the target's left or right edge, running from the target's top to
    /// the dragged shape's bottom edge.
    /// </summary>
    private static void UpdateVerticalSnapLine(Line snapLine, NodeElement element, Element draggedShape, bool isVisible, bool isRightLine = false)
    {
        if (isVisible)
        {
            snapLine.X1 = isRightLine ? (element.Position.X + element.ActualWidth) : element.Position.X;
            snapLine.Y1 = element.Position.Y;
            snapLine.X2 = snapLine.X1;
            snapLine.Y2 = draggedShape.Position.Y + draggedShape.ActualHeight;
        }
    }
}
