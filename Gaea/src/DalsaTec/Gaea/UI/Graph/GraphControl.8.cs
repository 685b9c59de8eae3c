/*
 * Mouse-move handling for the graph canvas, plus a downstream walk over node connections and a
 * selection-count update. Each MouseMove_ handler covers one interaction: drawing a connection
 * line, dragging elements, panning the viewport, drawing a selection rectangle or pushing elements
 * sideways. Each one delegates to a helper that moves elements on the canvas and then redraws only
 * the connections listed in AffectedConnections. The handlers rely on shared fields that are set
 * when the gesture begins, such as RelativePos, OrigMouseDownPoint, DragArrangePoint,
 * ManipulationStartPosition and FromPort. Connection drawing rebuilds the line on every move and
 * hit-tests the canvas around the line's head to find a port to snap to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Graph
{
    public sealed partial class GraphControl : Control
    {
        /// <summary>
        /// Collects the nodes reached by following Out-to-In connections from node, recursing
        /// depth-first into each child. Results accumulate in the shared _nodes field, which is not
        /// cleared here, so repeated calls keep earlier entries and the recursive call's return
        /// value is ignored. A branch stops when it reaches the first selected NodeElement, because
        /// First requires at least one NodeElement in SelectedItems. That early return only ends
        /// the current recursion level.
        /// </summary>
        public Node[] GetChildren(Node node)
        {
            var cons = Connections.Where(x => x.Connection.GetConnectedSlot(Order.Out).GetNode() == node).ToArray();
            for(int i = 0;i < cons.Length;i++)
            {
                ConnectionElement con = cons[i];
                // A null entry ends the walk at this level and returns whatever has been gathered
                // so far.
                if (con == null)
                { 
                    return _nodes.ToArray();
                }
                var child = con.Connection.GetConnectedSlot(Order.In).GetNode();
                _nodes.Add(child);
                int id = EngineHelpers.GetId(child);
                if(id == SelectedItems.First(item => item is NodeElement).Id)
                {
                    return _nodes.ToArray();
                }
                GetChildren(child);
            }
            return _nodes.ToArray();
        }

        /// <summary>
        /// Maps the selection count to a state: two or more gives Multiple and one gives Single.
        /// Zero keeps the current SelectionState, so emptying the selection does not change it
        /// here.
        /// </summary>
        private void SetSelectionState()
        {
            SelectionState = SelectedItems.Count switch
            {
                > 1 => SelectionStateType.Multiple,
                1 => SelectionStateType.Single,
                _ => SelectionState
            }; 
        }
        #region Connection Line Management

        internal void MouseMove_Connecting(object sender, MouseEventArgs e)
        {
            // Ignores moves outside the Connecting state so the line is only rebuilt while a
            // connection is being drawn.
            if (GraphState != GraphStateType.Connecting)
            {
                return;
            }

            // The viewport rectangle is refreshed before the line is rebuilt so the new line uses
            // the current view.
            ViewportRect = GetViewportFrustum();
            UpdateConnectionLine(e);
        }
        #endregion Connection Line Management END

        #region Element Related Position Updating

        private void MouseMove_Dragging(object sender, MouseEventArgs e)
        {
            var currentDragMousePosition = e.GetPosition(this);

            // Check if was clicked
            if (currentDragMousePosition.Equals(rawMouseDownPoint))
            {
                return;
            }

            // check before creating new undo entry
            if (dragUndoRecorded == false && ElementBeingDragged != null)
            {
                // The element's name is passed to Dragged: the node name for nodes, the group name
                // for groups, and an empty string for anything else.
                switch (ElementBeingDragged)
                {
                    case not null  when ElementBeingDragged is NodeElement ne2:
                    {
                        ne2.Dragged(ne2.Node.Name);
                        break;
                    }
                    case not null  when ElementBeingDragged is GroupElement tag:
                    {
                        tag.Dragged(tag.Group.Name);
                        break;
                    }
                    default:
                    {
                        ElementBeingDragged.Dragged(string.Empty);
                        break;
                    }
                }

                // Stays set for later moves so Dragged runs once per drag instead of on every
                // mouse event.
                dragUndoRecorded = true;
            }

            HandleElementDrag(e);

            HandleAutoPanning(currentDragMousePosition);
        }

        #endregion  Element Related Position Updating END

        #region VIEWPORT

        private void MouseMove_Panning(object sender, MouseEventArgs e)
        {
            // Dispatcher processing is suspended until the method returns, when the using
            // declaration disposes the handle.
            using var dispatcher = Dispatcher.DisableProcessing();

            // Get current position on screen relative to the Window that is hosting our application
            CurrentMousePosition = e.GetPosition(this);

            // Determine Deltas
            var mouseDeltaPos = CurrentMousePosition - PreviousMousePosition;

            // Update the viewport location based on the change in mouse position
            ViewportLocation = ViewportLocation - mouseDeltaPos / ViewportZoom;

            // To avoid endless panning, store the current mouse position once we have updated our mouse position
            PreviousMousePosition = CurrentMousePosition;

            // Movement is accumulated and reset to zero once its squared length exceeds 1. For
            // example, a move of (1,1) gives a squared length of 2, so it resets at once.
            lastDelta = lastDelta + mouseDeltaPos;

            if (lastDelta.LengthSquared > 1)
            {
                lastDelta = new Vector(0, 0);
            }

            // Update the viewport transform
            ApplyTransform();
        }


        #endregion END

        #region Draw Rect Stuff

        private void MouseMove_DrawRect(object sender, MouseEventArgs e)
        {
            // DragSelectionRect requires mouse to physically move, not go passively over
            ProcessSelectionRect(e);
        }

        #endregion End

        #region Push Elements Stuff

        private void MouseMove_Push(object sender, MouseEventArgs e)
        {
            PushElements(e);
        }

        #endregion Push Elements Stuff

        /// <summary>
        /// Hit-test callback that records every visual hit in HitResultsList without stopping the
        /// enumeration.
        /// </summary>
        public HitTestResultBehavior MyHitTestResult(HitTestResult result)
        {
            // Add the hit test result to the list that will be processed after the enumeration.
            HitResultsList.Add(result.VisualHit);

            // Set the behavior to return visuals at all z-order levels.
            return HitTestResultBehavior.Continue;
        }

        #region Element Related

        /// <summary>
        /// Moves each selected element that is neither locked nor of type Note to the mouse
        /// position in canvas space, minus that element's stored grab offset. For example, with the
        /// mouse at (300,200) and RelativePos (20,10), the element goes to (280,190). Group
        /// highlight states are recomputed for every moved element, so when several are selected
        /// the last one processed decides each group's state. Snapping is applied after the raw
        /// placement, and connections are redrawn once after the loop.
        /// </summary>
        private void HandleElementDrag(MouseEventArgs e)
        {
            Float2 pos_ = new Float2();

            foreach (var item in SelectedItems)
            {
                if (item.Locked != true && item.Type != ElementType.Note)
                {
                    var dragMousePosition = ReturnPoint(e.GetPosition(this));

                    // update gui display position
                    pos.X = (float)(dragMousePosition.X - RelativePos[item.Id].X);
                    pos.Y = (float)(dragMousePosition.Y - RelativePos[item.Id].Y);

                    pos_ = pos.ToFloat2();

                    // update canvas
                    GeneralHelper.SetCanvasPosition(item, pos_);
                    item.Position = pos_;

                    var ele = item;

                    if (ele is NodeElement ne)
                    {
                        // reset node associations
                        if (Groups.Count > 0)
                        {
                            foreach (var existinggroup in Groups)
                            {
                                // The group bounds are grown by 24 in each direction so that a
                                // drop close to the edge still counts as inside.
                                var groupcheck_ = existinggroup.GetBoundingBox(24, 24);

                                // The test uses the mouse position, not the element's bounds.
                                // Entering a different group marks it Adding, staying in the
                                // current group keeps it Normal, and leaving the current group
                                // marks it Removing.
                                if (groupcheck_.Contains(e.GetPosition(GraphCanvas)))
                                {
                                    if (ne.Node.Group != existinggroup.Id)
                                    {
                                        existinggroup.State = GroupState.Adding;
                                        hadGroupActivity = true;
                                    }
                                    else
                                    {
                                        existinggroup.State = GroupState.Normal;
                                    }
                                }
                                else if (ne.Node.Group == existinggroup.Id)
                                {
                                    existinggroup.State = GroupState.Removing;
                                    hadGroupActivity = true;
                                }
                                else
                                {
                                    existinggroup.State = GroupState.Normal;
                                }
                            }
                        }
                    }
                    else if (ele is NoteElement some)
                    {
                        // reset note associations
                        if (Groups.Count > 0)
                        {
                            foreach (var existinggroup in Groups)
                            {
                                var groupcheck_ = existinggroup.GetBoundingBox(24, 24);

                                if (groupcheck_.Contains(e.GetPosition(GraphCanvas)))
                                {
                                    if (some.Note.RegionId != existinggroup.Id)
                                    {
                                        existinggroup.State = GroupState.Adding;
                                        hadGroupActivity = true;
                                    }
                                    else
                                    {
                                        existinggroup.State = GroupState.Normal;
                                    }
                                }
                                else if (some.Note.RegionId == existinggroup.Id)
                                {
                                    existinggroup.State = GroupState.Removing;
                                    hadGroupActivity = true;
                                }
                                else
                                {
                                    existinggroup.State = GroupState.Normal;
                                }
                            }
                        }
                    }

                    // Grid snapping adjusts pos, so the canvas position and Position are set again
                    // from it.
                    if (SnapToGrid == true)
                    {
                        SnapElementToGrid(item);
                        pos_ = pos.ToFloat2();

                        // Update canvas
                        GeneralHelper.SetCanvasPosition(item, pos_);
                        item.Position = pos_;
                    }
                    // Shape snapping applies only to the primary SelectedItem. This keeps the
                    // other selected elements from snapping on their own and losing their
                    // arrangement.
                    if (SnapToItems == true && ReferenceEquals(item, SelectedItem))
                    {
                        SnapToOtherShapes(item);
                        pos_ = pos.ToFloat2();

                        // Update canvas
                        GeneralHelper.SetCanvasPosition(item, pos_);
                        item.Position = pos_;
                    }

                    // update internally Gaea.UI.Graph space
                    item.UpdatePosition();
                }
            }

            //Update Gui Stuff
            UpdatePortGraphics(true);

            // Only redraw the connections that are affected
            RedrawConnections(AffectedConnections.ToList(), true);
        }

        /// <summary>
        /// Shifts every element in DragArrangeList horizontally by the mouse movement since the
        /// last event. For example, with X = 100, DragArrangePoint.X = 400 and the mouse at 410,
        /// newX is 100 - (400 - 410) = 110. Y is never changed.
        /// </summary>
        private void PushElements(MouseEventArgs e)
        {
            Point dragMousePosition = ReturnPoint(e.GetPosition(this));
            List<GroupElement> groupMembers = new();

            // The first pass finds the groups being pushed so that their member nodes can be
            // skipped in the second pass.
            foreach (Element element in DragArrangeList)
            {
                if (element is not GroupElement tag)
                {
                    continue;
                }

                groupMembers.Add(tag);
            }

            foreach (Element ele in DragArrangeList)
            {
                GroupElement group = null;

                if (ele is GroupElement ge)
                {
                    group = ge;
                    // Stores the position before the move and gathers the group's movable contents
                    // before the group is shifted.
                    group.previousPosition = group.Position;
                    group.GetMovables();
                }

                if (ele is NodeElement ne)
                {
                    // A node inside a pushed group is skipped, because UpdateChildrenPosition
                    // moves it along with its group and moving it again here would shift it twice.
                    if (groupMembers.Any(x => x.Group._nodes.Contains(ne.Id)))
                    {
                        continue;
                    }

                    // Connections on either end of the node are added once each, so the redraw
                    // below covers them.
                    foreach (var con in Connections)
                    {
                        if (con.Connection.GetConnectedSlot(Order.Out).GetNode() == ne.Node ||
                            EngineHelpers.GetId(con.Connection.GetConnectedSlot(Order.In).GetNode()) == ne.Id)
                        {
                            if (AffectedConnections.Contains(con) == false)
                            {
                                AffectedConnections.Add(con);
                            }
                        }
                    }
                }

                Float2 listpos = ele.Position;
                double newX = listpos.X - (DragArrangePoint.X - dragMousePosition.X);
                Canvas.SetLeft(ele, newX);
                ele.Position = new Float2((float)newX, ele.Position.Y);

                ele.UpdatePosition();

                // Scope Restriction
                if (group != null)
                {
                    group.Group.SetPosition(ele.Position);
                    group.UpdateChildrenPosition();
                }
                // The guide rectangle widens with the distance dragged from the original
                // mouse-down point and never goes below 24.
                VerticalDragRect.Width = Math.Max(24, dragMousePosition.X - mouseDownPoint.X);
            }

            // Only redraw the connections that are affected
            RedrawConnections(AffectedConnections.ToList(), true);
            // Saving the current point turns the next event's shift into an incremental delta
            // rather than a total from the start.
            DragArrangePoint = dragMousePosition;
        }

        /// <summary>
        /// Until the pointer has moved more than DragThreshold from OrigMouseDownPoint while the
        /// left button is down, nothing is drawn but the event is still marked handled. After that,
        /// each move resizes the rectangle from the original point to the current canvas-space
        /// point.
        /// </summary>
        private void ProcessSelectionRect(MouseEventArgs e)
        {
            // Processes an attempt to drag a selection rect around the canvas
            if (IsDraggingSelectionRect == false)
            {
                // Check if mouse button is down
                if (IsLeftMouseButtonDownOnWindow == true)
                {
                    var dragMousePosition = e.GetPosition(this);
                    Vector dragDelta = dragMousePosition - OrigMouseDownPoint;

                    if ((dragDelta.Length) > DragThreshold)
                    {
                        // Dragging a selection rect has officially been initiated
                        IsDraggingSelectionRect = true;

                        // Add a item to UIElements that draws the selection rectangle
                        InitDragSelectionRect();
                    }

                    e.Handled = true;
                }
            }
            else
            {
                // Update the drag selection rect while the user is dragging the mouse
                var dragMousePosition = ReturnPoint(e.GetPosition(this));

                // Update the dimensions of the drag selection rect while the user is dragging the mouse
                UpdateDragSelectionRect(OrigMouseDownPoint, dragMousePosition);

                e.Handled = true;
            }
        }
        #endregion Element Related END

        #region Connection Lines

        /// <summary>
        /// Replaces the preview connection on every move instead of updating it in place. The old
        /// line is removed, a new unconnected ConnectionElement is built from the drag start to the
        /// mouse, and it is added back after snapping has run.
        /// </summary>
        internal void UpdateConnectionLine(MouseEventArgs e)
        {
            Point headPos = new();

            // Remove connection line first
            if (GraphCanvas.Children.Contains(ConnectionLine))
            {
                GraphCanvas.Children.Remove(ConnectionLine);
            }

            // The start point is offset 8 to the right of ManipulationStartPosition, and the end
            // follows the mouse in canvas space.
            ConnectionLine = new ConnectionElement
            {
                Path = Guid.Empty,
                ConnectionType = ConnectionType.GoesTo,
                StartPoint = new Point(ManipulationStartPosition.X + 8, ManipulationStartPosition.Y),
                EndPoint = ReturnPoint(e.GetPosition(this)),
                Uuid = Guid.NewGuid().ToString(),
                IdPauseProcessor = false,
                Connection = Connection.DefaultToFalse()
            };
            // Clears the hover flags left by the previous move so that only the port found by this
            // move's hit test is highlighted.
            if (null != snapPort)
            {
                snapPort.IsSnappingHover = false;
            }

            if (sp != null)
            {

                sp.IsSnappingHover = false;
            }

            snapPort = null;
            sp = null;

            Panel.SetZIndex(ConnectionLine, 176);
            GeneralHelper.SetCanvasPosition(ConnectionLine, ConnectionLine.StartPoint.X, ConnectionLine.StartPoint.Y);
            ConnectionLine.IsConnectionInitialized = true;

            headPos = ReturnPoint(e.GetPosition(this));

            if (FromPort != null)
            {
                // When the drag starts from an input port, the head used for snapping is moved 48
                // to the left.
                headPos = FromPort.Port.IsInput() ? new Point(headPos.X - 48, headPos.Y) : new Point(headPos.X, headPos.Y);
            }

            // Attach head to port if hovering over
            if (User.Options.SnapToPorts)
            {
                HandleSnapToPorts(headPos);
            }

            // update GUI
            GraphCanvas.Children.Add(ConnectionLine);
        }

        /// <summary>
        /// Check which port we are hovering over
        /// </summary>
        private void HandleSnapToPorts(Point currentPoint)
        {
            // Without a FromPort the hit box starts at x = 24.
            var xPos = 24.0;
            var ptX = currentPoint.X;

            if (this.FromPort != null)
            {
                // When PortType is 1 the hit box is placed 48 left of the point, otherwise 49 to
                // the right.
                xPos = FromPort.Port.GetProperty<int>(EngineProperties.PortType) == 1 ? ptX - 48 : ptX + 49;
            }

            // Create a rectangular hit test geometry 
            var myHitTestGeometry = new RectangleGeometry(new Rect(xPos, currentPoint.Y - (snapHitboxSize / 10), snapHitboxSize / 10, snapHitboxSize / 8));
            // The hit box spans snapHitboxSize/10 in width and snapHitboxSize/8 in height, and its
            // top sits snapHitboxSize/10 above the point. For example, a size of 80 gives an 8 by
            // 10 box whose top is 8 above the head.
            try
            {
                VisualTreeHelper.HitTest(this.GraphCanvas, HitTestFilter, HitTestResult, new GeometryHitTestParameters(myHitTestGeometry));
            }
            catch (NullReferenceException exception)
            {
                // A NullReferenceException during the hit test is logged and swallowed, so the
                // mouse move goes on without snapping.
                Logger.Info(exception);
            }
        }
        /// <summary>
        /// Filter that prunes nothing, so the hit test descends into every visual on the canvas.
        /// </summary>
        private static HitTestFilterBehavior HitTestFilter(DependencyObject potentialHitTestTarget)
        {
            return HitTestFilterBehavior.Continue;
        }
        #endregion Connection Lines END
    }
}
