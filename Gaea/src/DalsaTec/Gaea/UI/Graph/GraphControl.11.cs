/*
 * Handles renaming and port-connection menus for the node graph canvas. RenameNode and RenameGroup
 * place the shared editable popup over the selected element, and its EditSuccess handler applies
 * the new text. For a node, that handler also refreshes port labels downstream, offers to rename a
 * matching preview bookmark and bound variable, and marks the graph changed. The port menus are
 * rebuilt into the shared _ctxOutPorts field; their click handlers hand the chosen target over by
 * setting ToPort and then ToNode before calling CreateConnection with no arguments.
 * MiInsertChokePoint adds a small Chokepoint node beside a source port and reconnects that port's
 * existing targets through it, and ShowQuickNavigationMenu lists the selected node's connected
 * neighbours.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using DalsaTec.Gaea.Engine.Support;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;
using DalsaTec.Gaea.Support;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Dialogs;
using DalsaTec.Gaea.UI.Dialogs.Supporting;
using DalsaTec.Gaea.UI.Enums;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Propulator;
using DalsaTec.Gaea.UI.Support;
using DalsaTec.Gaea.UI.Support.UndoRedo;
using DalsaTec.Gaea.UI.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalsaTec.Gaea.UI.Graph
{
    /// <summary>
    /// Control to house the nodes and render them in Graph Window
    /// </summary>
    public sealed partial class GraphControl : Control
    {
        /// <summary>
        /// Handles the EditSuccess event of the editablePopup control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="text">The text.</param>
        private void EditablePopup_EditSuccess(object sender, string text)
        {
            // Blank or whitespace-only text is ignored, so clearing the popup leaves the current
            // name unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return;
            // Only nodes and groups can be renamed; any other selected item matches neither branch
            // and nothing happens.
            if (this.SelectedItem is NodeElement selectedNode)
            {
                this.AppServices.DebugLog($"name changed {selectedNode.Node.GetName()} to {text}");

                // DisplayName is re-read from GetName after CustomName is set rather than copied
                // from text, so the label shows whatever name the node derives.
                selectedNode.Node.CustomName = text;
                selectedNode.DisplayName = selectedNode.Node.GetName();
                this.SelectedItem.Focus();

                // Walks every node element in the graph and resets the friendly name of each
                // connected input whose upstream node is the renamed one, so downstream port
                // labels follow the new name.
                var cx = O.Graph.Source.Values.GetEnumerator();
                while (cx.MoveNext())
                {
                    var item = cx.Current;

                    var portsRefToThis = item.Node.Inputs;

                    foreach (var port in portsRefToThis)
                    {
                        if (!Fx.IsConnected(port))
                            continue;

                        var cons = Fx.GetConnection(port);
                        // A connection lacking a port or node makes this chain null, which never
                        // equals the id, so such inputs are skipped.
                        if (cons?.Port?.Node?.Id != selectedNode.Id)
                            continue;

                        item.GetPort(port.Id).SetFriendlyName();
                    }
                }

                // update the preview header name if this node is open as a preview
                if (UpstreamPool.GetWindowByNode(selectedNode.Node) is RenderFractureWindow rfw && MessageBox.Show("This node has been bookmarked and opened as a preview. Would you also like to rename the preview?", "How to rename?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // this has been renamed, rename the bookmark as well
                    AppServices.GraphSaveMethodAccessor.RenameNodeBookmark(rfw.Node, text);
                }

                // A variable rename is offered only when exactly one binding has this node as its
                // source; with zero or several bindings, variables are left alone.
                var vbs = O.Shell.Vars.AllVariableBindings;

                if (vbs.Count(b => b.SourceNode == selectedNode.Node) == 1)
                {
                    // Same predicate as the count just checked, so exactly one binding matches
                    // here and First does not throw.
                    var vb = vbs.First(b => b.SourceNode == selectedNode.Node);
                    var varname = vb.BindingVariable;
                    var setname = selectedNode.Node.GetName();

                    // The name gets "-" and the node id appended when the node name does not
                    // pass Variables.IsValidName.
                    if (!Variables.IsValidName(setname))
                    {
                        // Example: a name that fails IsValidName on a node whose Id is 12 is
                        // proposed as that name followed by "-12".
                        setname = selectedNode.Node.GetName() + "-" + selectedNode.Id;
                    }

                    // Answering no keeps the old variable name, but the node rename above has
                    // already taken effect either way.
                    if (this.AppServices.BoxQuestion($"This node is connected to variable {vb.BindingVariable}. Would you like to rename it to {setname}?") == MessageBoxResult.Yes)
                    {
                        this.AppServices.GraphSaveMethodAccessor.RenameVariable(vb.BindingVariable, setname);
                    }
                }

                // The bookmark menu is rebuilt after any bookmark rename above, then the graph is
                // flagged as modified and GraphUpdated is raised.
                O.Shell.UpdateBookmarkMenu();
                O.Shell.SetAsChanged();
                this.AppServices.AppEvents.Fire(AppEventType.GraphUpdated);
            }
            else
            if (this.SelectedItem is GroupElement selectedGroup)
            {
                this.AppServices.DebugLog($"name group changed {selectedGroup.Group.GetName()} to {text}");

                // Group renames go through GraphSaveMethodAccessor.RenameGroup, and the label is
                // then re-read from the group and the element refreshed.
                this.AppServices.GraphSaveMethodAccessor.RenameGroup(selectedGroup.Group, text);
                selectedGroup.DisplayName = selectedGroup.Group.GetName();
                selectedGroup.Refresh();

                this.SelectedItem.Focus();

                O.Shell.SetAsChanged();
                this.AppServices.AppEvents.Fire(AppEventType.GraphUpdated);
            }
        }

        /// <summary>
        /// Renames the node.
        /// </summary>
        internal void RenameNode()
        {
            if (this.SelectedItem is NodeElement selectedNode)
            {
                // Positions the popup relative to the node and matches the node's width, so the
                // edit box sits over it; the current DisplayName seeds the text, and EditSuccess
                // applies the result.
                this.editablePopup.PlacementTarget = selectedNode;
                this.editablePopup.Placement = PlacementMode.RelativePoint;
                this.editablePopup.FontSize = 12;
                this.editablePopup.Width = selectedNode.ActualWidth;

                this.editablePopup.ShowPopup(selectedNode.DisplayName);
            }
        }

        /// <summary>
        /// Renames the group.
        /// </summary>
        internal void RenameGroup()
        {
            if (this.SelectedItem is GroupElement selectedGroup)
            {
                // Same placement as RenameNode, applied to the selected group; EditSuccess takes
                // the group branch when the edit completes.
                this.editablePopup.PlacementTarget = selectedGroup;
                this.editablePopup.Placement = PlacementMode.RelativePoint;
                this.editablePopup.FontSize = 12;
                this.editablePopup.Width = selectedGroup.ActualWidth;

                this.editablePopup.ShowPopup(selectedGroup.DisplayName);
            }
        }

        /// <summary>
        /// Shows the out ports menu.
        /// </summary>
        /// <param name="ne">The ne.</param>
        public void ShowOutPortsMenu(NodeElement ne)
        {
            // TryFindResource gives null when the PurpleWistful key is absent, and the cast then
            // passes null on to GetMenuItem.
            var green = (Brush)this.TryFindResource("PurpleWistful");

            // A new menu replaces _ctxOutPorts on every call; the first entry is a disabled
            // caption, not an action.
            this._ctxOutPorts = new ContextMenu();
            this._ctxOutPorts.Items.Add(new MenuItem() { Header = "Connect Existing Ports", IsEnabled = false });

            _ = this._ctxOutPorts.Items.Add(new Separator());
            // Outputs appear in Sequence order, and mask-typed ports are skipped so they are never
            // offered as a chokepoint source.
            var sorted = ne.Node.Outputs.OrderBy(x => x.Sequence).ToArray();
            foreach (var p in sorted)
            {
                var port = ne.GetPort(p.Id);
                if (port.Type == PortType.Mask)
                    continue;

                var mi = GetMenuItem(port, green);
                // MiInsertChokePoint expects the clicked item's Tag to be a PortElement and
                // returns without action otherwise.
                mi.Click += this.MiInsertChokePoint;
                _ = this._ctxOutPorts.Items.Add(mi);
            }
            this._ctxOutPorts.PlacementTarget = this;
            this._ctxOutPorts.IsOpen = true;
        }

        /// <summary>
        /// Handles the Click event of the MiInsertChokePoint control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MiInsertChokePoint(object sender, RoutedEventArgs e)
        {
            // Ignores clicks from anything other than a menu item tagged with a PortElement.
            if (sender is not MenuItem mi || mi.Tag is not PortElement pp)
                return;

            var thisNode = pp.ParentNode;
            // Example: a source node at X=100 with width 200 puts the chokepoint at X=390, on the
            // same Y.
            var position = new Float2(thisNode.Position.X + thisNode.ActualWidth + 90, thisNode.Position.Y);
            var chokepoint = new Chokepoint();

            var newNode = O.Graph.AddNode(chokepoint.Initialize(false), position);
            // The small size is set on both the element and its node and the scale applied;
            // UpdateLayout then makes ActualWidth reflect the small size before it is used to
            // place the downstream nodes.
            newNode.NodeSize = NodeSize.Small;
            newNode.Node.NodeSize = NodeSize.Small;
            newNode.ApplyScale(NodeSize.Small);
            newNode.Position = position;
            newNode.UpdateLayout();

            // Links the source port to the chokepoint's input port "s".
            this.CreateConnection(thisNode, pp, newNode, newNode.GetPort("s"));

            // Collects the source port's connections to nodes other than the chokepoint into a
            // list before any new connection is made, so the loop below does not walk
            // this.Connections while CreateConnection runs.
            var connections = new List<ConnectionElement>();
            foreach (var connection in this.Connections)
            {
                if (connection.Connection.Port == pp.Port && connection.Connection.ConnectedPort.Node.Id != newNode.Id)
                    connections.Add(connection);
            }

            // With no downstream connections, the chokepoint stays attached only to the source
            // port.
            if (connections.Count <= 0)
                return;

            foreach (var connection in connections)
            {
                var outputTo = Source[connection.Connection.ConnectedPort.Node.Id];
                var outportTo = outputTo.GetPort(connection.Connection.ConnectedPort.Id);
                // Example: chokepoint at X=390 with width 100 gives a threshold of 520; a target
                // at X=400 moves to X=704, while one at X=600 keeps its place.
                var newPosition = outputTo.Position.X < newNode.Position.X + newNode.ActualWidth + 30
                    ? new Float2(outputTo.Position.X + 304, outputTo.Position.Y)
                    : new Float2(outputTo.Position.X, outputTo.Position.Y);
                // The position is written to the element, its node and the canvas, so all three
                // agree.
                outputTo.Position = newPosition;
                outputTo.Node.Position = newPosition;
                GeneralHelper.SetCanvasPosition(outputTo, newPosition);

                // Connects the chokepoint's output port "o" to each former target port.
                this.CreateConnection(newNode, newNode.GetPort("o"), outputTo, outportTo);
            }
        }

        /// <summary>
        /// Shows the ports menu.
        /// </summary>
        /// <param name="ne">The node element.</param>
        /// <param name="hidePrimary">if set to <c>true</c> [hide primary].</param>
        public void ShowPortsMenu(NodeElement ne, bool hidePrimary = false)
        {
            // The graph reference is kept to be stored as the menu's Tag inside the deferred
            // delegate.
            var graph = this;
            // The menu is built in a Background-priority dispatcher callback, so this method
            // returns before the menu exists and it opens after pending higher-priority work.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
            {
                this._ctxOutPorts = new ContextMenu();
                this._ctxOutPorts.Items.Add(new MenuItem() { Header = this.AppServices.Texts["UI.ConnectNodePorts", "Connect Node Ports"], ToolTip = this.AppServices.Texts["UI.ConnectNodePorts.Description", "Manually connect a node to a specific port on this node (Ctrl-M)"] });
                _ = this._ctxOutPorts.Items.Add(new Separator());
                // The mask entry appears only for IMaskable nodes and is enabled only when
                // hidePrimary is false and a primary input exists.
                if (ne.Node is IMaskable m)
                {
                    var miAddMaskPort = new MenuItem()
                    {
                        Header = this.AppServices.Texts["UI.AddMask", "Add Mask"],
                        IsEnabled = !hidePrimary && m.PrimaryInput != null,
                        ToolTip = this.AppServices.Texts["UI.AddMask.Description", "Adds mask connection to a node that supports the masking port (Ctrl-M)"],
                        Tag = ne
                    };

                    // Nodes with mask visibility get a submenu offering Classic (Tag "c") and
                    // Visible (Tag "v") variants.
                    if (m is IMaskable && m.HasMaskVisibility)
                    {
                        var mi = new MenuItem() { Header = this.AppServices.Texts["UI.AddMask", "Add Mask"] };
                        mi.Items.Add(new MenuItem() { Header = this.AppServices.Texts["UI.CreateClassic", "Create Classic"], Tag = "c" });
                        mi.Items.Add(new MenuItem() { Header = this.AppServices.Texts["UI.CreateVisible", "Create Visible"], Tag = "v" });

                        miAddMaskPort.Items.Add(mi);
                    }

                    miAddMaskPort.Click += this.miAddMaskPort_Click;
                    _ = this._ctxOutPorts.Items.Add(miAddMaskPort);
                }

                // Add Port is always enabled; its Tag carries the node element that
                // MiAddPort_Click reads.
                var miAddPort = new MenuItem() { Header = this.AppServices.Texts["UI.AddPort", "Add Port"], IsEnabled = true, ToolTip = this.AppServices.Texts["UI.ConnectTo", "Connect to the node's primary input port (Ctrl-M)"], Tag = ne };
                miAddPort.Click += this.MiAddPort_Click;

                _ = this._ctxOutPorts.Items.Add(miAddPort);

                // This entry has no click handler and serves as a label for the port list that
                // follows.
                _ = this._ctxOutPorts.Items.Add(new MenuItem() { Header = this.AppServices.Texts["UI.ConnectToOtherPorts", "Connect To Other Ports"] });

                // One item per input port, sorted alphabetically by header text rather than by
                // Sequence.
                var ports = ne.Node.Inputs;
                MenuItem[] portMenuItems = new MenuItem[ports.Length];
                for (var i3 = 0; i3 < ports.Length; i3++)
                {
                    var port = ports[i3];
                    portMenuItems[i3] = GetMenuItem(port, this.DirectionalBrush);
                }
                var sortedItems = portMenuItems.OrderBy(x => x.Header.ToString());
                foreach (var mni in sortedItems)
                {
                    _ = this._ctxOutPorts.Items.Add(mni);
                }
                // The menu is also assigned as the node's ContextMenu, tagged with the graph, and
                // opened at the mouse position.
                ne.ContextMenu = this._ctxOutPorts;
                this._ctxOutPorts.Tag = graph;
                this._ctxOutPorts.PlacementTarget = ne;
                this._ctxOutPorts.Placement = PlacementMode.MousePoint;
                this._ctxOutPorts.IsOpen = true;
            });
        }

        /// <summary>
        /// Handles the Click event of the miAddMaskPort control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void miAddMaskPort_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks unless the menu item's Tag holds a NodeElement.
            if (sender is not MenuItem mi || mi.Tag is not NodeElement ne)
                return;

            var ports = ne.Node.Ports;
            var newPort = new Port("m", PortType.Mask);
            newPort.Node = ne.Node;
            // A mask port "m" with Sequence int.MaxValue sorts after every other port when ports
            // are ordered by Sequence.
            newPort.Sequence = int.MaxValue;
            ports.Add(newPort);

            // The element builds and shows its mask port from the node's updated port list, and
            // that element becomes the connection target.
            ne.SetMaskPort();
            ne.SetMaskPortVisibility();
            this.ToPort = ne.mask;

            // If the element did not produce a mask port, no connection is attempted.
            if (this.ToPort != null)
            {
                this.ToNode = this.ToPort.ParentNode;

                this.CreateConnection();
            }
        }

        /// <summary>
        /// Handles the Click event of the MiAddPort control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MiAddPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.Tag is not NodeElement ne)
                return;

            // Connects to the node's primary input; a node without a primary input, or without an
            // element for that port, gets no connection.
            var port = ne.Node.GetPrimaryInput();

            if (port is not null)
            {
                this.ToPort = ne.GetPort(port.Id);

                if (this.ToPort != null)
                {
                    this.ToNode = this.ToPort.ParentNode;

                    this.CreateConnection();
                }
            }
        }

        /// <summary>
        /// Handles the Closed event of the CtxPorts control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CtxPorts_Closed(object sender, RoutedEventArgs e)
        {
            // Closing the menu removes the temporary dragged connection, whether or not an entry
            // was chosen.
            this.RemoveDraggedConnection();
        }

        /// <summary>
        /// Handles the Click event of the MiOutPort control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MiOutPort_Click(object sender, RoutedEventArgs e)
        {
            // When the sender is not a menu item, ToPort keeps its previous value and may still
            // trigger a connection below.
            if (sender is MenuItem mi)
                this.ToPort = mi.Tag as PortElement;

            if (this.ToPort != null)
            {
                this.ToNode = this.ToPort.ParentNode;

                this.CreateConnection();
            }
        }

        /// <summary>
        /// Handles the Click event of the MiInPort control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void MiInPort_Click(object sender, RoutedEventArgs e)
        {
            // Same behaviour as MiOutPort_Click: a non-menu sender leaves the earlier ToPort in
            // place.
            if (sender is MenuItem mi)
                this.ToPort = mi.Tag as PortElement;

            if (this.ToPort != null)
            {
                this.ToNode = this.ToPort.ParentNode;

                this.CreateConnection();
            }
        }

        /// <summary>
        /// Shows the quick navigation menu.
        /// </summary>
        public void ShowQuickNavigationMenu()
        {
            // Navigation is offered only when a node, not a group or other item, is selected.
            if (this.SelectedItem is not NodeElement ne)
                return;

            var ctx = new ContextMenu();

            var menuItems = new List<MenuItem>();

            // DirectionalBrush is shared state: after this call, ShowPortsMenu also colours its
            // port items with the navigation brush.
            this.DirectionalBrush = this.TryFindResource("NavigationBrush") as SolidColorBrush;

            foreach (var input in ne.Node.Inputs)
            {
                // Incoming connections whose target is this node and input; each item names the
                // upstream source port and node.
                var items = this.Connections.Where(x => x.Connection.ConnectedPort.Node.Id == ne.Id && x.Connection.ConnectedPort.Id == input.Id);
                foreach (var item in items)
                {
                    menuItems.Add(GetNavMenuItem(item.Connection.Port.Id, item.Connection.Port.Node, true));
                }
            }

            foreach (var output in ne.Node.Outputs)
            {
                // Outgoing connections from this node's output; each item names the downstream
                // target port and node.
                var items = this.Connections.Where(x => x.Connection.Port.Node.Id == ne.Id && x.Connection.Port.Id == output.Id);
                foreach (var item in items)
                {
                    menuItems.Add(GetNavMenuItem(item.Connection.ConnectedPort.Id, item.Connection.ConnectedPort.Node, false));
                }
            }

            // An empty list shows a disabled placeholder; otherwise a disabled caption heads the
            // navigation entries.
            if (menuItems.Count == 0)
            {
                var noNav = new MenuItem();
                noNav.Header = "No Navigation Options";
                noNav.IsEnabled = false;

                _ = ctx.Items.Add(noNav);
            }
            else
            {
                var chooseNav = new MenuItem();
                chooseNav.Header = "Choose Navigation Option";
                chooseNav.IsEnabled = false;

                _ = ctx.Items.Add(chooseNav);

                foreach (var item in menuItems)
                {
                    _ = ctx.Items.Add(item);
                }
            }

            ctx.PlacementTarget = ne;
            ctx.Placement = PlacementMode.Right;
            ctx.IsOpen = true;
        }

        /// <summary>
        /// Builds a header such as "Out [Erosion]" for port "Out" on a node named Erosion, stores
        /// the node id in Tag for NavMenuItem_Click, and sets the tooltip by whether the link was
        /// reached through an input.
        /// </summary>
        private MenuItem GetNavMenuItem(string s, Node node, bool isInPort = false)
        {
            var menuItem = new MenuItem()
            {
                Header = s + " [" + node.GetName() + "]",
                Tag = (object)node.Id,
                ToolTip = isInPort ? "Upstream Output" : "Downstream Output",
                Foreground = this.DirectionalBrush
            };
            menuItem.Click += this.NavMenuItem_Click;
            return menuItem;
        }
    }
}
