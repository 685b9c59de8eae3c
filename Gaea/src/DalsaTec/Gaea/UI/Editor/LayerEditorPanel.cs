/*
 * Shows a mixer node's blend layers as a reorderable list, with an editor for the chosen layer
 * below it. On initialization it collects the node's BlendLayer-typed properties, keyed by
 * property name, and builds the list from them. Choosing a list entry fills the lower panel with a
 * LayerEditor for that layer. A missing preview map sets needsRegen, and the next finished build
 * of the same node rebuilds the list while keeping the selection. Dragging rows renumbers
 * LayerOrder from the new order, and any child editor change writes all layers back to the node
 * before the panel raises its own Changed event.
 */
using GongSolutions.Wpf.DragDrop;
using Humanizer;
using Microsoft.Win32;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Controls.Dialogs.Code;
using DalsaTec.Gaea.UI.Editor;
using DalsaTec.Gaea.UI.Editor.Adorners;
using DalsaTec.Gaea.UI.Editor.Pages;
using DalsaTec.Gaea.UI.Entities;
using DalsaTec.Gaea.UI.Utilities;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Color = DalsaTec.Gaea.Engine.Fx.Color;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;
using StackPanel = System.Windows.Controls.StackPanel;

namespace DalsaTec.Gaea.UI.Editor
{
    internal class LayerEditorPanel : StackPanel, IDropTarget, IEditorControl
    {
        /// <summary>
        /// Maps each BlendLayer property name on Node to its layer object; the name is reused to
        /// fetch the node's port and to write the layer back through reflection.
        /// </summary>
        Dictionary<string, BlendLayer> blendLayers = new Dictionary<string, BlendLayer>();
        private ListBox list = new ListBox();
        /// <summary>
        /// Selection restored after a rebuild; -1 leaves nothing selected, which is what the first
        /// build gets.
        /// </summary>
        private int lastIndex = -1;
        private StackPanel editorPanel = new StackPanel();
        /// <summary>
        /// Per-panel copy of brushes, so shuffling it by the mixer ID reorders only this copy and
        /// leaves the shared static array untouched.
        /// </summary>
        private readonly Color[] palette = (Color[])brushes.Clone();
        public Node? Node { get; set; }
        /// <summary>
        /// Assigned from Node in OnInitialized and then used without a null check by OnInitialized,
        /// RegenerateEditors and B_Click, so Node must be a Mixer.
        /// </summary>
        private Mixer mixer { get; set; }
        public PropertyInfo Property { get; set; }
        public IPropable AdditionalObject { get; set; }
        public EditorBase Editor { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Only properties declared exactly as BlendLayer are taken, and below one is kept only
            // when the node also returns a port under the same name.
            var props = Node.GetType().GetProperties().Where(x => x.PropertyType == typeof(BlendLayer));
            mixer = Node as Mixer;
            foreach (var prop in props)
            {
                var item = Node.GetProperty(prop.Name);
                if (item != null)
                {
                    blendLayers.Add(prop.Name, prop.GetValue(Node) as BlendLayer);
                }
            }
            // Shuffled before the first RegenerateEditors so even the first fallback colors come
            // from the shuffled order.
            palette.Shuffle(mixer.ID);
            RegenerateEditors();
            Build.TreeNodeBuildFinished += Build_TreeNodeBuildFinished;
            // Removing before adding keeps exactly one subscription when Loaded follows the
            // subscription above or a later Unloaded.
            Loaded += (s, a) => { Build.TreeNodeBuildFinished -= Build_TreeNodeBuildFinished; Build.TreeNodeBuildFinished += Build_TreeNodeBuildFinished; };
            Unloaded += (s, a) => Build.TreeNodeBuildFinished -= Build_TreeNodeBuildFinished;
            Children.Add(list);
            Children.Add(editorPanel);
            list.SelectionChanged += List_SelectionChanged;
            DragDrop.SetIsDragSource(list, true);
            DragDrop.SetIsDropTarget(list, true);
            // The panel itself decides in DragOver and Drop which rows may move and where.
            DragDrop.SetDropHandler(list, this);
        }
        internal static readonly Color[] brushes = new Color[]
        {
            new Color("[0.64, 0.05, 0.25]"), //Crimson
            new Color("[0.6, 0.00, 0.00]"), //FireBrick
            new Color("[1.00, 0.00, 0.00]"), //Red
            new Color("[0.00, 0.00, 1.00]"), //Blue
            new Color("[0.12, 0.21, 0.64]"), //DarkBlue
            new Color("[0.12, 0.00, 1.00]"), //MediumBlue
            new Color("[0.25, 0.05, 0.64]"), //Indigo
            new Color("[0.41, 0.05, 0.8]"), //BlueViolet
            new Color("[0.50, 0.05, 0.9]"), //MediumPurple
            new Color("[0.63, 0.00, 1.00]"), //Violet
            new Color("[0.75, 0.00, 1.00]"), //MediumVioletRed
            new Color("[0.56, 0.47, 0.08]"), //DarkGoldenRod
            new Color("[0.6, 0.5, 0.1]"), //Goldenrod
            new Color("[0.24, 0.2, 0.04]"), //Olive
            new Color("[0.34, 0.30, 0.04]"), //DarkOliveGreen
        };

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The lower panel is emptied on every change; the base-layer text and the untagged
            // mask entry never match the layer check below, so choosing them leaves it empty.
            editorPanel.Children.Clear();
            if (list.SelectedIndex == -1)
            {
                return;
            }
            var item = list.SelectedItem as ListBoxItem;
            if (item != null)
            {
                var i = item.Tag;
                if (i is BlendLayer layer)
                {
                    // Reverse lookup from the tagged layer to its property name; tags are set in
                    // RegenerateEditors from blendLayers, so a match is expected.
                    blendLayers.FirstOrDefault(x => x.Value == layer).Deconstruct(out var name, out var ln);
                    // Uses the layer's own color when set, otherwise the palette entry at the
                    // layer's ColorIndex.
                    var brush = GeneralHelper.ToSolidColorBrush(ln.Color.IsEmpty ?
                        GeneralHelper.ToWPFColor(palette[ln.ColorIndex], 9) : GeneralHelper.ToWPFColor(ln.Color, 9));

                    var port = Node.GetProperty(name);
                    var map = port.GetCurrentMap();
                    var writeableBitmap = map == null ? null : WPF.ToWriteableBitmap(map, 16);
                    var editor = new LayerEditor { Node = Node, AdditionalObject = ln, Margin = new Thickness(5) };
                    editor.Background = brush;
                    editor.Label.Text = name;
                    editor.Label.Foreground = brush;
                    editor.Layer_Name.Text = port.Name.Humanize();
                    editor.Changed += Editor_Changed;
                    // A port with no computed map marks the panel for a rebuild after the node's
                    // next finished build.
                    if (writeableBitmap == null)
                        needsRegen = true;
                    editorPanel.Children.Add(editor);
                }
            }
        }

