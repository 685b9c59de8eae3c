/*
 * Commits, validates, removes and redraws the links between node ports on the graph canvas. During
 * a drag the FromNode, FromPort, ToNode and ToPort fields hold the endpoints; CreateConnection
 * consumes them, records the touched links in AffectedConnections, clears them and puts GraphState
 * back to Ready. CombineOutPorts adds a Combine node and links two sources into its first two
 * inputs. Redraws go through the dispatcher at Render priority and, unless given a list, cover
 * only connections near the viewport, moving endpoints onto group edges where groups are involved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DalsaTec.Gaea.Common;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl : Control
{
    /// <summary>
    /// Commits the drag held in the four endpoint fields, then tears the drag down: the preview
    /// line leaves the canvas, the references are nulled and the state returns to Ready.
    /// </summary>
    public void CreateConnection(bool userInitiated = false)
    {
        CreateConnection(FromNode, FromPort, ToNode, ToPort, userInitiated);

        // Must run before ClearConnectionReferences, because it reads ToNode and does nothing once
        // ToNode or FromNode is null.
        UpdateAffectedConnections();
        GraphCanvas.Children.Remove(ConnectionLine);
        IsAddingNode = false;
        ClearConnectionReferences();
        GraphState = GraphStateType.Ready;

        // This is a synchronous invoke, so the method returns only after every connection has been
        // redrawn (no viewport filter).
        Dispatcher.Invoke(DispatcherPriority.Render, new Action(RedrawConnections));
    }

    /// <summary>
    /// Adds each connection with either end on ToNode to AffectedConnections, skipping ones already
    /// listed, so a node with three links adds at most three entries.
    /// </summary>
    private void UpdateAffectedConnections()
    {
        if (ToNode == null ||
            FromNode == null) return;

        foreach (var connection in Connections)
        {
            if (connection.Connection.ToPort.Parent.Id != ToNode.Id &&
                connection.Connection.FromPort.Parent.Id != ToNode.Id) continue;
            if (AffectedConnections.Contains(connection)) continue; 
            AffectedConnections.Add(connection);
        }
    }

    /// <summary>
    /// Rejects a port linked to itself, an Out-to-In or In-to-Out link inside one node, and two In
    /// ports; two Out ports, or In/Out ports on different nodes, pass.
    /// </summary>
    private bool IsConnectionValid()
    {
        if (FromPort == ToPort)
            return false;

        if (FromNode == ToNode && FromPort.Port.PortType == PortType.Out &&
            ToPort.Port.PortType == PortType.In)
            return false;

        if (FromNode == ToNode && FromPort.Port.PortType == PortType.In && ToPort.Port.PortType == PortType.Out)
            return false;

        if (FromPort != null && ToPort != null &&
            FromPort.Port.PortType == PortType.In && ToPort.Port.PortType == PortType.In)
            return false;

        return true;
    }

    /// <summary>
    /// Switches the engine to ExternalFullCook while the node and both links are built, then
    /// restores the earlier mode. Example: fromNode at (100, 50) with width 120 and toNode at (300,
    /// 200) give topX 100, topY 50, dy 150, adjy 200, so the node goes to x = 220 + XOffset and y =
    /// 200 + 37.5 = 237.5.
    /// </summary>
    public void CombineOutPorts(NodeElement fromNode, PortElement fromPort, NodeElement toNode, PortElement toPort,
        bool userInitiated = true)
    {
        var previousState = EngineState.StateOverride;
        EngineState.StateOverride = EngineState.Modes.ExternalFullCook;
        var node = new Combine();
        var topX = fromNode.Position.X < toNode.Position.X ? fromNode.Position.X : toNode.Position.X;
        var topY = fromNode.Position.Y < toNode.Position.Y ? fromNode.Position.Y : toNode.Position.Y;
        var dy = Math.Abs(fromNode.Position.Y - toNode.Position.Y);
        var adjy = topY + dy;
        var pos = new Float2((float)(topX + fromNode.Width  + NodeElement.XOffset), adjy + (dy / 4));
        var nodeElement = AddNode(node, pos);
        nodeElement.Refresh();
        // ToPort is pointed at each Combine input in turn, matching the port passed to the
        // following CreateConnection call.
        ToPort = nodeElement.InPort(0);
        CreateConnection(fromNode, fromPort, nodeElement, nodeElement.InPort(0), userInitiated);
        ToPort = nodeElement.InPort(1);
        CreateConnection(toNode, toPort, nodeElement, nodeElement.InPort(1), userInitiated);
        EngineState.StateOverride = previousState;
        nodeElement.Select(false);
    }

    /// <summary>
    /// Returns true only when no connection starts from a port on node id; an empty Connections
    /// list gives true.
    /// </summary>
    public bool HasChildren(int id)
    {
        return Connections.All(x => (x.Connection.FromPort.Parent.Id == id ? 1 : 0) == 0);
    }

    /// <summary>
    /// Removes every existing connection that ends on the same input port as newCon, from the
    /// canvas, from Connections and from AffectedConnections.
    /// </summary>
    private void RemoveExistingConnections(Connection newCon)
    {
        // Iterates a copy because Connections shrinks inside the loop.
        foreach (var ce in Connections.ToList())
        {
            if (ce.Connection.ToPort != newCon.ToPort) continue;
            if (AffectedConnections.Contains(ce))
                AffectedConnections.Remove(ce);

            ce.Pairing.ToPort.IsConnected = false;
            if (ce.Pairing.ToPort.IsPortal)
                ce.Pairing.ToPort.SetPortalState(PortalState.None);

            GraphCanvas.Children.Remove(ce);
            
            Connections.Remove(ce);
            // The check is by source node, not by port: the source port stays marked connected
            // while any remaining connection starts from the same node.
            if (Connections.Where(x => x.Connection.FromPort.Parent.Id == ce.Pairing.FromPort.Parent.Id).Any())
                continue;
            ce.Pairing.FromPort.IsConnected = false;
        }
    }

    internal void RedrawConnections()
    {
        RedrawConnections(null, false);
    }

    /// <summary>
    /// With no list given, uses the connections near the viewport when useFrustrum is set and falls
    /// back to all connections when none are near. Processing is suspended on the dispatcher for
    /// the whole pass.
    /// </summary>
    internal void RedrawConnections(ConnectionElement[]? connections, bool useFrustrum = true)
    {
        using (Dispatcher.DisableProcessing())
        {
            if (connections == null)
            {
                if (useFrustrum)
                    connections = GetVisibleConnections();

                if (connections == null || connections.Length == 0)
                    connections = Connections.ToArray();
            }

            if (connections.Length == 0) return;

            for (var i = 0; i < connections.Length; i++)
            {
                var ce = connections[i];
                // A connection collapsed inside a group is cleared and skipped, unless it enters
                // or leaves the group.
                if (ce.CollapsedInGroup)
                    if (!ce.GroupEnter && !ce.GroupExit)
                    {
                        ce.Clear();
                        continue;
                    }

                if (!ce.Pairing.InCurrentGraph) continue;
                ce.RefreshPoints();
                // Portal-to-portal links get their points refreshed but are not redrawn or placed
                // on the canvas.
                if (ce.Pairing.FromPort.IsPortal && ce.Pairing.ToPort.IsPortal)
                    continue;

                if (ce.Pairing.IsConnectedToGroup)
                    if (!ce.CollapsedInGroup)
                        ProcessGroupConnections(ce);

                ce.Redraw();

                ce.Pairing.FromPort.IsProximityOn = ce.IsProximityOn;
                ce.Pairing.ToPort.IsProximityOn = ce.IsProximityOn;

                GeneralHelper.SetCanvasPosition(ce, ce.StartPoint.X, ce.StartPoint.Y);
                
                // Every drawn connection is forced to a width of 11; the comparison avoids a
                // property set when it already matches.
                if (ce.Width != 11.0)
                    ce.Width = 11.0;
                
                // Elements are added to the canvas once and then only repositioned on later
                // passes.
                if (!GraphCanvas.Children.Contains(ce))
                    GraphCanvas.Children.Add(ce);
            }
        }
    }

    /// <summary>
    /// Inflates the viewport on each side by 300 divided by the zoom, e.g. 150 units at zoom 2; a
    /// connection counts as visible when either endpoint lies inside.
    /// </summary>
    public ConnectionElement[] GetVisibleConnections()
    {
        var rect = GetViewportFrustum();
        rect.Inflate(300.0 / ViewportZoom, 300.0 / ViewportZoom);
        return Connections.Where(ce => rect.Contains(ce.StartPoint) || rect.Contains(ce.EndPoint)).ToArray();
    }

    /// <summary>
    /// Both group fields are reset first and filled only for links that enter or exit a group, so
    /// for other links nothing below changes the points. Group anchors sit at the group's left edge
    /// for the entry side and at X + Width for the exit side, a third of the title height down.
    /// </summary>
    private void ProcessGroupConnections(ConnectionElement ce)
    {
        AffectedGroupElement = null;
        AffectedGroupElement2 = null;
        if (ce.GroupEnter || ce.GroupExit)
        {
            var group = Groups.FirstOrDefault(x => x.Id == ce.Group);
            var group2 = Groups.FirstOrDefault(x => x.Id == ce.Group2);
            AffectedGroupElement = group;
            AffectedGroupElement2 = group2;
        }

        // The names are crossed: from holds the target node and to holds the source node.
        var from = ce.Connection.ToPort?.Parent;
        var to = ce.Connection.FromPort?.Parent;
        var toG = AffectedGroupElement;
        if (toG != null && toG.Collapsed == false)
        {
            var fromG = AffectedGroupElement2;
            if (fromG != null && fromG.Collapsed)
            {
                if (ce.GroupEnter)
                {
                    if (IsPartOfAnyGroup(ce.Connection.FromPort.Parent))
                    {
                        ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                            AffectedGroupElement2.Position.Y + AffectedGroupElement2.TitleHeight / 3);
                    }
                    else
                    {
                        ce.EndPoint = new Point(ce.Pairing.ToNode.Position.X, ce.Pairing.ToNode.Position.Y);
                    }
                }

                if (ce.GroupExit)
                {
                    // The start point is rebuilt from the port offset plus the node position
                    // scaled by the zoom and the StartPoint offset, then shifted again by the node
                    // position plus 2.
                    ce.StartPoint = (ce.Pairing.FromPort.Position + (ce.Pairing.FromNode.Position * ViewportZoom))
                     + new Point(this.StartPoint, this.StartPoint);

                    ce.StartPoint = new Point(ce.Pairing.FromNode.Position.X + ce.StartPoint.X + 2,
                        ce.Pairing.FromNode.Position.Y + ce.StartPoint.Y + 2);

                    ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                        AffectedGroupElement2.Position.Y + AffectedGroupElement2.TitleHeight / 3);
                }
            }
        }
        else if (toG != null)
        {
            var fromG = AffectedGroupElement2;
            if (fromG != null && fromG.Collapsed == false)
            {
                if (ce.GroupExit)
                    ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.Width,
                        AffectedGroupElement.Position.Y + AffectedGroupElement.TitleHeight / 3);

                if (IsPartOfAnyGroup(ce.Connection.FromPort.Parent))
                    ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.Width,
                        AffectedGroupElement.Position.Y + AffectedGroupElement.TitleHeight / 3);
            }
            else if (fromG != null && fromG.Collapsed)
            {
                ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                    AffectedGroupElement2.Position.Y + AffectedGroupElement2.TitleHeight / 3);

                ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.Width,
                    AffectedGroupElement.Position.Y + AffectedGroupElement.TitleHeight / 3);
            }
            else if (AffectedGroupElement.Group.ToList().Contains(from.Id) == false)
            {
                if (!IsPartOfAnyGroup(from))
                {
                    ce.StartPoint = new Point(AffectedGroupElement.Position.X + AffectedGroupElement.Width,
                        AffectedGroupElement.Position.Y + AffectedGroupElement.TitleHeight / 3);

                    ce.EndPoint = (ce.Pairing.ToPort.Position + (ce.Pairing.ToNode.Position * ViewportZoom))
                                  + new Point(StartPoint, StartPoint);
                    ce.EndPoint = new Point(ce.Pairing.ToNode.Position.X + ce.EndPoint.X + 2 + 7,
                        ce.Pairing.ToNode.Position.Y + ce.EndPoint.Y + 2 + 14);
                }
            }
        }

        var toG2 = AffectedGroupElement2;
        // When the second group is collapsed and the source node is outside every group, the link
        // ends at that group's left edge instead of at its hidden member.
        if (toG2 != null && toG2.Collapsed)
        {
            if (AffectedGroupElement2.Group.ToList().Contains(to.Id) == false)
            {
                if (!IsPartOfAnyGroup(to))
                {
                    ce.EndPoint = new Point(AffectedGroupElement2.Position.X,
                        AffectedGroupElement2.Position.Y + AffectedGroupElement2.TitleHeight / 3);

                    ce.StartPoint = (ce.Pairing.FromPort.Position + (ce.Pairing.FromNode.Position * ViewportZoom))
                                    + new Point(StartPoint, StartPoint);

                    ce.StartPoint = new Point(ce.Pairing.FromNode.Position.X + ce.StartPoint.X + 2 + 12,
                        ce.Pairing.FromNode.Position.Y + ce.StartPoint.Y + 2 + 14);
                }
            }
        }
    }

    /// <summary>
    /// Resets the drag endpoints; UpdateAffectedConnections does nothing until they are set again.
    /// </summary>
    public void ClearConnectionReferences()
    {
        ToNode = null;
        FromNode = null;
        FromPort = null;
        ToPort = null;
    }

    /// <summary>
    /// Removes the preview line only when it is on the canvas.
    /// </summary>
    public void RemoveDraggedConnection()
    {
        if (GraphCanvas.Children.Contains(ConnectionLine))
            GraphCanvas.Children.Remove(ConnectionLine);
    }

    /// <summary>
    /// Redraws all connections synchronously at Render priority.
    /// </summary>
    public void Refresh()
    {
        Dispatcher.Invoke(DispatcherPriority.Render, new Action(RedrawConnections));
    }

    /// <summary>
    /// Reprocesses the ports of every node; a failure in ReorganizePorts is logged and the loop
    /// moves on to the next node.
    /// </summary>
    public void RefreshAll()
    {
        foreach (var (_, node) in Source)
        {
            node.ProcessNodePorts();
            try
            {
                node.ReorganizePorts();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }
        }

        if (Connections.Count > 0)
        {
            // Marks every connection as affected before the full redraw; skipped when there are no
            // connections.
            Dispatcher.Invoke(DispatcherPriority.Render, () =>
            {
                AffectedConnections.Clear();
                AffectedConnections.AddRange(Connections);
                RedrawConnections();
            });
        }
    }

    private void ConvertToPortal(NodeElement nodeElement, PortElement portElement)
    {
        portElement.SetPortalState(PortalState.Source);
    }

    /// <summary>
    /// Clears the portal state on each portal target fed by this port and queues those connections
    /// before clearing the port itself and redrawing; iterates an array snapshot of Connections.
    /// </summary>
    public void RemovePortal(PortElement portElement)
    {
        foreach (var con in Connections.ToArray())
        {
            if (con.Pairing.FromPort != portElement) continue;
            if (!con.Pairing.ToPort.IsPortal) continue;
            con.Pairing.ToPort.SetPortalState(PortalState.None);
            AffectedConnections.Add(con);
        }

        portElement.SetPortalState(PortalState.None);
        Refresh();
    }
}
