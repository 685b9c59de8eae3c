/*
 * Builds the node context menu for the graph and handles its item clicks. GenerateContextMenus
 * creates every fixed item once, keeps each in a field and wires its Click handler.
 * UpdatePresetMenu, ConvertToPortal and ConvertFromPortal later add items that depend on the
 * selected node, and they record that node in the shared fields current and currentLayer.
 * MnuCreatePreset_Click and Mi_ConvertToPortalClick read those fields, so the matching builder
 * must run before the click. Each handler gets the LayerBase from the selected NodeVisual through
 * GetLayer, then either changes the layer directly or hands it to an OnRequest call. Any exception
 * is passed to Error together with the handler's local values and then rethrown.
 */
using Gaea.Components;
using Gaea.Components.Wizards;
using Gaea.Engine.Analysis;
using Gaea.Engine.Analysis.Constraints;
using Gaea.Engine.Core.Curve;
using Gaea.Engine.Core.Groups;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Shaders;
using Gaea.Engine.Messaging.Messages;
using Gaea.Engine.Utility;
using Gaea.Layers.Logic;
using Gaea.Plugins.GraphNodes;
using Gaea.Props;
using Gaea.Services;
using Gaea.Services.Logging;
using Gaea.Services.Notifications;
using Gaea.Services.Preset;
using Gaea.UI.Extensions;
using Gaea.UI.Graph.Internal;
using Gaea.Utility;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;

namespace Gaea.UI.Graph
{
    public partial class GraphBase : RadDiagram
    {
       

        #region Context Menu Handling

