/*
 * Deletes, copies and pastes items on the node graph diagram and saves or restores node shapes,
 * keeping each node's layer and ports in step with the diagram. Deleting marks the selected layers
 * as deleted and clears the port links of every connection it removes. It raises the
 * ConnectionDeleted event for each one and asks for an autosave and an undo entry. When a single
 * node is deleted, it tries to join that node's upstream source to its downstream targets by
 * filling the shared _fromShape, _fromPort, _toShape and _toPort fields and then calling
 * CreateConnection. Copy puts the result of Clippify in the clipboard field, and paste hands it to
 * Pastify once and then empties it. Serialization writes NGuid into the shape's saved data, and
 * deserialization reads it back to bind the shape to its layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Gaea.Core;
using Gaea.Core.Resources;
using Gaea.Core.World;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Serializers;
using Gaea.UI.Content.Presets;
using Gaea.UI.Graph.Internal;
using Gaea.UI.Graph.Nodes;
using NLog;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Application = System.Windows.Application;

namespace Gaea.UI.Graph;

public partial class GraphBase : RadDiagram
{
    public event AffectedLayer AffectedLayer;

    public event NodeAdded NodeAdded;

    public event BeforeNodeAdded BeforeNodeAdded;

    public event NodeConnected NodeConnected;

    public event NodeDisconnected NodeDisconnected;

    public event ConnectionDeleted ConnectionDeleted;

    public event ConnectionFailed ConnectionFailed;

    /// <summary>
    /// Has two paths: one for a selection of exactly one item, which returns early, and one for
    /// every other selection size, which handles nodes and connections together.
    /// </summary>
    protected override void OnDeleteCommandExecutedOverride(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            var source = new List<IConnection>();
            var tuples = new List<Tuple<IConnection, IConnection>>();
            if (base.SelectedItems.Count() == 1)
            {
                // The exact type comparison means a subclass of NodeVisual does not take this
                // branch.
                if (base.SelectedItem != null && base.SelectedItem.GetType() == typeof(NodeVisual))
                {
                    var n = base.SelectedItem as NodeVisual;
                    var layerBase = n.GetLayer();
                    // Portal consumers are detached before the layer is flagged as deleted.
                    RemoveConsumingPortals(layerBase);
                    layerBase.IsDeleted = true;
                    OnAffectedLayer(layerBase);
                    OnRequestAutoSave(layerBase.DisplayName + " deleted");
                    OnRequestUndoEntry(layerBase.DisplayName + " deleted");
                    try
                    {
                        // pIn is the first port fed by another layer and may be null. pOut is the
                        // first output port, and First throws if there is none.
                        var pIn = layerBase.Ports.FirstOrDefault(delegate(Port port) { return port.SourceLayer != Guid.Empty; });
                        var pOut = layerBase.Ports.First(delegate(Port p) { return p.PortType == PortType.Out; });

                        // Pairs the incoming link whose source layer has a port named like pIn
                        // with each outgoing link whose target layer has a port named like pOut,
                        // so each pair can later become one direct connection.
                        var linkIn = n.IncomingLinks.First(delegate(IConnection l) { return (l.Source as NodeVisual).GetLayer().Ports.Any((Port p) => p.Name == pIn.Name); });
                        tuples.AddRange((from l in n.OutgoingLinks
                            where (l.Target as NodeVisual).GetLayer().Ports.Any((Port p) => p.Name == pOut.Name)
                            select l).Select((IConnection l) => new Tuple<IConnection, IConnection>(linkIn, l)));
                    }
                    catch
                    {
                        // If any lookup fails (no incoming link, no output port, a null pIn, or an
                        // endpoint that is not a NodeVisual), the connection fields are cleared
                        // and the delete goes on without reconnecting.
                        _fromShape = null;
                        _fromPort = null;
                        _toShape = null;
                        _toPort = null;
                    }

                    // A bypassed node sets skipInvalidation, which later stops downstream layers
                    // from being marked modified and broken.
                    skipInvalidation = layerBase.IsBypassed;
                    layerBase.SkipInvalidation(value: true);
                    // Every connection touching the node is collected before the base delete runs,
                    // so the loop below can still find them by endpoint.
                    source.AddRange(base.Connections.Where((IConnection c) => c.Source == n || c.Target == n));
                }

                if (base.SelectedItem != null && base.SelectedItem.GetType() == typeof(RadDiagramConnection))
                {
                    var radDiagramConnection = base.SelectedItem as RadDiagramConnection;
                    SanitizeOrphanPorts(radDiagramConnection);
                    source.Add(radDiagramConnection);
                }

                base.OnDeleteCommandExecutedOverride(sender, e);
                foreach (var item in source)
                {
                    OnConnectionDeleted(item, skipInvalidation);
                    // When skipInvalidation is set, ConnectionDeleted is still raised with that
                    // flag, but the target layer is left untouched.
                    if (!skipInvalidation && item.Target != null)
                    {
                        (item.Target as NodeVisual).GetLayer().PostModified(ModifiedType.Connection);
                        (item.Target as NodeVisual).GetLayer().IsBroken = true;
                    }

                    SanitizeOrphanPorts(item);
                    base.RemoveConnection(item);
                }

                RemoveOrphanConnections();
                if (tuples.Count >= 1)
                {
                    foreach (var (iC, iC2) in tuples)
                    {
                        try
                        {
                            // Skips pairs where either end is still the selected item itself, so
                            // no connection is made back to the deleted node.
                            if (iC.Source != base.SelectedItem && iC2.Target != base.SelectedItem)
                            {
                                // CreateConnection reads these four fields, so they are set
                                // immediately before each call.
                                _fromShape = iC.Source;
                                _fromPort = iC.SourceConnectorPosition;
                                _toShape = iC2.Target;
                                _toPort = iC2.TargetConnectorPosition;
                                CreateConnection();
                            }
                        }
                        catch
                        {
                            _fromShape = null;
                            _fromPort = null;
                            _toShape = null;
                            _toPort = null;
                        }
                    }
                }

                return;
            }

            foreach (var selectedItem in base.SelectedItems)
            {
                if (selectedItem is NodeVisual nV)
                {
                    OnAffectedLayer(nV.GetLayer());
                }
            }

            // The label names the node only when exactly one NodeVisual is selected. For example,
            // one node with two connections gives "<name> deleted", while two nodes give "Multiple
            // items deleted".
            OnRequestAutoSave((base.SelectedItems.Count((object o) => o.GetType() == typeof(NodeVisual)) == 1) ? ((base.SelectedItems.First((object o) =>
                o.GetType() == typeof(NodeVisual)) as NodeVisual).DisplayName + " deleted") : "Multiple items deleted");
            OnRequestUndoEntry(((base.SelectedItems.Count((object o) => o.GetType() == typeof(NodeVisual)) == 1) ? ((base.SelectedItems.First(
                (object o) => o.GetType() == typeof(NodeVisual)) as NodeVisual).DisplayName + " deleted") : "Multiple items deleted"));
            // num counts the selected nodes and num2 is a 1-based counter, so only the last node
            // keeps invalidation on. With 3 nodes, SkipInvalidation receives true, true, false.
            int num = base.SelectedItems.Count((object x) => x is NodeVisual);
            int num2 = 1;
            foreach (var selectedItem2 in base.SelectedItems)
            {
                if (selectedItem2 is NodeVisual n)
                {
                    var layerBase2 = n.GetLayer();
                    RemoveConsumingPortals(layerBase2);
                    layerBase2.IsDeleted = true;
                    layerBase2.SkipInvalidation(num2 != num);
                    source.AddRange(base.Connections.Where((IConnection c) => c.Source == n || c.Target == n));
                    num2++;
                }

                if (selectedItem2 is RadDiagramConnection radDiagramConnection2)
                {
                    // Clears the deleted connection's port links and marks its target layer as
                    // modified.
                    SanitizeOrphanPorts(radDiagramConnection2);
                    // A target that is empty or not a NodeVisual yields no layer and is skipped
                    // by the null check on the layer.
                    var layerBase3 = (radDiagramConnection2.Target as NodeVisual)?.GetLayer();
                    if (layerBase3 != null)
                    {
                        layerBase3.PostModified(ModifiedType.Connection);
                    }
                }
            }

            base.OnDeleteCommandExecutedOverride(sender, e);
            foreach (var item2 in source)
            {
                // Unlike the single-item path, this path always passes false and marks every
                // target layer modified and broken.
                OnConnectionDeleted(item2, false);
                if (item2.Target != null)
                {
                    (item2.Target as NodeVisual).GetLayer().PostModified(ModifiedType.Connection);
                    (item2.Target as NodeVisual).GetLayer().IsBroken = true;
                }

                SanitizeOrphanPorts(item2);
                base.RemoveConnection(item2);
            }

            RemoveOrphanConnections();
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    /// <summary>
    /// Finds each layer in AssetManager.Terrain that is not loading and has a port whose
    /// SourceLayer is l's NodeGuid. It resets that port to an empty source with the Consumer portal
    /// state and posts a Connection modification. This only happens when l has at least one
    /// publishing port.
    /// </summary>
    private static void RemoveConsumingPortals(LayerBase l)
    {
        try
        {
            // If this is publishing, remove it from any layers that use it
            if (l.Ports.Any(c => c.IsPublishing))
            {
                foreach (var port in l.Ports.Where(pt => pt.IsPublishing))
                {
                    foreach (var layer in AssetManager.Terrain.Layers.Where(layer => !layer.IsLoading))
                    {
                        foreach (var channel in layer.Ports.Where(p => p.SourceLayer == l.NodeGuid))
                        {
                            // After the first publishing port resets these ports, later publishing
                            // ports of the same layer find no match and change nothing more.
                            channel.SourceLayer = Guid.Empty;
                            channel.PortalState = PortalState.Consumer;
                            layer.PostModified(ModifiedType.Connection);
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    /// <summary>
    /// Clears SourceLayer and SourcePort on the port at each end of the connection. An end that is
    /// null or not a NodeVisual is skipped.
    /// </summary>
    private static void SanitizeOrphanPorts(IConnection connection)
    {
        try
        {
            var targetLayer = (connection.Target as NodeVisual)?.GetLayer();
            if (targetLayer != null)
            {
                var port = targetLayer.Ports.GetPort(connection.TargetConnectorPosition);
                port.SourceLayer = Guid.Empty;
                port.SourcePort = null;
            }

            var sourceLayer = (connection.Source as NodeVisual)?.GetLayer();
            if (sourceLayer != null)
            {
                var port2 = sourceLayer.Ports.GetPort(connection.SourceConnectorPosition);
                port2.SourceLayer = Guid.Empty;
                port2.SourcePort = null;
            }
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    /// <summary>
    /// NGuid is restored from the saved data first, ahead of the layer lookup. Guid.Parse throws on
    /// text it cannot read, and that exception reaches the outer handler.
    /// </summary>
    private void GraphBase_ShapeDeserialized(object sender, ShapeSerializationRoutedEventArgs e)
    {
        try
        {
            var newNode = e.Shape as NodeVisual;
            if (newNode == null)
            {
                return;
            }

            newNode.NGuid = Guid.Parse(e.SerializationInfo["NGuid"].ToString());
            try
            {
                // Errors while binding the shape to its layer are logged and not rethrown, so the
                // shape stays on the diagram without its layer setup.
                var layerBase = newNode.GetLayer();
                newNode.NodeClass = layerBase.NodeType;
                newNode.DataContext = layerBase;
                newNode.Reinitialize(history: false);
                OnRequestContextMenu(newNode);
            }
            catch (Exception ex)
            {
                var ex2 = ex;
                log.Error(() => ex2.ToString());
            }
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    private static void GraphBase_ShapeSerialized(object sender, ShapeSerializationRoutedEventArgs e)
    {
        try
        {
            if (!(e.Shape is NodeVisual newNode))
            {
                return;
            }

            // Content is cleared before saving, and NGuid is stored under the key that
            // GraphBase_ShapeDeserialized reads back.
            newNode.Content = null;
            e.SerializationInfo["NGuid"] = newNode.NGuid;
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    /// <summary>
    /// Turns paste on only when the sender is a RadDiagram and otherwise leaves CanExecute as it
    /// is.
    /// </summary>
    private static void CanExecutePaste(object sender, CanExecuteRoutedEventArgs e)
    {
        try
        {
            if (sender is RadDiagram)
            {
                e.CanExecute = true;
            }
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    private void ExecutePaste(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            if (!(sender is RadDiagram))
            {
                return;
            }

            // With nothing copied, paste does nothing.
            if (clipboard.data == null)
            {
                return;
            }

            Pastify(clipboard);
            // The clipboard is emptied after one paste, so a second paste does nothing until Copy
            // runs again.
            clipboard = (nodes: null, data: null, resources: null);
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    private void ExecuteCopy(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            if (!(sender is RadDiagram))
            {
                return;
            }

            // The clipboard is replaced in full on each copy, so the previous copy is lost.
            clipboard = Clippify();
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }

    private void GraphBase_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        try
        {
            // Stores the mouse position, converted by GetTransformedPoint, when the context menu
            // opens, so it is available later in _mousePos.
            _mousePos = this.GetTransformedPoint(Mouse.GetPosition(this));
        }
        catch (Exception ex) when (ex.LogIfNotCancelling())
        {
            throw;
        }
    }
}
