/*
 * Builds the connection popup for a graph node: a blurred backdrop to the right of the node's
 * element, listing the node's input ports and then one row per input port elsewhere in the graph
 * that is connected to this node. ShowPopup closes any popup already open and keeps the new one in
 * the shared static pop. The jump and disconnect handlers close pop after acting. Generate fills
 * either a panel it is given or a new one, so it can also refill an existing panel.
 * ConnectionReference describes a node or a port with the name, colour, icon and toolbox used to
 * display it.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls.Connection
{
    /// <summary>
    /// Describes a node or a port as a display entry; ToString returns Name, so lists show it
    /// directly.
    /// </summary>
    public sealed record ConnectionReference
    {
        public ConnectionReference() { }
        public ConnectionReference(Node node)
        {
            Name = node.Name;
            Reference = node;
            Type = ConnectionReferenceType.Node;
            CustomColor = node.CustomColor;
            Icon = node.Metadata.FamilyIcon;
            Toolbox = node.Metadata.Toolbox;
        }
        public ConnectionReference(Port port)
        {
            // A port named "Out" on a node named "Erosion" gets the name "Erosion ▸ Out".
            Name = port.Parent.Name+" ▸ "+port.Name;
            Reference = port;
            Type = ConnectionReferenceType.Portal;
            Icon = "portal-out";
            CustomColor = port.Parent.CustomColor;
            Toolbox = port.Parent.Metadata.Toolbox;
        }

        public string Name { get; set; }
        public object Reference { get; set; }
        public ConnectionReferenceType Type { get; set; }
        public int CustomColor { get; set; }
        public string Icon { get; set; }
        public NodeCategory Toolbox { get; set; }
        public override string ToString() => Name;
    }

    static class ConnectionView
    {
        internal static Popup pop;

        internal static void ShowPopup(Node node, bool simple = false)
        {
            // The popup is built later, on the shell's dispatcher at Render priority, rather than
            // inside the caller.
            O.Shell.Dispatcher.BeginInvoke(DispatcherPriority.Render, () => 
            {
                // Only one popup exists at a time: the previous one is closed before the shared
                // field is replaced.
                if (pop != null)
                {
                    pop.IsOpen = false;
                    pop = null;
                }
                // The layout transform uses the shell's UI scale factors, so the popup follows the
                // interface scaling.
                pop = new Popup 
                { 
                    Width = 428, 
                    Placement = PlacementMode.Right, 
                    PlacementTarget = node.NodeElement(),
                    VerticalOffset = -36,
                    HorizontalOffset =16,
                    LayoutTransform = new ScaleTransform(O.Shell.UIScaler.ScaleX, O.Shell.UIScaler.ScaleY)
                };

                var grid = new Grid { Margin = new Thickness(24), Background = Brushes.Transparent };
                // A blurred dark rectangle sits under the port list as a backdrop; the grid's 24
                // margin matches the blur radius and leaves room for it.
                grid.Children.Add(new Rectangle() { Fill = Brushes.Black.ToTransparent(0.4f), Effect = new BlurEffect() { KernelType = KernelType.Gaussian, Radius = 24, RenderingBias = RenderingBias.Quality } });
                grid.Children.Add(Generate(node, null, simple));

                pop.Child = grid;
                // With StaysOpen false, a click outside the popup closes it.
                pop.StaysOpen = false;
                pop.AllowsTransparency = true;
                pop.IsOpen = true;
            });
        }

        internal static StackPanel Generate(Node sender, StackPanel portStack, bool simple = false)
        {
            if (portStack == null)
            {
                portStack = new StackPanel();
            }
            // An existing panel is cleared first, so a null sender leaves it empty and returns
            // null rather than the panel.
            portStack.Children.Clear();
            if (sender == null)
            {
                return null;
            }

            var lblbackg = WPF.GetSolidColorBrush("Label-Default");

            // Simple mode leaves out both headings and shows only the rows.
            if (!simple)
            {
                portStack.Children.Add(new TextBlock() { Text = sender.Name, Foreground = lblbackg, Margin = new Thickness(4, 0, 0, 8) });
            }
            var i = 0;
            foreach (var port in sender.Ins)
            {
                // Rows are tagged by their place in the list. With three inputs they are Top,
                // Middle, Bottom; with one input, index 0 is Top.
                var position = StackPosition.Middle;
                if (i == 0)
                {
                    position = StackPosition.Top;
                }
                else if (i == sender.Ins.Length - 1)
                {
                    position = StackPosition.Bottom;
                }
                portStack.Children.Add(new ConnectionControl(sender, port, position));
                i++;
            }

            if (!simple)
            {
                portStack.Children.Add(new TextBlock() { Text = "Outgoing Connections", Foreground = lblbackg, Margin = new Thickness(4, 16, 0, 8) });
            }
            // Outgoing links are found by scanning every input port of every node in the graph for
            // a connection whose target is this node, so the cost grows with the size of the
            // graph.
            foreach (var node in O.Graph.Nodes)
            {
                foreach (var port in node.Ins)
                {
                    if (port.Connection?.TargetNodeId() == sender.Id)
                    {
                        portStack.Children.Add(port.GetOutButton());
                    }
                }
            }
            return portStack;
        }

        static void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons in a row carry the port as DataContext, and this is how the handlers
            // get it back.
            var dataContext = (sender as FrameworkElement).DataContext;
            if (dataContext is Port port)
            {
                // The graph entry is looked up by matching connection; the port's owner is then
                // flagged dirty and invalidated so its inputs reflect the removal before the popup closes.
                O.Graph.DeleteConnection(O.Graph.Connections.FirstOrDefault(x => x.Connection == port.Connection));
                port.Parent.IsDirty = true;
                port.Parent.InvalidateNode();
                pop.IsOpen = false;
            }
        }

        private static void JumpButton_Click(object sender, RoutedEventArgs e)
        {
            // Selects the node that owns the row's port, zooms the graph view to the selection,
            // then closes the popup.
            O.Graph.Source[((Port)(sender as QButton).DataContext).Parent.Id].Select();
            O.Graph.ZoomSelection();
            pop.IsOpen = false;
        }

        static DockPanel GetOutButton(this Port port)
        {
            var dp = new DockPanel();
            var jumpButton = new QButton
            {
                Content = $"{port.Connection.Target.DisplayName} ▸ {port.Parent?.Name}/{port.Connection.Parent.DisplayName}",
                DataContext = port,
                Margin = new Thickness(4, 4, 2, 4),
                IconDisplay = IconStyle.IconAndText,
                Icon = "node-set-connection-color",
                ToolTip = null
            };
            jumpButton.Click += JumpButton_Click;
            var disconnectButton = new QButton
            {
                DataContext = port,
                Margin = new Thickness(2, 4, 4, 4),
                IconDisplay = IconStyle.Icon,
                Padding = new Thickness(8),
                IconBrush = WPF.GetBrush(BrushName.Red),
                Icon = "node-disconnect",
                ToolTip = "Disconnect"
            };
            disconnectButton.Click += DisconnectButton_Click;
            // The disconnect button is docked right and added first, so the jump button, added
            // last, fills the remaining width of the DockPanel.
            DockPanel.SetDock(disconnectButton, Dock.Right);
            dp.Children.Add(disconnectButton);
            dp.Children.Add(jumpButton);
            return dp;
        }
    }
}
