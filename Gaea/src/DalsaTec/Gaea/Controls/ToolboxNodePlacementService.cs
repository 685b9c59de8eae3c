/*
 * Creates a node from a key at the centre of the visible graph area, then places it on a later
 * dispatcher pass at render priority. That pass either centres the node on the creation point or
 * connects it after a single selected node. It then adds the node to a group whose box contains
 * it, selects it and pans to it. The selected node is captured before the new node is created. The
 * position math reads ActualWidth and ActualHeight, so it runs in the deferred pass rather than
 * immediately.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Shared placement routine for toolboxes that create nodes on the current graph.
/// </summary>
internal sealed class ToolboxNodePlacementService
{
    /// <summary>
    /// The owner supplies only the dispatcher and the graph only its size; the node itself is
    /// created through O.Graph.
    /// </summary>
    public void CreateNodeOnCanvas(FrameworkElement owner, GraphControl graph, string key)
    {
        if (owner == null || graph == null || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Null here, meaning zero or several selected items or a selected item that is not a node,
        // chooses centring over chaining.
        var previousElement = GetSingleSelectedNode();
        var position = GetViewportCenter(graph);
        var nodeElement = O.Graph.CreateNodeElementFromKey(key, position);
        owner.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
        {
            var nodePosition = previousElement == null
                ? CenterNodeOnInitialPosition(nodeElement)
                : PositionAndConnectAfterPreviousNode(previousElement, nodeElement);

            ApplyNodePosition(nodeElement, nodePosition);
            AddToContainingGroup(nodeElement);

            nodeElement.Select();
            // Pans to whatever Selection.Current holds after the Select call, cast to NodeElement.
            O.Graph.PanToNodeIfRequired(O.Graph.Selection.Current as NodeElement);
        }));
    }

    /// <summary>
    /// Yields null unless exactly one item is selected and that item is a NodeElement.
    /// </summary>
    private static NodeElement GetSingleSelectedNode()
    {
        return O.Graph.Selection.All.Count == 1 ? O.Graph.Selection.All[0] as NodeElement : null;
    }

    /// <summary>
    /// Adds half the control's width and height to the stored viewport location of the tab matching
    /// G.GraphTabIndex. For example, a location of (100, 50) on an 800×600 control gives (500,
    /// 350). With no matching tab, StartPoint is used on both axes.
    /// </summary>
    private static Float2 GetViewportCenter(GraphControl graph)
    {
        var terrainTab = ProjectSession.Terrain.GraphTabs.FirstOrDefault(x => x.Index == G.GraphTabIndex);
        if (terrainTab != null)
        {
            var viewportLocation = terrainTab.ViewportLocation;
            viewportLocation.X += (float)(graph.ActualWidth / 2.0);
            viewportLocation.Y += (float)(graph.ActualHeight / 2.0);
            return viewportLocation;
        }

        return new Float2(O.Graph.StartPoint, O.Graph.StartPoint);
    }

    /// <summary>
    /// Shifts the node by half its actual size so the creation point becomes its centre; a 200×100
    /// node at (500, 350) moves to (400, 300).
    /// </summary>
    private static Float2 CenterNodeOnInitialPosition(NodeElement nodeElement)
    {
        var position = nodeElement.Position;
        position.X = (float)(nodeElement.Position.X - nodeElement.ActualWidth / 2.0);
        position.Y = (float)(nodeElement.Position.Y - nodeElement.ActualHeight / 2.0);
        return position;
    }

    /// <summary>
    /// Connects the previous node's Out port to the new node's In port first. It then collects the
    /// other connections whose TargetNodeId is the previous node. With none, the new node sits 60
    /// units past the previous node's right edge at the same Y; a previous node at X 100 with width
    /// 150 gives X 310.
    /// </summary>
    private static Float2 PositionAndConnectAfterPreviousNode(NodeElement previousElement, NodeElement nodeElement)
    {
        O.Graph.CreateConnection(previousElement, previousElement.GetPort("Out"), nodeElement, nodeElement.GetPort("In"));
        var existingConnections = O.Graph.Connections
            .Where(x => x.Connection.TargetNodeId() == previousElement.Id && x.Connection.ParentId() != nodeElement.Id)
            .ToArray();

        // Runs only after the matching connections have been copied into an array by ToArray.
        O.Graph.ClearConnectionReferences();
        if (existingConnections.Length == 0)
        {
            var leftAligned = previousElement.Position;
            leftAligned.X = (float)(previousElement.Position.X + previousElement.ActualWidth + 60.0);
            leftAligned.Y = previousElement.Position.Y;
            return leftAligned;
        }

        // Sums the heights of the nodes named by each match's ParentId, skipping ids that Source
        // does not resolve.
        var totalHeight = 0.0f;
        foreach (var connectionElement in existingConnections)
        {
            var target = O.Graph.Source[connectionElement.Connection.ParentId()];
            if (target != null)
            {
                totalHeight += (float)target.ActualHeight;
            }
        }

        // X follows the node of the last match, or falls back to the 60-unit offset. Y adds the
        // summed heights plus 20 per match; heights 80 and 100 below Y 300 give 300 + 180 + 40 =
        // 520.
        var tailNode = O.Graph.Source[existingConnections[^1].Connection.ParentId()];
        var targetX = tailNode != null ? tailNode.Position.X : (float)(previousElement.Position.X + previousElement.ActualWidth + 60.0);
        var targetY = previousElement.Position.Y + totalHeight + existingConnections.Length * 20;
        return new Float2(targetX, targetY);
    }

    /// <summary>
    /// Writes the same position to the canvas attachment, the element and its underlying node.
    /// </summary>
    private static void ApplyNodePosition(NodeElement nodeElement, Float2 position)
    {
        WPF.SetCanvasPosition(nodeElement, position.X, position.Y);
        nodeElement.Position = position;
        nodeElement.Node.Position = position;
    }

    /// <summary>
    /// Takes the first group in Groups order whose bounding box contains the node's stored position
    /// point; with no such group the node stays ungrouped.
    /// </summary>
    private static void AddToContainingGroup(NodeElement nodeElement)
    {
        var group = O.Graph.Groups.FirstOrDefault(x =>
        {
            var rect = x.GetBoundingBox();
            return rect.Contains(nodeElement.Position.X, nodeElement.Position.Y);
        });

        group?.AddChildren(nodeElement);
    }
}