        /// <summary>
        /// Generate the context menu for modifying nodes
        /// </summary>
        private void GenerateContextMenus()
        {
            // Any failure while building is passed to Error and rethrown, so the caller still sees
            // it and does not go on with a half-built menu unaware.
            try
            {
                // A fresh menu replaces any earlier one, and every item field below is reassigned.
                // The order of the Items.Add calls is the order in which the items appear on
                // screen.
                ctxProperties = new ContextMenu();

                // Both portal items start collapsed, and this method attaches no Click handler to
                // either of them.
                mnuPortalConnectTo = new MenuItem() { Header = "Connect to", Visibility = Visibility.Collapsed };
                ctxProperties.Items.Add(mnuPortalConnectTo);
                mnuDisconnectPortal = new MenuItem() { Header = "Disconnect", Visibility = Visibility.Collapsed };
                ctxProperties.Items.Add(mnuDisconnectPortal);

                // In WPF an underscore in a Header marks the access-key letter. InputGestureText
                // only shows the shortcut text and does not bind the key.
                mnuRename = new MenuItem() { Header = "R_ename", InputGestureText = "F2" };
                mnuRename.Click += MnuRename_Click;
                ctxProperties.Items.Add(mnuRename);

                mnuDuplicate = new MenuItem() { Header = "_Duplicate", InputGestureText = "Ctrl + D" };
                mnuDuplicate.Click += MnuDuplicate_Click;
                ctxProperties.Items.Add(mnuDuplicate);

                mnuRefresh = new MenuItem() { Header = "Refresh", InputGestureText = "F5" };
                mnuRefresh.Click += MnuRefresh_Click;
                ctxProperties.Items.Add(mnuRefresh);

                // The three checkable children route to ChangeDisplayMode with Inherit, Terrain
                // and Mask. Nothing here unchecks the other two when one of them is clicked.
                mnuDisplay = new MenuItem() { Header = "Show _as", InputGestureText = "T" };
                mnuDisplayD = new MenuItem() { Header = "Default", IsCheckable = true };
                mnuDisplayT = new MenuItem() { Header = "Terrain", IsCheckable = true };
                mnuDisplayM = new MenuItem() { Header = "Mask", IsCheckable = true };
                mnuDisplay.Items.Add(mnuDisplayD);
                mnuDisplay.Items.Add(mnuDisplayT);
                mnuDisplay.Items.Add(mnuDisplayM);
                mnuDisplayD.Click += MnuDisplayD_Click;
                mnuDisplayT.Click += MnuDisplayT_Click;
                mnuDisplayM.Click += MnuDisplayM_Click;
                ctxProperties.Items.Add(mnuDisplay);

                // Separators are kept in fields just like the menu items.
                sepDisplay = new Separator();
                ctxProperties.Items.Add(sepDisplay);

                mnuBypass = new MenuItem() { Header = "_Bypass", IsCheckable = true, InputGestureText = "B" };
                mnuBypass.Click += MnuBypass_Click;
                ctxProperties.Items.Add(mnuBypass);

                // FindResource throws if the key is missing. The "as" cast yields null if the
                // resource is not a SolidColorBrush.
                mnuPin = new MenuItem()
                {
                    Header = "_Pin",
                    IsCheckable = true,
                    InputGestureText = "F",
                    BorderBrush = FindResource("ui-teal1") as SolidColorBrush,
                    Icon = "\uE236",

                };
                // Every coloured item, both here and in the portal builders, passes its
                // BorderBrush to GlobalUI.FreezeBrush right after it is built.
                GlobalUI.FreezeBrush(mnuPin.BorderBrush);
                mnuPin.Click += MnuPin_Click;
                ctxProperties.Items.Add(mnuPin);
                // Unlike Pin, this item is not checkable. Its handler passes true as the second
                // argument to OnRequestPinNode.
                mnuPinColor = new MenuItem()
                {
                    Header = "Pin as Underlay",
                    InputGestureText = "G",
                    BorderBrush = FindResource("ui-purple") as SolidColorBrush,
                    Icon = "\uE236",
                };
                GlobalUI.FreezeBrush(mnuPinColor.BorderBrush);
                mnuPinColor.Click += MnuPinColor_Click;
                ctxProperties.Items.Add(mnuPinColor);
                // The underscore makes M the access key. F3 is display text only.
                mnuSave = new MenuItem() { Header = "_Mark for Export", IsCheckable = true, InputGestureText = "F3" };
                mnuSave.Click += MnuSave_Click;
                ctxProperties.Items.Add(mnuSave);

                // Clicking this item flips the layer's Fave flag rather than setting it from
                // IsChecked.
                mnuFave = new MenuItem() { Header = "Mark as favorite", IsCheckable = true, InputGestureText = "Ctrl + F2" };
                mnuFave.Click += MnuFave_Click;
                ctxProperties.Items.Add(mnuFave);

                // Checkable like Bypass and Pin. Its handler only checks that something is
                // selected and then calls OnRequestCollapseNode.
                mnuCollapse = new MenuItem() { Header = "Collapse", IsCheckable = true, InputGestureText = "F11" };
                mnuCollapse.Click += MnuCollapse_Click;
                ctxProperties.Items.Add(mnuCollapse);


                // Renames every selected node after the layer feeding its Input port; see
                // MnuGetName_Click.
                mnuGetName = new MenuItem() { Header = "Get name from parent" };
                mnuGetName.Click += MnuGetName_Click;
                ctxProperties.Items.Add(mnuGetName);

                mnuNote = new MenuItem() { Header = "Note..." };
                mnuNote.Click += MnuNote_Click;
                ctxProperties.Items.Add(mnuNote);

                mnuReplaceNode = new MenuItem() { Header = "Replace Node" };
                mnuReplaceNode.Click += MnuReplaceNode_Click;
                ctxProperties.Items.Add(mnuReplaceNode);

                sepSave = new Separator();
                ctxProperties.Items.Add(sepSave);
                // Bake hands the selected layer to OnRequestBakeNode.
                mnuBake = new MenuItem() { Header = "Bake" };
                mnuBake.Click += MnuBake_Click;
                ctxProperties.Items.Add(mnuBake);

                mnuDelete = new MenuItem() { Header = "Dele_te", InputGestureText = "Del" };
                mnuDelete.Click += MnuDelete_Click;
                ctxProperties.Items.Add(mnuDelete);

                sepDelete = new Separator();
                ctxProperties.Items.Add(sepDelete);

                // The copy and paste items start collapsed. In their lambdas the parameter named _
                // is the RoutedEventArgs, and it is forwarded to Error.
                mnuCopySettings = new MenuItem() { Header = "Copy Settings", Visibility = Visibility.Collapsed };
                mnuCopySettings.Click += (c, _) =>
                {
                    try
                    {
                        OnRequestCopyNodeSettings();
                    }
                    catch (Exception ez)
                    {
                        Error(ez, c, _);
                        throw;
                    }
                };
                mnuPasteSettings = new MenuItem() { Header = "Paste Settings", Visibility = Visibility.Collapsed };
                mnuPasteSettings.Click += (c, _) =>
                {
                    try
                    {
                        OnRequestPasteNodeSettings();
                    }
                    catch (Exception ez)
                    {
                        Error(ez, c, _);
                        throw;
                    }
                };
                ctxProperties.Items.Add(mnuCopySettings);
                ctxProperties.Items.Add(mnuPasteSettings);
                sepCopyNodeSettings = new Separator();
                ctxProperties.Items.Add(sepCopyNodeSettings);

                // The Preset submenu is left empty here. UpdatePresetMenu clears and fills it each
                // time it runs.
                mnuPreset = new MenuItem() { Header = "_Preset" };
                ctxProperties.Items.Add(mnuPreset);
            }
            catch (Exception e)
            {
                Error(e);
                throw;
            }
        }

