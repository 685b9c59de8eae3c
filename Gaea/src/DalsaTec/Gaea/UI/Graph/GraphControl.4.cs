/*
 * GraphControl is a WPF control that shows a node graph on a canvas. It holds the node, group,
 * note, connection and selection collections, and exposes grid and snapping options as dependency
 * properties that start from the user's options. The constructor builds the viewport transform and
 * the selection and push rectangles. OnApplyTemplate then swaps in the template's canvas and
 * attaches the mouse and drag-drop handlers, so none of them fire before the template is applied.
 * A dropped string payload names a library node, which is created at the drop point and, when
 * dropped onto an existing node, placed to its right and connected. When the mouse leaves the
 * canvas, any drag, pan or push in progress is cancelled.
 */
using DalsaTec.Gaea.Nodes;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using DalsaTec.Gaea.UI.Graph.Elements;
using System.Xml.Serialization;
using DalsaTec.Gaea.UI.Graph.Execution;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Loading;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Graph.Presentation;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.UI.Settings.Options;
using Gaea.Controls.SearchBar;
using System.Windows.Media.Animation;
using SearchBase = DalsaTec.Gaea.UI.Controls.SearchBase;
using DalsaTec.Gaea.UI.Controls.Graph.Metadata;
using DalsaTec.Gaea.UI.Controls.Graph.Elements;
using DalsaTec.UI.Controls;

namespace DalsaTec.Gaea.UI.Graph
{
    public sealed partial class GraphControl : Control
    {

        /// <summary>
        /// Walks every NodeElement in Source, skipping null values, and keeps each PortElement
        /// child of the node's OutPortsGrid whose Port.Name is not null, empty or whitespace. Other
        /// kinds of children in that grid are ignored. The result is a new list, which is empty
        /// when Source is empty or no output port has a name.
        /// </summary>
        public List<PortElement> GetPortalsList()
        {
            var ports = new List<PortElement>();
            foreach (var nodePair in Source)
            {
                var node = nodePair.Value;
                if (node != null)
                {
                    foreach (var po in node.OutPortsGrid.Children)
                    {
                        var port = po as PortElement;
                        if (port != null)
                        {
                            if (!string.IsNullOrWhiteSpace(port.Port.Name))
                            {
                                ports.Add(port);
                            }
                        }
                    }
                }
            }
            return ports;
        }

        // UI
        #region UI
        public Canvas GraphCanvas { get; set; }
        /// <summary>
        /// Null until OnApplyTemplate reads the PART_Viewport template part into it.
        /// </summary>
        private Canvas Viewport { get; set; }
        #endregion

        // Data
        #region Data

        internal List<Element> Elements { get; set; } = new List<Element>();
        // Source: <int HashCode, NodeElement NodeElement> 
        public Dictionary<int, NodeElement> Source { get; set; } = new Dictionary<int, NodeElement>();
        internal List<GroupElement> Groups { get; set; } = new List<GroupElement>();
        public List<NoteElement> Notes { get; set; } = new List<NoteElement>();
        public List<ConnectionElement> Connections { get; set; } = new List<ConnectionElement>();
        public List<Element> SelectedItems { get; set; } = new List<Element>();
        public Element? SelectedItem { get; set; }
        public Element? PreviousElement { get; set; }
        public SelectionKeyType SelectionKey { get; set; }
        public SelectionStateType SelectionState { get; set; }
        public List<ConnectionElement> AffectedConnections { get; set; } = new List<ConnectionElement>();
        public GroupElement AffectedGroupElement { get; set; }
        public GroupElement AffectedGroupElement2 { get; set; }
        public GraphStateType GraphState { get; set; }
        public bool IsConnectionMuted { get; set; }
        #endregion

        public double GridUnit
        {
            get { return (double)GetValue(GridUnitProperty); }
            // GridUnitHalf follows GridUnit only when the value goes through this CLR setter:
            // setting 20 here gives 10. A binding or a direct SetValue on GridUnitProperty skips
            // this line.
            set
            {
                GridUnitHalf = value / 2;
                SetValue(GridUnitProperty, value);
            }
        }

        public double GridUnitHalf
        {
            get;
            set;
        }

        public double CanvasExtents
        {
            get { return (double)GetValue(CanvasExtentsProperty); }
            set { SetValue(CanvasExtentsProperty, value); }
        }

        internal double CenterPoint
        {
            // A tenth of CanvasExtents, so extents of 10000 give 1000.
            get { return CanvasExtents / 10; }
        }

