/*
 * Implements an interactive one-dimensional curve editor drawn as a horizontal gradient strip.
 * Control points in the unit square appear as draggable thumbs along the bottom edge, and the
 * background is a 512 by 1 bitmap sampled from a spline through the points. Callers pass in one
 * point list for scalar mode, or an active list plus red, green and blue lists for RGB mode. The
 * canvas edits the active list in place: clicking adds a point, dragging or arrow keys move one,
 * and right click, Delete or Backspace removes one. Each edit re-sorts the list, repositions
 * thumbs, redraws, raises PointsChanged and is bracketed by one EditStarted/EditCompleted pair
 * through a shared flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// A curve point with a Guid identity that survives sorting and thumb rebuilds. Only the
/// constructor clamps to 0..1; later assignments to X or Y rely on the caller to clamp.
/// </summary>
internal sealed class CurveEditorPoint
{
    public CurveEditorPoint(float x, float y)
    {
        Id = Guid.NewGuid();
        X = Math.Clamp(x, 0f, 1f);
        Y = Math.Clamp(y, 0f, 1f);
    }

    public Guid Id { get; }

    public float X { get; set; }

    public float Y { get; set; }

    public Float2 ToFloat2()
    {
        return new Float2(X, Y);
    }
}

internal sealed class CurveCanvasReference
{
    /// <summary>
    /// Keeps the caller's list reference rather than a copy, with default drawing opacity 0.34 and
    /// thickness 1.35.
    /// </summary>
    public CurveCanvasReference(IList<CurveEditorPoint> points, Brush brush, double opacity = 0.34, double thickness = 1.35)
    {
        Points = points;
        Brush = brush;
        Opacity = opacity;
        Thickness = thickness;
    }

    public IList<CurveEditorPoint> Points { get; }

    public Brush Brush { get; }

    public double Opacity { get; }

    public double Thickness { get; }
}

internal sealed class CurveGradientCanvas : Canvas
{
    /// <summary>
    /// Half of this (9 px) is subtracted when positioning, so each thumb's centre lands on its
    /// point's X at the bottom edge.
    /// </summary>
    private const double ThumbSize = 18d;
    /// <summary>
    /// Smallest gap kept between neighbouring X values, and also the width of the band at each end
    /// where points count as terminal.
    /// </summary>
    private const float MinimumSpacing = 0.001f;
    /// <summary>
    /// Width of the gradient bitmap in pixels; sample i maps to x = i / 511, so the first and last
    /// pixels fall exactly on 0 and 1.
    /// </summary>
    private const int RenderResolution = 512;
    private const float DefaultSnapStep = 0.05f;

    private IList<CurveEditorPoint> _points = new List<CurveEditorPoint>();
    /// <summary>
    /// The three colour lists are null in scalar mode and are only set by SetRgbModel; they are
    /// drawn but never edited here.
    /// </summary>
    private IList<CurveEditorPoint> _redPoints;
    private IList<CurveEditorPoint> _greenPoints;
    private IList<CurveEditorPoint> _bluePoints;
    private readonly List<CurveGradientThumb> _thumbs = new();
    /// <summary>
    /// Rebuilt from the active points both for drawing and for sampling the Y of a newly added
    /// point.
    /// </summary>
    private readonly Spline1DIrregular _activeSpline = new();
    private readonly Spline1DIrregular _redSpline = new();
    private readonly Spline1DIrregular _greenSpline = new();
    private readonly Spline1DIrregular _blueSpline = new();
    private CurveGradientThumb _selectedThumb;
    private Brush _accentBrush = Brushes.White;
    private System.Windows.Media.Imaging.WriteableBitmap _bitmap;
    /// <summary>
    /// Collapses nested BeginEdit calls so listeners see one EditStarted and one EditCompleted per
    /// gesture.
    /// </summary>
    private bool _editStarted;

    public CurveGradientCanvas()
    {
        Background = Brushes.Black;
        Focusable = true;
        ClipToBounds = false;
        // Thumb positions depend on ActualWidth and ActualHeight, so they must be recomputed on
        // resize.
        SizeChanged += (_, _) => PositionAllThumbs();
        // Preview (tunnelling) events reach the canvas before its child thumbs; the handler itself
        // ignores clicks that start on a thumb.
        PreviewMouseLeftButtonDown += Canvas_PreviewMouseLeftButtonDown;
        PreviewKeyDown += Canvas_PreviewKeyDown;
    }

    public event EventHandler PointsChanged;

    public event EventHandler EditStarted;

    public event EventHandler EditCompleted;

    public event EventHandler<CurvePointSelectionChangedEventArgs> SelectionChanged;

    /// <summary>
    /// A zero or negative value falls back to 0.05 inside Snap.
    /// </summary>
    public float SnapStep { get; set; } = DefaultSnapStep;

    public Guid? SelectedPointId => _selectedThumb?.Point.Id;

    public CurveEditorPoint SelectedPoint => _selectedThumb?.Point;

    public void SetPoints(IList<CurveEditorPoint> points, Guid? selectedPointId = null)
    {
        SetScalarModel(points, Brushes.White, selectedPointId);
    }

    /// <summary>
    /// Clearing the colour lists makes Redraw take the grayscale path. A null accent brush falls
    /// back to white.
    /// </summary>
    public void SetScalarModel(IList<CurveEditorPoint> points, Brush accentBrush, Guid? selectedPointId = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        VerifyAccess();

        _points = points;
        _redPoints = null;
        _greenPoints = null;
        _bluePoints = null;
        _accentBrush = accentBrush ?? Brushes.White;
        RebuildThumbs(selectedPointId);
        Redraw();
    }

    /// <summary>
    /// Redraw only uses the colour lists when all three have at least two points; otherwise it
    /// draws the active list in grayscale.
    /// </summary>
    public void SetRgbModel(
        IList<CurveEditorPoint> activePoints,
        IList<CurveEditorPoint> redPoints,
        IList<CurveEditorPoint> greenPoints,
        IList<CurveEditorPoint> bluePoints,
        Brush accentBrush,
        Guid? selectedPointId = null)
    {
        ArgumentNullException.ThrowIfNull(activePoints);
        ArgumentNullException.ThrowIfNull(redPoints);
        ArgumentNullException.ThrowIfNull(greenPoints);
        ArgumentNullException.ThrowIfNull(bluePoints);
        VerifyAccess();

        _points = activePoints;
        _redPoints = redPoints;
        _greenPoints = greenPoints;
        _bluePoints = bluePoints;
        _accentBrush = accentBrush ?? Brushes.White;
        RebuildThumbs(selectedPointId);
        Redraw();
    }

    /// <summary>
    /// Call after the point list was changed from outside. Without an id, the current selection is
    /// kept when its point still exists.
    /// </summary>
    public void RefreshFromModel(Guid? selectedPointId = null)
    {
        VerifyAccess();
        RebuildThumbs(selectedPointId ?? SelectedPointId);
        Redraw();
    }

    /// <summary>
    /// A null or unknown id clears the selection.
    /// </summary>
    public void SelectPoint(Guid? pointId, bool notify = false)
    {
        var thumb = pointId is null
            ? null
            : _thumbs.FirstOrDefault(item => item.Point.Id == pointId.Value);

        SelectThumb(thumb, notify);
    }

    /// <summary>
    /// Changes only Y. The value is clamped here because the Y setter does not clamp.
    /// </summary>
    public void SetSelectedValue(float value, bool notify = true)
    {
        if (_selectedThumb is null)
            return;

        BeginEdit();
        _selectedThumb.Point.Y = Math.Clamp(value, 0f, 1f);
        _selectedThumb.InvalidateVisual();
        Redraw();

        if (notify)
            PointsChanged?.Invoke(this, EventArgs.Empty);

        EndEdit();
    }

    /// <summary>
    /// Rebuilds every thumb from scratch. Children.Clear removes all children, so the canvas holds
    /// nothing but thumbs. Old thumbs are unhooked so they stop reaching these handlers, and new
    /// thumbs are created in X order without reordering the list itself.
    /// </summary>
    private void RebuildThumbs(Guid? selectedPointId)
    {
        foreach (var thumb in _thumbs)
            DetachThumb(thumb);

        Children.Clear();
        _thumbs.Clear();
        _selectedThumb = null;

        var orderedPoints = _points.OrderBy(item => item.X);
        foreach (var point in orderedPoints)
        {
            var thumb = new CurveGradientThumb(point)
            {
                IsTerminal = IsTerminal(point),
                AccentBrush = _accentBrush
            };

            thumb.DragStarted += Thumb_DragStarted;
            thumb.DragDelta += Thumb_DragDelta;
            thumb.DragCompleted += Thumb_DragCompleted;
            thumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;
            thumb.PreviewMouseRightButtonDown += Thumb_PreviewMouseRightButtonDown;
            thumb.PreviewKeyDown += Thumb_PreviewKeyDown;

            _thumbs.Add(thumb);
            Children.Add(thumb);
            PositionThumb(thumb);
        }

        // Selects without notifying, so a rebuild never raises SelectionChanged by itself.
        SelectPoint(selectedPointId);
    }

    private void DetachThumb(CurveGradientThumb thumb)
    {
        thumb.DragStarted -= Thumb_DragStarted;
        thumb.DragDelta -= Thumb_DragDelta;
        thumb.DragCompleted -= Thumb_DragCompleted;
        thumb.PreviewMouseLeftButtonDown -= Thumb_PreviewMouseLeftButtonDown;
        thumb.PreviewMouseRightButtonDown -= Thumb_PreviewMouseRightButtonDown;
        thumb.PreviewKeyDown -= Thumb_PreviewKeyDown;
    }

    private void PositionAllThumbs()
    {
        foreach (var thumb in _thumbs)
            PositionThumb(thumb);
    }

    private void PositionThumb(CurveGradientThumb thumb)
    {
        // Example: width 400 and X 0.25 give left 100 − 9 = 91. Top places the thumb straddling
        // the bottom edge, and ClipToBounds false lets the lower half show.
        SetLeft(thumb, Math.Clamp(thumb.Point.X, 0f, 1f) * ActualWidth - (ThumbSize / 2d));
        SetTop(thumb, ActualHeight - (ThumbSize / 2d));
    }

    private void Canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A zero width would make the division below meaningless, and clicks on a thumb or any of
        // its descendants belong to that thumb.
        if (ActualWidth <= 0 || FindAncestor<CurveGradientThumb>(e.OriginalSource as DependencyObject) is not null)
            return;

        Focus();
        BeginEdit();

        var x = Math.Clamp((float)(e.GetPosition(this).X / ActualWidth), 0f, 1f);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            x = Snap(x);
        // Y is sampled from the current curve so the new point starts on the curve as currently
        // drawn.
        x = ConstrainNewPointX(x);

        var y = SampleActive(x);
        var point = new CurveEditorPoint(x, y);
        _points.Add(point);
        SortPoints();
        // RefreshFromModel selects the new point silently; the following call repeats the
        // selection with notify so SelectionChanged is raised.
        RefreshFromModel(point.Id);
        SelectPoint(point.Id, true);

        PointsChanged?.Invoke(this, EventArgs.Empty);
        EndEdit();
        e.Handled = true;
    }

    /// <summary>
    /// Not marked handled, so the thumb still starts its own drag after being selected and focused
    /// for keys.
    /// </summary>
    private void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CurveGradientThumb thumb)
            return;

        SelectThumb(thumb, true);
        Keyboard.Focus(thumb);
    }

    private void Thumb_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CurveGradientThumb thumb)
            return;

        // Marked handled even when the removal is refused below.
        e.Handled = true;
        var point = thumb.Point;

        // Keeping at least two points and both end points preserves what Redraw and the spline
        // need.
        if (IsTerminal(point) || _points.Count <= 2)
            return;

        RemovePoint(point);
    }

    private void RemovePoint(CurveEditorPoint point)
    {
        // Checked before removal because the rebuild finds no thumb for the removed id and
        // silently clears the selection. The explicit clear afterwards only exists to raise
        // SelectionChanged.
        var wasSelected = ReferenceEquals(SelectedPoint, point);
        BeginEdit();
        _points.Remove(point);

        RefreshFromModel();
        if (wasSelected)
            SelectThumb(null, true);
        PointsChanged?.Invoke(this, EventArgs.Empty);
        EndEdit();
    }

    private void Thumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // The edit stays open until DragCompleted, so a whole drag counts as one edit however many
        // deltas arrive.
        BeginEdit();
    }

    private void Thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (sender is not CurveGradientThumb thumb || ActualWidth <= 0 || IsTerminal(thumb.Point))
            return;

        var horizontalChange = e.HorizontalChange;
        // Alt scales movement for fine control: 100 px on a 400 px canvas moves 0.25, or 0.0375
        // with Alt.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            horizontalChange *= 0.15;

        var x = thumb.Point.X + (float)(horizontalChange / ActualWidth);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            x = Snap(x);

        // Bounding X between the neighbours keeps the list order; only X moves, while Y keeps its
        // value.
        thumb.Point.X = ConstrainExistingPointX(thumb.Point, x);
        SortPoints();
        PositionThumb(thumb);
        Redraw();
        PointsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        EndEdit();
    }

    private void Thumb_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is CurveGradientThumb thumb)
            HandleKey(thumb, e);
    }

    /// <summary>
    /// Because preview key events tunnel, a key on a focused thumb reaches this handler first via
    /// the selected thumb. Once it sets Handled, the thumb's own handler is skipped.
    /// </summary>
    private void Canvas_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_selectedThumb is not null)
            HandleKey(_selectedThumb, e);
    }

    private void HandleKey(CurveGradientThumb thumb, KeyEventArgs e)
    {
        var point = thumb.Point;
        // Arrow keys move by 0.01, or 0.001 with Shift. Other keys fall through unhandled.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? MinimumSpacing : 0.01f;
        var changed = false;

        switch (e.Key)
        {
            case Key.Delete:
            case Key.Back:
                // A refused delete breaks out without setting Handled.
                if (IsTerminal(point) || _points.Count <= 2)
                    break;

                RemovePoint(point);
                e.Handled = true;
                return;
            case Key.Left:
                if (!IsTerminal(point))
                {
                    BeginEdit();
                    point.X = ConstrainExistingPointX(point, point.X - step);
                    changed = true;
                }
                break;
            case Key.Right:
                if (!IsTerminal(point))
                {
                    BeginEdit();
                    point.X = ConstrainExistingPointX(point, point.X + step);
                    changed = true;
                }
                break;
        }

        if (!changed)
            return;

        SortPoints();
        PositionThumb(thumb);
        Redraw();
        PointsChanged?.Invoke(this, EventArgs.Empty);
        EndEdit();
        e.Handled = true;
    }

    private void SelectThumb(CurveGradientThumb thumb, bool notify)
    {
        _selectedThumb = thumb;

        // Passing null leaves every thumb unselected.
        foreach (var item in _thumbs)
            item.IsSelected = ReferenceEquals(item, thumb);

        if (notify)
            SelectionChanged?.Invoke(this, new CurvePointSelectionChangedEventArgs(thumb?.Point.Id));
    }

    public void Redraw()
    {
        // With fewer than two points the previous background stays as it was.
        if (_points.Count < 2)
            return;

        _bitmap ??= new System.Windows.Media.Imaging.WriteableBitmap(RenderResolution, 1, 96, 96, PixelFormats.Bgra32, null);

        var pixels = new int[RenderResolution];
        var hasRgbPoints =
            _redPoints is { Count: >= 2 } &&
            _greenPoints is { Count: >= 2 } &&
            _bluePoints is { Count: >= 2 };

        if (hasRgbPoints)
        {
            _redSpline.RebuildFromUnsortedData(_redPoints, item => item.X, item => item.Y);
            _greenSpline.RebuildFromUnsortedData(_greenPoints, item => item.X, item => item.Y);
            _blueSpline.RebuildFromUnsortedData(_bluePoints, item => item.X, item => item.Y);

            for (var i = 0; i < RenderResolution; i++)
            {
                // Example: i = 0 gives 0, i = 511 gives 1, and i = 255 gives about 0.499.
                var x = i / (float)(RenderResolution - 1);
                var red = ToByte(_redSpline.Interpolate(x));
                var green = ToByte(_greenSpline.Interpolate(x));
                var blue = ToByte(_blueSpline.Interpolate(x));
                // Packs alpha, red, green and blue from high byte to low. On little-endian memory
                // that becomes B, G, R, A, which matches Bgra32; red 255, green 128 and blue 0
                // give 0xFFFF8000.
                pixels[i] = unchecked((int)0xff000000) | (red << 16) | (green << 8) | blue;
            }
        }
        else
        {
            _activeSpline.RebuildFromUnsortedData(_points, item => item.X, item => item.Y);
            for (var i = 0; i < RenderResolution; i++)
            {
                var x = i / (float)(RenderResolution - 1);
                var value = ToByte(_activeSpline.Interpolate(x));
                pixels[i] = unchecked((int)0xff000000) | (value << 16) | (value << 8) | value;
            }
        }

        // The stride is 512 pixels × 4 bytes per row.
        _bitmap.WritePixels(new Int32Rect(0, 0, RenderResolution, 1), pixels, RenderResolution * 4, 0);

        // A new brush wraps the same bitmap each time, and Fill stretches the single row over the
        // full height.
        var brush = new ImageBrush(_bitmap)
        {
            Stretch = Stretch.Fill
        };

        Background = brush;
        foreach (var thumb in _thumbs)
            thumb.InvalidateVisual();
    }

    private float SampleActive(float x)
    {
        if (_points.Count < 2)
            return Math.Clamp(x, 0f, 1f);

        // Rebuilt because the points may have changed since the last Redraw. With fewer than two
        // points, x itself is returned.
        _activeSpline.RebuildFromUnsortedData(_points, item => item.X, item => item.Y);
        return Math.Clamp(_activeSpline.Interpolate(x), 0f, 1f);
    }

    private void BeginEdit()
    {
        if (_editStarted)
            return;

        _editStarted = true;
        EditStarted?.Invoke(this, EventArgs.Empty);
    }

    private void EndEdit()
    {
        if (!_editStarted)
            return;

        _editStarted = false;
        EditCompleted?.Invoke(this, EventArgs.Empty);
    }

    private float ConstrainNewPointX(float x)
    {
        // These limits sit just inside 0.001 and 0.999.
        var lowest = MathF.BitIncrement(MinimumSpacing);
        var highest = MathF.BitDecrement(1f - MinimumSpacing);
        x = Math.Clamp(x, lowest, highest);

        var previousPoint = _points
            .Where(item => item.X <= x)
            .OrderByDescending(item => item.X)
            .FirstOrDefault();

        // Example: with points at 0, 0.5 and 1 and a click at 0.5, previous is 0.5 and next is 1.
        // That gives min 0.501, so the point is placed at 0.501.
        var nextPoint = _points
            .Where(item => item.X > x)
            .OrderBy(item => item.X)
            .FirstOrDefault();

        // The bounds stay strictly more than MinimumSpacing inside the strip, so a new
        // point never counts as terminal and can always be deleted again.
        var min = previousPoint is null ? lowest : MathF.Max(previousPoint.X + MinimumSpacing, lowest);
        var max = nextPoint is null ? highest : MathF.Min(nextPoint.X - MinimumSpacing, highest);

        // Returns x without the neighbour bounds when the neighbours sit closer than twice MinimumSpacing, so a point
        // added between two crowded points may land within MinimumSpacing of one of them.
        return min > max ? x : Math.Clamp(x, min, max);
    }

    private float ConstrainExistingPointX(CurveEditorPoint point, float x)
    {
        // The index comes from a sorted copy, so this works even when SortPoints cannot reorder
        // the list itself.
        var orderedPoints = _points.OrderBy(item => item.X).ToList();
        var index = orderedPoints.IndexOf(point);
        // First and last points are bounded only by 0 and 1. Example: with neighbours at 0.2 and
        // 0.4, x = 0.45 becomes 0.399.
        var min = index <= 0 ? 0f : orderedPoints[index - 1].X + MinimumSpacing;
        var max = index >= orderedPoints.Count - 1 ? 1f : orderedPoints[index + 1].X - MinimumSpacing;
        return Math.Clamp(x, min, max);
    }

    private float Snap(float value)
    {
        var step = SnapStep <= 0 ? DefaultSnapStep : SnapStep;
        // Example with step 0.05: 0.337 / 0.05 = 6.74, which rounds to 7 and gives 0.35.
        return Math.Clamp(MathF.Round(value / step) * step, 0f, 1f);
    }

    private void SortPoints()
    {
        // Only a List<T> is sorted here; other IList implementations keep their order, and the
        // spline rebuilds accept unsorted data.
        if (_points is List<CurveEditorPoint> points)
            points.Sort((a, b) => a.X.CompareTo(b.X));
    }

    private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T match)
                return match;

            // Content elements such as a Run are not visuals, so VisualTreeHelper.GetParent would
            // throw on them; for those the logical parent is followed instead.
            source = source is Visual or Visual3D
                ? VisualTreeHelper.GetParent(source)
                : (source as FrameworkContentElement)?.Parent;
        }

        return null;
    }

    private static bool IsTerminal(CurveEditorPoint point)
    {
        // Terminal points are the ones closer than MinimumSpacing to either end; they cannot be moved
        // in X or deleted, which keeps the curve defined across the full 0 to 1 range.
        return point.X < MinimumSpacing || point.X > 1f - MinimumSpacing;
    }

    private static byte ToByte(float value)
    {
        // Math.Round rounds halves to even: 0.5 × 255 = 127.5 gives 128.
        return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }
}
