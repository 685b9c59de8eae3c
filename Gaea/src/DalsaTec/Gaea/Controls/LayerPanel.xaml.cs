/*
 * Shows an observable list of layers and turns toolbar clicks, selection changes, checkbox clicks
 * and drag-and-drop into events for a host. The add and remove buttons only raise requests; the
 * collection itself changes through SetLayers, AddLayer and RemoveLayer. Dragging starts in the
 * preview mouse handlers: the button-down handler records the start point, and the move handler
 * begins a drag once the pointer passes the system drag distance. The drop handler reorders Layers
 * itself, selects the moved layer and then raises OrderChanged with both indices.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using DataTemplate = System.Windows.DataTemplate;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace DalsaTec.Gaea.Controls;

public partial class LayerPanel
{
    // ------------------------------------------------------------------
    // Dependency Properties
    // ------------------------------------------------------------------

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(
            nameof(ItemTemplate),
            typeof(DataTemplate),
            typeof(LayerPanel));

    // ------------------------------------------------------------------
    // Collections
    // ------------------------------------------------------------------

    public ObservableCollection<LayerItem> Layers { get; } = new();

    /// <summary>
    /// Null when nothing is selected or the selected item is not a LayerItem; the remove button and
    /// the selection event read it at the moment they run.
    /// </summary>
    public LayerItem? SelectedLayer
        => LayerList.SelectedItem as LayerItem;

    // ------------------------------------------------------------------
    // Events
    // ------------------------------------------------------------------

    public event EventHandler<LayerItemEventArgs>?
        AddRequested;

    /// <summary>
    /// Carries the layer that was selected when the remove button was clicked; the panel leaves
    /// Layers unchanged, so removal happens only if a handler does it, for example through
    /// RemoveLayer.
    /// </summary>
    public event EventHandler<LayerItemEventArgs>?
        RemoveRequested;

    /// <summary>
    /// Raised for every change of the list's selection, including changes made in code by
    /// SetLayers, AddLayer and SelectLayer; Layer is null when the selection becomes empty.
    /// </summary>
    public event EventHandler<LayerItemEventArgs>?
        SelectionChanged;

    /// <summary>
    /// Raised only after a drop has actually moved a layer; OldIndex is where the layer was and
    /// NewIndex is where it now sits.
    /// </summary>
    public event EventHandler<LayerOrderChangedEventArgs>?
        OrderChanged;

    /// <summary>
    /// Raised after a visibility checkbox click with that row's layer; this handler does not set
    /// IsVisible itself.
    /// </summary>
    public event EventHandler<LayerItemEventArgs>?
        VisibilityChanged;

    // ------------------------------------------------------------------
    // Properties
    // ------------------------------------------------------------------

    public DataTemplate ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    // ------------------------------------------------------------------
    // Constructor
    // ------------------------------------------------------------------

    public LayerPanel()
    {
        InitializeComponent();

        // The list views this same collection instance, so every change to Layers shows up in it
        // without rebinding.
        LayerList.ItemsSource = Layers;
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    public void SetLayers(IEnumerable<LayerItem> layers)
    {
        // Replaces the whole set; the Clear and each Add notify the list one at a time.
        Layers.Clear();

        foreach (var layer in layers)
        {
            Layers.Add(layer);
        }

        // Selects the first layer, or clears the selection when the input was empty, so an empty
        // sequence leaves an empty, unselected panel.
        LayerList.SelectedIndex =
            Layers.Count > 0 ? 0 : -1;
    }

    public void AddLayer(
        LayerItem layer,
        bool select = true)
    {
        // A null layer is ignored rather than added.
        if (layer == null)
        {
            return;
        }

        Layers.Add(layer);

        if (select)
        {
            // Selecting the new layer goes through the list, so SelectionChanged fires for it.
            LayerList.SelectedItem = layer;
        }
    }

    public void RemoveLayer(
        LayerItem layer)
    {
        if (layer == null)
        {
            return;
        }

        // LayerItem does not override Equals, so this removes only the same instance; a layer that
        // is not in the list is skipped without error.
        Layers.Remove(layer);
    }

    public void SelectLayer(
        LayerItem layer)
    {
        // Passing null clears the selection.
        LayerList.SelectedItem = layer;
    }

    // ------------------------------------------------------------------
    // Toolbar Events
    // ------------------------------------------------------------------

    private void AddButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // Layer is null because no layer exists yet; the handler creates one and adds it, for
        // example with AddLayer.
        AddRequested?.Invoke(
            this,
            new LayerItemEventArgs(null));
    }

    private void RemoveButton_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // With nothing selected the click does nothing, so RemoveRequested never carries a null
        // layer.
        if (SelectedLayer == null)
        {
            return;
        }

        RemoveRequested?.Invoke(
            this,
            new LayerItemEventArgs(
                SelectedLayer));
    }

    // ------------------------------------------------------------------
    // List Events
    // ------------------------------------------------------------------

    private void LayerList_OnSelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        SelectionChanged?.Invoke(
            this,
            new LayerItemEventArgs(
                SelectedLayer));
    }

    // ------------------------------------------------------------------
    // Visibility
    // ------------------------------------------------------------------

    private void VisibilityCheckBox_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        // The checkbox sits inside a row, so its DataContext is that row's layer; any other
        // context is ignored.
        if (((FrameworkElement)sender).DataContext is not LayerItem layer)
        {
            return;
        }

        VisibilityChanged?.Invoke(
            this,
            new LayerItemEventArgs(layer));
    }

    // ------------------------------------------------------------------
    // Drag Start
    // ------------------------------------------------------------------

    private Point dragStartPosition;

    private void LayerList_OnPreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // Records the press point relative to the root of the visual tree; the move handler
        // measures drag distance from it in the same coordinate space.
        dragStartPosition =
            e.GetPosition(null);
    }

    // ------------------------------------------------------------------
    // Drag Move
    // ------------------------------------------------------------------

    private void LayerList_OnPreviewMouseMove(
        object sender,
        MouseEventArgs e)
    {
        // Without a held left button no drag can start.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(null);

        var diff = dragStartPosition - position;

        // Both axes must stay under the system minimum for the gesture to count as a click; moving
        // past either one starts a drag, e.g. a 5-pixel horizontal move against a 4-pixel minimum.
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Walks up from the element under the pointer to its row; presses outside any row, or on
        // rows without a LayerItem, never start a drag.
        var listBoxItem =
            FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);

        if (listBoxItem?.DataContext is not LayerItem layer)
        {
            return;
        }

        // The layer object itself is the drag payload, which the drop handler retrieves by type;
        // DoDragDrop runs until the drag ends.
        DragDrop.DoDragDrop(
            listBoxItem,
            layer,
            DragDropEffects.Move);
    }

    // ------------------------------------------------------------------
    // Drop
    // ------------------------------------------------------------------

    private void LayerList_OnDrop(
        object sender,
        DragEventArgs e)
    {
        // Ignores drops that do not carry a LayerItem, such as files dragged in from outside.
        if (!e.Data.GetDataPresent(
                typeof(LayerItem)))
        {
            return;
        }

        var movedLayer =
            (LayerItem)
            e.Data.GetData(
                typeof(LayerItem));

        // The row under the drop point, or null when the drop lands on empty list space.
        var target =
            FindAncestor<ListBoxItem>(
                    (DependencyObject)e.OriginalSource)
                ?.DataContext as LayerItem;

        var oldIndex =
            Layers.IndexOf(movedLayer);

        // A drop outside any row moves the layer to the end; e.g. with [A, B, C], dropping A on
        // empty space gives old 0, new 2 and the order [B, C, A].
        var newIndex =
            target != null
                ? Layers.IndexOf(target)
                : Layers.Count - 1;

        // A negative index means the dragged layer or the target is no longer in Layers; dropping
        // a layer on its own row changes nothing and raises no event.
        if (oldIndex < 0 ||
            newIndex < 0 ||
            oldIndex == newIndex)
        {
            return;
        }

        // Move shifts the items between the two indices by one place; dropping C onto A in [A, B,
        // C] gives [C, A, B].
        Layers.Move(
            oldIndex,
            newIndex);

        // Reselects the moved layer, which can raise SelectionChanged before OrderChanged.
        LayerList.SelectedItem =
            movedLayer;

        OrderChanged?.Invoke(
            this,
            new LayerOrderChangedEventArgs(
                movedLayer,
                oldIndex,
                newIndex));
    }

    // ------------------------------------------------------------------
    // Visual Tree Search
    // ------------------------------------------------------------------

    private static T? FindAncestor<T>(
        DependencyObject element)
        where T : DependencyObject
    {
        // Tests the starting element first, then each visual parent; returns null once it passes
        // the root without a match.
        while (element != null)
        {
            if (element is T match)
            {
                return match;
            }

            element =
                VisualTreeHelper.GetParent(element);
        }

        return null;
    }

    // ------------------------------------------------------------------
    // Event Args
    // ------------------------------------------------------------------

    public sealed class LayerItemEventArgs
        : EventArgs
    {
        /// <summary>
        /// Layer is null for AddRequested, and for SelectionChanged when nothing is selected.
        /// </summary>
        public LayerItemEventArgs(
            LayerItem layer)
        {
            Layer = layer;
        }

        public LayerItem Layer { get; }
    }

    /// <summary>
    /// Describes a completed move within Layers.
    /// </summary>
    public sealed class LayerOrderChangedEventArgs
        : EventArgs
    {
        public LayerOrderChangedEventArgs(
            LayerItem layer,
            int oldIndex,
            int newIndex)
        {
            Layer = layer;
            OldIndex = oldIndex;
            NewIndex = newIndex;
        }

        public LayerItem Layer { get; }

        public int OldIndex { get; }

        public int NewIndex { get; }
    }
}
