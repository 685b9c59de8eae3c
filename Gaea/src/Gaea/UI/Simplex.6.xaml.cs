/*
 * Implements part of the main editor window: starting a drag of a new node from the toolbox,
 * laying out the sidebar and tool panels from saved preferences, a snapshot-based undo/redo
 * system, and the handlers for build start and finish. Undo works by serializing the whole
 * document to XML bytes in RegisterUndoRedo and, in Undo, deserializing the last snapshot of one
 * list back into the workspace before moving it to the other list, so Redo is the same routine
 * with the lists swapped. Layer ids collected through the Guid overloads are stored with the next
 * snapshot and then cleared. The flags alloweundo and terrain_frozen are shared between these
 * methods and suppress snapshots and sidebar width capture while a snapshot is loading. Almost
 * every method logs the exception with its local context and then rethrows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Core.Enums;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.World;
using Gaea.Internals.UndoSystem;
using Gaea.Services.Renderer;
using Gaea.UI.Graph.Internal;
using NLog;
using Telerik.Windows.Diagrams.Core;
using Telerik.Windows.DragDrop;

namespace Gaea.UI
{
    public partial class Simplex : Window
    {
        /// <summary>
        /// Begins a toolbox drag. The sender's Tag holds the toolbox NodeVisual, and that visual's
        /// own Tag holds the layer Type to create. A throwaway layer of that type becomes the drag
        /// preview, while the drag data stays the toolbox visual itself.
        /// </summary>
        private static void DragInitialized(object sender, DragInitializeEventArgs e)
        {
            NodeVisual sourceVisual = null;
            LayerBase node = null;
            NodeVisual visual = null;

            try
            {
                e.AllowedEffects = DragDropEffects.Move;
                sourceVisual = (sender as FrameworkElement).Tag as NodeVisual;
                // Activator.CreateInstance needs a public parameterless constructor on the layer
                // type. A sender that is not a FrameworkElement, or a Tag of the wrong type, ends
                // in an exception that is logged and rethrown.
                node = Activator.CreateInstance((sourceVisual as FrameworkElement).Tag as Type) as LayerBase;

                // The preview visual is configured like an editable canvas node, with a 60 margin,
                // so the item under the cursor looks like the node that will be placed.
                var nodeVisual = new NodeVisual { Node = Services.FromBase(node) };
                (nodeVisual as FrameworkElement).DataContext = node;
                (nodeVisual as FrameworkElement).Margin = new Thickness(60);
                nodeVisual.IsResizingEnabled = true;
                nodeVisual.IsManipulationEnabled = false;
                nodeVisual.IsConnectorsManipulationEnabled = true;
                nodeVisual.IsEditable = true;
                nodeVisual.IsManipulationAdornerVisible = false;
                nodeVisual.IsDraggingEnabled = true;
                nodeVisual.UseDefaultConnectors = true;
                visual = nodeVisual;

                e.DragVisual = visual;
                // The drop target receives the toolbox visual, not the preview instance built
                // above.
                e.Data = sourceVisual;

            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { sender, e, sourceVisual, node, visual });
                throw;
            }
        }
        #region Sidebar
        /// <summary>
        /// Saves the chosen toolbox position, forces the function library preference on, and
        /// applies it through ToggleFunctionLibrary.
        /// </summary>
        private void SetSideBarPanelVisibility(ToolboxConfiguration position)
        {
            #region Panel setup

            try
            {
                Properties.Set.ToolboxElement(GlobalUI.Preferences, position);
                Properties.Set.ShowFunctionLibrary(GlobalUI.Preferences, true);
                ToggleFunctionLibrary(true);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { position });
                throw;
            }

            #endregion
        }
        /// <summary>
        /// Rebuilds the sidebar layout from the preferences: first the panel width and visibility
        /// from the function library flag, then the grid placement for the Right, Left or Bottom
        /// toolbox position.
        /// </summary>
        private void UpdateSideBarLayout()
        {
            // Declared outside the try so the catch can log the position that was read.
            ToolboxPosition position = default;
            try
            {
                // Dispatcher processing stays suspended until the method returns, so the many grid
                // and visibility changes below are applied without layout passes in between.
                using var disabler = Dispatcher.CurrentDispatcher.DisableProcessing();
                #region Panel setup

                // Both integration tab items are reset to span the whole grid before either branch
                // runs. Each position branch below then narrows the image upload item.
                glBackstops.Visibility = Visibility.Hidden;
                Grid.SetColumn(ModioIntegrationTabItem, 0);
                Grid.SetColumnSpan(ModioIntegrationTabItem, 100);
                Grid.SetColumn(ImageUploadIntegrationTabItem, 0);
                Grid.SetColumnSpan(ImageUploadIntegrationTabItem, 100);

                if (Properties.Get.ShowFunctionLibrary(GlobalUI.Preferences))
                {
                    preview.Visibility = Visibility.Visible;

                    // Remembers the user's sidebar width before collapsing it to 20, so the else
                    // branch can restore it later. The capture is skipped while a snapshot is
                    // loading, or when the width is already 20, so the collapsed size never
                    // overwrites the saved width.
                    if (!terrain_frozen && pnlSideBar.ActualWidth != 20)
                        _libanterior = pnlSideBar.ActualWidth; //resizesplitter
                    pnlSideBar.Width = new GridLength(20);

                    glBackstops.Visibility = Visibility.Visible;
                    _pnlNodes.Visibility = Visibility.Visible;
                    _pnlIntegration.Visibility = Visibility.Visible;
                }
                else
                {
                    // Restores the remembered width unless it is 0 (never captured) or 520. In
                    // those cases the default width is used and stored. Example: a saved width of
                    // 340 is restored as-is, while 0 falls through to DefaultSideBarWidth().
                    if (_libanterior != 0 && _libanterior != 520)
                        pnlSideBar.Width = new GridLength(_libanterior); //resizesplitter
                    else //resizesplitter
                    {
                        _libanterior = DefaultSideBarWidth().Value;
                        pnlSideBar.Width = new GridLength(DefaultSideBarWidth().Value); //resizesplitter
                    }
                    preview.Visibility = Visibility.Visible;
                    _pnlIntegration.Visibility = Visibility.Hidden;
                    _pnlNodes.Visibility = Visibility.Visible;
                }

                #endregion

                #region Node Panel arranging

                position = Properties.Get.ToolboxElement(GlobalUI.Preferences);
                // Right and Left place the splitter on row 1 spanning 3 rows and the content in
                // column 2. Only Right also makes sure the node toolbox is visible.
                if (position == ToolboxPosition.Right)
                {
                    rbPositionRight.IsChecked = true;
                    rbPositionLeft.IsChecked = false;
                    rbPositionBottom.IsChecked = false;

                    Grid.SetRow(pnlSplitter, 1);
                    Grid.SetRowSpan(pnlSplitter, 3);
                    Grid.SetColumn(ImageUploadIntegrationTabItem, 2);
                    Grid.SetColumnSpan(ImageUploadIntegrationTabItem, 1);
                    Grid.SetColumn(pnlSideBarContent, 2);
                    Grid.SetColumnSpan(pnlSideBarContent, 1);

                    pnlSplitter.Margin = new Thickness(4, 1, 25, 0);
                    if (!IsNodeToolBoxVisible())
                        SetNodeVisibility();
                }
                else if (position == ToolboxPosition.Left)
                {
                    rbPositionRight.IsChecked = false;
                    rbPositionLeft.IsChecked = true;
                    rbPositionBottom.IsChecked = false;

                    Grid.SetRow(pnlSplitter, 1);
                    Grid.SetRowSpan(pnlSplitter, 3);
                    Grid.SetColumn(ImageUploadIntegrationTabItem, 2);
                    Grid.SetColumnSpan(ImageUploadIntegrationTabItem, 1);
                    Grid.SetColumn(pnlSideBarContent, 2);
                    Grid.SetColumnSpan(pnlSideBarContent, 1);

                    pnlSplitter.Margin = new Thickness(4, 1, 25, 0);
                }
                else
                {
                    // Any value other than Right or Left is treated as Bottom: the splitter spans
                    // rows 0 to 3, the content spans columns 1 and 2, and the margins are
                    // mirrored.
                    rbPositionRight.IsChecked = false;
                    rbPositionLeft.IsChecked = false;
                    rbPositionBottom.IsChecked = true;

                    Grid.SetRow(pnlSplitter, 0);
                    Grid.SetRowSpan(pnlSplitter, 4);
                    Grid.SetColumn(ImageUploadIntegrationTabItem, 1);
                    Grid.SetColumnSpan(ImageUploadIntegrationTabItem, 2);
                    Grid.SetColumn(pnlSideBarContent, 1);
                    Grid.SetColumnSpan(pnlSideBarContent, 2);

                    pnlSplitter.Margin = new Thickness(25, 0, 1, 0);
                }

                #endregion

                // The splitter margin fix is queued at ApplicationIdle so it runs after the new
                // layout has been measured. It is skipped during a snapshot load.
                if (!terrain_frozen)
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(FixSplitterMargin));
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { position });
                throw;
            }
        }

        /// <summary>
        /// Fills the tool panels from _toolDefinitions. The List configuration uses a single panel,
        /// and any other configuration passes the same definitions to each of the fifteen group
        /// panels.
        /// </summary>
        private void RefreshTools()
        {
            try
            {
                using var disabler = Dispatcher.CurrentDispatcher.DisableProcessing();
                var preferences = Properties.Get.ToolboxConfiguration(GlobalUI.Preferences);
                if (preferences == ToolboxConfiguration.List)
                {
                    PopulateToolPanel(_toolDefinitions, pnlToolsList);
                }
                else
                {
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup01);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup02);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup03);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup04);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup05);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup06);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup07);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup08);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup09);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup10);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup11);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup12);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup13);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup14);
                    PopulateToolPanel(_toolDefinitions, pnlToolGroup15);
                }
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { });
                throw;
            }
        }
        
        /// <summary>
        /// Drops all undo and redo history along with any layer ids waiting for the next snapshot,
        /// then rebuilds both menus, which will show their "Nothing to" placeholder items.
        /// </summary>
        internal void FlushUndoRedo()
        {
            try
            {
                undoList.Clear();
                redoList.Clear();
                groupguids.Clear();
                UpdateUndoRedoMenus();
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { });
                throw;
            }
        }

        #endregion
        #region Undo Redo

        /// <summary>
        /// Queues a layer's id for the next snapshot. A null layer throws, which is logged and
        /// rethrown.
        /// </summary>
        internal void RegisterUndoRedo(LayerBase layer)
        {
            try
            {
                RegisterUndoRedo(layer.UID);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { layer });
                throw;
            }
        }
        /// <summary>
        /// Adds an id to groupguids. The list is copied into ModifiedLayers and cleared only when
        /// RegisterUndoRedo(string) succeeds, so ids keep accumulating across calls until then.
        /// </summary>
        internal void RegisterUndoRedo(Guid guid)
        {
            try
            {
                groupguids.Add(guid);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { guid });
                throw;
            }
        }
        /// <summary>
        /// Queues the layer's id when a layer is given, then takes the snapshot. Unlike the
        /// single-layer overload, null is accepted here.
        /// </summary>
        internal void RegisterUndoRedo(string message, LayerBase layer)
        {
            try
            {
                if (layer != null)
                {
                    RegisterUndoRedo(layer.UID);
                }
                RegisterUndoRedo(message);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { message, layer });
                throw;
            }
        }
        /// <summary>
        /// Takes an undo snapshot of the whole document. The message is logged even when snapshots
        /// are disabled. While alloweundo is false, during an undo or redo load, the method returns
        /// before building a state or touching the menus.
        /// </summary>
        internal void RegisterUndoRedo(string message = "")
        {
            SimpleUndo state = null;
            MemoryStream stream = null;
            Exception error = null;
            try
            {
                if (log.IsEnabled(LogLevel.Info))
                    log.Info("Registering undo state: " + message);

                if (!alloweundo)
                    return;

                try
                {
                    // LayerIndex is -1 when selectednode is not in Terrain_.Layers. Undo checks
                    // for -1 before using it.
                    state = new SimpleUndo
                    {
                        ModifiedLayers = groupguids.ToList(),
                        Description = message,
                        LayerIndex = Terrain_.Layers.IndexOf(selectednode)
                    };

                    // Workspace settings are written into the document before serializing, so the
                    // snapshot carries them and an undo restores them too.
                    Services.Set.Settings(Services.GetDocument(), Services.GetSettings(workspace));

                    stream = new MemoryStream();
                    // The serializer is created on first use with GlobalUI._types as extra known
                    // types and is shared with Undo, so both sides agree on the format.
                    if (xS == null)
                    {
                        xS = new XmlSerializer(typeof(Terrain), GlobalUI._types);
                    }
                    xS.Serialize(stream, Services.GetDocument());
                    stream.Position = 0;
                    state.TerrainState = stream.ToArray();
                    stream.Close();
                    stream.Dispose();
                    // The state is added only after serialization succeeds. On failure nothing is
                    // added, groupguids is not cleared and carries into the next snapshot, and the
                    // error is logged without rethrowing.
                    undoList.Add(state);

                    groupguids.Clear();
                    tmrUndo.ToolTip = "Undo " + message;
                    SetChanged(true);
                }
                catch (Exception ex)
                {
                    error = ex;
                    log.Error(error.ToString);
                }
                UpdateUndoRedoMenus();
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { message, state, stream, error });
                throw;
            }
        }
        /// <summary>
        /// Rebuilds both history menus with the newest entry on top. Each item's Tag is how many
        /// states above it must be moved before it is applied.
        /// </summary>
        private void UpdateUndoRedoMenus()
        {
            int i = 0;
            int j = 0;
            try
            {
                //Undo Menu
                tmrUndoMenu.Items.Clear();
                if (undoList.Count == 0)
                {
                    tmrUndoMenu.Items.Add(new MenuItem
                    {
                        IsEnabled = false,
                        Header = "Nothing to undo"
                    });
                }
                else
                {
                    for (; i < undoList.Count; i++)
                    {
                        // Tag is the distance from the newest state. With 3 states, i=2 (newest)
                        // gets Tag 0 and i=0 (oldest) gets Tag 2. Inserting at index 0 puts the
                        // newest item first.
                        MenuItem item = new MenuItem() { Header = undoList[i].Description, Tag = (undoList.Count - 1 - i) };
                        item.Click += UndoMenu_Click;
                        tmrUndoMenu.Items.Insert(0, item);
                    }
                }
                //Redo Menu
                tmrRedoMenu.Items.Clear();

                if (redoList.Count == 0)
                {
                    tmrRedoMenu.Items.Add(new MenuItem
                    {
                        IsEnabled = false,
                        Header = "Nothing to redo"
                    });
                }
                else
                {
                    for (; j < redoList.Count; j++)
                    {
                        MenuItem item = new MenuItem() { Header = redoList[j].Description, Tag = (redoList.Count - 1 - j) };
                        item.Click += RedoMenu_Click;
                        tmrRedoMenu.Items.Insert(0, item);
                    }
                }

                //Tool Tips
                tmrUndo.ToolTip = undoList.Any() ?
                    "Undo (" + undoList.Last().Description + ")" :
                    "Undo";

                tmrRedo.ToolTip = redoList.Any() ?
                    "Redo (" + redoList.Last().Description + ")" :
                    "Redo";

            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { i, j });
                throw;
            }
        }
        /// <summary>
        /// Jumps back through several steps. It moves Tag states from the end of undoList to
        /// redoList, then applies the state that is now last. Example: with 3 states and Tag 2, the
        /// two newest move to redo and Undo applies the oldest.
        /// </summary>
        private void UndoMenu_Click(object sender, RoutedEventArgs e)
        {
            int undoidx = 0;
            int i = 0;

            try
            {
                // An item whose Tag is not an int, or a sender that is not a MenuItem, throws here
                // before the list check runs.
                undoidx = (int)(sender as MenuItem).Tag;

                if (undoList.Count == 0)
                    return;

                for (; i < undoidx; i++)
                {
                    redoList.Add(undoList.Last());
                    undoList.RemoveLast();
                }

                Undo();
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { sender, e, undoidx, i });
                throw;
            }
        }
        /// <summary>
        /// Mirror of UndoMenu_Click: moves Tag states from redoList back to undoList, then calls
        /// Redo on the state that is now last.
        /// </summary>
        private void RedoMenu_Click(object sender, RoutedEventArgs e)
        {
            int redoidx = 0;
            int i = 0;

            try
            {
                redoidx = (int)(sender as MenuItem).Tag;

                if (redoList.Count == 0)
                    return;

                for (; i < redoidx; i++)
                {
                    undoList.Add(redoList.Last());
                    redoList.RemoveLast();
                }

                Redo();
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { sender, e, redoidx, i });
                throw;
            }
        }
        /// <summary>
        /// Applies the last undo state and moves it to redoList.
        /// </summary>
        internal void Undo()
        {
            try
            {
                Undo(undoList, redoList);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { });
                throw;
            }
        }
        /// <summary>
        /// Same routine as Undo with the lists swapped: applies the last redo state and moves it
        /// back to undoList.
        /// </summary>
        internal void Redo()
        {
            try
            {
                Undo(redoList, undoList);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { });
                throw;
            }
        }
        // Undo == Redo if states switched out.
        internal void Undo(List<SimpleUndo> stackA, List<SimpleUndo> stackB)
        {
            // These locals are declared outside the try so the outer catch can log how far the
            // restore got.
            SimpleUndo state = null;
            MemoryStream stream = null;
            byte[] array = null;
            Terrain terrain = null;
            LayerBase layer = null;
            Exception error = null;
            try
            {
                // A restore is refused while the selected node is regenerating. The user sees a
                // notification and the lists are not touched.
                if (selectednode != null && Services.IsRegenerating(selectednode))
                {
                    NotificationManager.CreateMessage()
                        .Accent((Brush)FindResource("WarningBrush"))
                        .Background("#333333")
                        .HasBadge("Warning")
                        .HasMessage("Undo is not available while the graph is building.")
                        .Dismiss().WithDelay(5000)
                        .Queue();
                    return;
                }

                if (stackA.Count == 0) return;

                // A return inside this try still runs the finally block, which rebuilds the menus
                // and resets the cursor, but it skips SetChanged below.
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // Users instant redo past the main thread undo call removes the least recent state instead, fix:

                    if (mostRecentAction != null && mostRecentAction == stackA.Last())
                    {
                        stackB.Add(stackA.Last());
                        stackA.RemoveLast();
                        mostRecentAction = null;
                    }
                    if (stackA.Count == 0) return;
                    state = stackA.Last();

                    stream = new MemoryStream();
                    // TerrainState is expected to hold the byte array written by RegisterUndoRedo.
                    // The bytes are copied into a fresh stream and rewound so the serializer reads
                    // from the start.
                    array = state.TerrainState as byte[];
                    stream.Write(array, 0, array.Length);
                    stream.Position = 0;

                    if (xS == null)
                    {
                        xS = new XmlSerializer(typeof(Terrain), GlobalUI._types);
                    }
                    terrain = xS.Deserialize(stream) as Terrain;
                    RefreshTree();
                    // From here until the terrain is set, terrain_frozen stops the sidebar from
                    // capturing its width and alloweundo stops snapshots, so loading the old state
                    // never records itself as a new undo step.
                    terrain_frozen = true;
                    alloweundo = false;
                    RefreshNodeList();
                    SetInterfaceBusy(true);
                    stream.Close();
                    stream.Dispose();

                    Services.Preload_Terrain(terrain);
                    GlobalUI.RefreshThumbnails(Services.GetCurrentTerrain_Nodes(Services.GetDocument()));

                    // Loads the restored terrain into the workspace with processing enabled on the
                    // UI thread. Only after this are the flags and the busy state released.
                    Services.Set.Terrain(workspace, Services.FromTerrain(terrain), enableprocessing: true, sendtobackground: false, updateinterface: true);
                    RefreshTreeInterface();
                    alloweundo = true;
                    terrain_frozen = false;
                    RefreshTree_Fast();
                    SetInterfaceBusy(false);
                    // After a restore every node has realtime turned off. Any cached layer whose
                    // realtime value no longer matches the one used for its last render is
                    // scheduled for a recook.
                    foreach (var current in Services.GetCurrentTerrain_Nodes(Services.GetDocument()))
                    {
                        layer = current;
                        Services.Set.Realtime(layer, false);
                        if (Terrain_.LayerCache.ContainsKey(layer.UID) && Services.GetRealtime(layer, false) != Terrain_.LayerCache[layer.UID].__last_render_realtime)
                        {
                            Services.Operation.Set(Terrain_.World, layer, BuildService.InvalidationMode.Recook);
                        }
                    }
                    // The applied state moves to the other list only after a successful load. If
                    // loading throws, it stays in stackA and can be retried.
                    stackB.Add(stackA.Last());
                    stackA.RemoveLast();
                    UpdateInfo();
                    if (selectednode != null)
                    {
                        Services.Operation.Set(Terrain_.World, selectednode, BuildService.InvalidationMode.Recook);
                    }

                    // Queues the layer at the stored index for the next snapshot. The bounds check
                    // covers both -1 and a restored document that has fewer layers.
                    if (state.LayerIndex != -1 && state.LayerIndex < Terrain_.Layers.Count)
                    {
                        RegisterUndoRedo(Terrain_.Layers[state.LayerIndex]);
                    }
                }
                catch (Exception ex)
                {
                    // Load errors are logged without rethrowing. The flags and busy state are
                    // reset here because the normal reset lines above were not reached.
                    error = ex;
                    log.Error(error.ToString);
                    alloweundo = true;
                    terrain_frozen = false;
                    SetInterfaceBusy(false);
                }
                finally
                {
                    UpdateUndoRedoMenus();
                    Mouse.OverrideCursor = null;
                }

                SetChanged(true);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { stackA, stackB, state, stream, array, terrain, layer, error });
                throw;
            }
        }
        /// <summary>
        /// Sets the 3D render's outdated flag on a worker thread without waiting for it. The catch
        /// only covers scheduling the task, not errors raised inside it.
        /// </summary>
        private async void ToggleSceneControlsOutdated(bool outdated_mode)
        {
            try
            {
                _ = Task.Run(() => Services.Set.TerrainRender3DOutdated(Services.GetDocument(), outdated_mode));
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { outdated_mode });
                throw;
            }
        }
        /// <summary>
        /// Toggles the layer's visibility, then hides gridview when the layer's NameString is null
        /// or empty.
        /// </summary>
        private void ToggleVisibility(LayerBase layer)
        {
            try
            {
                Services.ToggleVisibility(layer);
                gridview.Visibility = (string.IsNullOrEmpty(Services.NameString(layer)) ? Visibility.Hidden : Visibility.Visible);
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { layer });
                throw;
            }
        }
        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so the interface refresh is posted
        /// to the UI dispatcher at Render priority instead of being called directly.
        /// </summary>
        private void UpdateITimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RefreshRenderInterface));
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { sender, e });
                throw;
            }
        }
        #endregion
        #region Build Events
        /// <summary>
        /// Counts the nodes already built to form the progress text. Example: 10 nodes with 4 built
        /// gives "4 of 10 nodes ready".
        /// </summary>
        private void OnBuildStarted(LayerBase layer)
        {
            try
            {
                var nodes = Services.GetCurrentTerrain_Nodes(Terrain_.Terrain);
                int readyCount = nodes.Count(node => Services.IsBuilt(node));
                string progress = string.Format("{0} of {1} nodes ready", readyCount, nodes.Count);
                // When the layer that starts building is the pinned one, flashing stops and the
                // active build id is reset to Guid.Empty.
                if (GlobalUI.PinnedLayer == layer)
                {
                    SetFlashing(false);
                    GlobalUI.ActiveBuildId = Guid.Empty;
                }
                SetStatus("Building...");
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => ShowBuildProgress(layer, readyCount, progress)));
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { layer });
                throw;
            }
        }
        /// <summary>
        /// Always hides the progress display. A success goes on to FinishBuild. A failure only
        /// raises the out-of-memory warning when the error message contains "memory" in any letter
        /// case; other failures just leave the status text.
        /// </summary>
        private void OnBuildFinished(LayerBase layer, bool failed, Exception error)
        {
            try
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(HideBuildProgress));
                SetStatus("Build finished.");
                if (!failed)
                {
                    FinishBuild(layer);
                    return;
                }
                if (error != null && error.Message.ToLower().Contains("memory"))
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ShowOutOfMemoryWarning));
                }
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { layer, failed, error });
                throw;
            }
        }
        #endregion
        #region Helper Calls
        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the caller waits until the status text and progress
        /// bar are updated on the UI thread.
        /// </summary>
        private void GenerateResults(string description = "")
        {
            try
            {
                this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() =>
                {
                    statusText.Text = description;
                    progBar.IsEnabled = true;
                }));
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { description });
                throw;
            }
        }
        /// <summary>
        /// Finishes a successful build for the preview layer when one is set, and otherwise for the
        /// layer that was built. Next it checks the "Preview" cache entry, updates the flash
        /// values, refreshes the interface and thumbnail, and then continues any queued builds.
        /// </summary>
        private void FinishBuild(LayerBase layer)
        {
            try
            {
                var target = layer;
                SetStatus("Finishing build...");
                GenerateResults("");
                if (GlobalUI.PreviewLayer != null && GlobalUI.PreviewLayer != target)
                {
                    target = GlobalUI.PreviewLayer;
                }

                // A failed "Preview" cache entry stops here. An unmuted layer is logged and has
                // processing and realtime turned off, so it is not rebuilt automatically. Nothing
                // further runs for either case, including the queue.
                if (Services.GetCacheStatus(Services.GetWorld(), target.UID, "Preview") == CacheStatus.Failed)
                {
                    if (!Services.IsMuted(target))
                    {
                        log.Error(target.Name + " could not be built.");
                        Services.Set.Processable(target, false);
                        Services.Set.Realtime(target, false);
                    }
                    return;
                }

                if (BuildOptions.FlashPreview || BuildOptions.FlashThumbnails)
                {
                    if (!Services.IsBypassed(target, false))
                    {
                        // ActiveBuildId takes PendingBuildId only when flashing is enabled and the
                        // layer is not bypassed.
                        GlobalUI.ActiveBuildId = GlobalUI.PendingBuildId;
                        Heightfield hf = Services.GetCachedHeightfield(Services.GetWorld(), target.UID, "Preview");
                        float[] heights = hf == null ? null : Services.Flatten(hf);
                        // With no cached heightfield the method returns early, which also skips
                        // the interface update, the thumbnail refresh and the build queue.
                        if (heights == null)
                            return;
                        // The average height is computed on a worker thread but waited on
                        // synchronously. The same value is stored in both flash parameters.
                        Task.Run(() => { GlobalUI.flashparam_nodename = GlobalUI.flashparam_terrain = Services.GetAverage(heights); }).Wait();
                    }
                }

                this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => Update_UpdateInterface(target)));
                UpdateThumbnail();
                GenerateResults("");
                // Queued builds continue only after this build's interface and thumbnail updates
                // have completed.
                if (Terrain_.PendingBuilds > 0)
                {
                    ProcessBuildQueue();
                }
            }
            catch (Exception ex)
            {
                Utils.Error.log(ex, new { layer });
                throw;
            }
        }
        #endregion
    }
}
