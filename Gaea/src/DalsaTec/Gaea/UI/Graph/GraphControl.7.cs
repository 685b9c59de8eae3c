/*
 * Prepares mouse-down gestures in the graph editor: it decides which elements a press selects or
 * drags, which connections must move with them, and which elements a push gesture shifts sideways.
 * PrepareElementDragging routes by modifier key to ControlDragSelectElement (toggle),
 * ShiftDragSelectElement (extend along connections through GetParents and GetChildren) or
 * SelectElementForDragging, then records cursor offsets in RelativePos. These methods share
 * SelectedItems, SelectedItem, SelectionState, RelativePos and AffectedConnections with the rest
 * of the class. They also share the scratch list _nodes, which callers clear after each GetParents
 * or GetChildren call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;
using Control = System.Windows.Controls.Control;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea.UI.Graph;

/// <summary>
/// Graph portion of the gaea desktop client
/// </summary>
public sealed partial class GraphControl : Control
{
    /// <summary>
    /// Scans every group that has a Group and keeps the last one whose member ids contain the
    /// element's id, so if the id appears in two groups the later one in Groups wins; returns null
    /// when none match.
    /// </summary>
    internal GroupElement GetElementGroup(Element Element)
    {
        GroupElement GroupElementResult = null;
       foreach (var group in Groups.Where(x => x.Group is not null))
       {
           if (group.Group.Contains(Element.Id))
           {
               GroupElementResult = group;
           }
       }
        return GroupElementResult;
    }

    /// <summary>
    /// Same scan as GetElementGroup but stops at the first match, using the node's own id rather
    /// than an element id.
    /// </summary>
    private bool IsPartOfAnyGroup(Node node)
    {
       foreach (var group in Groups.Where(x => x.Group is not null))
       {
           if (group.Group.Contains(node.GetId()))
           {
               return true;
           }
       }
        return false;
    }

   #region events

   public event ConvertGroupToTabHandler ConvertGroupToTab
    {
        // Lock-free subscribe: reads gem, builds the combined delegate and swaps it in only if gem
        // is still the value read; if another thread changed it meanwhile, CompareExchange returns
        // the newer value and the loop retries with it.
        add
        {
            ConvertGroupToTabHandler handler2;
            var handler = gem;
            do
            {
                handler2 = handler;
                var handler3 = (ConvertGroupToTabHandler)Delegate.Combine(handler2, value);
                handler = Interlocked.CompareExchange(ref gem, handler3, handler2);
            }
            while (handler != handler2);
        }
        // Mirror of add using Delegate.Remove; removing a handler that is not subscribed leaves
        // the delegate unchanged and the loop still ends after one pass.
        remove
        {
            ConvertGroupToTabHandler handler2;
            var handler = gem;
            do
            {
                handler2 = handler;
                var handler3 = (ConvertGroupToTabHandler)Delegate.Remove(handler2, value);
                handler = Interlocked.CompareExchange(ref gem, handler3, handler2);
            }
            while (handler != handler2);
        }
    }

    internal void OnConvertGroupToTab(GroupElement groupelement)
    {
        // Copying gem to a local first means a concurrent unsubscribe cannot null the field
        // between the null check and the call.
        var handler = gem;
        handler?.Invoke(groupelement);
    }

    internal bool IsDragging
    {
        get => gen;
        set => gen = value;
    }

    internal bool IsRenaming
    {
        get => geo;
        set => geo = value;
    }

    internal Point LastLocation
    {
        get => gep;
        set => gep = value;
    }

    #endregion

    /// <summary>
    /// Runs on mouse-down over an element. Control toggles the element's selection, Shift extends
    /// it, and a plain click either selects the element alone or keeps a multi-selection. In every
    /// case it ends by storing each selected non-connection element's cursor offset by Id for the
    /// drag that follows.
    /// </summary>
    private void PrepareElementDragging(System.Windows.Input.MouseButtonEventArgs e, bool isControlKey, bool isShiftKey,
                Element element)
    {
        // Refreshes SelectionState from the current selection before the switch below reads it.
        SetSelectionState();

        if (isControlKey)
        {
            SelectionKey = SelectionKeyType.Control;
            ControlDragSelectElement(element);
        }
        else
        {
            if (isShiftKey)
            {
                SelectionKey = SelectionKeyType.Shift;
                ShiftDragSelectElement(element);
            }
            else
            {
                switch (SelectionState)
                {
                    case SelectionStateType.Nothing:
                        {
                            //check if currently selected node is the one which is being dragged
                            if (!SelectElementForDragging(element))
                            {
                                // A false result means the element was already the selected item,
                                // so the set of affected connections is left as it was.
                                break;
                            }

                            // Gathers every complete connection touching the dragged element so
                            // its wire can be redrawn while the element moves; connections missing
                            // either slot are skipped.
                            AffectedConnections.Clear();
                            foreach (var conn in Connections)
                            {
                                if (conn.Connection.OutputSlot is not null && conn.Connection.InputSlot is not null)
                                {
                                    {
                                        if (conn.Connection.OutputSlot.Owner.GetId() == element.Id ||
                                            conn.Connection.InputSlot.Owner.GetId() == element.Id)
                                        {
                                            AffectedConnections.Add(conn);
                                        }
                                    }
                                }
                            }

                            break;
                        }
                    case SelectionStateType.Multi:
                        {
                            AffectedConnections.Clear();
                            // Clicking outside the current multi-selection collapses it to just
                            // this element; passing true keeps SelectElementForDragging from
                            // raising SelectionChanged.
                            if (!SelectedItems.Contains(ElementBeingDragged))
                            {
                                SelectionState = SelectionStateType.Nothing;
                                SelectedItems.Clear();
                                RelativePos = new Dictionary<int, Float2>();

                                SelectElementForDragging(element, true);
                            }

                            // Only node elements own slots, so notes and groups add no connections
                            // here.
                            foreach (var el in SelectedItems)
                            {
                                if (el is NodeElement selectedNodeElement)
                                {
                                    foreach (var conn in Connections)
                                    {
                                        if (conn.Connection.OutputSlot is null || conn.Connection.InputSlot is null) continue;
                                        if (conn.Connection.OutputSlot.Owner.GetId() == selectedNodeElement.Id ||
                                            conn.Connection.InputSlot.Owner.GetId() == selectedNodeElement.Id)
                                        {
                                            AffectedConnections.Add(conn);
                                        }
                                    }
                                }
                            }

                            break;
                        }
                }
            }
        }

        // Connections are not placed by position, so they get no offset entry.
        foreach (var el in SelectedItems)
        {
            if (el is ConnectionElement)
            {
                continue;
            }

            // Stores the cursor position relative to the element itself, e.g. a press 10 px right
            // and 5 px below the element's origin stores (10, 5), so the element can follow the
            // cursor without jumping.
            RelativePos[el.Id] = new Float2((float)e.GetPosition(el).X,
                (float)e.GetPosition(el).Y);
        }
    }
    /// <summary>
    /// Starts a push gesture: every node, group and note whose X position lies to the right of the
    /// press point is gathered so they can be moved together, and a vertical marker is shown at
    /// that X across the full canvas height.
    /// </summary>
    private void PrepareToPushElements(System.Windows.Input.MouseButtonEventArgs e)
    {
        DragArrangePoint = new Point();
        // Both the press origin and the arrange point start at the same converted position; later
        // moves compare against mouseDownPoint.
        mouseDownPoint = DragArrangePoint = ReturnPoint(e.GetPosition(this));
        DragArrangeList = new List<Element>(161);

        foreach (var nodeElement in Source)
        {
            var nodePos = nodeElement.Value.Position;
            if (nodePos.X > DragArrangePoint.X)
            {
                DragArrangeList.Add(nodeElement.Value);
            }
        }
        foreach (var groupElement in Groups.Where(x => x.Group is not null))
        {
            var groupPos = groupElement.Position;
            if (groupPos.X > DragArrangePoint.X)
            {
                DragArrangeList.Add(groupElement);
            }
        }
        foreach (var noteElement in Notes)
        {
            var notePos = noteElement.Position;
            if (notePos.X > DragArrangePoint.X)
            {
                DragArrangeList.Add(noteElement);
            }
        }
        GeneralHelper.SetCanvasPosition(VerticalDragRect, mouseDownPoint.X, 0);
        VerticalDragRect.Height = GraphCanvas.ActualHeight;
        Mouse.OverrideCursor = CursorPush;
    }
    /// <summary>
    /// Capturing the mouse on the canvas keeps move and release events arriving even when the
    /// cursor leaves it during the group rectangle draw.
    /// </summary>
    private void PrepareDrawGroup(System.Windows.Input.MouseButtonEventArgs e)
    {
        IsLeftMouseButtonDownOnWindow = true;
        GraphCanvas.CaptureMouse();
        OrigMouseDownPoint = ReturnPoint(e.GetPosition(this));
    }
    /// <summary>
    /// Starts a rubber-band selection: drops the whole current selection and offsets, then captures
    /// the mouse and records the origin corner.
    /// </summary>
    private void PrepareSelection(System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectedItems.Clear();
        RelativePos = new Dictionary<int, Float2>();

        if (SelectedItem is not null)
        {
            SelectedItem.IsSelected = false;
        }

        SelectedItem = null;
        SelectionState = SelectionStateType.Nothing;

        GraphCanvas.CaptureMouse();
        OrigMouseDownPoint = ReturnPoint(e.GetPosition(this));
        IsLeftMouseButtonDownOnWindow = true;
    }
    /// <summary>
    /// Makes the element the sole primary selection. It returns false, changing nothing, when the
    /// element is already SelectedItem and selected, and returns true after selecting it.
    /// </summary>
    private bool SelectElementForDragging(Element element, bool multiple = false)
    {
        //check if currently selected node is the one which is being dragged
        if (SelectedItem == element)
        {
            if (element.IsSelected)
            {
                return false;
            }
        }

        // A single prior selection is replaced rather than extended; with two or more items the
        // list is kept, which is what the Multi branch relies on.
        if (SelectedItems.Count == 1)
        {
            SelectedItems.Clear();
            RelativePos = new Dictionary<int, Float2>();
        }

        ClearAllSelection();


        // PreviousElement keeps the former primary selection before it is overwritten.
        PreviousElement = SelectedItem;
        SelectedItem = element;

        if (!SelectedItems.Contains(element))
        {
            SelectedItems.Add(element);
        }

        element.IsSelected = true;

        if (!multiple)
        {
            OnSelectionChanged();
        }

        return true;
    }
    /// <summary>
    /// Control-click toggle. The switch returns early for notes marked not selectable and for
    /// groups whose Group.IsSelectable is true.
    /// </summary>
    private void ControlDragSelectElement(Element element)
    {
        switch (element)
        {
            case NoteElement noteElement when noteElement.Note.IsSelectable is false:
            case GroupElement groupElement when groupElement.Group.IsSelectable:
                return;
        }

        //Modify the state for later actions
        element.IsSelected = (element.IsSelected ? 1 : 0) == 0;
        PreviousElement = SelectedItem;

        //add or remove element from selection based on whether it is selected 
        if (element.IsSelected)
        {
            SelectedItems.Add(element);
            SelectedItem = element;
        }
        else
        {
            //only remove if not already done 
            if (SelectedItems.Contains(element))
            {
                SelectedItems.Remove(element);
                SelectedItem = null;
            }
        }

        SetSelectionState();

        // Picks the primary selection after the toggle. 0 items gives null and 1 item gives that
        // item. With more items the current value is kept: the element itself when it was just
        // added, or null when it was just removed, e.g. deselecting one of three leaves two items
        // and no primary.
        Element selectedItem = SelectedItems.Count switch
        {
            0 => null,
            1 => SelectedItems[0],
            _ => SelectedItem,
        };
        SelectedItem = selectedItem;
        //raise selection changed event
        OnSelectionChanged();

    }
    private void ShiftDragSelectElement(Element element)
    {
        switch (element)
        {
            case NoteElement noteElement when noteElement.Note.IsSelectable is false:
            case GroupElement groupElement when groupElement.Group.IsSelectable:
                return;
        }

        // Starts empty so the fallback branch below can test whether ancestors were found.
        Node[] parentNodes = Array.Empty<Node>();

        // This filter keeps only items that are neither notes nor groups, so it tests whether
        // any other element is selected.
        if (SelectedItems.Where(x => x is not NoteElement && x is not GroupElement).Count() >= 1)
        {
            // Extending a selection along connections only makes sense for nodes; any other
            // element type is ignored here.
            if (element is not NodeElement nodeElement) return;

            // GetParents and GetChildren accumulate into the shared _nodes list, so it is cleared
            // after each call to keep the two results and later calls apart.
            parentNodes = GetParents(nodeElement.Node);
            _nodes.Clear();
            Node[] childNodes = GetChildren(nodeElement.Node);
            _nodes.Clear();

            // Finds the first already-selected node that is an ancestor of the clicked node, then
            // selects every ancestor in the set except that one. The break after one pass means at
            // most one such node triggers this.
            foreach (var el in from el in SelectedItems
                               let selectedNodeElement = el as NodeElement
                               where selectedNodeElement is not null
                               where parentNodes.Any(x => x.GetId() == selectedNodeElement.Id)
                               select el)
            {
                foreach (var parent in parentNodes)
                {
                    if (el.Id != parent.GetId())
                    {
                        // Elements are looked up in Source by node id; ids with no element are
                        // skipped.
                        var n = Source.TryGetValue(parent.GetId(), out var value) ? value : null;
                        if (n is not null)
                        {
                            n.IsSelected = true;
                            if (!SelectedItems.Contains(n))
                            {
                                SelectedItems.Add(n);
                            }
                        }
                    }
                }
                break;
            }
            // Same extension in the other direction: if a descendant is already selected, all
            // descendants become selected too.
            foreach (var el in from el in SelectedItems
                               let selectedNodeElement = el as NodeElement
                               where selectedNodeElement is not null
                               where childNodes.Any(x => x.GetId() == selectedNodeElement.Id)
                               select el)
            {
                foreach (var child in childNodes)
                {
                    if (el.Id != child.GetId())
                    {
                        var n = Source.TryGetValue(child.GetId(), out var value) ? value : null;
                        if (n is not null)
                        {
                            n.IsSelected = true;

                            if (!SelectedItems.Contains(n))
                            {
                                SelectedItems.Add(n);
                            }
                        }
                    }
                }
                break;
            }

            // The clicked node itself is always added, without duplicating an entry.
            element.IsSelected = true;
            if (!SelectedItems.Contains(element))
            {
                SelectedItems.Add(element);
            }
        }
        else if (SelectedItems.Count == 0 || parentNodes.Length == 0)
        {
            // With nothing but notes or groups selected, the clicked element simply joins the
            // selection.
            element.IsSelected = true;
            SelectedItems.Add(element);
        }

        SetSelectionState();
        OnSelectionChanged();


    }


    #region helpers

    /// <summary>
    /// Walks upstream through connections whose input belongs to this node, adding each output
    /// owner to _nodes and recursing into it. It stops as soon as it reaches the id of the first
    /// selected item. SelectedItems must therefore be non-empty, and callers clear _nodes
    /// afterwards because results accumulate across calls.
    /// </summary>
    public Node[] GetParents(Node node)
    {
        foreach (var connection in Connections.Where(x => x.Connection.InputSlot is not null && x.Connection.OutputSlot is not null && x.Connection.InputSlot.Owner.GetId() == node.GetId()))
        {
            var parentNode = connection.Connection.OutputSlot.Owner;
            _nodes.Add(parentNode);

            if (parentNode.GetId() == SelectedItems.First().Id)
            {
                return _nodes.ToArray();
            }
            // The recursive call's return value is discarded; its findings reach the caller only
            // through _nodes.
            GetParents(parentNode);
        }

        return _nodes.ToArray();
    }
    #endregion
}
