/*
 * Moves the selected elements while the mouse drags them. The first MouseMove records each
 * selected element's starting position and sets up item snapping. Every later move places each
 * element at its start plus one shared offset, adjusted by grid and item snapping of the first
 * element. MouseUp commits the move, tries to stack a single moved node, clears all per-drag state
 * and returns to Select.
 */
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls.Interactions
{
    internal class MoveAction : Action
    {
        /// <summary>
        /// Start position of each moved element. Every move is computed from these rather than from
        /// the last position, so offsets from snapping never accumulate.
        /// </summary>
        private readonly Dictionary<Element, Float2> InitialPositions;
        private bool _initialized;
        private MoveSnapService _snapService;
        /// <summary>
        /// Elements moved in this drag; the first one is the reference for snapping and snap lines.
        /// </summary>
        private Element[] _moveables = [];

        public MoveAction()
        {
            Type = Actions.Move;
            InitialPositions = [];
        }

        /// <summary>
        /// Must run before any move math. It rebuilds the position snapshot and creates a new snap
        /// service set to the parent's current snap mode. With an empty selection, the service is
        /// created but not initialized, and MouseMove returns before using it.
        /// </summary>
        private void Initialize()
        {
            InitialPositions.Clear();
            _moveables = Parent.Selection.GetMoveables().ToArray();

            foreach (var moveable in _moveables)
            {
                InitialPositions[moveable] = moveable.Position;
            }

            _snapService = new MoveSnapService(Parent)
            {
                Mode = Parent.SnapToItemMode
            };

            var dragging = _moveables.FirstOrDefault();
            if (dragging != null)
            {
                _snapService.Initialize(_moveables, dragging);
            }
        }

        public override void MouseDown(Point position, MouseButton button)
        {
            base.MouseDown(position, button);

            // Only resets state. The snapshot is taken on the first MouseMove, so it reads the
            // selection as it stands when motion begins.
            _initialized = false;
            InitialPositions.Clear();
            _moveables = [];
            Parent.CaptureMouse();
        }

        /// <summary>
        /// Returns how far the point must shift to land on the nearest grid line, not the snapped
        /// point itself. With grid 16 and X 37, 37/16 = 2.3125 rounds to 2, giving 32 and an X
        /// offset of -5. A grid size of zero or less yields no offset.
        /// </summary>
        private Float2 GetGridSnapOffset(Float2 proposedPosition)
        {
            var gridSize = User.Options.Graph.GridSize;
            if (gridSize <= 0)
            {
                return new Float2(0, 0);
            }

            var snappedX = Math.Round(proposedPosition.X / gridSize) * gridSize;
            var snappedY = Math.Round(proposedPosition.Y / gridSize) * gridSize;

            return new Float2(snappedX - proposedPosition.X, snappedY - proposedPosition.Y);
        }

        public override void MouseMove(Point position)
        {
            if (_initialized == false)
            {
                Initialize();
                _initialized = true;
            }

            if (_moveables.Length == 0)
            {
                return;
            }

            // The delta is measured from MouseStart, not from the previous move, so the whole drag
            // is one absolute offset.
            var delta = WPF.ToFloat2(position) - WPF.ToFloat2(MouseStart);
            var dragging = _moveables[0];
            if (!InitialPositions.TryGetValue(dragging, out var initialDraggingPosition))
            {
                return;
            }

            var proposedPosition = initialDraggingPosition + delta;

            var gridOffset = new Float2(0, 0);
            var snapResult = new SnapResult();

            if (User.Options.Graph.SnapToGrid == true)
            {
                gridOffset = GetGridSnapOffset(proposedPosition);
            }

            // Item snapping is measured from the grid-snapped position, and its offset is added on
            // top, so the two adjustments combine.
            if (User.Options.Graph.SnapToItems == true)
            {
                var proposedWithGridSnap = proposedPosition + gridOffset;
                snapResult = _snapService.GetSnap(dragging, proposedWithGridSnap);
                gridOffset += snapResult.Offset;
            }

            // For example, with a reference start of (100, 100), a mouse delta of (37, 10) and
            // grid 16, the proposed (137, 110) snaps to (144, 112). Every element then moves by
            // (44, 12) from its own start, and the group keeps its layout.
            var resolvedDelta = delta + gridOffset;

            foreach (var element in _moveables)
            {
                if (InitialPositions.TryGetValue(element, out var initialPosition))
                {
                    element.Move(initialPosition + resolvedDelta);
                }
            }

            // Update stack hover when moving a single node
            if (_moveables.Length == 1 && _moveables[0] is NodeElement singleNode)
            {
                Parent.UpdateStackHover(singleNode);
            }

            // Snap lines follow the reference element only while item snapping is on; otherwise
            // they are hidden on each move.
            if (User.Options.Graph.SnapToItems == true)
            {
                Parent.UpdateSnapLines(dragging, snapResult);
            }
            else
            {
                Parent.HideSnapLines();
            }

            Parent.RedrawConnections();
        }

        public override void MouseUp(Point position)
        {
            base.MouseUp(position);

            Parent.ReleaseMouseCapture();

            // The selection is read again here instead of using _moveables, and only a lone moved
            // node is offered to a stack.
            var moveables = Parent.Selection.GetMoveables().ToArray();
            var singleMove = moveables.Length == 1 ? moveables[0] as NodeElement : null;
            bool didGroupNode = false;

            if (singleMove != null)
            {
                didGroupNode = Parent.TryAddMovedNodeToStack(singleMove);
            }

            foreach (var moveable in moveables)
            {
                moveable.UpdateHitbox();

                switch (moveable)
                {
                    case NodeElement nodeElement:
                        // A node that joined a stack is re-selected instead of raising its
                        // move-completed event. Notes always raise theirs, and other element types
                        // only get their hitbox refreshed.
                        if (didGroupNode)
                        {
                            nodeElement.Select();
                        }
                        else
                        {
                            nodeElement.RaiseMoveCompleted();
                        }
                        break;

                    case NoteElement noteElement:
                        noteElement.RaiseMoveCompleted();
                        break;
                }
            }

            // All per-drag state is dropped so the next MouseDown and first move start fresh.
            Parent.ClearStackHover();
            Parent.RedrawConnections();
            InitialPositions.Clear();
            _snapService?.Clear();
            _snapService = null;
            _moveables = [];
            _initialized = false;
            Parent.HideSnapLines();

            Parent.ChangeAction(Actions.Select);
        }
    }
}