        /// <summary>
        /// SetInitialViewport uses this fixed value for both translate offsets and the starting
        /// ViewportLocation.
        /// </summary>
        internal double StartPoint
        {
            get { return 41; }
        }

        public bool ShowGrid
        {
            get { return (bool)GetValue(ShowGridProperty); }
            set { SetValue(ShowGridProperty, value); }
        }

        public bool SnapToGrid
        {
            get { return (bool)GetValue(SnapToGridProperty); }
            set { SetValue(SnapToGridProperty, value); }
        }

        public bool SnapToItems
        {
            get { return (bool)GetValue(SnapToItemsProperty); }
            set { SetValue(SnapToItemsProperty, value); }
        }


        // Constructor
        #region Constructor
        static GraphControl() => DefaultStyleKeyProperty.OverrideMetadata(typeof(GraphControl), new FrameworkPropertyMetadata(typeof(GraphControl)));

        public GraphControl()
        {
            // Gives GraphCanvas a non-null value until OnApplyTemplate replaces it with the
            // template's PART_MainGraph canvas.
            GraphCanvas = new Canvas();
            MouseLeftButtonUp += Graph_MouseLeftButtonUp;
            // Goes through the GridUnit setter, so GridUnitHalf is set from the user's grid size
            // too.
            GridUnit = User.Options.GridSize;

            // TransformGroup applies its children in order, so a point is scaled first and then
            // translated, and the translate offsets are not multiplied by the zoom.
            Transform = new TransformGroup();
            Transform.Children.Add(ScaleTransform);
            Transform.Children.Add(TranslateTransform);
            // Publishes the group through the read-only property key so the template can bind to
            // it.
            SetValue(ViewportTransformPropertyKey, Transform);

            // Has to come after the group is built, because it writes TranslateTransform and then
            // calls ApplyTransform.
            SetInitialViewport();

            // FindResource throws when a key is missing, unlike the TryFindResource calls below,
            // which yield null. The rectangle starts collapsed and is shown only while a selection
            // is drawn.
            SelectionRect = new Rectangle
            {
                Fill = this.FindResource("GraphSelectionRectFill") as SolidColorBrush,
                Stroke = this.FindResource("GraphSelectionRectStroke") as SolidColorBrush,
                Visibility = Visibility.Collapsed
            };

            VerticalDragRect = new Rectangle
            {
                Width = 3,
                StrokeThickness = 9,
                Stroke = this.TryFindResource("GraphPushRectStroke") as SolidColorBrush,
                Fill = this.TryFindResource("GraphPushRectFill") as SolidColorBrush,
                Opacity = 43
            };
            // A negative z-index puts the push rectangle behind canvas children left at the
            // default z-index of 0.
            Panel.SetZIndex(VerticalDragRect, -1);

            ShowGrid = User.Options.ShowGraphGrid;
            SnapToGrid = User.Options.SnapToGrid;
            SnapToItems = User.Options.SnapToItems;

            // Stays null when the cursor resource is missing.
            CursorPush = (Cursor)this.TryFindResource("GraphPushCursor");

            SearchX = new SearchBase(this);

            editablePopup.EditSuccess += EditablePopup_EditSuccess;
            sx.Completed += Sx_Completed;
        }
        #endregion

        // Drag Rectangle
        #region Drag Rectangle
        internal void InitializeDragRectangle(string icon = "potion")
        {
            // The same brush colours the border and the icon.
            var brush = (Brush)this.TryFindResource("BlueNodePortColor");

            dragRect = new Border();
            dragRect.Width = dragRect.Height = 44;
            dragRect.CornerRadius = new CornerRadius(42);
            dragRect.BorderBrush = brush;
            dragRect.Padding = new Thickness(10);
            dragRect.Background = (Brush)this.TryFindResource("DragIconBackground");
            dragRect.Opacity = 0.78;
            dragRect.IsHitTestVisible = false;

            var l = new IconX(icon);
            l.Fill = brush;
            l.VerticalAlignment = VerticalAlignment.Center;
            l.HorizontalAlignment = HorizontalAlignment.Center;
            // The icon fills the space inside the padding: 44 - 10 - 10 = 24 on each side.
            l.Width = l.Height = dragRect.Width - dragRect.Padding.Left - dragRect.Padding.Right;
            dragRect.Child = l;

            // The border stays on GraphCanvas until canvas_Drop or RemoveDragRect removes it and
            // clears the field.
            GraphCanvas.Children.Add(dragRect);
        }

