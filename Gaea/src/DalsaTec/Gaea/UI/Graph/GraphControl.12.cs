/*
 * Builds and handles a node's ports context menu, and holds the viewport zoom and pan state and
 * the transform that applies it. ShowPortalsMenu calls PreparePortalsMenu, which creates a new
 * ContextMenu, empties InStack and OutStack and refills them with input ports, unconnected outputs
 * and portal ports. ShowPortalsMenu then moves both stacks under MainStack, wraps MainStack in a
 * single MenuItem and opens the menu at InitialMousePos over GraphCanvas. Each entry keeps its
 * Port in Tag, and its click handler uses that Port to start a portal search, convert a tool input
 * back to a plain connection, or remove a portal after confirmation. ApplyTransform turns
 * ViewportZoom and ViewportLocation into the scale and translate transforms and recomputes
 * ViewportSize.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Mediators;
using DalsaTec.Gaea.UI.Messages;
using DalsaTec.Gaea.UI.Utility;
using DalsaTec.Gaea.UI.ViewModels;
using DalsaTec.UtilityPack.Base.WPF;

namespace DalsaTec.Gaea.UI.Graph
{
    public sealed partial class GraphControl : Control
    {
        /// <summary>
        /// The clicked element's DataContext must be an int, which is passed to Source.FindNode; if
        /// the element is not a FrameworkElement, the DataContext is not an int or no node is
        /// found, nothing happens.
        /// </summary>
        private void NavMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;

            if (fe.DataContext is not int graphIndex) return;

            var node = Source.FindNode(graphIndex);

            if (node != null)
            {
                // The graph tab is switched only when the node's GraphIndex differs from the one
                // in TabFormat; the node is then selected and the view zoomed to the selection.
                if (TabFormat.GraphIndex != node.GraphIndex)
                {
                    O.GraphArea.SelectGraphTab(node.GraphIndex);
                }

                SelectedItem = node;
                node.Select(false);
                ZoomSelection();
            }
        }

        /// <summary>
        /// Must run with the node whose menu is opening selected, because the input-port handler
        /// later reads the target node from SelectedItem rather than from this argument.
        /// </summary>
        internal void ShowPortalsMenu(NodeElement ne)
        {
            PreparePortalsMenu(ne);
            ctxPortalMenu.Items.Clear();

            // A WPF element can have only one logical parent, so MainStack is detached from the
            // MenuItem that hosted it on an earlier opening before it becomes the Header of a new
            // one.
            if (MainStack.Parent is MenuItem mainFill)
            {
                mainFill.Header = null;
            }

            // InStack and OutStack are removed from any StackPanel that still holds them;
            // Children.Add below would throw if either still had a parent.
            if (OutStack.Parent is StackPanel outFill)
            {
                outFill.Children.Remove(OutStack);
            }

            if (InStack.Parent is StackPanel inFill)
            {
                inFill.Children.Remove(InStack);
            }

            // Inputs are added to MainStack before outputs, so the input section comes first.
            MainStack.Children.Add(InStack);
            MainStack.Children.Add(OutStack);

            var miContainer = new MenuItem();
            miContainer.Header = MainStack;
            // The container MenuItem takes the ToolBar button style resource, found through
            // FindResource, instead of the default menu item look.
            miContainer.Style = (Style)FindResource(ToolBar.ButtonStyleKey);
            MenuItem? mi = miContainer;

            ctxPortalMenu.Items.Clear();
            ctxPortalMenu.Items.Add(mi);

            // With Relative placement, the offsets are measured from GraphCanvas's top-left
            // corner, so the menu opens at InitialMousePos in canvas space.
            var p = InitialMousePos;
            ctxPortalMenu.Placement = PlacementMode.Relative;
            ctxPortalMenu.HorizontalOffset = p.X;
            ctxPortalMenu.VerticalOffset = p.Y;
            ctxPortalMenu.PlacementTarget = GraphCanvas;
            ctxPortalMenu.IsOpen = true;
        }

        /// <summary>
        /// A new ContextMenu is created on each call. The three population steps must run in this
        /// order, because PopulatePortalPorts checks whether OutStack already holds normal outputs
        /// to decide whether to add a separator.
        /// </summary>
        private void PreparePortalsMenu(NodeElement ne)
        {
            ctxPortalMenu = new ContextMenu();

            InStack.Children.Clear();
            OutStack.Children.Clear();

            PopulateInputPorts(ne);

            PopulateNormalOutPorts(ne);

            PopulatePortalPorts(ne);
        }

        private void PopulateInputPorts(NodeElement ne)
        {
            // Materialised once so that Any and the loop do not enumerate the port sequence twice.
            var inports = ne.Node.GetInputPorts().ToArray();

            // The disabled "Normal" label only acts as a section header and is added only when the
            // node has at least one input port.
            if (inports.Any())
            {
                MenuItem miNormalPortals = new()
                {
                    Header = "Normal",
                    IsEnabled = false,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Icon = "\uF0B0",
                    Padding = new Thickness(30, 6, 3, 6),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                };

                InStack.Children.Add(miNormalPortals);
            }

            foreach (var port in inports)
            {
                MenuItem mi = new MenuItem
                {
                    Header = port.Name,
                    Tag = port,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = FindResource(SystemColors.ControlTextBrushKey) as SolidColorBrush,
                    FontFamily = new FontFamily("icomoon"),
                    Icon = "\uF08B",
                    Padding = new Thickness(3, 6, 3, 6)
                };

                mi.Click += MiInputPort_Click;
                // Tool inputs get a highlight colour and a second 36-pixel button to their right,
                // inside a DockPanel; that button is wired to MiInputConsumingPort_Click. Other
                // inputs are single fixed-size items that only run MiInputPort_Click.
                if (port.IsTool())
                {
                    mi.Icon = "\uF0C0";
                    mi.Foreground = FindResource(SystemColors.HighlightBrushKey) as SolidColorBrush;

                    MenuItem miNormalPort = new()
                    {
                        Height = 36,
                        MinHeight = 36,
                        Width = 36,
                        Tag = port,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Icon = "\uF06A",
                        Foreground = FindResource(SystemColors.ControlTextBrushKey) as SolidColorBrush,
                        FontFamily = new FontFamily("icomoon"),
                        Padding = new Thickness(3, 6, 3, 6),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                    };

                    miNormalPort.Click += MiInputConsumingPort_Click;

                    DockPanel dp = new DockPanel();
                    dp.Children.Add(mi);
                    dp.Children.Add(miNormalPort);

                    DockPanel.SetDock(mi, Dock.Left);
                    DockPanel.SetDock(miNormalPort, Dock.Right);
                    InStack.Children.Add(dp);
                }
                else
                {
                    mi.Height = 36;
                    mi.Width = 36;
                    mi.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    InStack.Children.Add(mi);
                }
            }
        }

        /// <summary>
        /// Turns a tool input back into an ordinary input. It sets the port's portal state to Out,
        /// puts the port's connection element back on the canvas if it is missing, clears the port
        /// element's IsPortal flag, deletes the connection element found for the port, finalises
        /// the portal, rebuilds the node element, drops empty portals, refreshes and marks the
        /// document dirty.
        /// </summary>
        private void MiInputConsumingPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi)
            {
                return;
            }
            if (mi.Tag is Port port)
            {
                // This lookup happens before SetPortal changes the port, so it matches the
                // connection the port had when the button was clicked.
                var c = Connections.FirstOrDefault(x => x.Connection == port.GetConnection());
                port.SetPortal(PortalState.Out);
                if (c != null)
                {
                    if (!GraphCanvas.Children.Contains(c))
                    {
                        GraphCanvas.Children.Add(c);
                    }
                }
                var pn = GetNodeElement(port.GetNode().ID);
                var pe = pn.GetPort(port.Name);
                if (pe != null)
                {
                    pe.IsPortal = false;
                }

                // This lookup is repeated after SetPortal and the canvas re-add, so it uses
                // whatever port.GetConnection() returns at this point.
                var conn = Connections.FirstOrDefault(x => x.Connection == port.GetConnection());
                if (conn is not null)
                {
                    DeleteConnection(conn, true);
                }
                AffectedConnections.Clear();
                port.FinalizePortal();
                pn.Construct();
                pn.Node.DeleteEmptyPortals();
                RefreshAll();
                O.SetDirty(true);
            }
        }

        /// <summary>
        /// Stores the clicked port as the target (ToNode from SelectedItem and ToPort looked up by
        /// name on it) and opens the portal search with an empty filter. The search therefore
        /// relies on SelectedItem being the NodeElement that owns this menu.
        /// </summary>
        private void MiInputPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                var port = menuItem.Tag as Port;
                ToNode = SelectedItem as NodeElement;
                ToPort = ToNode.GetPort(port.Name);
                ShowPortalSearch("");
            }
        }

        /// <summary>
        /// Build the list of ports that are OUT and do not have a connection
        /// </summary>
        /// <param name="ne"></param>
        private void PopulateNormalOutPorts(NodeElement ne)
        {
            // Only output ports that have no connection and are not portals are offered here;
            // connected outputs are left out.
            var ports = ne.Node.GetPorts();
            var normPorts = ports.Where(port => port.IsOut() && (port.GetConnection() == null) && !port.IsPortal());
            // Reuses the sequence if it is already an array, and otherwise materialises it once
            // for Any and the loop.
            var normPortsArray = normPorts as Port[] ?? normPorts.ToArray();
            if (normPortsArray.Any())
            {

                MenuItem miNormalPortals = new()
                {
                    Header = "Normal",
                    IsEnabled = false,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Icon = "\uF0B0",
                    Padding = new Thickness(3, 6, 3, 6),
                };

                OutStack.Children.Add(miNormalPortals);
            }

            foreach (var port in normPortsArray)
            {
                MenuItem mi = new()
                {
                    Height = 36,
                    Width = 36,
                    Header = port.Name,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = FindResource(SystemColors.ControlTextBrushKey) as SolidColorBrush,
                    FontFamily = new FontFamily("icomoon"),
                    Icon = "\uF273",
                    Padding = new Thickness(3, 6, 3, 6),
                    Tag = port
                };

                mi.Click += MiNormalPort_Click;
                OutStack.Children.Add(mi);
            }
        }

        /// <summary>
        /// Lists every port for which IsAnyPortal is true. For example, a node with two unconnected
        /// outputs and one portal gives "Normal", two items, a separator, "Portals" and one item.
        /// With no unconnected outputs, no separator appears because OutStack is still empty.
        /// </summary>
        private void PopulatePortalPorts(NodeElement ne)
        {
            var ports = ne.Node.GetPorts();
            var normPorts = ports.Where(x => x.IsAnyPortal()).ToArray();
            if (normPorts.Any())
            {
                if (OutStack.Children.Count > 0)
                {
                    OutStack.Children.Add(new Separator());
                }

                MenuItem miNormalPortals = new()
                {
                    Header = "Portals",
                    IsEnabled = false,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Icon = "\uF0B0",
                    Padding = new Thickness(3, 6, 3, 6),
                };

                OutStack.Children.Add(miNormalPortals);
            }

            foreach (var port in normPorts)
            {
                MenuItem mi = new()
                {
                    Height = 36,
                    Width = 36,
                    Header = port.Name,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = FindResource(SystemColors.ControlTextBrushKey) as SolidColorBrush,
                    FontFamily = new FontFamily("icomoon"),
                    Icon = "\uF273",
                    Padding = new Thickness(3, 6, 3, 6),
                    Tag = port
                };

                mi.Click += MiPortalPort_Click;
                OutStack.Children.Add(mi);
            }
        }

        /// <summary>
        /// Tag is cast directly to Port, so every entry wired to this handler must carry a Port.
        /// The document is marked dirty only when the owning node element is found and the portal
        /// is removed.
        /// </summary>
        private void MiPortalPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
            {
                return;
            }
            var port = (Port)menuItem.Tag;
            // Removal goes ahead only when the user answers Yes.
            if (MessageBox.Show("Are you sure you want to disconnect " + port.Name + "?", "", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            var pe = GetNodeElement(port.GetNode().ID);
            if (pe != null)
            {
                var e1 = pe.GetPort(port.Name);
                RemovePortal(e1);
                O.SetDirty(true);
            }
        }

        /// <summary>
        /// Queues OpenCollapsedOutMenu on the dispatcher at Input priority, so it runs after the
        /// current handler returns rather than during it.
        /// </summary>
        private void ShowCollapsedOutOutMenu()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(OpenCollapsedOutMenu));
        }

        #region Show2DViewer
        /// <summary>
        /// Raised when we want to show the viewer
        /// </summary>
        public event Show2DViewerHandler Show2DViewer = delegate { };

        /// <summary>
        /// Passes this control as the only argument; the event starts with an empty delegate, so it
        /// has a handler even with no subscribers.
        /// </summary>
        private void RaiseShow2DViewer()
        {
            Show2DViewer?.Invoke(this);
        }

        #region Enable rendering containers optimizations

        /// <summary>
        /// If true - the rendering containers optimizations are enabled 
        /// </summary>
        public static bool EnableRenderingContainersOptimizations { get; set; } = true;

        /// <summary>
        /// The minimum number of rendering containers the graph should have in order to start the optimization.
        /// </summary>
        public static uint OptimizeRenderingMinimumContainers { get; set; } = 50;

        /// <summary>
        /// If the the zoom level (in percent, i.e: (100*Zoom)%) is lower than this threshold then all the graph 
        /// items will not render at all.
        /// </summary>
        public static double OptimizeRenderingZoomOutPercent { get; set; } = 25;

        #endregion

        #endregion
        #region zoom and pan

        /// <summary>
        /// Gets a transform that defines the position and zoom of the viewport
        /// </summary>
        public Transform ViewportTransform
        {
            get { return (Transform)GetValue(ViewportTransformProperty); }
        }

        /// <summary>
        /// The margin between the graph's bounding rectangle and the bounding rectangle of the control 
        /// when zooming to fit the graph
        /// </summary>
        public static double FitToScreenExtentMargin { get; set; } = 20;

        /// <summary>
        /// Gets or sets the current zoom level of the viewport
        /// </summary>
        public double ViewportZoom { get; set; } = 1;

        /// <summary>
        /// Plain auto-properties; no code here clamps ViewportZoom to these bounds.
        /// </summary>
        public double MinViewportZoom { get; set; } = 0.25d;

        public double MaxViewportZoom { get; set; } = 10;

        /// <summary>
        /// Gets or sets the graph coordinate that the viewport is currently focused on
        /// </summary>
        public Point ViewportLocation { get; set; } = new();

        /// <summary>
        /// Gets or sets the size of the visible portion of the graph on screen
        /// </summary>
        public Size ViewportSize
        {
            get { return (Size)GetValue(ViewportSizeProperty); }
            set { SetValue(ViewportSizeProperty, value); }
        }

        #endregion

        /// <summary>
        /// When the cursor is this close to the edge of the viewport, 
        /// and the user is dragging something, the viewport auto-pans.
        /// Set to 0 to disable.
        /// </summary>
        public double AutoPanEdgeDistance
        {
            get { return (double)GetValue(AutoPanEdgeDistanceProperty); }
            set { SetValue(AutoPanEdgeDistanceProperty, value); }
        }

        /// <summary>
        /// The viewport auto-pan speed (per second)
        /// </summary>
        public double AutoPanSpeed
        {
            get { return (double)GetValue(AutoPanSpeedProperty); }
            set { SetValue(AutoPanSpeedProperty, value); }
        }

        public bool IsZoomedOut
        {
            get => (bool)GetValue(IsZoomedOutProperty);
            set => SetValue(IsZoomedOutProperty, value);
        }



        /// <summary>
        /// Because OnZoomedOutChanged is static, a change on any GraphControl instance notifies
        /// every subscriber, and no sender or new value is passed to them.
        /// </summary>
        public static void ZoomedOutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnZoomedOutChanged?.Invoke();
        }

        /// <summary>
        /// Static event, so subscribers stay referenced for the lifetime of the type unless they
        /// unsubscribe.
        /// </summary>
        public static event ZoomedOut? OnZoomedOutChanged;

        #region autopan

        /// <summary>
        /// The number of times per second that auto-layouts are calculated and sent to the UI
        /// </summary>
        public static double AutoPanningTickRate { get; set; } = 60;
        #endregion

        /// <summary>
        /// Scale and translate are set from zoom and location together. For example, zoom 2 and
        /// location (100, 50) give scale 2 and translation (-200, -100), and an 800×600 control
        /// gets a ViewportSize of 400×300 graph units. The rendering optimisations and
        /// SetGraphLocationAndZoom run only after these values are updated, so they see the new
        /// zoom and size.
        /// </summary>
        internal void ApplyTransform()
        {
            this.ScaleTransform.ScaleX = this.ViewportZoom;
            this.ScaleTransform.ScaleY = this.ViewportZoom;

            // The location is in graph units, so it is multiplied by the zoom to get the
            // screen-space offset that brings that graph point to the top-left corner.
            this.TranslateTransform.X = -this.ViewportLocation.X * this.ViewportZoom;
            this.TranslateTransform.Y = -this.ViewportLocation.Y * this.ViewportZoom;

            this.ViewportSize = new Size(this.ActualWidth / this.ViewportZoom, this.ActualHeight / this.ViewportZoom);

            ApplyRenderingOptimizations();

            SetGraphLocationAndZoom();
        }
    }
}
