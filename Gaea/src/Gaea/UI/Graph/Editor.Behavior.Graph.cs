/*
 * Validates, builds and styles the diagram connections between node ports, and handles the portal,
 * click-to-connect and drag-and-drop cases around them. The drag fields _fromShape, _fromPort,
 * _toShape and _toPort are shared state. Nv_PortClicked, ConnectToOutPortal and
 * ConvertPortalToConnection fill them in before calling CreateConnection, and GetNewConnection and
 * SetConnectionStyle read them, so they must hold the current endpoints first. GetNewConnection
 * always adds the diagram connection from the Out or Mask side to the In side, and reports through
 * isFlipped whether that reversed the user's direction. MakeConnection2D and SetConnectionStyle
 * rely on that flag. Nearly every method adds its arguments to the exception's Data and rethrows
 * with throw;, which keeps the original stack trace.
 */
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Enums;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Masking;
using Gaea.Engine.Core.Node;
using Gaea.Layers.Adjustors;
using Gaea.Layers.Filters;
using Gaea.Layers.Gradient;
using Gaea.Layers.Logic;
using Gaea.Layers.Selectors;
using Gaea.UI.Graph.Declaration;
using Gaea.UI.Graph.Helpers;
using Gaea.UI.Graph.Internal;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Constants = Gaea.UI.Graph.Helpers.Constants;
using DiagramExtensions = Telerik.Windows.Controls.Diagrams.DiagramExtensions;

namespace Gaea.UI.Graph
{
    /// <summary>
    /// Brings all of the classes that deal with the different ways in which the graph responds to 
    /// user input from MainForm, as well as behavior in relation to Layers.
    /// </summary>
    public partial class GraphBase : RadDiagram
    {
        #region Color Conflict

