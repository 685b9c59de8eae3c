/*
 * Context-menu and keyboard handlers for the node graph diagram. They create nodes from menu
 * items, either on their own, inserted into the selected node's chain, or as the end of a
 * connection the user dragged. They also run node commands (delete, rename, duplicate, refresh,
 * pin, bypass, save) and turn output ports into portals or back into ordinary connections. The
 * shared fields _fromShape, _fromPort, _toShape and _toPort are assigned just before each
 * CreateConnection call, which takes no shape or port arguments. The interjectNode and
 * isConnectionDragged flags choose which creation path B_Click follows. Suggestion menu items
 * store a layer type in Tag and route their clicks back into B_Click.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Graph.Internal;
using Gaea.UI.Prompts;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using UserControl = System.Windows.Controls.UserControl;

namespace Gaea.UI.Graph
{
    [Serializable]
    public partial class GraphBase : Telerik.Windows.Controls.RadDiagram
    {
        #region Event Handling

        /// <summary>
        /// Handles a click on any create-node menu item. The sender's Tag must be a LayerBase
        /// subtype with a parameterless constructor, because Activator.CreateInstance builds the
        /// new layer from it. Any exception, such as a missing Tag or a layer with no Input port,
        /// is logged, and the remaining steps are skipped.
        /// </summary>
        private void B_Click(object sender, RoutedEventArgs e)
        {
            NodeVisual nve = null;
            Point mousePos = default(Point);
            LayerBase fromLayer = null;
            PortType portType = PortType.Output;
            try
            {
                if (Constants.AllowExperimentalFeatures)
                {
                    // A pending dragged connection is cleared first, but only while experimental
                    // features are enabled.
                    RemoveDraggedConnection();
                }
                nve =
                    CreateNewNode(Activator.CreateInstance(((MenuItem) sender).Tag as Type) as LayerBase, true, false) as NodeVisual;

                // The new node is stamped with the active graph's index before it is
                // reinitialized, so it belongs to the graph currently shown.
                AttachedProperties.SetGraphIndex(nve, GlobalUI.ActiveGraphIndex);
                nve.Reinitialize(true);
                GlobalUI.Terrain_ConnectionChanged(true);

                // Insert path: the new node is added and placed relative to the selected node.
                // That node's "Output" is connected to the new node's first Input port, and then
                // InterjectNode splices the new node in after the selected one.
                if (interjectNode) // CTX "Insert" was opened from a connector
                {
                    AddShape(nve, null, false);
                    _fromShape = SelectedItem as NodeVisual;
                    _fromPort = "Output";
                    _toShape = nve;
                    // First throws when the layer declares no Input-type port; the outer catch
                    // logs it and interjectNode stays set.
                    _toPort = nve.GetLayer().Ports.First(x => x.PortType == PortType.Input).Name;
                    nve.Position = CalcuateNodeDropLocation((NodeVisual) _fromShape);
                    CreateConnection(false, false, false, -1, false, false, false, false);
                    _fromShape = SelectedItem as NodeVisual;
                    _fromPort = "Output";
                    InterjectNode((NodeVisual) _fromShape, nve);
                    interjectNode = false;
                }
                else
                {
                     // Create normal CTX "Create" node.
                    SelectedItem = AddShape(nve, null, false);
                    
                    if (isConnectionDragged && _fromShape != null) // User dragged connection to CTX create node
                    {
                        // _mousePos2 is preferred and _mousePos is the fallback when it is empty.
                        // _mousePos2 is reset to default at the end of this branch so a later
                        // create does not reuse a stale drop point.
                        mousePos = _mousePos2.IsEmpty() ? _mousePos : _mousePos2;

                        _toShape = nve;
                        fromLayer = (_fromShape as NodeVisual).GetLayer();

                        // The direction of the dragged port decides which port of the new node
                        // receives the link. Dragging from an Input or All port targets the new
                        // node's "Output", and dragging from an Output targets its "Input". For
                        // example, dragging from a node's Output and picking an item yields
                        // _toPort = "Input". The node is dropped at the mouse position in both
                        // cases.
                        portType = fromLayer.Ports[_fromPort].PortType;
                        switch (portType)
                        {
                            case PortType.Input:
                            case PortType.All:
                                _toPort = "Output";
                                nve.Position = mousePos;
                                break;

                            case PortType.Output:
                                nve.Position = mousePos;
                                _toPort = "Input";
                                break;
                        }

                        // The connection is only made when the source layer has a default port,
                        // while isConnectionDragged is cleared either way.
                        if (fromLayer.Ports.FirstDefaultPort() != null)
                        {
                            CreateConnection(false, true, false, -1, false, false, false, false);
                        }
                        isConnectionDragged = false;
                    }
                    
                    Walk();
                    GlobalUI.Terrain_ConnectionChanged(false);
                    // SelectedItem was assigned the shape returned by AddShape above, so the
                    // node-added notification receives the new layer.
                    OnNodeAdded((SelectedItem as NodeVisual).GetLayer());
                    _mousePos2 = default(Point);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private void MnuDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deletion reuses the diagram's delete-command override, passing null for both
            // arguments.
            OnDeleteCommandExecutedOverride(null, null);
        }

        private void MnuRename_Click(object sender, RoutedEventArgs e)
        {
            // Only an object whose type is exactly NodeVisual qualifies. It is made the selection
            // first so the rename popup and later commands act on the clicked node.
            if (CurrentObject == null || CurrentObject.GetType() != typeof(NodeVisual))
                return;
            SelectedItem = CurrentObject;
            OnRequestRenamePopup((NodeVisual) SelectedItem);
        }

        private void MnuDuplicate_Click(object sender, RoutedEventArgs e)
        {
            LayerBase layer = null;
            // Duplicate, refresh and pin all act on the selected item's layer and return early
            // when nothing is selected.
            if (SelectedItem == null)
                return;
            layer = (SelectedItem as NodeVisual).GetLayer();
            OnRequestDuplicateNode(layer);
        }

        private void MnuRefresh_Click(object sender, RoutedEventArgs e)
        {
            LayerBase layer = null;
            if (SelectedItem == null)
                return;
            layer = (SelectedItem as NodeVisual).GetLayer();
            // The dirty flag is forced regardless of the layer's current state, then an update is
            // requested for that layer.
            layer.DirtyCheck(DirtyCheckOptions.ForceDirty);
            OnRequestUpdate(layer);
        }

        private void MnuPin_Click(object sender, RoutedEventArgs e)
        {
            LayerBase layer = null;
            if (SelectedItem == null)
                return;
            layer = (SelectedItem as NodeVisual).GetLayer();
            OnRequestPinNode(layer, false);
        }

        private void MnuBypass_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem == null)
                return;
            OnRequestBypassNode();
        }

        private void MnuSave_Click(object sender, RoutedEventArgs e)
        {
            int visibleSelectedCount = 0;

            LayerBase bulkTarget = null;
            LayerBase soloTarget = null;
            if (SelectedItem == null)
                return;

            // With several nodes selected, save works in two stages. If any are unsavable, only
            // those are requested with true and savable ones are left alone. Once all are savable,
            // every one is requested with the negation of its state. Example: 3 nodes with 2
            // savable gives savedCount 2 ≠ 3, so only the third is sent true. The next click
            // counts 3 of 3 and sends false for all.
            if (SelectedItems.Count(p => p.GetType() == typeof(NodeVisual)) > 1)
            {
                int savedCount = SelectedItems.Where(p => p.GetType() == typeof(NodeVisual))
                    .Select(nv => (nv as NodeVisual).GetLayer()).Where(l => l.IsSavable).Count();

                visibleSelectedCount = SelectedItems.Count(p => p.GetType() == typeof(NodeVisual));

                if (savedCount != visibleSelectedCount) // Not all are saved.
                {
                    foreach (LayerBase savable in SelectedItems.Where(p => p.GetType() == typeof(NodeVisual))
                        .Select(nv => (nv as NodeVisual).GetLayer()).Where(l => !l.IsSavable))
                    {
                        bulkTarget = savable;
                        OnRequestSaveNode(bulkTarget, true);
                    }
                }
                else
                // All are saved, then TOGGLE the undead state of all of them.
                {
                    foreach (LayerBase deadTarget in SelectedItems.Where(p => p.GetType() == typeof(NodeVisual))
                        .Select(nv => (nv as NodeVisual).GetLayer()))
                    {
                        bulkTarget = deadTarget;
                        OnRequestSaveNode(bulkTarget, !bulkTarget.IsSavable);
                    }
                }
            }
            else
            {
                if (SelectedItem != null)
                {
                    soloTarget = (SelectedItem as NodeVisual).GetLayer();
                    // A single selection simply toggles. The menu check mark is read back from
                    // IsSavable after the request, so it mirrors the layer's state.
                    OnRequestSaveNode(soloTarget, !soloTarget.IsSavable);
                    (sender as MenuItem).IsChecked = soloTarget.IsSavable;
                }
            }
        }

        private void GraphUI_RequestContextMenu(NodeVisual node)
        {
            // Every node shares the single ctxProperties menu instance.
            node.ContextMenu = ctxProperties;
        }

        #endregion

        #region Portal Related

        private void MnuRemovePortal_Click(object sender, RoutedEventArgs e)
        {
            Port p = null;
            LayerBase layer = null;

            // Answering No aborts before anything is changed. The menu item's DataContext is the
            // publishing port and its Tag is the owning layer, as set in
            // CreatePortalConnectionsMenu.
            if (MboxService.Show(Window.GetWindow(this),
                                 "Are you sure you want to remove this portal? Portal connections will be converted to normal, All connections to nodes in other graphs will be deleted?.",
                                 "Remove portal and convert portal connections to normal?",
                                 MessageBoxButton.YesNo,
                                 TaskDialogIcon.Warning,
                                 "",
                                 TaskDialogIcon.Information).ButtonType == ButtonType.No)
                return;

            object d = ((MenuItem) sender).DataContext;
            p = d as Port;
            if (p is null)
                return;
            layer = (sender as MenuItem).Tag as LayerBase;
            // Each port subscribing to this portal is handled by graph. In another graph
            // the portal link is cut by clearing the source and portal state. The other layer is
            // forced dirty so its portal connection report refreshes. In the same graph, the
            // portal becomes an ordinary connection.
            foreach (LayerBase mylayer in Terrain.Layers.ToList())
            {
                // Both loops walk ToList copies taken before the body runs. Only ports that
                // subscribe to this exact layer id and port name are handled.
                foreach (Port myport in mylayer.Ports.Where(port => port.SourceLayer == layer.Id && port.SourcePort == p.Name && port.IsSubscribing()).ToList())
                {
                    // Graph membership is compared through the graph index attached to each
                    // layer's node visual.
                    if (AttachedProperties.GetGraphIndex(GetNodeVisual(layer)) !=
                        AttachedProperties.GetGraphIndex(GetNodeVisual(mylayer)))
                    {
                        myport.SourceLayer = Guid.Empty;

                        // Remove the portal property from that port.
                        myport.PortalState = PortalState.None;

                        // And remove the portal type from our port in this graph
                        p.PortalState = PortalState.None;

                        // And invalidate that node to get it to remove the 
                        // portal connection report
                        mylayer.DirtyCheck(DirtyCheckOptions.ForceDirty);
                        
                        continue;
                    }
                    
                    // Connection is in our graph, create connection
                    _fromShape = GetNodeVisual(layer);
                    _toShape = GetNodeVisual(mylayer);
                    _fromPort = p.Name;
                    _toPort = myport.Name;

                    myport.PortalState = PortalState.None;

                    // And remove the portal type from our port in this graph
                    p.PortalState = PortalState.None;

                    CreateConnection(false, false, false, -1, false, false, false, false);
                }
            }

            // Remove the portal property from our port.
            p.PortalState = PortalState.None;
        }

        private void MnuMakePortal_Click(object sender, RoutedEventArgs e)
        {
            Port p = null;
            p = (((MenuItem) sender).DataContext as Port);
            if (p != null)
            {
                // An undo entry naming the port is recorded before the port starts publishing.
                OnRequestUndoEntry(p.DisplayName + " converted to Portal");
                p.PortalState = PortalState.Publishing;
            }
        }

        #endregion Portal Related

        // Populates the Quick Create Suggestions menu
        private void CreateSuggestionMenu()
        {
            string[] suggestions = null;
            int n = 1;
            LayerBase l = null;
            MenuItem mnu = null;

            try
            {
                // The menu is cleared before the early returns, so stale suggestions never remain
                // visible.
                mnuSuggestions.Items.Clear();
                try
                {
                    if (_fromShape is null) return;
                    // Up to five suggestions are requested for the source layer's name and the
                    // port the user dragged from.
                    suggestions = (_fromShape as NodeVisual).GetLayer().Name.MakeCreateSuggestions(_fromPort, 5);
                    if (suggestions is null || suggestions.Length == 0) return;
                    n = 1;
                    foreach (var s in suggestions)
                    {
                        try
                        {
                            // Each suggestion is matched by name in the creation list. The item
                            // stores that entry's type, not the entry itself, so B_Click builds a
                            // fresh layer. A name with no match throws here and is skipped.
                            l = GlobalUI.CreationList.First(p => p.Name == s);
                            // Numbers below 10 get an underscore prefix, which gives the item a
                            // keyboard access key, e.g. "_1 - Name". n only advances after a
                            // successful add, so the numbering stays consecutive past skipped
                            // names.
                            mnu = new MenuItem{Tag = l.GetType(), Header = n < 10 ? $"_{n} - {l.Name}" : l.Name, 
                                                      BorderBrush = GetConnectionBrush(l.NodeType), Icon = "🠶"};
                            mnu.Click += B_Click;

                            mnuSuggestions.Items.Add(mnu);

                            n++;
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
                catch (Exception exs)
                {
                    log.Error(exs);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        // Populates and creates the portal suggestion menus, when a port is right-clicked.
        private void CreatePortalConnectionsMenu(Port p, LayerBase layer)
        {
            MenuItem mnuIn = null, mnuOut = null;
            int count = 0;
            List<MenuItem> portalMenus = null;

            // mnuPortal is emptied on every call, while mnuPortalConnections is only cleared in
            // the branches that hide or rebuild it.
            mnuPortal.Items.Clear();
            try
            {
                // Output ports get either Remove Portal or Make Portal, depending on whether they
                // already publish. Subscribing inputs get the list of publishers. Any other port
                // hides the connections menu.
                if (p.PortType == PortType.Output)
                {
                    mnuPortal.Visibility = Visibility.Visible;
                    mnuPortalConnections.Visibility = Visibility.Collapsed;
                    if (p.IsPublishing)
                    {
                        mnuIn = new MenuItem {Header = "Remove Portal", DataContext = p, Tag = layer};
                        mnuIn.Click += MnuRemovePortal_Click;
                        mnuPortal.Items.Add(mnuIn);
                    }
                    else
                    {
                        mnuOut = new MenuItem {Header = "Make Portal", DataContext = p};
                        mnuOut.Click += MnuMakePortal_Click;
                        mnuPortal.Items.Add(mnuOut);
                    }
                }
                else
                if (p.IsSubscribing())
                {
                    // This "port" is a Portal OUTPUT
                    // port.  Yes, confusing since it *is* an input, technically,
                    // but when seen from the other side of the portal, it's an
                    // output for whatever node is connected (the thing it's publishing)
                    // anyway, we're going to help the user with this portal connection
                    // by assembling a list of all graphs/nodes Publishing this portal,
                    // so they can easily en-sit their own portal connection to it.

                    count = 0;
                    mnuPortal.Visibility = Visibility.Collapsed;
                    mnuPortalConnections.Visibility = Visibility.Visible;
                    mnuPortalConnections.Items.Clear();
                    // count receives the total number of publishing ports across all graphs. With
                    // none, the submenu is hidden, and otherwise only graph entries with at least
                    // one child are added.
                    portalMenus = GetOrganizedPortalsMenu(ref count);
                    if (count == 0)
                    {
                        portalMenus.Clear();
                        mnuPortalConnections.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        foreach (var menu in portalMenus.Where(item => item.Items.Count > 0))
                        {
                            mnuPortalConnections.Items.Add(menu);
                        }
                    }
                }
                else
                {
                    mnuPortalConnections.Visibility = Visibility.Collapsed;
                    mnuPortalConnections.Items.Clear();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        private List<MenuItem> GetOrganizedPortalsMenu(ref int count)
        {
            // One menu entry is built per graph, with the graph's Index in Tag so publishers can
            // be matched to it by string below.
            var itemz = Terrain.Graphs.Select(graphDefinition => new MenuItem
            {
                Header = graphDefinition.Name,
                Tag = graphDefinition.Index,
                Style = (Style) FindResource("StackMenuItem")
            }).ToList();

            // We build all the menu items, and out of the 200+ nodes availble,
            // only a few really ever become portal producers. Once we get that list we
            // start linking them up under their related graph
            // Then, we trim off any that didn't have portals
            // Objects in childnode collection will become options
            foreach (var portal in Terrain.Layers.OrderBy(l => l.DisplayName))
                foreach (var port in portal.Ports)
                    if (port.PortalState == PortalState.Publishing)
                    {
                        // The header is the layer's display name, plus " · " and the port name
                        // unless the port is called "Output". For example, a "Flow" port on a
                        // layer shown as "Erosion" reads "Erosion · Flow". The PortalLink in Tag
                        // carries the layer id and port name for the click handler.
                        var subMenu = new MenuItem
                        {
                            Header =
                                $"{portal.DisplayName}{(port.Name == "Output" ? string.Empty : " · " + port.Name)}",
                            Tag = new PortalLink(portal.Id, port.Name),
                            BorderBrush = GetConnectionBrush(portal.NodeType),
                            Icon = "⦁"
                        };

                        subMenu.Click += ConnectToOutPortal;

                        // The layer is filed under the graph whose Tag text equals its GraphIndex,
                        // with any index below zero mapped to "-1". First throws when no graph
                        // matches, and the caller's catch logs it.
                        itemz.First(item => item.Tag.ToString() == (portal.GraphIndex > -1 ? portal.GraphIndex.ToString(): "-1")).Items.Add(subMenu);

                        // count grows once per publishing port, not once per layer.
                        count++;
                    }

            return itemz;
        }

        // Create Popup - search substitute, Actual key handing
        private void _ctxCreate_KeyDown(object sender, KeyEventArgs e)
        {
            string s = null;
            Key k;
            // The Node Create popup has an issue where
            // if you sit and pause between keystrokes, the popup actually 
            // closes. This helps prevent this issue to a degree.
            if ((e.Key >= Key.A && e.Key <= Key.Z) ||
                (e.Key == Key.Oem2 || e.Key == Key.Oem5))
            {
                // isSearchDialogOpen is true only while OnRequestSearchCreate runs. The popup
                // position is captured from the current mouse position beforehand.
                isSearchDialogOpen = true;
                searchPopupPos = _mousePos;
                k = e.Key;
                s = k.ToString();
                switch (k)
                {
                    case Key.Oem2:
                        s = "/";
                        break;
                    case Key.Oem5:
                        s = "\\";
                        break;
                }
                OnRequestSearchCreate(s);
                isSearchDialogOpen = false;
            }
        }
    }
}
