/*
 * Handles node export marking, preview locking, copy/cut/paste of nodes with their connections,
 * placement nudging, node picking and the node and connection context menus of the graph editor.
 * Copy and cut fill three shared collections: CopiedNodes holds the clones, SourceNodes maps
 * source id to source element, and Ids maps source id to clone id; they also set IsPasteActive.
 * PasteNodes consumes those collections, turning clones into elements and rebuilding their
 * connections through the id map. After a copy-mode paste, PrepareNextPaste re-clones from the
 * just-pasted elements so the next paste gets fresh ids, while a cut-mode paste clears everything.
 * PrepareNodeMenu builds the node menu once, and its Opened handler syncs check states from the
 * current selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Toolbars;
using DalsaTec.Gaea.Resources.Localization;
using System.Windows.Documents;
using System.Windows.Threading;
using AvalonDock.Layout;
using AvalonDock.Controls;
using AvalonDock;
using AvalonDock.Layout.Serialization;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace DalsaTec.Gaea;

public sealed partial class GraphControl : Control
{
    /// <summary>
    /// A null export toggles each selected node, true marks and false unmarks. The conflict prompt
    /// appears only when no selected node has a SaveDefinition yet and some Node-type variable has
    /// the string ExtraData "2"; answering No or Cancel returns before any undo entry or change is
    /// made.
    /// </summary>
    internal void MarkNodeExport(bool? export = null)
    {
        NodeElement[] nodes = Selection.Nodes.ToArray();
        if (nodes.All(x => x.Node.SaveDefinition == null))
        {
            if (V.Variables.Values.Any(x => x is { ExtraData: "2" and string, Type: VarType.Node }))
            {
                // Reading Result waits synchronously for the dialog's answer before going on.
                QTaskDialogButtonResult result = MboxService.MBox(O.Shell, Messages.Graph_ExportConflict_PluginNodes_Msg,
                    Messages.Graph_ExportConflict_PluginNodes_Title, MessageBoxButton.YesNo,
                    QTaskDialogIcon.Information).Result;
                    
                if (result is QTaskDialogButtonResult.Cancel or QTaskDialogButtonResult.No)
                {
                    return;
                }
            }
        }

        // The undo snapshot is taken before any node is changed, so one undo restores the whole
        // batch.
        U.Add(U.GraphModified(Statuses.Undo_NodeMarkedForExport));
        foreach (NodeElement ne in nodes)
        {
            if (export == null)
            {
                Node.ToggleExport(ne.Node);
            }
            else if (export == true)
            {
                Node.MarkForExport(ne.Node);
            }
            else
            {
                Node.UnmarkForExport(ne.Node);
            }

            // The element's IsSaving flag is read back from the model's SaveDefinition rather than
            // from the export argument, so toggles show the state the node actually ended in.
            ne.IsSaving = ne.Node.SaveDefinition != null;
            SessionManager.RefreshExport();
            O.UpdateStatus(ne.IsSaving
                ? string.Format(Statuses.Status_NodeMarked, ne.DisplayName)
                : string.Format(Statuses.Status_NodeUnmarked, ne.DisplayName));
        }

        SessionManager.SetExports();
    }

    /// <summary>
    /// Whether or not lockPreview is given, the current selection, if it is a NodeElement, is
    /// toggled through ToggleLockPreview; nothing happens when the current item is not a node.
    /// </summary>
    internal void LockNodePreview(bool? lockPreview = null)
    {
        if (lockPreview == null)
        {
            if (Selection.Current is NodeElement ne)
            {
                ToggleLockPreview(ne);
            }

            return;
        }

        if (Selection.Current is NodeElement ne2)
        {
            ToggleLockPreview(ne2);
        }
    }
    
    internal void ToggleLockPreview()
    {
        if (Selection.Current is NodeElement ne)
        {
            ToggleLockPreview(ne);
        }
    }

    /// <summary>
    /// The direction is chosen from the model's IsPreviewLocked, not the element's flag; skipUndo
    /// is passed on and decides whether an undo entry is written.
    /// </summary>
    internal void ToggleLockPreview(NodeElement ne, bool skipUndo = false)
    {
        SessionManager.RefreshExport();
            
        if (ne.Node.IsPreviewLocked)
        {
            UnlockPreview(ne, skipUndo);

            return;
        }

        LockPreview(ne, skipUndo);
    }

    /// <summary>
    /// The model and the element flag are both set, keeping the node and its visual in step; the
    /// undo entry, when written, is recorded before the change.
    /// </summary>
    internal void LockPreview(NodeElement ne, bool skipUndo = false)
    {
        if (!skipUndo)
        {
            U.Add(U.GraphModified(string.Format(Statuses.Undo_NodePreviewLocked, ne.Node.Name)));
        }

        SessionManager.RefreshExport();
        Node.LockPreview(ne.Node, true);
        ne.IsPreviewLocked = true;
    }

    internal void UnlockPreview(NodeElement ne, bool skipUndo = false)
    {
        if (!skipUndo)
        {
            U.Add(U.GraphModified(string.Format(Statuses.Undo_NodePreviewUnlocked, ne.Node.Name)));
        }

        SessionManager.RefreshExport();
        Node.LockPreview(ne.Node, false);
        ne.IsPreviewLocked = false;
    }

    /// <summary>
    /// Rebuilds the clipboard from the current node selection without touching the graph. Each
    /// clone is registered in SourceNodes and Ids under its source id, which PasteNodes later uses
    /// to remap connection endpoints.
    /// </summary>
    internal void CopyNodes()
    {
        NodeElement[] nodes = Selection.Nodes.ToArray();

        CopiedNodes.Clear();
        SourceNodes.Clear();
        Ids.Clear();

        NodeCopyMode = CopyMode.Copy;

        HashSet<int> assigned = new HashSet<int>();

        foreach (NodeElement ne in nodes)
        {
            Node copy = Node.CreateFrom(ne.Node);
            // Ids are regenerated until they clash with no existing node and no copy earlier in
            // this batch. The assigned set is also passed to AssignNodeId.
            while (SessionManager.Terrain.Nodes.ContainsKey(copy.Id) || assigned.Contains(copy.Id))
            {
                copy.AssignNodeId(assigned);
            }

            assigned.Add(copy.Id);

            // Data is copied onto the clone only after its final id is settled.
            ne.Node.CopyTo(copy);

            copy = CopyNode(ne.Node, copy);

            Node.SetTempGraphIndex(copy, ne.Node);

            // A macro clone takes the source macro's Asset and MacroId; the casts give null if the
            // source is not a Macro.
            if (copy is Macro mac)
            {
                mac.Asset = (ne.Node as Macro)?.Asset;
                mac.MacroId = (ne.Node as Macro)?.MacroId;
            }

            CopiedNodes.Add(copy);
            SourceNodes.Add(ne.Id, ne);
            Ids.Add(ne.Id, copy.Id);
        }

        // Pasting is enabled only once the whole batch is built.
        IsPasteActive = true;
    }

    /// <summary>
    /// The undo entry is written before anything is removed, so the deletion below can be undone.
    /// </summary>
    internal void CutNodes()
    {
        U.Add(U.GraphModified("Cut Selection"));

        NodeElement[] nodes = Selection.Nodes.ToArray();

        CopiedNodes.Clear();
        SourceNodes.Clear();
        Ids.Clear();

        NodeCopyMode = CopyMode.Cut;

        List<NodeElement> nodesCut = new List<NodeElement>(50);
        foreach (NodeElement ne in nodes)
        {
            // Unlike CopyNodes, the clone keeps the id from CreateFrom here: there is no collision
            // loop and no CopyTo call.
            Node copy = Node.CreateFrom(ne.Node);

            copy = CopyNode(ne.Node, copy);
            Node.SetTempGraphIndex(copy, ne.Node);

            if (copy is Macro mac)
            {
                mac.Asset = (ne.Node as Macro)?.Asset;
                mac.MacroId = (ne.Node as Macro)?.MacroId;
            }

            CopiedNodes.Add(copy);
            SourceNodes.Add(ne.Id, ne);
            Ids.Add(ne.Id, copy.Id);

            nodesCut.Add(ne);
        }

        // Deletion waits until every clone is built, so each CopyNode call runs while all the
        // source nodes are still in the graph.
        foreach (NodeElement ne in nodesCut)
        {
            DeleteNodeElement(ne, true);
        }

        IsPasteActive = true;
        // The deleted elements are dropped from the selection as well.
        Selection.Clear(false);
    }
        
    /// <summary>
    /// Ids.Values holds the clone ids of the batch just pasted; looking them up in Source turns the
    /// pasted elements into the sources of the next batch. If none of them still exist, the method
    /// returns and leaves the previous clipboard untouched.
    /// </summary>
    private void PrepareNextPaste()
    {
        NodeElement[] nodes = Ids.Values
            .Select(id => Source.GetValueOrDefault(id))
            .Where(x => x != null)
            .ToArray();

        if (nodes.Length == 0)
        {
            return;
        }

        CopiedNodes.Clear();
        SourceNodes.Clear();
        Ids.Clear();

        HashSet<int> assigned = new HashSet<int>();

        foreach (NodeElement ne in nodes)
        {
            Node copy = Node.CreateFrom(ne.Node);
                
            // This collision check also covers group and note ids, not only node ids, plus ids
            // already taken in this batch.
            while (SessionManager.Terrain.Nodes.ContainsKey(copy.Id) || SessionManager.Terrain.Groups.ContainsKey(copy.Id) || SessionManager.Terrain.Notes.ContainsKey(copy.Id) || assigned.Contains(copy.Id))
            {
                copy.AssignNodeId(assigned);
            }

            assigned.Add(copy.Id);

            ne.Node.CopyTo(copy);

            copy = CopyNode(ne.Node, copy);
            Node.SetTempGraphIndex(copy, ne.Node);

            if (copy is Macro mac)
            {
                mac.Asset = (ne.Node as Macro)?.Asset;
                mac.MacroId = (ne.Node as Macro)?.MacroId;
            }

            CopiedNodes.Add(copy);
            SourceNodes.Add(ne.Id, ne);
            Ids.Add(ne.Id, copy.Id);
        }
    }

    /// <summary>
    /// An undo entry is recorded even when the clipboard turns out to be empty.
    /// </summary>
    internal void PasteNodes(bool skipUndo = false)
    {
        if (!skipUndo)
        {
            U.Add(U.GraphModified("Paste Selection"));
        }

        // Dispatcher processing is suspended for the whole paste, and graph events are turned off
        // below, so listeners do not see half-built nodes.
        using (Dispatcher.DisableProcessing())
        {
            if (CopiedNodes.Count == 0)
            {
                return;
            }

            O.DisableEvents();
                
            // Each stored input record has its endpoints remapped through Ids: for example, with
            // source 12 cloned as 40, a record From 12 To 7 becomes From 40 To 7 when node 7 was
            // not copied.
            foreach (Node n in CopiedNodes)
            {
                foreach (Port i in n.Ins)
                {
                    if (i.IsConnected)
                    {
                        int fromId = Ids.TryGetValue(i.Record.From, out int f) ? f : i.Record.From;
                        int toId = Ids.TryGetValue(i.Record.To, out int t) ? t : i.Record.To;
                        string fromPort = i.Record.FromPort;
                        string toPort = i.Record.ToPort;
                        i.Record = new ConnectionRecord(fromId, toId, fromPort, toPort);
                    }
                }
            }

            foreach (Node node in CopiedNodes)
            {
                node.GraphIndex = Node.InternalGraphIndex;

                    
                // A clone whose id is already in the terrain is skipped, so it gets no element.
                if (SessionManager.Terrain.Nodes.ContainsKey(node.Id))
                {
                    continue;
                }


                // A null modifier list is replaced by an empty one, and every modifier's Parent is
                // pointed at the clone.
                node.Modifiers ??= [];

                foreach (Modifier modifier in node.Modifiers)
                {
                    modifier.Parent = node;
                }

                SessionManager.Terrain.Nodes.Add(node.Id, node);


                // Each pasted node is placed 120 units below its stored position.
                Float2 nodePos = new Float2(node.Position.X, node.Position.Y + 120);
                NodeElement ne = AddNode(node, nodePos);
                ne.ApplyTemplate();

                // GetKeyByValue maps the clone id back to its source id; -1 means no source, and
                // then size and bypass state are not copied.
                int key = GetKeyByValue(Ids, node.Id);
                if (key != -1)
                {
                    Node.UpdateNodeSize(node, SourceNodes[key].Node.NodeSize);
                    Source[node.Id].SetScale();
                    if (SourceNodes[key].NodeState == NodeState.Bypassed)
                    {
                        Node.SetBypassed(ne.Node);
                        ne.NodeState = NodeState.Bypassed;
                    }
                }

                ne.UpdatePorts();
            }

            // Each pasted node gets a new thumbprint id, so it is not taken for its source.
            foreach (Node n in CopiedNodes)
            {
                n.Touch();
            }

            // In cut mode the clones are dropped once placed, so a cut batch can be pasted only
            // once.
            if (NodeCopyMode == CopyMode.Cut)
            {
                CopiedNodes.Clear();
            }

            // Rebuilds the outgoing connections of every pasted node. The clone's ports still
            // point at the source targets, so the target's parent id is a source id and is checked
            // against the keys of Ids.
            foreach (KeyValuePair<int, int> kvp in Ids)
            {
                NodeElement ne = Source[kvp.Value];
                foreach (Port p in ne.Node.Ports)
                {
                    if (!p.Type.HasFlag(PortType.Out) || !p.IsConnected)
                    {
                        continue;
                    }

                    // With preservation off, a connection whose target was not copied is removed,
                    // and a consuming port first has its portal removed.
                    if (!PreserveInputConnectionsOnDuplicate)
                    {
                        if (!Ids.ContainsKey(p.Connection.Target.Parent.Id))
                        {
                            if (p.IsConsuming)
                            {
                                RemovePortal(Source[ne.Id].GetPort(p.Name));
                            }

                            Node.RemoveConnection(p);
                            continue;
                        }
                    }

                    if (p.Connection is not { } c) continue;
                        
                    p.Connection = CopyConnection(c);
                    p.Connection.Parent = p;

                    Port t = p.Connection.Target;
                    int targetId;
                    // Here the target must have been copied, so the Ids lookup always finds the
                    // clone id.
                    if (!PreserveInputConnectionsOnDuplicate)
                    {
                        targetId = Ids[p.Connection.Target.Parent.Id];
                    }
                    else
                    {
                        // With preservation on, a copied target maps to its clone, an uncopied but
                        // still existing node is kept as the target, and anything else gives -1.
                        int candidateTargetId = p.Connection.Target.Parent.Id;
                        targetId = Ids.TryGetValue(candidateTargetId, out int mappedTargetId)
                            ? mappedTargetId
                            : Source.ContainsKey(candidateTargetId)
                                ? candidateTargetId
                                : -1;

                        if (targetId == -1)
                        {
                            if (p.IsConsuming)
                            {
                                // A consuming port that loses its target is put into the Error
                                // portal state before the connection is dropped.
                                Node.ChangeState(p, PortalState.Error);
                            }

                            Node.RemoveConnection(p);
                            continue;
                        }
                    }

                    t.Parent = Source[targetId].Node;
                    p.Connection.Target.Parent = Source[targetId].Node;

                    ConnectionElement ce = new ConnectionElement { Connection = p.Connection, Graph = this, GraphIndex = Node.InternalGraphIndex };
                    NodeElement target = Source[p.Connection.Target.Parent.Id];
                    NodeElement parent = Source[p.Parent.Id];
                    // Templates are applied and both ends constructed before GetPort, so the port
                    // elements exist for the pairing.
                    target.ApplyTemplate();
                    target.Construct();
                    parent.ApplyTemplate();
                    parent.Construct();
                    PortElement pe = target.GetPort(t.Name);
                    PortElement peParent = parent.GetPort(p.Name);
                    peParent.Port.UpdateConnectionRecord();
                    ce.Pairing = new Pairing(in pe, in target, in parent, in peParent);

                    ce.ApplyTemplate();

                    Connections.Add(ce);
                }
            }

            // Any input connection on a pasted node that is left without a target or parent is
            // cleared.
            foreach (int id in Ids.Values)
            {
                if (!Source.TryGetValue(id, out NodeElement ne))
                {
                    continue;
                }

                foreach (Port i in ne.Node.Ins)
                {
                    if (i.Connection is not { } connection)
                    {
                        continue;
                    }

                    // ReSharper disable once InvertIf
                    if (connection.Target == null! || connection.Parent == null!)
                    {
                        i.Connection = null!;
                    }

                }
            }


            // The pasted elements' positions are recorded in RelativePos, keyed by clone id,
            // before KeepSelection runs.
            Selection.Clear(false);
            RelativePos.Clear();
            foreach (int id in Ids.Values)
            {
                if (Source.TryGetValue(id, out NodeElement ne))
                {
                    RelativePos[id] = ne.Position;
                }
            }

            KeepSelection();
            OnSourceUpdated();

            // Cut clears the clipboard and deactivates paste; copy re-clones the pasted elements
            // so a further paste makes fresh nodes with new ids.
            if (NodeCopyMode == CopyMode.Cut)
            {
                Ids.Clear();
                SourceNodes.Clear();
                IsPasteActive = false;
            }
            else
            {
                PrepareNextPaste();
                IsPasteActive = true;
            }
            
            O.EnableEvents();
        }
    }

    /// <summary>
    /// Each element starts at its position plus the given offset and moves 10 right and 50 down
    /// while the spot is blocked. A spot is blocked if any element sits within 0.2 on both axes, or
    /// if an element on the same row has nodePos.X less than its X plus 10. The element itself is
    /// in Source, so a zero offset always fails the first check: a node at (100,200) moves to
    /// (110,250) at least.
    /// </summary>
    public void PushNodes(List<NodeElement> nodeElements, float horizontal = 0, float vertical = 0)
    {
        foreach (NodeElement ne in nodeElements)
        {
            int tries = 0;
            float X = ne.Node.Position.X + horizontal;
            float Y = ne.Node.Position.Y + vertical;
            Float2 nodePos = new Float2(X, Y);

            // Defines the limit of tries for new position
            while (tries < 100)
            {
                bool overlapping = Source.Values
                    .Any(x => Math.Abs(x.Position.X - nodePos.X) < 0.2f && Math.Abs(x.Position.Y - nodePos.Y) < 0.2f);

                bool pushAhead = Source.Values
                    .Where(x => Math.Abs(x.Position.Y - nodePos.Y) < 0.2f)
                    .Any(x => nodePos.X < x.Position.X + 10);

                if (!overlapping && !pushAhead)
                {
                    break;
                }

                nodePos.Y += 50;
                nodePos.X += 10;

                tries++;
            }

            // If we failed to find a suitable position, just spawn away from the rest
            if (tries == 100)
            {
                nodePos = new Float2(X + 500, Y + 500);
            }

            ne.Node.Position = nodePos;
            ne.Position = nodePos;
            ne.UpdatePosition();
            ne.SetCanvasPosition(nodePos);
        }
    }

    /// <summary>
    /// Linear scan that returns the first key whose value matches, in dictionary enumeration order,
    /// or -1 when none does.
    /// </summary>
    public int GetKeyByValue(Dictionary<int, int> dict, int value)
    {
        foreach (var pair in dict)
        {
            if (pair.Value == value)
            {
                return pair.Key;
            }
        }

        return -1;
    }

    /// <summary>
    /// The callback is stored until a node is picked; the cursor becomes a crosshair and the graph
    /// switches to the PickNode action.
    /// </summary>
    internal void StartNodePicker(Action<NodeElement> callback)
    {
        NodePicked = callback;
            
        Mouse.OverrideCursor = Cursors.Cross;
        ChangeAction(Actions.PickNode);
    }

    /// <summary>
    /// The callback is cleared after it runs, so each StartNodePicker call fires it at most once.
    /// </summary>
    internal void PickNode(NodeElement node)
    {
        NodePicked?.Invoke(node);
        NodePicked = null;
    }



    /// <summary>
    /// Captures the mouse position relative to the canvas when the menu opens and syncs the check
    /// marks with the current node.
    /// </summary>
    private void _ctxNodeMenu_Opened(object sender, RoutedEventArgs e)
    {
        InitialMousePos = Mouse.GetPosition(GraphCanvas);

        if (Selection.Current is NodeElement ne)
        {
            _miPin.IsChecked = ne.Node.IsPreviewLocked;
            _miBypass.IsChecked = ne.NodeState == NodeState.Bypassed;
            _miBookmark.IsChecked = Node.IsNodeBookmarked(ne.Node);
            _miExport.IsChecked = ne.Node.SaveDefinition?.IsEnabled ?? false;
            // UnderlayId 0 means no underlay, so the underlay item is never checked then.
            _miPinUnderlay.IsChecked = SessionManager.UnderlayId != 0 && SessionManager.UnderlayId == ne.Id;
            _miIgnoreUnderlay.IsChecked = ne.Node.IgnoreUnderlay;
            portalGenerator.GeneratePortalsMenu(ne);
        }

        // Paste Properties is enabled only when the shell holds a source node whose runtime type
        // matches the current node's type.
        if (O.Shell.SourceNode is not null && Selection.Current is NodeElement { Node: { } target } && O.Shell.SourceNode.GetType() == target.GetType())
        {
            _miPaste.IsEnabled = true;
        }
        else
        {
            _miPaste.IsEnabled = false;
        }

        // When the selection has more than one item and all of them are nodes, Export and Bypass
        // show checked only if every selected node qualifies, replacing the single-node values.
        if (Selection.All.Count > 1)
        {
            if (Selection.All.Any(x => x is NodeElement))
            {
                if (Selection.All.All(x => x is NodeElement))
                {
                    _miExport.IsChecked = Selection.Nodes.All(x => x.Node.SaveDefinition?.IsEnabled == true);
                    _miBypass.IsChecked = Selection.Nodes.All(x => x.NodeState == NodeState.Bypassed);
                }
            }
        }
    }
        

    /// <summary>
    /// A new menu is built on each call, and the enabled states are fixed at build time: Interject
    /// needs exactly one selected connection, Choke Point at least one.
    /// </summary>
    public void PrepareConnectionMenu()
    {
        _ctxConnection = new ContextMenu();

        MenuItem? miPortal = null, miInterject = null, miChoke = null, miConnDelete = null;

        AddAction(_ctxConnection, ref miPortal, "graph.convert-selected-connections-to-portals");
        
        AddAction(_ctxConnection, ref miInterject, "graph.connection-interjectnode");
        AddAction(_ctxConnection, ref miChoke, "graph.connection-insertchokepoint");
        AddSeparator(_ctxConnection);

        AddAction(_ctxConnection, ref miConnDelete, "graph.connection-delete");

        miInterject!.IsEnabled = Selection.Connections.Count == 1;
        miChoke!.IsEnabled = Selection.Connections.Count >= 1;
    }
        
        
    /// <summary>
    /// Every menu item routes to the shell, which runs the action bound to the clicked element.
    /// </summary>
    private static void Execute(object sender, RoutedEventArgs e)
    {
        O.Shell.ExecuteActionFromElement(sender);
    }

        

    /// <summary>
    /// Returns early once the menu exists, so the popup Closed and menu Opened handlers are
    /// attached only once. Items appear in the order they are added here.
    /// </summary>
    public void PrepareNodeMenu()
    {
        if (_ctxNodeMenu != null)
        {
            return;
        }

        _ctxNodeMenu = new ContextMenu();
        editablePopup.Closed += EditablePopup_Closed;

        AddAction(_ctxNodeMenu, ref _miRefresh, "node.refresh");
        AddAction(_ctxNodeMenu, ref _miRename, "node.rename");
        AddAction(_ctxNodeMenu, ref _miReset, "node.reset-defaults");
        AddAction(_ctxNodeMenu, ref _miDuplicate, "node.duplicate");

        AddSeparator(_ctxNodeMenu);

        AddAction(_ctxNodeMenu, ref _miBypass, "node.bypass");
        AddAction(_ctxNodeMenu, ref _miBookmark, "node.bookmark");
        AddAction(_ctxNodeMenu, ref _miPin, "node.lock-preview-toggle");
        AddAction(_ctxNodeMenu, ref _miPinUnderlay, "node.toggle-underlay");
        AddAction(_ctxNodeMenu, ref _miIgnoreUnderlay, "node.ignore-underlay");
        AddAction(_ctxNodeMenu, ref _miExport, "node.toggle-save");

        AddSeparator(_ctxNodeMenu);

        AddAction(_ctxNodeMenu, ref _miReplace, "node.replace");
        AddAction(_ctxNodeMenu, ref _miChokePoint, "node.chokepoint");

        // The Portals submenu starts empty; portalGenerator fills it from the current node each
        // time the menu opens.
        _miPortal = new MenuItem { Header = "Portals", Icon = "portals" };
        _ctxNodeMenu.Items.Add(_miPortal);
        portalGenerator = new PortalMenuGenerator(_miPortal);

        _ctxNodeMenu.Items.Add(CreateCombineMenu());

        AddSeparator(_ctxNodeMenu);

        _ctxNodeMenu.Items.Add(CreateArrangeMenu());

        AddAction(_ctxNodeMenu, ref _miDelete, "node.delete");
        _ctxNodeMenu.Items.Add(_separator1CopyPaste);
        AddAction(_ctxNodeMenu, ref _miCopy, "edit.copy-properties");
        AddAction(_ctxNodeMenu, ref _miPaste, "edit.paste-properties");
        _ctxNodeMenu.Items.Add(_separator2CopyPaste);

        AddAction(_ctxNodeMenu, ref _miShowViewport, "node.show-viewport");
        AddSeparator(_ctxNodeMenu);

        MenuItem miSetColor = new MenuItem { Name = "miSetNodeColor", Header = "Set Node Color", Icon = "generic-stripes" };

        AddColorMenuItems(miSetColor);

        _ctxNodeMenu.Items.Add(miSetColor);

        _ctxNodeMenu.Opened += _ctxNodeMenu_Opened;
    }

    private static void AddAction(ItemsControl target, ref MenuItem? menuItem, string id)
    {
        WPF.AddAction(target, ref menuItem, id, Execute);
    }

    private static void AddAction(ItemsControl target, ref MenuItem? menuItem, string id, string param)
    {
        WPF.AddAction(target, ref menuItem, id, Execute);
    }

    private static void AddSubmenu(ItemsControl target, ref MenuItem? menuItem, string id, string header)
    {
        WPF.AddSubmenu(target, ref menuItem, id, header, Execute);
    }

    private static void AddSeparator(ItemsControl target)
    {
        WPF.AddSeparator(target);
    }

    private static void AddHeader(ItemsControl target, string header)
    {
        WPF.AddHeader(target, header);
    }

    /// <summary>
    /// Stores the submenu in _miMix and fills it with three combine actions.
    /// </summary>
    private MenuItem CreateCombineMenu()
    {
        _miMix = new MenuItem { Header = "Combine into" };
        AddSubmenu(_miMix, ref _miMixCombine, "node.combine-inputs", "Combine as Inputs");
        AddSubmenu(_miMix, ref _miMixMixer, "node.combine-mixer", "Mixer as Color Layers");
        AddSubmenu(_miMix, ref _miMixLayers, "node.combine-layers", "Layers as Normal Layers");

        return _miMix;
    }
}
