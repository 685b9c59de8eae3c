/*
 * Draws one round 32-pixel marker per annotation on a canvas and places each marker from its UV
 * through the UVToScreen delegate. Bind hooks the bound controller's store Changed event and its
 * SelectionChanged event, then builds every marker. Unbind detaches both and empties the canvas,
 * and Dispose only unbinds. Add, update and remove changes touch a single marker, and any other
 * change kind rebuilds them all. Dragging a marker with the left button moves its annotation
 * through ScreenToUV once the pointer passes a 3-pixel threshold, and mouse capture marks the
 * start and end of the drag.
 */
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls.Annotations;

/// <summary>
/// Map markers placed over the viewport from their UV coordinates.
/// </summary>
public partial class AnnotationLayer : UserControl, IDisposable
{
    /// <summary>
    /// When null, RefreshPositions returns at once, so markers keep whatever position they last
    /// had.
    /// </summary>
    public Func<Vector2, Point>? UVToScreen { get; set; }

    /// <summary>
    /// When null, markers cannot be dragged even if AllowMove is true.
    /// </summary>
    public Func<Point, Vector2>? ScreenToUV { get; set; }

    /// <summary>
    /// Read only inside RefreshPositions, so a change shows up on the next refresh.
    /// </summary>
    public bool ShowAnnotations { get; set; } = true;

    public bool AllowMove { get; set; } = true;

    /// <summary>
    /// Receives the annotation's Icon string; a null result falls back to a text glyph chosen from
    /// the annotation kind.
    /// </summary>
    public Func<string, ImageSource?>? IconResolver { get; set; }

    /// <summary>
    /// Raised on a double-click only for Note annotations, but from the context menu's Edit item
    /// for every kind.
    /// </summary>
    public event Action<Guid>? EditRequested;

    /// <summary>
    /// Raised once per drag, when the pointer first moves past the threshold.
    /// </summary>
    public event Action<Guid>? DragStarted;

    /// <summary>
    /// Raised when capture is lost, and only if the drag actually moved the annotation.
    /// </summary>
    public event Action<Guid>? DragCompleted;

    /// <summary>
    /// One Border per annotation id; each Border's Tag holds the same id so the mouse handlers can
    /// find their annotation.
    /// </summary>
    private readonly Dictionary<Guid, Border> markers = [];
    private AnnotationController? controller;
    /// <summary>
    /// Set only while a left press holds mouse capture for a possible drag; MarkerLostCapture
    /// clears it.
    /// </summary>
    private Guid? dragId;
    private Point dragStart;
    private bool hasMoved;

    public AnnotationLayer()
    {
        InitializeComponent();
        // Resizing the layer reruns placement so markers follow the new layout.
        SizeChanged += (_, _) => RefreshPositions();
    }

    public void Bind(AnnotationController value)
    {
        // Unbinding first keeps the previous controller from still raising events into this layer.
        Unbind();
        controller = value;
        controller.Store.Changed += OnStoreChanged;
        controller.SelectionChanged += OnSelectionChanged;
        Rebuild();
    }

    public void Unbind()
    {
        if (controller is not null)
        {
            controller.Store.Changed -= OnStoreChanged;
            controller.SelectionChanged -= OnSelectionChanged;
        }
        controller = null;
        dragId = null;
        Rebuild();
    }

    public void Dispose()
    {
        Unbind();
    }