        private void MnuReplaceNode_Click(object sender, RoutedEventArgs e)
        {
            // As in the other handlers, the local is declared before the try so the catch block
            // can report it to Error.
            LayerBase replacingLayer = null;
            try
            {
                // Only the single SelectedItem is handled. The code assumes it is a NodeVisual.
                if (SelectedItem == null) return;

                replacingLayer = (SelectedItem as NodeVisual).GetLayer();
                OnRequestReplaceNode(replacingLayer);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, replacingLayer);
                throw;
            }
        }

        private void MnuCollapse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only checks that a selection exists. OnRequestCollapseNode receives no layer.
                if (SelectedItem == null) return;

                OnRequestCollapseNode();
            }
            catch (Exception ez)
            {
                Error(ez, sender, e);
                throw;
            }
        }

        private void MnuFave_Click(object sender, RoutedEventArgs e)
        {
            LayerBase layer = null;
            try
            {
                if (SelectedItem == null) return;

                layer = (SelectedItem as NodeVisual).GetLayer();
                // This toggles the flag. When a layer is unmarked, its FaveIndex is left
                // unchanged.
                layer.Fave = !layer.Fave;
                // DefaultIfEmpty(0) gives index 1 when LayerList is empty, where Max would
                // otherwise throw on an empty sequence.
                if (layer.Fave)
                {
                    // The new index is the largest existing FaveIndex plus one. For example, with
                    // existing indices 1 and 2 the new one is 3. This keeps the newest favourite
                    // above all earlier ones.
                    layer.FaveIndex = engine.Analyzer.LayerList.Select(lx => lx.FaveIndex).DefaultIfEmpty(0).Max() + 1;
                }

            }
            catch (Exception ez)
            {
                Error(ez, sender, e, layer);
                throw;
            }
        }

        /// <summary>
        /// Request a new node interjected between the selected node and its output
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MnuNewNode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The pending source node, the port "Output" and the interject flag are stored in
                // fields before _ctxCreate is opened, so they are already set when an item in that
                // menu is chosen.
                interjectNode = true;
                _fromShape = SelectedItem as NodeVisual;
                _fromPort = "Output";
                _ctxCreate.IsOpen = true;
            }
            catch (Exception ez)
            {
                Error(ez, sender, e);
                throw;
            }
        }

        private void MnuGetName_Click(object sender, RoutedEventArgs e)
        {
            NodeVisual nv = null;
            LayerBase layer = null;
            string ln = null;
            string nn = null;
            try
            {
                // Works on every selected item. Items that are not NodeVisual, such as
                // connections, are skipped.
                foreach (var selectedShape in SelectedItems)
                {
                    nv = selectedShape as NodeVisual;
                    if (nv != null)
                    {
                        layer = nv.GetLayer();
                        Port p = layer.Ports.O("Input");
                        // A node is renamed only if its "Input" port exists and has at least one
                        // connection. Other nodes keep their names.
                        if (p != null && p.ConnectedLayers.Any())
                        {
                            // Only the first connected layer is used. It is looked up by Id in
                            // engine.Terrain.Layers, and First throws if no layer has that Id.
                            ln = engine.Terrain.Layers.First(lx => lx.Id == p.ConnectedLayers.FirstOrDefault().Layer).DisplayName;
                            // For example, parent "Mountain 2" and node "Erosion" give
                            // "Mountain2_Erosion". Running it again gives
                            // "Mountain2_Mountain2_Erosion". The same value also becomes the
                            // FileName.
                            layer.DisplayName = nn = (ln + "_" + layer.DisplayName).Replace(" ", "");
                            layer.FileName = nn;
                        }
                    }
                }
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, nv, layer, ln, nn);
                throw;
            }
        }

        private void MnuBake_Click(object sender, RoutedEventArgs e)
        {
            LayerBase layer = null;
            try
            {
                // Uses the single SelectedItem, like Replace Node and Pin as Underlay.
                if (SelectedItem == null) return;

                layer = (SelectedItem as NodeVisual).GetLayer();
                OnRequestBakeNode(layer);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, layer);
                throw;
            }
        }

        private void MnuNote_Click(object sender, RoutedEventArgs e)
        {
            // AddNote is reached through the hosting window, found with Window.GetWindow, rather
            // than through the graph.
            try
            {
                (Window.GetWindow(this) as MainWindow).AddNote();
            }
            catch (Exception ez)
            {
                Error(ez, sender, e);
                throw;
            }
        }

        private void ChangeDisplayMode(DisplayFormat mode)
        {
            NodeVisual nv = null;
            try
            {
                // Applies the mode to each selected NodeVisual. Project.ProcessLayer and then
                // MainWindow.Preview run once per node, not once for the whole batch.
                foreach (var selectedShape in SelectedItems)
                {
                    nv = selectedShape as NodeVisual;
                    if (nv != null)
                    {
                        LayerBase layer = nv.GetLayer();
                        // The override is set before ProcessLayer so that the processing sees the
                        // new mode.
                        layer.DisplayOverride = mode;
                        Project.ProcessLayer(layer);
                        (Window.GetWindow(this) as MainWindow).Preview();
                    }
                }
            }
            catch (Exception ez)
            {
                // Reports the requested mode and the last node visited, which is the one that
                // failed if the loop threw.
                Error(ez, mode, nv);
                throw;
            }
        }

        private void MnuDisplayM_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ChangeDisplayMode(DisplayFormat.Mask);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e);
                throw;
            }
        }

        private void MnuDisplayT_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ChangeDisplayMode(DisplayFormat.Terrain);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e);
                throw;
            }
        }

        private void MnuDisplayD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "Default" item maps to DisplayFormat.Inherit, not to a separate default
                // format.
                ChangeDisplayMode(DisplayFormat.Inherit);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e);
                throw;
            }
        }

        private void UpdatePresetMenu()
        {
            MenuItem createItem = null, importItem = null;
            NodeVisual nv = null;
            int count = 0;
            IEnumerator<Preset> enumerator = null;
            Preset p = null;
            MenuItem item = null;
            try
            {
                // Create Preset and Import Presets are rebuilt every time. With nothing selected
                // the method returns after adding them, so the submenu holds only these two items.
                mnuPreset.Visibility = Visibility.Visible;
                mnuPreset.Items.Clear();
                createItem = new MenuItem() { Header = "Create Preset" };
                createItem.Click += MnuCreatePreset_Click;
                mnuPreset.Items.Add(createItem);

                importItem = new MenuItem() { Header = "Import Presets" };
                importItem.Click += MnuImportPreset_Click;
                mnuPreset.Items.Add(importItem);
                if (SelectedItem == null) return;

                nv = SelectedItem as NodeVisual;
                // Sets the shared currentLayer field, which MnuCreatePreset_Click later uses as
                // the source of the new preset.
                currentLayer = nv.GetLayer();
                // Presets are looked up by the layer's Name, and the same name is stored as
                // ApplicableType when a preset is created.
                var presetList = PresetService.GetPresetsByType(currentLayer.Name);
                // The separator is added whenever the list has at least one entry, before any
                // default entries are filtered out.
                if (presetList.Count >= 1)
                {
                    mnuPreset.Items.Add(new Separator());
                }

                // count numbers only the presets that are actually shown, starting at 1.
                count = 1;

                enumerator = presetList.Where(pr => pr.Name != "_default").GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        p = enumerator.Current;
                        // "_default" was already removed by the Where clause. This check also
                        // drops "default" and "_default" in any letter case.
                        if (p.Name.ToLower() != "default" && p.Name.ToLower() != "_default")
                        {
                            // The first nine shown presets get "_1 - Name" through "_9 - Name", so
                            // digits 1 to 9 act as access keys. From the tenth on, only the name
                            // is shown, with left padding 16 instead of 2. With 12 presets, items
                            // 10, 11 and 12 are plain names.
                            item = new MenuItem
                            {
                                Header = $"{ (count < 10 ? $"_{count} - {p.Name}" : p.Name)}",
                                Tag = p.Name,
                                ToolTip = p.Description,
                                Padding = count < 10 ? new Thickness(2, 0, 2, 0) : new Thickness(16, 0, 2, 0)
                            };
                            // Tag holds the preset name, and ApplyPreset_Click reads it back to
                            // look up the preset.
                            item.Click += ApplyPreset_Click;

                            mnuPreset.Items.Add(item);
                            count++;
                        }
                    }
                }
                finally { enumerator?.Dispose(); }
            }
            catch (Exception e)
            {
                Error(e, createItem, importItem, nv, count, enumerator, p, item);
                throw;
            }
        }

        /// <summary>
        /// Static because it reads no instance state. It uses only the dialog, Prefs and
        /// PresetService.
        /// </summary>
        private static void MnuImportPreset_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = null;
            bool? result = null;
            bool resultUnwrap = false;
            try
            {
                ofd = new OpenFileDialog()
                {
                    Title = "Import Presets...",
                    Filter = "Gaea Presets (*.gpr)|*.gpr",
                    AddExtension = true,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    Multiselect = true,
                    InitialDirectory = Prefs.GetString("ImportPresets")
                };
                // Several .gpr files can be chosen. The starting folder comes from the
                // "ImportPresets" preference.
                result = ofd.ShowDialog();
                resultUnwrap = false;
                // Only an explicit false, which means the dialog was cancelled, stops here. Any
                // other result goes on to import ofd.FileNames.
                if (result == resultUnwrap)
                {
                    return;
                }

                PresetService.ImportPresets(ofd.FileNames, true);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, ofd, result, resultUnwrap);
                throw;
            }
        }

        private void MnuCreatePreset_Click(object sender, RoutedEventArgs e)
        {
            Preset p = null;
            try
            {
                // Builds the preset from currentLayer as recorded by the last UpdatePresetMenu
                // call, that is, the node selected when the Preset submenu was built. The
                // parameters are taken through Clone.
                p = new Preset
                {
                    Paramaters = currentLayer.Parameters.Clone() as ParamList,
                    ApplicableType = currentLayer.Name
                };
                // Saving is left to whatever is subscribed to Save.
                Save.Invoke(p);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, p);
                throw;
            }
        }

        private void ApplyPreset_Click(object sender, RoutedEventArgs e)
        {
            string s = null;
            IEnumerator<LayerBase> enumerator = null;
            LayerBase layer = null;
            try
            {
                // The Tag is the preset name set in UpdatePresetMenu.
                s = ((MenuItem)sender).Tag.ToString();
                // The comparison is case-sensitive, so only the exact name "Default" is ignored.
                if (s == "Default")
                {
                    return;
                }
                // Uses an exact runtime type check with GetType(), so only items whose type is
                // exactly NodeVisual are included, not subclasses of it.
                enumerator = SelectedItems
                    .Where(p => p.GetType() == typeof(NodeVisual))
                    .Select(nv => (nv as NodeVisual).GetLayer()).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        layer = enumerator.Current;
                        // The preset is looked up by name again for each layer and passed with
                        // that layer to LayersModified. The layer is taken out of bypass only
                        // after that event has run.
                        LayersModified?.Invoke(PresetService.GetPresetByName(s), layer);
                        layer.IsBypassed = false;
                    }
                }
                finally { enumerator?.Dispose(); }
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, s, enumerator, layer);
                throw;
            }
        }

        /// <summary>
        /// ctx is passed by ref, but the method only adds to its Items and never reassigns it.
        /// </summary>
        private void ConvertToPortal(ref ContextMenu ctx)
        {
            IEnumerable<Port> outputs = null;
            IEnumerator<Port> enumerator = null;
            Port port = null;
            MenuItem mi = null;
            Exception inner = null;
            try
            {
                if (SelectedItem == null) return;

                // Sets the shared fields current and currentLayer. Mi_ConvertToPortalClick later
                // reads current to find the node.
                current = SelectedItem as NodeVisual;
                currentLayer = current.GetLayer();
                // ToList lets the outputs be enumerated twice without re-running the query: once
                // by Any and once by the loop.
                outputs = currentLayer.Ports.Where(p => p.PortType == PortType.Output).ToList();

                // The header and items appear only if at least one output port is not publishing
                // yet. There is one item per such port.
                if (outputs.Any(p => p.IsPublishing == false))
                {
                    ctx.Items.AddHeader("Convert to portal", false);
                    enumerator = outputs.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            port = enumerator.Current;
                            // A failure on one port is logged and the loop moves on to the next
                            // port. The last such exception is kept and passed to Error if the
                            // outer block fails.
                            try
                            {
                                if (port.IsPublishing) continue;

                                // The Header is the port name, and Mi_ConvertToPortalClick finds
                                // the port by this text.
                                mi = new MenuItem()
                                {
                                    Header = port.Name,
                                    Icon = "⨭",
                                    BorderBrush = FindResource("ui-green") as SolidColorBrush,
                                };
                                GlobalUI.FreezeBrush(mi.BorderBrush);
                                mi.Click += Mi_ConvertToPortalClick;
                                ctx.Items.Add(mi);
                            }
                            catch (Exception inner2)
                            {
                                inner = inner2;
                                log.Error(inner.ToString);
                            }
                        }
                    }
                    finally { enumerator?.Dispose(); }
                }
            }
            catch (Exception e)
            {
                Error(e, ctx, outputs, enumerator, port, mi, inner);
                throw;
            }
        }

        private void ConvertFromPortal(ref ContextMenu ctx)
        {
            List<Port>.Enumerator enumerator = default;
            Port port = null;
            MenuItem mi = null;
            Exception inner = null;
            try
            {
                if (SelectedItem == null) return;

                current = SelectedItem as NodeVisual;
                currentLayer = current.GetLayer();
                // The header is added only when at least one port is publishing. The loop below
                // still walks every port and skips those that are not publishing.
                if (currentLayer.Ports.Any(p => p.IsPublishing))
                {
                    ctx.Items.AddHeader("Revert from portal", false);
                }

                // The cast requires Ports to be a List<Port> at runtime. Its struct enumerator is
                // disposed in the finally block.
                enumerator = ((List<Port>)currentLayer.Ports).GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        port = enumerator.Current;
                        try
                        {
                            if (!port.IsPublishing) continue;

                            // The Tag pairs the layer Id with the port name, so the click handler
                            // does not depend on what is selected later.
                            mi = new MenuItem()
                            {
                                Header = port.Name,
                                Tag = new KeyValuePair<string, string>(currentLayer.Id, port.Name),
                                Icon = "⨵",
                                BorderBrush = FindResource("ui-red") as SolidColorBrush,
                            };
                            GlobalUI.FreezeBrush(mi.BorderBrush);
                            mi.Click += Mi_ConvertFromPortalClick;
                            ctx.Items.Add(mi);
                        }
                        catch (Exception inner2)
                        {
                            inner = inner2;
                            log.Error(inner.ToString);
                        }
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }
            }
            catch (Exception e)
            {
                Error(e, ctx, enumerator, port, mi, inner);
                throw;
            }
        }

        private void Mi_ConvertFromPortalClick(object sender, RoutedEventArgs e)
        {
            KeyValuePair<string, string> l = default;
            LayerBase portalLayer = null;
            try
            {
                // Reads back the Id and port name stored by ConvertFromPortal, finds the layer by
                // that Id, and passes the layer and its port to ConvertPortalToConnection.
                l = ((KeyValuePair<string, string>)(sender as FrameworkElement).Tag);
                portalLayer = engine.Terrain.GetLayerById(l.Key);

                ConvertPortalToConnection(portalLayer, portalLayer.Ports.O(l.Value));
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, l, portalLayer);
                throw;
            }
        }

        private void Mi_ConvertToPortalClick(object sender, RoutedEventArgs e)
        {
            bool inverseUnwrap = false;
            LayerBase currentLayer = null;
            Port currentPort = null;
            List<IConnection> conns = null;
            NodeVisual nv = null, shapeHost = null;
            Point? np = null;
            try
            {
                // current is the node recorded by ConvertToPortal when the menu was built.
                if (current == null) return;

                // Holding either Ctrl key switches the no-connection case from marking the port as
                // publishing to inserting a new Chokepoint node.
                inverseUnwrap = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                // The menu item's Header is the port name. The local currentLayer shadows the
                // field of the same name.
                string p = (sender as MenuItem).Header.ToString();
                currentLayer = current.GetLayer();
                currentPort = currentLayer.Ports.O(p);
                // Find outgoing connection(s) attached to this port                
                conns = current.OutgoingLinks.Where( ixc => ((IGConnection)ixc).SourcePort == p).ToList();
                if (conns.Any() == false)/// If there are no connections we do not need to create a portal
                {
                    // Without Ctrl, an unconnected port simply becomes publishing and gets an undo
                    // entry.
                    if (!inverseUnwrap)
                    {
                        if (currentPort.PortalState != PortalState.Publishing) /// Just in case
                            currentPort.PortalState = PortalState.Publishing;

                        OnRequestUndoEntry($"{currentPort.Name} converted to portal");
                        return;
                    }

                    // With Ctrl, a new Chokepoint is created and added with no position, given the
                    // current graph index and reinitialised before it is configured.
                    var connectingShape = CreateNewNode(Activator.CreateInstance(typeof(Chokepoint)) as LayerBase, true, false);
                    np = null;
                    shapeHost = base.AddShape(connectingShape, np, false) as NodeVisual;
                    AttachedProperties.SetGraphIndex(shapeHost, GlobalUI.GraphIndex);
                    shapeHost.Reinitialize(true);

                    nv = GetNodeVisual(currentLayer);

                    var newLayer = shapeHost.GetLayer();
                    // The new node is collapsed and named after the source. For example, layer
                    // "Erosion" and port "Flow" give "Erosion-Flow".
                    newLayer.Collapsed = true;
                    newLayer.DisplayName = $"{currentLayer.DisplayName}-{currentPort.Name}";
                    // The new node is placed to the right of the source at the same Y. For
                    // example, X 100, NodeDistance 250 and factor 1 put it at X 350.
                    shapeHost.Position = new Point(nv.Position.X + NodeDistance * GlobalUI.Settings.InterfaceSettings.nodePlacement.horizontalFactor, nv.Position.Y);

                    // These four fields are set just before CreateConnection, which takes no shape
                    // or port arguments, and they link the chosen port to the Chokepoint's Input.
                    _fromShape = nv;
                    _toShape = shapeHost;
                    _fromPort = currentPort.Name;
                    _toPort = "Input";
                    CreateConnection(false, true, false, -1, false, false, false, false);
                    var newOutput = newLayer.Ports.O("Output");
                    // Here it is the Chokepoint's Output that becomes publishing, not the original
                    // port. This branch adds no undo entry.
                    newOutput.PortalState = PortalState.Publishing;

                    return;
                }


                // When the port has outgoing links, each one is removed through
                // MainWindow.DeleteConnectionEx with false, followed by a single undo entry.
                foreach (IConnection conn in conns)
                {
                    (Window.GetWindow(this) as MainWindow).DeleteConnectionEx(conn, false);
                }
                OnRequestUndoEntry("Connection converted to portal");
            }

            catch (Exception ez)
            {
                Error(ez, 
                    sender,
                    e,
                    inverseUnwrap,
                    currentLayer,
                    currentPort, 
                    conns,
                    shapeHost,
                    nv,
                    np
                    );

                
                throw;
            }
        }

        #endregion Context menu handling

        #region Other Menu Handling

        private void MnuPinColor_Click(object sender, RoutedEventArgs e)
        {
            LayerBase layer = null;
            try
            {
                // Same single-selection pattern as Bake. The true argument is the difference from
                // an ordinary pin request.
                if (SelectedItem == null) return;

                layer = (SelectedItem as NodeVisual).GetLayer();
                OnRequestPinNode(layer, true);
            }
            catch (Exception ez)
            {
                Error(ez, sender, e, layer);
                throw;
            }
        }
        #endregion
    }
}
