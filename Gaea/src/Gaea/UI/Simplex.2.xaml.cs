/*
 * Event handlers and helpers of the Simplex window that react to input on sg and to changes in its
 * selection and connections, then keep the window's controls, notifications and build state in
 * step. Mouse and stylus handlers switch sg's ActiveTool between pointer and pan. Selection
 * changes set the current layer and enable controls by item count. Connect and disconnect events
 * invalidate builds downstream and refresh the affected layer. Most paths that change data end
 * with Extensions.SetDataId(this, true). RefreshGraph detaches four node and connection handlers,
 * recreates every connection with dispatcher processing suspended, then reattaches them, so the
 * rebuild does not run those handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Enterwell.Clients.Wpf.Notifications;
using Enterwell.Clients.Wpf.Notifications.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Diagrams.Core;
using Gaea.Core.Enums;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Layer.Group;
using Gaea.Layers.Color;
using Gaea.Services.Preset;
using Gaea.Services.Renderer;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Dialogs;
using Gaea.UI.Graph;
using Gaea.UI.Graph.Internal;

namespace Gaea.UI
{
    public partial class Simplex : Window
    {
        /// <summary>
        /// Opens a modal SearchDialog at the mouse position, prefilled with term, and returns the
        /// dialog's Result only when it closes with true; otherwise the result is a SearchResult
        /// built from null and an empty string. When Globals.EnableMP is set, sg is passed to
        /// Multiplayer.SendNewData whether or not a choice was made.
        /// </summary>
        private SearchResult GetSearchChoice(string term = "", bool ForceLayerSearch = false)
        {
            var result = new SearchResult(null, "");

            var loc = Mouse.GetPosition(this);
            loc = new Point(loc.X, loc.Y);

            var searchDialog = new SearchDialog
            {
                Owner = this,
                ImmediateLayerSearch = ForceLayerSearch
            };
            searchDialog.SetTerm(term);
            searchDialog.SetPosition(new Point(loc.X, loc.Y));
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            var res = searchDialog.ShowDialog() == true;
            if (res)
            {
                result = searchDialog.Result;
            }

            if (Globals.EnableMP)
                Multiplayer.SendNewData(sg);
            return result;
        }

        /// <summary>
        /// Decides from the layer returned by GetCurrentLayer: if it is not frozen, the frozen
        /// state is cleared and the method returns early; otherwise the frozen state is shown.
        /// </summary>
        private void UpdateFrozenState(LayerBase layer)
        {
            if (!Extensions.IsFrozen(GetCurrentLayer()))
            {
                ClearFrozenState();
                return;
            }
            ShowFrozenState();
        }

        private void RefreshView()
        {
            UpdateView();
        }

        /// <summary>
        /// Only a right tap does anything, opening sg's context menu when sg is enabled and has a
        /// selected item. The listed gestures are ignored, and any SystemGesture value not listed
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private void Graph_StylusSystemGesture(object sender, StylusSystemGestureEventArgs e)
        {
            switch (e.SystemGesture)
            {
                case SystemGesture.RightTap:
                    if (sg.IsEnabled && sg.SelectedItem != null)
                        sg.ContextMenu.IsOpen = true;
                    break;
                case SystemGesture.None:
                case SystemGesture.Tap:
                case SystemGesture.TwoFingerTap:
                case SystemGesture.Drag:
                case SystemGesture.RightDrag:
                case SystemGesture.HoldEnter:
                case SystemGesture.HoldLeave:
                case SystemGesture.HoverEnter:
                case SystemGesture.HoverLeave:
                case SystemGesture.Flick:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void Graph_Drop(object sender, DragEventArgs e)
        {
            Extensions.SetDataId(this, true);
        }

        private static void ApplyPresetAdvanced(Preset preset)
        {
            OpenPresetWindow(preset).ShowDialog();
        }

        /// <summary>
        /// Does nothing without a current layer. Otherwise RefreshSynthesizer is posted at
        /// ApplicationIdle priority, so it runs later, after higher-priority dispatcher work, and
        /// each call queues its own refresh.
        /// </summary>
        internal void QueueSynthesizerRefresh()
        {
            if (GetCurrentLayer() == null)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(RefreshSynthesizer));
        }

        /// <summary>
        /// Ends the temporary pan started in Graph_MouseDown. Only when ko was set there is
        /// DropGraphMouseSecondPointerButton called, the pointer tool restored and ko cleared, so
        /// an ordinary mouse-up leaves the tool alone.
        /// </summary>
        private void Graph_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ko)
            {
                DropGraphMouseSecondPointerButton();
                sg.ActiveTool = MouseTool.PointerTool;
                ko = false;
            }
        }

        /// <summary>
        /// Ignored while sg.isManipulating is true. A middle-button press calls
        /// SetGraphMouseSecondPointerButton, sets ko and switches to the pan tool until
        /// Graph_MouseUp; any other press forces the pointer tool.
        /// </summary>
        private void Graph_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sg.isManipulating)
                return;
            if (e.MiddleButton == MouseButtonState.Pressed) //temporary panning tool
            {
                SetGraphMouseSecondPointerButton();
                ko = true;
                sg.ActiveTool = MouseTool.PanTool;
                return;
            }
            sg.ActiveTool = MouseTool.PointerTool;
        }

        private void SetPopTime(bool state)
        {
            // The as-cast yields null when the located service is not the concrete ToolService,
            // and the method then does nothing.
            var toolService =
                sg.ServiceLocator.GetService<IToolService>() as ToolService;
            if (toolService != null)
                toolService.IsMouseDown = state;
        }

        private void AddItem(LayerBase addLayer)
        {
            // Only logs a warning that names addLayer, once LayerSingle.Layers already holds more
            // than 512 entries, that is 513 or more.
            if (GlobalUI.mainWindow.LayerSingle.Layers.Count > 512)
                ReportLog("Node Count: " + Utils.GetLayerName(addLayer) + " - This amount of nodes may exceed your computer installed RAM, or may cause a crash. Continue with caution!");
        }

        private void UpdateMessage(string txt)
        {
            NotifyUser(txt);
        }

        private void UpdateReport(string txt)
        {
            ReportLog(txt);
        }

        /// <summary>
        /// This overload takes a layer and refreshes it instead of notifying the user.
        /// </summary>
        private void UpdateMessage(LayerBase argobject)
        {
            RefreshLayer(argobject);
        }

        /// <summary>
        /// Requires a current layer, else returns at once. The note editor runs modally; once it
        /// closes, the current layer goes to AddNoteSimplex and the data id is set, whether or not
        /// the dialog was confirmed.
        /// </summary>
        internal void OpenNote()
        {
            if (GetCurrentLayer() == null)
            {
                return;
            }

            var noteDialog = DialogHelper.NoteEditor();
            noteDialog.Owner = this;
            Extensions.SetNoteEditor(noteDialog, GetCurrentLayer());
            noteDialog.ShowDialog();
            AddNoteSimplex(GetCurrentLayer());

            Extensions.SetDataId(this, true);
        }

        /// <summary>
        /// When NodeVisual items are selected, count is their number and nodecount the number whose
        /// layer is not a GroupLayer. If any group is among them, only the non-group layers are
        /// refreshed and passed to OptimizeChain with true; otherwise every selected layer goes
        /// with its own export flag. Example: three selected nodes, one a group, give count 3 and
        /// nodecount 2, so two layers pass with true. The notification reports count, groups
        /// included. With no NodeVisual selected, the current layer is used instead.
        /// </summary>
        private void Delete()
        {
            if (sg.SelectedItems.Count(o => o is NodeVisual) > 0)
            {
                int nodecount = sg.SelectedItems.Where(o => o is NodeVisual).Select(node => Extensions.GetLayerFromShape(node as NodeVisual)).Count(layer => !(layer is GroupLayer));
                int count = sg.SelectedItems.Count(o => o is NodeVisual);
                NotifyUser(string.Format(Properties.Resources.VB_5_16, count));
                if (nodecount != count)
                {
                    foreach (var shape in sg.SelectedItems.Where(o => o is NodeVisual).Select(node => Extensions.GetLayerFromShape(node as NodeVisual)).Where(layer => !(layer is GroupLayer)))
                    {
                        RefreshLayer(shape);
                        BuildService.OptimizeChain(shape, true);
                    }
                }
                else
                {
                    foreach (var shape in sg.SelectedItems.Where(o => o is NodeVisual).Select(node => Extensions.GetLayerFromShape(node as NodeVisual)))
                    {
                        RefreshLayer(shape);
                        BuildService.OptimizeChain(shape, Extensions.IsExportEnabled(shape));
                    }
                }
            }
            else if (GetCurrentLayer() != null)
            {
                var shapeToDelete = GetCurrentLayer();
                // The message text depends on whether export is enabled for the layer, and both
                // formats receive the layer itself.
                NotifyUser(Extensions.IsExportEnabled(shapeToDelete)
                    ? string.Format(Properties.Resources.Simplex_Delete_Deleted, shapeToDelete)
                    : string.Format(Properties.Resources.VB_5_17, shapeToDelete), shapeToDelete);
                BuildService.OptimizeChain(shapeToDelete, Extensions.IsExportEnabled(shapeToDelete));
            }

            // Runs on every path, including when nothing is selected and there is no current
            // layer.
            se.UpdateComponents();
            Extensions.SetDataId(this, true);
        }

        /// <summary>
        /// Returns early for a null layer, for a disconnect notification, or while je is set. A
        /// frozen layer has its cache entry updated and the memory-level cache flushed first; a
        /// Synthesizer queues an idle refresh. Unless silent, the Builder invalidates the layer and
        /// everything downstream before inputs and outputs are updated.
        /// </summary>
        private void GraphOnNodeConnected(LayerBase layer, bool connected, bool silent)
        {
            if (layer == null || !connected || je)
                return;
            if (Extensions.IsFrozen(layer))
            {
                LayerCache.Update(layer, true);
                LayerCache.Flush(CacheLevel.Memory);
            }
            if (layer is Synthesizer)
                QueueSynthesizerRefresh();
            Extensions.ResetThumbnail(layer);
            if (!silent)
                GlobalUI.mainWindow.Builder.Invalidate(layer, BuildService.InvalidationMode.Downstream);
            UpdateInputs(layer);
            UpdateOutputs(layer);
            se.Refresh();
            Extensions.SetDataId(this, true);
        }

        /// <summary>
        /// Unlike the connect handler, there is no silent case: every disconnect invalidates
        /// downstream, refreshes the layer, notifies the user with its name and makes it the
        /// current layer.
        /// </summary>
        private void GraphOnNodeDisconnected(LayerBase layer)
        {
            if (layer == null)
                return;
            GlobalUI.mainWindow.Builder.Invalidate(layer, BuildService.InvalidationMode.Downstream);
            RefreshLayer(layer);
            NotifyUser(Utils.GetLayerName(layer) + Properties.Resources.Simplex_Disconnected);
            Extensions.SetCurrentLayer(this, layer);
            se.Refresh();
            Extensions.SetDataId(this, true);
        }

        /// <summary>
        /// The current layer is cleared first, so it stays null unless exactly one node with a
        /// layer is selected. With nothing selected, notes and properties are cleared and the
        /// splash shows when Manager.Layers is empty.
        /// </summary>
        private void Graph_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Extensions.SetCurrentLayer(this, null);
            var itemCount = sg.SelectedItems.Count();
            if (itemCount == 0)
            {
                AddNoteSimplex(null);
                qn.Text = Properties.Resources.Simplex_NoSelection;
                ClearProperties();
                if (GlobalUI.mainWindow.Manager.Layers.Count == 0)
                    Extensions.ShowSplash(this);
            }
            // Example: two selected items set sy, sw, sr and sv to disabled and sp, sq, so and su
            // to enabled, while st is disabled by the more-than-one branch below.
            sy.IsEnabled = itemCount < 2;
            sw.IsEnabled = itemCount == 1;
            sr.IsEnabled = itemCount == 1;
            sv.IsEnabled = itemCount == 1;
            if (itemCount > 1)
            {
                ClearProperties();
                st.IsEnabled = false;
            }
            sp.IsEnabled = itemCount > 0;
            sq.IsEnabled = itemCount > 0;
            so.IsEnabled = itemCount > 0;
            su.IsEnabled = itemCount > 0;

            // kn is set by HighlightChain and is not cleared here, so every later selection change
            // also resets the highlight opacity to 1.0.
            if (kn)
                SetHighlightOpacity(1.0);

            if (itemCount == 1)
            {
                var selected = sg.SelectedItem;
                var layerVisual = selected as NodeVisual;
                switch (layerVisual)
                {
                    case null:
                        {
                            // A lone selected connection gets manipulation enabled; any other item
                            // that is not a NodeVisual ends the handler.
                            if (!(selected is RadDiagramConnection c)) return;
                            c.IsManipulationEnabled = true;
                            break;
                        }

                    default:
                        {
                            var layer = Extensions.GetLayerFromShape(layerVisual);
                            // A node without a layer ends the handler, leaving the current layer
                            // null.
                            if (layer == null)
                                return;
                            Extensions.SetCurrentLayer(this, layer);
                            ShowLayerNotice(layer);
                            GraphSelectionHighlight(layer);
                            st.IsEnabled = Extensions.GetLayerMemberType(layer) != LayerMemberTypes.None;
                            if (Extensions.GetLayerMemberType(layer) == LayerMemberTypes.Warp)
                            {
                                // For Warp layers this replaces the status text that
                                // ShowLayerNotice may have set just before.
                                qn.Text = Properties.Resources.VB_5_18;
                            }
                            StoreCurrentLayerData();
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Skips when GlobalUI.currentLayer is null or is this same layer. A notification,
        /// dismissed after 5000 ms, is queued only when layer is not among the layers
        /// GetConnectedLayers returns for the current one.
        /// </summary>
        private void GraphSelectionHighlight(LayerBase layer)
        {
            if (GlobalUI.currentLayer == null || layer == GlobalUI.currentLayer)
                return;
            if (GetConnectedLayers(GlobalUI.currentLayer).All(l => l != layer))
            {
                Extensions.GetNotificationManager(this)
                    .CreateMessage()
                    .Accent((Brush)FindResource(Properties.Resources.Simplex_NotificationAccentKey))
                    .Background(Properties.Resources.Simplex_NotificationBackground)
                    .HasBadge(Properties.Resources.Simplex_NotificationBadge)
                    .HasMessage(Properties.Resources.Simplex_Highlight)
                    .Dismiss().WithDelay(5000)
                    .Queue();
            }
        }

        /// <summary>
        /// Acts only for layers where HasNotice(layer, true) holds and no overlay is active. The
        /// popup is rate-limited: it shows when kk is set or more than 5 minutes have passed since
        /// km. The kk case lasts 15000 ms and clears kk; otherwise it lasts 8000 ms. Example: a
        /// second layer with a notice, selected three minutes after the last popup, gets no popup
        /// but still gets the status text.
        /// </summary>
        private void ShowLayerNotice(LayerBase layer)
        {
            if (!Extensions.HasNotice(layer, true) || GlobalUI.activeOverlay != null)
                return;

            if (kk || DateTime.Now.Subtract(km).TotalMinutes > 5)
            {
                var button = new NotificationMessageButton(Properties.Resources.Simplex_LearnMore);
                button.Click += Btn_Click;
                var message = Extensions.GetNotificationManager(this)
                    .CreateMessage()
                    .Accent((Brush)FindResource(Properties.Resources.Simplex_NotificationAccentKey))
                    .Background(Properties.Resources.Simplex_NotificationBackground)
                    .HasBadge(Properties.Resources.Simplex_NotificationBadge)
                    .HasMessage(Properties.Resources.Simplex_LayerNotice)
                    .Dismiss().WithDelay(kk ? 15000 : 8000);
                message.AddButton(button);
                message.Queue();
                // km is reset only when a popup is actually queued, so the 5-minute window counts
                // from the last popup shown.
                km = DateTime.Now;
                if (kk)
                    kk = false;
            }

            qn.Text = Properties.Resources.Simplex_LayerNoticeStatus;
        }

        private static void Btn_Click(object sender, RoutedEventArgs e)
        {
            // Passes the resource string straight to Process.Start.
            Process.Start(Properties.Resources.Simplex_LearnMoreLink);
        }

        /// <summary>
        /// Everything is dimmed to 0.3 before the chosen direction is highlighted; a direction
        /// outside the three cases leaves the graph dimmed. Setting kn makes the next selection
        /// change restore full opacity.
        /// </summary>
        private void HighlightChain(NodeVisual node, HighlightDirection direction)
        {
            SetHighlightOpacity(0.3);
            switch (direction)
            {
                case HighlightDirection.Both:
                    HighlightUpstream(node);
                    HighlightDownstream(node);
                    break;
                case HighlightDirection.Upstream:
                    HighlightUpstream(node);
                    break;
                case HighlightDirection.Downstream:
                    HighlightDownstream(node);
                    break;
            }
            kn = true;
        }

        /// <summary>
        /// Scans sg.Items in order and returns the first NodeVisual whose layer compares equal to
        /// layer with ==, or null when none matches or layer is null.
        /// </summary>
        public NodeVisual GetShape(LayerBase layer)
        {
            if (layer == null)
            {
                return null;
            }

            return System.Linq.Enumerable.OfType<NodeVisual>((IEnumerable)sg.Items)
                .FirstOrDefault(x => Extensions.GetLayerFromShape(x) == layer);
        }

        private void GraphOnConnectionChanged(LayerBase argLayerBase)
        {
            UpdateComponents();
        }

        #region Recipe Controls

        /// <summary>
        /// Button states are updated before the members switch: true enters full members, false
        /// returns shrunk members.
        /// </summary>
        private void ToggleLayerButtons(LayerBase layer, bool value)
        {
            UpdateLayerButtons(layer);
            if (value)
            {
                EnterFullMembers();
                return;
            }
            ReturnShrunkMembers();
        }
        #endregion

        /// <summary>
        /// Renames a node's layer through RenameDialog and sets ky first. A confirmed entry is
        /// trimmed; a cancel keeps the current name, which then goes through the same path. A blank
        /// name clears the custom name. Otherwise the name and its GenerateTag value become the
        /// custom name and tag, and an export-enabled layer is offered a matching export name.
        /// </summary>
        private void OnLayerLayout(IShape shape)
        {
            try
            {
                ky = true;
                var layer = Extensions.GetLayerFromShape((NodeVisual)shape);
                var oldName = Utils.GetLayerName(layer);
                var dlg = new RenameDialog(Properties.Resources.Simplex_OnLayerLayout_Title + Utils.GetLayerName(layer),
                           Properties.Resources.Simplex_OnLayerLayout_Prompt, oldName, true, true, Properties.Resources.Simplex_OnLayerLayout_Hint)
                {
                    Owner = this
                };
                var wasDialogOkayed = dlg.ShowDialog() == true;
                var name = wasDialogOkayed ? dlg.NewName.Trim() : Utils.GetLayerName(layer);
                // Trim turns an all-space entry into an empty string, so both checks end here with
                // the custom name reset and the visual updated.
                if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(name))
                {
                    SetLayerLayoutCustomName(layer, null);
                    UpdateLayerVisualAppearance(layer);
                    return;
                }

                ReportLog(oldName + Properties.Resources.Simplex_OnLayerLayout_Notify + name);
                NotifyUser(oldName + Properties.Resources.Simplex_OnLayerLayout_Notify + name);

                SetLayerLayoutCustomName(layer, name);
                SetTag(layer, name.GenerateTag());

                if (Extensions.IsExportEnabled(layer))
                {
                    var dialog = new Ookii.Dialogs.Wpf.TaskDialog();
                    dialog.WindowTitle = Properties.Resources.Simplex_OnLayerLayout_ExportTitle;
                    dialog.Content = Properties.Resources.Simplex_OnLayerLayout_ExportContent + name + Properties.Resources.Simplex_OnLayerLayout_ExportContentEnd;
                    dialog.MainIcon = TaskDialogIcon.Information;
                    dialog.Buttons.Add(new TaskDialogButton(Properties.Resources.Simplex_OnLayerLayout_ExportButton + name + Properties.Resources.Simplex_OnLayerLayout_ExportButtonEnd));
                    dialog.Buttons.Add(new TaskDialogButton(ButtonType.Cancel));
                    dialog.Width = 200;
                    var result = dialog.ShowDialog(this);
                    // Only the custom export button proceeds; Cancel or closing the dialog keeps
                    // the existing export name.
                    if (result.ButtonType != ButtonType.Cancel && result.ButtonType != ButtonType.Close)
                    {
                        // The export name passes through GetSafeFileName, while the custom name
                        // keeps the text as typed.
                        Extensions.SetExportName(layer, BuildService.GetSafeFileName(name));
                    }
                }

                UpdateLayerVisualAppearance(layer);
            }
            catch (Exception ex)
            {
                // On any failure the layer is looked up again from shape, its custom name removed
                // and its visual updated; this is the only path in this method that sets the data
                // id.
                log.Error(ex);
                var layer = Extensions.GetLayerFromShape((NodeVisual)shape);
                SetLayerLayoutCustomName(layer, null);
                UpdateLayerVisualAppearance(layer);
                Extensions.SetDataId(this, true);
            }
        }

        #region Nesting Events

        /// <summary>
        /// The four handlers are detached first, so recreating each connection does not run the
        /// connect, disconnect, added or deleted logic; they are reattached after the dispatcher
        /// block ends, and ApplyGraphFinishLoadCommand runs last.
        /// </summary>
        private void RefreshGraph()
        {
            sg.NodeAdded -= Graph_NodeAdded;
            sg.NodeConnected -= GraphOnNodeConnected;
            sg.NodeDisconnected -= GraphOnNodeDisconnected;
            sg.ConnectionDeleted -= GraphOnConnectionDeleted;

            using (Dispatcher.DisableProcessing())
            {
                // Clears isBuildingGraph on every NodeVisual where it is still set.
                foreach (var item in sg.Items.Where(o => o is NodeVisual).Where(o => (o as NodeVisual).isBuildingGraph))
                {
                    (item as NodeVisual).isBuildingGraph = false;
                }

                // The connections are copied into a list first, so the loop walks a fixed snapshot
                // while CreateConnection runs.
                var connections = new List<RadDiagramConnection>();
                connections.AddRange(sg.Items.Where(o => o is RadDiagramConnection).Select(o => o as RadDiagramConnection));
                foreach (var connection in connections)
                {
                    // CreateConnection(true) takes only a flag, so each connection's ports and
                    // shapes are staged in these four fields, which are set again before every
                    // call.
                    sg._toPort = connection.TargetConnectorPosition;
                    sg._fromPort = connection.SourceConnectorPosition;
                    sg._toShape = connection.Target;
                    sg._fromShape = connection.Source;
                    sg.CreateConnection(true);
                }

                connections.Clear();
                // Runs inside the block, while dispatcher processing is still disabled.
                UpdateRenderSources(true);
            }

            sg.NodeAdded += Graph_NodeAdded;
            sg.NodeConnected += GraphOnNodeConnected;
            sg.NodeDisconnected += GraphOnNodeDisconnected;
            sg.ConnectionDeleted += GraphOnConnectionDeleted;
            sg.ApplyGraphFinishLoadCommand();
        }
        #endregion
    }
}
