/*
 * Edits a one-dimensional curve on a WPF canvas. The curve is a list of points whose X and Y lie
 * in the unit square, drawn as an interpolated spline over an optional grid and diagonal, with
 * optional reference curves beneath it. Each point gets a CurvePointThumb child placed over it.
 * Pressing on empty canvas adds a point and drags it, pressing a thumb selects and drags it, and
 * right-click, Delete or Backspace remove interior points. Arrow keys nudge the selected point.
 * The caller's point list is changed in place, and every change raises PointsChanged inside one
 * EditStarted/EditCompleted pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;

namespace DalsaTec.Gaea.Controls;

internal sealed class Spline1DCanvas : Canvas
{
    /// <summary>
    /// Each thumb holds its own AccentBrush copy, so the change callback pushes a new brush to the
    /// existing thumbs as well as re-rendering the curve.
    /// </summary>
    public static readonly DependencyProperty CurveBrushProperty = DependencyProperty.Register(
        nameof(CurveBrush),
        typeof(Brush),
        typeof(Spline1DCanvas),
        new FrameworkPropertyMetadata(
            new SolidColorBrush(Color.FromRgb(0xd0, 0xd0, 0x80)),
            FrameworkPropertyMetadataOptions.AffectsRender,
            static (d, _) => ((Spline1DCanvas)d).RefreshThumbBrushes()));

    public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register(
        nameof(ShowGrid),
        typeof(bool),
        typeof(Spline1DCanvas),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowIdentityLineProperty = DependencyProperty.Register(
        nameof(ShowIdentityLine),
        typeof(bool),
        typeof(Spline1DCanvas),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Thumbs are offset by half this size so they are centred on their point.
    /// </summary>
    private const double ThumbSize = 18;
    /// <summary>
    /// Serves three roles: the least X gap kept between neighbouring points, the edge distance
    /// under which a point counts as terminal, and the Shift keyboard nudge step.
    /// </summary>
    private const float MinimumSpacing = 0.001f;
    private const float DefaultSnapStep = 0.05f;

    /// <summary>
    /// Reused for the main curve on every render; reference curves get their own instance so this
    /// one is not overwritten.
    /// </summary>
    private readonly Spline1DIrregular _spline = new();
    private readonly List<CurvePointThumb> _thumbs = [];
    private readonly List<CurveCanvasReference> _referenceCurves = [];
    /// <summary>
    /// The caller's list, not a copy; SetPoints replaces it and edits add, remove and move its
    /// items directly.
    /// </summary>
    private IList<CurveEditorPoint> _points = [];
    private CurvePointThumb _selectedThumb;
    private CurvePointThumb _draggedThumb;
    /// <summary>
    /// Vector from the cursor to the point's centre at press time, so grabbing a thumb off-centre
    /// does not make it jump.
    /// </summary>
    private Vector _dragOffset;
    /// <summary>
    /// Cursor position at press time; the Shift axis lock measures travel from here.
    /// </summary>
    private Point _dragStartMouse;
    /// <summary>
    /// Point's pixel position at press time; Alt fine-drag and the Shift axis lock are measured
    /// against it.
    /// </summary>
    private Point _dragStartPoint;
    private DragAxis _dragAxis;
    /// <summary>
    /// Keeps EditStarted and EditCompleted paired: each is raised only when this flag changes.
    /// </summary>
    private bool _editStarted;

    public Brush CurveBrush
    {
        get => (Brush)GetValue(CurveBrushProperty);
        set => SetValue(CurveBrushProperty, value);
    }

    public bool ShowGrid
    {
        get => (bool)GetValue(ShowGridProperty);
        set => SetValue(ShowGridProperty, value);
    }

    public bool ShowIdentityLine
    {
        get => (bool)GetValue(ShowIdentityLineProperty);
        set => SetValue(ShowIdentityLineProperty, value);
    }

    /// <summary>
    /// A value of zero or less falls back to DefaultSnapStep inside Snap.
    /// </summary>
    public float SnapStep { get; set; } = DefaultSnapStep;

    /// <summary>
    /// The transparent background makes empty areas hit-testable, so presses there reach the
    /// handlers. Focusable lets the canvas take keyboard input for the selected point.
    /// </summary>
    public Spline1DCanvas()
    {
        Focusable = true;
        ClipToBounds = false;
        Background = Brushes.Transparent;

        // Thumb positions are absolute pixels derived from the size, so any resize must reposition
        // them.
        SizeChanged += (_, _) => RebuildVisuals();
        PreviewMouseLeftButtonDown += Canvas_PreviewMouseLeftButtonDown;
        PreviewMouseMove += Canvas_PreviewMouseMove;
        PreviewMouseLeftButtonUp += Canvas_PreviewMouseLeftButtonUp;
        PreviewKeyDown += Canvas_PreviewKeyDown;
        LostMouseCapture += Canvas_LostMouseCapture;
    }

    /// <summary>
    /// PointsChanged fires on every mouse move that changes a point, so one drag can raise it many
    /// times between one EditStarted and one EditCompleted.
    /// </summary>
    public event System.EventHandler PointsChanged;
    public event System.EventHandler EditStarted;
    public event System.EventHandler EditCompleted;
    public event System.EventHandler<CurvePointSelectionChangedEventArgs> SelectionChanged;

    public Guid? SelectedPointId => _selectedThumb?.Point.Id;
    public CurveEditorPoint SelectedPoint => _selectedThumb?.Point;

    /// <summary>
    /// Throws when called off the owning UI thread. The selection is restored by id, and passing
    /// none leaves nothing selected.
    /// </summary>
    public void SetPoints(IList<CurveEditorPoint> points, Guid? selectedPointId = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        VerifyAccess();

        _points = points;
        RebuildThumbs(selectedPointId);
        InvalidateVisual();
    }

    /// <summary>
    /// Null clears the reference curves instead of throwing.
    /// </summary>
    public void SetReferenceCurves(IEnumerable<CurveCanvasReference> references)
    {
        VerifyAccess();
        _referenceCurves.Clear();
        if (references != null)
        {
            _referenceCurves.AddRange(references);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// RebuildThumbs drops the selection, so when no id is given the current selection is carried
    /// over by id.
    /// </summary>
    public void RefreshFromModel(Guid? selectedPointId = null)
    {
        VerifyAccess();
        RebuildThumbs(selectedPointId ?? SelectedPointId);
        InvalidateVisual();
    }

    /// <summary>
    /// An unknown or null id clears the selection. SelectionChanged is raised only when notify is
    /// true, so programmatic selection stays quiet by default.
    /// </summary>
    public void SelectPoint(Guid? pointId, bool notify = false)
    {
        var thumb = pointId.HasValue ? _thumbs.FirstOrDefault(item => item.Point.Id == pointId.Value) : null;
        SelectThumb(thumb, notify);
    }

    /// <summary>
    /// Draws back to front: grid, diagonal, references, then the main curve. Thumbs are child
    /// elements and appear above all of it.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }

        if (ShowGrid)
        {
            DrawGrid(dc);
        }

        if (ShowIdentityLine)
        {
            DrawIdentityLine(dc);
        }

        foreach (var reference in _referenceCurves)
        {
            DrawCurve(dc, reference.Points, reference.Brush, reference.Thickness, reference.Opacity);
        }

        DrawCurve(dc, _points, CurveBrush, 2.2, 1);
    }

    private void DrawGrid(DrawingContext dc)
    {
        // Grid lines are white with low alpha; major lines are roughly twice as opaque as minor
        // ones.
        var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(0x16, 0xff, 0xff, 0xff)), 1);
        var majorPen = new Pen(new SolidColorBrush(Color.FromArgb(0x2e, 0xff, 0xff, 0xff)), 1);

        // Splits each axis into 16 cells, with every fourth line major. For example, i = 4 gives t
        // = 0.25. Adding 0.5 to the rounded pixel centres each 1-pixel line on a pixel so it stays
        // sharp.
        for (int i = 1; i < 16; i++)
        {
            var t = i / 16d;
            var pen = i % 4 == 0 ? majorPen : minorPen;
            var x = Math.Round(t * ActualWidth) + 0.5;
            var y = Math.Round(t * ActualHeight) + 0.5;
            dc.DrawLine(pen, new Point(x, 0), new Point(x, ActualHeight));
            dc.DrawLine(pen, new Point(0, y), new Point(ActualWidth, y));
        }
    }

    private void DrawIdentityLine(DrawingContext dc)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x5f, 0xff, 0xff, 0xff)), 1)
        {
            DashStyle = new DashStyle([3, 3], 0)
        };
        // Y is flipped, so y = x runs from the bottom-left corner to the top-right one.
        dc.DrawLine(pen, new Point(0, ActualHeight), new Point(ActualWidth, 0));
    }

    /// <summary>
    /// Fewer than two points draws nothing. Unsorted input is accepted, because the spline is
    /// rebuilt from unsorted data.
    /// </summary>
    private void DrawCurve(DrawingContext dc, IList<CurveEditorPoint> points, Brush brush, double thickness, double opacity)
    {
        if (points == null || points.Count < 2)
        {
            return;
        }

        var spline = ReferenceEquals(points, _points) ? _spline : new Spline1DIrregular();
        spline.RebuildFromUnsortedData(points, item => item.X, item => item.Y);

        // About one sample per two pixels, at least two; a 300-pixel width gives 150 segments.
        var steps = Math.Max(2, (int)Math.Ceiling(ActualWidth / 2));
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Spline overshoot is clamped to [0, 1] so the line stays inside the canvas. Screen Y
            // is (1 - y) times the height.
            var initial = Math.Clamp(spline.Interpolate(0), 0f, 1f);
            ctx.BeginFigure(new Point(0, (1 - initial) * ActualHeight), false, false);
            for (int i = 1; i <= steps; i++)
            {
                var x = (float)i / steps;
                var y = Math.Clamp(spline.Interpolate(x), 0f, 1f);
                ctx.LineTo(new Point(x * ActualWidth, (1 - y) * ActualHeight), true, false);
            }
        }
        geometry.Freeze();

        // The opacity push must be matched by the Pop below, or it would apply to everything drawn
        // later.
        dc.PushOpacity(opacity);
        dc.DrawGeometry(null, new Pen(brush, thickness), geometry);
        dc.Pop();
    }

    /// <summary>
    /// Handlers are unhooked before the thumbs are dropped so old thumbs no longer call into this
    /// canvas. New thumbs are added in X order, and the selection is restored by id without
    /// notification.
    /// </summary>
    private void RebuildThumbs(Guid? selectedPointId)
    {
        foreach (var thumb in _thumbs)
        {
            DetachThumb(thumb);
        }
        foreach (var thumb in _thumbs)
        {
            Children.Remove(thumb);
        }
        _thumbs.Clear();
        _selectedThumb = null;

        // OrderBy sorts a copy and leaves the caller's list in its own order.
        foreach (var point in _points.OrderBy(item => item.X))
        {
            var thumb = new CurvePointThumb(point)
            {
                IsTerminal = IsTerminal(point),
                AccentBrush = CurveBrush
            };
            thumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;
            thumb.PreviewMouseLeftButtonUp += Thumb_PreviewMouseLeftButtonUp;
            thumb.PreviewMouseRightButtonDown += Thumb_PreviewMouseRightButtonDown;
            thumb.PreviewKeyDown += Thumb_PreviewKeyDown;
            _thumbs.Add(thumb);
            Children.Add(thumb);
            PositionThumb(thumb);
        }

        SelectPoint(selectedPointId);
    }

    private void RefreshThumbBrushes()
    {
        foreach (var thumb in _thumbs)
        {
            thumb.AccentBrush = CurveBrush;
        }
    }

    private void DetachThumb(CurvePointThumb thumb)
    {
        thumb.PreviewMouseLeftButtonDown -= Thumb_PreviewMouseLeftButtonDown;
        thumb.PreviewMouseLeftButtonUp -= Thumb_PreviewMouseLeftButtonUp;
        thumb.PreviewMouseRightButtonDown -= Thumb_PreviewMouseRightButtonDown;
        thumb.PreviewKeyDown -= Thumb_PreviewKeyDown;
    }

    private void RebuildVisuals()
    {
        foreach (var thumb in _thumbs)
        {
            PositionThumb(thumb);
        }

        InvalidateVisual();
    }

    /// <summary>
    /// Out-of-range coordinates are clamped, so such a point sits on the edge. For example, X = 1.2
    /// on a 400-pixel width gives left = 400 - 9 = 391.
    /// </summary>
    private void PositionThumb(CurvePointThumb thumb)
    {
        var left = (thumb.Point.X.Clamp(0f, 1f) * ActualWidth) - (ThumbSize / 2);
        var top = ((1 - thumb.Point.Y.Clamp(0f, 1f)) * ActualHeight) - (ThumbSize / 2);
        Canvas.SetLeft(thumb, left);
        Canvas.SetTop(thumb, top);
    }

    /// <summary>
    /// Tunnelling events reach the canvas before the thumb, so presses inside a thumb are left to
    /// the thumb's own handler. A zero-sized canvas cannot map a press to unit coordinates.
    /// </summary>
    private void Canvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindVisualAncestor<CurvePointThumb>(e.OriginalSource as DependencyObject) != null ||
            ActualWidth <= 0 ||
            ActualHeight <= 0)
        {
            return;
        }

        Focus();
        BeginEdit();
        var mouse = e.GetPosition(this);
        var x = ((float)(mouse.X / ActualWidth)).Clamp(0f, 1f);
        // Screen Y grows downward, so curve Y is flipped.
        var y = (1f - (float)(mouse.Y / ActualHeight)).Clamp(0f, 1f);
        var modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            x = Snap(x);
            y = Snap(y);
        }
        // Applied after snapping so a snapped value still keeps its distance from its neighbours
        // and off the edges.
        x = ConstrainNewPointX(x);

        var point = new CurveEditorPoint(x, y);
        _points.Add(point);
        SortPoints();
        // RefreshFromModel selects the new point silently; SelectPoint then raises
        // SelectionChanged for it.
        RefreshFromModel(point.Id);
        SelectPoint(point.Id, true);
        RaisePointsChanged();

        // The new point is dragged at once. A zero offset makes it follow the cursor directly,
        // even if clamping moved it away from the press.
        _draggedThumb = _thumbs.First(item => item.Point.Id == point.Id);
        _dragOffset = default;
        _dragStartMouse = mouse;
        _dragStartPoint = GetPointPosition(point);
        _dragAxis = DragAxis.None;
        CaptureMouse();
        e.Handled = true;
    }

    private void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CurvePointThumb thumb)
        {
            return;
        }

        // A thumb press selects and starts a drag; mouse capture keeps move and release events
        // coming to the canvas even off-bounds.
        SelectThumb(thumb, true);
        _draggedThumb = thumb;
        var mouse = e.GetPosition(this);
        var point = GetPointPosition(thumb.Point);
        _dragOffset = point - mouse;
        _dragStartMouse = mouse;
        _dragStartPoint = point;
        _dragAxis = DragAxis.None;
        BeginEdit();
        CaptureMouse();
        // Focusing the thumb routes arrow and Delete keys to it.
        Keyboard.Focus(thumb);
        e.Handled = true;
    }

    private void Thumb_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CurvePointThumb thumb)
        {
            return;
        }

        // The event is marked handled even when nothing is removed. Terminal points stay, and a
        // curve never drops below two points.
        e.Handled = true;
        var point = thumb.Point;
        if (IsTerminal(point) || _points.Count <= 2)
        {
            return;
        }

        RemovePoint(point);
    }

    /// <summary>
    /// wasSelected is read before the rebuild. The rebuild cannot find the removed id and clears
    /// the selection silently, so SelectThumb(null, true) then reports the change.
    /// </summary>
    private void RemovePoint(CurveEditorPoint point)
    {
        var wasSelected = ReferenceEquals(SelectedPoint, point);
        BeginEdit();
        _points.Remove(point);
        RefreshFromModel();
        if (wasSelected)
        {
            SelectThumb(null, true);
        }
        RaisePointsChanged();
        EndEdit();
    }

    private void Canvas_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Only a live drag with the left button still down moves a point.
        if (_draggedThumb == null ||
            e.LeftButton != MouseButtonState.Pressed ||
            ActualWidth <= 0 ||
            ActualHeight <= 0)
        {
            return;
        }

        var mouse = e.GetPosition(this);
        var modifiers = Keyboard.Modifiers;
        var point = mouse + _dragOffset;
        // Alt scales movement to 15% of the cursor's travel from the start point; for example, 100
        // pixels moves the point 15.
        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            var delta = point - _dragStartPoint;
            point = _dragStartPoint + (delta * 0.15);
        }

        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            // The locked axis is picked once the cursor has travelled 3 pixels (sum of |dx| and
            // |dy|). A move of (5, 2) locks horizontally, and the lock holds until Shift is
            // released.
            if (_dragAxis == DragAxis.None)
            {
                var axisDelta = mouse - _dragStartMouse;
                if (Math.Abs(axisDelta.X) + Math.Abs(axisDelta.Y) >= 3)
                {
                    _dragAxis = Math.Abs(axisDelta.X) >= Math.Abs(axisDelta.Y) ? DragAxis.Horizontal : DragAxis.Vertical;
                }
            }

            if (_dragAxis == DragAxis.Horizontal)
            {
                point.Y = _dragStartPoint.Y;
            }
            else if (_dragAxis == DragAxis.Vertical)
            {
                point.X = _dragStartPoint.X;
            }
        }
        else
        {
            _dragAxis = DragAxis.None;
        }

        var curvePoint = _draggedThumb.Point;
        var y = (1 - (float)(point.Y / ActualHeight)).Clamp(0f, 1f);
        // Terminal points keep their X and move only vertically.
        var x = curvePoint.X;
        if (!IsTerminal(curvePoint))
        {
            x = ConstrainExistingPointX(curvePoint, ((float)(point.X / ActualWidth)).Clamp(0f, 1f));
        }
        // Snapping follows the neighbour constraint and is constrained again, so a snapped X
        // cannot cross a neighbour.
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            if (!IsTerminal(curvePoint))
            {
                x = ConstrainExistingPointX(curvePoint, Snap(x));
            }
            y = Snap(y);
        }

        // Skips redundant updates and PointsChanged events when the cursor moved but the point did
        // not.
        if (Math.Abs(curvePoint.X - x) < float.Epsilon && Math.Abs(curvePoint.Y - y) < float.Epsilon)
        {
            return;
        }

        curvePoint.X = x;
        curvePoint.Y = y;
        // The thumb is moved, not rebuilt, so the drag and mouse capture carry on after the point
        // changes order.
        SortPoints();
        PositionThumb(_draggedThumb);
        InvalidateVisual();
        RaisePointsChanged();
        e.Handled = true;
    }

    private void Canvas_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Both release handlers call CompleteDrag; it returns early without a drag, so a second
        // call is harmless.
        CompleteDrag();
        e.Handled = true;
    }

    private void Thumb_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        CompleteDrag();
        e.Handled = true;
    }

    private void Canvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Losing capture ends the drag. Capture is already gone, so it is not released again.
        if (_draggedThumb != null)
        {
            CompleteDrag(false);
        }
    }

    private void CompleteDrag(bool releaseCapture = true)
    {
        if (_draggedThumb == null)
        {
            return;
        }

        // Cleared before ReleaseMouseCapture, which raises LostMouseCapture; the null check there
        // then keeps the drag from finishing twice.
        _draggedThumb = null;
        _dragAxis = DragAxis.None;
        if (releaseCapture && IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
        EndEdit();
    }

    private void Thumb_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is CurvePointThumb thumb)
        {
            HandleKey(thumb, e);
        }
    }

    private void Canvas_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // As an ancestor, this tunnelling handler runs before the focused thumb's. Once it marks a
        // key handled, the thumb's handler is skipped, so a nudge applies once.
        if (_selectedThumb == null)
        {
            return;
        }

        HandleKey(_selectedThumb, e);
    }

    private void HandleKey(CurvePointThumb thumb, KeyEventArgs e)
    {
        var point = thumb.Point;
        // Plain arrows move by 0.01, and Shift arrows by 0.001 for fine steps.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? MinimumSpacing : 0.01f;
        var changed = false;

        switch (e.Key)
        {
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
            case Key.Up:
                BeginEdit();
                point.Y = (point.Y + step).Clamp(0f, 1f);
                changed = true;
                break;
            case Key.Down:
                BeginEdit();
                point.Y = (point.Y - step).Clamp(0f, 1f);
                changed = true;
                break;
            case Key.Delete:
            case Key.Back:
                // Delete and Backspace follow the same rules as right-click. RemovePoint raises
                // its own events and edit bracket, hence the early return.
                if (!IsTerminal(point) && _points.Count > 2)
                {
                    RemovePoint(point);
                    e.Handled = true;
                }
                return;
        }

        if (!changed)
        {
            return;
        }

        SortPoints();
        // The nudged thumb is moved rather than rebuilt, so it keeps keyboard focus.
        PositionThumb(thumb);
        InvalidateVisual();
        RaisePointsChanged();
        EndEdit();
        e.Handled = true;
    }

    /// <summary>
    /// Exactly one thumb, or none for null, is flagged selected. The event carries the point id, or
    /// null when cleared.
    /// </summary>
    private void SelectThumb(CurvePointThumb thumb, bool notify)
    {
        _selectedThumb = thumb;
        foreach (var item in _thumbs)
        {
            item.IsSelected = ReferenceEquals(item, thumb);
        }

        if (notify)
        {
            SelectionChanged?.Invoke(this, new CurvePointSelectionChangedEventArgs(thumb?.Point.Id));
        }
    }

    /// <summary>
    /// Repeated calls during one edit do nothing, so one drag raises EditStarted only once.
    /// </summary>
    private void BeginEdit()
    {
        if (_editStarted)
        {
            return;
        }

        _editStarted = true;
        EditStarted?.Invoke(this, System.EventArgs.Empty);
    }

    private void EndEdit()
    {
        if (!_editStarted)
        {
            return;
        }

        _editStarted = false;
        EditCompleted?.Invoke(this, System.EventArgs.Empty);
    }

    private float ConstrainNewPointX(float x)
    {
        // The bounds stay strictly more than MinimumSpacing inside the strip, so a new point never
        // counts as terminal.
        var lowest = MathF.BitIncrement(MinimumSpacing);
        var highest = MathF.BitDecrement(1f - MinimumSpacing);
        // Picks the nearest existing X at or below x and the nearest above it, then keeps
        // MinimumSpacing from each. For neighbours at 0.2 and 0.5, x = 0.2 becomes 0.201. When the
        // gap is too narrow, min exceeds max and x is returned only edge-clamped.
        x = x.Clamp(lowest, highest);

        var lower = _points
            .Where(item => item.X <= x)
            .OrderByDescending(item => item.X)
            .FirstOrDefault();
        var upper = _points
            .Where(item => item.X > x)
            .OrderBy(item => item.X)
            .FirstOrDefault();

        var min = lower != null ? MathF.Max(lower.X + MinimumSpacing, lowest) : lowest;
        var max = upper != null ? MathF.Min(upper.X - MinimumSpacing, highest) : highest;
        return min <= max ? x.Clamp(min, max) : x;
    }

    /// <summary>
    /// Neighbours come from a sorted copy at index ± 1. The first and last points are bounded by 0
    /// and 1 instead. For neighbours at 0.3 and 0.6, a requested 0.65 becomes 0.599.
    /// </summary>
    private float ConstrainExistingPointX(CurveEditorPoint point, float x)
    {
        var ordered = _points.OrderBy(item => item.X).ToList();
        var index = ordered.IndexOf(point);
        var min = index <= 0 ? 0f : ordered[index - 1].X + MinimumSpacing;
        var max = index >= ordered.Count - 1 ? 1f : ordered[index + 1].X - MinimumSpacing;
        return x.Clamp(min, max);
    }

    /// <summary>
    /// Rounds to the nearest multiple of the step; with 0.05, an input of 0.37 gives 7.4, which
    /// rounds to 7 and returns 0.35.
    /// </summary>
    private float Snap(float value)
    {
        var step = SnapStep <= 0 ? DefaultSnapStep : SnapStep;
        return (MathF.Round(value / step) * step).Clamp(0f, 1f);
    }

    /// <summary>
    /// The inverse of the pixel-to-unit mapping in the mouse handlers, with the same clamping and Y
    /// flip.
    /// </summary>
    private Point GetPointPosition(CurveEditorPoint point)
    {
        return new Point(
            point.X.Clamp(0f, 1f) * ActualWidth,
            (1 - point.Y.Clamp(0f, 1f)) * ActualHeight);
    }

    /// <summary>
    /// Only a List is sorted. Other IList types keep the caller's order, but drawing and neighbour
    /// constraints sort their own copies.
    /// </summary>
    private void SortPoints()
    {
        if (_points is List<CurveEditorPoint> list)
        {
            list.Sort((a, b) => a.X.CompareTo(b.X));
        }
    }

    private static bool IsTerminal(CurveEditorPoint point)
    {
        // Any point closer than 0.001 to either edge counts as an end point. New points do not,
        // since ConstrainNewPointX keeps them more than that far inside.
        return point.X < MinimumSpacing || point.X > 1f - MinimumSpacing;
    }

    private void RaisePointsChanged()
    {
        PointsChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Stays None until a Shift-drag has travelled far enough to choose an axis.
    /// </summary>
    private enum DragAxis
    {
        None,
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Climbs from the clicked element using visual parents for visuals and logical parents for
    /// content elements such as text runs. A click on text inside a thumb is therefore still found,
    /// and the walk returns null past the root.
    /// </summary>
    private static T FindVisualAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        var current = source;
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            if (current is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                current = VisualTreeHelper.GetParent(current);
                continue;
            }

            if (current is FrameworkContentElement contentElement)
            {
                current = contentElement.Parent;
                continue;
            }

            current = LogicalTreeHelper.GetParent(current);
        }

        return null;
    }
}

/// <summary>
/// PointId is null when the selection was cleared.
/// </summary>
internal sealed class CurvePointSelectionChangedEventArgs : System.EventArgs
{
    public CurvePointSelectionChangedEventArgs(Guid? pointId)
    {
        PointId = pointId;
    }

    public Guid? PointId { get; }
}
