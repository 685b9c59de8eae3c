/*
 * Holds the graph editor's interaction state and its connection handling. Mouse events go to the
 * current Action, which ChangeAction swaps out while setting GraphState to match. New connections
 * go through CreateConnection, which needs FromNode, FromPort, ToNode and ToPort to be set first
 * and clears them afterwards. Drawing goes through RedrawConnections, which takes an explicit list
 * or picks connections near the viewport, falling back to all of them. It sends connections that
 * touch groups through ProcessGroupConnections, which moves their end points onto collapsed group
 * boxes. Refresh and RefreshAll queue redraws on the dispatcher at Render priority instead of
 * drawing at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Serilog;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Interactions;
using Action = DalsaTec.Gaea.Controls.Interactions.Action;
using Canvas = System.Windows.Controls.Canvas;
using Control = System.Windows.Controls.Control;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea
{
    public sealed partial class GraphControl : Control
    {
        #region Fields & Properties

        internal bool IsRenaming { get; set; }
        public PortElement SnappedPort { get; set; }

        /// <summary>
        /// Backs SelectedItem and SelectedCount; HandleRightClick reads its All, Nodes and Current
        /// members to choose which menu to open.
        /// </summary>
        internal Selection Selection { get; set; }

        /// <summary>
        /// The interaction that currently receives mouse input. ChangeAction replaces it, and
        /// OnMouseDown, OnMouseMove and OnMouseUp drive it.
        /// </summary>
        internal Action Action { get; set; }

        public Canvas GraphCanvas { get; set; }

        public Canvas GraphOverlay { get; set; }

        public Canvas GraphOverlayData { get; set; }

        public bool ShowGraphOverlay { get; set; }

        public bool ShowGraphOverlayData { get; set; }

        public bool DeveloperMode { get; set; }

        public SnapToItemMode SnapToItemMode { get; set; }

        private Canvas Viewport { get; set; }

        internal List<Element> Elements { get; set; }

        /// <summary>
        /// Node elements keyed by an int; Nodes and RefreshAll enumerate its values.
        /// </summary>
        public Dictionary<int, NodeElement> Source { get; set; }

        /// <summary>The nodes the graph shows.</summary>
        internal Node[] Nodes => Source.Values.Select(x => x.Node).ToArray();

        internal List<GroupElement> Groups { get; set; }

        public List<NoteElement> Notes { get; set; }

        /// <summary>
        /// Every connection element the graph knows of. RedrawConnections falls back to this list,
        /// and RemoveExistingConnections removes entries from it.
        /// </summary>
        public List<ConnectionElement> Connections { get; set; }

        public Element SelectedItem
        {
            get { return Selection.Current; }
        }

        public int SelectedCount
        {
            get { return Selection.All.Count; }
        }

        public Element PreviousElement { get; set; }

        public enum SelectionKeyType
        {
            SelectNone,
            SelectAll,
            SelectInvert,
        }

        public enum SelectionStateType
        {
            Idle,
            Selecting,
            Editing,
            Renaming,
            Connecting
        }

        /// <summary>
        /// Set by ChangeAction according to the chosen action type; CreateConnection resets it to
        /// Normal once a link is made.
        /// </summary>
        public enum GraphStateType
        {
            Normal,
            Selecting,
            Panning,
            ElementDragging,
            Connecting,
            DragArrange,
        }

        public SelectionKeyType SelectionKey { get; set; }

        public SelectionStateType SelectionState { get; set; }

        /// <summary>
        /// Connections gathered for later updates. UpdateAffectedConnections adds to it without
        /// duplicates, RemoveExistingConnections drops removed ones, and RefreshAll refills it with
        /// every connection.
        /// </summary>
        public List<ConnectionElement> AffectedConnections { get; set; }

        /// <summary>
        /// Scratch state for ProcessGroupConnections: the group matched by a connection's Group id,
        /// reset to null at the start of each call.
        /// </summary>
        public GroupElement AffectedGroupElement { get; set; }

        /// <summary>
        /// Scratch state for ProcessGroupConnections: the group matched by a connection's Group2
        /// id, reset to null at the start of each call.
        /// </summary>
        public GroupElement AffectedGroupElement2 { get; set; }

        public GraphStateType GraphState { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Setting through this property also updates GridUnitHalf, so 20 gives 10. A SetValue on
        /// GridUnitProperty made elsewhere bypasses this setter and leaves GridUnitHalf unchanged.
        /// </summary>
        public double GridUnit
        {
            get { return (double) GetValue(GridUnitProperty); }
            set
            {
                GridUnitHalf = value / 2;
                SetValue(GridUnitProperty, value);
            }
        }

        public double GridUnitHalf { get; set; }

        /// <summary>The grid the graph snaps to, which region editing snaps to as well.</summary>
        internal static double SnapGridSize => O.Graph.GridUnit;

        public double CanvasExtents
        {
            get { return (double) GetValue(CanvasExtentsProperty); }
            set { SetValue(CanvasExtentsProperty, value); }
        }

        public bool ShowGrid
        {
            get { return (bool) GetValue(ShowGridProperty); }
            set { SetValue(ShowGridProperty, value); }
        }

        public bool SnapToGrid
        {
            get { return (bool) GetValue(SnapToGridProperty); }
            set { SetValue(SnapToGridProperty, value); }
        }

        public bool SnapToItems
        {
            get { return (bool) GetValue(SnapToItemsProperty); }
            set { SetValue(SnapToItemsProperty, value); }
        }

        /// <summary>
        /// Half of CanvasExtents, so an extent of 52000 gives 26000.
        /// </summary>
        internal double CenterPoint
        {
            get { return CanvasExtents / 2; }
        }

        internal double StartPoint
        {
            get { return 26000d; }
        }

        public bool IsConnectionMuted { get; set; }

        #endregion

        /// <summary>
        /// Relays the Selection's change notification as this control's own SelectionChanged event,
        /// with the control as sender.
        /// </summary>
        private void Selection_SelectionChanged(object sender)
        {
            SelectionChanged?.Invoke(this);
        }

        /// <summary>
        /// Builds new selection and vertical drag rectangles from theme resources. The selection
        /// brushes use TryFindResource and come out null when a key is missing, while the drag
        /// rectangle uses FindResource, which throws on a missing key.
        /// </summary>
        private void RecreateInteractionRectangles()
        {
            SelectionRect = new Rectangle
            {
                Stroke = TryFindResource("SelectionBrush") as SolidColorBrush,
                Fill = TryFindResource("SelectionBg") as SolidColorBrush,
                Visibility = Visibility.Collapsed,
            };

            VerticalDragRect = new Rectangle
            {
                Width = 0,
                Opacity = 0.75,
                StrokeThickness = 1,
                Fill = FindResource("Accent-Transparent-Purple") as SolidColorBrush,
                Stroke = FindResource("Accent-Purple") as SolidColorBrush,
            };
            // By z-index within their panel, the drag rectangle sits behind its siblings and the
            // selection rectangle above nearly all of them.
            Panel.SetZIndex(VerticalDragRect, -1);
            Panel.SetZIndex(SelectionRect, 9999);
        }

        /// <summary>
        /// Closing the search popup discards any pending dashed connection line.
        /// </summary>
        private void SearchX_Closed(object sender, RoutedEventArgs e)
        {
            RemoveConnectionVisual();
        }

        private void GlobalMouseUp(object sender, MouseButtonEventArgs e)
        {
            EndSelectionRect();
        }

        /// <summary>
        /// Every button press goes to the current Action, with the position passed through
        /// ReturnPoint. Marking the event handled stops it from routing further.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Action.MouseDown(ReturnPoint(e.GetPosition(this)), e.ChangedButton);
            e.Handled = true;
        }

        /// <summary>
        /// Moves are forwarded only while the action is active and the left or middle button is
        /// held, so hover moves and right-button drags are ignored here.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!Action.IsActive) return;
            if (e.LeftButton != MouseButtonState.Pressed && e.MiddleButton != MouseButtonState.Pressed) return;
            Action.MouseMove(ReturnPoint(e.GetPosition(this)));
            UpdateVisualHit();
        }

        /// <summary>
        /// Ends any selection rectangle before the action sees the release, then refreshes the hit
        /// visuals.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            EndSelectionRect();
            Action.MouseUp(ReturnPoint(e.GetPosition(this)));
            UpdateVisualHit();
        }

        /// <summary>
        /// Creates a fresh action for the requested type and sets GraphState to match; an unlisted
        /// type reuses the current Action. Each result accepts right and middle buttons and is
        /// bound to this control before it replaces Action. With mouseDown set, the new action
        /// receives a press at startingPoint at once, which lets a caller hand over a drag already
        /// in progress.
        /// </summary>
        public Action ChangeAction(Actions type, bool mouseDown = false, bool setActive = false, Point startingPoint = default,
            MouseButton button = MouseButton.Left)
        {
            Action action;

            switch (type)
            {
                case Actions.Select:
                    action = new SelectAction();
                    GraphState = GraphStateType.Selecting;
                    break;
                case Actions.Move:
                    action = new MoveAction();
                    GraphState = GraphStateType.ElementDragging;
                    break;
                case Actions.Pan:
                    action = new PanAction();
                    GraphState = GraphStateType.Panning;
                    break;
                case Actions.Connect:
                    action = new ConnectAction();
                    GraphState = GraphStateType.Connecting;
                    break;
                case Actions.DragArrange:
                    action = new DragArrangeAction();
                    GraphState = GraphStateType.DragArrange;
                    break;
                case Actions.StackMoveAction:
                    action = new StackMoveAction();
                    GraphState = GraphStateType.ElementDragging;
                    break;
                case Actions.PickNode:
                    action = new PickNodeAction();
                    GraphState = GraphStateType.Selecting;
                    break;
                case Actions.PickPort:
                    action = new PickPortAction();
                    GraphState = GraphStateType.Selecting;
                    break;
                default:
                    action = Action;
                    break;
            }

            // The previous action is dropped without being notified, and only setActive decides
            // whether the new one starts active.
            action.IsActive = setActive;
            action.AllowRMB = true;
            action.AllowMMB = true;
            action.Parent = this;
            // A default (0,0) point counts as unset, so a real start at the origin leaves
            // MouseStart as the action already had it.
            if (startingPoint != default)
            {
                action.MouseStart = startingPoint;
            }
            Action = action;
            if (mouseDown)
            {
                Action.MouseDown(startingPoint, button);
            }

            return action;
        }

        /// <summary>
        /// Picks one menu by priority. It opens the connection menu when the selection holds only
        /// connections and the mouse is over one of them. Failing that, it opens the node menu when
        /// any node is selected, then a selected note's own context menu, and otherwise node
        /// search.
        /// </summary>
        internal void HandleRightClick()
        {
            if (Selection.All.Count > 0)
            {
                // All() is true on an empty list, so the outer count check keeps an empty
                // selection from passing this test.
                if (Selection.All.All(x => x.Type == ElementType.Connection))
                {
                    if (Selection.All.Any(x => x.IsMouseOver))
                    {
                        PrepareConnectionMenu();
                        _ctxConnection.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                        _ctxConnection.IsOpen = true;
                        return;
                    }
                }
            }

            if (Selection.Nodes.Count >= 1)
            {
                RefreshNodeMenu();
                _ctxNodeMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                _ctxNodeMenu.IsOpen = true;
                return;
            }

            if (Selection.Current is NoteElement note)
            {
                // A note without a context menu still returns here, so node search does not open.
                note.ContextMenu?.IsOpen = true;
                return;
            }

            ShowNodeSearch();
        }

        /// <summary>
        /// Saves the current zoom and viewport location on the tab whose Index equals the active
        /// graph index. It marks the terrain dirty even when no tab matched and clears the global
        /// cursor override.
        /// </summary>
        internal void GraphPanCompleted()
        {
            var graphTab = State.Terrain.GraphTabs.FirstOrDefault(x => x.Index == State.Terrain.ActiveNodeGraphIndex);
            if (graphTab != null)
            {
                graphTab.ZoomFactor = ViewportZoom;
                graphTab.ViewportLocation = WPF.ToFloat2(ViewportLocation);
            }

            State.Terrain.SetDirty();
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Losing capture ends the selection rectangle and deactivates the action, so OnMouseMove
        /// ignores later moves.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            EndSelectionRect();
            Action.IsActive = false;
        }

        /// <summary>
        /// Replaces any previous preview line with a new dashed Line on the graph canvas, layered
        /// above most other children, and returns it for the caller to position.
        /// </summary>
        internal Line PrepareConnectionVisual()
        {
            RemoveConnectionVisual();
            Visual = new Line();
            Panel.SetZIndex(Visual, 9999);
            GraphCanvas.Children.Add(Visual);
            SetConnectionDotted();
            return Visual;
        }

        internal void SetConnectionDotted()
        {
            Visual.StrokeThickness = 1.5;
            Visual.Stroke = (Brush) FindResource("Accent-Primary");
            // WPF dash lengths are multiples of the stroke thickness, so at 1.5 this draws 3-unit
            // dashes with 4.5-unit gaps.
            Visual.StrokeDashArray = new DoubleCollection(new List<double> {2, 3});
        }

        /// <summary>
        /// Switches the preview to a thicker solid line. Both styling methods need Visual to exist
        /// already, as created by PrepareConnectionVisual.
        /// </summary>
        internal void SetConnectionSolid()
        {
            Visual.StrokeThickness = 2;
            Visual.Stroke = new SolidColorBrush(Colors.DodgerBlue);
            Visual.StrokeDashArray = null;
        }

        internal void RemoveConnectionVisual()
        {
            if(GraphCanvas.Children.Contains(Visual)) GraphCanvas.Children.Remove(Visual);
        }

        /// <summary>
        /// Records the port's parent node and the port itself as the connection source before
        /// showing the ports menu for ne, so a later CreateConnection has a source to use.
        /// </summary>
        internal void HandleNodePortsMenu(NodeElement ne, PortElement fromPort)
        {
            FromNode = fromPort.ParentNode;
            FromPort = fromPort;
            ShowPortsMenu(ne);
        }

        /// <summary>
        /// Acts only when the target port is primary and the target node is not a Resource, and
        /// leaves a Locked target output alone. A Direct override on the source node or a Direct
        /// intent on the source port forces Direct on the target. Otherwise the target copies the
        /// source node's override, replacing whatever override it had.
        /// </summary>
        private void ConveyRenderIntent()
        {
            if (ToPort.IsPrimary() && ToNode.Node.Metadata.Classification != Classification.Resource)
            {
                if (ToNode.Node.Out.RenderIntent == RenderIntent.Locked) return;

                //downstream node overrode renderintent
                if (FromNode.Node.RenderIntentOverride == RenderIntent.Direct ||
                    FromPort.Port.RenderIntent == RenderIntent.Direct)
                {
                    ToNode.Node.RenderIntentOverride = RenderIntent.Direct;
                    return;
                }

                //if upstream node overrode renderintent, match it
                ToNode.Node.RenderIntentOverride = FromNode.Node.RenderIntentOverride;
            }
        }

        /// <summary>
        /// Links the stored FromNode/FromPort to ToNode/ToPort, gathers the connections that touch
        /// the target node, and removes both the dragged line and the preview line. It then clears
        /// the stored references and returns to Normal, queuing the redraw at Render priority so it
        /// runs after the current input handling.
        /// </summary>
        public void CreateConnection(bool userInitiated = false)
        {
            CreateConnection(FromNode, FromPort, ToNode, ToPort, userInitiated);

            UpdateAffectedConnections();

            GraphCanvas.Children.Remove(ConnectionLine);
            RemoveConnectionVisual();

            IsAddingNode = true;
            IsAddingNode = false;
            // Has to come after UpdateAffectedConnections, which reads the ToNode and FromNode
            // fields that this nulls.
            ClearConnectionReferences();
            GraphState = GraphStateType.Normal;
            Dispatcher.BeginInvoke(DispatcherPriority.Render,
                new System.Action(RedrawConnections));
        }

        /// <summary>
        /// Adds each connection whose target node id or parent id equals ToNode's id, skipping any
        /// already listed; does nothing unless both end nodes are set.
        /// </summary>
        private void UpdateAffectedConnections()
        {
            if (ToNode == null || FromNode == null)
            {
                return;
            }

            foreach (var element in Connections)
            {
                if (element.Connection.TargetNodeId() == ToNode.Id || element.Connection.ParentId() == ToNode.Id)
                {
                    if (!AffectedConnections.Contains(element))
                    {
                        AffectedConnections.Add(element);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a port linked to itself, an in/out pairing in either direction between ports of
        /// one node, and output-to-output links. Everything else passes, including input-to-input.
        /// </summary>
        private bool IsConnectionValid()
        {
            if (FromPort == ToPort) return false;

            //if the two ports to connect are the same node and from port is an input, don't allow
            if (FromNode == ToNode)
            {
                if (FromPort.Port.Type.HasFlag(PortType.In) && ToPort.Port.Type.HasFlag(PortType.Out)) return false;
            }

            //if the two ports to connect are the same node and from port is an output, don't allow
            if (FromNode == ToNode)
            {
                if (FromPort.Port.Type.HasFlag(PortType.Out) && ToPort.Port.Type.HasFlag(PortType.In)) return false;
            }

            //don't allow outputs to connect to other outputs
            if (FromPort != null && ToPort != null && FromPort.Port.Type.HasFlag(PortType.Out) && ToPort.Port.Type.HasFlag(PortType.Out)) return false;

            return true;
        }

        /// <summary>
        /// Joins two outputs by adding a Combine node, wiring fromPort into its input 0 and toPort
        /// into its input 1. The engine state is set to Loading during the edits and restored
        /// afterwards, and the new node ends up selected.
        /// </summary>
        public void CombineOutPorts(NodeElement fromNode, PortElement fromPort, NodeElement toNode, PortElement toPort, bool userInitiated = true)
        {
            var engineState = State.Engine;
            State.Engine = EngineState.Loading;

            // Puts the Combine node right of the rightmost node, offset by 1.5 widths of fromNode,
            // halfway between the two vertically. For nodes at (100,50) and (300,250) with width
            // 120, height is 200, yy is 150 and x is 300+180=480.
            var xx = Math.Max(fromNode.Position.X, toNode.Position.X);
            var height = Math.Abs(Math.Min(fromNode.Position.Y, toNode.Position.Y) -
                                  Math.Max(fromNode.Position.Y, toNode.Position.Y));
            var yy = Math.Min(fromNode.Position.Y, toNode.Position.Y) + height / 2;
            var withOffset = new Float2((float) (xx + fromNode.ActualWidth * 1.5), yy);

            var combine = AddNode(typeof(Combine), new Float2(withOffset.X, withOffset.Y), true);

            // ToPort follows the input being wired, so after the second link it is input 1.
            // ConveyRenderIntent reads that value together with the FromNode and FromPort fields.
            ToPort = combine.InPort(0);

            CreateConnection(fromNode, fromPort, combine, combine.InPort(0), userInitiated);

            ToPort = combine.InPort(1);

            CreateConnection(toNode, toPort, combine, combine.InPort(1), userInitiated);

            ConveyRenderIntent();

            State.Engine = engineState;

            combine.Select();
        }

        /// <summary>
        /// True when no connection targets a port belonging to the node with this id, and also true
        /// when there are no connections at all.
        /// </summary>
        public bool HasChildren(int id)
        {
            return Connections.All(x => x.Connection.Target.Parent.Id != id);
        }

        /// <summary>
        /// Removes each connection that shares newCon's Parent port, marks its target port
        /// unconnected and frees a portal target. It also drops the connection from the canvas and
        /// AffectedConnections. The source port is marked unconnected when no remaining connection
        /// targets that port on that node.
        /// </summary>
        private void RemoveExistingConnections(Connection newCon)
        {
            for (var index = 0; index < Connections.Count; index++)
            {
                var item = Connections[index];
                if (item.Connection.Parent == newCon.Parent)
                {
                    if (AffectedConnections.Contains(item))
                    {
                        AffectedConnections.Remove(item);
                    }

                    var connectionLocal = item;
                    item.Pairing.ToPort.IsConnected = false;
                    if (item.Pairing.ToPort.IsPortal)
                    {
                        item.Pairing.ToPort.SetPortalState(PortalState.Free);
                    }

                    GraphCanvas.Children.Remove(item);
                    Connections.Remove(item);

                    //determine if the from port has any other connections & adjust no longer connected flag
                    if (Connections.Where(x => x.Connection.Target == connectionLocal.Pairing.FromPort.Port
                                               && x.Connection.TargetNode() == connectionLocal.Pairing.FromNode.Node)
                        .Any() == false)
                    {
                        item.Pairing.FromPort.IsConnected = false;
                    }
                }
            }
        }

        /// <summary>
        /// Full redraw of every connection, ignoring the viewport; this is the overload the
        /// dispatcher callbacks queue.
        /// </summary>
        internal void RedrawConnections()
        {
            RedrawConnections(null, useFrustrum: false);
        }

        /// <summary>
        /// Given no list, this takes the connections near the viewport when useFrustrum is set,
        /// falling back to all connections when none are near. Dispatcher processing is suspended
        /// for the loop so queued work cannot run between the updates.
        /// </summary>
        internal void RedrawConnections(ConnectionElement[] connections, bool useFrustrum = true)
        {
            using (Dispatcher.DisableProcessing())
            {
                if (connections == null)
                {
                    if (useFrustrum)
                    {
                        connections = GetVisibleConnections();
                    }

                    if (connections == null || connections.Length == 0)
                    {
                        connections = Connections.ToArray();
                    }
                }

                if (connections.Length == 0)
                {
                    return;
                }

                foreach (var connection in connections)
                {
                    // Connections inside a collapsed group are cleared unless they enter or leave
                    // that group.
                    if (connection.CollapsedInGroup)
                    {
                        if (!connection.GroupEnter && !connection.GroupExit)
                        {
                            connection.Clear();
                            continue;
                        }
                    }

                    // Pairings outside the current graph are skipped untouched.
                    if (!connection.Pairing.InCurrentGraph)
                    {
                        continue;
                    }

                    //hide connections that move are connecting to/from grouped nodes
                    if (connection.Pairing.FromNode.IsInStack && connection.Pairing.ToNode.IsInStack &&
                        connection.Pairing.FromNode.Node.Group == connection.Pairing.ToNode.Node.Group)
                    {
                        connection.Visibility = Visibility.Collapsed;
                        continue;
                    }

                    // Points are refreshed before group handling so that ProcessGroupConnections
                    // can overwrite them with group box edges.
                    connection.RefreshPoints();

                    // Portal-to-portal links get fresh points but are neither redrawn nor
                    // repositioned.
                    if (connection.Pairing.FromPort.IsPortal && connection.Pairing.ToPort.IsPortal)
                    {
                        continue;
                    }

                    if (connection.Pairing.IsConnectedToGroup && !connection.CollapsedInGroup)
                    {
                        ProcessGroupConnections(connection);
                    }

                    connection.Redraw();

                    // Both end ports mirror the connection's proximity flag.
                    connection.Pairing.FromPort.IsProximityOn = connection.IsProximityOn;
                    connection.Pairing.ToPort.IsProximityOn = connection.IsProximityOn;

                    WPF.SetCanvasPosition(connection, connection.StartPoint.X, connection.StartPoint.Y);

                    if (connection.Opacity != 1)
                    {
                        connection.Opacity = 1;
                    }

                    // Adds any connection not yet on the canvas, so a redraw also attaches newly
                    // created ones.
                    if (!GraphCanvas.Children.Contains(connection))
                    {
                        GraphCanvas.Children.Add(connection);
                    }
                }
            }
        }

        /// <summary>
        /// Grows the viewport rectangle by 1024/zoom on the left and right and 512/zoom on the top
        /// and bottom, so at zoom 0.5 each side grows by 2048 and 1024 units. Keeps connections
        /// with either end inside it.
        /// </summary>
        public ConnectionElement[] GetVisibleConnections()
        {
            var vpfrustum = GetViewportFrustum();
            vpfrustum.Inflate(1024/ViewportZoom, 512/ViewportZoom);
            return Connections.Where(x => vpfrustum.Contains(x.StartPoint) || vpfrustum.Contains(x.EndPoint)).ToArray();
        }

        /// <summary>
        /// Moves a connection's ends onto group boxes when groups are collapsed, generally using a
        /// collapsed source group's right edge and a collapsed target group's left edge at
        /// mid-height. The groups are looked up from the Group and Group2 ids only for links that
        /// enter or exit a group. For other links both stay null and nothing changes.
        /// </summary>
        private void ProcessGroupConnections(ConnectionElement ce)
        {
            AffectedGroupElement = null;
            AffectedGroupElement2 = null;

            if (ce.GroupEnter || ce.GroupExit)
            {
                var element = Groups.FirstOrDefault(x => x.Id == ce.Group);
                var element2 = Groups.FirstOrDefault(x => x.Id == ce.Group2);

                AffectedGroupElement = element;
                AffectedGroupElement2 = element2;
            }

            var fromNode = ce.Connection.Parent?.Parent;
            var toNode = ce.Connection.Target?.Parent;

            #region One Collapsed

            if (AffectedGroupElement != null)
            {
                // Source group open and target group collapsed: the end moves to the target
                // group's left edge at mid-height, or to the target node's position when its node
                // is in no group.
                if (AffectedGroupElement.Collapsed == false && AffectedGroupElement2 is {Collapsed: true})
                {
                    if (ce.GroupEnter)
                    {
                        if (IsPartOfAnyGroup(ce.Connection.Target.Parent))
                        {
                            ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                                AffectedGroupElement2.Position.Y + AffectedGroupElement2.ActualHeight / 2);
                        }
                        else
                        {
                            ce.EndPoint = new Point(ce.Pairing.ToNode.Position.X,
                                ce.Pairing.ToNode.Position.Y);
                        }
                    }

                    if (ce.GroupExit)
                    {
                        // Converts the port's origin into canvas space by adding the node's
                        // position, then shifts it by fixed offsets.
                        ce.StartPoint = ce.Pairing.FromPort.TransformToAncestor(ce.Pairing.FromNode).Transform(new Point(0, 0));
                        ce.StartPoint = new Point(ce.Pairing.FromNode.Position.X + ce.StartPoint.X + 19,
                            ce.Pairing.FromNode.Position.Y + ce.StartPoint.Y + 7);
                        ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                            AffectedGroupElement2.Position.Y + AffectedGroupElement2.ActualHeight / 2);
                    }
                }
                else if (AffectedGroupElement is {Collapsed: true} && AffectedGroupElement2 is {Collapsed: false})
                {
                    // Source group collapsed and target open: the start moves to the source
                    // group's right edge at mid-height, so a group at (400,100) sized 200×80 gives
                    // (600,140).
                    if (ce.GroupExit)
                    {
                        ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.ActualWidth,
                            AffectedGroupElement.Position.Y + AffectedGroupElement.ActualHeight / 2);
                    }

                    // The same start is applied whenever the target port's node belongs to any
                    // group, even for links that are not exits.
                    if (IsPartOfAnyGroup(ce.Connection.Target.Parent))
                    {
                        ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.ActualWidth,
                            AffectedGroupElement.Position.Y + AffectedGroupElement.ActualHeight / 2);
                    }
                }
                else if (AffectedGroupElement is {Collapsed: true} && AffectedGroupElement2 is {Collapsed: true})
                {
                    // Both collapsed: the line runs from the source box's right edge to the target
                    // box's left edge, each at mid-height.
                    ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                        AffectedGroupElement2.Position.Y + AffectedGroupElement2.ActualHeight / 2);

                    ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.ActualWidth,
                        AffectedGroupElement.Position.Y + AffectedGroupElement.ActualHeight / 2);
                }
                else if (AffectedGroupElement is {Collapsed: true} && !AffectedGroupElement.Group.Children.Contains(fromNode.Id) && !IsPartOfAnyGroup(fromNode))
                {
                    // A collapsed source group whose source node sits outside every group starts
                    // 10 units inside the box's right edge and ends at the target port.
                    ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.ActualWidth - 10,
                        AffectedGroupElement.Position.Y + AffectedGroupElement.ActualHeight / 2);
                    ce.EndPoint = ce.Pairing.ToPort.TransformToAncestor(ce.Pairing.ToNode).Transform(new Point(0, 0));
                    ce.EndPoint = new Point(ce.Pairing.ToNode.Position.X + ce.EndPoint.X + 1,
                        ce.Pairing.ToNode.Position.Y + ce.EndPoint.Y + 8);
                }
            }

            // Runs after the cases above and can overwrite them. When the target group is
            // collapsed and the target node lies outside it and every group, the end goes 10 units
            // inside the box's left edge and the start goes to the source port.
            if (AffectedGroupElement2 is {Collapsed: true})
            {
                if (!AffectedGroupElement2.Group.Children.Contains(toNode.Id))
                {
                    if (!IsPartOfAnyGroup(toNode))
                    {
                        ce.EndPoint = new Point(AffectedGroupElement2.Position.X + 10,
                            AffectedGroupElement2.Position.Y + AffectedGroupElement2.ActualHeight / 2);
                        ce.StartPoint = ce.Pairing.FromPort.TransformToAncestor(ce.Pairing.FromNode).Transform(new Point(0, 0));
                        ce.StartPoint = new Point(ce.Pairing.FromNode.Position.X + ce.StartPoint.X + 18,
                            ce.Pairing.FromNode.Position.Y + ce.StartPoint.Y + 8);
                    }
                }
                else
                {
                    // Target node inside the collapsed group: a source node outside every group is
                    // drawn from that group's right edge to the target port.
                    if (fromNode != null && !AffectedGroupElement2.Group.Children.Contains(fromNode.Id))
                    {
                        if (!IsPartOfAnyGroup(fromNode))
                        {
                            ce.StartPoint = new Point(
                                AffectedGroupElement2.Position.X + AffectedGroupElement2.ActualWidth,
                                AffectedGroupElement2.Position.Y + AffectedGroupElement2.ActualHeight / 2);
                            ce.EndPoint = ce.Pairing.ToPort.TransformToAncestor(ce.Pairing.ToNode).Transform(new Point(0, 0));
                            ce.EndPoint = new Point(ce.Pairing.ToNode.Position.X + ce.EndPoint.X + 1,
                                ce.Pairing.ToNode.Position.Y + ce.EndPoint.Y + 8);
                        }
                    }
                    else if (ce.GroupEnter)
                    {
                        // A group-entry link whose source node belongs to some group ends at the
                        // box's left edge; any other entry link ends at the target node's
                        // position.
                        if (ce.Connection.Parent != null && IsPartOfAnyGroup(ce.Connection.Parent.Parent))
                        {
                            ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                                AffectedGroupElement2.Position.Y + AffectedGroupElement2.ActualHeight / 2);
                        }
                        else
                        {
                            ce.EndPoint = new Point(ce.Pairing.ToNode.Position.X,
                                ce.Pairing.ToNode.Position.Y);
                        }
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Nulls the four endpoint fields and resets the control's cursor. ConveyRenderIntent and
        /// IsConnectionValid read these fields, so they must be set again before either runs.
        /// </summary>
        public void ClearConnectionReferences()
        {
            FromNode = null;
            ToNode = null;
            FromPort = null;
            ToPort = null;
            Cursor = null;
        }

        /// <summary>
        /// Removes the drag line only if it is on the canvas.
        /// </summary>
        public void RemoveDraggedConnection()
        {
            if (GraphCanvas.Children.Contains(ConnectionLine))
            {
                GraphCanvas.Children.Remove(ConnectionLine);
            }
        }

        /// <summary>
        /// Queues a full redraw at Render priority instead of drawing at once; each call queues a
        /// redraw of its own.
        /// </summary>
        public void Refresh()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new System.Action(RedrawConnections));
        }

        /// <summary>
        /// Rebuilds the ports on every node, logging reorganization errors and moving on. An
        /// exception from ProcessNodePorts is not caught and stops the loop. When any connections
        /// exist, it then queues a job that marks all of them affected and redraws them.
        /// </summary>
        public void RefreshAll()
        {
            foreach (var (_, node) in Source)
            {
                    node.ProcessNodePorts();
                    try
                    {
                        node.ReorganizePorts();
                    }
                    catch (Exception exc)
                    {
                        Log.Error(exc.Message);
                    }
            }

            if (Connections.Count > 0)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render,
                    new System.Action(() =>
                    {
                        AffectedConnections.Clear();
                        AffectedConnections.AddRange(Connections);
                        RedrawConnections();
                    }));
            }
        }
    }
}
