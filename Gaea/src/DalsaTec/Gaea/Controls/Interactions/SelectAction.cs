/*
 * Handles the default pointer mode. MouseDown hit-tests the press and branches to a context click,
 * a pan, a wire drag from a port, element selection or a rubber-band selection. MouseMove hands
 * off to the move or stack-move action once the cursor passes a small threshold, or otherwise
 * grows the rectangle. MouseUp finalizes a click or a rectangle selection. ClickedElement,
 * DragSelect, IsDragging and _selectedOnMouseDown carry one press from MouseDown to MouseUp and
 * are reset there.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Controls.Elements;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class SelectAction : Action
    {
        /// <summary>
        /// Element under a left press. It is set to null after a Shift or Ctrl click, so that press
        /// neither starts a move nor re-selects on release.
        /// </summary>
        public Element ClickedElement;
        public bool DragSelect;
        public bool IsDragging;
        private bool _shiftDragSelection;
        /// <summary>
        /// Movement in graph units on either axis below which a press still counts as a click.
        /// </summary>
        private const double DragThreshold = 4;
        /// <summary>
        /// True when MouseDown already made the selection, so that MouseUp does not replace it.
        /// </summary>
        private bool _selectedOnMouseDown;

        public SelectAction()
        {
            Type = Actions.Select;
        }

        public override void MouseDown(Point position, MouseButton button)
        {
            base.MouseDown(position, button);
            Parent.RemoveConnectionVisual();

            var element = Parent.HitPoint(MouseStart);
            var isKeyControl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            var isKeyShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            // Right clicks are handled first, a middle press switches to panning, and any other
            // non-left button is ignored.
            if (button == MouseButton.Right)
            {
                HandleRightClick(element);
                return;
            }

            if (button != MouseButton.Left)
            {
                if (button == MouseButton.Middle)
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                    Parent.ChangeAction(Actions.Pan, mouseDown: true, setActive: true, startingPoint: position);
                }
                return;
            }

            ClickedElement = element;

            if (element != null)
            {
                // A press on a port starts a connection and skips selection entirely.
                if (TryStartConnect(element))
                {
                    return;
                }

                HandleSelection(element, isKeyControl, isKeyShift);
                return;
            }

            // A press on empty canvas starts a rectangle selection or an arrange drag.
            StartDragSelection(position, isKeyControl, isKeyShift);
        }

        public override void MouseMove(Point position)
        {
            var dx = position.X - MouseStart.X;
            var dy = position.Y - MouseStart.Y;

            if (ClickedElement != null)
            {
                // A node in a group that is in stack mode is dragged by StackMoveAction instead of
                // Move, after the same threshold.
                if (ClickedElement is NodeElement node && node.Group > 0)
                {
                    var group = Parent.Groups.FirstOrDefault(x => x.Id == node.Group);
                    if (group != null && group.IsStackMode)
                    {
                        // For example, with dx 3 and dy 5, dy is not under 4, so the drag starts.
                        if (Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold)
                        {
                            return;
                        }

                        Parent.ChangeAction(Actions.StackMoveAction, mouseDown: true, setActive: true, startingPoint: MouseStart);
                        return;
                    }
                }

                // Once past the threshold, IsDragging stays set, so MouseUp will not treat the
                // press as a click.
                if (!IsDragging)
                {
                    if (Math.Abs(dx) < DragThreshold && Math.Abs(dy) < DragThreshold)
                    {
                        return;
                    }

                    IsDragging = true;
                }

                Parent.ChangeAction(Actions.Move, mouseDown: true, setActive: true, startingPoint: MouseStart);
            }
            else
            {
                // With no clicked element, the cursor grows the selection rectangle.
                Parent.UpdateSelectionRect(position);
            }
        }

        public override void MouseUp(Point position)
        {
            base.MouseUp(position);
            Parent.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            Parent.EndSelectionRect();

            // A click without a drag narrows the selection to the clicked element unless MouseDown
            // already selected it. Pressing on one node of a three-node selection keeps all three
            // for a drag; releasing without moving leaves only that node.
            if (!IsDragging)
            {
                if (ClickedElement != null && !_selectedOnMouseDown)
                {
                    SelectSingle(ClickedElement);
                }
            }

            if (DragSelect)
            {
                SelectElements();
            }

            DragSelect = false;
            IsDragging = false;
            ClickedElement = null;
            _selectedOnMouseDown = false;
        }

        private void HandleRightClick(Element element)
        {
            if (element != null)
            {
                // The selection is kept only when it has several elements and includes the clicked
                // one; otherwise the clicked element alone is selected. A right click on empty
                // canvas clears the selection and raises the event.
                if (Parent.Selection.All.Count <= 1 || !Parent.Selection.All.Contains(element))
                {
                    SelectSingle(element);
                }
            }
            else
            {
                Parent.Selection.Clear(raiseEvent: true);
                Parent.ClearAllSelection();
            }

            Parent.HandleRightClick();
        }

        /// <summary>
        /// Stacked nodes are always selected alone, and the press counts as already selected. Shift
        /// and Ctrl toggling apply only to nodes and connections; other elements fall through to
        /// plain selection.
        /// </summary>
        private void HandleSelection(Element element, bool isCtrl, bool isShift)
        {
            if (element is NodeElement { IsInStack: true })
            {
                if (Parent.Selection.All.Count != 1 || Parent.Selection.Current != element)
                {
                    SelectSingle(element);
                }

                _selectedOnMouseDown = true;
                return;
            }

            if (isCtrl || isShift)
            {
                // Adding with a modifier while stacked nodes are selected first drops the whole
                // selection, so stacked and unstacked nodes are not mixed.
                if (Parent.Selection.Nodes.Any(x => x.IsInStack))
                {
                    Parent.ClearAllSelection();
                    Parent.Selection.Clear();
                }
            }

            if (element is NodeElement or ConnectionElement)
            {
                if (isShift)
                {
                    Parent.Selection.ShiftSelect(element);
                    ClickedElement = null;
                    return;
                }

                if (isCtrl)
                {
                    Parent.Selection.Toggle(element);
                    ClickedElement = null;
                    return;
                }
            }

            if (ShouldSelect(element))
            {
                SelectSingle(element);
                _selectedOnMouseDown = true;
            }
        }

        /// <summary>
        /// Returns true only when a connection drag was started. A port inside a stack returns
        /// false, so the press falls through to selection.
        /// </summary>
        private bool TryStartConnect(Element element)
        {
            if (element is NodeElement node)
            {
                var port = node.GetPortUnderMouse();
                if (port != null)
                {
                    if (port.IsInStack)
                    {
                        return false;
                    }

                    var portPosition = port.GetGlobalPosition();
                    // Uses the same offsets ConnectAction applies when snapping: 5 units left of
                    // an input, 6 right of any other port.
                    var xOffset = port.Direction == PortDirection.In ? -5 : 6;
                    portPosition = new Point(portPosition.X + xOffset, portPosition.Y);
                    Parent.ChangeAction(Actions.Connect, mouseDown: true, setActive: true, startingPoint: portPosition);
                    // FromPort is set on the new action after the switch. ConnectAction.MouseDown
                    // never reads it, while its MouseMove and MouseUp do.
                    if (Parent.Action is ConnectAction connectAction)
                    {
                        connectAction.FromPort = port;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ctrl+Shift together start DragArrange instead. Shift alone keeps the current selection
        /// so the rectangle toggles into it; no modifier, or Ctrl alone, clears the selection
        /// first.
        /// </summary>
        private void StartDragSelection(Point position, bool isCtrl, bool isShift)
        {
            if (isCtrl && isShift)
            {
                Parent.ChangeAction(Actions.DragArrange, mouseDown: true, setActive: true, startingPoint: MouseStart);
                return;
            }

            DragSelect = true;
            _shiftDragSelection = isShift;

            if (isShift == false)
            {
                Parent.Selection.Clear();
                Parent.ClearAllSelection();
            }

            Parent.CaptureMouse();
            Parent.StartSelectionRect(position);
        }

        private void SelectElements()
        {
            // A Rect built from two points spans them in any order, so dragging up or to the left
            // works the same way.
            var selectionSize = new Rect(MouseStart, MouseEnd);
            Element[] found;
            // A box under 10 units wide and tall counts as a click at the start point. Both sides
            // are checked. found may be null here.
            if (selectionSize.Width < 10 && selectionSize.Height < 10)
            {
                var rectElement = Parent.HitPoint(MouseStart);
                found = rectElement != null ? [rectElement] : null;
            }
            else
            {
                var mode = User.Options.Graph.DragSelectionMode;
                found = Parent.HitRect(selectionSize, mode);
            }

            // Stacked nodes are removed from any result, so a rectangle never selects them.
            found = found?.Where(x => x is not NodeElement { IsInStack: true })
                .ToArray();

            // A Shift rectangle that finds anything while stacked nodes are selected replaces that
            // selection rather than toggling into it.
            if (_shiftDragSelection == true && found is { Length: > 0 } && Parent.Selection.Nodes.Any(x => x.IsInStack))
            {
                Parent.ClearAllSelection();
                Parent.Selection.Clear();
            }

            // Shift toggles each found element: a box over selected A and unselected B leaves B
            // selected and A not. Without Shift, the result replaces the selection, and an empty
            // result clears it with an event.
            if (_shiftDragSelection)
            {
                if (found != null)
                {
                    foreach (var element in found)
                    {
                        Parent.Selection.Toggle(element);
                    }
                }
            }
            else
            {
                if (found is { Length: > 0 })
                {
                    Parent.Selection.Select(found);
                }
                else
                {
                    Parent.Selection.Clear(raiseEvent: true);
                }
            }

            _shiftDragSelection = false;
        }

        /// <summary>
        /// False only for an element already in a multi-selection, which keeps the group intact for
        /// a drag; MouseUp narrows it if no drag follows.
        /// </summary>
        private bool ShouldSelect(Element element)
        {
            return Parent.Selection.SelectionType != SelectionType.Multiple || Parent.Selection.All.Contains(element) == false;
        }

        /// <summary>
        /// Clears the canvas's visual selection before replacing the selection model.
        /// </summary>
        private void SelectSingle(Element element)
        {
            Parent.ClearAllSelection();
            Parent.Selection.Select(element);
        }
    }
}
