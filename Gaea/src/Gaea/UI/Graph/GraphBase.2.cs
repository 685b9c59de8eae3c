/*
 * Handles the menus that appear when a wire is dropped on a node: port picking to finish a
 * connection, per-port items to break connections, and the create-node popup.
 * GraphUI_RequestAutoContextMenu either connects straight to a single port or, after a 100 ms
 * timer, opens a menu built by CreateConnectionContextMenu on the target node. Menu items carry a
 * port name or a "source|target|layerId" string in Tag, and the click handlers read it back. The
 * handlers then either edit portal port state or remove diagram wires, and route the change
 * through the project host. State is shared through fields: _fromShape, _toShape, _fromPort and
 * _toPort describe the pending wire, _ctx is the open menu, and nvDisconnect is the node the
 * disconnect handlers act on. InitPopup fills _ctxCreate once unless forced, and
 * ResetGraphContextMenu makes it the graph's menu again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BlendModeEffects;
using ExtensionMethods;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Graph;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Nodes;
using Gaea.UI.Graph.Commands;
using Gaea.UI.Graph.Internal;
using Gaea.UI.Graph.Plugins;
using Gaea.UI.Graph.Plugins.ConnectionBehaviorBase;
using Gaea.UI.Graph.Plugins.Import;
using Gaea.UI.Graph.Plugins.Units;
using Gaea.UI.Nodes;
using Gaea.UI.ViewModels;
using Gaea.UI.Windows;
using Microsoft.VisualBasic;
using NLog;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

#region ReSharper Disable Warnings

// ReSharper disable InconsistentNaming
// ReSharper disable RedundantExtendsListEntry
// ReSharper disable EmptyNamespace

#endregion


namespace Gaea.UI.Graph
{
    /// <summary>
    /// Layer graph class. Handles all layer graph UI functions.
    /// </summary>
    public partial class GraphBase
    {
        /// <summary>
        /// Called when the Telerik graph control wants to show a context popup
        /// (usually when user drags wire from one node into empty space)
        /// </summary>
        /// <param name="node"></param>
        private void GraphUI_RequestAutoContextMenu(IShape node)
        {
            // Any failure is logged together with this graph and the node, then rethrown to the
            // caller.
            try
            {
                // The request is ignored when the drop target belongs to a graph index other than
                // GlobalUI.GraphIndex, the one currently shown. When _toShape is null this check
                // is skipped.
                if (_toShape != null &&
                    AttachedProperties.GetGraphIndex(_toShape as NodeVisual) != GlobalUI.GraphIndex) return;

                // Under the experimental flag the dragged wire is removed before any port choice
                // is made.
                if(Constants.AllowExperimentalFeatures) RemoveDraggedConnection();
                LayerBase lb = (_toShape as NodeVisual).GetLayer();
                List<Port> ports = GetPorts(lb);
                // With exactly one port from GetPorts there is nothing to choose. That port
                // becomes the target, and the connection is made at once without any menu.
                if (ports.Count == 1)
                {
                    _toPort = ports[0].Name;
                    // CreateConnection runs only when the source port name, the target port name
                    // and both shapes are all set. Otherwise the drop ends without a connection.
                    if (!string.IsNullOrEmpty(_fromPort) &&
                        // if port name
                        !string.IsNullOrEmpty(ports[0].Name) && // and destination port is good
                        _fromShape != null && _toShape != null)
                    {
                        // we can connect
                        CreateConnection();
                    }
                    // This return means no menu opens for a one-port result, whether or not the
                    // connection was made.
                    return;
                }
                // For zero or several ports, a one-shot timer defers opening the menu by 100 ms.
                // AutoReset false makes Elapsed fire once.
                var t = new System.Timers.Timer(100) { AutoReset = false };
                t.Elapsed += (sender, args) =>
                {
                    try
                    {
                        // Elapsed fires on a thread-pool thread, so the menu is built on the UI
                        // thread through the dispatcher; _toShape may have been cleared by then.
                        Dispatcher.Invoke(() =>
                        {
                            // If the pending target was cleared before the timer fired, no menu
                            // opens.
                            if (_toShape == null) return;
                            // The menu is kept in _ctx so the port and disconnect click handlers
                            // can close it. It is assigned to the node before IsOpen is set.
                            _ctx = CreateConnectionContextMenu(_toShape as NodeVisual);
                            (_toShape as NodeVisual).ContextMenu = _ctx;
                            (_toShape as NodeVisual).ContextMenu.IsOpen = true;
                        });
                    }
                    catch (Exception ee)
                    {
                        // Failures from the dispatcher call land here and are only written to
                        // debug output, not passed to Log.SaveIt.
                        Debug.Print(ee.Message);
                    }
                };
                // Start returns immediately, so this handler finishes before the menu appears.
                t.Start();
            }
            catch (Exception e)
            {
                // Logged with the node, then rethrown.
                Log.SaveIt(e, new object [] { this, node} );
                throw;
            }
        }

        /// <summary>
        /// Makes a menu item from a port
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private MenuItem MakePortMenuItem(Port port)
        {
            try
            {
                // The header is exactly the port name, and MiPortItem_Click reads it back as the
                // target port. Decorating this text would break the lookup.
                MenuItem mi = new MenuItem { Header = port.Name };
                mi.Click += MiPortItem_Click;
                return mi;
            }
            catch (Exception e)
            {
                Log.SaveIt(e, new object[] { this, port });
                throw;
            }
        }

        /// <summary>
        /// Called when menu item is clicked for the connection port picker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MiPortItem_Click(object sender, RoutedEventArgs e)
        {
            // Declared outside the try so the catch can log whatever port name had been read.
            string port = default;
            try
            {
                // The picker menu closes before the connection is attempted.
                if (_ctx != null) _ctx.IsOpen = false;
                MenuItem mi = sender as MenuItem;
                // The port name is recovered from the header set in MakePortMenuItem.
                port = mi.Header.ToString();
                _toPort = port;
                // These are the same four conditions as the single-port path. If any is missing,
                // nothing is connected and the graph menu is left as it is.
                if (!string.IsNullOrEmpty(_fromPort) &&
                    // if port name
                    !string.IsNullOrEmpty(port) && // and destination port is good
                    _fromShape != null && _toShape != null)
                {
                    // we can connect
                    CreateConnection();
                    // After a successful connection, the graph's context menu is pointed back at
                    // the create-node menu.
                    ResetGraphContextMenu();
                }

            }
            catch (Exception ee)
            {
                Log.SaveIt(ee, new object[] { this, sender, e, port });
                throw;
            }
        }

        /// <summary>
        /// Creates a context menu for selecting ports in a connection
        /// </summary>
        /// <returns></returns>
        private ContextMenu CreateConnectionContextMenu(NodeVisual node)
        {
            // Declared outside the try so a half-built menu can be logged on failure.
            ContextMenu cx = default;
            try
            {
                // The node is stored in a field because the disconnect click handlers act on
                // nvDisconnect later. It must be set before any item of this menu can be clicked.
                nvDisconnect = node;
                cx = new ContextMenu();
                var lb = node.GetLayer();
                var ports = lb.Ports.ToList();
                // A layer with one port or none gets only the "No ports connected!" header, even
                // when that single port is connected.
                if (ports.Count > 1)
                {
                    cx.AddHeader("Delete connection");
                    // Sorting by PortType groups the items by port kind, in the enum's order.
                    foreach (Port port in ports.OrderBy(pt => pt.PortType))
                    {
                        switch (port.PortType)
                        {
                            // Input-side ports (Consumer and Portal) get an item only when they
                            // are connected. The item names the layer and port feeding them.
                            case PortType.Consumer:
                            case PortType.Portal:
                                if (port.IsConnected())
                                {
                                    LayerBase l = null;
                                    string un = null;
                                    // The loop finds this same port among gettable ports with a
                                    // non-empty SourceLayer. It then fetches the source layer by
                                    // Id, and First requires such a layer to exist in the active
                                    // project.
                                    foreach (Port p in lb.Ports.Where(p => p.IsGettable())
                                             .Where(pt => pt.SourceLayer != Guid.Empty))
                                    {
                                        if (p == port)
                                        {
                                            l = AppState.ActiveProject.Terrain.Layers
                                                .First(cmp => cmp.Id == port.SourceLayer);
                                            un = p.SourcePort;
                                        }
                                    }
                                    // A source port named "Output" is omitted. For example, Input
                                    // fed by layer A's Output shows "Input  ←  A", and fed by A's
                                    // Mask shows "Input  ←  A : Mask". If the port was not matched
                                    // above, l prints as empty and un as " : ".
                                    un = un == "Output" ? "" : $" : {un}";
                                    var mfp_lbl = port.Name + "  ←  " + $"{l}" + un;
                                    // The Tag holds only the port name. MiDisconnectItem_Click
                                    // combines it with nvDisconnect to find what to break.
                                    var mfp = MakePortDisconnectMenuItem(mfp_lbl, port.Name);
                                    mfp.Icon = "×";
                                    mfp.BorderBrush = new SolidColorBrush(Colors.Red);
                                    GlobalUI.FreezeBrush(mfp.BorderBrush);
                                    cx.Items.Add(mfp);
                                }
                                break;
                            // For an output port, every layer that has a Consumer or Portal port
                            // sourced from this node's layer is gathered.
                            case PortType.Producer:
                                var lbDisconnect = nvDisconnect.GetLayer();
                                List<LayerBase> layers = AppState.ActiveProject.Terrain.Layers.Where(outlayer => outlayer.Ports.Any(pt => (pt.PortType == PortType.Consumer ||
                                                pt.PortType == PortType.Portal) && pt.SourceLayer == lbDisconnect.Id))
                                                .ToList();
                                foreach(var cmp in layers)
                                {
                                    foreach(var pt in cmp.Ports.Where(cn => cn.PortType == PortType.Consumer ||
                                                                         cn.PortType == PortType.Portal))
                                    {
                                        if(pt.SourceLayer == lbDisconnect.Id)
                                        {
                                            // The connection object is built only to carry both
                                            // endpoints to MakeOutPortDisconnectMenuItem. It is
                                            // not added to the diagram here.
                                            var l = GetNodeVisual(cmp);
                                            var conn = new RadDiagramConnection()
                                            {
                                                Source = nvDisconnect,
                                                SourceConnectorPosition = port.Name,
                                                Target = l,
                                                TargetConnectorPosition = pt.Name
                                            };
                                            // Only links whose SourcePort is this output port get
                                            // an item. A layer fed by two outputs of this node
                                            // therefore appears once under each.
                                            if (pt.SourcePort == port.Name)
                                            {
                                                var mfp3 = MakeOutPortDisconnectMenuItem(port, conn);
                                                mfp3.BorderBrush = new SolidColorBrush(Colors.Red);
                                                GlobalUI.FreezeBrush(mfp3.BorderBrush);
                                                mfp3.Icon = "×";
                                                cx.Items.Add(mfp3);
                                            }

                                        }
                                    }
                                }
                                break;
                        }
                    }
                    // When any port publishes, a separator and portal items are appended. cx is
                    // passed by ref, so ConvertFromPortal may add to or replace the menu that is
                    // returned.
                    if (ports.Any(p => p.IsPublishing))
                    {
                        cx.AddSeparator();
                        ConvertFromPortal(ref cx);
                    }
                }
                else
                {
                    cx.AddHeader("No ports connected!");
                }
                return cx;
            }
            catch (Exception ee)
            {
                Log.SaveIt(ee, new object[] { this, node, cx });
                throw;
            }
        }

        /// <summary>
        /// Makes a menu item from a port and attaches its connection to
        /// a header so that we can remove the connection
        /// </summary>
        /// <returns></returns>
        private MenuItem MakeOutPortDisconnectMenuItem(Port port, IConnection connection)
        {
            // These locals are declared outside the try so each partial value can be logged.
            MenuItem mi = default;
            string h = default;
            Guid gid = default;
            try
            {
                mi = new MenuItem();
                // Target connector "Input" is omitted from the header. For example, port Output to
                // layer B gives "Output → B", while to B's Mask it gives "Output → B : Mask".
                h = port.Name +" → "+ (connection.Target as NodeVisual).GetLayer().Name +
                    (connection.TargetConnectorPosition == "Input" ? "" : " : " + connection.TargetConnectorPosition);
                mi.Header = h;
                gid = (connection.Target as NodeVisual).GetLayer().Id;
                // The Tag packs "sourcePort|targetPort|targetLayerId".
                // MiDisconnectOutPortItem_Click splits on '|' into fields 0, 1 and 2, so port
                // names must not contain '|'.
                mi.Tag = $"{connection.SourceConnectorPosition}|{connection.TargetConnectorPosition}|{gid}";
                mi.Click += MiDisconnectOutPortItem_Click;
                return mi;
            }
            catch (Exception ee)
            {
                Log.SaveIt(ee, new object[] { this, port, connection, mi, h, gid });
                throw;
            }
        }

        /// <summary>
        /// Called when user selects a port from the context menu to break connection with the
        /// node portalled / connected to (for named ports)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MiDisconnectOutPortItem_Click(object sender, RoutedEventArgs e)
        {
            string portName = default;
            IConnection connection = null;
            Port sourcePort = null;
            
            try
            {
                if (_ctx != null) _ctx.IsOpen = false;
                // The Tag string from MakeOutPortDisconnectMenuItem is split back into source
                // port, target port and target layer Id.
                portName = (sender as MenuItem).Tag.ToString();
                var portnames = portName.Split(new[] { '|' });
                connection = null;
                // This looks up the port named by field 1 on the layer whose Id is field 2.
                // Guid.Parse requires field 2 to be a valid Guid string.
                sourcePort = AppState.ActiveProject.Terrain.Layer(Guid.Parse(portnames[2])).Ports.Item(portnames[1]);

                // When this node's port publishes and the target port consumes, the link is a
                // portal reference held in port state rather than a drawn wire. It is broken by
                // editing that state instead of removing a diagram connection.
                if (nvDisconnect.GetLayer().Ports
                    .FirstOrDefault(p => p.Name == portnames[0]).IsPublishing &&
                    sourcePort.IsConsuming)
                {
                    var lbDisconnect = nvDisconnect.GetLayer();
                    // break out layer presumed to be attached to portal
                    foreach (var layer in AppState.ActiveProject.Terrain.Layers
                        .Where(l => l.Ports.Any(p => (p.PortType == PortType.Consumer ||
                                                        p.PortType == PortType.Portal) &&
                                                        p.SourceLayer == lbDisconnect.Id)))
                    {
                        Port outport = layer.Ports.FirstOrDefault(
                            p => (p.PortType == PortType.Consumer || p.PortType == PortType.Portal) &&
                                 p.Name == portnames[1]);
                        string inport = lbDisconnect.Ports
                            .FirstOrDefault(pt => pt.Name == portnames[0]).Name;
                        // Only the layer whose Id matches field 2, and that has a Consumer or
                        // Portal port named by field 1, is changed.
                        if (layer.Id == Guid.Parse(portnames[2]) &&
                            outport != null &&
                            inport == portnames[0]
                            )
                        {
                            // found layer that consumes a portal where we want to break output
                            outport.PortalState = PortalState.Disconnected;
                            // RouteImpact is called while SourceLayer still points at this node.
                            // Afterwards the reference is cleared and the layer is flagged broken.
                            AppState.ActiveProject.ProjectHost.RouteImpact(layer, GraphContext.PortsChanged);
                            outport.SourceLayer = Guid.Empty;
                            layer.IsBroken = true;
                        }
                    }
                    // Returning here skips the diagram-wire search entirely for portal links.
                    return;
                }
                // find outgoing link and remove it
                foreach (IConnection outgoingLink in nvDisconnect.OutgoingLinks)
                {
                    // Otherwise the wire is found among this node's outgoing links by matching all
                    // three Tag fields, and the first match is taken.
                    if (outgoingLink.TargetConnectorPosition == portnames[1] &&
                        outgoingLink.SourceConnectorPosition == portnames[0] && 
                        (outgoingLink.Target as NodeVisual).GetLayer().Id == Guid.Parse(portnames[2]))
                    {
                        connection = outgoingLink;
                        break;
                    }
                }

                // When no link matches, nothing is changed.
                if (connection != null)
                {
                    // The target layer is routed and flagged broken first. Then its ports are
                    // sanitized, the wire is removed from the diagram, orphan wires are swept, and
                    // connectedness is recomputed.
                    AppState.ActiveProject.ProjectHost.RouteImpact((connection.Target as NodeVisual).GetLayer(), GraphContext.PortsChanged);
                    (connection.Target as NodeVisual).GetLayer().IsBroken = true;
                    SanitizeOrphanPorts(connection);
                    // need to remove it from UI layer as well as remove portal reference from consumer layer
                    RemoveConnection(connection, false);
                    RemoveOrphanConnections();
                    SetConnectedness();
                }
            }
            catch (Exception ee)
            {
                Log.SaveIt(ee, new object[] { this, sender, e, portName, connection, sourcePort, });
                throw;
            }
        }

        /// <summary>
        /// Makes a menu item with a port in the header and connects
        /// it to a method that removes the connection
        /// </summary>
        /// <returns></returns>
        private MenuItem MakePortDisconnectMenuItem(string label = "", string portname = "")
        {
            try
            {
                // Label is display text only. Tag carries the port name that
                // MiDisconnectItem_Click reads.
                MenuItem mi = new MenuItem { Header = label, Tag = portname };
                mi.Click += MiDisconnectItem_Click;
                return mi;
            }
            catch (Exception e)
            {
                Log.SaveIt(e, new object[] { this, label, portname });
                throw;
            }
        }
        /// <summary>
        /// Breaks whatever feeds the nvDisconnect port named in the clicked item's Tag, either a
        /// portal reference or a diagram wire.
        /// </summary>
        private void MiDisconnectItem_Click(object sender, RoutedEventArgs e)
        {
            string portName = default;
            LayerBase layer = default;
            IConnection foundConnection = null;
            try
            {
                if (_ctx != null) _ctx.IsOpen = false;
                portName = (sender as MenuItem).Tag.ToString();
                // _toPort is updated to the port being disconnected.
                _toPort = portName;

                // A consuming port holds a portal reference, so it is cleared in place: set
                // Disconnected, clear SourceLayer, route the impact, and flag the layer broken.
                // Unlike the out-port handler, SourceLayer is cleared here before RouteImpact.
                if (nvDisconnect.GetLayer().Ports
                        .FirstOrDefault(p => p.Name == portName).IsConsuming)
                {
                    layer = nvDisconnect.GetLayer();
                    layer.Ports.FirstOrDefault(p => p.Name == portName).PortalState = 
                        PortalState.Disconnected;
                    layer.Ports.FirstOrDefault(p => p.Name == portName).SourceLayer = Guid.Empty;
                    AppState.ActiveProject.ProjectHost.RouteImpact(layer, GraphContext.PortsChanged);
                    layer.IsBroken = true;
                    return;
                }

                // Otherwise the first incoming wire ending at that connector is used. Its target
                // is nvDisconnect itself.
                foundConnection = nvDisconnect.IncomingLinks.FirstOrDefault(l =>
                    l.TargetConnectorPosition == portName);
                // When a wire is found, the same cleanup sequence as for outgoing wires runs.
                // Without a match nothing changes.
                if (foundConnection != null)
                {
                    AppState.ActiveProject.ProjectHost.RouteImpact((foundConnection.Target as NodeVisual).GetLayer(), GraphContext.PortsChanged);
                    (foundConnection.Target as NodeVisual).GetLayer().IsBroken = true;
                    SanitizeOrphanPorts(foundConnection);
                    RemoveConnection(foundConnection, false);
                    RemoveOrphanConnections();
                    SetConnectedness();
                }
            }
            catch (Exception ee)
            {
                Log.SaveIt(ee, new object[] { this, sender, e, layer, foundConnection });
                throw;
            }
        }

        public void UpdateRecent()
        {
            try
            {
                
            }
            catch (Exception e)
            {
                Log.SaveIt(e, new object[] { this });
                throw;
            }
        }

        #region Creation popup builder

        /// <summary>
        /// Initializes the create-node context menu
        /// </summary>
        /// <param name="force"></param>
        internal void InitPopup(bool force = false)
        {
            // These are declared outside the try so the last item built can be logged on failure.
            MenuItem tl = default;
            string ln = default;
            MenuItem mnu = default;
            try
            {
                // Without force, an already populated menu is left untouched, so the full build
                // happens once. Forcing clears it and rebuilds.
                if (force) _ctxCreate.Items.Clear();
                if (_ctxCreate.Items.Count > 0) return;
                _ctxCreate.Items.Add(new MenuItem() { Header = "Start typing to search", IsEnabled = false });
                // Both handlers are detached before being attached again further down. This
                // prevents repeated forced builds from stacking duplicate subscriptions.
                _ctxCreate.Closed -= _ctxCreate_Closed;
                _ctxCreate.KeyDown -= _ctxCreate_KeyDown;
                _ctxCreate.Items.Add(new Separator());
                // The order of these Add calls sets the top-to-bottom order of the categories in
                // the menu.
                _ctxCreate.Items.Add(mnuFavorites);
                _ctxCreate.Items.Add(sepCreate);
                _ctxCreate.Items.Add(mnuMaker);
                _ctxCreate.Items.Add(mnuMaker2);
                _ctxCreate.Items.Add(mnuAdjustors2);
                _ctxCreate.Items.Add(mnuAdjustors);
                _ctxCreate.Items.Add(mnuFilters2);
                _ctxCreate.Items.Add(mnuFilters);
                _ctxCreate.Items.Add(mnuErosion);
                _ctxCreate.Items.Add(mnuLookDev);
                _ctxCreate.Items.Add(mnuSnow);
                _ctxCreate.Items.Add(mnuWater);
                _ctxCreate.Items.Add(mnuDataMap);
                _ctxCreate.Items.Add(mnuColors);
                _ctxCreate.Items.Add(mnuRender);
                _ctxCreate.Items.Add(mnuOutput);
                _ctxCreate.Items.Add(mnuLogic);
                _ctxCreate.Closed += _ctxCreate_Closed;

                // clear the menu lists
                mnuFavorites.Items.Clear();
                mnuMaker.Items.Clear();
                mnuMaker2.Items.Clear();
                mnuAdjustors.Items.Clear();
                mnuAdjustors2.Items.Clear();
                mnuFilters.Items.Clear();
                mnuFilters2.Items.Clear();
                mnuErosion.Items.Clear();
                mnuLookDev.Items.Clear();
                mnuSnow.Items.Clear();
                mnuWater.Items.Clear();
                mnuDataMap.Items.Clear();
                mnuSelectors.Items.Clear();
                mnuColors.Items.Clear();
                mnuRender.Items.Clear();
                mnuOutput.Items.Clear();
                mnuLogic.Items.Clear();

                // Each layer in GlobalUI.AllLayers yields one item. Because they are sorted by
                // name, items are alphabetical within each category.
                foreach (LayerBase lb in GlobalUI.AllLayers.OrderBy(x => x.Name))
                {
                    // In tiled builds, layers that cannot tile get a "🔹" prefix and all other
                    // names get a leading space. Outside tiled builds the plain name is used.
                    ln = AppState.ActiveProject.IsTiledBuild ? (lb.CannotTile ? "🔹" : "") + " " + lb.Name : lb.Name;
                    // The Tag holds the layer's runtime Type, which is what B_Click receives from
                    // the clicked item.
                    mnu = new MenuItem { Tag = lb.GetType(), Header = ln };
                    mnu.Click += B_Click;
                    // Favorites are matched by layer name. A separate item is made because a WPF
                    // element can have only one logical parent, so one MenuItem cannot sit in two
                    // menus.
                    if (GlobalUI.Preferences.Favorites.Contains(lb.Name))
                    {
                        tl = new MenuItem { Tag = lb.GetType(), Header = ln };
                        tl.Click += B_Click;
                        mnuFavorites.Items.Add(tl);
                    }

                    // NodeType, and for some classes Variant, picks the submenu. Maker, Adjustor
                    // and Filter layers with a Variant other than 0 or 1 land in no category.
                    // Blenders share the Adjustors menu.
                    switch (lb.NodeType)
                    {
                        case NodeClass.MakerOperator:
                            if (lb.Variant == 0) mnuMaker.Items.Add(mnu);
                            else if (lb.Variant == 1) mnuMaker2.Items.Add(mnu);
                            break;
                        case NodeClass.TransformAdjustor:
                            if (lb.Variant == 1) mnuAdjustors2.Items.Add(mnu);
                            else if (lb.Variant == 0)
                            {
                                mnuAdjustors.Items.Add(mnu);
                            }
                            break;
                        case NodeClass.Blender:
                            mnuAdjustors.Items.Add(mnu);
                            break;
                        case NodeClass.FilterOperator:
                            if (lb.Variant == 1) mnuFilters2.Items.Add(mnu);
                            else if (lb.Variant == 0) mnuFilters.Items.Add(mnu);
                            break;
                        case NodeClass.Erosion:
                            mnuErosion.Items.Add(mnu);
                            break;
                        case NodeClass.LookDev:
                            mnuLookDev.Items.Add(mnu);
                            break;
                        case NodeClass.Snow:
                            mnuSnow.Items.Add(mnu);
                            break;
                        case NodeClass.Water:
                            mnuWater.Items.Add(mnu);
                            break;
                        case NodeClass.DataMap:
                            mnuDataMap.Items.Add(mnu);
                            break;
                        case NodeClass.SelectorNode:
                            mnuSelectors.Items.Add(mnu);
                            break;
                        case NodeClass.Colors:
                            mnuColors.Items.Add(mnu);
                            break;
                        case NodeClass.Render:
                            mnuRender.Items.Add(mnu);
                            break;
                        case NodeClass.Export:
                            mnuOutput.Items.Add(mnu);
                            break;
                        case NodeClass.Logic:
                            mnuLogic.Items.Add(mnu);
                            break;
                    }
                }

                // The Portal, Portals and Suggested nodes menus are recreated on every build and
                // appended after the categories. FindResource needs the StackMenuItem style to be
                // resolvable from this control.
                mnuPortal = new MenuItem {Header = "Portal", Style = (Style)FindResource("StackMenuItem")};
                _ctxCreate.Items.Add(mnuPortal);
                mnuPortalConnections = new MenuItem { Header = "Portals" };
                _ctxCreate.Items.Add(mnuPortalConnections);

                mnuSuggestions = new MenuItem {Header = "Suggested nodes", Style = (Style) FindResource("StackMenuItem")};
                _ctxCreate.Items.Add(mnuSuggestions);
                // KeyDown is attached only once the menu is complete.
                _ctxCreate.KeyDown += _ctxCreate_KeyDown;
            }
            catch (Exception e)
            {
                Log.SaveIt(e, new object[] { this, force, tl, ln, mnu });
                throw;
            }
        }
        #endregion Creation popup builder

        /// <summary>
        /// Called when the create popup closes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _ctxCreate_Closed(object sender, RoutedEventArgs e)
        {
            try
            {
                // The create menu is restored as the graph's menu, and its portal and suggestion
                // items are cleared.
                ResetGraphContextMenu(true);
                // While the search dialog is open, the dragged wire is kept. Closing the popup in
                // order to search therefore does not lose it.
                if (!isSearchDialogOpen && Constants.AllowExperimentalFeatures)
                    RemoveDraggedConnection();
            }
            catch (Exception ee)
            {
                Log.SaveIt(ee, new object[] { this, sender, e });
                throw;
            }
        }

        /// <summary>
        /// Sets the graph control default context menu back to the _ctxCreate context menu
        /// </summary>
        private void ResetGraphContextMenu(bool clear = false)
        {
            try
            {
                // This points the graph control's own ContextMenu back at the create-node menu.
                ContextMenu = _ctxCreate;
                if (clear)
                {
                    // mnuPortal and mnuSuggestions are assigned in InitPopup, so clearing them
                    // requires InitPopup to have run first.
                    mnuPortal.Items.Clear();
                    mnuSuggestions.Items.Clear();
                }
            }
            catch (Exception e)
            {
                Log.SaveIt(e, new object[] { this, clear });
                throw;
            }
        }
    }
}
