/*
 * Builds the right-click menu for creating nodes, notes and portals, turns files dropped on the
 * canvas into nodes, and deletes the selected graph elements. Node entries in the menu are
 * labelled with Serializer metadata keys, and the click handler uses the clicked header to look
 * the node up again. Deletion takes one of two paths: a single selected item is removed directly,
 * while any other count goes through a batch that pushes one undo snapshot, suspends dispatcher
 * processing and then removes orphan connections. Both deletion paths disable events while
 * removing, then clear the selection and call OnSourceUpdated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Gaea.UI;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Utilities;
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Serialization;
using DalsaTec.Gaea.UI.Graph.Elements;
using DalsaTec.Gaea.UI.Navigator;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.UI.ViewModels;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Window = System.Windows.Window;

namespace DalsaTec.Gaea.UI.Graph
{

    public sealed partial class GraphControl : Control
    {
        private void PopulateNodeCreateMenu()
        {
            // Each call builds a new menu and replaces the old one. The item fields are kept so
            // that other handlers can later change their header or visibility.
            ctxCreateNode = new ContextMenu();
            // The search entry is disabled, so clicking it does nothing. Any key press on the menu
            // closes it through CtxCreateNodeOnKeyDown.
            miStartSearch = new MenuItem()
            {
                Header = "Search...",
                IsEnabled = false,
                Padding = new Thickness(15, 14, 15, 14)
                
            };
            ctxCreateNode.KeyDown += CtxCreateNodeOnKeyDown;
            ctxCreateNode.Items.Add(miStartSearch);
            ctxCreateNode.Items.Add(new Separator());
            
            miAddNote = new MenuItem()
            {
                Header = "Add Note"
            };
            miAddNote.Click += MiAddNote_Click;

            ctxCreateNode.Items.Add(miAddNote);
            
            miMakePortal = new MenuItem()
            {
                Header = "Make Portal"
            };
            miMakePortal.Click += MiMakePortal_Click;
            
            ctxCreateNode.Items.Add(miMakePortal);

            miSeparator = new Separator();
            ctxCreateNode.Items.Add(miSeparator);
            // The portal entry starts collapsed and appears only when ShowPortalMenu runs;
            // HidePortalMenu collapses it again.
            WPF.Collapse(miMakePortal);

            // One entry is added per metadata key. Its header is the exact key that MiNodes_Click
            // later uses as a dictionary index, so the header text must stay equal to the key.
            foreach (var metaData in DalsaTec.Gaea.Serialization.Serializer.Instance.Metadata)
            {
                var quickTab = new MenuItem()
                {
                    Header = metaData.Key,
                };
                
                quickTab.Click += MiNodes_Click;
                ctxCreateNode.Items.Add(quickTab);
            }
            
            // Closing the menu always resets the state to Normal and drops the dragged connection,
            // whether or not an item was chosen.
            ctxCreateNode.Closed += CtxCreateNode_Closed;
        }
        
        private void MiNodes_Click(object sender, RoutedEventArgs e)
        {
            // The header string is the dictionary key, so a header that is not in Metadata throws
            // KeyNotFoundException. The null-forgiving operator only silences warnings, so a null
            // Node would throw at WithDefaultOutput.
            var node = (Serializer.Instance.Metadata[((MenuItem)sender).Header.ToString()!]).Node;

            // ConnectNode is set before AddNode, so it is already in effect while the node is
            // added at the current mouse position.
            ConnectNode = true;
            AddNode(node!.WithDefaultOutput(), new Float2((float)MousePos.X, (float)MousePos.Y));
            GraphState = GraphStateType.Normal;
        }

        private void MiAddNote_Click(object sender, RoutedEventArgs e)
        {
            // A default Point is (0,0), so the note goes to the origin rather than to the mouse
            // position.
            AddNoteElement(new Point());
        }

        private void CtxCreateNodeOnKeyDown(object sender, KeyEventArgs e)
        {
            // Closing here raises Closed, which runs CtxCreateNode_Closed and resets the graph
            // state.
            ctxCreateNode.IsOpen = false;
        }

        private void CtxCreateNode_Closed(object sender, RoutedEventArgs e)
        {
            GraphState = GraphStateType.Normal;
            RemoveDraggedConnection();
        }

        private void MiMakePortal_Click(object sender, RoutedEventArgs e)
        {
            // This handler toggles the portal state, and only output ports are acted on. For an
            // input port neither branch runs and the header stays unchanged.
            if (FromPort.Port.Type.HasFlag(PortType.Output) && FromPort.Port.IsInPortalState == false)
            {
                MakePortal(FromPort);
                miMakePortal.Header = "Remove Portal";
            }
            else if(FromPort.Port.Type.HasFlag(PortType.Output) && FromPort.Port.IsInPortalState == true)
            {
                RemovePortal(FromPort);
                miMakePortal.Header = "Make Portal";
            }
        }
        private void MakePortal(PortElement portElement)
        {
            // The port is switched to portal state first, and only then are the connection
            // references cleared.
            portElement.SetPortalState(PortalState.Portal);
            ClearConnectionReferences();
        }
        private void ShowPortalMenu()
        {
            WPF.Visible(miMakePortal);
        }
        private void HidePortalMenu()
        {
            WPF.Collapse(miMakePortal);
        }

        internal void OnNodeReset()
        {
            // The delegate is copied to a local before the null check, so a handler removed in
            // between cannot turn the invoke into a NullReferenceException.
            NodeResetHandler tmp = gej;
            tmp?.Invoke();
        }
        internal void OnNodeMutate()
        {
            NodeMutateHandler tmp = gek;
            tmp?.Invoke();
        }
        
        /// <summary>
        /// Walks up the visual tree until it finds an element of type V, which may be the starting
        /// element itself. Returns null if the root is passed without a match.
        /// VisualTreeHelper.GetParent throws for objects that are neither Visual nor Visual3D.
        /// </summary>
        public static V GetVisualParent<V>(DependencyObject element) where V : DependencyObject
        {
            while (element != default && element is not V)
            {
                element = VisualTreeHelper.GetParent(element);
            }
            return (V)element;
        }

        private void GraphControl_Drop(object sender, DragEventArgs e)
        {
            DropFiles(e);
        }
        
        internal void DropFiles(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The FileDrop payload is cast to an array of paths.
                var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (filePaths is not null)
                {
                    // Only the first path is checked here, and its extension is compared as
                    // written, without lowering its case. When it matches, a single TileInput node
                    // is made and any other dropped files are not processed.
                    if ((filePaths.Length >= 1) && (Path.GetExtension(filePaths[0]) is ".ghost" or ".terrain"))
                    {
                        var node = new TileInput()
                        {
                            Id = GetNextId(),
                            FileName = filePaths[0],
                        };
                        node.WithDefaultOutput();
                        // The position is taken relative to GraphCanvas, so the node lands under
                        // the drop point.
                        var position = e.GetPosition(GraphCanvas);
                        AddNode(node, new Float2((float)position.X, (float)position.Y));
                    }
                    else
                    {
                        // Images
                        foreach (var filePath in filePaths.Where(System.IO.File.Exists))
                        {
                            // Paths were filtered by File.Exists, so directories and missing files
                            // are skipped. Every file in one drop gets the same drop position, so
                            // the new nodes stack on top of each other.
                            var extension = Path.GetExtension(filePath).ToLowerInvariant();
                            // The extension is lowered before matching, so ".PNG" matches ".png".
                            if (new[] { ".exr", ".hdr", ".png", ".bmp", ".jpg", ".jpeg", ".tga", ".bt3", ".bt2", ".raw", ".tif", ".tiff" }
                                .Contains(extension))
                            {
                                var file = new DalsaTec.Gaea.Nodes.File
                                {
                                    Id = GetNextId(),
                                    FileName = filePath
                                };
                                try
                                {
                                    // The image is opened only to read its height and is disposed
                                    // right away. Any load failure is swallowed, and the node is
                                    // still added with UseProxy left at its default.
                                    using (var img = new MagickImage(filePath))
                                    {
                                        // For example, an image 1024 pixels high sets UseProxy,
                                        // while an image one pixel high does not.
                                        if (img.Height > 1)
                                            file.UseProxy = true;
                                    }
                                }
                                catch (Exception)
                                {
                                    //ignored   
                                }
                                
                                file.WithDefaultOutput();
                                var position = e.GetPosition(GraphCanvas);
                                AddNode(file, new Float2((float)position.X, (float)position.Y));
                            }
                            // This check is a separate if rather than an else. The two extension
                            // lists share no entry, so each file yields at most one node.
                            if (new[] { ".fbx", ".obj", ".glb", ".dae", ".gltf" }
                                .Contains(extension))
                            {
                                var objFile = new DalsaTec.Gaea.Nodes.Object()
                                {
                                    Id = GetNextId(),
                                    FileName = filePath
                                };
                                objFile.WithDefaultOutput();
                                var position = e.GetPosition(GraphCanvas);
                                AddNode(objFile, new Float2((float)position.X, (float)position.Y));
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Compares each enum value's description, or its name when it has none, without regard to
        /// case under the invariant culture. For example, "default" matches a member described as
        /// "Default". Returns false if no member matches.
        /// </summary>
        private static bool ContainsEnumDescription<TEnum>(string targetString) where TEnum : Enum
        {
            foreach (var val in Enum.GetValues(typeof(TEnum)))
            {
                if (GetEnumDescription((TEnum)val)
                    .Equals(targetString, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        private static string GetEnumDescription<TEnum>(TEnum value)
        {
            var enumType = value.GetType();

            // The field is found by the value's ToString name, so the value must be a named member
            // for GetField to return a field.
            var attributes = (DescriptionAttribute[])enumType.GetField(value.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false);

            // The first Description attribute wins; without one, the member name is returned.
            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            return value.ToString();
        }

        internal void ExecuteDelete()
        {
            // Exactly one selected item takes the single path; zero or several take the batch
            // path.
            if (SelectedItems.Count == 1)
            {
                ExecuteSingleDelete();
                return;
            }
            ExecuteMassDelete();
        }

        internal void ExecuteSingleDelete()
        {
            AffectedConnections.Clear();
            // Events stay off while the item is removed and are turned back on before the
            // selection is cleared.
            O.AreEventsDisabled = true;
            var item = SelectedItems[0];
            if (item is NodeElement nodeElement)
            {
                // Cached previews for the node's chain are dropped before the node is deleted. For
                // a connection, they are dropped starting from its output port's node.
                NodeChainCache.Instance.RemovePreviewsFromCacheHeirarchyFromNodes(nodeElement.Node);
                DeleteNodeElement(nodeElement, undoable: false);
            }
            else if (item is ConnectionElement connectionElement)
            {
                NodeChainCache.Instance.RemovePreviewsFromCacheHeirarchyFromNodes(connectionElement.Connection.GetOutputPort().Node);
                DeleteConnection(connectionElement, undoable: true);
            }
            else if (item is GroupElement groupElement)
            {
                DeleteGroupElement(groupElement);
            }
            else if (item is NoteElement noteElement)
            {
                DeleteNote(noteElement);
            }
            O.AreEventsDisabled = false;
            SelectedItems.Clear();
            SelectedItem = null;
            OnSourceUpdated();
        }

        internal void ExecuteMassDelete()
        {
            // The warning appears when any selected item has a non-zero GraphIndex. Answering No
            // returns before anything is touched, and any other answer proceeds.
            if (SelectedItems.Any(x => x!.GraphIndex != 0) == true && MboxService.MBox((Window)O.Shell, "This selection contains the root node. Removing this will invalidate the current graph and force it to be closed.\n\nDo you want to proceed?", "Warning!", MessageBoxButton.YesNo, TaskDialogIcon.Information, "", TaskDialogIcon.Warning).ButtonType == MessageBoxResult.No) return;
            AffectedConnections.Clear();
            // One snapshot is taken before any removal, so a single undo step restores the whole
            // batch.
            GraphUndoService.Push(Transaction.Snapshot("Delete Selected Items"));
            O.AreEventsDisabled = true;
            // Dispatcher processing is suspended for the whole loop, so queued dispatcher work
            // does not run between removals.
            using (Dispatcher.DisableProcessing())
            {
                for (int i = 0; i < SelectedItems.Count; i++)
                {
                    var item = SelectedItems[i];
                    if (item is NodeElement nodeElement)
                    {
                        // A node's connections are removed first, while its ports can still be
                        // read, and only then is it taken out of Source and the canvas and
                        // disposed.
                        ClearConnections(nodeElement);
                        NodeChainCache.Instance.RemovePreviewsFromCacheHeirarchyFromNodes(nodeElement.Node);
                        Source.Remove(nodeElement.Id);
                        GraphCanvas.Children.Remove(nodeElement);
                        nodeElement.Node.Dispose();
                        continue;
                    }

                    if (item is ConnectionElement connectionElement)
                    {
                        // Errors raised while reading the ports for the cache step are swallowed,
                        // so the connection is still deleted. This path drops previews starting
                        // from the input port's node.
                        try
                        {
                            var connection = connectionElement.Connection;
                            if (connection is not null)
                            {
                                var outputPort = connection.GetOutputPort();
                                if (outputPort is not null)
                                {
                                    if (outputPort.Node is not null)
                                    {
                                        NodeChainCache.Instance.RemovePreviewsFromCacheHeirarchyFromNodes(connectionElement.Connection?.GetInputPort()?.Node);
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            
                            //ignored   
                        }
                        DeleteConnection(connectionElement, undoable: true);
                        continue;
                    }
                    if (item is GroupElement groupElement)
                    {
                        DeleteGroupElement(groupElement);                  
                    }
                    if (item is NoteElement noteElement)
                    {
                        // Undo is skipped because the batch snapshot already covers this note.
                        DeleteNote(noteElement, skipUndo: true);
                    }
                }
            }
            O.AreEventsDisabled = false;
            // After the batch, any connection whose output or input port now resolves to null is
            // swept away.
            ClearOrphanConnections();
            SelectedItems.Clear();
            SelectedItem = null;
            IsolatedElement = null;
            OnSourceUpdated();
        }

        internal void ClearOrphanConnections()
        {
            // The loop runs backwards, so removing an entry shifts only items that have already
            // been visited.
            for (int i = Connections.Count - 1; i >= 0; i--)
            {
                var ce = Connections[i];
                if (ce is not null)
                {
                    if (ce.Connection.GetOutputPort() is null || ce.Connection.GetInputPort() is null)
                    {
                        Connections.Remove(ce);
                        GraphCanvas.Children.Remove(ce);
                    }
                }
            }
        }
        
        public void ClearGraph()
        {
            // Each collection is replaced with a new, empty one; the numbers are only initial
            // capacities. AffectedConnections is cleared in place instead.
            Source = new Dictionary<int, NodeElement>(256);
            Groups = new List<GroupElement>(64);
            Connections = new List<ConnectionElement>(256);
            Notes = new List<NoteElement>(4);
            GraphCanvas.Children.Clear();
            Elements = new List<Element>(256);
            AffectedConnections.Clear();
            OnSourceUpdated();
        }

        private void ClearConnections(NodeElement nodeElement)
        {
            // Matches are gathered first and deleted afterwards, so the enumeration of Connections
            // finishes before any DeleteConnection call runs.
            var connections = new List<ConnectionElement>(64);
            foreach (var conn in Connections)
            {
                // A connection matches if the node is at either end. For node 5, both 3→5 and 5→8
                // are collected.
                if ((conn.Connection.GetOutputPort().Node.Id != nodeElement.Id) && (conn.Connection.GetInputPort().Node.Id != nodeElement.Id))
                    continue;
                
                connections.Add(conn);
            }

            if (connections.Count >= 1)
            {
                for (var i = 0; i < connections.Count; i++)
                {
                    // Each connection is removed from AffectedConnections before it is deleted, so
                    // that list does not keep a deleted connection.
                    if (AffectedConnections.Contains(connections[i]))
                    {
                        AffectedConnections.Remove(connections[i]);
                    }

                    DeleteConnection(connections[i], undoable: false);
                }
            }
        }

        internal void DeleteNote(NoteElement NoteElement, bool skipUndo = false)
        {
            if (skipUndo == false)
            {
                // The snapshot is pushed to GraphUndoService, as in ExecuteMassDelete.
                GraphUndoService.Push(Transaction.Snapshot("Delete Note '" + NoteElement.Name + "'"));
            }

            // The note's Id is removed from its group's member list, if it has a group, before the
            // note is disposed.
            var group = GetElementGroup(NoteElement);
            if (group is not null)
            {
                if (group.Group.Members.Contains(NoteElement.Id))  
                {
                    group.Group.Members.Remove(NoteElement.Id);
                }
            }
            // The note is disposed, then removed from Notes and from the graph, and finally
            // OnSourceUpdated is raised.
            NoteElement.Note.Dispose();
            
            Notes.Remove(NoteElement);
            RemoveFromGraph(NoteElement);
            OnSourceUpdated();
        }
    }
}
