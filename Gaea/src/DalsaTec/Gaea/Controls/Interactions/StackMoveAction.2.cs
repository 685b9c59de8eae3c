/*
 * Drags one node within a stack group to reorder it, or, with Alt held, out of the stack.
 * MouseDown captures the mouse and clears all state. The first MouseMove resolves the node under
 * MouseStart, keeps it only if its group is in Stack mode, lifts it above other nodes and records
 * every stack node's start position. Later moves offset the node from that start and mark where it
 * would land. MouseUp applies the reorder or removal, restores the z-index, releases capture,
 * clears state and hands control back to the Select action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Controls.Connection;
using DalsaTec.Gaea.Controls.Elements;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Extensions;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Extensions;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class StackMoveAction : Action
    {
        /// <summary>
        /// Null until Initialize finds a node in a stack; while it or _stack is null, MouseMove
        /// does nothing and MouseUp only cleans up.
        /// </summary>
        private NodeElement _draggedNode;
        private GroupElement _stack;
        private int _originalZIndex;
        private const int DraggedNodeZIndex = 10000;

        private bool _initialized;

        private bool _isFreeMove;

        private List<NodeElement> _nodes = [];
        /// <summary>
        /// Start positions of all stack nodes. Each move is computed from these and from
        /// MouseStart, not from the node's current spot, so repeated moves do not pile up error.
        /// </summary>
        private readonly Dictionary<NodeElement, Float2> _initialPositions = [];

        public StackMoveAction()
        {
            Type = Actions.StackMoveAction;
        }

        public override void MouseDown(Point position, MouseButton button)
        {
            base.MouseDown(position, button);

            Parent.CaptureMouse();

            _initialized = false;
            _draggedNode = null;
            _stack = null;
            _nodes.Clear();
            _initialPositions.Clear();
        }

        public override void MouseMove(Point position)
        {
            // Resolution waits for the first move, so a click without movement never lifts or
            // reorders anything.
            if (!_initialized)
            {
                Initialize();
                _initialized = true;
            }

            if (_draggedNode == null || _stack == null)
            {
                return;
            }

            if (_stack.IsLocked)
            {
                return;
            }

            // Get how much the mouse has moved since mouse start
            Float2 diff = position.ToFloat2() - MouseStart.ToFloat2();

            // Alt is read on every move, so releasing it mid-drag snaps the node back to its
            // starting Y.
            _isFreeMove = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

            // Only move the node horizontally within the tray unless Alt is pressed.
            if (_initialPositions.TryGetValue(_draggedNode, out Float2 startPosition))
            {
                Float2 target = _isFreeMove
                    ? new Float2(startPosition.X + diff.X, startPosition.Y + diff.Y)
                    : new Float2(startPosition.X + diff.X, startPosition.Y);

                _draggedNode.Move(target);
                Parent.RedrawConnections();
            }
            
            // When the node's centre has left the stack in free mode, the marker is hidden instead
            // of showing an insertion slot.
            if (_isFreeMove && IsOutsideStack())
            {
                _stack.HideStackInsertionMarker();
                return;
            }

            var insertIndex = GetInsertIndex(position);
            _stack.ShowStackInsertionMarker(insertIndex, _draggedNode, StackInsertionMarkerType.Rearrange);
        }

        public override void MouseUp(Point position)
        {
            base.MouseUp(position);

            // The drop is applied only when a stack node was grabbed. A locked stack skips the
            // move, but the node still gets its z-index restored.
            if (_draggedNode != null && _stack != null && _nodes.Count > 0)
            {
                _stack.HideStackInsertionMarker();

                if (!_stack.IsLocked)
                {
                    if (_isFreeMove && IsOutsideStack())
                    {
                        // Move out of stack only on mouse up.
                        _stack.RemoveNodeFromStack(_draggedNode, true);
                    }
                    else
                    {
                        int insertIndex = GetInsertIndex(position);
                        int currentIndex = _nodes.IndexOf(_draggedNode);

                        // The insert index counts slots among the other nodes only, while
                        // currentIndex is the dragged node's place in the full ordered list; equal
                        // values snap the stack back into line instead of moving the node.
                        if (insertIndex != currentIndex)
                        {
                            _stack.MoveStackNode(_draggedNode, insertIndex);
                        }
                        else
                        {
                            // Snap back into line relative to the stack.
                            _stack.RefreshNodeStack();
                        }
                    }

                    // Retrieve fresh node positions reflecting updated stack ordering.
                    _nodes = _stack.GetOrderedStackNodes();

                    foreach (NodeElement node in _nodes)
                    {
                        node.UpdateHitbox();
                        node.RaiseMoveCompleted();
                    }

                    _draggedNode.UpdateHitbox();
                    _draggedNode.Select();

                    Parent.RedrawConnections();
                }

                // Restore original z-index after drop.
                Panel.SetZIndex(_draggedNode, _originalZIndex);
            }
            else
            {
                // Nothing valid was grabbed, so only the z-index and any marker are undone.
                if (_draggedNode != null)
                {
                    Panel.SetZIndex(_draggedNode, _originalZIndex);
                }

                _stack?.HideStackInsertionMarker();
            }

            Parent.ReleaseMouseCapture();

            _nodes.Clear();

            _initialPositions.Clear();

            _draggedNode = null;

            _stack = null;

            Parent.ClearConnectionReferences();

            _initialized = false;
            _isFreeMove = false;
            Parent.ChangeAction(Actions.Select);
        }

        /// <summary>
        /// One above the highest ZIndex in the graph source, or 1 when the source is empty, so the
        /// dragged node draws over those elements.
        /// </summary>
        private int GetTopZIndex()
        {
            int maxZ = Parent.Source.Values.Select(Panel.GetZIndex).DefaultIfEmpty(0).Max();
            return maxZ + 1;
        }

        private void Initialize()
        {
            var element = Parent.HitPoint(MouseStart);

            if (element is not NodeElement node)
            {
                return;
            }

            // A Group of 0 or below starts no drag.
            if (node.Group <= 0)
            {
                return;
            }

            GroupElement group = Parent.Groups.FirstOrDefault(x => x.Id == node.Group);

            if (group?.Mode != GroupMode.Stack)
            {
                return;
            }

            _draggedNode = node;

            _stack = group;

            _originalZIndex = Panel.GetZIndex(_draggedNode);
            Panel.SetZIndex(_draggedNode, GetTopZIndex());

            // Ordered left-to-right node list, of the target stack.
            _nodes = _stack.GetOrderedStackNodes();

            _initialPositions.Clear();

            foreach (NodeElement nodeElement in _nodes)
            {
                _initialPositions[nodeElement] = nodeElement.Position;
            }
        }

        /// <summary>
        /// Returns the slot, among the other nodes ordered by X, before the first node whose
        /// horizontal centre lies right of the mouse, or their count if there is none. Example:
        /// nodes at X 0 and 120, each 100 wide, have centres 50 and 170, so a mouse at X 140 gives
        /// 1 and a mouse at X 200 gives 2.
        /// </summary>
        private int GetInsertIndex(Point mousePosition)
        {
            var orderedNodes = _nodes
                .Where(node => node != _draggedNode)
                .OrderBy(node => node.Position.X)
                .ToList();

            for (int i = 0; i < orderedNodes.Count; i++)
            {
                NodeElement node = orderedNodes[i];

                double nodeWidth = node.ActualWidth;

                if (nodeWidth <= 0 || double.IsNaN(nodeWidth))
                {
                    nodeWidth = node.Width;
                }

                double centerX = node.Position.X + nodeWidth / 2;

                if (mousePosition.X < centerX)
                {
                    return i;
                }
            }

            return orderedNodes.Count;
        }

        /// <summary>
        /// True when the dragged node's centre lies outside the rectangle built from the stack's
        /// Position and size; each size falls back to Width/Height before layout. Returns false
        /// when no drag is active.
        /// </summary>
        private bool IsOutsideStack()
        {
            if (_stack == null || _draggedNode == null)
            {
                return false;
            }

            double stackWidth = _stack.ActualWidth > 0 ? _stack.ActualWidth : _stack.Width;
            double stackHeight = _stack.ActualHeight > 0 ? _stack.ActualHeight : _stack.Height;

            double nodeWidth = _draggedNode.ActualWidth > 0 ? _draggedNode.ActualWidth : _draggedNode.Width;
            double nodeHeight = _draggedNode.ActualHeight > 0 ? _draggedNode.ActualHeight : _draggedNode.Height;

            var stackRect = new Rect(
                _stack.Position.X,
                _stack.Position.Y,
                stackWidth,
                stackHeight
            );

            var nodePoint = new Point(
                _draggedNode.Position.X + nodeWidth / 2,
                _draggedNode.Position.Y + nodeHeight / 2
            );

            return !stackRect.Contains(nodePoint);
        }
    }
}
