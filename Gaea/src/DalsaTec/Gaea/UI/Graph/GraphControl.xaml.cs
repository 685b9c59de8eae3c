/*
 * Handles mouse-up on the graph canvas and holds node copy helpers. A mouse-up first completes any
 * pending port snap, detaches every mouse-move handler, and clears the snap, drag-line and
 * group-bounds state left by the gesture. It then branches on the released button. Left ends
 * whatever GraphState is active, the pan button saves the viewport to the matching graph tab, and
 * right opens a context menu for selected items or else the node search. DuplicateNode, CopyNode,
 * CopyPort and CopyConnection copy node data, ports and connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Humanizer;
using DalsaTec.Gaea.Engine.DataRegistry;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Base;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.Undo;
using DalsaTec.Gaea.Undo.Actions;
// ReSharper disable InconsistentNaming
// ReSharper disable BadForeachDeconstructionUsage
namespace DalsaTec.Gaea.UI.Graph;

public partial class GraphControl
{
	#region Input Events

	private void GraphCanvas_MouseUp(object sender, MouseButtonEventArgs e)
	{
		#region Snapping

		// A snap only completes a connection when the snapped port's type is not Left. ToPort and
		// ToNode are set first because CreateConnection runs immediately after.
		if (snapPort != null && snapNode != null && snapPort.PortType != DirectionType.Left)
		{
			// Set to and from
			ToPort = snapPort;
			ToNode = snapNode;
			snapPort.IsSnappingHover = false;
			CreateConnection(true);
		}

		// end snap delegate
		snapPort = null;
		// Both snap fields are cleared on every mouse-up, whether or not a connection was made, so
		// a later release cannot reuse an old target.
		snapNode = null;

		#endregion

		CurrentMousePosition =new Point();

		GraphCanvas.ReleaseMouseCapture();

		// All five move handlers are removed without checking which one the gesture attached;
		// removing a handler that is not attached does nothing.
		ReleaseMouseDownEvents();

		// Remove Dragging
		if (GraphState != GraphStateType.Connecting && GraphCanvas.Children.Contains(ConnectionLine))
		{
			RemoveDraggedConnection();
		}

		// Remove Snap Lines
		IsSnapShapesSetup = false;
		snapElements = null;

		#region Group Snapping

		// Group states are reset only when group activity was flagged during the gesture.
		if (hadGroupActivity)
		{
			foreach (GroupElement existingElement in Groups)
			{
				existingElement.State = GroupState.NoAction;
			}

			hadGroupActivity = false;
		}

		// -1 marks that no group is affected.
		AffectedGroupID = -1;
		Mouse.OverrideCursor = null;
		IsGroupOverlapping = false;
		RemoveSnappingLines();

		if (Groups.Count >= 1)
		{
			// Only groups whose Group.Id equals the canvas group's Id get their bounds flags
			// cleared.
			foreach (GroupElement groupElement in Groups.Where(x => x.Group.Id == GraphCanvas.Group.Id))
			{
				groupElement.InBounds = false;
				groupElement.OutBounds = false;
			}
		}

		#endregion

		if (GraphState == GraphStateType.Connecting)
		{
			// While connecting, the dragged line is removed only if this control no longer holds
			// mouse capture.
			if (!IsMouseCaptured && GraphCanvas.Children.Contains(ConnectionLine))
			{
				RemoveDraggedConnection();
			}
		}

		// Left is tested before PanButton, so if PanButton were also Left the left branch would
		// win.
		if (e.ChangedButton == MouseButton.Left)
		{
			MouseLeftUp(e);
		}
		else if (e.ChangedButton == PanButton)
		{
			if (GraphState == GraphStateType.Panning)
			{
				GraphState = GraphStateType.None;
			}

			// The zoom and location are written to the tab whose Id matches the canvas group, and
			// the document is marked changed even if no tab matches.
			var activeChild = AppHost.Current.GraphTabs.FirstOrDefault(x => x.Id == GraphCanvas.Group.Id);
			if (activeChild != null)
			{
				activeChild.ViewportZoom = ViewportZoom;
				activeChild.Position = ViewportLocation.ToFloat2();
			}

			AppHost.SetChanged(true);

			Mouse.OverrideCursor = null;
		}

		#region Context Menu

		else if (e.ChangedButton == MouseButton.Right)
		{
			// Menus open only when the pointer is over a selected item. A selection made only of
			// connections gets the connection menu, any selected node gets the node menu, and a
			// note with a menu gets that; each returns so the node search below does not open.
			if (SelectedItems.Count > 0 && SelectedItems.Any(x => x.IsMouseOver))
			{
				if (SelectedItems.All(x => x.Type == ElementType.Connection))
				{
					PrepareConnectionMenu();
					_ctxConnection.SetValue(ContextMenuService.PlacementProperty, PlacementMode.Bottom);
					ContextMenuService.SetIsEnabled(_ctxConnection, true);
					return;
				}

				if (SelectedItems.Count(x => x.Type == ElementType.Node) > 0)
				{
					RefreshNodeMenu();

					_ctxNodeMenu.SetValue(ContextMenuService.PlacementProperty, PlacementMode.Bottom);
					ContextMenuService.SetIsEnabled(_ctxNodeMenu, true);
					return;
				}

				if (SelectedItem is NoteElement note && note.NoteMenu != null)
				{
					ContextMenuService.SetIsEnabled(note.NoteMenu, true);
					return;
				}
			}

			// Node Search

			// Mouse Position
			MousePos = GraphCanvas.MousePos();

			// Get Parent Group
			FindParentGroupElement(VisualTreeHelper.HitTest(GraphCanvas, MousePos).VisualHit as FrameworkElement);

			// With no menu shown, the selection is cleared and the node search opens with an empty
			// query at the stored mouse position.
			ClearAllSelection();
			ShowNodeSearch("");
		}
		#endregion
	}

	#endregion

	#region Private Input Event Functions

	private void ReleaseMouseDownEvents()
	{
		GraphCanvas.MouseMove -= MouseMove_Connecting;
		GraphCanvas.MouseMove -= MouseMove_Panning;
		GraphCanvas.MouseMove -= MouseMove_Dragging;
		GraphCanvas.MouseMove -= MouseMove_DrawRect;
		GraphCanvas.MouseMove -= MouseMove_Push;
	}

	private void MouseLeftUp(MouseButtonEventArgs e)
	{
		// Cleared at the start of every left release, so the next drag can record an undo step
		// again.
		dragUndoRecorded = false;
		switch (GraphState)
		{
			case GraphStateType.Selecting:
				if (SelectionKey == SelectionKeyType.Control && SelectionKey != SelectionKeyType.None)
				{
					if (SelectionState == SelectionStateType.None && SelectedItems.Count > 0)
					{
						PreviousElement = SelectedItem;
						SelectedItem = SelectedItems[0];
						OnSelectionChanged();
					}
				}
				else
				{
					// Releasing on an unselected element selects it. PreviousElement is assigned
					// after OnSelectionChanged, so handlers of that event still see the earlier
					// value.
					if (ElementBeingDragged is { IsSelected: false })
					{
						Element previousSelectedItem = SelectedItem;
						SelectedItem = ElementBeingDragged;
						ElementBeingDragged.IsSelected = true;
						OnSelectionChanged();
						PreviousElement = previousSelectedItem;
					}
				}

				GraphState = GraphStateType.None;

				if (SelectionState == SelectionStateType.MultiSelect)
				{
					KeepSelection();
				}

				switch (ElementBeingDragged)
				{
					case NodeElement finishDragElement:
						finishDragElement.RaiseMoveCompleted();
						break;
					case NoteElement finishDragNoteElement:
						finishDragNoteElement.RaiseMoveCompleted();
						break;
				}

				if (Groups.Count >= 1)
				{
					foreach (GroupElement existingElement in Groups.Where(x => x.Group.Id == GraphCanvas.Group.Id))
					{
						existingElement.InBounds = false;
					}
				}

				break;
			case GraphStateType.PortDragOut:
				// get element port started from
				ElementBeingDragged = FindCanvasChild(e.OriginalSource as DependencyObject);
				if (ElementBeingDragged is GroupElement groupElement)
				{
					if (groupElement.IsCollapsed)
					{
						// Group portal start
						groupElement.ShowGroupPortalMenu();
						break;
					}
				}

				ConnectNodes = true;
				OnConnectionDraggedOut(GraphCanvas.MousePos());
				break;
			case GraphStateType.Drawing:
				ProcessSelection(e);
				GraphCanvas.ReleaseMouseCapture();
				GraphState = GraphStateType.None;
				break;
			case GraphStateType.DrawingGroup:
				ProcessDrawGroup();
				GraphCanvas.ReleaseMouseCapture();
				GraphState = GraphStateType.None;
				break;
			case GraphStateType.PushNode:
				DragArrangePoint = new Point();

				// A loop rather than a single Remove, so every copy of the drag rectangle is taken
				// off the canvas.
				while (GraphCanvas.Children.Contains(VerticalDragRect))
				{
					GraphCanvas.Children.Remove(VerticalDragRect);
				}

				GraphState = GraphStateType.None;
				break;
		}

		// Reset
		GraphState = GraphStateType.None;
		SelectionState = SelectionStateType.None;
		AppHost.Current.MainWindow.RefreshTransformTool(null);
		IsClickClick = false;

		// End Dragging Group
		if (Groups.Count >= 1)
		{
			foreach (GroupElement existingElement in Groups.Where(x => x.Group.Id == GraphCanvas.Group.Id))
			{
				existingElement.InBounds = false;
			}
		}
	}

	private void ProcessDrawGroup()
	{
		// The rectangle is collapsed before its bounds are read; the reads use the same rectangle
		// afterwards.
		SelectionRect.Collapse();

		double left = SelectionRect.Left();
		double top = SelectionRect.Top();
		double width = SelectionRect.Width();
		double height = SelectionRect.Height();

		Group parentGroup = AppHost.Current.ActiveGroup;

		// The new group is created with the active group's parent and gets its Id from the active
		// group. It is wired to the collapse and size handlers before being added to Groups.
		GroupElement element = new(parentGroup.Parent, LanguageManager.Instance.Graph.CommentGroup)
		{
			Id = parentGroup.GetNewId(),
			Position = new Float2((float)left, (float)top),
			Graph = this,
			Width = width,
			Height = height,
		};

		element.DataContext = parentGroup;
		GeneralHelper.SetCanvasPosition(element, element.Position.X, element.Position.Y);

		element.OnGroupCollapsed += GroupElement_OnGroupCollapsed;
		element.OnGroupUnCollapsed += GroupElement_OnGroupUnCollapsed;
		element.SizeChanged += GroupElement_OnSizeChanged;
		Groups.Add(element);

		element.IsSelected = true;
		OnSourceUpdated();
		IsDraggingSelectionRect = false;
		IsLeftMouseButtonDownOnWindow = false;
	}

	private void ProcessSelection(MouseButtonEventArgs e)
	{
		SelectedItems.Clear();
		Element element = SelectedItem;
		if (element != null)
		{
			element.IsSelected = false;
			SelectedItem = null;
		}

		ClearAllSelection();
		// raisedEvent makes sure OnSelectionChanged runs exactly once, whether or not a drag
		// rectangle was applied.
		bool raisedEvent = false;
		if (IsDraggingSelectionRect)
		{
			IsDraggingSelectionRect = false;
			ApplyDragSelectionRect();
			e.Handled = true;
			raisedEvent = true;
			OnSelectionChanged();
		}

		if (IsLeftMouseButtonDownOnWindow)
		{
			IsLeftMouseButtonDownOnWindow = false;

			GraphCanvas.ReleaseMouseCapture();

			e.Handled = true;
		}

		if (!raisedEvent)
		{
			SelectedItems.Clear();
			OnSelectionChanged();
		}

		IsDraggingSelectionRect = false;
		IsLeftMouseButtonDownOnWindow = false;
	}

	#endregion

	#region Node Management

	/// <summary>
	/// The wait cursor is restored in finally. Exceptions are logged and not rethrown, so a failed
	/// copy, paste or push leaves the graph as it stands.
	/// </summary>
	internal void DuplicateNode()
	{
		try
		{
			Mouse.OverrideCursor = Cursors.Wait;

			CopyNodes();
			PasteNodes(true);

			// Pushes the node elements that are selected after the paste.
			PushNodes(O.Graph.SelectedItems.Where(x => x is NodeElement).Cast<NodeElement>().ToList());
			AppHost.SetChanged(true);
		}
		catch (Exception ex)
		{
			Serilog.Log.Error(ex.Message, ex);
		}
		finally
		{
			Mouse.OverrideCursor = null;
		}
	}

	/// <summary>
	/// Each source in-port is matched by name, copied, then moved to the source's index, capped at
	/// the list's count. For example, index 3 with two remaining target ports inserts at 2.
	/// Unmatched ports are skipped, but i still advances so later ports keep their source index.
	/// </summary>
	internal Node CopyNode(Node source, Node target)
	{
		target.Name = source.Name;
		target.Notes = source.Notes;
		target.IsLocked = source.IsLocked;
		target.IsBypassed = source.IsBypassed;
		target.PreviewRender = source.PreviewRender;
		target.Base = source.Base;
		target.Hierarchy = source.Hierarchy;
		target.Flipped = source.Flipped;

		int i = 0;
		foreach (Port port in source.InPorts)
		{
			Port targetPort = target.InPorts.FirstOrDefault(x => x.Name == port.Name);
			if (targetPort != null)
			{
				targetPort.PortNode = target;
				targetPort = CopyPort(port, targetPort);
				target.InPorts.Remove(targetPort);
				target.InPorts.Insert(Math.Min(i, target.InPorts.Count), targetPort);
			}

			i += 1;
		}
		
		return target;
	}

	internal Port CopyPort(Port source, Port target)
	{
		// A connection is copied only when the source has one; otherwise the target keeps its own.
		if (source.Connection != null)
		{
			target.Connection = CopyConnection(source.Connection);
		}

		target.AllowsConnections = source.AllowsConnections;
		target.Name = source.Name;
		target.IsExposed = source.IsExposed;
		// Called after the name and flags are set, so the constraint is applied to the copied
		// values.
		target.ApplyTypeConstraint();

		return target;
	}

	internal Connection CopyConnection(Connection con)
	{
		// Each end of the connection is rebuilt through the single-argument CopyPort; a null end
		// stays null.
		Connection targetCon = new();
		targetCon.FromPort = con.FromPort != null ? (OutputPort)CopyPort(con.FromPort) : null;
		targetCon.ToPort = con.ToPort != null ? (InputPort)CopyPort(con.ToPort) : null;
		return targetCon;
	}

	internal Port CopyPort(Port port)
	{
		// The new port shares the original's PortNode but gets no Connection, so copying a
		// connection never recurses further.
		var newPort = new InputPort(port.Name);
		newPort.PortNode = port.PortNode;
		newPort.AllowsConnections = port.AllowsConnections;
		newPort.IsExposed = port.IsExposed;
		return newPort;
	}

	internal void DeleteNode()
	{
		ExecuteDelete();
	}

	#endregion
}