        /// <summary>
        /// Only string payloads are accepted. A string drag whose original source is the canvas
        /// itself, and any payload in another format, get DragDropEffects.None. Otherwise the
        /// effects are left as they came in.
        /// </summary>
        private void canvas_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                if (sender == e.OriginalSource)
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void canvas_Drop(object? sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                // Remove Drag Rectangle
                App.RemoveElement(GraphCanvas, dragRect);
                // Once the field is cleared, canvas_DragOver has nothing left to move.
                dragRect = null;

                var nodeName = (e.Data.GetData(DataFormats.StringFormat) as string);
                // A payload containing "[split]" is cut at the colons and only the part before the
                // first one is kept as the node name: "Name:rest[split]" becomes "Name".
                if (nodeName.Contains("[split]"))
                {
                    var arry = nodeName.Split(':');
                    nodeName = arry[0];
                    var path = arry[1];
                }

                // Unknown names create nothing, but the drag icon has already been removed above.
                if (!Library.Metadata.ContainsKey(nodeName))
                    return;

                // Store node
                var metadata = Library.Metadata[nodeName];

                // Get the hit test result at the position
                NodeElement? nodeHovered = GetVisualParent<NodeElement>(e.OriginalSource as DependencyObject);


                // Create Node
                MousePos = e.GetPosition(GraphCanvas);
                // The 16-unit offset up and to the left matches the one canvas_DragOver uses for
                // the icon, so the node appears where the icon was.
                var fpPos = new Float2((float)MousePos.X - 16.0, (float)MousePos.Y - 16.0);// placed slightly above and in front of cursor.
                var node = metadata.GenerateNode(Library, false);

                // Adding a Macro
                if (node is Macro gn)
                {
                    // Get Metadata for Macro
                    var meta = User.Macros.MacroLibrary[nodeName];

                    // Store Inputs, Outputs
                    gn.Inputs = meta.Inputs;
                    // The macro's inputs and outputs come from the macro library entry under the
                    // same name as the node metadata.
                    gn.Outputs = meta.Outputs;

                    // Add Macro to Project
                    try
                    {
                        // If adding the macro to the project throws, the message is shown and the
                        // method returns before AddNode, so no element reaches the graph.
                        M.AddToProject(nodeName);
                    }
                    catch (Exception ex)
                    {
                        AlertX.Error(ex.Message);
                        return;
                    }
                }

                // The position is then written to the canvas, the element and the model node, so
                // all three agree.
                var nodeElement = AddNode(node, fpPos);

                nodeElement.SetCanvasPosition(fpPos.x, fpPos.y);
                nodeElement.Position = fpPos;
                nodeElement.Node.Position = fpPos;
                // Clears the dragging flag whether or not a connection follows.
                IsDragging = false;


                // Create connection
                // Ignore if no node is hovered
                if (nodeHovered == null || nodeHovered == nodeElement)
                    return;

                // Grab existing connection port on node hovered.
                var sp = nodeHovered.GetPort("Output");

                // Node added port: Default to the first element 
                var ep = nodeElement.GetPort("Input");

                // If there's no existing port connection or no first port created, ignore
                if (sp == null || ep == null)
                    return;

                // Adjust Node Position
                var pos = nodeHovered.Position;
                // Puts the new node 45 units past the hovered node's position plus its TypeSize.X,
                // on the same row. For example, a hovered node at (100, 200) with TypeSize.X 150
                // gives (295, 200).
                var newPos = new Float2(pos.x + nodeHovered.TypeSize.X + 45, pos.y);
                // The same three position writes as after AddNode, repeated because the node has
                // moved.
                nodeElement.SetCanvasPosition(newPos);
                nodeElement.Position = newPos;
                nodeElement.Node.Position = newPos;

                // Drag connection is reversed. We are starting at the port hovered
                CreateConnection(nodeHovered, sp, nodeElement, ep);
            }
        }

        /// <summary>
        /// Removes the drag icon without creating a node, and clears the field so canvas_DragOver
        /// stops moving it.
        /// </summary>
        internal void RemoveDragRect()
        {
            GraphCanvas.Children.Remove(dragRect);
            dragRect = null;
        }