        bool needsRegen = false;
        private void Build_TreeNodeBuildFinished(Node node, BuildResult result, BuildContext buildContext)
        {
            // Builds of other nodes, or builds when every preview was already present, are
            // ignored.
            if (node.ID == Node.ID && needsRegen)
            {
                // Dispatcher.Invoke runs the rebuild on the panel's own dispatcher and waits for
                // it, saving the selection first so the rebuild can restore it.
                Dispatcher.Invoke(DispatcherPriority.Render, () => { 
                    lastIndex = list.SelectedIndex;
                    RegenerateEditors();
                });
                // Cleared after the synchronous rebuild, which also drops any request the rebuild
                // itself raised, so one finished build causes at most one rebuild.
                needsRegen = false;
            }
        }

        void RegenerateEditors()
        {
            list.Items.Clear();

            // Highest LayerOrder first, matching Drop, where the top row receives the largest
            // number.
            var sorted = blendLayers.OrderByDescending(x => x.Value.LayerOrder).ToDictionary(x => x.Key, y => y.Value);
            // The clickable base-layer entry appears only while the mixer's Color value is below
            // 30; clicking it goes to B_Click.
            if (mixer.Color < 30)
            {
                var baseLayer = new TextBlock
                {
                    Text = "Base Layer",
                    Foreground = WPF.GetBrush(BrushName.Panel, BrushSet.InnerDarker),
                    Margin = new Thickness(3),
                    TextAlignment = TextAlignment.Center,
                    Padding = new Thickness(6)
                };
                baseLayer.MouseLeftButtonDown += B_Click;
                list.Items.Add(baseLayer);
            }
            var position = 0;
            foreach (var p in sorted)
            {
                p.Deconstruct(out var name, out var layer);
                var port = Node.GetProperty(name);
                var map = port.GetCurrentMap();

                // The fallback swatch index is the layer's position in the sorted list, so layers
                // without their own color get different palette entries.
                var col = layer.Color.IsEmpty ? palette[position % palette.Length] : layer.Color;
                // With no computed map yet, a 16-pixel, 3-channel map filled with the shown color
                // stands in as the preview, so writeableBitmap below is never null for layers and
                // only the mask can request a rebuild from this loop.
                if (map == null)
                {
                    map = Map.Create(16, 3);
                    map.Fill(new float[] { col.R, col.G, col.B });
                }
                var writeableBitmap = map == null ? null : WPF.ToWriteableBitmap(map, 16);

                var editor = new LayerListItem { Node = Node, AdditionalObject = layer, Margin = new Thickness(3) };
                editor.imgPreview.Source = writeableBitmap;
                editor.Label.Foreground = GeneralHelper.ToSolidColorBrush(GeneralHelper.ToWPFColor(col, 9));
                editor.Label.Text = port.Connection?.Source?.Category ?? name;
                editor.Layer.Text = name.Humanize();
                editor.Changed += Editor_Changed;
                if(writeableBitmap == null)
                    needsRegen = true;
                var lbx = new ListBoxItem();
                lbx.Content = editor;
                lbx.Tag = layer;
                list.Items.Add(lbx);
                // Color picker setup and the drag adorner go through the dispatcher at render
                // priority; if the row has no adorner layer yet, the adorner is skipped for this
                // build.
                Dispatcher.Invoke(DispatcherPriority.Render, () =>
                {
                    editor.color?.mcp?.SetColor(GeneralHelper.ToWPFColor(col, 9), true);
                    var adornerLayer = AdornerLayer.GetAdornerLayer(lbx);
                    if (adornerLayer == null)
                        return;
                    adornerLayer.Add(new DragButtonAdorner(lbx));
                });
                position++;
            }
            // The mask has no fallback map, so a missing mask map is what can request a rebuild
            // from this method.
            var maskMap = Node.GetProperty("Mask")?.GetCurrentMap();
            var writeableBitmap1 = maskMap == null ? null : WPF.ToWriteableBitmap(maskMap, 16);
            if (writeableBitmap1 == null)
                needsRegen = true;

            // Mask entry: a 77-pixel preview square plus a label with the connected source's
            // category, or "Mask", above a large plus sign.
            var addbutton = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(3,16,3,16) };
            addbutton.Children.Add(new Border { HorizontalAlignment = HorizontalAlignment.Center, 
                Background = WPF.GetBrush(BrushName.Panel, BrushSet.Inner), Padding = new Thickness(9), Width = 77, Height = 77, 
                Child = new Image { Source = writeableBitmap1, Stretch = Stretch.UniformToFill } });
            var text = new TextBlock { Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center, Foreground = WPF.GetBrush(BrushName.Panel, BrushSet.InnerDarker) };
            var propName = Node.GetProperty("Mask").Connection?.Source?.Category ?? "Mask";
            var nameRun = new Run(propName);
            nameRun.FontWeight = FontWeights.Bold;
            text.Inlines.Add(nameRun);
            text.Inlines.Add(new LineBreak());
            var plusRun = new Run("+");
            plusRun.FontSize = 48;
            plusRun.Foreground = WPF.GetBrush(BrushName.Panel, BrushSet.Inner);
            text.Inlines.Add(plusRun);
            addbutton.Children.Add(text);

