/*
 * Builds and configures the graph editor's node context menus and carries out the actions behind
 * some of their items. Node_ContextMenuOpening, which HookupContextMenu attaches to the nodes,
 * picks one of several layouts of the shared menu based on how many nodes are selected, whether
 * Ctrl is held and the bake state. The portal and navigation menus are instead built fresh as
 * popups placed to the right of the selected item. Connections are made by setting the _fromShape,
 * _fromPort, _toShape and _toPort fields and then calling CreateConnection, so those fields carry
 * state from one step or menu click to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Layers;
using Gaea.Layers.Snow;
using Gaea.Layers.Utility;
using Gaea.UI.Core;
using Gaea.UI.Graph.Internal;
using Gaea.Utilities.Extensions;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;

namespace Gaea.UI.Graph {
    public partial class GraphBase {
        /// <summary>
        /// Inserts a new Combine node to the right of two nodes and wires the first node's port to
        /// its "Input" and the second's to its "Input2", then leaves only the new node selected.
        /// </summary>
        void CombineOutPorts() {
            // The port names are copied first because the four connection fields are overwritten
            // below before each CreateConnection call.
            string _fromPort_ = _fromPort;
            string _toPort_ = _toPort;
            NodeVisual _fs = _fromShape as NodeVisual;
            NodeVisual _ts = _toShape as NodeVisual;
            LayerBase fl = _fs.GetLayer();
            LayerBase tl = _ts.GetLayer();
            // The new node is created, added to the diagram and tagged with the currently loaded
            // graph index before its layer is read back.
            RadDiagramShape rds = CreateNewNode(Activator.CreateInstance(typeof(Combine)) as LayerBase , true, false);
            NodeVisual dt = AddShape(rds, null, false) as NodeVisual;
            AttachedProperties.SetGraphIndex(dt, GlobalUI.loaded);
            // ReSharper disable once PossibleNullReferenceException
            dt.Reinitialize(true);
            LayerBase dl = dt.GetLayer();
            // The new node goes beside the right-most of the two nodes, at the vertical midpoint.
            // For example, with Y values 100 and 300, yt is 200 and y is 100 + 100 = 200.
            double x = Math.Max(_fs.Position.X, _ts.Position.X);
            double yt = Math.Abs(Math.Min(_fs.Position.Y, _ts.Position.Y) -
                                 Math.Max(_fs.Position.Y, _ts.Position.Y));
            double y = Math.Min(_fs.Position.Y, _ts.Position.Y) + yt / 2;
            dt.Position = new Point(x + (NodeDistance * GlobalUI.graphMeta.nodePlacement.horizontalFactor), y);
            // CreateConnection takes no arguments, so all four fields are set before each call.
            _fromShape = _fs;
            _fromPort = _fromPort_;
            _toShape = dt;
            _toPort = "Input";
            CreateConnection(); //From
            _fromShape = _ts;
            _fromPort = _toPort_;
            _toShape = dt;
            _toPort = "Input2";
            // This test uses the copied port names, because _toPort has already been set to
            // "Input2" here.
            if (fl is Snow && tl is Snow && _fromPort_ == "Snow" && _toPort_ == "Snow") {
                // For a Snow-to-Snow pair, the Combine parameters are changed before the second
                // connection is created.
                Combine cmb = dl as Combine;
                // ReSharper disable once PossibleNullReferenceException
                cmb.Parameters.GetInt("Method", 0).Value = 6;
                cmb.Parameters.GetDouble("Ratio", 0d).Value = 1.0;
            }
            CreateConnection(); //To
            UnselectAll();
            dt.IsSelected = true;
        }

        /// <summary>
        /// Returns the first item whose NodeVisual NGuid equals the layer's Id. It returns null for
        /// a null layer or when no item matches.
        /// </summary>
        public NodeVisual GetShape(LayerBase layer) {
            if (layer == null)
                return null;
            foreach (object item in from item in Items let tag = item as NodeVisual where tag != null let node = tag where node.NGuid == layer.Id select item)
                return item as NodeVisual;

            return null;
        }

        /// <summary>
        /// Lists the selected node's input ports, ordered by Order, as items that open a portal
        /// chooser. It returns without a menu when no node with a layer is selected.
        /// </summary>
        void ShowPortalQuickConnect() {
            LayerBase layer = null;
            NodeVisual node = SelectedItem as NodeVisual;
            if (node != null) {
                layer = node.GetLayer();
            }
            if (layer == null) return;
            ContextMenu contextMenu = new ContextMenu();
            contextMenu.Items.AddHeader("Connect to a portal");
            foreach (Port port in layer.Inputs.OrderBy(p => p.Order)) {
                MenuItem menuItem = new MenuItem {
                    Header = port.Name,
                    Tag = new PortalConnectionTag(layer.Id, port.Name)
                };
                menuItem.Click += QuickConnectPortal_Click;
                contextMenu.Items.Add(menuItem);
            }
            // The option to turn the node into a portal is offered only when it has at least one
            // output port that is not already publishing.
            if (layer.Ports.Any(p => p.PortType == PortType.Output && !p.IsPublishing)) {
                contextMenu.Items.Add(new Separator());
                ConvertToPortal(ref contextMenu);
            }
            contextMenu.PlacementTarget = SelectedItem as FrameworkElement;
            contextMenu.Placement = PlacementMode.Right;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Records the chosen port and its node as the connection source, then shows the organized
        /// portal list. If the sender's tag is not a PortalConnectionTag, an empty menu still
        /// opens.
        /// </summary>
        private void QuickConnectPortal_Click(object sender, RoutedEventArgs e) {
            ContextMenu apm = new ContextMenu();
            var p = (sender as MenuItem).Tag;
            if (p is PortalConnectionTag) {
                PortalConnectionTag connection = (PortalConnectionTag) p;
                _fromPort = connection.Port;
                _fromShape = GetShape(TerrainLayers.Find(connection.Layer));
                int count = 0;
                // GetOrganizedPortalsMenu reports through count how many portals it found. A count
                // of zero shows a single disabled placeholder item instead of the list.
                List<MenuItem> subItems = GetOrganizedPortalsMenu(ref count);
                if (count == 0) {
                    apm.Items.Add(new MenuItem {
                        Header = "No portals available",
                        IsEnabled = false,
                    });
                } else {
                    foreach (MenuItem mi in subItems) {
                        apm.Items.Add(mi);
                    }
                }
            }
            apm.PlacementTarget = SelectedItem as FrameworkElement;
            apm.Placement = PlacementMode.Right;
            apm.IsOpen = true;
        }

        /// <summary>
        /// Lists the nodes linked to the selected node. Ports are ordered by PortType, and each
        /// entry comes from CreateNavigationItem.
        /// </summary>
        void ShowNavigationMenu() {
            LayerBase layer = null;
            NodeVisual node = SelectedItem as NodeVisual;
            if (node != null) {
                layer = node.GetLayer();
            }
            if (layer == null) return;
            ContextMenu apm = new ContextMenu();
            List<MenuItem> propertyItems = new List<MenuItem>();
            foreach (Port port in layer.Ports.OrderBy(p => p.PortType)) {
                if (port.PortType == PortType.Output) {
                    // For an output port, every layer in TerrainLayers.All that has an output with
                    // the same name, compared case-insensitively, becomes an entry, so one port
                    // can produce several items.
                    foreach (LayerBase l in TerrainLayers.All.Where(other => other.Outputs.Any(o => String.Equals(o.Name, port.Name, StringComparison.CurrentCultureIgnoreCase)))) {
                        propertyItems.Add(CreateNavigationItem(port.DisplayName, l));
                    }
                } else if (port.IsUsed()) {
                    propertyItems.Add(CreateNavigationItem(port.DisplayName, TerrainLayers.Find(port.SourceLayer)));
                }
            }
            // With no entries, the menu shows only a notice header.
            if (propertyItems.Count == 0) {
                apm.AddHeader("Node is not connected");
            } else {
                apm.AddHeader("Navigate to", true);
                foreach (MenuItem mi in propertyItems) {
                    apm.Items.Add(mi);
                }
            }
            apm.PlacementTarget = SelectedItem as FrameworkElement;
            apm.Placement = PlacementMode.Right;
            apm.IsOpen = true;
        }

        /// <summary>
        /// Expects the sender's Tag to hold a layer Guid. If the hosting window is not a
        /// MainWindow, nothing happens.
        /// </summary>
        private void NavigateToNode_Click(object sender, RoutedEventArgs e) {
            MainWindow w = System.Windows.Window.GetWindow(this) as MainWindow;
            w?.GoToNode(TerrainLayers.Find((Guid) (sender as FrameworkElement).Tag));
        }

        /// <summary>
        /// Chooses which context menu a node shows. With more than one NodeVisual selected, it
        /// shows the multi-node layout. With Ctrl held, it swaps in a connection menu. Otherwise it
        /// uses the shared ctxProperties menu, in its single-node layout or in the reduced layout
        /// for a baked layer with no output.
        /// </summary>
        void Node_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            bool allBaked = false, bakeable = false;
            CurrentObject = sender;
            // The click position is converted through GetTransformedPoint and stored for later use
            // by menu actions.
            _mousePos = this.GetTransformedPoint(Mouse.GetPosition(this));
            if (SelectedItem == null) return;
            // Only items whose exact type is NodeVisual are counted, so other diagram items do not
            // make a selection count as multiple.
            if (SelectedItems.Count(t => t.GetType() == typeof(NodeVisual)) > 1) {
                allBaked = true;
                bakeable = true;
                foreach (object o in from object o in SelectedItems where o.GetType() == typeof(NodeVisual) select o) {
                    LayerBase lb = ((NodeVisual) o).GetLayer();
                    // The loop stops at the first baked layer whose Output() is null and clears
                    // bakeable. Unbaked layers and baked layers that have output move on to the
                    // next item.
                    if (lb.IsBaked) allBaked = lb.Output() != null;
                    if (!lb.IsBaked || allBaked) continue;
                    bakeable = false;
                    break;
                }
                // Unbaking multiple things
                if (!bakeable) {
                    UnloadedbakedlayerMenu();
                    return;
                }
                //Multiple Nodes Context Menu
                ShowMultipleNodeContextMenu();
                return;
            }
            // Single Node Context Menu
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) {
                NodeVisual t = SelectedItem as NodeVisual;
                t.ContextMenu = CreateConnectionContextMenu(t);
                return;
            }
            NodeVisual node = SelectedItem as NodeVisual;
            node.ContextMenu = ctxProperties;
            LayerBase selectedLayer = node.GetLayer();

            // Unbaking single thing
            allBaked = selectedLayer.Output() != null;

            if (!selectedLayer.IsBaked || allBaked) {
                ShowSingleNodeContextMenu(selectedLayer);
                return;
            }
            UnloadedbakedlayerMenu();
        }

        /// <summary>
        /// Hides the items that act on one node, and shows the items that can apply to a group.
        /// </summary>
        private void ShowMultipleNodeContextMenu() {
            #region hide/Show artifacts
            mnuPreset.Visibility = Visibility.Collapsed;
            mnuPin.Visibility = Visibility.Collapsed;
            mnuPinColor.Visibility = Visibility.Collapsed;
            mnuRename.Visibility = Visibility.Collapsed;
            mnuPortalConnectTo.Visibility = Visibility.Collapsed;
            mnuDisconnectPortal.Visibility = Visibility.Collapsed;
            mnuBake.Visibility = Visibility.Collapsed;
            mnuReplaceNode.Visibility = Visibility.Collapsed;
            mnuCopySettings.Visibility = Visibility.Collapsed;
            mnuPasteSettings.Visibility = Visibility.Collapsed;
            sepDelete.Visibility = Visibility.Collapsed;
            sepCopyNodeSettings.Visibility = Visibility.Collapsed;

            mnuDisplay.Visibility = Visibility.Visible;
            mnuBypass.Visibility = Visibility.Visible;
            mnuSave.Visibility = Visibility.Visible;
            mnuFave.Visibility = Visibility.Visible;
            sepDisplay.Visibility = Visibility.Visible;
            sepSave.Visibility = Visibility.Visible;
            mnuDuplicate.Visibility = Visibility.Visible;
            mnuRefresh.Visibility = Visibility.Visible;
            #endregion

            // The toggles are unchecked and made non-checkable because the selected nodes may
            // disagree on these states.
            mnuDisplayD.IsChecked = false;
            mnuDisplayM.IsChecked = false;
            mnuDisplayT.IsChecked = false;
            mnuFave.IsChecked = false;

            mnuDisplayD.IsCheckable = false;
            mnuDisplayM.IsCheckable = false;
            mnuDisplayT.IsCheckable = false;
            mnuSave.IsChecked = false;
            mnuSave.IsCheckable = false;
            mnuBypass.IsChecked = false;
            mnuBypass.IsCheckable = false;

            // Collapse is checked only when every selected node is collapsed. For example, 3 of 3
            // gives checked, while 2 of 3 gives unchecked.
            int count1 =
                SelectedItems.Where(p => p.GetType() == typeof(NodeVisual)).
                    Select(nv => (nv as NodeVisual).GetLayer()).Count(l => l.Collapsed);
            int count2 = SelectedItems.Count(p => p.GetType() == typeof(NodeVisual));

            mnuCollapse.IsChecked = count1 == count2;

            List<NodeClass> nodeTypes = new List<NodeClass>();
            // The Where clause is evaluated as the loop adds classes, so each NodeClass enters the
            // list once. For example, classes A, A, B give two entries.
            foreach (NodeVisual element in SelectedItems.Where(t => t.GetType() == typeof(NodeVisual)).Cast<NodeVisual>()
                .Where(element => !nodeTypes.Contains(element.NodeClass))) {
                nodeTypes.Add(element.NodeClass);
            }

            // Presets are offered only when all selected nodes share one NodeClass.
            if (nodeTypes.Count == 1) {
                mnuPreset.Visibility = Visibility.Visible;
                UpdatePresetMenu();
            } else {
                mnuPreset.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows every per-node item and sets the check marks from the layer's current state.
        /// UpdatePresetMenu runs first so the preset submenu matches this node.
        /// </summary>
        private void ShowSingleNodeContextMenu(LayerBase selectedLayer) {
            UpdatePresetMenu();

            #region hide/Show artifacts
            mnuRename.Visibility = Visibility.Visible;
            mnuPreset.Visibility = Visibility.Visible;
            mnuPin.Visibility = Visibility.Visible;
            mnuPinColor.Visibility = Visibility.Visible;

            mnuDisplay.Visibility = Visibility.Visible;
            mnuBypass.Visibility = Visibility.Visible;
            mnuSave.Visibility = Visibility.Visible;
            sepDisplay.Visibility = Visibility.Visible;
            sepSave.Visibility = Visibility.Visible;

            mnuBake.Visibility = Visibility.Visible;
            mnuReplaceNode.Visibility = Visibility.Visible;
            mnuFave.Visibility = Visibility.Visible;
            mnuCopySettings.Visibility = Visibility.Visible;
            mnuPasteSettings.Visibility = Visibility.Visible;

            // Paste stays visible but is disabled when GlobalUI.CanPasteHere rejects this layer.
            mnuPasteSettings.IsEnabled = GlobalUI.CanPasteHere(selectedLayer);

            sepDelete.Visibility = Visibility.Visible;
            sepCopyNodeSettings.Visibility = Visibility.Visible;
            mnuDuplicate.Visibility = Visibility.Visible;
            mnuRefresh.Visibility = Visibility.Visible;
            mnuGetName.Visibility = Visibility.Visible;
            mnuPortalConnectTo.Visibility = Visibility.Collapsed;
            mnuDisconnectPortal.Visibility = Visibility.Collapsed;
            #endregion
            mnuDisplayD.IsCheckable = true;
            mnuDisplayM.IsCheckable = true;
            mnuDisplayT.IsCheckable = true;
            mnuFave.IsCheckable = true;
            mnuSave.IsCheckable = true;
            mnuBypass.IsCheckable = true;
            // Colored pinning is not offered for Fave-type nodes.
            mnuPinColor.Visibility = (selectedLayer.NodeType == NodeClass.Fave) ? Visibility.Collapsed : Visibility.Visible;

            mnuBypass.IsChecked = selectedLayer.IsBypassed;
            mnuSave.IsChecked = selectedLayer.IsSavable;
            LayerBase oldPin = GlobalUI.pin;
            // The pin items are checked only when the globally pinned layer has this layer's Id.
            // With no pin set, they are unchecked.
            mnuPin.IsChecked = (oldPin != null) ? oldPin.Id == selectedLayer.Id : false;

            LayerBase oldColor = GlobalUI.pinColored;
            mnuPinColor.IsChecked = (oldColor != null) ? oldColor.Id == selectedLayer.Id : false;
  
            mnuCollapse.IsChecked = selectedLayer.Collapsed;
            // All three display options are cleared first, so the switch leaves exactly one
            // checked, or none for any other DisplayOverride value.
            mnuDisplayT.IsChecked = false;
            mnuDisplayM.IsChecked = false;
            mnuDisplayD.IsChecked = false;

            switch (selectedLayer.DisplayOverride) {
                case DisplayFormat.Terrain:
                    mnuDisplayT.IsChecked = true;
                    break;
                case DisplayFormat.Metadata:
                    mnuDisplayM.IsChecked = true;
                    break;
                case DisplayFormat.Default:
                    mnuDisplayD.IsChecked = true;
                    break;
            }
            mnuFave.IsChecked = selectedLayer.Fave;
            mnuBake.Header = currentLayer.IsBaked ? "Unbake" : "Bake";
        }

        /// <summary>
        /// The reduced layout for a baked layer with no output hides almost every item, leaving the
        /// note item visible.
        /// </summary>
        private void UnloadedbakedlayerMenu() {
            #region hide/Show artifacts
            mnuRename.Visibility = Visibility.Collapsed;
            mnuPreset.Visibility = Visibility.Collapsed;
            mnuPin.Visibility = Visibility.Collapsed;
            mnuPinColor.Visibility = Visibility.Collapsed;

            mnuDisplay.Visibility = Visibility.Collapsed;
            mnuBypass.Visibility = Visibility.Collapsed;
            mnuSave.Visibility = Visibility.Collapsed;
            sepDisplay.Visibility = Visibility.Collapsed;
            sepSave.Visibility = Visibility.Collapsed;

            mnuBake.Visibility = Visibility.Collapsed;
            mnuFave.Visibility = Visibility.Collapsed;
            mnuCopySettings.Visibility = Visibility.Collapsed;
            mnuPasteSettings.Visibility = Visibility.Collapsed;
            sepCopyNodeSettings.Visibility = Visibility.Collapsed;
            mnuPortalConnectTo.Visibility = Visibility.Collapsed;
            mnuDisconnectPortal.Visibility = Visibility.Collapsed;
            mnuDuplicate.Visibility = Visibility.Collapsed;
            mnuRefresh.Visibility = Visibility.Collapsed;
            mnuGetName.Visibility = Visibility.Collapsed;

            sepDelete.Visibility = Visibility.Collapsed;
            mnuNote.Visibility = Visibility.Visible;
            #endregion
        }

        /// <summary>
        /// Appends to mnuPortalConnectTo one item for each publishing portal other than the given
        /// layer. Existing items are not removed here.
        /// </summary>
        void CreatePortalMenu(LayerBase layer) {
            IEnumerable<LayerBase> portals = CurrentProject.Terrain.Layers.Where(l =>
                l.Id != layer.Id && l.NodeType == NodeClass.Portal && (l as Portal).IsPublishing);

            int owner = -1;
            foreach (LayerBase portal in portals) {
                #region Create Sub Menu
                // A disabled header with the graph's name is added whenever the graph index
                // changes between one portal and the next, so the grouping follows the order of
                // Terrain.Layers.
                if (owner != AttachedProperties.GetGraphIndex(GetNodeVisual(portal))) {
                    owner = AttachedProperties.GetGraphIndex(GetNodeVisual(portal));
                    MenuItem sub = new MenuItem() {
                        Header = CurrentProject.Terrain.Graphs[owner].Name,
                        IsEnabled = false
                    };
                    mnuPortalConnectTo.Items.Add(sub);
                }
                #endregion
                MenuItem mi = new MenuItem() {Header = portal.DisplayName};
                // _fromPort is not assigned in this handler, so the connection uses whatever
                // source port the field holds at click time.
                mi.Click += (s, evt) => {
                    // When the source port is the layer's first output, the portal's ports named
                    // after the portal get a fresh PublishKey before the connection is created.
                    if (_fromPort == layer.Ports.First(p => p.PortType == PortType.Output).Name)
                        foreach (Port port in portal.Ports) {
                            if (port.Name == portal.Name)
                                port.PublishKey = Guid.NewGuid().Stringify();
                        }
                    ((Portal) portal).IsPublishing = true;
                    // The target port is the port named after the portal itself.
                    _toPort = portal.Name;
                    _fromShape = GetNodeVisual(layer);
                    _toShape = GetNodeVisual(portal);
                    CreateConnection();
                };

                mnuPortalConnectTo.Items.Add(mi);
            }
            // The submenu is enabled only when it holds at least one item, headers included.
            mnuPortalConnectTo.IsEnabled = mnuPortalConnectTo.Items.Count >= 1;
        }

        /// <summary>
        /// Subscribes the opening handler on each exact NodeVisual currently in Items. Nodes added
        /// later are not covered, and calling this again on the same node adds the handler a second
        /// time.
        /// </summary>
        internal void HookupContextMenu() {
            foreach (NodeVisual node in from object node in Items where node.GetType() == typeof(NodeVisual) select node as NodeVisual) {
                node.ContextMenuOpening += Node_ContextMenuOpening;
            }
        }
    }
}