        /// <summary>
        /// Moves the icon only for string payloads and only while it exists, using the same 16-unit
        /// offset that canvas_Drop uses.
        /// </summary>
        private void canvas_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                if (dragRect != null)
                {
                    Point point = e.GetPosition(GraphCanvas);
                    Canvas.SetLeft(dragRect, point.X - 16);
                    Canvas.SetTop(dragRect, point.Y - 16);
                }
            }
        }

        #endregion

        #region Events
        /// <summary>
        /// Runs two separate switches over GraphState: the first handles focus and rectangle
        /// drawing, the second cancels the other interactions.
        /// </summary>
        private void GraphCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            switch (GraphState)
            {
                case GraphStateType.None:
                    // With no interaction in progress, focus goes back to the canvas unless a
                    // SearchBase element has keyboard focus.
                    if (Keyboard.FocusedElement is not SearchBase)
                        GraphCanvas.Focus();
                    break;
                case GraphStateType.DrawingRect:
                    if (SelectionRect.Visibility == Visibility.Visible)
                    {
                        // The rectangle ends only if the left button is already up. While it is
                        // held, the mouse capture keeps the drawing going outside the canvas.
                        // GraphState is not changed here.
                        if (e.LeftButton == MouseButtonState.Released)
                        {
                            GraphCanvas.MouseMove -= MouseMove_DrawRect;
                            IsLeftMouseButtonDownOnWindow = false;
                            GraphCanvas.ReleaseMouseCapture();
                            WPF.Collapse(SelectionRect);
                        }
                    }
                    break;
            }


            switch (GraphState)
            {
                // Each of these states detaches its MouseMove handler and sets GraphState back to
                // None.
                case GraphStateType.Dragging:
                    GraphCanvas.MouseMove -= MouseMove_Dragging;
                    GraphState = GraphStateType.None;
                    break;
                case GraphStateType.Panning:
                    GraphCanvas.MouseMove -= MouseMove_DrawRect;
                    GraphState = GraphStateType.None;
                    break;
                case GraphStateType.Push:
                    {
                        // The push rectangle is removed only if it is on the canvas.
                        if (GraphCanvas.Children.Contains(VerticalDragRect))
                        {
                            GraphCanvas.Children.Remove(VerticalDragRect);
                        }
                        GraphCanvas.MouseMove -= MouseMove_Push;
                        GraphState = GraphStateType.None;
                    }
                    break;
            }
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Replaces the canvas created in the constructor. The handlers below are attached to
            // this template canvas.
            GraphCanvas = (Canvas)Template.FindName("PART_MainGraph", this);
            Viewport = (Canvas)Template.FindName("PART_Viewport", this);
            GraphCanvas.MouseDown += GraphCanvas_MouseDown;
            GraphCanvas.MouseUp += GraphCanvas_MouseUp;
            MouseWheel += Graph_MouseWheel;

            PopulateNodeCreateMenu();

            SearchX.ItemSelected += SearchX_ItemSelected;
            GraphCanvas.MouseLeave += GraphCanvas_MouseLeave;

            PrepareNodeMenu();
            PrepareConnectionMenu();

            // Both snap lines use the same style, which stays null if the resource is missing.
            SnapLine1.Style = (Style)this.TryFindResource("GraphSnapLine");
            SnapLine2.Style = (Style)this.TryFindResource("GraphSnapLine");

            Drop += GraphControl_Drop;
            GraphCanvas.DragEnter += canvas_DragEnter;
            GraphCanvas.DragOver += canvas_DragOver;
            GraphCanvas.Drop += canvas_Drop;
        }

        /// <summary>
        /// Moves both translate offsets to StartPoint and sets ViewportLocation to the same point
        /// before applying the transform.
        /// </summary>
        public void SetInitialViewport()
        {
            TranslateTransform.X = StartPoint;
            TranslateTransform.Y = StartPoint;
            ViewportLocation = new Point(StartPoint, StartPoint);
            
            try
            {
                ApplyTransform();
            }
            catch (Exception ex)
            {
                // Errors from ApplyTransform are shown through AlertX instead of escaping, which
                // matters because the constructor calls this method.
                AlertX.Error(ex.ToString().AsSpan());
            }
        }

        #region Source Updated
        /// <summary>
        /// Handlers receive the old and new values as dictionaries of Element keyed by int.
        /// </summary>
        public delegate void SourceUpdatedHandler(object sender, RoutedPropertyChangedEventArgs<Dictionary<int, Element>> e);
        public event SourceUpdatedHandler SourceUpdated;

        #endregion

        #region Selection
        /// <summary>
        /// Handlers receive the old and new selected Element.
        /// </summary>
        public delegate void SelectionChangedHandler(object sender, RoutedPropertyChangedEventArgs<Element> e);
        public event SelectionChangedHandler SelectionChanged;
        #endregion
    }
}