            var lb = new ListBoxItem();
            lb.Content = addbutton;
            // Disabled so the mask entry can't be selected; it always stays below every layer row.
            lb.IsEnabled = false;
            list.Items.Add(lb);
            // Setting SelectedIndex after refilling the list also rebuilds the lower editor
            // through List_SelectionChanged when the index isn't -1.
            Dispatcher.Invoke(DispatcherPriority.Render, () => { DragDrop.SetIsDragSource(lb, false); list.SelectedIndex = lastIndex; });
        }

        private void B_Click(object sender, RoutedEventArgs e)
        {
            // Adds a transition on the mixer, then regenerates the property area's controls
            // through O.
            mixer.AddTransition();
            O.PropertyArea.editor.GenerateControls();
        }

        private void Editor_Changed(object sender)
        {
            // Every layer is written back, not just the changed one, so each property setter on
            // the node receives its current layer object.
            foreach (var item in blendLayers)
            {
                Node.GetPropertyInfo(item.Key).SetValue(Node, item.Value);
            }
            RaiseChanged();
        }

        public void SetDefault()
        {
        }

        public event IEditorControl.ChangedHandler? Changed;

        public void RaiseChanged()
        {
            // With no subscribers the change is silently dropped.
            if (Changed is null)
                return;
            Changed(this);
        }

        public void DragOver(IDropInfo dropInfo)
        {
            // Only a layer row dragged onto another layer row gets a Move with an insert marker.
            if (dropInfo.Data is ListBoxItem && dropInfo.TargetItem is ListBoxItem)
            {                
                var source = dropInfo.Data as ListBoxItem;
                if (source != null)
                {
                    if (source.Tag is BlendLayer)
                    {
                        var target = dropInfo.TargetItem as ListBoxItem;
                        if (target != null)
                        {
                            if (target.Tag is BlendLayer)
                            {
                                dropInfo.Effects = DragDropEffects.Move;
                                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                                return;
                            }
                        }
                    }
                }
                // Reached when both items are rows but not both layers; if either isn't a
                // ListBoxItem, Effects is left as it was.
                dropInfo.Effects = DragDropEffects.None;
            }
        }
        public void Drop(IDropInfo dropInfo)
        {
            var source = dropInfo.Data as ListBoxItem;
            if (source != null)
            {
                var target = dropInfo.TargetItem as ListBoxItem;
                if (target != null)
                {
                    var l = list;
                    var sourceIndex = l.Items.IndexOf(source);
                    var targetIndex = l.Items.IndexOf(target);
                    // Rows that weren't found, a drop onto itself, or a dragged row without a
                    // layer tag leave the order unchanged.
                    if (sourceIndex != -1 && targetIndex != -1 && sourceIndex != targetIndex)
                    {
                        if (!(source.Tag is BlendLayer))
                        {
                            return;
                        }
                        l.Items.Remove(source);
                        // Inserting at the target's old index puts the row where the target was:
                        // with rows [Base, L1, L2, L3], dropping L3 on L1 gives [Base, L3, L1,
                        // L2].
                        l.Items.Insert(targetIndex, source);
                    }
                    // Numbering starts at the layer count and counts down by row, so three layers
                    // become 3, 2, 1 from top to bottom; this also runs when nothing moved.
                    var sort = blendLayers.Count;
                    var style = (Style)this.FindResource("ListBox.ItemTemplate");
                    foreach (var c in l.Items)
                        if (c is ListBoxItem item && 
                            item.Tag is BlendLayer layer)
                        {
                            layer.LayerOrder = sort;
                            // Resetting to null and back forces WPF to apply the item style again
                            // to each layer row.
                            item.Style = null;
                            item.Style = style;
                            sort -= 1;

                        }
                    // Listeners are notified of the new LayerOrder values after every drop that
                    // reaches this point, whether or not a row moved.
                    RaiseChanged();
                }
            }
        }
    }
}