    public void RefreshPositions()
    {
        if (controller is null || UVToScreen is null)
        {
            return;
        }
        // Ids the store no longer knows are skipped and their markers stay where they were.
        foreach ((Guid id, Border border) in markers)
        {
            Annotation? note = controller.Store.Find(id);
            if (note is null)
            {
                continue;
            }
            Point point = UVToScreen(note.UV);
            // The marker is 32 by 32, so these offsets center it horizontally and sit its bottom
            // edge on the point: a point at (100, 200) gives left 84, top 168.
            Canvas.SetLeft(border, point.X - 16.0);
            Canvas.SetTop(border, point.Y - 32.0);
            // A non-finite coordinate from the mapping collapses the marker instead of placing it
            // at NaN or infinity.
            border.Visibility = ShowAnnotations && note.Visible && double.IsFinite(point.X) && double.IsFinite(point.Y)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnStoreChanged(AnnotationChange change)
    {
        if (controller is null)
        {
            return;
        }
        switch (change.Kind)
        {
            case AnnotationChangeKind.Added:
                AddMarker(change.Id);
                break;
            case AnnotationChangeKind.Updated:
                UpdateMarker(change.Id);
                break;
            case AnnotationChangeKind.Removed:
                RemoveMarker(change.Id);
                break;
            // Any other change kind is handled by rebuilding every marker from the store.
            default:
                Rebuild();
                break;
        }
    }

    private void OnSelectionChanged(Guid? _)
    {
        RefreshSelection();
    }

    private void Rebuild()
    {
        MarkerCanvas.Children.Clear();
        markers.Clear();
        if (controller is null)
        {
            return;
        }
        foreach (Annotation item in controller.Store.Items)
        {
            AddMarker(item.Id);
        }
    }

    private void AddMarker(Guid id)
    {
        Annotation? note = controller?.Store.Find(id);
        // An id that already has a marker is ignored, so a repeated Added change cannot create a
        // second marker.
        if (note is null || markers.ContainsKey(id))
        {
            return;
        }
        Border border = new()
        {
            Width = 32.0,
            Height = 32.0,
            CornerRadius = new CornerRadius(16.0),
            Background = new SolidColorBrush(Color.FromArgb(225, 20, 20, 20)),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1.0),
            Cursor = Cursors.Hand,
            Child = CreateIcon(note),
            Tag = id,
            ToolTip = note.Name
        };
        border.MouseLeftButtonDown += MarkerDown;
        border.MouseMove += MarkerMove;
        border.MouseLeftButtonUp += MarkerUp;
        border.LostMouseCapture += MarkerLostCapture;
        border.MouseRightButtonUp += MarkerRightClick;
        MarkerCanvas.Children.Add(border);
        markers.Add(id, border);
        // Applies the tooltip, icon and selection border, and places the new marker through
        // RefreshPositions.
        UpdateMarker(id);
    }

    private UIElement CreateIcon(Annotation note)
    {
        ImageSource? source = IconResolver?.Invoke(note.Icon);
        if (source is not null)
        {
            return new Image { Source = source, Width = 22.0, Height = 22.0, Stretch = Stretch.Uniform };
        }
        // Fallback glyph when no image is resolved; unknown kinds get a plain dot.
        string symbol = note.Kind switch
        {
            AnnotationKind.CameraShot => "▣",
            AnnotationKind.Note => "✎",
            AnnotationKind.Flag => "⚑",
            _ => "●"
        };
        return new TextBlock
        {
            Text = symbol,
            Foreground = SafeBrush(note.Color),
            FontSize = 19.0,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
    }

    /// <summary>
    /// ColorConverter throws on a string it cannot parse, and the catch turns any such failure into
    /// a white brush.
    /// </summary>
    internal static Brush SafeBrush(string color)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }
        catch
        {
            return Brushes.White;
        }
    }

    private void UpdateMarker(Guid id)
    {
        Annotation? note = controller?.Store.Find(id);
        if (note is null || !markers.TryGetValue(id, out Border? border))
        {
            return;
        }
        // Trim drops the trailing newline when the description is empty.
        border.ToolTip = (note.Name + "\n" + note.Description).Trim();
        border.Child = CreateIcon(note);
        border.BorderBrush = (controller?.SelectedId == id ? Brushes.Orange : Brushes.White);
        border.BorderThickness = controller?.SelectedId == id ? new Thickness(2.0) : new Thickness(1.0);
        // RefreshPositions walks every marker, so one update repositions the whole layer.
        RefreshPositions();
    }

