/*
 * Drives a drag of one card inside a stack group. The first move, not the press, finds the card
 * under the press point and records where every card in the stack sits. Each later move offsets
 * the dragged card from its recorded position and shows an insertion marker. Release then ejects
 * the card, moves it to a new slot or restores the layout. All of this state lives in fields that
 * MouseDown and MouseUp reset. A click with no movement never runs the lookup, so release only
 * tidies up and switches back to the Select action.
 */
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls.Elements;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls.Interactions
{
	/// <summary>
	/// Action for reordering or ejecting nodes from a stack while dragging.
	/// </summary>
	internal class StackMoveAction : Action
	{
		#region Private Fields

		/// <summary>
		/// The node being dragged.
		/// </summary>
		private NodeElement? _draggedNode = null;

		/// <summary>
		/// The stack group containing the dragged node.
		/// </summary>
		private GroupElement? _stack = null;

		/// <summary>
		/// The original z-index of the dragged node.
		/// </summary>
		private int _originalZIndex;

		/// <summary>
		/// Temporary z-index used while dragging a node stack card.
		/// </summary>
		private const int DraggedNodeZIndex = 10000;

		/// <summary>
		/// The nodes in the stack at the start of the drag.
		/// </summary>
		private List<NodeElement> _nodes = new List<NodeElement>();

		/// <summary>
		/// The original positions of stacked nodes.
		/// </summary>
		private readonly Dictionary<NodeElement, Float2> _initialPositions = new Dictionary<NodeElement, Float2>();

		/// <summary>
		/// Whether the drag has been initialized.
		/// </summary>
		private bool _initialized = false;

		/// <summary>
		/// Whether the drag should move the node freely outside normal stack placement.
		/// </summary>
		private bool _isFreeMove = false;

		#endregion

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="StackMoveAction"/> class.
		/// </summary>
		public StackMoveAction() : base()
		{
			// Tags this instance so the graph can tell which action is running.
			Type = Actions.StackMoveAction;
		}

		#endregion

		#region Public Methods

		/// <inheritdoc/>
		public override void MouseDown(System.Windows.Point position, System.Windows.Input.MouseButton button)
		{
			base.MouseDown(position, button);
			// The capture lets move and release events keep arriving while the pointer is outside
			// the card. MouseUp releases it.
			Parent.CaptureMouse();
			// Clears anything left from an earlier drag. The card lookup waits until the first
			// move.
			_initialized = false;
			_draggedNode = null;
			_stack = null;
			_nodes.Clear();
			_initialPositions.Clear();
		}

		/// <inheritdoc/>
		public override void MouseMove(System.Windows.Point position)
		{
			if (!_initialized)
			{
				Initialize();
				_initialized = true;
			}

			// If the press did not land on a stack card, Initialize left these null and every move
			// of this drag ends here.
			if (_draggedNode is null || _stack is null)
			{
				return;
			}

			// A locked stack neither moves the card nor shows a marker.
			if (_stack.IsLocked)
			{
				return;
			}

			// Move the dragged node with the mouse, ignoring snapping.
			Float2 delta = position.ToFloat2() - MouseStart.ToFloat2();
			// Alt is read again on every move, so the mode can change mid-drag. The value from the
			// last move decides ejection in MouseUp.
			_isFreeMove = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt);

			if (_initialPositions.TryGetValue(_draggedNode, out Float2 initial))
			{
				// The offset is always applied to the snapshot, not to the current position, so
				// moves do not accumulate. Example: initial (100, 40) with delta (30, 25) gives
				// (130, 40) normally and (130, 65) with Alt.
				Float2 targetPosition = _isFreeMove
					? new Float2(initial.X + delta.X, initial.Y + delta.Y)
					: new Float2(initial.X + delta.X, initial.Y);
				_draggedNode.Move(targetPosition);
				Parent.RedrawConnections();
			}

			// With Alt held and the card's centre outside the stack, no slot is shown, because
			// release will eject the card.
			if (_isFreeMove && IsOutsideStack())
			{
				_stack.HideStackInsertionMarker();
				return;
			}

			// Calculate the insert index based on the dragged node's new position
			int insertIndex = GetInsertIndex(position);
			// The marker index counts only the other cards, as computed by GetInsertIndex.
			_stack.ShowStackInsertionMarker(insertIndex, _draggedNode, StackInsertionMarkerType.Rearrange);
		}

		/// <inheritdoc/>
		public override void MouseUp(System.Windows.Point position)
		{
			base.MouseUp(position);

			// This path runs only if Initialize found a stack card and recorded its members.
			if (_draggedNode is not null && _stack is not null && _nodes.Count > 0)
			{
				_stack.HideStackInsertionMarker();

				if (!_stack.IsLocked)
				{
					// Calculate the new insert index
					bool ejectFromStack = _isFreeMove && IsOutsideStack();
					// The target index and the card's starting index come from different lists.
					// The target counts only the other cards, and the starting index is the card's
					// place in the full starting list. Example: with A, B, C, dragging A past B's
					// midpoint but before C's gives 1, which differs from 0, so A is moved.
					int insertIndex = ejectFromStack ? -1 : GetInsertIndex(position);
					int currentIndex = _nodes.IndexOf(_draggedNode);

					if (ejectFromStack)
					{
						_stack.RemoveNodeFromStack(_draggedNode, true);
					}
					else if (insertIndex != currentIndex)
					{
						// Move to new position in the stack
						_stack.MoveStackNode(_draggedNode, insertIndex);
					}
					else
					{
						// Restore - refresh layout to reset node positions
						_stack.RefreshNodeStack();
					}

					// The order is read again after the change so every card's hitbox refreshes
					// and each one reports a completed move.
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

				// The card's z-index is restored even when the stack is locked.
				Panel.SetZIndex(_draggedNode, _originalZIndex);
			}
			else
			{
				// Restore z-index if we didn't do anything
				if (_draggedNode is not null)
				{
					Panel.SetZIndex(_draggedNode, _originalZIndex);
				}

				_stack?.HideStackInsertionMarker();
			}

			// This cleanup runs on every release, whatever happened above.
			Parent.ReleaseMouseCapture();
			_nodes.Clear();
			_initialPositions.Clear();
			_draggedNode = null;
			_stack = null;
			Parent.ClearConnectionReferences();
			_initialized = false;
			_isFreeMove = false;
			Parent.ChangeAction(Actions.Select, false, false);
		}

		private int GetTopZIndex()
		{
			// Returns one above the highest z-index among the graph's source values. An empty set
			// gives 1.
			return Parent.Source.Values.Select(Panel.GetZIndex).DefaultIfEmpty(0).Max() + 1;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Initializes the stack drag operation.
		/// </summary>
		private void Initialize()
		{
			// Find the node at the mouse position
			Element? element = Parent.HitPoint(MouseStart);
			// Each check below returns early and leaves the fields null, which makes MouseMove
			// ignore the drag.
			if (element is not NodeElement node)
			{
				return;
			}

			// Check if this node is in a stack
			if (node.Group <= 0)
			{
				return;
			}

			GroupElement? group = Parent.Groups.FirstOrDefault(x => x.Id == node.Group);
			// A missing group gives a null Mode, which also fails this test.
			if (group?.Mode != GroupMode.Stack)
			{
				return;
			}

			_draggedNode = node;
			_stack = group;
			// Kept so MouseUp can put the card back at its own layer.
			_originalZIndex = Panel.GetZIndex(_draggedNode);

			// Bring the dragged card to the top, including the Input chip.
			Panel.SetZIndex(_draggedNode, GetTopZIndex());

			_nodes = _stack.GetOrderedStackNodes();
			_initialPositions.Clear();

			// These snapshots are the base for every offset in MouseMove.
			foreach (NodeElement stackedNode in _nodes)
			{
				_initialPositions[stackedNode] = stackedNode.Position;
			}
		}

		/// <summary>
		/// Calculates the insert index based on the current mouse position.
		/// </summary>
		/// <param name="mousePosition">The current mouse position.</param>
		/// <returns>The insert index (0 to nodes.Count).</returns>
		private int GetInsertIndex(System.Windows.Point mousePosition)
		{
			// Get sorted nodes by position
			List<NodeElement> sortedNodes = _nodes.Where(node => node != _draggedNode).OrderBy(node => node.Position.X).ToList();

			// Walks the other cards from left to right and returns the first one whose midpoint
			// lies right of the mouse. Example: cards at X 0 and 200, each 180 wide, give
			// thresholds 90 and 290. The mouse at 150 gives 1, and at 300 gives 2.
			for (int i = 0; i < sortedNodes.Count; i++)
			{
				NodeElement node = sortedNodes[i];
				double nodeWidth = node.ActualWidth;

				// ActualWidth is 0 or NaN before layout has run. If Width is NaN too, the
				// threshold is NaN, the comparison fails and the card is passed over.
				if (nodeWidth <= 0 || double.IsNaN(nodeWidth))
				{
					nodeWidth = node.Width;
				}

				// Use 50% threshold (middle of card)
				double threshold = node.Position.X + nodeWidth * 0.5;

				if (mousePosition.X < threshold)
				{
					return i;
				}
			}

			return sortedNodes.Count;
		}

		/// <summary>
		/// Checks whether the center of the dragged node lies outside the stack bounds.
		/// </summary>
		private bool IsOutsideStack()
		{
			if (_stack is null || _draggedNode is null)
			{
				return false;
			}

			// Falls back to the set size when the element has not been measured yet.
			double stackWidth = _stack.ActualWidth > 0 ? _stack.ActualWidth : _stack.Width;
			double stackHeight = _stack.ActualHeight > 0 ? _stack.ActualHeight : _stack.Height;
			double nodeWidth = _draggedNode.ActualWidth > 0 ? _draggedNode.ActualWidth : _draggedNode.Width;
			double nodeHeight = _draggedNode.ActualHeight > 0 ? _draggedNode.ActualHeight : _draggedNode.Height;
			Rect stackBounds = new Rect(_stack.Position.X, _stack.Position.Y, stackWidth, stackHeight);
			Point nodeCenter = new Point(_draggedNode.Position.X + nodeWidth / 2, _draggedNode.Position.Y + nodeHeight / 2);

			// Rect.Contains counts the edges as inside, so a centre exactly on the border does not
			// eject.
			return !stackBounds.Contains(nodeCenter);
		}
		#endregion
	}
}