        /// <summary>
        /// Returns true, and shows a warning, only when one side is Height and the other is
        /// Grayscale or Color. For example, Height to Color conflicts, while Color to Grayscale or
        /// Height to Height does not. Any on either side never conflicts.
        /// </summary>
        private bool IsColorConflict(Port toPort, Port fromPort)
        {
            try
            {
                if (toPort.DisplayFormat == DisplayFormat.Any || fromPort.DisplayFormat == DisplayFormat.Any) return false;
                if ((toPort.DisplayFormat == DisplayFormat.Height && (fromPort.DisplayFormat == DisplayFormat.Grayscale || fromPort.DisplayFormat == DisplayFormat.Color)) ||
                    (fromPort.DisplayFormat == DisplayFormat.Height && (toPort.DisplayFormat == DisplayFormat.Grayscale || toPort.DisplayFormat == DisplayFormat.Color)))
                {
                    ShowNotification();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Adds diagnostic context to the exception and rethrows it with throw;, so the
                // original stack trace is preserved.
                ex.Data["Location"] = this;
                ex.Data["toPort"] = toPort;
                ex.Data["fromPort"] = fromPort;
                throw;
            }

            // Local function that queues a toast in the main window's message manager. The toast
            // has an orange accent and dismisses itself after 5000 ms or through its Dismiss
            // button.
            void ShowNotification()
            {
                try
                {
                    // The as cast yields null if the hosting window is not a MainWindow, and the
                    // following call would then throw into the catch below.
                    MainWindow window = Window.GetWindow(this) as MainWindow;
                    window.MsgManager.CreateMessage().HasMessage("You cannot connect a COLOR port to a HEIGHT port.")
                        .Accent(FindResource("ui-orange") as Brush).Background("#333")
                        .Dismiss().WithDelay(5000).Dismiss().
                        WithButton("Dismiss", button =>
                    {
                        try
                        {
                        }
                        catch (Exception ex)
                        {
                            ex.Data["Location"] = this;
                            ex.Data["button"] = button;
                            throw;
                        }
                    }).Queue();
                }
                catch (Exception ex)
                {
                    ex.Data["Location"] = this;
                    throw;
                }
            }
        }

        #endregion

        #region Connection set up 


        /// <summary>
        /// Layers that are on output Portals must display viewport data in 2D.
        /// Normally the layer is only set to display 2D if it has 
        /// been plugged into a color or mask port, or if the viewport is set to Color.
        /// </summary>
        /// <param name="isFlipped">Whether user dragged from the input node to the output node</param>
        /// <param name="toPort">Attached to 'to' node.</param>
        /// <param name="fromPort">Attached to 'from' node</param>
        static void MakeConnection2D(bool isFlipped, LayerBase toLayer, LayerBase fromLayer, Port toPort, Port fromPort)
        {
            try
            {
                // When isFlipped is true, fromLayer is the side that receives data, because
                // GetNewConnection reversed the connection. The checks therefore swap roles
                // between the two branches.
                if (isFlipped)
                {
                    // Only layers still on Auto are changed, so an explicit display override on
                    // the receiving layer is never replaced.
                    if (fromLayer.DisplayOverride != DisplayFormat.Auto) return;
                    // The receiving layer is promoted to Color only if it takes the link on its
                    // "Input" port or sits on an output portal, and the other end is Color by port
                    // format or by override. This method never sets any value other than Color.
                    if ((fromPort.Name == "Input" ||
                         fromLayer.IsOnOutputPortal(false))
                        && (toPort.DisplayFormat == DisplayFormat.Color ||
                            toLayer.DisplayOverride == DisplayFormat.Color))
                    {
                        fromLayer.DisplayOverride = DisplayFormat.Color;
                    }
                }
                else
                {
                    if (toLayer.DisplayOverride != DisplayFormat.Auto) return;
                    // For example, unflipped, with toPort named "Input", fromPort in Color format
                    // and toLayer on Auto, toLayer.DisplayOverride becomes Color.
                    if (toPort.Name == "Input" ||
                        toLayer.IsOnOutputPortal(false))
                    {
                        if (fromPort.DisplayFormat == DisplayFormat.Color ||
                            fromLayer.DisplayOverride == DisplayFormat.Color)
                        {
                            toLayer.DisplayOverride = DisplayFormat.Color;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Data["isFlipped"] = isFlipped;
                ex.Data["toLayer"] = toLayer;
                ex.Data["fromLayer"] = fromLayer;
                ex.Data["toPort"] = toPort;
                ex.Data["fromPort"] = fromPort;
                throw;
            }
        }

        /// <summary>
        /// Set the Brush of a connection when it targets a mask.  Mask connections are irregularly
        /// rendered.
        /// </summary>
        /// <param name="newcon"></param>
        private void SetAsMaskConnection(RadDiagramConnection newcon)
        {
            Brush fill = null;
            try
            {
                // A connection counts as a mask link when either connector name contains "Mask".
                // Only those links get the pink brush and ZIndex 0.
                if (newcon.TargetConnectorPosition.Contains("Mask") || newcon.SourceConnectorPosition.Contains(
                        "Mask"))
                {
                    // One new brush is shared by Stroke and Background, and fill keeps it so it
                    // can be added to the exception data.
                    newcon.Stroke = fill = newcon.Background = new SolidColorBrush(
                            (Color) FindResource("CPink-Semi"));
                    GlobalUI.FreezeBrush(newcon.Stroke);
                    newcon.ZIndex = 0;
                }

                // Thickness and the solid pattern are applied to every connection, mask or not.
                // Thickness is 1.5 for the Regular node style and 2 otherwise.
                newcon.StrokeThickness = GlobalUI.Preferences.NodeStyle == NodeStyle.Regular ? 1.5 : 2;
                // An empty dash collection draws a solid line.
                newcon.StrokeDashArray = new DoubleCollection(0);
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["newcon"] = newcon;
                ex.Data["fill"] = fill;
                throw;
            }
        }

        /// <summary>
        /// Handle various graph styling preferences, typically by adjusting connection handles.
        /// </summary>
        /// <param name="isFlipped">User-dragged input to output</param>
        /// <param name="toPort">input</param>
        private void SetConnectionStyle(RadDiagramConnection newcon, bool isFlipped, Port toPort)
        {
            Point handleStart;
            Point handleEnd;
            try
            {
                ConnectionStyle connectionStyle = GlobalUI.Preferences.ConnectionStyle;
                switch (connectionStyle)
                {
                    // Bezier handles start at the absolute positions of the two connectors and are
                    // then pushed horizontally by fixed pixel offsets, so the curve leaves and
                    // enters the nodes sideways.
                    case ConnectionStyle.Bezier:
                        newcon.BezierTension = 1;
                        handleStart = _fromShape.Connectors[_fromPort].AbsolutePosition;
                        handleEnd = _toShape.Connectors[_toPort].AbsolutePosition;
                        // In the flipped case the diagram source is _toShape, so its handle goes
                        // 116 px right of its left edge and the other handle 33 px left of
                        // _fromShape. For example, _toShape at X=200 gives handleEnd.X=316.
                        if (isFlipped)
                        {
                            handleEnd.X = _toShape.Position.X + 116;
                            handleStart.X = _fromShape.Position.X - 33;
                        }
                        else
                        {
                            // If the start connector lies at or left of the shape's left edge, the
                            // start handle is moved to the shape's right side (X+83, Y+33) before
                            // the 33 px push. For example, a shape at (100,50) gives a handle at
                            // (216,83).
                            if (handleStart.X <= _fromShape.Position.X)
                            {
                                handleStart.X = _fromShape.Position.X + 83;
                                handleStart.Y = _fromShape.Position.Y + 33;
                            }

                            handleStart.X += 33;
                            handleEnd.X -= 33;
                            if (_fromShape.Position.Y == _toShape.Position.Y &&
                                toPort.PortType != PortType.Mask &&
                                handleStart.Y != handleEnd.Y)
                            {
                                handleEnd.Y = handleStart.Y; // Makes connections less curvy when nodes are on the same horizontal line
                            }
                        }

                        // Handles are passed in the connection's own source-to-target order, which
                        // is reversed when flipped because the diagram source is then _toShape.
                        if (isFlipped)
                        {
                            newcon.SetBezierHandles(handleEnd, handleStart);
                        }
                        else
                        {
                            newcon.SetBezierHandles(handleStart, handleEnd);
                        }

                        break;
                    // Square and Direct share the same setup: a polyline with any intermediate
                    // points cleared.
                    case ConnectionStyle.Square:
                    case ConnectionStyle.Direct:
                        newcon.ConnectionType = ConnectionType.Polyline;
                        newcon.ConnectionPoints.Clear();
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors here are logged and not rethrown, so a styling failure leaves the
                // connection in place unstyled.
                log.Error(e);
            }
        }

        /// <summary>
        /// Removes every connection between two NodeVisual shapes that has the same source shape,
        /// target shape and connector names as newcon. ToArray snapshots the list first so that
        /// Connections is not changed while it is being enumerated.
        /// </summary>
        private void RemoveExistingConnections(IConnection newcon)
        {
            foreach (IConnection cnn in Connections
                         .Where(cnn =>
                             cnn.Source is NodeVisual &&
                             cnn.Target is NodeVisual &&
                             cnn.Source == newcon.Source &&
                             cnn.Target == newcon.Target)
                         .ToArray()
                         .Where(cnn => cnn.SourceConnectorPosition == newcon.SourceConnectorPosition &&
                                       cnn.TargetConnectorPosition == newcon.TargetConnectorPosition)
                    )
            {
                // Passes false as the diagram's isUndoable flag, so these removals are not
                // recorded in the diagram's own undo stack.
                RemoveConnection(cnn, false);
            }
        }

        /// <summary>
        /// Adds the diagram connection in data-flow order and records the link on one port. When
        /// fromPort is Out or Mask and toPort is In, the connection runs from _toShape to
        /// _fromShape, fromPort stores the other end, and isFlipped is set to true. Otherwise it
        /// runs from _fromShape to _toShape, toPort stores the other end, and isFlipped is left
        /// unchanged. The layer and port that store the link are returned through the out
        /// parameters.
        /// </summary>
        private RadDiagramConnection GetNewConnection(Port fromPort, Port toPort, LayerBase fromLayer,
                                                      LayerBase toLayer, out LayerBase layer, out Port port,
                                                      ref bool isFlipped)
        {
            RadDiagramConnection newcon = null;
            Brush stroke = null;
            layer = null;
            port = null;
            try
            {
                if ((fromPort.PortType == PortType.Out || fromPort.PortType == PortType.Mask) &
                    toPort.PortType == PortType.In)
                {
                    newcon = (RadDiagramConnection) AddConnection(_toShape, _fromShape, _toPort, _fromPort, false);
                    layer = fromLayer;
                    if (!newcon.TargetConnectorPosition.Contains("Mask") &&
                        !newcon.SourceConnectorPosition.Contains("Mask"))
                    {
                        // Non-mask links take their colour from the node type of the layer that
                        // stores the link when that layer is a View node. Otherwise they use the
                        // node type of the other shape's layer.
                        if (fromLayer.NodeType == NodeClass.View)
                        {
                            newcon.Stroke = newcon.Background = stroke = GetConnectionBrush(
                                ((NodeVisual) _fromShape).GetLayer().NodeType);
                        }
                        else
                        {
                            newcon.Stroke = newcon.Background = stroke = GetConnectionBrush(
                                (_toShape as NodeVisual).GetLayer().NodeType);
                        }
                    }

                    // The stored source is the other shape's NGuid plus its connector name.
                    // SetConnectedness later matches against this pair.
                    fromPort.SourceLayer = (_toShape as NodeVisual).NGuid;
                    fromPort.SourcePort = _toPort;
                    port = fromPort;
                    isFlipped = true;
                }
                else
                {
                    newcon = (RadDiagramConnection) AddConnection(_fromShape, _toShape, _fromPort, _toPort, false);
                    layer = toLayer;
                    if (!newcon.TargetConnectorPosition.Contains("Mask") &&
                        !newcon.SourceConnectorPosition.Contains("Mask"))
                    {
                        if (toLayer.NodeType == NodeClass.View)
                        {
                            newcon.Stroke = newcon.Background = stroke = GetConnectionBrush(
                                ((NodeVisual) _toShape).GetLayer().NodeType);
                        }
                        else
                        {
                            newcon.Stroke = newcon.Background = stroke = GetConnectionBrush(
                                (_fromShape as NodeVisual).GetLayer().NodeType);
                        }
                    }

                    toPort.SourceLayer = (_fromShape as NodeVisual).NGuid;
                    toPort.SourcePort = _fromPort;
                    port = toPort;
                }

                // An Order above 4 on either port, for example 5, replaces whatever brush was
                // chosen above with PortalOrphanBrush.
                if (fromPort.Order > 4 || toPort.Order > 4)
                {
                    newcon.Stroke = newcon.Background = stroke = (SolidColorBrush) FindResource("PortalOrphanBrush");
                }

                return newcon;
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["fromPort"] = fromPort;
                ex.Data["toPort"] = toPort;
                ex.Data["fromLayer"] = fromLayer;
                ex.Data["toLayer"] = toLayer;
                ex.Data["layer"] = layer;
                ex.Data["port"] = port;
                ex.Data["isFlipped"] = isFlipped;
                ex.Data["newcon"] = newcon;
                ex.Data["stroke"] = stroke;
                throw;
            }
        }

        /// <summary>
        /// Returns true to reject the pair when both arguments are the same port or when both ends
        /// are Out or Mask, which also switches back to the pointer tool. In to In and any In/Out
        /// or In/Mask pairing pass this check.
        /// </summary>
        private bool ConnectionSelfCheck(Port fromPort, Port toPort)
        {
            try
            {
                if (fromPort == toPort ||
                    fromPort.PortType == PortType.Out && toPort.PortType == PortType.Out ||
                    fromPort.PortType == PortType.Out && toPort.PortType == PortType.Mask ||
                    fromPort.PortType == PortType.Mask && toPort.PortType == PortType.Out ||
                    fromPort.PortType == PortType.Mask && toPort.PortType == PortType.Mask)
                {
                    ActiveTool = MouseTool.PointerTool;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["fromPort"] = fromPort;
                ex.Data["toPort"] = toPort;
                throw;
            }
        }

        /// <summary>
        /// Returns true when the gesture has been fully handled here and no connection should be
        /// made. The cases are a drop on empty canvas, a missing source shape, and a drop on an
        /// "Auto" connector.
        /// </summary>
        private bool CheckConnectionValidity()
        {
            LayerBase lb = null;
            Port tP = null;
            try
            {
                // Attempting to make connection to itself?
                if (_toShape == _fromShape)
                {
                    // A link within one shape is allowed only when both named ports exist and both
                    // are In. Otherwise _toShape is cleared so the gesture is treated like a drop
                    // on empty canvas.
                    LayerBase ln = ((NodeVisual) _fromShape).GetLayer();
                    lb = ((NodeVisual) _toShape).GetLayer();

                    Port fP = ln.Ports.GetPort(_fromPort);
                    tP = lb.Ports.GetPort(_toPort);
                    if (fP == null || fP.PortType != PortType.In || tP == null || tP.PortType != PortType.In)
                        _toShape = null;
                }

                // Pressing and dragging from a port onto nothing
                if (_toShape == null)
                {
                    // One-shot 100 ms timer. Its Elapsed handler runs off the UI thread, so the
                    // menu work is marshalled through Dispatcher.BeginInvoke at Render priority.
                    Timer aTimer = new Timer(100) {AutoReset = false};
                    aTimer.Elapsed += ((timerSender, __) =>
                    {
                        try
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                            {
                                NodeVisual nv = null;
                                LayerBase layer = null;
                                try
                                {
                                    // Switches to the create menu and records the dragged-from
                                    // layer in currentLayer and isConnectionDragged, so the menu
                                    // can offer portal connections for the source port and
                                    // suggestions.
                                    ContextMenu = _ctxCreate;
                                    isConnectionDragged = true;
                                    ShowHideCreateNodes();
                                    if (_fromShape != null)
                                    {
                                        nv = _fromShape as NodeVisual;
                                        if (nv != null)
                                        {
                                            layer = nv.GetLayer();
                                            currentLayer = layer;
                                            CreatePortalConnectionsMenu(layer.Ports.GetPort(_fromPort), layer);
                                        }
                                    }

                                    CreateSuggestionMenu();
                                    ContextMenu.IsOpen = true;
                                    // The false argument is passed to ResetGraphContextMenu after
                                    // the menu has been opened.
                                    ResetGraphContextMenu(false);
                                }
                                catch (Exception ex)
                                {
                                    ex.Data["Location"] = this;
                                    ex.Data["nv"] = nv;
                                    ex.Data["layer"] = layer;
                                    throw;
                                }
                            }));
                        }
                        catch (Exception ex)
                        {
                            ex.Data["Location"] = this;
                            ex.Data["timerSender"] = timerSender;
                            ex.Data["__"] = __;
                            throw;
                        }
                    });
                    aTimer.Start();
                    // Runs synchronously, before the delayed menu code. That code can only execute
                    // on the UI thread after this handler returns.
                    RemoveOrphanConnections();
                    ActiveTool = MouseTool.PointerTool;
                    // Captures the drop point in diagram coordinates now, before the delayed menu
                    // opens.
                    _mousePos2 = DiagramExtensions.GetTransformedPoint(this, Mouse.GetPosition(this));
                    return true;
                }

                if (_fromShape == null)
                {
                    ActiveTool = MouseTool.PointerTool;
                    return true;
                }

                // A drop on a connector named "Auto" opens the automatic context menu for the
                // target shape instead of connecting.
                if (_toPort == "Auto")
                {
                    ActiveTool = MouseTool.PointerTool;
                    OnRequestAutoContextMenu(_toShape);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["lb"] = lb;
                ex.Data["tP"] = tP;
                throw;
            }
        }

        /// <summary>
        /// Every node-category entry of the create menu, and its separator, follows the
        /// ShowNodesInCreateMenu preference together.
        /// </summary>
        internal void ShowHideCreateNodes()
        {
            Visibility vis = default(Visibility);
            try
            {
                vis = GlobalUI.Preferences.ShowNodesInCreateMenu ? Visibility.Visible : Visibility.Collapsed;
                sepCreate.Visibility = vis;
                mnuMaker.Visibility = vis;
                mnuMaker2.Visibility = vis;
                mnuAdjustors.Visibility = vis;
                mnuAdjustors2.Visibility = vis;
                mnuFilters.Visibility = vis;
                mnuFilters2.Visibility = vis;
                mnuErosion.Visibility = vis;
                mnuLookDev.Visibility = vis;
                mnuWater.Visibility = vis;
                mnuSnow.Visibility = vis;
                mnuErosion.Visibility = vis;
                mnuSelectors.Visibility = vis;
                mnuDataMap.Visibility = vis;
                mnuColors.Visibility = vis;
                mnuOutput.Visibility = vis;
                mnuRender.Visibility = vis;
                mnuLogic.Visibility = vis;
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["vis"] = vis;
                throw;
            }
        }


        /// <summary>
        /// Set up all nodes' ports for connectedness and detect new connections to nodes
        /// </summary>
        internal void SetConnectedness()
        {
            try
            {
                foreach (LayerBase layer in Project.Terrain.Layers)
                {
                    NodeVisual shape = GetShape(layer);

                    foreach (Port port in layer.Ports)
                    {
                        bool connected = false;

                        switch (port.PortType)
                        {
                            case PortType.Out:
                            case PortType.Mask:
                                // Out and Mask ports decide their own state through
                                // IsPortConnected.
                                connected = port.IsPortConnected();
                                break;
                            case PortType.In:
                                // An In port counts as connected when any portal layer has an Out
                                // port whose SourceLayer is this layer's Id and whose SourcePort
                                // is this port's name. This mirrors the pair written by
                                // GetNewConnection.
                                foreach (var lyr in TerrainIndex.Portals)
                                {
                                    foreach (Port v in lyr.Ports)
                                    {
                                        if (v.PortType == PortType.Out)
                                        {
                                            if (v.SourceLayer == layer.Id && v.SourcePort == port.Name) connected = true;
                                        }
                                    }
                                }

                                break;
                        }

                        // First() throws if the shape has no connector named after the port, so
                        // every port needs a matching connector.
                        if (shape != null)
                            ((shape.Connectors.Where(p => p.Name == port.Name)).First() as QConnector).IsConnected =
                                connected;
                    }

                    if (shape != null)
                    {
                        // Unsubscribing before subscribing keeps exactly one PortClicked handler
                        // per shape, however often this method runs.
                        shape.PortClicked -= Nv_PortClicked;
                        shape.PortClicked += Nv_PortClicked;
                        layer.FireWolf();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                throw;
            }
        }

        #region Connection UI


        /// <summary>
        /// Click-to-connect works in two clicks. The first click stores the source connector and
        /// sets the connection cursor. The second click stores the target, restores the cursor,
        /// creates the connection and clears _isClickClick.
        /// </summary>
        private void Nv_PortClicked(QConnector sender)
        {
            try
            {
                if (_isClickClick)
                {
                    _toPort = sender.Name;
                    _toShape = sender.Shape;
                    Mouse.OverrideCursor = null;
                    CreateConnection(false, false, true, -1, false, false, false, false);
                    _isClickClick = false;
                    return;
                }

                if (Constants.AllowExperimentalFeatures)
                {
                    // Only when experimental features are enabled is a connection already being
                    // dragged removed before a click-to-connect starts.
                    RemoveDraggedConnection();
                }

                Mouse.OverrideCursor = DiagramCursors.Connection;
                _fromPort = sender.Name;
                _fromShape = sender.Shape;
                _isClickClick = true;
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["sender"] = sender;
                throw;
            }
        }

        #endregion

        #region Portals

        /// <summary>
        /// Implements logic for connection a layer to a portal.
        /// </summary>
        private void ConnectToOutPortal(object sender, RoutedEventArgs e)
        {
            bool isCtrl = false;
            try
            {
                isCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var mnu = (MenuItem) sender;
                object tag = mnu.Tag;
                if (tag is TagItem ti)
                {
                    if (!isCtrl)
                    {
                        LayerBase input = TerrainIndex.GetLayerById(ti.Layer);
                        _toPort = ti.Port;
                        _toShape = GetNodeVisual(input);
                        CreateConnection(false, false, true, -1, true, false, false, false);
                        return;
                    }

                    // The inserted Chokepoint is placed at the source's Y and 100 ×
                    // horizontalFactor to its left. For example, with the source at X=500 and a
                    // factor of 1.5, it goes to X=350.
                    RadDiagramShape magic = CreateNewNode(
                        (LayerBase) Activator.CreateInstance(typeof(Chokepoint)),
                        true, false);
                    NodeVisual nv = (NodeVisual) AddShape(magic, null, false);
                    // Tags the new node with the current graph index so it belongs to the graph
                    // being edited.
                    AttachedProperties.SetGraphIndex(nv, GlobalUI.CurrentGraphIndex);
                    nv.Reinitialize(true);
                    nv.GetLayer().Collapsed = true;
                    nv.Position = new Point(
                        _fromShape.Position.X - 100 * GlobalUI.GraphSettings.nodePlacement.horizontalFactor,
                        _fromShape.Position.Y);
                    _toShape = nv;
                    _toPort = "Output";
                    // First link: from the original source to the Chokepoint's "Output" connector.
                    CreateConnection(false, true, true, -1, false, false, false, false);

                    LayerBase input1 = TerrainIndex.GetLayerById(ti.Layer);

                    // Place the new connection
                    _fromShape = nv;
                    // Second link: the Chokepoint becomes the source, using its "Input" connector,
                    // toward the tagged layer's port. The shared drag fields are overwritten
                    // before this call.
                    _fromPort = "Input";
                    _toPort = ti.Port;
                    _toShape = GetNodeVisual(input1);
                    CreateConnection(false, false, true, -1, true, false, false, false);
                }
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["sender"] = sender;
                ex.Data["e"] = e;
                ex.Data["isCtrl"] = isCtrl;

                throw;
            }
        }

        /// <summary>
        /// Converts a Portal node with an outbound connection to a dashed connection to the target node.
        /// </summary>
        /// <param name="p"></param>
        internal void ConvertPortalToConnection(LayerBase layer, Port p)
        {
            try
            {
                // Find outgoing target
                foreach (LayerBase node in Project.Terrain.Layers.Where(ln => ln.NodeType == NodeClass.PortalOut))
                {
                    var ports = node.Ports.Where(pt => pt.PortType == PortType.In && pt.PortalState == PortalState.Connected);

                    foreach (Port port in ports)
                    {
                        if (AttachedProperties.GetGraphIndex(GetNodeVisual(layer)) !=
                            AttachedProperties.GetGraphIndex(GetNodeVisual(node)))
                        {
                            // A direct connection cannot cross graphs, so the portal port is
                            // cleared to Guid.Empty and set to Off instead.
                            port.SourceLayer = Guid.Empty;
                            port.PortalState = PortalState.Off;
                            TerrainIndex.PortalManager.RequestPortalUpdate(node, FireType.Refresh);
                        }
                        else
                        {
                            // Convert to connection
                            _fromShape = GetNodeVisual(layer);
                            _toShape = GetNodeVisual(node);
                            _fromPort = p.Name;
                            _toPort = port.Name;
                            port.PortalState = PortalState.Off;
                            CreateConnection(false, false, false, -1, false, false, false, false);
                        }
                    }
                }

                p.PortalState = PortalState.Off;
                OnRequestUndoEntry("Portal " + p.Name + " reverted to connection");
            }
            catch (Exception ex)
            {
                ex.Data["Location"] = this;
                ex.Data["layer"] = layer;
                ex.Data["p"] = p;
                throw;
            }
        }

        #endregion

        #region Drag

        /// <summary>
        /// Turns off the default drag-and-drop cursors during drag feedback.
        /// </summary>
        private static void GraphBase_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            try
            {
                e.UseDefaultCursors = false;
            }
            catch (Exception ex)
            {
                ex.Data["sender"] = sender;
                ex.Data["e"] = e;
                throw;
            }
        }

        /// <summary>
        /// Only drags that carry a NodeVisual are accepted, as a copy. Anything else is refused and
        /// marked handled.
        /// </summary>
        private static void GraphBase_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(typeof(NodeVisual)))
                {
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                ex.Data["sender"] = sender;
                ex.Data["e"] = e;
                throw;
            }
        }

        #endregion


        #endregion
    }
}
