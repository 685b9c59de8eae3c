/*
 * Builds and handles the graph's context menus and the rename popup. Most entry points act on
 * `Selection.Current` and return early when it is not the expected element type. The port menus
 * share the `FromPort`, `ToPort` and `ToNode` fields: a click handler sets `ToPort` and then
 * `ToNode` before calling `CreateConnection`, and closing the ports menu calls
 * `RemoveDraggedConnection`. The underlay toggle keeps the session id, the terrain-state id, the
 * pin menu check and each node's `IsUnderlay` flag in step. `RefreshNodeMenu` switches the node
 * menu between its single-node and multi-node layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Toolbars;
using Node = DalsaTec.Gaea.Engine.Fx.Node;
using DalsaTec.Gaea.Resources.Localization;
using System.Windows.Controls;
using DalsaTec;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea
{
    public sealed partial class GraphControl : Control
    {
        /// <summary>
        /// Builds a fresh `ContextMenu` on every call and lets `PortalMenuGenerator` fill it for
        /// the selected node. The menu then opens at the mouse pointer. It does nothing unless a
        /// node is selected.
        /// </summary>
        internal void ShowPortalMenu()
        {
            if (Selection.Current is not NodeElement node) return;

            ContextMenu ctx = new ContextMenu();
            PortalMenuGenerator generator = new PortalMenuGenerator(ctx);

            generator.GeneratePortalsMenu(node);

            ctx.PlacementTarget = node;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ctx.IsOpen = true;
        }

        /// <summary>
        /// Keeps the Arrange menu in `_miArrange` so `RefreshNodeMenu` can show or collapse it
        /// later. That method uses `?.` on this field, so it copes with the menu not being built
        /// yet.
        /// </summary>
        private MenuItem CreateArrangeMenu()
        {
            _miArrange = new MenuItem { Header = "Arrange" };
            _miArrange.Items.Add(CreateAlignMenu());
            _miArrange.Items.Add(CreateDistributeMenu());
            return _miArrange;
        }
        /// <summary>
        /// Builds two groups under their own headers, separated by a line: Left/Center/Right for
        /// horizontal and Top/Middle/Bottom for vertical. Each `AddSubmenu` call pairs a key string
        /// such as "node.align-left" with the visible label.
        /// </summary>
        private static MenuItem CreateAlignMenu()
        {
            MenuItem parent = new MenuItem { Header = "Align" };

            MenuItem mniLeft = null, mniHorizontalCenter = null, mniRight = null, mniTop = null, mniVertical = null, mniBottom = null;

            AddHeader(parent, "Horizontal");
            AddSubmenu(parent, ref mniLeft, "node.align-left", "Left");
            AddSubmenu(parent, ref mniHorizontalCenter, "node.align-center-horizontal", "Center");
            AddSubmenu(parent, ref mniRight, "node.align-right", "Right");

            AddSeparator(parent);
            AddHeader(parent, "Vertical");

            AddSubmenu(parent, ref mniTop, "node.align-top", "Top");
            AddSubmenu(parent, ref mniVertical, "node.align-middle-vertical", "Middle");
            AddSubmenu(parent, ref mniBottom, "node.align-bottom", "Bottom");

            return parent;
        }

        /// <summary>
        /// Builds a Distribute menu with exactly two entries, horizontal and vertical, in the same
        /// key-plus-label form as the Align menu.
        /// </summary>
        private static MenuItem CreateDistributeMenu()
        {
            MenuItem parent = new MenuItem { Header = "Distribute" };
            MenuItem horizontal = null, vertical = null;

            AddSubmenu(parent, ref horizontal, "node.distribute-horizontal", "Horizontally");
            AddSubmenu(parent, ref vertical, "node.distribute-vertical", "Vertically");

            return parent;
        }

        /// <summary>
        /// Does nothing when the selection is not a node; otherwise hands the selected node to
        /// `SetUnderlay`, which decides between setting and clearing.
        /// </summary>
        internal void ToggleUnderlay()
        {
            if (Selection.Current is NodeElement elm)
            {
                SetUnderlay(elm);
            }
        }

        /// <summary>
        /// Toggles the underlay. Picking the node that is already the underlay clears it, and
        /// picking another node moves the underlay there. The id is stored on both the session and
        /// the graph, so both must change together.
        /// </summary>
        internal void SetUnderlay(NodeElement ne)
        {
            // The node is already the underlay, so this branch clears it. Zero is the "no
            // underlay" value written to both the session and the terrain state.
            if (ProjectSession.UnderlayNodeId == ne.Id)
            {
                ProjectSession.UnderlayNodeId = 0;
                ProjectSession.TerrainState.UnderlayNode = 0;
                _miPinUnderlay.IsChecked = false;
                // Raised only after both ids are reset, so listeners see a consistent state.
                ProjectSession.OnUnderlayNodeIdChanged();
                ne.IsUnderlay = false;
                G.RaiseNodeUnunderlay(ne.Node);
                // The Explorer tree is rebuilt only outside project loading.
                if (!O.IsLoading)
                {
                    O.Explorer?.RecreateTree();
                }
            }
            else
            {
                // Iterates a `ToArray` snapshot of `Source.Values` and clears the flag on every
                // node element. This leaves at most the new target marked afterwards.
                foreach (var entry in Source.Values.ToArray())
                {
                    entry.IsUnderlay = false;
                }

                // Color nodes are refused with an alert. By this point every element's
                // `IsUnderlay` flag has already been cleared, but neither session id is written in
                // that case.
                if (!ne.Node.IsColor)
                {
                    _miPinUnderlay.IsChecked = true;
                    ProjectSession.UnderlayNodeId = ne.Id;
                    ProjectSession.TerrainState.UnderlayNode = ne.Id;
                    ProjectSession.OnUnderlayNodeIdChanged();
                    ne.IsUnderlay = true;
                    G.RaiseNodeUnderlay(ne.Node);
                    if (!O.IsLoading)
                    {
                        O.Explorer?.RecreateTree();
                    }
                }
                else
                {
                    O.Shell.ShowAlert("Underlay not set", "This node is not suitable for Underlay usage.");
                }
            }
        }

        /// <summary>
        /// When the rename popup closes, keyboard focus goes back to the selected element, if there
        /// is one.
        /// </summary>
        private void EditablePopup_Closed(object sender, EventArgs e)
        {
            Selection.Current?.Focus();
        }
        /// <summary>
        /// With two or more nodes selected, only Arrange and Mix are shown and the single-node
        /// items are collapsed. A selection count of zero or one takes the single-node layout,
        /// which reverses every visibility.
        /// </summary>
        internal void RefreshNodeMenu()
        {
            if (Selection.Nodes.Count > 1)
            {
                _miArrange?.Visible();
                _miReset.Collapse();
                _miRename.Collapse();
                _miBookmark.Collapse();
                _miPin.Collapse();
                _miReplace.Collapse();
                _miChokePoint.Collapse();
                _miMix.Visible();
                _separator1CopyPaste.Collapse();
                _miCopy.Collapse();
                _miPaste.Collapse();
                _separator2CopyPaste.Collapse();
                _miShowViewport.Collapse();
                _miPortal.Collapse();
                _miPinUnderlay.Collapse();
                _miIgnoreUnderlay.Collapse();
            }
            else
            {
                _miArrange?.Collapse();
                _miReset.Visible();
                _miRename.Visible();
                _miBookmark.Visible();
                _miPin.Visible();
                _miReplace.Visible();
                _miChokePoint.Visible();
                _miMix.Collapse();
                _separator1CopyPaste.Visible();
                _miCopy.Visible();
                _miPaste.Visible();
                _separator2CopyPaste.Visible();
                _miShowViewport.Visible();
                _miPortal.Visible();
                _miPinUnderlay.Visible();
                _miIgnoreUnderlay.Visible();
            }
        }

        /// <summary>
        /// Names that are empty or only whitespace are ignored, so nothing is renamed and no undo
        /// entry is added.
        /// </summary>
        private void EditablePopup_EditSuccess(object sender, string text)
        {
            if (string.IsNullOrEmpty(text.Trim())) { return; }

            if (Selection.Current is NodeElement nodeElement)
            {
                // The undo entry is built before the name is assigned, so its message still holds
                // the old name.
                U.Add(U.GraphModified($"Node renamed: {nodeElement.Node.Name} renamed to {text}."));
                nodeElement.Node.Name = text;
                nodeElement.DisplayName = nodeElement.Node.Name;
                Selection.Current.Focus();


                // Every input port in the graph that consumes from the renamed node gets its
                // friendly name refreshed. This happens because port labels include the source
                // node's name.
                foreach (NodeElement elm in O.Graph.Source.Values)
                {
                    foreach (Port port in elm.Node.Ins)
                    {
                        if (port.IsConsuming)
                        {
                            if (port.Connection?.Target?.Parent?.Id == nodeElement.Id)
                            {
                                elm.GetPort(port.Name).SetFriendlyName();
                            }
                        }
                    }
                }

                // Only nodes with a `SaveDefinition` ask whether their output filename should
                // follow the new name. Answering Yes sets the filename to the raw popup text.
                if (nodeElement.Node.SaveDefinition != null)
                {
                    if (MboxService.MBox(O.Shell, Messages.Graph_RenameNode_UpdateFilename_Msg, Messages.Graph_RenameNode_UpdateFilename_Title, MessageBoxButton.YesNo, QTaskDialogIcon.Question).Result == QTaskDialogButtonResult.Yes)
                    {
                        nodeElement.Node.SaveDefinition.Filename = text;
                    }
                }

                // The variable prompt appears only when exactly one binding points at this node.
                // With zero or several bindings the variable is left alone.
                VarBinding[] bindings = V.Bindings.Where(x => x.Node == nodeElement.Id).ToArray();
                if (bindings.Length == 1)
                {
                    VarBinding var = bindings[0];

                    string newName = nodeElement.Node.Name;
                    // Avoids a name clash by appending the node id. For example, renaming node 12
                    // to "Erosion" when a variable "Erosion" already exists proposes "Erosion_12".
                    if (V.Variables.ContainsKey(newName))
                    {
                        newName = $"{nodeElement.Node.Name}_{nodeElement.Id}";
                    }
                    if (MboxService.MBox(O.Shell, string.Format(Messages.Graph_RenameNode_RenameVariable_Msg, var.Variable, newName), Messages.Graph_RenameNode_RenameVariable_Title, MessageBoxButton.YesNo, QTaskDialogIcon.Information).Result == QTaskDialogButtonResult.Yes)
                    {
                        V.RenameVariable(var.Variable, newName);
                    }
                }

                // The bookmark menu, the Explorer tree and the variable views all show node names,
                // so each is refreshed after the rename.
                O.Shell.UpdateBookmarkMenu();
                O.Explorer?.RecreateTree();
                V.RaiseVariablesRefreshed();
            }
            else if (Selection.Current is GroupElement)
            {
                // Groups skip the port, filename and variable steps. Only the group name, its
                // display, the Explorer tree and the variable views are refreshed.
                GroupElement group = Selection.Current as GroupElement;
                U.Add(U.GraphModified($"Group renamed: {group.Group.Name} renamed to {text}."));
                group.RenameGroup(text);
                group.Refresh();
                Selection.Current.Focus();

                O.Explorer?.RecreateTree();
                V.RaiseVariablesRefreshed();
            }
        }

        /// <summary>
        /// Places the rename popup 10 units right of and below the node's corner. It is as wide as
        /// the node but never narrower than 96. The popup's `EditSuccess` handler applies the
        /// result.
        /// </summary>
        internal void RenameNode()
        {
            if (Selection.Current is NodeElement node)
            {

                editablePopup.PlacementTarget = node;
                editablePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                editablePopup.HorizontalOffset = 10;
                editablePopup.VerticalOffset = 10;
                editablePopup.MinWidth = 96;
                editablePopup.Width = node.ActualWidth;

                editablePopup.ShowPopup(node.DisplayName);
            }
        }

        internal void RenameGroup()
        {
            if (Selection.Current is GroupElement group)
            {

                editablePopup.PlacementTarget = group;
                editablePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                editablePopup.HorizontalOffset = 10;
                editablePopup.VerticalOffset = 10;
                editablePopup.MinWidth = 96;
                // Group width is converted to screen units by the zoom and kept between 96 and
                // 300. A 400-wide group at zoom 0.5 gives 200, at zoom 1 gives 300, and at zoom
                // 0.2 gives 96.
                editablePopup.Width = Math.Clamp(group.ActualWidth * ViewportZoom, 96, 300);

                editablePopup.ShowPopup(group.DisplayName);
            }
        }

        /// <summary>
        /// Lists the node's output ports sorted by `Order`, skipping collapsed ones. Clicking an
        /// entry inserts a chokepoint on that port. The first entry is a disabled title, not an
        /// action.
        /// </summary>
        public void ShowOutPortsMenu(NodeElement ne)
        {
            var brushConnected = (Brush)this.FindResource("Accent-Muted-Green");

            MenuItem CreatePortMenuItem(PortElement child)
            {
                var childItem = new MenuItem()
                {
                    Header = child.DisplayName,
                    Tag = child
                };

                // Ports that already have a connection get the connect icon and the muted green
                // border, so the user can tell them apart.
                if (child.Port.IsConnected)
                {
                    childItem.Icon = "port-connect";
                    childItem.BorderBrush = brushConnected;
                }

                return childItem;
            }

            _ctxOutPorts = new ContextMenu();
            _ctxOutPorts.Items.Add(new MenuItem { Header = "Insert chokepoint at...", IsEnabled = false });
            _ctxOutPorts.Items.Add(new Separator());

            var orderedPorts = ne.Node.Outs.OrderBy(x => x.Order);


            foreach (Port port in orderedPorts)
            {
                PortElement child = ne.GetPort(port.Name);

                if (child.Type != PortElementType.Collapsed)
                {
                    var childItem = CreatePortMenuItem(child);
                    childItem.Click += MiInsertChokePoint;

                    _ctxOutPorts.Items.Add(childItem);
                }
            }

            _ctxOutPorts.PlacementTarget = this;
            _ctxOutPorts.IsOpen = true;
        }
        /// <summary>
        /// The `PortElement` travels in the item's `Tag`. Items without one are ignored.
        /// </summary>
        private void MiInsertChokePoint(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {

                if (menuItem.Tag is PortElement portElement)
                {
                    InsertChokePointFromPort(portElement);
                }
            }
        }
        /// <summary>
        /// Builds the menu asynchronously at `ContextIdle` priority, so it opens after pending
        /// input and layout work. The list shows the opposite side of `FromPort`: if `FromPort` is
        /// an input, the target node's outputs are offered, and otherwise its inputs. With no
        /// `FromPort`, only the mask and add-port options can appear.
        /// </summary>
        public void ShowPortsMenu(NodeElement ne, bool hidePrimary = false)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                _ctxPorts = new ContextMenu();
                _ctxPorts.Items.Add(new MenuItem { Header = ne.DisplayName, IsEnabled = false });
                _ctxPorts.Items.Add(new Separator());

                var brushConnected = (Brush)this.FindResource("Accent-Muted-Green");

                MenuItem CreatePortMenuItem(PortElement child)
                {
                    var childItem = new MenuItem
                    {
                        Header = child.DisplayName,
                        Tag = child
                    };

                    if (child.Port.IsConnected)
                    {
                        childItem.Icon = "port-connect";
                        childItem.BorderBrush = brushConnected;
                    }

                    return childItem;
                }

                if (FromPort != null)
                {
                    if (FromPort.IsIn())
                    {


                        var orderedPorts = ne.Node.Outs.OrderBy(x => x.Order);

                        foreach (Port port in orderedPorts)
                        {
                            PortElement child = ne.GetPort(port.Name);

                            if (child.Type != PortElementType.Collapsed)
                            {
                                // `HasFlag` with a combined value is true only when the port type
                                // carries every one of those flags. Only such ports are skipped
                                // when `hidePrimary` is set.
                                if (hidePrimary && child.Port.Type.HasFlag(PortType.Data | PortType.Material | PortType.Additional))
                                {
                                    continue;
                                }

                                var childItem = CreatePortMenuItem(child);
                                childItem.Click += MiOutPort_Click;

                                _ctxPorts.Items.Add(childItem);
                            }
                        }
                    }
                    else
                    {
                        var orderedPorts = ne.Node.Ins.OrderBy(x => x.Order);
                        foreach (Port port in orderedPorts)
                        {
                            PortElement child = ne.GetPort(port.Name);
                            if (child.Type != PortElementType.Collapsed)
                            {
                                if (hidePrimary && child.Port.Type.HasFlag(PortType.In | PortType.Additional))
                                {
                                    continue;
                                }

                                var childItem = CreatePortMenuItem(child);
                                childItem.Click += MiInPort_Click;

                                _ctxPorts.Items.Add(childItem);
                            }
                        }
                    }
                }

                // Offered only for maskable nodes that do not yet have a mask.
                if (ne.Node.IsMaskable && ne.Node.IsMasked == false)
                {
                    _ctxPorts.Items.Add(new Separator());
                    var miMask = new MenuItem() { Header = "Add as Mask", Tag = ne, Icon = "mask" };
                    miMask.Click += miAddMaskPort_Click;
                    _ctxPorts.Items.Add(miMask);
                }

                // Offered while the node allows port creation and has fewer inputs than
                // `MaxPorts`. For example, with `MaxPorts` set to 4, the option disappears once
                // there are 4 inputs.
                if (ne.Node.Metadata.CanCreatePorts && ne.Node.Ins.Length < ne.Node.Metadata.MaxPorts)
                {
                    _ctxPorts.Items.Add(new Separator());

                    var miNewPort = new MenuItem() { Header = "Add new port", Tag = ne, Icon = "copy-plus" };
                    miNewPort.Click += MiAddPort_Click;
                    _ctxPorts.Items.Add(miNewPort);
                }

                // `RemoveDraggedConnection` runs on every close, whether an item was picked or the
                // menu was dismissed.
                _ctxPorts.Closed += CtxPorts_Closed;

                _ctxPorts.PlacementTarget = this;
                _ctxPorts.IsOpen = true;
            });
        }

        private void miAddMaskPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.Tag is NodeElement nodeElement)
                {
                    // Adds an input port named "Mask" with `Order` 66, wires the node's mask
                    // element, and connects it as the new `ToPort` without counting as a user
                    // action. The node is then rebuilt through `B.SafelyBuildNode`.
                    nodeElement.Node.Ports.Add(new Port("Mask", PortType.In) { Parent = nodeElement.Node , Order = 66});
                    nodeElement.SetMaskPort();
                    nodeElement.SetMaskPortVisibility();

                    ToPort = nodeElement.mask;
                    if (ToPort != null)
                    {
                        ToNode = ToPort.ParentNode;
                        CreateConnection(userInitiated: false);
                        B.SafelyBuildNode(nodeElement.Node, true, false);
                    }
                    

                }
            }
        }

        private void MiAddPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                if (menuItem.Tag is NodeElement nodeElement)
                {
                    // `AddNewPort` can return null, and the port element lookup can fail too.
                    // Either way nothing is connected. On success the new port becomes the target
                    // and the node is selected.
                    var createdPort = nodeElement.Node.AddNewPort();
                    if (createdPort != null)
                    {
                        ToPort = nodeElement.GetPort(createdPort.Name);
                        if (ToPort != null)
                        {
                            ToNode = ToPort.ParentNode;
                            CreateConnection(userInitiated: false);
                            nodeElement?.Select();
                        }
                    }
                }
            }
        }

        private void CtxPorts_Closed(object sender, RoutedEventArgs e)
        {
            RemoveDraggedConnection();
        }

        private void MiOutPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // `ToPort` comes from the clicked item's `Tag`. `ToNode` is derived from it before
                // `CreateConnection`, which depends on both.
                ToPort = menuItem.Tag as PortElement;
            }

            if (ToPort != null)
            {
                ToNode = ToPort.ParentNode;
                CreateConnection(userInitiated: true);
            }
        }

        private void MiInPort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem)
            {
                // Same steps as the output handler. The connection direction follows from
                // `FromPort` together with this input target.
                ToPort = menuItem.Tag as PortElement;
            }

            if (ToPort != null)
            {
                ToNode = ToPort.ParentNode;
                CreateConnection(userInitiated: true);
            }
        }

        /// <summary>
        /// Lists every node wired to the selected node. For each input port, connections whose
        /// `Parent` is that port yield their upstream `Target`. For each output port, connections
        /// whose `Target` is that port yield the downstream `Parent`.
        /// </summary>
        public void ShowQuickNavigationMenu()
        {
            if (Selection.Current is not NodeElement nodeElm) return;

            ContextMenu ctx = new ContextMenu();
            List<MenuItem> items = new();

            // `DirectionalBrush` must be set before `GetNavMenuItem` is called, because each item
            // reads it for its border.
            DirectionalBrush = this.FindResource("Accent-Muted-Purple") as SolidColorBrush;

            foreach (var port in nodeElm.Node.Ins)
            {
                foreach (var from in Connections.Where((ConnectionElement x) => x.Connection.Parent == port))
                {
                    items.Add(GetNavMenuItem(from.Connection.Target.Name, from.Connection.Target.Parent, true));
                }
            }
            foreach (var port in nodeElm.Node.Outs)
            {
                foreach (var from in Connections.Where((ConnectionElement x) => x.Connection.Target == port))
                {
                    items.Add(GetNavMenuItem(from.Connection.Parent.Name, from.Connection.Parent.Parent));
                }
            }

            // A node with no connections gets a single disabled notice in place of the list.
            if (items.Count == 0)
            {
                ctx.Items.Add(new MenuItem() { Header = "Node is not connected", IsEnabled = false });
            }
            else
            {
                ctx.Items.Add(new MenuItem() { Header = "Navigate to", IsEnabled = false });

                foreach (var child in items)
                {
                    ctx.Items.Add(child);
                }
            }

            ctx.PlacementTarget = nodeElm;
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            ctx.IsOpen = true;
        }

        /// <summary>
        /// The header reads "port | node" and the `Tag` holds the other node's id for the click
        /// handler. Input-side entries use the left-arrow icon and output-side entries the
        /// right-arrow icon.
        /// </summary>
        MenuItem GetNavMenuItem(string s, Node node, bool isInPort = false)
        {
            MenuItem ret = new MenuItem
            {
                Header = s + " | " + node.Name,
                Tag = node.Id,
                Icon = isInPort ? "arrow-left-rhombus" : "arrow-right-rhombus",
                BorderBrush = DirectionalBrush
            };

            ret.Click += NavMenuItem_Click;

            return ret;
        }

        private void NavMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Items whose `Tag` is not an int are ignored. The id is then looked up in `Source`.
            if (((FrameworkElement)sender).Tag is not int id) return;

            NodeElement nodeElm = Source[id];
            if (nodeElm != null)
            {
                // Switches to the node's graph tab first when it lives on another tab, then
                // selects the node and zooms to the selection.
                if (G.GraphTabIndex != nodeElm.GraphIndex)
                {
                    O.GraphArea.SelectGraphTab(nodeElm.GraphIndex);
                }
                Selection.Add(nodeElm);
                nodeElm.Select();
                ZoomSelection();
            }
        }

        private void ShowCollapsedOutOutMenu()
        {
            // Opens the connection dialog later, at `Render` priority. `ShowDialog` returning true
            // creates the connection. False or null clears the pending connection references.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                var ctrl = new CreateConnectionWindow() { graph = this };
                if (ctrl.ShowDialog() ?? false)
                {
                    CreateConnection(userInitiated: true);
                }
                else
                {
                    ClearConnectionReferences();
                }
            });
        }
    }
}
