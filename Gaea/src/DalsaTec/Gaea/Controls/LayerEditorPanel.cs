/*
 * Shows a mixer node's blend layers as a reorderable list, with an editor for the selected layer
 * below it. OnInitialized collects each BlendLayer property that has a matching port into
 * blendLayers. RegenerateEditors then fills the list by descending Order and ends it with a
 * disabled row for the node's input. Selecting a row builds a LayerEditor in editorPanel, and drag
 * and drop reorders rows and rewrites Order. When a preview bitmap is missing, needsRegen is set
 * and the list is rebuilt after the next build of this node finishes or is cancelled.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using GongSolutions.Wpf.DragDrop;
using Humanizer;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using static DalsaTec.Gaea.Controls.IEditorControl;
using DragDrop = GongSolutions.Wpf.DragDrop.DragDrop;

namespace DalsaTec.Gaea.Controls;



internal class LayerEditorPanel : StackPanel, IDropTarget, IEditorControl
{
    /// <summary>
    /// Set when a preview bitmap could not be made. The build-finished handler clears it and
    /// rebuilds the list once.
    /// </summary>
    private bool needsRegen;

    public IPropable Target { get; set; }

    /// <summary>
    /// OnInitialized dereferences this cast, so the panel needs a Node target before it is
    /// initialized.
    /// </summary>
    private Node Node => Target as Node;
    /// <summary>
    /// Set in OnInitialized; RegenerateEditors reads PortCount from it to decide whether the Add
    /// layer row is shown.
    /// </summary>
    private Mixer mixer { get; set; }



    public PropertyInfo Property { get; set; }
    public IPropable AdditionalObject { get; set; }
    public EditorBase Editor { get; set; }



    /// <summary>
    /// Maps port name to layer and is filled once in OnInitialized. Editor_Changed uses the keys to
    /// write each layer back to the node property of the same name.
    /// </summary>
    Dictionary<String, BlendLayer> blendLayers = new Dictionary<string, BlendLayer>();

    /// <summary>
    /// Fallback colors for layers whose color is black. With 15 entries, the list row at position
    /// 17 takes palette[17 % 15], which is palette[2].
    /// </summary>
    internal static readonly Color[] brushes =
    [
        //red
        new Color("#d63939"),
        
        //orange
        new Color("#f76707"),
        
        //yellow
        new Color("#f59f00"),

        //lime
        new Color("#82c91e"),

        //green
        new Color("#2fb344"),

        //teal
        new Color("#0ca678"),

        //cyan
        new Color("#17a2b8"),

        //light blue
        new Color("#228be6"),

        //blue
        new Color("#066fd1"),

        //indigo
        new Color("#4263eb"),

        //purple
        new Color("#7048e8"),

        //violet
        new Color("#ae3ec9"),

        //pink
        new Color("#d6336c"),

        new Color("#e64980"),

        new Color("#f783ac"),
    ];

    /// <summary>
    /// This panel's copy of <see cref="brushes"/>, shuffled by the node id.
    /// </summary>
    private readonly Color[] palette = (Color[])brushes.Clone();

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        // A BlendLayer property becomes a layer only if the node also has a port of the same name.
        var props = Node.GetProperties().Where(x => x.PropertyType == typeof(BlendLayer));
        mixer = Node as Mixer;

        foreach (var property in props)
        {
            if (Node.GetPort(property.Name) != null)
            {
                blendLayers.Add(property.Name, property.GetValue(Node) as BlendLayer);
            }
        }

        // This runs before RegenerateEditors, which reads palette for black layers.
        palette.Shuffle(Node.Id);

        RegenerateEditors();

        // The handler is subscribed here and again on each Loaded after a removal, so a panel that
        // is loaded, unloaded and loaded again keeps one subscription. Unloaded drops it so a
        // detached panel stops rebuilding.
        BuildContext.BuildFinishedNode += Build_TreeNodeBuildFinished;
        BuildContext.BuildFinishedCancelled += Build_TreeNodeBuildFinished;
        Loaded += (_, _) =>
        {
            BuildContext.BuildFinishedNode -= Build_TreeNodeBuildFinished;
            BuildContext.BuildFinishedCancelled -= Build_TreeNodeBuildFinished;
            BuildContext.BuildFinishedNode += Build_TreeNodeBuildFinished;
            BuildContext.BuildFinishedCancelled += Build_TreeNodeBuildFinished;
        };
        Unloaded += (_, _) =>
        {
            BuildContext.BuildFinishedNode -= Build_TreeNodeBuildFinished;
            BuildContext.BuildFinishedCancelled -= Build_TreeNodeBuildFinished;
        };

        Children.Add(list);
        Children.Add(editorPanel);


        list.Style = (Style)FindResource("MixerListBox");

        list.SelectionChanged += List_SelectionChanged;


        DragDrop.SetIsDragSource(list, true);
        DragDrop.SetIsDropTarget(list, true);
        DragDrop.SetDropHandler(list, this);
    }

    private void List_SelectionChanged(object _, SelectionChangedEventArgs e)
    {
        // Clearing first means a deselection, or selecting a row without a layer, leaves the
        // editor area empty.
        editorPanel.Children.Clear();

        if (list.SelectedIndex == -1)
        {
            return;
        }

        var lbi = list.SelectedItem as ListBoxItem;
        if (lbi != null)
        {
            var tag = lbi.Tag;

            if (tag is BlendLayer blendLayer)
            {
                // Finds the port name by matching the layer object by reference; that name is both
                // the port and the property key.
                var (name, layer) = blendLayers.FirstOrDefault(x => x.Value == blendLayer);
                // A black layer color is replaced by palette[layer.Index], so the border and label
                // get a visible color.
                var brush = (layer.Color.IsBlack() ? WPF.ToWPFColor(palette[layer.Index], 1) : WPF.ToWPFColor(layer.Color, 1)).ToSolidColorBrush();
                var port = Node.GetPort(name);
                // The bitmap is only checked for null; a missing map marks the panel for a rebuild
                // after the next build.
                var wsrc = port.GetMap()?.ToWriteableBitmap(64);

                var editor = new LayerEditor
                {
                    Node = this.Node,
                    Target = layer,
                    Margin = new Thickness(16),
                    BorderBrush = brush,
                    Label =
                    {
                        Text = name,
                        Foreground = brush
                    },
                    Layer_Name =
                    {
                        Text = port.Name.Humanize()
                    }
                };

                editor.Changed += Editor_Changed;

                if (wsrc == null)
                {
                    needsRegen = true;
                }

                editorPanel.Children.Add(editor);
            }
        }
    }

    private int lastIndex = -1;

    private void Build_TreeNodeBuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        // This runs for every node's build, so it filters by id. needsRegen is cleared at once,
        // before the queued rebuild runs, so later builds queue nothing more until
        // RegenerateEditors sets it again.
        if (node.Id == Node.Id && needsRegen)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                // The selection is saved before the list is cleared, so RegenerateEditors can
                // restore it.
                lastIndex = list.SelectedIndex;
                RegenerateEditors();
            });

            needsRegen = false;
        }
    }

    ListBox list = new ListBox();
    StackPanel editorPanel = new StackPanel();

    void RegenerateEditors()
    {
        list.Items.Clear();

        // Highest Order comes first, matching the numbering Drop writes, where the top layer row
        // gets the largest Order.
        var sortedLayers = blendLayers.OrderByDescending(x => x.Value.Order).ToDictionary();

        // The Add layer entry is a bare TextBlock at index 0, not a ListBoxItem, so DragOver and
        // Drop ignore it. It is left out once the mixer has 30 ports.
        if (mixer.PortCount < 30)
        {
            var addLayerText = new TextBlock { Text = "Add layer", Foreground = WPF.GetBrush(BrushName.Gray, BrushSet.Standard), Margin = new Thickness(0), TextAlignment = TextAlignment.Center, Padding = new Thickness(4), };
            addLayerText.MouseLeftButtonUp += AddLayer_Click;
            list.Items.Add(addLayerText);
        }


        var position = 0;
        foreach (var (name, layer) in sortedLayers)
        {
            var port = Node.GetPort(name);
            var map = port.GetMap();


            // Here a black color falls back to the palette slot for the layer's position in the
            // list, so black layers get different colors.
            var imgColor = layer.Color.IsBlack() ? palette[position % palette.Length] : layer.Color;
            position++;

            if (map == null)
            {
                // Placeholder map filled with the shown color so the row still has a preview
                // before the port is built.
                map = new Map(64, 3);
                map.Clear(new float[] { imgColor.R, imgColor.G, imgColor.B });
            }

            var layerBitmap = map?.ToWriteableBitmap(64);


            var editor = new LayerListItem
            {
                Node = this.Node,
                Target = layer,
                Margin = new Thickness(0),

                imgPreview =
                {
                    Source = layerBitmap
                },

                Label =
                {
                    Foreground = WPF.ToWPFColor(imgColor, 1).ToSolidColorBrush(),
                    Text = port.Connection?.TargetNode()?.Name ?? name
                },

                Layer =
                {
                    Text = name.Humanize()
                }
            };

            // A missing map was already replaced by a placeholder, so this is only true if the
            // conversion itself gives no bitmap.
            if (layerBitmap == null)
            {
                needsRegen = true;
            }

            editor.Changed += Editor_Changed;

            // The Tag carries the layer so that selection, DragOver and Drop can tell layer rows
            // from the other rows.
            var layerItem = new ListBoxItem()
            {
                Content = editor,
                Tag = layer
            };

            list.Items.Add(layerItem);

            // Deferred to Render priority because the adorner layer is found only once the item is
            // in the visual tree. If none is found, the row gets no drag button.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                // The color control gets imgColor, so a black layer shows its palette color.
                editor.color?.SetColor(WPF.ToWPFColor(imgColor, 1), true);

                var adornerLayer = AdornerLayer.GetAdornerLayer(layerItem);
                if (adornerLayer == null)
                {
                    return;
                }

                adornerLayer.Add(new DragButtonAdorner(layerItem));
            });
        }

        var inputMap = Node.In.GetMap();
        var inputBitmap = inputMap?.ToWriteableBitmap(64);

        if (inputBitmap == null)
        {
            needsRegen = true;
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 8),
            Children =
            {
                new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    BorderBrush = WPF.GetBrush(BrushName.Gray, BrushSet.Muted),
                    BorderThickness = new Thickness(1),
                    Height = 48,
                    Width = 48,
                    
                    Child = new Image
                    {
                        Source = inputBitmap,
                        Stretch = System.Windows.Media.Stretch.UniformToFill,
                    }
                },
                new TextBlock
                {
                    Margin = new Thickness(8),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = WPF.GetBrush(BrushName.Gray, BrushSet.Standard),
                    Inlines =
                    {
                        new Run
                        {
                            // With no connection on In, the name part is null and the label reads
                            // only " (Ground Layer)".
                            Text = Node.In.Connection?.TargetNode()?.Name + " (Ground Layer)",
                            FontWeight = FontWeights.SemiBold
                        },
                        new LineBreak(),
                        new Run("Each layer is added above this, bottom to top.")
                        {
                            FontSize = 10,
                            Foreground = WPF.GetBrush (BrushName.Gray, BrushSet.Muted)
                        }
                    }
                }
            }
        };

        var groundItem = new ListBoxItem
        {
            Content = row,
            IsEnabled = false
        };


        list.Items.Add(groundItem);

        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            DragDrop.SetIsDragSource(groundItem, false);

            // Restores the selection saved before a rebuild, and -1 leaves nothing selected.
            // Because the list was just cleared, a real index raises SelectionChanged, which
            // rebuilds that row's editor.
            list.SelectedIndex = lastIndex;
        });
    }

    private void AddLayer_Click(object sender, RoutedEventArgs e)
    {
        // blendLayers is filled only in OnInitialized, so the new port is shown only once the
        // controls are generated again.
        mixer.AddNewPort();
        O.PropertyArea.editor.GenerateControls();
    }

    private void Editor_Changed(object sender)
    {
        // Every layer is written back, not only the changed one.
        foreach (var layer in blendLayers)
        {
            Node.FindProperty(layer.Key).SetValue(Node, layer.Value);
        }


        RaiseChanged();
    }

    public void SetDefault()
    {

    }

    public void RefreshFromTarget()
    {
    }

    public event ChangedHandler Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }

    /// <summary>
    /// Layer rows accept a Move with an insert marker. A pair where either side lacks a BlendLayer
    /// tag gets None.
    /// </summary>
    public void DragOver(IDropInfo dropInfo)
    {
        if (dropInfo.Data is ListBoxItem sourceItem && dropInfo.TargetItem is ListBoxItem targetItem)
        {
            if (!(sourceItem.Tag is BlendLayer sourceLayer) ||
                !(targetItem.Tag is BlendLayer targetLayer))
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }

            // Allow only layer-to-layer drops
            dropInfo.Effects = DragDropEffects.Move;
            dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
        }
    }

    public void Drop(IDropInfo dropInfo)
    {
        if (dropInfo.Data is ListBoxItem sourceItem && dropInfo.TargetItem is ListBoxItem targetItem)
        {
            var itemsControl = list;
            int sourceIndex = itemsControl.Items.IndexOf(sourceItem);
            int targetIndex = itemsControl.Items.IndexOf(targetItem);

            // The item is removed and reinserted at the target's old index. Moving [A,B,C] A onto
            // C gives [B,C,A], so a downward move lands after the target and an upward one before
            // it.
            if (sourceIndex != -1 && targetIndex != -1 && sourceIndex != targetIndex)
            {
                // A source without a layer returns here, so the list, Order and Changed are all
                // left untouched.
                if (!(sourceItem.Tag is BlendLayer))
                {
                    return;
                }

                itemsControl.Items.Remove(sourceItem);
                itemsControl.Items.Insert(targetIndex, sourceItem);
            }

            // Renumbers from the top, skipping the Add layer and ground rows: with three layers
            // the rows get Order 3, 2 and 1. This also runs when nothing moved.
            int i = blendLayers.Count;
            var style = (Style)FindResource("MixerListBoxItem");

            foreach (var item in itemsControl.Items)
            {
                if (item is ListBoxItem lbi)
                {
                    if (lbi.Tag is BlendLayer layer)
                    {
                        layer.Order = i;
                        // The style is cleared before it is reassigned, so the moved item picks it
                        // up again.
                        lbi.Style = null;
                        lbi.Style = style;
                        i--;
                    }
                }
            }

            // Only Order values change here. The list keeps its moved rows without a rebuild.
            RaiseChanged();
        }
    }
}