    private void RemoveMarker(Guid id)
    {
        if (!markers.Remove(id, out Border? border))
        {
            return;
        }
        MarkerCanvas.Children.Remove(border);
    }

    private void RefreshSelection()
    {
        if (controller is null)
        {
            return;
        }
        foreach (KeyValuePair<Guid, Border> marker in markers)
        {
            marker.Value.BorderBrush = (controller.SelectedId == marker.Key ? Brushes.Orange : Brushes.White);
            marker.Value.BorderThickness = controller.SelectedId == marker.Key ? new Thickness(2.0) : new Thickness(1.0);
        }
    }

    private void MarkerDown(object sender, MouseButtonEventArgs e)
    {
        if (controller is null || sender is not Border border || border.Tag is not Guid id)
        {
            return;
        }
        // Selection happens before the click-count check, so both clicks of a double-click select.
        controller.Select(id);
        // A double-click returns before capture, so it never starts a drag.
        if (e.ClickCount == 2)
        {
            controller.Activate(id);
            if (controller.Store.Find(id)?.Kind == AnnotationKind.Note)
            {
                EditRequested?.Invoke(id);
            }
            e.Handled = true;
            return;
        }
        if (!AllowMove || ScreenToUV is null)
        {
            return;
        }
        dragId = id;
        dragStart = e.GetPosition(MarkerCanvas);
        hasMoved = false;
        // Capture keeps move events coming to this marker even when the pointer leaves it. The
        // capture loss that follows is where the drag ends.
        border.CaptureMouse();
        e.Handled = true;
    }

    private void MarkerMove(object sender, MouseEventArgs e)
    {
        if (dragId is not Guid id || sender is not Border border || !border.IsMouseCaptured || ScreenToUV is null ||
            controller is null)
        {
            return;
        }
        Point current = e.GetPosition(MarkerCanvas);
        // The drag starts once either axis moves more than 3 pixels: a press at (50, 50) then a
        // move to (52, 54) starts it because Y changed by 4. Smaller moves leave the annotation
        // where it is, so a plain click does not move it.
        if (!hasMoved && (Math.Abs(current.X - dragStart.X) > 3.0 || Math.Abs(current.Y - dragStart.Y) > 3.0))
        {
            hasMoved = true;
            DragStarted?.Invoke(id);
        }
        if (hasMoved)
        {
            // Moves the annotation in the store; the marker itself is only repositioned from the
            // store's UV.
            controller.Store.Move(id, ScreenToUV(current));
        }
        e.Handled = true;
    }

    private void MarkerUp(object sender, MouseButtonEventArgs e)
    {
        if (dragId is null || sender is not Border border)
        {
            return;
        }
        // Releasing capture raises LostMouseCapture, which finishes the drag.
        border.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void MarkerLostCapture(object sender, MouseEventArgs e)
    {
        // Capture can also be lost without a button release, and that still ends the drag and
        // raises DragCompleted if it moved.
        if (dragId is Guid id && hasMoved)
        {
            DragCompleted?.Invoke(id);
        }
        dragId = null;
        hasMoved = false;
    }

    private void MarkerRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border || border.Tag is not Guid id || controller is null)
        {
            return;
        }
        controller.Select(id);
        // A new menu is built on every right-click, so the camera item matches the annotation's
        // current kind.
        ContextMenu menu = new();
        AddMenu(menu, "Go To / Restore Camera", () => controller.Activate(id));
        AddMenu(menu, "Edit...", () => EditRequested?.Invoke(id));
        if (controller.Store.Find(id)?.Kind == AnnotationKind.CameraShot)
        {
            AddMenu(menu, "Update from Current Camera", () => controller.UpdateCamera(id));
        }
        menu.Items.Add(new Separator());
        AddMenu(menu, "Duplicate", () => controller.Duplicate(id));
        AddMenu(menu, "Delete", () => controller.Delete(id));
        border.ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private static void AddMenu(ContextMenu menu, string title, Action action)
    {
        MenuItem item = new() { Header = title };
        // The action runs only when the item is clicked, not when the menu is built.
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }
}
