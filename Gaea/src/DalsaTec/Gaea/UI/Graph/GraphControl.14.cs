/*
 * Turns a confirmed search-panel choice into graph edits: it adds, connects, chains, interjects or
 * replaces nodes, connects to portals, selects existing nodes and loads macros, and it also sizes
 * the drag-selection rectangle. SearchX_ItemSelected is the entry point and chooses the action
 * from the search manager's mode and from the IsReplaceMode and IsInterjectMode flags. The
 * parameterless ReplaceNode sets IsReplaceMode, records the node to replace and opens the search.
 * The next single selection then reaches ReplaceNode(string), which swaps the node and clears the
 * flag. That swap captures outgoing connection elements with GetOutCons before the old node is
 * released, and RecreateConnectionsElements rebuilds them on the new node by matching port names.
 * SelectedItem, ConnectNodes, ConnectedNodeCount and the FromNode, FromPort and ToPort fields are
 * shared with the rest of the control.
 */
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Nodes;
using DalsaTec.Gaea.UI.Presets;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Gizmos;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.Underlay;

namespace DalsaTec.Gaea.UI.Graph
{
    public sealed partial class GraphControl : Control
    {
        #region Search Panel
        /// <summary>
        /// A single item is handled according to the search manager's mode. Several items are all
        /// created as connected nodes in the loop at the end. Wherever a node is created from an
        /// item, its type comes from the item's metadata, or for a preset from the metadata of the
        /// preset's applicable type.
        /// </summary>
        private void SearchX_ItemSelected(FoundItem[] items)
        {
            if (items.Length == 1)
            {
                switch (SearchX.Manager.Mode)
                {
                    case SearchItemType.Nodes:
                        // This is the plain add path, taken when neither replace nor interject
                        // mode is active. The switch yields null for any item type other than
                        // Nodes or Presets.
                        if (!IsReplaceMode && !IsInterjectMode)
                        {
                            var item = items[0];
                            Node node = item.Type switch
                            {
                                SearchItemType.Nodes => Instancer.CreateNodeType(item.Metadata),
                                SearchItemType.Presets => Instancer.CreateNodeType(MetaManager.GetMetadata(item.Preset.ApplicableType)),
                                _ => null
                            };
                            // A selected node element forces connect mode, so the new node goes
                            // through CreateConnectedNode instead of being dropped at the mouse
                            // position.
                            if (SelectedItem is NodeElement) ConnectNodes = true;
                            if (ConnectNodes)
                            {
                                CreateConnectedNode(node, false, item);
                                // The pan is queued at background priority so that it runs after
                                // the current work on the new node has finished. The lambda
                                // re-checks SelectedItem before panning, then resets
                                // ConnectedNodeCount.
                                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                                {
                                    if (SelectedItem == null) return;
                                    PanToElementLocation(SelectedItem as NodeElement);
                                    ConnectedNodeCount = 0;
                                }));
                            }
                            else
                            {
                                CreateSearchedNode(node, item);
                            }

                            // The preset is applied to the node space after the node exists, with
                            // false as the flag. CreateSearchedNode applies it to the node itself
                            // with true.
                            if (item.Type == SearchItemType.Presets)
                            {
                                PresetService.ApplyPreset(MainWindow.ViewModel.NodeSpace, item.Preset, false);
                            }

                            return;
                        }

                        // In interject mode the node type is instantiated only to get the name
                        // that CreateInterjectedNode takes. The flag is then cleared so the next
                        // selection becomes a plain add again.
                        if (!IsReplaceMode && IsInterjectMode)
                        {
                            CreateInterjectedNode(Instancer.GetName(Instancer.CreateNodeType(items[0].Metadata)), false, false);
                            IsInterjectMode = false;
                            return;
                        }

                        // Only replace mode reaches this point. nodeR only checks that the item
                        // resolves to a node type. The replacement itself is built from the item
                        // name inside ReplaceNode(string), and IsReplaceMode is cleared whether or
                        // not a replacement happened.
                        var itemR = items[0];
                        Node nodeR = itemR.Type switch
                        {
                            SearchItemType.Nodes => Instancer.CreateNodeType(itemR.Metadata),
                            SearchItemType.Presets => Instancer.CreateNodeType(MetaManager.GetMetadata(itemR.Preset.ApplicableType)),
                            _ => null
                        };
                        if (nodeR != null)
                        {
                            ReplaceNode(itemR.Name);
                        }
                        IsReplaceMode = false;

                        if (itemR.Type == SearchItemType.Presets)
                        {
                            PresetService.ApplyPreset(MainWindow.ViewModel.NodeSpace, itemR.Preset, false);
                        }

                        return;
                    // Presets mode follows the plain add path, but the node type always comes from
                    // the preset's applicable type and the preset is always applied afterwards.
                    case SearchItemType.Presets:
                        var preset = items[0];
                        var nodeP = Instancer.CreateNodeType(MetaManager.GetMetadata(preset.Preset.ApplicableType));
                        if (SelectedItem is NodeElement) ConnectNodes = true;
                        if (ConnectNodes)
                        {
                            CreateConnectedNode(nodeP, false, preset);
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                PanToElementLocation(SelectedItem as NodeElement);
                                ConnectedNodeCount = 0;
                            }));
                        }
                        else
                        {
                            CreateSearchedNode(nodeP, preset);
                        }

                        PresetService.ApplyPreset(MainWindow.ViewModel.NodeSpace, preset.Preset, false);
                        return;
                    case SearchItemType.Portals:
                        // The item is cast to the portal result type so that ConnectToPortal can
                        // reach its port.
                        var port = items[0] as FoundItemPortal;
                        ConnectToPortal(port);
                        return;
                    case SearchItemType.ExistingNodes:
                        // Existing-node results act only in a FindNode search, where the element
                        // with the item's node id is selected. Any other search type does nothing.
                        if (SearchX.SearchType == SearchType.FindNode)
                        {
                            Source[items[0].NodeId].Select(false);
                            return;
                        }
                        return;
                    case SearchItemType.Macro:
                        var macro = items[0];
                        MacroAsset asset;
                        try
                        {
                            // The macro is loaded from a path built from the macro directory
                            // setting, a fixed folder name, the item's ExtraData and Graph.macro.
                            // A load failure shows the exception dialog and returns before any
                            // node is created.
                            asset = MacroProject.LoadMacro(System.IO.Path.Combine(Core.Settings.MacroDirPath, "MACRO_FOLDER", macro.ExtraData, "Graph.macro"));
                        }
                        catch (Exception ex)
                        {
                            ex.ExceptionDialog();
                            return;
                        }
                        // A node is created from the Macros subcategory metadata. If it is a
                        // Macro, it receives the loaded asset's definition and the asset itself
                        // and is then updated.
                        var macroNode = Instancer.Initialize(Instancer.CreateNodeType(MetaManager.GetMetadata(SubCategories.Macros.ToString())));
                        var me = macroNode as DalsaTec.Gaea.Nodes.Macro;
                        if (me != null)
                        {
                            me.MacroAsset = asset.Definition;
                            me.SetAsset(ref asset);
                            me.Update();
                        }
                        if (SelectedItem is NodeElement) ConnectNodes = true;
                        if (ConnectNode)
                        {
                            CreateConnectedNode(macroNode, false, macro);
                        }
                        else
                        {
                            CreateSearchedNode(macroNode, macro);
                        }
                        if (macro.Type == SearchItemType.Presets)
                        {
                            PresetService.ApplyPreset(MainWindow.ViewModel.NodeSpace, macro.Preset, false);
                        }
                        return;
                    default:
                        return;
                }
            }

            // With several items the root flags are switched off while the chain is built. They
            // are refreshed just before the last item is created and set back to true after it.
            GraphHelper.PrepareChain();
            this.GetLogger().Info("Encountered invalid search query.");
            MainWindow.ViewModel.NodeSpace.Root.Flags = false;

            // Only the last item triggers the flag refresh and the pan. For items A, B and C, the
            // nodes for A and B are created with flags off. RefreshFlags runs just before C is
            // created, then Flags is set back to true and the pan to the selection is queued.
            var searched = items.Last();
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                Node node = item.Type switch
                {
                    SearchItemType.Nodes => Instancer.CreateNodeType(item.Metadata),
                    SearchItemType.Presets => Instancer.CreateNodeType(MetaManager.GetMetadata(item.Preset.ApplicableType)),
                    _ => null
                };
                // ConnectNodes is forced on for every item, so no item in the chain falls back to
                // placement at the mouse.
                ConnectNodes = true;
                if (item == searched) MainWindow.ViewModel.NodeSpace.Root.RefreshFlags();
                CreateConnectedNode(node, true, item);
                if (item.Type == SearchItemType.Presets) PresetService.ApplyPreset(MainWindow.ViewModel.NodeSpace, item.Preset, false);
                if (item == searched)
                {
                    MainWindow.ViewModel.NodeSpace.Root.Flags = true;
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        PanToElementLocation(SelectedItem as NodeElement);
                    }));
                }
            }
        }

        /// <summary>
        /// Connects a chosen portal port to the port currently held in ToPort. ToPort is kept in a
        /// local first so its portal state can be set once the connection has been created. The
        /// source element is found in Source by matching node ids, so an element for the portal's
        /// node must exist, and its port is then looked up by name.
        /// </summary>
        internal void ConnectToPortal(FoundItemPortal searchItem)
        {
            var port = searchItem.Port;
            var node = Underlay.GetNode(port);
            var toPort = ToPort;
            FromNode = Source.FirstOrDefault(x => Instancer.GetId(x.Value.Node) == Instancer.GetId(node)).Value;
            FromPort = FromNode.GetPort(Underlay.GetPortName(port));
            CreateConnection(false);
            toPort.SetPortalState(PortalState.MouseOver);
        }


        /// <summary>
        /// Replaces the selected node element with a new node built from name, keeping its
        /// position, properties, modifiers, root and binder status, and connections. When name is
        /// exactly Remove, the new node is instead built as a Macro from project library metadata
        /// and added to the project. If that fails, the method cleans up, re-enables events and
        /// returns before anything has been changed.
        /// </summary>
        internal void ReplaceNode(string name)
        {
            var removed = name.Equals("Remove");
            var originalNode = SelectedItem as NodeElement;
            // Network events stay off while the old node is torn down and the new one is wired in,
            // and are re-enabled at the end, or in the macro catch before its early return.
            MainWindow.ViewModel.NodeSpace.NodeNetwork.DisableEvents();
            // With no selected node element, only the cleanup after this block runs.
            if (originalNode != null)
            {
                var oNode = originalNode.Node;
                this.GetLogger().Info($"Replacing node '{Instancer.GetName(oNode)}' with '{name}'.");
                Node newNode = null;
                if (!removed)
                {
                    newNode = Instancer.CreateNode(MetaManager.GetMetadata(name));
                    NodeTypes.ReferencesInjector(newNode, true);
                } else
                {
                    var mm = MetaManager.GetProjectLibraryMetadata(MetaManager.LibraryMetadata, name);
                    var me = new DalsaTec.Gaea.Nodes.Macro();
                    me.Metadata = new NodeMetadata(mm);
                    me.MacroAsset = mm.NodeMetadata;
                    newNode = me;
                    try
                    {
                        MacroProject.AddToProject(name);
                    }
                    catch (Exception e)
                    {
                        e.ExceptionDialog();
                        ClearConnectionReferences();
                        MainWindow.ViewModel.NodeSpace.NodeNetwork.EnableEvents();
                        return;
                    }
                    NodeTypes.ReferencesInjector(newNode, true);
                }

                // If the old node supports a mask and has one, an extra out port named output is
                // appended to the new node's port list before properties are copied.
                if (NodeTypes.SupportsMask(oNode))
                {
                    if (NodeTypes.HasMask(oNode))
                    {
                        var ports = Underlay.GetPortList(newNode);
                        var maskPort = Underlay.CreatePort("output", PortType.Out);
                        Underlay.SetNode(maskPort, newNode);
                        Underlay.SetPortIndex(maskPort, 177);
                        ports.Add(maskPort);
                    }
                }

                NodeExtensions.CopyProperties(oNode, newNode);
                // Outgoing connection elements are captured here, while the old node's connections
                // are still in place. RecreateConnectionsElements rebuilds them on the new node
                // later.
                var outCons = GetOutCons(oNode);
                var mods = oNode.Modifiers;
                // Root status moves to the new node. This updates the node space, the preview
                // viewport and the IsRoot flags of both nodes.
                if (MainWindow.ViewModel.NodeSpace.CurrentRootNode == Instancer.GetId(oNode))
                {
                    MainWindow.ViewModel.NodeSpace.CurrentRootNode = Instancer.GetId(newNode);
                    PreviewHelper.SetRootNode(AppServices.Get(AppServices.Preview).Viewport, Instancer.GetId(newNode));
                    oNode.IsRoot = false;
                    newNode.IsRoot = true;
                }
                // A null modifier list becomes an empty list, so that both this loop and
                // SetModifiers below receive a list. Each modifier is removed from the new node
                // here, and the same list is assigned to it later with SetModifiers.
                if (mods == null) mods = new List<Modifier>();
                foreach(var mod in mods)
                {
                    MacroManager.Modifier.Remove(mod, newNode);
                }

                // Only a node with a subtitle passes on its subtitle and its out-port values.
                // Values are matched by port name, and an old port with no same-named port on the
                // new node is skipped.
                if (oNode.SubTitle != null)
                {
                    newNode.SubTitle = oNode.SubTitle;
                    var oldPorts = Underlay.GetOutPorts(oNode);
                    foreach (var oldPort in oldPorts)
                    {
                        var newPort = Underlay.GetOutPorts(newNode).FirstOrDefault(x => Underlay.GetPortName(x) == Underlay.GetPortName(oldPort));
                        if (newPort != null) newPort.Value = oldPort.Value;
                    }
                }

                // If the old node is the active binder, the binder id and the binder panel switch
                // to the new node.
                if (MainWindow.ViewModel.NodeSpace.ActiveBinderId == Instancer.GetId(oNode))
                {
                    MainWindow.ViewModel.NodeSpace.SetActiveBinderId(Instancer.GetId(newNode));
                    PanelHelper.SetNode(MainWindow.ViewModel.BinderPanel, Instancer.GetId(newNode));
                }
                // The old node is unbound, disconnected and released before the new element is
                // added at the old position.
                NodeExtensions.Unbind(oNode);
                NodeExtensions.ClearConnections(oNode);
                NodeExtensions.Release(oNode);
                var oPos = originalNode.Position;
                // The order matters here. The new element is added and activated, then the node is
                // refreshed and given its modifiers, then connections are rebuilt while the old
                // element still exists, and only after that is the old element deleted and the new
                // one selected.
                NodeElement addedNewNode = AddNode(newNode, oPos);
                addedNewNode.Activate();
                NodeExtensions.Refresh(newNode);
                NodeExtensions.SetModifiers(newNode, mods);
                RecreateConnectionsElements(newNode, outCons);
                DeleteNodeElement(originalNode, true);
                addedNewNode.Select(false);
                // The mask port on the new element is set up only after the element exists, and
                // ToPort then points at that mask port.
                if (NodeTypes.SupportsMask(addedNewNode.Node))
                {
                    if (NodeTypes.HasMask(addedNewNode.Node))
                    {
                        addedNewNode.SetMaskPort();
                        addedNewNode.SetMaskPortVisibility();
                        ToPort = addedNewNode.mask;
                    }
                }
            }

            // Connection references are cleared and network events re-enabled. AllowExecution is
            // set to true only on this path and not on the early return taken when a macro fails.
            ClearConnectionReferences();
            MainWindow.ViewModel.NodeSpace.NodeNetwork.EnableEvents();

            MainWindow.ViewModel.AllowExecution = true;
        }

        /// <summary>
        /// Rebuilds connection elements for node. On the input side, each in port that holds a
        /// model connection has both ends looked up in Source by node id and port name, and an
        /// element is created for it. On the output side, each captured element whose out-port name
        /// matches one of node's out ports is recreated from node's element to the element at the
        /// other end.
        /// </summary>
        private void RecreateConnectionsElements(Node node, List<ConnectionElement> outCons)
        {
            NodeElement oldInNodeElement;
            NodeElement oldOutNodeElement;
            PortElement oldInPortElement;
            PortElement oldOutPortElement;
            foreach (var port in Underlay.GetInPorts(node))
            {
                Connection c = Underlay.GetConnection(port);
                if (c == null) continue;
                oldInNodeElement = Source[Instancer.GetId(Underlay.GetNode(Underlay.GetInPort(c)))];
                oldOutNodeElement = Source[Instancer.GetId(Underlay.GetNode(Underlay.GetOutPort(c)))];
                oldInPortElement = oldInNodeElement.GetPort(Underlay.GetPortName(Underlay.GetInPort(c)));
                oldOutPortElement = oldOutNodeElement.GetPort(Underlay.GetPortName(Underlay.GetOutPort(c)));
                CreateConnection(oldOutNodeElement, oldOutPortElement, oldInNodeElement, oldInPortElement, false);
            }

            var @in = GetNodeElement(Instancer.GetId(node));
            foreach (var port in Underlay.GetOutPorts(node))
            {
                foreach (var connection in outCons)
                {
                    if (Underlay.GetPortName(Underlay.GetOutPort(connection.Connection)) != Underlay.GetPortName(port)) continue;
                    var otherNodeConnection = Source[Instancer.GetId(Underlay.GetNode(Underlay.GetInPort(connection.Connection)))];
                    var otherPortConnection = otherNodeConnection.GetPort(Underlay.GetPortName(Underlay.GetInPort(connection.Connection)));
                    var thisPortConnection = @in.GetPort(Underlay.GetPortName(port));
                    CreateConnection(@in, thisPortConnection, otherNodeConnection, otherPortConnection, false);
                }
            }
        }

        /// <summary>
        /// Collects the connection elements that leave node through any of its valid out ports.
        /// Each element is compared by out-port name and by owning node. AddIfNotContainsR adds an
        /// element only once, even if two out ports share a name. The scan visits every pair of out
        /// port and connection element.
        /// </summary>
        internal List<ConnectionElement> GetOutCons(Node node)
        {
            List<ConnectionElement> con = new();
            var outPorts = Underlay.GetOutPorts(node);
            for (int i = 0; i < outPorts.Length; i++)
            {
                var outPort = outPorts[i];
                if (!Underlay.IsValid(outPort)) continue;
                foreach (var connection in Connections)
                {
                    if (Underlay.GetPortName(Underlay.GetOutPort(connection.Connection)) == Underlay.GetPortName(outPort) && Underlay.GetNode(Underlay.GetOutPort(connection.Connection)) == node)
                    {
                        _ = con.AddIfNotContainsR(connection);
                    }
                }
            }
            return con;
        }


        /// <summary>
        /// Adds a node at the mouse position. A null item means nothing is created. For a preset,
        /// the node is created and the preset is applied to it with true. For a non-macro item, the
        /// node is simply created. For a macro, a Macro is built from library metadata by item name
        /// and added to the project, and a failure there shows the dialog and returns before
        /// anything is added.
        /// </summary>
        private void CreateSearchedNode(object tag, FoundItem item = null)
        {
            if (item == null) return;
            Node node = null;
            var type = tag != null ? tag.ToType() : null;
            if (type != default)
            {
                if (item.Type == SearchItemType.Presets)
                {
                    node = Instancer.CreateNodeType(type) as Node;
                    PresetService.ApplyPreset(node, item.Preset, true);
                }
                else
                    if (item.Metadata.Category != SubCategories.Macros)
                {
                    node = Instancer.CreateNodeType(type) as Node;
                }
                else
                {
                    var mm = MetaManager.GetProjectLibraryMetadata(MetaManager.LibraryMetadata, item.Name);
                    var me = new DalsaTec.Gaea.Nodes.Macro();
                    me.Metadata = new NodeMetadata(mm);
                    me.MacroAsset = mm.NodeMetadata;
                    node = me;
                    try
                    {
                        MacroProject.AddToProject(item.Name);
                    }
                    catch (Exception e)
                    {
                        e.ExceptionDialog();
                        return;
                    }
                }
            }
            AddNode(NodeTypes.ReferencesInjector(node, false), new Float2((float)MousePos.X, (float)MousePos.Y)).Activate();
            // After the node is added, the connection being dragged is removed.
            RemoveDraggedConnection();
        }
        /// <summary>
        /// Enters replace mode for the selected element and does nothing if nothing is selected. It
        /// records the element and its position, resets ConnectedNodeCount and opens an Add search
        /// at that position. The chosen item then comes back through SearchX_ItemSelected, where
        /// the replace branch runs.
        /// </summary>
        public void ReplaceNode()
        {
            if (SelectedItem == null) return;
            IsReplaceMode = true;
            CurrentNodeToReplace = SelectedItem as NodeElement;
            ReplacePos = new Point(CurrentNodeToReplace.Position.X, CurrentNodeToReplace.Position.Y);
            ConnectedNodeCount = 0;
            SearchX.SearchNodes(ReplacePos, SearchType.Add);
        }
        #endregion Search Panel

        /// <summary>
        /// Updates the position and size of the selection rect.
        /// </summary>
        private void UpdateDragSelectionRect(Point pt1, Point pt2)
        {
            if (SelectionRect == null) return;
            double x, y, width, height;
            // The two corners are normalized, so dragging in any direction gives a positive size.
            // For pt1 (50, 80) and pt2 (20, 100), x is 20, y is 80, width is 30 and height is 20.
            width = Math.Abs(pt1.X - pt2.X);
            height = Math.Abs(pt1.Y - pt2.Y);
            x = Math.Min(pt1.X, pt2.X);
            y = Math.Min(pt1.Y, pt2.Y);
            SelectionRect.SetCanvasPosition(x, y);
            SelectionRect.Width = width;
            SelectionRect.Height = height;
        }
        /// <summary>
        /// Starts the selection rect.
        /// </summary>
        private void InitDragSelectionRect()
        {
            if (SelectionRect == null) return;
            // The size is zeroed before the rectangle is shown, so the previous drag's rectangle
            // does not appear before the first update.
            SelectionRect.Width = 0;
            SelectionRect.Height = 0;
            SelectionRect.Visible();
        }
    }
}
