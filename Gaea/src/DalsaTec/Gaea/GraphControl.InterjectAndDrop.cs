/*
 * Keeps the graph's element list in step with the current graph tab and handles the edits that
 * rewire connections: inserting search results or chokepoints into existing links, turning links
 * into portals, and snapping a dragged connection onto a nearby port. It also turns files or
 * registry keys dropped on the canvas into nodes, and draws developer overlays. Interjection
 * happens in two steps: InterjectNodeInConnection stores InterjectConnection and opens search at
 * that link's midpoint. CreateInterjectedNodes later reads that field and clears it in its finally
 * block. A palette drag uses the ghost dragRect: InitializeDragRectangle creates it,
 * canvas_DragOver moves it, and canvas_Drop or RemoveDragRect removes it. OnApplyTemplate attaches
 * the canvas and drag handlers that all of this depends on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Serilog;

namespace DalsaTec.Gaea
{
    public sealed partial class GraphControl : Control
    {
        #region Event Handlers
        /// <summary>
        /// Events for the control's host; SourceUpdated is raised at the end of OnSourceUpdated,
        /// and NodeReset and NodeMutate are raised through the dispatch methods further down.
        /// </summary>
        public delegate void SourceUpdatedHandler(GraphControl graph);
        public event SourceUpdatedHandler SourceUpdated;

        public delegate void SelectionChangedHandler(GraphControl graph);
        public event SelectionChangedHandler SelectionChanged;

        public delegate void ConnectionDraggedOutHandler(PortElement input, Float2 position);
        public event ConnectionDraggedOutHandler ConnectionDraggedOut;

        public delegate void ZoomChangedHandler(double Percentage, string ZoomDesc);
        public event ZoomChangedHandler ZoomChanged;

        public delegate void NodeAddedHandler(NodeElement Node, Float2 Position);
        public event NodeAddedHandler NodeAdded;

        public delegate void NodeResetHandler();
        public event NodeResetHandler NodeReset;

        public delegate void NodeMutateHandler();
        public event NodeMutateHandler NodeMutate;
        #endregion

        public delegate void Report(string Message);
        public event Report OnReport;

        /// <summary>
        /// Rebuilds Elements from scratch so that it holds only what belongs to the current graph
        /// tab, then refreshes the hit rectangles and tells subscribers.
        /// </summary>
        internal void OnSourceUpdated()
        {
            // Re-create node/connection collection
            Elements.Clear();

            // Only items whose GraphIndex equals G.GraphTabIndex are kept, so nodes, groups,
            // connections and notes of other tabs drop out of Elements; they are added in that
            // order.
            Elements.AddRange(Source.Values.Where(x => x.GraphIndex == G.GraphTabIndex));
            Elements.AddRange(Groups.Where(x => x.GraphIndex == G.GraphTabIndex));
            Elements.AddRange(Connections.Where(x => x.GraphIndex == G.GraphTabIndex));
            Elements.AddRange(Notes.Where(x => x.GraphIndex == G.GraphTabIndex));

            RecreateInteractionRectangles();

            #region Add Non-Element Canvas Objects
            // The Contains check lets this method run repeatedly without adding SelectionRect
            // twice; it starts collapsed, and z-index 9999 draws it above canvas children with a
            // lower z-index.
            if (!GraphCanvas.Children.Contains(SelectionRect))
            {
                GraphCanvas.Children.Add(SelectionRect);
                SelectionRect.Collapse();
                Panel.SetZIndex(SelectionRect, 9999);
            }
            #endregion

            // Raised only after the rebuild, so handlers already see the new Elements.
            SourceUpdated?.Invoke(this);
        }

        /// <summary>
        /// Applies SwitchRenderIntent to every selected node, one step per call.
        /// </summary>
        internal void CycleRenderIntent()
        {
            // Takes a snapshot of the selection with ToArray, because switching intent could change
            // the selection while it is being iterated.
            foreach (var node in Selection.Nodes.ToArray())
            {
                SwitchRenderIntent(node.Node);
            }
        }

        internal static void SwitchRenderIntent(Node node)
        {
            // Color nodes toggle between two intents: Mask becomes Height, and any other value,
            // including null, becomes Mask.
            if (node.IsColor)
            {
                node.RenderIntentOverride = node.RenderIntentOverride == RenderIntent.Mask ? RenderIntent.Height : RenderIntent.Mask;
            }
            else
            {
                // Other nodes go from null or Color to Height and from anything else to Color, so
                // repeated calls on a node starting at null give Height, Color, Height.
                node.RenderIntentOverride = node.RenderIntentOverride switch
                {
                    null or RenderIntent.Color => RenderIntent.Height,
                    _ => RenderIntent.Color
                };
            }
            // After the override changes, NearestHeightfield is reset to 0 and Node.Release is
            // called with the node's thumbprint.
            node.NearestHeightfield = 0;
            Node.Release(node.Thumbprint);
        }

        /// <summary>
        /// Interject a node in an existing connection.
        /// </summary>
        internal void InterjectNodeInConnection()
        {
            // With nothing selected the method stops, even if an InterjectConnection was stored
            // earlier.
            if (!Selection.All.Any())
            {
                return;
            }
            // A connection that is the current selection replaces any stored InterjectConnection;
            // otherwise the stored one, if any, is used.
            if (Selection.Current is ConnectionElement ce)
            {
                InterjectConnection = ce;
            }
            if (InterjectConnection == null)
            {
                return;
            }
            // Search opens at the link's midpoint, e.g. start (0,0) and end (200,100) give
            // (100,50); the nodes themselves are created later by CreateInterjectedNodes, which
            // reads InterjectConnection.
            IsInterjectMode = true;
            double x = (InterjectConnection.StartPoint.X + InterjectConnection.EndPoint.X) / 2;
            double y = (InterjectConnection.StartPoint.Y + InterjectConnection.EndPoint.Y) / 2;

            SearchX.SearchNodes(new Point(x, y));
        }
        /// <summary>
        /// Places one chokepoint on every connection leaving this port: at the mean midpoint of
        /// those links, or 50 units right of the node's right edge at the node's Y if the port has
        /// none. The null filter passed to InsertChokePoint reroutes all of them.
        /// </summary>
        private void InsertChokePointFromPort(PortElement? pe)
        {
            if (pe == null) return;

            NodeElement node = pe.ParentNode;
            List<ConnectionElement> allConnections = new List<ConnectionElement>();

            foreach (var connection in Connections)
            {
                // Matched by reference to the Port object; in this file a connection's Target is
                // its upstream side, the port it leaves from.
                if (connection.Connection.Target == pe.Port)
                {
                    allConnections.Add(connection);
                }
            }

            Float2 pos;
            if (allConnections.Count > 0)
            {
                pos = GetConnectionGroupMidPosition(allConnections);
            }
            else
            {
                pos = new Float2(node.Position.X + node.ActualWidth + 50, node.Position.Y);
            }

            InsertChokePoint(pe, null, pos);
        }

        /// <summary>
        /// Groups the selected connections by the output port they leave from and inserts one
        /// chokepoint per group, so three selected links, two from A.Out and one from B.Out, give
        /// two chokepoints. Each chokepoint takes over only the links of its own group.
        /// </summary>
        internal void InsertChokepointInConnection()
        {
            List<ConnectionElement> selectedConnections = Selection.All.OfType<ConnectionElement>().ToList();
            if(selectedConnections.Count == 0) return;

            Dictionary<PortElement, List<ConnectionElement>> portConnections = new Dictionary<PortElement, List<ConnectionElement>>();

            foreach (var connection in selectedConnections)
            {
                // Connections whose output port can't be resolved are skipped and get no
                // chokepoint.
                PortElement? peOut = GetOutputPortFromConnection(connection);
                if (peOut != null)
                {
                    // Keys are compared by their Port rather than by PortElement, so two element
                    // wrappers of the same Port share one group; the lookup is a linear scan of
                    // the keys.
                    var existingKey = portConnections.Keys.FirstOrDefault(x => x.Port == peOut.Port);
                    if (existingKey == null)
                    {
                        portConnections[peOut] = new List<ConnectionElement>();
                        existingKey = peOut;
                    }
                    portConnections[existingKey].Add(connection);
                }
            }

            foreach (var kvp in portConnections)
            {
                // Each group holds at least one connection, so the averaging below never divides
                // by zero.
                Float2 pos = GetConnectionGroupMidPosition(kvp.Value);
                InsertChokePoint(kvp.Key, kvp.Value, pos);
            }
        }
        /// <summary>
        /// Resolves the upstream PortElement from the connection's Target node id and port name. It
        /// returns null when the connection, its Target, the name or the node in Source is missing;
        /// GetPort decides what happens for an unknown name.
        /// </summary>
        private PortElement? GetOutputPortFromConnection(ConnectionElement? ce)
        {
            if (ce == null || ce.Connection?.Target == null) return null;

            int parentId = ce.Connection.TargetNodeId();
            string portName = ce.Connection.Target.Name;

            if (string.IsNullOrEmpty(portName)) return null;

            if (!Source.TryGetValue(parentId, out NodeElement? parent))
                return null;

            return parent.GetPort(portName);

        }
        /// <summary>
        /// Averages the midpoints of the given links and shifts the result 32 up and left. For
        /// example, midpoints (100,100) and (200,50) give (150,75), which is returned as (118,43).
        /// Both callers only pass non-empty lists.
        /// </summary>
        private Float2 GetConnectionGroupMidPosition(List<ConnectionElement> connections)
        {
            double sumX = 0, sumY = 0;
            foreach (var conn in connections)
            {
                double midX = (conn.StartPoint.X + conn.EndPoint.X) / 2;
                double midY = (conn.StartPoint.Y + conn.EndPoint.Y) / 2;
                sumX += midX;
                sumY += midY;
            }

            sumX /= connections.Count;
            sumY /= connections.Count;

            return new Float2(sumX - 32, sumY - 32);
        }
        /// <summary>
        /// Adds a compact Chokepoint node at position and links pe to its In port. It then gives
        /// the chokepoint's Out a new link to the downstream port of each connection leaving the
        /// same node and port name, limited to onlyTheseConnections when that is not null. Finally
        /// it selects the new node.
        /// </summary>
        private void InsertChokePoint(PortElement pe, List<ConnectionElement>? onlyTheseConnections, Float2 position)
        {
            if (pe == null) return;

            NodeElement node = pe.ParentNode;
            NodeElement newNodeElement = O.Graph.AddNode(typeof(Chokepoint), position);
            // Compact size and position are set on both the element and its model Node, so the
            // view and the model agree.
            newNodeElement.NodeSize = NodeSize.Compact;
            newNodeElement.Node.NodeSize = NodeSize.Compact;
            newNodeElement.ApplyScale(NodeSize.Compact);
            newNodeElement.Position = position;
            newNodeElement.Node.Position = position;
            newNodeElement.ApplyTemplate();
            this.CreateConnection(node, pe, newNodeElement, newNodeElement.GetPort("In"));

            List<ConnectionElement> allConnections = new List<ConnectionElement>();

            // Matches are collected first and connected in a second loop, so Connections is not
            // iterated while new connections are created.
            foreach (var connection in Connections)
            {

                if (connection.Connection.TargetNodeId() == node.Id && connection.Connection.Target.Name == pe.Port.Name)
                {
                    // Skips the link made just above from pe to the chokepoint, which also leaves
                    // from this port; without this the chokepoint would be linked to itself.
                    if (connection.Connection.ParentId() != newNodeElement.Id)
                    {
                        if (onlyTheseConnections == null || onlyTheseConnections.Contains(connection))
                        {
                            allConnections.Add(connection);
                        }
                    }
                }
            }

            foreach (var connection in allConnections)
            {
                var parentNodeElement = Source[connection.Connection.ParentId()];
                var parentPort = parentNodeElement.GetPort(connection.Connection.Parent.Name);
                // Parent is the downstream side, so each former consumer of pe now receives from
                // the chokepoint's Out port.
                this.CreateConnection(newNodeElement, newNodeElement.GetPort("Out"), parentNodeElement, parentPort);
            }

            newNodeElement.Select();
            O.Graph.Selection.NotifySelectionChanged();
        }
        /// <summary>
        /// Single-item entry point; a null item does nothing, anything else goes through
        /// CreateInterjectedNodes.
        /// </summary>
        internal void CreateInterjectedNode(object tag, FoundItem item, bool selectNode = false, bool compact = false)
        {
            if (item == null)
            {
                return;
            }

            CreateInterjectedNodes([item], selectNode, compact);
        }

        /// <summary>
        /// Inserts the given items as a chain into InterjectConnection: from upstream to item 1,
        /// item 1 to item 2, and so on, ending at the original downstream port. Events are disabled
        /// for the whole operation. The finally block re-enables them and clears
        /// InterjectConnection on every path past the first guard, including early returns.
        /// </summary>
        internal void CreateInterjectedNodes(FoundItem[] items, bool selectNode = false, bool compact = false)
        {
            if (InterjectConnection == null || items == null || items.Length == 0)
            {
                return;
            }

            // Kept in a local because the finally block nulls the field.
            ConnectionElement targetConnection = InterjectConnection;

            O.DisableEvents();
            try
            {
                // The upstream end comes from the connection's Target and the downstream end from
                // its Parent; a missing id in Source throws, and the finally block still runs.
                NodeElement fromNode = Source[targetConnection.Connection.TargetNodeId()];
                NodeElement toNode = Source[targetConnection.Connection.ParentId()];
                PortElement fromPort = fromNode.GetPort(targetConnection.Connection.Target.Name);
                PortElement toPort = toNode.GetPort(targetConnection.Connection.Parent.Name);

                if (fromPort == null || toPort == null) return;

                // Items without Metadata.Instance are dropped; if none are left, nothing is added.
                FoundItem[] itemsToAdd = items.Where(x => x?.Metadata?.Instance != null).ToArray();
                if (itemsToAdd.Length == 0)
                {
                    return;
                }

                string itemNames = string.Join(", ", itemsToAdd.Select(x => x.Name));
                // One undo entry names all items, e.g. "Nodes A, B inserted in connection.", and
                // is recorded before any node is added.
                U.Add(U.GraphModified($"Nodes {itemNames} inserted in connection."));

                List<NodeElement> addedNodes = new List<NodeElement>();
                for (int index = 0; index < itemsToAdd.Length; index++)
                {
                    var n = itemsToAdd[index];
                    var newNode = CreateNodeInstance(n.Metadata.Instance, n);
                    if (newNode != null)
                    {
                        // Each node gets its own point along the link, so several inserted nodes
                        // do not stack.
                        Float2 position = GetInterjectedNodePosition(targetConnection, index, itemsToAdd.Length);
                        NodeElement newNodeElement = AddNode(newNode.Duplicate(), position);

                        if (compact)
                        {
                            newNodeElement.ApplyScale(NodeSize.Compact);
                        }

                        addedNodes.Add(newNodeElement);
                    }
                }

                if (addedNodes.Count == 0)
                {
                    return;
                }

                // previousNode and previousPort walk the chain, starting at the original upstream
                // port.
                NodeElement previousNode = fromNode;
                PortElement previousPort = fromPort;

                foreach (var newNodeElement in addedNodes)
                {
                    var newNodeInPort = newNodeElement.GetPort("In");
                    var newNodeOutPort = newNodeElement.GetPort("Out");

                    // A node lacking an In or Out port ends the method without the closing link;
                    // nodes and links already made stay in place.
                    if (newNodeInPort == null || newNodeOutPort == null)
                    {
                        return;
                    }

                    this.CreateConnection(previousNode, previousPort, newNodeElement, newNodeInPort);
                    previousNode = newNodeElement;
                    previousPort = newNodeOutPort;
                }

                this.CreateConnection(previousNode, previousPort, toNode, toPort);

                if (selectNode)
                {
                    // Only the last node of the chain, the one next to the downstream port, is
                    // selected.
                    addedNodes[^1].Select();
                    O.Graph.Selection.NotifySelectionChanged();
                }
            }
            finally
            {
                InterjectConnection = null;
                O.EnableEvents();
            }
        }

        /// <summary>
        /// Spreads nodeCount nodes evenly between the link's ends with t = (index + 1) / (nodeCount
        /// + 1), so no node sits on an endpoint. Two nodes on a link from (0,0) to (300,0) get t of
        /// 1/3 and 2/3, giving x 100 and 200, returned as (68,-32) and (168,-32).
        /// </summary>
        private static Float2 GetInterjectedNodePosition(ConnectionElement connection, int index, int nodeCount)
        {
            double t = (index + 1.0) / (nodeCount + 1.0);
            double midX = connection.StartPoint.X + (connection.EndPoint.X - connection.StartPoint.X) * t;
            double midY = connection.StartPoint.Y + (connection.EndPoint.Y - connection.StartPoint.Y) * t;
            return new Float2(midX - 32, midY - 32);
        }
        /// <summary>
        /// Works on connections whose own IsSelected flag is set; the undo text turns plural when
        /// more than one link is converted.
        /// </summary>
        internal void ConvertSelectedConnectionsToPortals()
        {
            if (!Selection.All.Any()) return;

            var cons = Connections.Where(c => c.IsSelected).ToArray();
            if(cons.Length == 0) return;

            U.Add(U.GraphModified("Connection" + (cons.Length > 1 ? "s" : "") + " converted to portal."));
            CreatePortalConnection(cons);
        }

        /// <summary>
        /// First switches the ports of every given connection to portal states, then takes each
        /// connection's visual off GraphCanvas, and finally calls Refresh once.
        /// </summary>
        internal void CreatePortalConnection(ConnectionElement[] cons)
        {
            List<ConnectionElement> toRemove = new();
            foreach (ConnectionElement con in cons)
            {
                CreatePortalConnection(con);
                toRemove.Add(con);
            }
            if (toRemove.Count > 0)
            {
                foreach (ConnectionElement conn in toRemove)
                {
                    GraphCanvas.Children.Remove(conn);
                }
            }
            Refresh();
        }

        /// <summary>
        /// The link's FromPort becomes a publisher and its ToPort a consumer, so the data flow no
        /// longer needs the drawn connection.
        /// </summary>
        internal void CreatePortalConnection(ConnectionElement con)
        {
            con.Pairing.FromPort.SetPortalState(PortalState.Publishing);
            con.Pairing.ToPort.SetPortalState(PortalState.Consuming);
        }

        #region Dispatches
        /// <summary>
        /// Raise NodeReset and NodeMutate only if someone has subscribed.
        /// </summary>
        internal void OnNodeReset()
        {
            NodeReset?.Invoke();
        }

        internal void OnNodeMutate()
        {
            NodeMutate?.Invoke();
        }
        #endregion

        #region Find Element
        /// <summary>
        /// Walks up the visual tree, starting with element itself, until it finds a V; it returns
        /// null when element is null or no ancestor is a V.
        /// </summary>
        public static V GetVisualParent<V>(DependencyObject element) where V : DependencyObject
        {
            while (element != null && element is not V)
            {
                element = VisualTreeHelper.GetParent(element);
            }

            return (V)element;
        }
        #endregion

        #region External Events
        /// <summary>
        /// Drops on the control itself are handled as file drops.
        /// </summary>
        private void GraphControl_Drop(object sender, DragEventArgs e)
        {
            DropFiles(e);
        }
        #endregion

        #region File Dropping
        /// <summary>Dropped files of these extensions become Import nodes of the matching mode (meshes).</summary>
        private static readonly Dictionary<ImportMode, string> SupportedImportTypes = new() { [ImportMode.Object] = ".obj" };

        /// <summary>
        /// Turns files dropped onto the control into nodes at the drop point; data without the
        /// FileDrop format is ignored.
        /// </summary>
        internal void DropFiles(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (files != null)
                {
                    // Two or more files recognised as one tile set become one TileInput named
                    // after the first file, and no per-file import is done.
                    if (files.Length >= 2 && TilingHelpers.AreFilesSameSet(files))
                    {
                        TileInput tile = new TileInput
                        {
                            Id = GetNextId(),
                            Filename = files[0],
                        };
                        Point pos = e.GetPosition(GraphCanvas);
                        AddNode(tile.Duplicate(), new Float2(pos.X, pos.Y));
                        return;
                    }

                    // Paths that don't exist on disk are skipped; the extension is lowercased, so
                    // ".OBJ" and ".obj" match alike.
                    var validfiles = files.Where(File.Exists);
                    foreach (var dragFile in validfiles)
                    {
                        string ext = System.IO.Path.GetExtension(dragFile).ToLowerInvariant();

                        // Image files become Import nodes; every file's node goes to the same drop
                        // point, so several files land on top of each other.
                        if (Shell.SupportedFileFormats.Contains(ext))
                        {
                            Import impNode = new Import
                            {
                                Id = GetNextId(),
                                Filename = dragFile,
                            };

                            try
                            {
                                // The image is opened only to read its channel count; more than
                                // one channel, e.g. three for RGB, marks the Import as RGB.
                                using (ImageMagick.MagickImage image = new ImageMagick.MagickImage(dragFile))
                                {
                                    if (image.ChannelCount > 1)
                                    {
                                        impNode.IsRGB = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {

                            }
                            // If the image can't be read, the exception is swallowed and the node
                            // is still added with IsRGB left at its default.
                            Point pos = e.GetPosition(GraphCanvas);
                            AddNode(impNode.Duplicate(), new Float2(pos.X, pos.Y));
                        }
                        // This check is independent of the image check above, so an extension
                        // listed in both would add two nodes.
                        if (SupportedImportTypes.Values.ToArray().Contains(ext))
                        {
                            var imNode = new Import
                            {
                                Id = GetNextId(),
                                Filename = dragFile
                            };
                            Point pos = e.GetPosition(GraphCanvas);
                            AddNode(imNode.Duplicate(), new Float2(pos.X, pos.Y));
                        }

                    }
                }
            }
        }
        #endregion

        #region Search
        /// <summary>
        /// True when the description of any value of TEnum (or its name when it has none) contains
        /// targetString, ignoring case.
        /// </summary>
        private static bool ContainsEnumDescription<TEnum>(string targetString) where TEnum : Enum
        {
            foreach (var enumValue in Enum.GetValues(typeof(TEnum)))
            {
                string description = GetEnumDescription((TEnum)enumValue);
                if (description.Contains(targetString, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the enum field whose name is value.ToString() and returns its first
        /// DescriptionAttribute text, or that name when there is none; this only holds for values
        /// that are declared members.
        /// </summary>
        internal static string GetEnumDescription<TEnum>(TEnum value)
        {
            DescriptionAttribute[] descriptions = (DescriptionAttribute[])value.GetType()
                                                                               .GetField(value.ToString())
                                                                               .GetCustomAttributes(typeof(DescriptionAttribute), false);
            return descriptions.Length > 0 ? descriptions[0].Description : value.ToString();
        }
        #endregion

        #region Elements / nodes / connections
        /// <summary>
        /// Updates visual hit test overlay. This is the visual representation of an element's bounding box (calculated).
        /// </summary>
        internal void UpdateVisualHit()
        {
            if (DeveloperMode)
            {
                GraphOverlay.Children.Clear();
                foreach (var item in Elements)
                {
                    if (DeveloperMode)
                    {
                        Rect bbox = item.GetBoundingBox();
                        Rectangle rect = new Rectangle()
                        {
                            Width = bbox.Width + 20,
                            Height = bbox.Height + 20,
                        };
                        Canvas.SetLeft(rect, bbox.Left - 10);
                        Canvas.SetTop(rect, bbox.Top - 10);

                        rect.Stroke = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        rect.StrokeThickness = 3;

                        GraphOverlay.Children.Add(rect);
                    }
                }
            }

        }
        /// <summary>
        /// Updates developer data overlay.
        /// </summary>
        internal void UpdateDataOverlay()
        {
            // Clears and redraws the ID labels on every call, only in developer mode.
            if (DeveloperMode)
            {
                GraphOverlayData.Children.Clear();
                foreach (var item in Elements)
                {
                    // Connections get no label; each other element's label starts at its
                    // horizontal centre, 30 above its top.
                    if (item is ConnectionElement) continue;
                    Rect bbox = item.GetBoundingBox();
                    TextBlock tb = new TextBlock
                    {
                        Text = $"ID:{item.Id}",
                    };
                    Canvas.SetLeft(tb, bbox.Left + ((bbox.Width) / 2));
                    Canvas.SetTop(tb, bbox.Top - 30);

                    tb.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
                    tb.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                    tb.FontWeight = FontWeights.Bold;

                    GraphOverlayData.Children.Add(tb);
                }
            }
        }
        #endregion

        #region Attraction Logic
        /// <summary>
        /// Get nearest port from port.
        /// </summary>
        /// <param name="mousePos">Mouse position</param>
        /// <param name="fromPort">Associated port the mouse is interacting with</param>
        /// <returns></returns>
        public PortElement? GetSnapPort(Point mousePos, PortElement fromPort)
        {
            foreach (var n in Source.Values)
            {
                if (n.NodeSize == NodeSize.Compact)
                {
                    var port = GetClosestCompactPort(n, mousePos, fromPort);
                    if(port == null) continue;
                    return port;
                }
                else
                {
                    foreach (var p in n.Node.Ports)
                    {
                        PortElement? pe = n.GetPort(p.Name);
                        if (pe == fromPort)
                        {
                            continue;
                        }
                        // Hidden ports and ports that GetPort can't find are never snap targets.
                        if (pe is { IsVisible: true })
                        {
                            Point point = pe.GetGlobalPosition();
                            double deltaX = point.X - mousePos.X;
                            double deltaY = point.Y - mousePos.Y;
                            // A port counts when (dx/MagnetRadiusX)² + (dy/MagnetRadiusY)² is at
                            // most 1; with radii 40 and 20, an offset of (20,10) gives 0.25 + 0.25
                            // = 0.5, which is inside.
                            double result = deltaX * deltaX / (MagnetRadiusX * MagnetRadiusX) + deltaY * deltaY / (MagnetRadiusY * MagnetRadiusY);
                            if (result <= 1)
                            {
                                return pe;
                            }
                        }

                    }
                }
            }

            return null;
        }
        #endregion

        #region Interconnection enforcer
        /// <summary>
        /// Decides what a finished drag from fromPort to toPort does. It stores both ends in the
        /// FromNode, ToNode, FromPort and ToPort fields, which the menus and CreateConnection(bool)
        /// read. Then it either opens a menu, connects through a substituted port, or falls through
        /// to CreateConnection(true).
        /// </summary>
        internal void HandleConnection(PortElement fromPort, PortElement toPort)
        {
            RemoveConnectionVisual();

            FromNode = fromPort.ParentNode;
            ToNode = toPort.ParentNode;
            FromPort = fromPort;
            ToPort = toPort;
            bool nodeMenuShown = false;

            // A collapsed target can't take a link directly, so a menu is shown instead.
            if (ToPort.Type == PortElementType.Collapsed)
            {
                if (FromPort == null || FromNode == null)
                {
                    return;
                }
                if (FromPort.Type == PortElementType.Collapsed)
                {
                    nodeMenuShown = true;
                    // Collapsed to collapsed on the same node opens no menu and still suppresses
                    // the default connection.
                    if (FromNode != ToNode)
                    {
                        ShowCollapsedOutOutMenu();
                    }
                }
                else if (ToPort.IsOut())
                {
                    // Opens the target node's port menu and puts the graph back into its Normal
                    // state.
                    ShowPortsMenu(ToNode);
                    GraphState = GraphStateType.Normal;
                    nodeMenuShown = true;
                }
                else if (ToPort.IsIn())
                {
                    ShowPortsMenu(ToNode);
                    GraphState = GraphStateType.Normal;
                    nodeMenuShown = true;
                }
            }
            else
            {
                if (FromPort == null || FromNode == null)
                {
                    return;
                }
                // A collapsed source is replaced by the source node's InPort(1) or OutPort(1),
                // depending on the direction of the two ends. Mismatched directions fall through
                // to CreateConnection(true).
                if (FromPort.Type == PortElementType.Collapsed)
                {
                    if (FromPort.IsIn() && ToPort.IsOut())
                    {
                        FromPort = FromNode.InPort(1);
                        CreateConnection(false);
                        nodeMenuShown = true;
                    }
                    else if (FromPort.IsOut() && ToPort.IsIn())
                    {
                        FromPort = FromNode.OutPort(1);
                        CreateConnection(false);
                        nodeMenuShown = true;
                    }
                }
            }
            if (!nodeMenuShown)
            {
                CreateConnection(true);
            }
        }
        #endregion

        #region Drag Rect 2.0
        /// <summary>
        /// Builds the half-transparent 64x64 ghost with an icon that follows a palette drag and
        /// adds it to GraphCanvas. Hit testing is off, so the drop lands on whatever is under the
        /// cursor. canvas_Drop or RemoveDragRect must take it off again.
        /// </summary>
        internal void InitializeDragRectangle(string icon = "potion")
        {
            Brush color = (Brush)FindResource("Accent-Muted-Yellow");
            dragRect = new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(4),
                BorderBrush = color,
                BorderThickness = new Thickness(2),
                Background = (Brush)FindResource("NodeBg"),
                Opacity = 0.5,
                IsHitTestVisible = false
            };
            var icn = new QIcon(icon)
            {
                BorderBrush = color,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Height = 28,
                Width = 28
            };
            dragRect.Child = icn;
            GraphCanvas.Children.Add(dragRect);
        }
        /// <summary>
        /// Only text data is accepted, and dragging the canvas onto itself is refused.
        /// </summary>
        private void canvas_DragEnter(object sender, DragEventArgs e)
        {
            // Check if the data format is supported, and the source is not the same as the container
            if (!e.Data.GetDataPresent(DataFormats.StringFormat) || sender == e.Source)
            {
                e.Effects = DragDropEffects.None;
            }
        }
        /// <summary>
        /// Turns a dropped registry key into a node at the cursor. If the drop lands on an existing
        /// node, the new node is moved 60 units right of that node and linked from its Out port to
        /// the new node's In port.
        /// </summary>
        private void canvas_Drop(object sender, DragEventArgs e)
        {
            // Check if the data format is supported
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                // Remove the visual element from the canvas
                GraphCanvas.Children.Remove(dragRect);
                // The ghost is removed before the key is checked, so it also disappears when the
                // drop is rejected.
                dragRect = null;

                // Retrieve the dragged data
                var data = e.Data.GetData(DataFormats.StringFormat)?.ToString();
                if (data != null)
                {
                    if (data.Contains("|"))
                    {
                        // Only the text before the first '|' is the key, so "Key|extra" becomes
                        // "Key".
                        data = data.Split('|')[0];
                    }
                }

                if (data != null)
                {
                    // Keys unknown to PluginRegistry.Metadata create no node.
                    if (!PluginRegistry.Metadata.ContainsKey(data))
                    {
                        return;
                    }
                }
                // The visual ancestor of the element under the pointer tells whether the drop
                // landed on a node.
                NodeElement? parent = GetVisualParent<NodeElement>(e.OriginalSource as DependencyObject);
                MousePos = e.GetPosition(GraphCanvas);
                // The node is placed 8 units up and left of the cursor.
                Float2 position = new Float2((float)MousePos.X - 8, (float)MousePos.Y - 8);
                var nodeElement = CreateNodeElementFromKey(data, position);
                // On empty canvas, or when the hit node is the new one, the node simply stays
                // where it was dropped.
                if (parent == null || parent == nodeElement)
                {
                    return;
                }

                PortElement? pf = parent.GetPort("Out");
                PortElement? pt = nodeElement.GetPort("In");

                if (pf == null || pt == null)
                {
                    return;
                }

                // The canvas position, the element and the model Node are all updated, so the view
                // and the saved position agree.
                Float2 besideParent = new Float2(parent.Position.X + parent.ActualWidth + 60, parent.Position.Y);
                WPF.SetCanvasPosition(nodeElement, besideParent);
                nodeElement.Position = besideParent;
                nodeElement.Node.Position = besideParent;
                O.Graph.PanToNodeIfRequired(nodeElement);

                CreateConnection(parent, pf, nodeElement, pt);
                nodeElement?.Select();
            }
        }
        /// <summary>
        /// Removes the ghost outside a drop; nulling the field also stops canvas_DragOver from
        /// moving it.
        /// </summary>
        internal void RemoveDragRect()
        {
            GraphCanvas.Children.Remove(dragRect);
            dragRect = null;
        }

        /// <summary>
        /// Moves the ghost with the cursor, offset by draggedObjectOffset on both axes; it does
        /// nothing once dragRect is null.
        /// </summary>
        private void canvas_DragOver(object sender, DragEventArgs e)
        {
            // Check if the data format is supported
            if (e.Data.GetDataPresent(DataFormats.StringFormat) && dragRect != null)
            {
                // Move the visual element with the mouse
                Point mousePosition = e.GetPosition(GraphCanvas);
                Canvas.SetLeft(dragRect, mousePosition.X - draggedObjectOffset);
                Canvas.SetTop(dragRect, mousePosition.Y - draggedObjectOffset);
            }
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // GraphCanvas and Viewport exist only after this runs, so the drag handlers and any
            // canvas work depend on it.
            GraphCanvas = (Canvas)Template.FindName("PART_Graph", this);
            Viewport = (Canvas)Template.FindName("PART_Viewport", this);
            // Pan and zoom changes made on Transform apply to the whole graph canvas.
            GraphCanvas.RenderTransform = Transform;

            MouseWheel += Graph_MouseWheel;

            SearchX.ItemSelected += SearchX_ItemSelected;
            PrepareNodeMenu();
            PrepareConnectionMenu();
            SnapLine1.Style = (Style)FindResource("SnapLineStyle");
            SnapLine2.Style = (Style)FindResource("SnapLineStyle");

            // Drop on the control handles files, while the canvas handlers deal with text drags
            // from the palette.
            Drop += GraphControl_Drop;
            GraphCanvas.DragEnter += canvas_DragEnter;
            GraphCanvas.DragOver += canvas_DragOver;
            GraphCanvas.Drop += canvas_Drop;
        }

        /// <summary>
        /// Places both translation axes and ViewportLocation at StartPoint; errors from
        /// ApplyTransform are logged, sanitized, rather than thrown.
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
                Log.Error(ex.ToString().Sanitize());
            }
        }
    }
}
