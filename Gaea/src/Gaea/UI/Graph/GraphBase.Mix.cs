/*
 * Builds two node-editing actions on the graph canvas and a preset picker. InterjectNode places a
 * dropped node near an existing node and wires it into that node's current downstream layers.
 * PreparePresetMenu fills and opens the shared preset context menu when a Ctrl key is held.
 * MultiMix creates a Combine or MultiCombine node and feeds it from the selection or from one
 * node's output ports. All wiring goes through the shared _fromShape, _fromPort, _toShape and
 * _toPort fields, which must be set before each CreateConnection call.
 */
using Gaea.Engine.Core.Node;
using Gaea.Layers.LookDev;
using Gaea.Layers.Utility;
using Gaea.UI.Graph.Internal;
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using Gaea.Services.Preset;
using Gaea.Engine.Core.Layer;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Gaea.UI.Graph;

public partial class GraphBase
{
    #region Methods


    /// <summary>
    /// Adds the selected node to the existing node
    /// </summary>
    private void InterjectNode(NodeVisual nxExistingNode, NodeVisual nvDroppedNode)
    {
        // Takes the layers currently fed by the existing node's outputs, minus the dropped node
        // itself, so the dropped node is never connected to itself.
        var allExisting = nxExistingNode.GetLayer().GetOutputDependents().Where(l =>
            l.Id != nvDroppedNode.GetLayer().Id).ToList();
        var layer = nvDroppedNode.GetLayer();

        foreach (var dependent in allExisting)
        {
            if (dependent.Id == nvDroppedNode.GetLayer().Id) continue;
            var dnv = GetNodeVisual(dependent);

            // Only the first dependent and the first far-off later dependent affect placement; the
            // loop stops at that far-off dependent.
            var nodeDist = GlobalUI.Instance.nodePlacement.nodeWidth;
            if (allExisting.IndexOf(dependent) == 0)
            {
                // With a single dependent the dropped node keeps its X and only drops one row
                // (nodeHeight times verticalFactor) below the existing node; with several it is
                // also aligned to the existing node's X.
                var newX = allExisting.Count <= 1 ? nvDroppedNode.Position.X : nxExistingNode.Position.X;
                var newY = nxExistingNode.Position.Y + GlobalUI.Instance.nodePlacement.nodeHeight *
                           GlobalUI.Instance.nodePlacement.verticalFactor;
                nvDroppedNode.Position = new Point(newX, newY);
            }
            else
            {
                // A later dependent more than one node width away from the column just right of
                // the existing node moves the dropped node back onto the existing node's row. For
                // example, existing X 100 and width 200 give 300, so a dependent at X 550 triggers
                // it.
                var distance = nxExistingNode.Position.X + nodeDist;
                if (Math.Abs(distance - dnv.Position.X) > nodeDist)
                {
                    nvDroppedNode.Position = new Point(nvDroppedNode.Position.X, nxExistingNode.Position.Y);
                    break;
                }
            }
        }
        // The dropped layer stays locked while all its new outgoing connections are made and is
        // unlocked afterwards.
        layer.IsLocked = true;
        foreach (var dependent in allExisting.Where(l=>l.Id!=layer.Id))
        {
            GetNodeVisual(dependent);

            _fromShape = nvDroppedNode;
            _fromPort = "Output";
            _toShape = GetNodeVisual(dependent);
            // The target port is the dependent's first input-type port, so First throws if a
            // dependent has no input port.
            _toPort = dependent.Ports.First(p => p.PortType == PortType.Input).Name;
            
            // Connects the dropped node's "Output" to each former dependent; the sixth argument is
            // true only when the dropped layer is named "Chokepoint".
            CreateConnection(false, true, true, -1, false, layer.Name == "Chokepoint", false, false);
        }
        layer.IsLocked = false;
    }

