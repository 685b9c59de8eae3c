/*
 * Refreshes the main window's menus each time a submenu opens, and reacts to finished builds and
 * to region choices. The submenu handlers do not track state between openings. Each one recomputes
 * enabled and checked flags from the current graph selection, the docking layout or the undo list.
 * The undo menu is rebuilt from U.UndoList, and each entry's click handler undoes that entry, then
 * refreshes terrain and node state and may autosave. Region choices go through StandardPreview or
 * UpdateRegionPreview, which set Terrain.CurrentPortion and Terrain.Region, call Terrain.Update,
 * pass the portion to ProjectSession.Terrain, and then signal a terrain change.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Toolbars;
using Serilog;

namespace DalsaTec.Gaea
{
    public partial class Shell : Window
    {
        /// <summary>
        /// Each child item that has a Tag is unchecked first and then checked again only if its
        /// target is visible. The ToolboxInGraph tag is matched against the graph toolbox, and any
        /// other tag against the docked anchorable that FindAnchorable finds for it. Children
        /// without a Tag keep their state, and non-MenuItem entries such as separators are skipped.
        /// </summary>
        private void MenuItem_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            MenuItem? mi = sender as MenuItem;
            if (mi == null)
                return;
            foreach (var item in mi.Items)
            {
                MenuItem? child = item as MenuItem;
                if (child == null)
                    continue;
                if (child.Tag != null)
                {
                    var tag = child.Tag.ToString();
                    child.IsChecked = false;
                    if (tag == ToolboxInGraph)
                    {
                        child.IsChecked = O.GraphArea.Toolbox.IsVisible;
                    }
                    else if (tag != null)
                    {
                        var anchorable = FindAnchorable(tag);
                        // The property pattern is false for null, so a tag with no matching
                        // anchorable leaves the item unchecked.
                        if (anchorable is { IsVisible: true })
                        {
                            child.IsChecked = true;
                        }
                    }
                }
            }

            // The layout entries are refreshed with the same sender every time this menu opens.
            MnuLayouts_OnSubmenuOpened(sender, e);
        }

        private void MnuUndo_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            GenerateUndoMenuItems();
        }

        /// <summary>
        /// UpdateRestoreEntries is queued rather than called here, so this method returns before
        /// the entries are rebuilt.
        /// </summary>
        private void RecreateAutosaveMenu()
        {
            // Deferred to render priority so the autosave entries are refilled after the current
            // work on the UI thread (saves may complete off it).
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                UpdateRestoreEntries();
            });
        }

        /// <summary>
        /// Rebuilds the undo submenu from scratch on every opening and walks U.UndoList from the
        /// last entry to the first, so the newest entry is shown at the top. Trace for [A(type t,
        /// id x), B(type t, id x)]: B is added first; for A the newer neighbour B has the same Type
        /// and Id, so a separator goes in before A, giving B, separator, A.
        /// </summary>
        private void GenerateUndoMenuItems()
        {
            // Every entry gets this brush as its BorderBrush; FindResource throws if the key is
            // missing.
            var primary = (Brush)FindResource("Icon-Default");
            mnuUndo.Items.Clear();
            var separatorAdded = false;
            if (U.UndoList.Any())
            {
                for (int i = U.UndoList.Count - 1; i >= 0; i--)
                {
                    var undo = U.UndoList[i];
                    // The same-Type-and-Id separator is added only once, until a type-change
                    // separator below resets the flag.
                    if (!separatorAdded)
                    {
                        if (i < U.UndoList.Count - 1 && U.UndoList[i+1].Type == undo.Type
                                             && U.UndoList[i+1].Id == undo.Id)
                        {
                            mnuUndo.Items.Add(new Separator());
                            separatorAdded = true;
                        }
                    }
                    // Trailing periods are trimmed for display, and the Tag holds the entry's Id,
                    // which the click handler reads back.
                    var item = new MenuItem
                    {
                        Header = undo.Description.TrimEnd('.'),
                        Tag = undo.Id,
                        Icon = GetUndoIcon(undo.Type),
                        BorderBrush = primary
                    };
                    // The loop body declares undo inside each iteration, so every handler captures
                    // its own entry and undoes that Id, not the last one in the loop.
                    item.Click += (o,args) =>
                    {
                        Log.Verbose("action-F63CEE");
                        var id = (string)((MenuItem)o!).Tag;
                        U.Undo(undo.Id);

                        // Undoing a terrain size or elevation change skips the animation; all
                        // other ids animate.
                        if (id != "terrain-size" && id != "terrain-elevation")
                        {
                            G.Animate();
                        }

                        Terrain.CurrentTerrainChanged();
                        Terrain.RaisePropertyChanged("ProjectResolution", "Resolution", "IsEmpty");
                        G.RaiseSelectedNodeChanged();
                        if (id == "settings-ui")
                        {
                            RaiseSettingPropertyChanged();
                        }
                        // Autosave after undo runs only when the feature is on and the project has a
                        // file; the engine names the autosave in the autosave folder.
                        if (Features.AutosaveOnChange && File.Exists(ProjectSession.ProjectPath))
                        {
                            ProjectSession.AutoSaveProject("Undo");
                        }
                        // The nodes are refreshed last, after the undo, the change notifications
                        // and any autosave.
                        G.RefreshNodes(false);
                    };
                    mnuUndo.Items.Add(item);
                    // An entry whose newer neighbour has a different Type gets a separator after
                    // it, and the once-only flag is cleared so a later run can add its own
                    // separator.
                    if (i < U.UndoList.Count - 1 && U.UndoList[i+1].Type != undo.Type)
                    {
                        mnuUndo.Items.Add(new Separator());
                        separatorAdded = false;
                    }
                }
            }
            else
            {
                // This placeholder has no Click handler, so choosing it does nothing.
                mnuUndo.Items.Add(new MenuItem {Header = "No undo history"});
            }
        }

        /// <summary>
        /// Clears and refills the given menu. "Whole Terrain" is checked when Terrain.Region is
        /// null, and a separator and a disabled "Regions" heading follow it. Then there is one
        /// checkable item per region, whose Tag is the Region object itself. The menu ends with a
        /// separator, the preview-save item and, only when showEditRegion is true, "Edit Regions".
        /// </summary>
        internal void PopulateRegionsMenu(MenuItem regionMenuItem, bool showEditRegion = false)
        {
            regionMenuItem.Items.Clear();
            var standard = new MenuItem
            {
                Header = "Whole Terrain",
                IsCheckable = true,
                IsChecked = Terrain.Region == null,
            };
            standard.Click += MiStandard_Click;
            regionMenuItem.Items.Add(standard);
            regionMenuItem.Items.Add(new Separator());
            regionMenuItem.Items.Add(new MenuItem() { Header ="Regions", IsEnabled = false });
            // The pattern is true when the project terrain or its Regions is null, and in that
            // case the menu keeps only the first three entries.
            if (ProjectSession.Terrain is not { Regions: not null })
                return;

            foreach (var region in ProjectSession.Terrain.Regions)
            {
                var mi = new MenuItem
                {
                    Header = region.Name,
                    Tag = region,
                    IsCheckable = true,
                    IsEnabled = Features.Regions
                };
                if (Terrain.Region is Region activeRegion)
                {
                    // The active region is matched by Name, so a different instance with the same
                    // name still shows as checked.
                    if (activeRegion.Name == region.Name)
                        mi.IsChecked = true;
                }
                mi.Click += MiRegion_Click;
                regionMenuItem.Items.Add(mi);
            }

            var previewRegion = new MenuItem
            {
                Header = "Save Current Node preview"
            };
            previewRegion.Click += MiRegionPreview_Click;
            regionMenuItem.Items.Add(new Separator());
            regionMenuItem.Items.Add(previewRegion);
            if (showEditRegion)
            {
                var edit = new MenuItem
                {
                    Header = "Edit Regions",
                    Visibility = Visibility.Visible
                };
                edit.Click += MiEditRegion_Click;
                regionMenuItem.Items.Add(edit);
            }
        }

        /// <summary>
        /// The node-scoped items follow PGraph.SelectedNode first, and the selection block below
        /// can then override some of them. Paste Properties needs a SourceNode whose runtime type
        /// exactly equals the selected node's type.
        /// </summary>
        private void MiEdit_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (PGraph.SelectedNode != null)
            {
                miRefresh.IsEnabled = true;
                miRename.IsEnabled = true;
                miDuplicate.IsEnabled = true;
                miBypass.IsEnabled = true;
                miPin.IsEnabled = true;
                miExport.IsEnabled = true;
                miDelete.IsEnabled = true;
                miReset.IsEnabled = true;
                miCopyProperties.IsEnabled = true;
                if (SourceNode != null && 
                    SourceNode.GetType() == PGraph.SelectedNode.GetType())
                {
                    miPasteProperties.IsEnabled = true;
                }
                else
                {
                    miPasteProperties.IsEnabled = false;
                }
            }
            else
            {
                miRefresh.IsEnabled = false;
                miRename.IsEnabled = false;
                miDuplicate.IsEnabled = false;
                miBypass.IsEnabled = false;
                miPin.IsEnabled = false;
                miExport.IsEnabled = false;
                miDelete.IsEnabled = false;
                miReset.IsEnabled = false;
                miCopyProperties.IsEnabled = false;
                miPasteProperties.IsEnabled = false;
            }
            // GetType equality means subclasses of NodeElement or ConnectionElement do not count.
            // With an empty selection Any is false, so Copy and Cut are disabled, while Duplicate,
            // Delete and Bypass keep the values set above.
            if (O.Graph.Selection.All.Any() && O.Graph.Selection.All.All(x => x.GetType() == typeof(NodeElement) || x.GetType() == typeof(ConnectionElement)))
            {
                miDuplicate.IsEnabled = true;
                miDelete.IsEnabled = true;
                miBypass.IsEnabled = true;
                miCopy.IsEnabled = true;
                miCut.IsEnabled = true;
            }
            else
            {
                miCopy.IsEnabled = false;
                miCut.IsEnabled = false;
            }
            miPaste.IsEnabled = O.Graph.IsPasteActive;
            miUndo.IsEnabled = U.UndoList.Any();
        }

        /// <summary>
        /// Every node item is first enabled or disabled from PGraph.SelectedNode alone. The Pin,
        /// Bypass and Export checks are then cleared, and the blocks below refine everything in
        /// order. A later block can override an earlier one, so reordering them changes the result.
        /// </summary>
        private void MiNode_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            var hasSelectedNode = PGraph.SelectedNode != null;
            miRefresh.IsEnabled = hasSelectedNode;
            miRename.IsEnabled = hasSelectedNode;
            miRenameNode.IsEnabled = hasSelectedNode;
            miReset.IsEnabled = hasSelectedNode;
            miDuplicate.IsEnabled = hasSelectedNode;
            miDuplicateNode.IsEnabled = hasSelectedNode;
            miBypass.IsEnabled = hasSelectedNode;
            miBookmark.IsEnabled = hasSelectedNode;
            miPin.IsEnabled = hasSelectedNode;
            miPinUnderlay.IsEnabled = hasSelectedNode;
            miIgnoreUnderlay.IsEnabled = hasSelectedNode;
            miExport.IsEnabled = hasSelectedNode;
            MiReplaceNode.IsEnabled = hasSelectedNode;
            miInsertChokepoint.IsEnabled = hasSelectedNode;
            miPortals.IsEnabled = hasSelectedNode;
            miDeleteNode.IsEnabled = hasSelectedNode;
            miDelete.IsEnabled = hasSelectedNode;
            miCopyNodeProperties.IsEnabled = hasSelectedNode;
            miSetNodeColor.IsEnabled = hasSelectedNode;
            miOverrideResolution.IsEnabled = hasSelectedNode;
            miNodeViewport.IsEnabled = hasSelectedNode;
            miMutate.IsEnabled = hasSelectedNode;
            miNodePresets.IsEnabled = hasSelectedNode;

            miPin.IsChecked = false;
            miBypass.IsChecked = false;
            miExport.IsChecked = false;
            // When the graph's SelectedItem is a NodeElement, presets are loaded by that node's
            // metadata name and the checks come from that one element.
            if (O.Graph.SelectedItem is not NodeElement ne)
            {
                miNodePresets.IsEnabled = false;
            }
            else
            {
                miNodePresets.IsEnabled = true;
                LoadNodePresets(miNodePresets, ne.Node.Metadata.Name);
                miPin.IsChecked = ne.IsPreviewLocked;
                miBypass.IsChecked = ne.NodeState == NodeState.Disabled;
                miExport.IsChecked = ne.Node.SaveDefinition != null;
                miBookmark.IsChecked = N.IsBookmarked(ne.Node);
                // A zero UnderlayNodeId never checks the item, even for an element whose Id is
                // zero.
                miPinUnderlay.IsChecked = PGraph.UnderlayNodeId != 0 && PGraph.UnderlayNodeId == ne.Id;
                miIgnoreUnderlay.IsChecked = ne.Node.IgnoreUnderlay;
            }

            // This block applies only when every selected element is a NodeElement. Export and
            // Bypass are then checked only if all selected nodes agree; for example, with two
            // nodes of which only one is bypassed, Bypass stays unchecked. Selecting more than one
            // element turns off Pin, the viewport item and presets.
            if (O.Graph.Selection.All.Any(x => x is NodeElement))
            {
                if (O.Graph.Selection.All.All(x => x is NodeElement))
                {
                    miRefresh.IsEnabled = true;
                    miExport.IsEnabled = true;
                    miBypass.IsEnabled = true;
                    miReset.IsEnabled = true;
                    miMutate.IsEnabled = true;
                    miDuplicateNode.IsEnabled = true;
                    miDeleteNode.IsEnabled = true;
                    miSetNodeColor.IsEnabled = true;
                    miExport.IsChecked = O.Graph.Selection.All.Where(x => x is NodeElement).All(n =>
                    {
                        var nodeElement = (NodeElement)n;
                        return nodeElement.Node.SaveDefinition != null;
                    });
                    miBypass.IsChecked = O.Graph.Selection.All.Where(x => x is NodeElement).All(n =>
                    {
                        var nodeElement = (NodeElement)n;
                        return nodeElement.NodeState == NodeState.Disabled;
                    });
                    if (O.Graph.Selection.All.Count > 1)
                    {
                        miPin.IsEnabled = false;
                        miNodeViewport.IsEnabled = false;
                        miNodePresets.IsEnabled = false;
                    }
                }
            }

            // With exactly one selected NodeElement, Paste Properties depends on
            // O.Shell.CopiedProperties. A new PortalMenuGenerator fills miPortals for the first
            // selected node on each opening, and the early return keeps miPortals enabled.
            if (O.Graph.Selection.All.Count == 1 && O.Graph.Selection.All[0] is NodeElement ne2)
            {
                miPasteNodeProperties.IsEnabled = O.Shell.CopiedProperties != null;
                miSetNodeColor.IsEnabled = true;
                miOverrideResolution.IsEnabled = true;
                portalGenerator = new PortalMenuGenerator(miPortals);
                miPortals.IsEnabled = true;
                portalGenerator.GeneratePortalsMenu(O.Graph.Selection.Nodes[0]);
                return;
            }
            miPortals.IsEnabled = false;
        }
        
        private void BakeMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            RefreshBakeCommandUi();
        }

        /// <summary>
        /// The check is set later at render priority and is true only when the selected node's
        /// StateOverride is not None. Any exception in the queued work leaves the check unchanged.
        /// </summary>
        public void SetResolutionMenuItem()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                try
                {
                    miOverrideResolution.IsChecked =
                        PGraph.SelectedNode != null && PGraph.SelectedNode.StateOverride != StateOverride.None;
                }
                catch
                {
                    // ignored
                }
            });
        }

        private void MiPreview_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The region items are refreshed before the engine and preview command state.
            RegionPreviewMenuVisibility();
            
            RefreshEngineCommandUi();
            RefreshPreviewCommandUi();
        }

        /// <summary>
        /// The three region controls share one visibility value. They are shown, and the region
        /// menu is filled with its edit entry, only for a non-empty terrain that has at least one
        /// region.
        /// </summary>
        internal void RegionPreviewMenuVisibility()
        {
            var visibility = Visibility.Collapsed;
            if (!Terrain.EmptyTerrain && ProjectSession.Terrain.Regions != null && ProjectSession.Terrain.Regions.Count >= 1)
            {
                visibility = Visibility.Visible;
                PopulateRegionsMenu(miRegions, true);
            }

            miRegions.Visibility = sepRegion.Visibility  = miRegionsPreview.Visibility = visibility;
        }
        private void MiRegionsPreview_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            // The sender is expected to be the MenuItem that opened, and it is refilled with the
            // edit entry included.
            PopulateRegionsMenu(mi!, true);
        }
        internal bool AlertVisible => Alerts.IsAlertVisible;

        /// <summary>
        /// All arguments are passed straight to Alerts.Show. By default the alert is informational,
        /// dismisses itself and also closes when its action runs.
        /// </summary>
        internal void ShowAlert(string header, string message, AlertType type = AlertType.Information,
            bool autoDismiss = true, Action? action = null, string? actionText = null, bool? clickAlert = null, bool dismissOnAction = true, TimeSpan? duration = null)
        {
            Log.Verbose("action-48A93A");
            Alerts.Show(header, message, type, autoDismiss, action, actionText, clickAlert, dismissOnAction, duration);
        }
        internal void HideAlert()
        {
            Alerts.Hide();
        }

        private void CommandBuildExport()
        {
            Log.Verbose("action-602DC3");
            B.VerifyAndBuild();
        }

        /// <summary>
        /// isFlat is reset on every completion, whatever the result, while asset usage is announced
        /// only after a success. Any override cursor is cleared through the Dispatcher before the
        /// preview image refreshes.
        /// </summary>
        private void Build_BuildFinished(Node node, BuildResult result, BuildContext context)
        {
            Log.Verbose("action-25B6E7");
            isFlat = false;
            if (result == BuildResult.Success)
            {
                Terrain.RaiseAssetUsageChanged();
            }
            
            if (O.AllowCursorOverride)
                Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    () => { Mouse.OverrideCursor = null; }
                );

            G.RefreshPreviewImage();
            
            // While B.IsWaiting or Terrain.FreezePreviews is true, the handler stops here, so no
            // render, memory update or metrics run.
            if (B.IsWaiting || Terrain.FreezePreviews)
                return;
            // Only Success, Cancelled and Failed trigger a render of the node's "Out" port; any
            // other result does not.
            if (result == BuildResult.Success || result == BuildResult.Cancelled || result == BuildResult.Failed)
                B.Render(node, "Out");
            
            UpdateMemoryUsage();

            if (Features.ShowNodeMetrics)
            {
                // Node metrics are queued at render priority and only when
                // Features.ShowNodeMetrics is set.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, ShowNodeMetrics);
            }
        }

        /// <summary>
        /// Only EngineState.Locked shows the suspended header with the red border, and every other
        /// state shows active with green. The underscore marks E as the WPF access key.
        /// </summary>
        private void SetEngineMenuState()
        {
            Log.Verbose("action-26FC88");
            if (State.Engine == EngineState.Locked)
            {
                mnuToggleEngine.Header = "_Engine Suspended";
                mnuToggleEngine.BorderBrush = ((Brush) FindResource("Accent-Red"));
            }
            else
            {
                mnuToggleEngine.Header = "_Engine Active";
                mnuToggleEngine.BorderBrush = ((Brush) FindResource("Accent-Green"));
            }
        }
        private void MiEditRegion_Click(object sender, RoutedEventArgs e)
        {
            Log.Verbose("action-1EB707");
            ShowRegionsEditor();
        }

        /// <summary>
        /// The editor is modal and owned by this window. ShowRefImage is set before ShowDialog,
        /// which blocks until the editor closes.
        /// </summary>
        internal void ShowRegionsEditor()
        {
            Log.Verbose("action-36C452");
            var win = new RegionWindow {Owner = GetWindow(this)};
            win.regions.ShowRefImage = true;
            win.ShowDialog();
        }

        /// <summary>
        /// Path.ChangeExtension with null strips the extension, so a project at
        /// "Projects\Valley.terrain" maps to "Projects\Valley.region.jpg". Without a project path
        /// the file is "Untitled.region.jpg" in the cache folder.
        /// </summary>
        internal string RegionPreviewFile => $"{Path.ChangeExtension(ProjectSession.ProjectPath ?? $"{Paths.Cache}\\Untitled", null)}.region.jpg";

        /// <summary>
        /// Returns without writing when no node is selected or the render's first item is null. The
        /// first item is resized to 1024 and its X resolution sets both sides of the bitmap. The
        /// rows are copied from result.Item2.Data as Rgb24 with a stride of res*3, which is 3072
        /// bytes for 1024, so that buffer needs at least res*res*3 bytes.
        /// </summary>
        internal void SaveCurrentNodePreview()
        {
            Log.Verbose("action-59784C");
            if (PGraph.SelectedNode == null)
                return;
            var result = B.Current.GetRender(PGraph.SelectedNode, PGraph.SelectedNode.Out);
            if (result.Item1 == null)
                return;
            result.Item1 = Transformer.Resize(result.Item1, new Resolution(1024));
            var res = result.Item1.Resolution.X;
            var wb = new WriteableBitmap(res, res, 96, 96, PixelFormats.Rgb24, null);
            wb.Lock();
            wb.WritePixels(new Int32Rect(0, 0, res, res), result.Item2.Data, res * 3, 0);
            wb.Unlock();
            // FileMode.Create overwrites any earlier preview at the same path, and the using
            // declaration closes the stream when the method ends.
            using var fs = new FileStream(RegionPreviewFile, FileMode.Create);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(wb));
            enc.Save(fs);
        }

        private void MiRegionPreview_Click(object sender, RoutedEventArgs e)
        {
            Log.Verbose("action-4D02CA");
            SaveCurrentNodePreview();
        }

        /// <summary>
        /// The preview returns to the whole terrain, the Regions Preview menu is unchecked and its
        /// tooltip is updated, and listeners receive a null region.
        /// </summary>
        private void MiStandard_Click(object sender, RoutedEventArgs e)
        {
            Log.Verbose("action-5404D3");
            StandardPreview();
            miRegionsPreview.IsChecked = false;
            miRegionsPreview.ToolTip = "Current region : Whole Terrain";
            OnRegionSelectionChanged(null);
        }

        /// <summary>
        /// The portion and a null region are set before Terrain.Update, and only then passed to the
        /// project terrain. The null check guards the cast to the non-nullable CurrentPortion.
        /// </summary>
        internal void StandardPreview()
        {
            Log.Verbose("action-A5B155");
            Terrain.CurrentPortion = CurrentPortion.Standard;
            Terrain.Region = null;
            Terrain.Update();
            if (Terrain.CurrentPortion != null)
            {
                ProjectSession.Terrain.SetAsCurrent((CurrentPortion)Terrain.CurrentPortion);
            }

            Terrain.CurrentTerrainChanged();
        }

        private void MiRegion_Click(object sender, RoutedEventArgs e)
        {
            Log.Verbose("action-FF5A6D");
            // Region selection is refused, and nothing changes, while any node whose metadata
            // requires baking has a StateOverride other than Baked.
            if (O.Nodes.Values.Where(x => x.Metadata.RequiresBaking).Any(x => x.StateOverride != StateOverride.Baked))
            {
                MboxService.MBox(this,
                    "There are nodes which must be baked before Regions can be activated. See the Data View filter \"Requires Baking\" for details.",
                    "Nodes must be baked");
                return;
            }

            // The region comes from the clicked item's Tag, which PopulateRegionsMenu sets to the
            // Region object.
            var region = (sender as MenuItem)?.Tag as Region;

            miRegionsPreview.IsChecked = true;
            miRegionsPreview.ToolTip = $"Current region : {region?.Name}";
            UpdateRegionPreview(region!);
            OnRegionSelectionChanged(region);
            Terrain.RaisePropertyChanged("ProjectResolution");
        }
        
        /// <summary>
        /// Follows the same order as StandardPreview, but for the Region portion. When cursor
        /// override is allowed, a wait cursor covers Terrain.Update and the hand-off to the project
        /// terrain, and it is cleared before CurrentTerrainChanged.
        /// </summary>
        internal void UpdateRegionPreview(WorldPortion region)
        {
            Log.Verbose("action-EFDF8B");
            if (O.AllowCursorOverride)
                Mouse.OverrideCursor = Cursors.Wait;
            Terrain.CurrentPortion = CurrentPortion.Region;
            Terrain.Region = region;
            Terrain.Update();

            if (Terrain.CurrentPortion != null)
            {
                ProjectSession.Terrain.SetAsCurrent((CurrentPortion)Terrain.CurrentPortion);
            }
            
            if (O.AllowCursorOverride)
                Mouse.OverrideCursor = null;
            Terrain.CurrentTerrainChanged();
        }
    }
}
