/*
 * Backs a node-graph editor control with public events, node context-menu actions, the insertion
 * of a node into an existing connection, and the conversion of connections to portal pairs. Public
 * events only forward subscriptions to private delegate fields, which the internal On methods
 * raise. Interjection shares state across calls: InterjectNodeInConnection or
 * InsertChokepointInConnection records InterjectConnection and sets IsInterjectMode, and
 * CreateInterjectedNode later consumes and nulls that connection. Portal conversion marks each
 * selected connection's ports as sender and listener, then drops the connection elements from the
 * canvas.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.Engine;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl
{
#region Events

    /// <summary>
    /// Subscriptions are stored in a private delegate field, which OnConnectionDraggedOut invokes
    /// with the drop position.
    /// </summary>
    public event ConnectionDraggedOutHandler ConnectionDraggedOut
    {
        add => geg += value;
        remove => geg -= value;
    }

    /// <summary>
    /// Rebuilds the element list from nodes, groups, connections and notes, in that order, then
    /// raises the source-updated delegate.
    /// </summary>
    internal void OnSourceUpdated()
    {
        Elements.Clear();
        Elements.AddRange(Source.Values.Where(n => Elements.Contains(n) == false));
        Elements.AddRange(Groups.Where(g => Elements.Contains(g) == false));
        Elements.AddRange(Connections.Where(c => Elements.Contains(c) == false));
        Elements.AddRange(Notes.Where(n => Elements.Contains(n) == false));

        // The selection rectangle joins the canvas only once; it starts collapsed at z-index 175,
        // so it draws above siblings with a lower z-index when shown.
        if (!GraphCanvas.Children.Contains(SelectionRect))
        {
            GraphCanvas.Children.Add(SelectionRect);
            WPF.Collapse(SelectionRect);
            Panel.SetZIndex(SelectionRect, 175);
        }
        gee?.Invoke(this);
        // Makes WPF re-query CanExecute on commands, so command availability follows the rebuilt
        // graph.
        CommandManager.InvalidateRequerySuggested();
    }

    public event ZoomChangedHandler ZoomChanged
    {
        add => geh += value;
        remove => geh -= value;
    }

    /// <summary>
    /// Suppresses the notification when the previous and current selection are the same element;
    /// when both are null the outer test fails and the handler still fires.
    /// </summary>
    internal void OnSelectionChanged()
    {
        if (PreviousElement != null || SelectedItem != null)
        {
            if (PreviousElement == SelectedItem) { return; }
        }
        gef?.Invoke(this);
    }

    internal void OnConnectionDraggedOut(Point position)
    {
        // The count is reset before a drag-origin node search opens at the drop point, and
        // MousePos keeps that same point.
        ConnectedNodeCount = 0;
        SearchX.SearchNodes(position, SearchType.FromDragOperation);
        MousePos = position;
        geg?.Invoke(position);
    }

    public event NodeAddedHandler NodeAdded
    {
        add => gei += value;
        remove => gei -= value;
    }

    public event NodeResetHandler NodeReset
    {
        add => gej += value;
        remove => gej -= value;
    }

    public event NodeMutateHandler NodeMutate
    {
        add => gek += value;
        remove => gek -= value;
    }

    public event Report OnReport
    {
        add => gel += value;
        remove => gel -= value;
    }

#endregion

#region Node Context Menu functions

    /// <summary>
    /// The node array is copied before the loop, so each selected node toggles exactly once, and
    /// InvokeUpdated runs after its intent has changed.
    /// </summary>
    internal void CycleRenderIntent()
    {
        NodeElement[] nodes = SelectedItems.OfType<NodeElement>().ToArray();
        for (int i = 0; i < nodes.Length; i++)
        {
            NodeElement node = nodes[i];
            SwitchRenderIntent(node.Node);
            node.Node.InvokeUpdated();
        }
    }

    /// <summary>
    /// Toggles the node's requested intent based on its effective intent, then resets UpdateStage
    /// to 0 before requesting a new preview.
    /// </summary>
    internal static void SwitchRenderIntent(Node node)
    {
        RenderIntent renderIntentSet;
        // A node that is not a preview job switches between Color and Disabled: Disabled or None
        // becomes Color, and any other value becomes Disabled.
        if (node is not IPreviewJob)
        {
            Node previewJob = node;
            RenderIntent renderIntent = previewJob.EffectiveIntent;
            if (renderIntent is RenderIntent.Disabled or RenderIntent.None)
            {
                renderIntentSet = RenderIntent.Color;
            }
            else
            {
                renderIntentSet = RenderIntent.Disabled;
            }
            previewJob.Intent = renderIntentSet;
        }
        else
        {
            // A preview job switches between Color and Hidden instead: Disabled or Hidden becomes
            // Color, and anything else becomes Hidden.
            Node ipj = node;
            renderIntentSet = ipj.EffectiveIntent;
            if (renderIntentSet is RenderIntent.Disabled or RenderIntent.Hidden)
            {
                renderIntentSet = RenderIntent.Color;
            }
            else
            {
                renderIntentSet = RenderIntent.Hidden;
            }
            ipj.Intent = renderIntentSet;
        }
        node.UpdateStage = 0;
        Nedry.GetPreview(node);
    }

#endregion

#region Auto Interjection

    /// <summary>
    /// Opens an interjection search instead of inserting directly; the node picked from that search
    /// is placed later.
    /// </summary>
    internal void InterjectNodeInConnection()
    {
        if (SelectedItems.Any() == false) { return; }
        ConnectionElement connection = SelectedItem as ConnectionElement;
        if (connection != null)
        {
            InterjectConnection = connection;
        }
        // If the selection is not a connection, the InterjectConnection set earlier is reused;
        // when there is none, nothing happens.
        if (InterjectConnection == null) return;
        IsInterjectMode = true;

        double midX, midY;
        Point point = InterjectConnection.StartPoint;
        // For a connection from (100, 200) to (300, 400) the search opens at (200, 300), the
        // midpoint of the endpoints.
        midX = (point.X + InterjectConnection.EndPoint.X) / 2;
        midY = (point.Y + InterjectConnection.EndPoint.Y) / 2;
        SearchX.SearchNodes(new Point(midX, midY), SearchType.Interjection);
    }

    /// <summary>
    /// Inserts a choke point at once without a search, then selects it and shows it compact.
    /// </summary>
    internal void InsertChokepointInConnection()
    {
        if (SelectedItems.Any() == false) { return; }
        ConnectionElement connection = SelectedItem as ConnectionElement;
        if (connection != null)
        {
            InterjectConnection = connection;
        }
        // The mode is set even when no connection was recorded; in that case CreateInterjectedNode
        // skips the insertion but still runs its cleanup.
        IsInterjectMode = true;

        CreateInterjectedNode(WellKnownNodes.ChokePoint, true, true);
    }

    internal void CreateInterjectedNode(string node, bool selectNode = false, bool compact = false)
    {
        // Events stay disabled while the node and both connections are built; the early return on
        // a missing port re-enables events and clears the connection references first.
        O.DisableEvents();
        if (InterjectConnection != null)
        {
            // The original endpoints are looked up by the ids stored on the connection; both ports
            // must resolve, or the insertion stops.
            var leftNode = Source[InterjectConnection.Connection.Left];
            var rightNode = Source[InterjectConnection.Connection.Right];
            var leftPort = leftNode.GetPort(InterjectConnection.Connection.LeftPort);
            var rightPort = rightNode.GetPort(InterjectConnection.Connection.RightPort);
            if (leftPort == null || rightPort == null)
            {
                O.EnableEvents();
                ClearConnectionReferences();
                return;
            }
            Trace.WriteLine(
                $"[Graph] Interjecting Node: =-=-=-=-=-=-=-=-=-=" +
                $"\nNode: {node}");
            
            // The node type is created from configuration metadata by name and auto-sized before
            // it is placed.
            Node ii = Config.Instance.Metadata.GetNode(node).Create();
            ii.Appearance.AutoSize = true;
            Point point = InterjectConnection.StartPoint;
            double mouseMidX = (point.X + InterjectConnection.EndPoint.X) / 2;
            point = InterjectConnection.StartPoint;
            double mouseMidY = (point.Y + InterjectConnection.EndPoint.Y) / 2;
            // The node is placed at the midpoint shifted by 46 in each axis; endpoints
            // (100, 200) and (300, 400) give (154, 254).
            Float2 mouseMid = new Float2(mouseMidX - 46, mouseMidY - 46);
            NodeElement ie;

            ie = AddNode(ii, mouseMid);
            ie.UpdateLayout();
            // The new node is spliced in: the original left port feeds the new node's input, and
            // the new node's output feeds the original right port.
            CreateConnection(leftNode, leftPort, ie, ie.GetPort(RidgedMultifractal.Left), false);
            CreateConnection(ie, ie.GetPort(RidgedMultifractal.Output), rightNode, rightPort, false);
            if (compact)
            {
                ie.ApplyScale(NodeSize.Compact);
            }

            if (selectNode)
            {
                ie.Select(false);
            }
            // Clearing the field stops a later call from reusing this connection.
            InterjectConnection = null;
        }

        O.EnableEvents();
        ClearConnectionReferences();
        // LinkConnection is set to true after every call that gets this far, whether or not a node
        // was inserted.
        Config.Instance.UserSettings.LinkConnection = true;
        RefreshAll();
    }
#endregion

#region Portal Connections
    internal void ConvertSelectedConnectionsToPortals()
    {
        if (!SelectedItems.Any()) { return; }

        // Only selected connection elements are converted, even when the selection also holds
        // other elements.
        var cons = Connections.Where(c => c.IsSelected).ToArray();
        if (cons.Length == 0) { return; }

        Trace.WriteLine(
            $"[Graph] Creating {(cons.Length > 1 ? "" : "")} portal" +
            " for selected connections.");

        CreatePortalConnection(cons);
    }

    /// <summary>
    /// After its ports are converted, each passed connection element is removed from the canvas,
    /// and the graph is refreshed once at the end.
    /// </summary>
    internal void CreatePortalConnection(ConnectionElement[] cons)
    {
        List<ConnectionElement> unsupported = new List<ConnectionElement>();
        foreach (var c in cons)
        {
            CreatePortalConnection(c);
            unsupported.Add(c);
        }

        if (unsupported.Count > 0)
        {
            foreach (var u in unsupported)
            {
                GraphCanvas.Children.Remove(u);
            }
        }
        Refresh();
    }

    /// <summary>
    /// The source port becomes a portal sender and the target port a listener.
    /// </summary>
    internal void CreatePortalConnection(ConnectionElement con)
    {
        con.Pairing.FromPort.SetPortalState(PortalState.Sender);
        con.Pairing.ToPort.SetPortalState(PortalState.Listener);
    }
#endregion

#region Event Handlers
    /// <summary>
    /// Releasing the left button always ends the drag state.
    /// </summary>
    private void Graph_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        IsDragging = false;
    }

#endregion
}