    private void PreparePresetMenu(NodeVisual nv)
    {
        // Does nothing unless either Ctrl key is held down.
        if (Keyboard.IsKeyUp(Key.RightCtrl) && Keyboard.IsKeyUp(Key.LeftCtrl)) return;
        nv.IsBypassed = true;
        // Presets are looked up by the node's Name, and the menu is rebuilt from scratch on every
        // call.
        var presets = PresetService.GetPresetsByType(nv.Name);
        ctxPreset.Items.Clear();
        var k = 1;
        var header = new MenuItem { Header = "Default" };
        
        // The "Default" entry is always first; a separator follows it only when the service
        // returned at least one preset.
        ctxPreset.Items.Add(header);
        if (presets.Count >= 1)
        {
            ctxPreset.Items.Add(new Separator());
        }
        foreach (var preset in presets)
        {
            // Presets named default or _default, in any letter case, are skipped because the fixed
            // "Default" entry already stands for them; k counts only the presets that are listed.
            if (preset.Name.ToLower() == "default" || preset.Name.ToLower() == "_default")
            {
                continue;
            }

            // The leading underscore makes the digit the WPF access key, so presets 1 to 9 can be
            // picked by keyboard. From the tenth on, the header is the bare name and gets a wider
            // left padding instead.
            var item = new MenuItem
            {
                Header = k >= 10 ? preset.Name : $"_{k} - {preset.Name}",
                Tag = preset.Name,
                ToolTip = preset.Description,
                Padding = k < 10 ? new Thickness(2, 0, 2, 0) : new Thickness(16, 0, 2, 0),
            };
            // The header variable is reused to hold the current preset item; from here on it no
            // longer refers to the "Default" entry.
            header = item;
            // The preview image is looked for as a .jpg named after the preset inside the preset
            // folder.
            var imagePath = PresetService.presetFolder + preset.Name + ".jpg";
            var sp = new StackPanel { Orientation = Orientation.Vertical };
            if (File.Exists(imagePath))
            {
                var image = new Image
                {
                    Source = new BitmapImage(new Uri(imagePath)),
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
                sp.Children.Add(image);
            }

            if (!string.IsNullOrEmpty(preset.Description))
            {
                var desc = new TextBlock { Text = preset.Description };
                sp.Children.Add(desc);
            }

            // The rich tooltip replaces the plain description tooltip only when it has an image or
            // a description to show.
            if (sp.Children.Count >= 1)
            {
                ToolTipService.SetToolTip(header, sp);
            }

            header.Click += ApplyPreset_Click;
            ctxPreset.Items.Add(header);
            k++;
        }

        ((NodeVisual)SelectedItem).ContextMenu = ctxPreset;
        // The menu is assigned to the currently selected item rather than to nv before it is
        // opened.
        ctxPreset.IsOpen = true;
    }

    /// <summary>
    /// Combines the selected nodes into a new combine node
    /// </summary>
    internal void MultiMix()
    {
        // Records whether the engine was already suspended, so the end of the method resumes it
        // and runs the build only when this call did the suspending.
        var suspended = false;
        var window = GetWindow(this) as MainWindow;

        if (!window!.EngineSuspended)
        {
            window.EngineSuspended = true;
        }
        else
        {
            suspended = true;
        }

        // Only NodeVisual items count; other selected canvas items are ignored.
        var nodes = SelectedItems.Where(o => o.GetType() == typeof(NodeVisual)).Cast<NodeVisual>().ToList();
        LayerBase layer = null;
        var connected = false;
        switch (nodes.Count)
        {
            // A single selected node is split into a mixer that takes each of its output ports.
            case 1:
                var interjectNode = SelectedItem as NodeVisual;
                var existingNode = SelectedItem as NodeVisual;
                var iLay = existingNode.GetLayer();
                var iCount = iLay.Ports.Count(p => p.PortType == PortType.Output);
                // A node with fewer than two outputs has nothing to mix, so the engine state is
                // restored and nothing is created.
                if (iCount < 2)
                {
                    if (!suspended)
                    {
                        window.EngineSuspended = false;
                    }
                    return;
                }

                var ports = iLay.Ports.Where(p => p.PortType == PortType.Output);

                // Exactly two outputs use Combine; three or more use MultiCombine.
                if (iCount == 2)
                {
                    var nvCombine = CreateNewNode(Activator.CreateInstance(typeof(Combine)) as LayerBase);

                    interjectNode = AddShape(nvCombine, null, false) as NodeVisual;
                }
                else
                {
                    var nvCombine = CreateNewNode(Activator.CreateInstance(typeof(MultiCombine)) as LayerBase);

                    interjectNode = AddShape(nvCombine, null, false) as NodeVisual;
                }

                AttachedProperties.SetGraphIndex(interjectNode, GlobalUI.Instance.graphIndex);
                interjectNode.Reinitialize(true);
                layer = interjectNode.GetLayer();
                // The mixer sits one NodeDistance times horizontalFactor to the right, on the same
                // row.
                interjectNode.Position = new Point(existingNode.Position.X + NodeDistance *
                                                   GlobalUI.Instance.nodePlacement.horizontalFactor,
                    existingNode.Position.Y);
                // Port b goes to "Input" when b is 0; after that Combine uses "Input2", while
                // MultiCombine uses Layer1, Layer2 and so on. Four outputs map to Input, Layer1,
                // Layer2, Layer3.
                int layerNo = 1;
                for (int b = 0; b < iCount; b++)
                {
                    _fromShape = existingNode;
                    _fromPort = ports.ElementAt(b).Name;
                    _toShape = interjectNode;

                    if (iCount == 2)
                    {
                        _toPort = b == 0 ? "Input" : "Input2";
                    }
                    else
                    {
                        _toPort = b == 0 ? "Input" : $"Layer{layerNo}";
                    }

                    CreateConnection(false, true, false, -1, false, false, false, false);
                    if (b != 0)
                        layerNo++;
                }

                connected = true;
                break;
            // Three nodes get the Ctrl layout only when LeftCtrl is held; otherwise connected
            // stays false and the general path below handles them.
            case 3:
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    var selected = SelectedItems.Where(o => o.GetType() == typeof(NodeVisual)).Cast<NodeVisual>().ToList();


                    NodeVisual top = selected[0];
                    NodeVisual middle = selected[1];
                    NodeVisual end = selected[2];
                    // Orders the three nodes by Y from top to bottom. When no node is strictly
                    // highest, none of the branches run and selection order is kept.
                    if (selected[0].Position.Y < selected[1].Position.Y && selected[0].Position.Y < selected[2].Position.Y)
                    {
                        top = selected[0];
                        if (selected[1].Position.Y < selected[2].Position.Y)
                        {
                            middle = selected[1];
                            end = selected[2];
                        }
                        else
                        {
                            middle = selected[2];
                            end = selected[1];
                        }
                    }
                    else if (selected[1].Position.Y < selected[0].Position.Y && selected[1].Position.Y < selected[2].Position.Y)
                    {
                        top = selected[1];
                        if (selected[2].Position.Y < selected[0].Position.Y)
                        {
                            middle = selected[2];
                            end = selected[0];
                        }
                        else
                        {
                            middle = selected[0];
                            end = selected[2];
                        }
                    }
                    else if (selected[2].Position.Y < selected[0].Position.Y && selected[2].Position.Y < selected[1].Position.Y)
                    {
                        top = selected[2];
                        if (selected[0].Position.Y < selected[1].Position.Y)
                        {
                            middle = selected[0];
                            end = selected[1];
                        }
                        else
                        {
                            middle = selected[1];
                            end = selected[0];
                        }
                    }
                    var nvCombine = CreateNewNode(Activator.CreateInstance(typeof(Combine)) as LayerBase);

                    var mixNode = AddShape(nvCombine, null, false) as NodeVisual;

                    AttachedProperties.SetGraphIndex(mixNode, GlobalUI.Instance.graphIndex);
                    mixNode.Reinitialize(true);
                    layer = mixNode.GetLayer();

                    // X is the rightmost of the three plus the usual spacing, but Y is only the
                    // midpoint of top and middle. Top Y 100 and middle Y 300 give 200.
                    var xPos = Math.Max(top.Position.X, middle.Position.X);
                    xPos = Math.Max(xPos, end.Position.X);
                    var minY = Math.Min(top.Position.Y, middle.Position.Y);
                    var maxY = Math.Abs(minY - Math.Max(top.Position.Y, middle.Position.Y));
                    var parentY = Math.Min(top.Position.Y, middle.Position.Y) + maxY / 2;
                    mixNode.Position = new Point(xPos + NodeDistance *
                                                 GlobalUI.Instance.nodePlacement.horizontalFactor,
                        parentY);
                    // The two upper nodes become the Combine's inputs and the lowest node becomes
                    // its Mask.
                    _fromShape = top;
                    _fromPort = "Output";
                    _toShape = mixNode;
                    _toPort = "Input";
                    CreateConnection(false, true, false, -1, false, false, false, false);
                    _fromShape = middle;
                    _fromPort = "Output";
                    _toShape = mixNode;
                    _toPort = "Input2";
                    CreateConnection(false, true, false, -1, false, false, false, false);
                    _fromShape = end;
                    _fromPort = "Output";
                    _toShape = mixNode;
                    _toPort = "Mask";
                    CreateConnection(false, true, false, -1, false, false, false, false);
                    connected = true;
                }
                break;
        }

        // General path: any other count, or three nodes without LeftCtrl. An empty selection makes
        // the index access below throw.
        if (!connected)
        {
            var nodesSelected = SelectedItems.Where(o => o.GetType() == typeof(NodeVisual)).Cast<NodeVisual>().ToList();


            var firstNode = nodesSelected[0];
            var lastNode = nodesSelected[^1];
            NodeVisual nvSelected;
            // More than two nodes need MultiCombine's extra Layer ports; one or two nodes use
            // Combine.
            if (nodesSelected.Count > 2)
            {
                var nvCombine = CreateNewNode(Activator.CreateInstance(typeof(MultiCombine)) as LayerBase);

                nvSelected = AddShape(nvCombine, null, false) as NodeVisual;
            }
            else
            {
                var nvCombine = CreateNewNode(Activator.CreateInstance(typeof(Combine)) as LayerBase);

                nvSelected = AddShape(nvCombine, null, false) as NodeVisual;
            }

            AttachedProperties.SetGraphIndex(nvSelected, GlobalUI.Instance.graphIndex);
            nvSelected.Reinitialize(true);
            layer = nvSelected.GetLayer();
            // Placement looks only at the first and last selected nodes: right of the larger X and
            // at the midpoint of their Y values.
            var largestX = Math.Max(firstNode.Position.X, lastNode.Position.X);
            var minY2 = Math.Min(firstNode.Position.Y, lastNode.Position.Y);
            var maxY2 = Math.Abs(minY2 - Math.Max(firstNode.Position.Y, lastNode.Position.Y));
            var parentY2 = Math.Min(firstNode.Position.Y, lastNode.Position.Y) + maxY2 / 2;
            nvSelected.Position = new Point(largestX + NodeDistance * GlobalUI.Instance.nodePlacement.horizontalFactor,
                parentY2);
            int layerCt = 0;

            for (int i = 0; i < nodesSelected.Count; i++)
            {
                lastNode = nodesSelected[i];
                _fromShape = lastNode;
                _fromPort = "Output";
                _toShape = nvSelected;
                
                // When every selected layer is Arboreal, their "ColorGuide" port is mixed instead
                // of "Output".
                if (nodesSelected.All(x=>x.GetLayer() is Arboreal))
                {
                    _fromPort = "ColorGuide";
                }
                // Inputs follow selection order: the first goes to "Input", then Input2 for
                // Combine, or Layer1, Layer2 and so on for MultiCombine.
                if (nodesSelected.Count > 2)
                {
                    _toPort = layerCt == 0 ? "Input" : $"Layer{layerCt}";
                }
                else
                {
                    _toPort = i == 0 ? "Input" : "Input2";
                }

                CreateConnection(false, true, false, -1, false, false, false, false);
                layerCt++;
            }
        }

        // If the engine was already suspended before the call, the new node is neither selected
        // nor built here.
        if (!suspended)
        {
            window.EngineSuspended = false;
            if (layer != null)
            {
                UnselectAll();
                GetNodeVisual(layer).IsSelected = true;
                // Marks the new layer unbuilt, then defers its generation and the undo entry to
                // Render priority so they run after the new connections are in place.
                layer.IsBuilt = false;
                window.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() =>
                {
                    window.GenerateNode(layer);
                    window.UpdateUndoHistory("UP");
                }));
            }
        }
    }

    #endregion
}
