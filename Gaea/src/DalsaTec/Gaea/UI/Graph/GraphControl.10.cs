/*
 * Pastes previously copied graph nodes into the current graph, rebuilds their connections and adds
 * a few layout and menu helpers. PasteNodes reads CopiedNodes and the Ids map, whose keys are the
 * ids of the copied source nodes and whose values are the ids of their copies. It registers each
 * copy with the active project, adds it to the canvas, recreates input connections and selects the
 * result. It then clears CopiedNodes and Ids, so each paste uses them once. PushNodes moves nodes
 * off occupied grid positions, GetKeyByValue does the reverse Ids lookup, and
 * PrepareConnectionMenu builds a context menu whose handlers forward to connection operations.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Gaea.UI.Dialogs;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Graph.Helpers;
using DalsaTec.Gaea.UI.Helpers;
using DalsaTec.Gaea.UI.Serialization;
using DalsaTec.Gaea.UI.Utilities;

#endregion

namespace DalsaTec.Gaea.UI.Graph;

public sealed partial class GraphControl
{
    #region Public

    internal void PasteNodes(bool skipUndo = false)
    {
        // Undo is recorded before anything changes, so the snapshot holds the project as it was
        // before the paste. It is recorded before the empty check, so an empty paste still leaves
        // an undo entry unless skipUndo is true.
        if (!skipUndo)
        {
            UndoRedo.Record(TextConstants.PasteNodes, true, ObjectPath.GetPropertyPath(Engine.Get.ActiveProject));
        }

        using (Dispatcher.DisableProcessing())
        {
            if (CopiedNodes.Count == 0)
            {
                return;
            }

            // O.DisableEvents is paired with O.EnableEvents at the end, and the early return above
            // comes before it, so an empty paste never leaves events disabled.
            O.DisableEvents();
            //Reconstruct connections
            foreach (var cNode in CopiedNodes)
            {
                foreach (var port in cNode.Ports())
                {
                    if (!port.IsConnected)
                    {
                        continue;
                    }

                    // Each connected port's endpoint ids are rewritten through Ids, so an endpoint
                    // that was copied points to its copy and one outside the copied set keeps its
                    // id. For example, with Ids {5→12}, id 5 becomes 12 and id 7 stays 7.
                    var inId = Ids.TryGetValue(port.InputId, out var id) ? id : port.InputId;
                    var outId = Ids.TryGetValue(port.OutputId, out var id1) ? id1 : port.OutputId;
                    var inName = port.InputName;
                    var outName = port.OutputName;
                    port.SetIOIndices(inId, outId, inName, outName);
                }
            }

            var tCopy = CopiedNodes;
            foreach (var node in tCopy)
            {
                node.GraphIndex = O.GraphIndex;
                // Only copies not yet registered under their id in the active project are added,
                // so nothing is added twice. Modifiers get a non-null list and a back-reference to
                // the node before it is registered.
                if (!ObjectPath.HasInstance(Engine.Get.ActiveProject, ObjectPath.GetId(node)))
                {
                    if (node.Modifiers == null)
                    {
                        node.Modifiers = new List<Modifier>();
                    }

                    node.Modifiers.ForEach(m => m.Node = node);
                    ObjectPath.SetInstance(Engine.Get.ActiveProject, ObjectPath.GetId(node), node);
                    var pos = node.NodePosInt();
                    // Each copy is placed one grid snap step below its stored position.
                    AddNode(node, new Float2(pos.X, pos.Y + LayoutConstants.GridSnapStep));
                    // This reverse lookup goes from the copy's id to its source id, so the copy
                    // takes the source node's descriptive name. A result of -1 means Ids has no
                    // entry for the copy.
                    var cId = GetKeyByValue(Ids, ObjectPath.GetId(node));
                    if (cId != -1)
                    {
                        node.DescriptiveName = SourceNodes[cId].Node.DescriptiveName;
                        Source[ObjectPath.GetId(node)].SetScale();
                    }
                }
            }

            foreach (var cNode in tCopy)
            {
                ResyncAssetIds(cNode);
            }

            // CopiedNodes is cleared only after asset ids are resynced, because tCopy refers to
            // the same list.
            CopiedNodes.Clear();
            // The second pass walks the connected input ports of every pasted copy. The upstream
            // node is checked against the Ids keys, which are the source ids.
            foreach (var kvp in Ids)
            {
                var rNode = Source[kvp.Value];
                foreach (var port in rNode.Node.Ports())
                {
                    if (!port.PortType.HasFlag(PortType.In) || !port.IsConnected)
                    {
                        continue;
                    }

                    // When PreserveInputConnectionsOnDuplicate is off, an input fed from a node
                    // outside the copied set is dropped: its portal is removed if it is visible,
                    // and the port is cleared.
                    if (!PreserveInputConnectionsOnDuplicate && !Ids.ContainsKey(ObjectPath.GetId(port.Connection.FromPort.Node)))
                    {
                        if (port.IsVisible)
                        {
                            RemovePortal(Source[rNode.Id].GetPort(port.PortIndex));
                        }

                        port.Clear();
                        continue;
                    }

                    if (port.Connection != null)
                    {
                        // The connection is copied and attached to this port. inId picks the
                        // upstream node: the copy of a copied upstream node, or, with preservation
                        // on, the original upstream node if it is still in Source. Otherwise the
                        // port is cleared and its visible portal is disabled.
                        port.Connection = CopyConnection(port.Connection);
                        port.Connection.ToPort = port;
                        var target = port.Connection.FromPort;
                        int inId;
                        if (!PreserveInputConnectionsOnDuplicate)
                        {
                            inId = Ids[ObjectPath.GetId(port.Connection.FromPort.Node)];
                        }
                        else
                        {
                            var toId = ObjectPath.GetId(port.Connection.FromPort.Node);
                            if (Ids.TryGetValue(toId, out var mapped))
                            {
                                inId = mapped;
                            }
                            else if (Source.TryGetValue(toId, out _))
                            {
                                inId = toId;
                            }
                            else
                            {
                                if (port.IsVisible)
                                {
                                    port.PortalState = PortalState.Disabled;
                                }

                                port.Clear();
                                continue;
                            }
                        }

                        // Retargeting the from-port to Source[inId] makes the outNode lookup below
                        // resolve to that chosen node. Both elements are constructed before their
                        // ports are fetched by index, then the input port is refreshed and the
                        // pairing is added to Connections.
                        target.Node = Source[inId].Node;
                        var connection = new ConnectionElement
                        {
                            Connection = port.Connection,
                            Graph = this,
                            GraphIndex = O.GraphIndex
                        };
                        var outNode = Source[ObjectPath.GetId(port.Connection.FromPort.Node)];
                        var inNode = Source[ObjectPath.GetId(port.Node)];
                        outNode.Construct();
                        inNode.Construct();
                        var outPort = outNode.GetPort(target.PortIndex);
                        var inPort = inNode.GetPort(port.PortIndex);
                        inPort.Port.Refresh();
                        connection.Pairing = new Pairing(outPort, outNode, inNode, inPort);
                        Connections.Add(connection);
                    }
                }
            }

            SelectedItems.Clear();
            RelativePos.Clear();
            // The positions of pasted nodes go into RelativePos before KeepSelection, and ids
            // missing from Source are skipped. Ids is cleared only afterwards because this loop
            // still reads it.
            foreach (var kvp in Ids.Values)
            {
                if (Source.TryGetValue(kvp, out var nodeElement))
                {
                    RelativePos.Add(kvp, nodeElement.Position);
                }
            }

            SelectedItem = null;
            KeepSelection();
            Ids.Clear();
            IsPasteActive = false;
            O.EnableEvents();
        }
    }

    public void PushNodes(List<NodeElement> nodeElements, float horizontal = 0, float vertical = 0)
    {
        foreach (var nodeElement in nodeElements)
        {
            // Each node starts at its stored position plus the offsets. While any element's
            // Position or any node's stored position equals the candidate, it moves diagonally by
            // one grid snap step, for at most ten tries. For example, from (0,0) with a step of s,
            // the third candidate is (2s,2s).
            var startPos = new Float2(nodeElement.Node.NodePosInt().X + horizontal, nodeElement.Node.NodePosInt().Y + vertical);
            var nodePos = startPos;
            var i = 0;
            for (; i < 10; i++)
            {
                if (Source.Values.Any(n => n.Position == nodePos) || Source.Values.Where(n => n.Node != null).Any(n => n.Node.NodePosInt() == nodePos))
                {
                    nodePos = new Float2(nodePos.X + LayoutConstants.GridSnapStep, nodePos.Y + LayoutConstants.GridSnapStep);
                    continue;
                }

                break;
            }

            // After ten occupied candidates, the node goes to startPos shifted by the alternate
            // step on both axes, and that spot is not checked.
            if (i == 10)
            {
                nodePos = new Float2(startPos.X + LayoutConstants.AlternateGridSnapStep, startPos.Y + LayoutConstants.AlternateGridSnapStep); //Failstate
            }

            // The new position is written to the node model, the element and the canvas so all
            // three agree.
            nodeElement.Node.NodePosInt(nodePos);
            nodeElement.Position = nodePos;
            nodeElement.UpdatePosition();
            GeneralHelper.SetCanvasPosition(nodeElement, nodePos);
        }
    }

    /// <summary>
    /// A linear scan returns the first key whose value matches, or -1 when none does. With
    /// duplicate values, the result depends on enumeration order.
    /// </summary>
    public int GetKeyByValue(Dictionary<int, int> dict, int value)
    {
        foreach (var entry in dict)
        {
            if (entry.Value == value)
            {
                return entry.Key;
            }
        }

        return -1;
    }

    public void PrepareConnectionMenu()
    {
        // A fresh menu is built on each call and replaces _ctxConnection.
        _ctxConnection = new ContextMenu();
        var miInsertChokepoint = new MenuItem
        {
            Header = TextConstants.ChokeUp
        };
        miInsertChokepoint.Click += MiInsertChokepoint_Click;
        var miDelete = new MenuItem
        {
            Header = TextConstants.DeleteConnection,
            InputGestureText = TextConstants.DeleteShortcut,
            Foreground = TryFindResource(ThemeConstants.TextForegroundColor) as SolidColorBrush,
            ToolTip = TextConstants.DeleteConnectionTooltip
        };
        miDelete.Click += MiDelete_Click;
        var miInterject = new MenuItem
        {
            Header = TextConstants.InterjectNode
        };
        miInterject.Click += MiInterjectNode_Click;
        var miPortal = new MenuItem
        {
            Header = TextConstants.ConvertPortal
        };
        miPortal.Click += MiPortal_Click;

        // Interject is enabled only when at most one item is selected, and this is judged at build
        // time.
        miInterject.IsEnabled = SelectedItems.Count <= 1;

        _ctxConnection.Items.Add(miPortal);
        _ctxConnection.Items.Add(miInterject);
        _ctxConnection.Items.Add(miInsertChokepoint);
        _ctxConnection.Items.Add(new Separator());
        _ctxConnection.Items.Add(miDelete);
    }

    /// <summary>
    /// These click handlers only forward to the connection operations and ignore the sender and
    /// arguments.
    /// </summary>
    private void MiInsertChokepoint_Click(object sender, RoutedEventArgs e)
    {
        InsertChokepointInConnection();
    }

    private void MiInterjectNode_Click(object sender, RoutedEventArgs e)
    {
        InterjectNodeInConnection();
    }

    private void MiPortal_Click(object sender, RoutedEventArgs e)
    {
        ConvertSelectedConnectionsToPortals();
    }

    private void MiDelete_Click(object sender, RoutedEventArgs e)
    {
        ExecuteDelete();
    }

    #endregion
}
