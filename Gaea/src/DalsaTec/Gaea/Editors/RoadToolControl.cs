/*
 * Provides a square WPF element for editing an ordered list of normalized 2D points that a
 * Spline2D turns into cubic Bézier segments, drawn as a road over an optional grid. Public methods
 * and the mouse, wheel and keyboard handlers change Points and _spline together and keep the
 * selection set's indices in step. Structural edits push a Snapshot onto the undo stack before
 * mutating. Drags instead record start positions and a start snapshot, move points live with
 * non-final PointsChanged events, and commit one undo step in EndDrag. Redraw requests only set
 * per-layer dirty flags, and one pending Render-priority dispatcher operation repaints the three
 * DrawingVisual layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine.Processing._2D;

namespace DalsaTec.Gaea.Editors;

public sealed class RoadToolControl : FrameworkElement
{
    /// <summary>
    /// Holds copies of the point list, the sorted selection and the primary index. It is captured
    /// before an edit and restored by Undo and Redo through SetPointsCore.
    /// </summary>
    private sealed record Snapshot(Vector2[] Points, int[] Selection, int SelectedIndex);

    private enum DragKind
    {
        None,
        Points,
        Shape
    }

    /// <summary>
    /// Maximum undo depth. When a push exceeds it, PushUndo drops the oldest entry.
    /// </summary>
    private const int HistoryLimit = 100;

    private readonly Stack<Snapshot> _undo = new Stack<Snapshot>();

    private readonly Stack<Snapshot> _redo = new Stack<Snapshot>();

    private bool _showGrid;

    /// <summary>
    /// Primary selected index, or -1 when nothing is selected. The selection helpers set it to a
    /// member of _selection or to -1.
    /// </summary>
    private int _selectedIndex = -1;

    private double _pointRadius = 0.008;

    private double _selectedPointRadius = 0.013;

    private double _splineThickness = 0.004;

    private Brush _backgroundBrush = new SolidColorBrush(Color.FromArgb(48, 24, 28, 34));

    private Pen _gridPen = new Pen(new SolidColorBrush(Color.FromArgb(32, 255, 255, 255)), 1.0);

    private Pen _majorGridPen = new Pen(new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), 1.0);

    private Pen _pointPen = new Pen(new SolidColorBrush(Color.FromArgb(150, 60, 130, 170)), 2.0);

    private Pen _selectedPointPen = new Pen(new SolidColorBrush(Color.FromArgb(190, 255, 235, 125)), 2.0);

    private Brush _pointBrush = new SolidColorBrush(Color.FromArgb(150, 0, 120, 190));

    private Brush _selectedPointBrush = new SolidColorBrush(Color.FromArgb(190, 255, 215, 0));

    private Brush _splineBrush = new SolidColorBrush(Color.FromArgb(150, 60, 130, 170));

    private Brush _splineOutlineBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

    private readonly Spline2D _spline = new Spline2D();

    private readonly DrawingVisual _backgroundVisual = new DrawingVisual();

    private readonly DrawingVisual _splineVisual = new DrawingVisual();

    private readonly DrawingVisual _pointsVisual = new DrawingVisual();

    private readonly HashSet<int> _selection = new HashSet<int>();

    /// <summary>
    /// Pending render operation. ScheduleRedraw checks it so that many requests in one dispatcher
    /// turn queue a single repaint.
    /// </summary>
    private DispatcherOperation? _redrawOperation;

    /// <summary>
    /// Dirty flags, one per visual layer. RenderPendingVisuals consumes them and clears each flag
    /// before drawing that layer.
    /// </summary>
    private bool _redrawBackground;

    private bool _redrawSpline;

    private bool _redrawPoints;

    private DragKind _dragKind;

    private int _dragPrimaryIndex = -1;

    private Point _dragStartMouse;

    /// <summary>
    /// Position of each dragged point when the drag began, keyed by index. Every mouse move offsets
    /// these start values rather than the current points, so snapping and clamping never accumulate
    /// across moves.
    /// </summary>
    private Dictionary<int, Vector2>? _dragStartPositions;

    /// <summary>
    /// Set by the first drag update. EndDrag records an undo step only when this is true, so a
    /// click with no movement leaves the history untouched.
    /// </summary>
    private bool _dragModified;

    /// <summary>
    /// State captured at drag start. EndDrag pushes it as the single undo entry for the whole drag.
    /// </summary>
    private Snapshot? _dragStartSnapshot;

    /// <summary>
    /// Coordinates are normalized: 0 to 1 on each axis maps to the control's width and height
    /// through ToControlPoint.
    /// </summary>
    public List<Vector2> Points { get; set; } = new List<Vector2>();

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Compared against squared pixel distances in TryFindNearestSplinePoint, so it is measured in
    /// control pixels, not normalized units.
    /// </summary>
    public double SplineHitRadius { get; set; } = 0.5;

    /// <summary>
    /// On a 500-pixel-wide control the default 0.048 gives a pick radius of 24 pixels.
    /// </summary>
    public double HitRadius { get; set; } = 0.048;

    /// <summary>
    /// Squared and compared against pixel distances in SnapPoints.
    /// </summary>
    public double SnapDistance { get; set; } = 0.04;

    /// <summary>
    /// Grid spacing in pixels, used by SnapGrid. DrawBackground overwrites it with ActualWidth / 20
    /// on every background draw, so a 400-pixel control gets 20.
    /// </summary>
    public double GridSize { get; set; } = 128.0;

    /// <summary>
    /// When true, Clamp limits both coordinates to [0, 1], group moves are limited by
    /// ClampGroupDelta, and wheel zoom-in is limited by GetMaximumScale.
    /// </summary>
    public bool ClampTo01 { get; set; }

    public bool ShowGrid
    {
        get
        {
            return _showGrid;
        }
        set
        {
            if (_showGrid != value)
            {
                _showGrid = value;
                RequestBackgroundRedraw();
            }
        }
    }

    public bool SnapToGrid { get; set; }

    public bool SnapToPoints { get; set; }

    public bool AllowMultiSelect { get; set; }

    /// <summary>
    /// The private setter requests a points redraw only when the value actually changes.
    /// </summary>
    public int SelectedIndex
    {
        get
        {
            return _selectedIndex;
        }
        private set
        {
            if (_selectedIndex != value)
            {
                _selectedIndex = value;
                RequestPointsRedraw();
            }
        }
    }

    /// <summary>
    /// Returns a sorted copy, so callers cannot alter the internal set and see a stable order.
    /// </summary>
    public IReadOnlyCollection<int> SelectedIndices => new List<int>(_selection.OrderBy((int x) => x)).AsReadOnly();

    public double PointRadius
    {
        get
        {
            return _pointRadius;
        }
        set
        {
            if (!_pointRadius.Equals(value))
            {
                _pointRadius = value;
                RequestPointsRedraw();
            }
        }
    }

    public double SelectedPointRadius
    {
        get
        {
            return _selectedPointRadius;
        }
        set
        {
            if (!_selectedPointRadius.Equals(value))
            {
                _selectedPointRadius = value;
                RequestPointsRedraw();
            }
        }
    }

    public double SplineThickness
    {
        get
        {
            return _splineThickness;
        }
        set
        {
            if (!_splineThickness.Equals(value))
            {
                _splineThickness = value;
                RequestSplineRedraw();
            }
        }
    }

    public Brush BackgroundBrush
    {
        get
        {
            return _backgroundBrush;
        }
        set
        {
            _backgroundBrush = value;
            RequestBackgroundRedraw();
        }
    }

    public Pen GridPen
    {
        get
        {
            return _gridPen;
        }
        set
        {
            _gridPen = value;
            RequestBackgroundRedraw();
        }
    }

    public Pen MajorGridPen
    {
        get
        {
            return _majorGridPen;
        }
        set
        {
            _majorGridPen = value;
            RequestBackgroundRedraw();
        }
    }

    public Pen PointPen
    {
        get
        {
            return _pointPen;
        }
        set
        {
            _pointPen = value;
            RequestPointsRedraw();
        }
    }

    public Pen SelectedPointPen
    {
        get
        {
            return _selectedPointPen;
        }
        set
        {
            _selectedPointPen = value;
            RequestPointsRedraw();
        }
    }

    public Brush PointBrush
    {
        get
        {
            return _pointBrush;
        }
        set
        {
            _pointBrush = value;
            RequestPointsRedraw();
        }
    }

    public Brush SelectedPointBrush
    {
        get
        {
            return _selectedPointBrush;
        }
        set
        {
            _selectedPointBrush = value;
            RequestPointsRedraw();
        }
    }

    public Brush SplineBrush
    {
        get
        {
            return _splineBrush;
        }
        set
        {
            _splineBrush = value;
            RequestSplineRedraw();
        }
    }

    public Brush SplineOutlineBrush
    {
        get
        {
            return _splineOutlineBrush;
        }
        set
        {
            _splineOutlineBrush = value;
            RequestSplineRedraw();
        }
    }

    /// <summary>
    /// Three fixed layers. The order in GetVisualChild is the z-order: background first, then
    /// spline, with points on top.
    /// </summary>
    protected override int VisualChildrenCount => 3;

    public event EventHandler<RoadPointsChangedEventArgs>? PointsChanged;

    public event EventHandler? HistoryChanged;

    protected override Visual GetVisualChild(int index)
    {
        return index switch
        {
            0 => _backgroundVisual,
            1 => _splineVisual,
            2 => _pointsVisual,
            _ => throw new ArgumentOutOfRangeException("index"),
        };
    }

    /// <summary>
    /// Always asks for a square. For example, 300×200 available gives 200×200, an infinite width
    /// with height 150 gives 150×150, and infinite on both axes gives 0×0.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double side;
        if (double.IsInfinity(availableSize.Width))
        {
            side = availableSize.Height;
        }
        else if (double.IsInfinity(availableSize.Height))
        {
            side = availableSize.Width;
        }
        else
        {
            side = Math.Min(availableSize.Width, availableSize.Height);
        }
        if (double.IsInfinity(side))
        {
            side = 0.0;
        }
        return new Size(side, side);
    }

    /// <summary>
    /// Reports a square of the smaller side. For example, a 300×200 final size arranges as 200×200.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        double side = Math.Min(finalSize.Width, finalSize.Height);
        return new Size(side, side);
    }

    /// <summary>
    /// Every drawing depends on the pixel size through ToControlPoint and the grid spacing, so all
    /// three layers are marked dirty.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        RequestFullRedraw();
    }

    /// <summary>
    /// Reports a hit at every tested point, so mouse input reaches the handlers even over areas
    /// where nothing is drawn.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    /// <summary>
    /// Replaces the points without pushing an undo entry or raising PointsChanged. By default it
    /// also clears history, so undo cannot step back past the loaded data.
    /// </summary>
    public void SetPoints(IEnumerable<Vector2> points, bool resetHistory = true)
    {
        SetPointsCore(points, Array.Empty<int>(), -1);
        if (resetHistory)
        {
            ClearHistory();
        }
    }

    /// <summary>
    /// Rebuilds both Points and _spline from scratch, clamping each point, then restores a
    /// selection filtered to valid indices. SetPoints and RestoreSnapshot both use it, which is why
    /// a restored state can never hold out-of-range selection indices.
    /// </summary>
    private void SetPointsCore(IEnumerable<Vector2> points, IEnumerable<int> selection, int selectedIndex)
    {
        Points.Clear();
        _spline.Clear();
        foreach (Vector2 item in points)
        {
            Vector2 point = Clamp(item);
            Points.Add(point);
            _spline.AddPoint(point);
        }
        _selection.Clear();
        foreach (int index in selection)
        {
            // Casting to uint turns a negative index into a very large value, so one comparison
            // rejects both negatives and indices past the end.
            if ((uint)index < (uint)Points.Count)
            {
                _selection.Add(index);
            }
        }
        // Keeps the requested primary index if it survived filtering; otherwise it falls back to
        // some member of the set (HashSet order is unspecified), or -1 when the set is empty.
        SelectedIndex = (_selection.Contains(selectedIndex) ? selectedIndex : ((_selection.Count > 0) ? _selection.First() : (-1)));
        // Coefficients are computed only when at least two points exist, matching every other full
        // recalculation in this class.
        if (Points.Count >= 2)
        {
            _spline.CalculateCoefficients();
        }
        RequestFullRedraw();
    }

    /// <summary>
    /// Appends a point after recording undo. Constraints are applied with movingIndex -1 before the
    /// selection moves to the new point, so the previously selected points are excluded as snap
    /// targets while every other point can attract it.
    /// </summary>
    public void AddPoint(Vector2 position)
    {
        PushUndo();
        Vector2 point = ApplyPositionConstraints(Clamp(position), -1);
        Points.Add(point);
        _spline.AddPoint(point);
        SetSelection(new int[1] { Points.Count - 1 }, Points.Count - 1);
        // Only the segments on either side of the new last index are recomputed, not the whole
        // spline.
        RecalculateAffectedSegments(SelectedIndex);
        RequestFullRedraw();
        OnPointsChanged(RoadPointsChangeType.Added, SelectedIndex);
    }

    /// <summary>
    /// Out-of-range indices are clamped into [0, Count], so -5 inserts at the front and a large
    /// value appends. Unlike AddPoint, only clamping is applied here, with no grid or point
    /// snapping.
    /// </summary>
    public void InsertPoint(int index, Vector2 position)
    {
        index = Math.Clamp(index, 0, Points.Count);
        PushUndo();
        Vector2 point = Clamp(position);
        Points.Insert(index, point);
        _spline.InsertPoint(index, point);
        // Indices at or after the insertion point move up by one before the selection is replaced
        // by the new point.
        ShiftSelectionForInsert(index);
        SetSelection(new int[1] { index }, index);
        RecalculateAffectedSegments(index);
        RequestFullRedraw();
        OnPointsChanged(RoadPointsChangeType.Added, index);
    }

    /// <summary>
    /// Moves a point without pushing undo. Out-of-range indices are ignored, and an unchanged
    /// position after clamping raises no event. isFinal is forwarded so callers can mark
    /// intermediate updates.
    /// </summary>
    public void SetPoint(int index, Vector2 position, bool isFinal = true)
    {
        if (index < 0 || index >= Points.Count)
        {
            return;
        }
        Vector2 point = Clamp(position);
        if (!(Points[index] == point))
        {
            Points[index] = point;
            _spline.SetPoint(index, point);
            RecalculateAffectedSegments(index);
            RequestFullRedraw();
            OnPointsChanged(RoadPointsChangeType.Modified, index, isFinal);
        }
    }

    /// <summary>
    /// Removes one point with undo, shifts the selection down past it, and recomputes the segments
    /// around the removed position.
    /// </summary>
    public void RemovePoint(int index)
    {
        if (index < 0 || index >= Points.Count)
        {
            return;
        }
        PushUndo();
        Points.RemoveAt(index);
        _spline.DeletePoint(index);
        ShiftSelectionForRemove(index);
        RecalculateAffectedSegments(index);
        RequestFullRedraw();
        OnPointsChanged(RoadPointsChangeType.Removed, index);
    }

    public void DeleteSelected()
    {
        if (_selection.Count == 0)
        {
            return;
        }
        PushUndo();
        // Descending order keeps the pending indices valid. With {1, 3} selected, index 3 is
        // removed and then 1; ascending order would remove 1 and then hit the point that was
        // originally 4.
        int[] descendingIndices = _selection.OrderByDescending((int x) => x).ToArray();
        foreach (int index in descendingIndices)
        {
            Points.RemoveAt(index);
            _spline.DeletePoint(index);
        }
        ClearSelection(redraw: false);
        // After several removals the neighbouring segments are scattered, so the whole spline is
        // recalculated instead of individual segments.
        if (Points.Count >= 2)
        {
            _spline.CalculateCoefficients();
        }
        RequestFullRedraw();
        // One Removed event per deleted point, carrying pre-deletion indices in descending order.
        foreach (int removedIndex in descendingIndices)
        {
            OnPointsChanged(RoadPointsChangeType.Removed, removedIndex);
        }
    }

    /// <summary>
    /// An empty list is left alone, so no empty undo entry is recorded.
    /// </summary>
    public void Clear()
    {
        if (Points.Count != 0)
        {
            PushUndo();
            Points.Clear();
            _spline.Clear();
            ClearSelection(redraw: false);
            RequestFullRedraw();
            OnPointsChanged(RoadPointsChangeType.Cleared);
        }
    }

    /// <summary>
    /// Reverses the point order and maps each selected index i to Count - 1 - i. With 5 points,
    /// index 1 becomes 3. The spline is rebuilt entirely because every point changes position in
    /// the sequence.
    /// </summary>
    public void Reverse()
    {
        if (Points.Count < 2)
        {
            return;
        }
        PushUndo();
        int[] selected = _selection.ToArray();
        int selectedIndex = SelectedIndex;
        Points.Reverse();
        _selection.Clear();
        foreach (int index in selected)
        {
            _selection.Add(Points.Count - 1 - index);
        }
        SelectedIndex = ((selectedIndex >= 0) ? (Points.Count - 1 - selectedIndex) : (-1));
        RebuildSpline();
        RequestFullRedraw();
        OnPointsChanged(RoadPointsChangeType.Modified);
    }

    /// <summary>
    /// The current state goes onto the redo stack before the popped snapshot is applied. This
    /// bypasses PushUndo, so the redo stack survives and Redo can step forward again.
    /// </summary>
    public void Undo()
    {
        if (CanUndo)
        {
            Snapshot current = CaptureSnapshot();
            Snapshot snapshot = _undo.Pop();
            _redo.Push(current);
            RestoreSnapshot(snapshot);
            OnHistoryChanged();
        }
    }

    /// <summary>
    /// Mirrors Undo: the current state is pushed onto the undo stack directly, without clearing
    /// redo.
    /// </summary>
    public void Redo()
    {
        if (CanRedo)
        {
            Snapshot current = CaptureSnapshot();
            Snapshot snapshot = _redo.Pop();
            _undo.Push(current);
            RestoreSnapshot(snapshot);
            OnHistoryChanged();
        }
    }

    public void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        OnHistoryChanged();
    }

    /// <summary>
    /// Selects every index and makes index 0 primary, or -1 for an empty list.
    /// </summary>
    public void SelectAll()
    {
        _selection.Clear();
        for (int i = 0; i < Points.Count; i++)
        {
            _selection.Add(i);
        }
        SelectedIndex = ((Points.Count > 0) ? 0 : (-1));
        RequestPointsRedraw();
    }

    public void ClearSelection()
    {
        ClearSelection(redraw: true);
    }

    /// <summary>
    /// Callers that request a full redraw afterwards pass redraw false to avoid a redundant points
    /// request.
    /// </summary>
    private void ClearSelection(bool redraw)
    {
        _selection.Clear();
        SelectedIndex = -1;
        if (redraw)
        {
            RequestPointsRedraw();
        }
    }

    private void SetSelection(IEnumerable<int> indices, int primaryIndex)
    {
        _selection.Clear();
        foreach (int index in indices)
        {
            if ((uint)index < (uint)Points.Count)
            {
                _selection.Add(index);
            }
        }
        SelectedIndex = (_selection.Contains(primaryIndex) ? primaryIndex : ((_selection.Count > 0) ? _selection.First() : (-1)));
        RequestPointsRedraw();
    }

    /// <summary>
    /// Skips all work when the index is already the only selected point and already primary.
    /// </summary>
    private void SelectExclusive(int index)
    {
        if (_selection.Count != 1 || !_selection.Contains(index) || SelectedIndex != index)
        {
            _selection.Clear();
            _selection.Add(index);
            SelectedIndex = index;
            RequestPointsRedraw();
        }
    }

    /// <summary>
    /// Shift and Ctrl only act when AllowMultiSelect is on. Ctrl toggles the point, and is checked
    /// first, so Ctrl+Shift also toggles. Shift adds the point and makes it primary. A plain click
    /// selects the point alone.
    /// </summary>
    private void ApplyClickSelection(int index, ModifierKeys modifiers)
    {
        bool addToSelection = AllowMultiSelect && (modifiers & ModifierKeys.Shift) != 0;
        if (AllowMultiSelect && (modifiers & ModifierKeys.Control) != 0)
        {
            if (!_selection.Add(index))
            {
                _selection.Remove(index);
            }
            // When a Ctrl-toggle deselects the primary point, another selected point becomes
            // primary, or -1 when none remain.
            SelectedIndex = (_selection.Contains(index) ? index : ((_selection.Count > 0) ? _selection.First() : (-1)));
            RequestPointsRedraw();
        }
        else if (addToSelection)
        {
            _selection.Add(index);
            SelectedIndex = index;
            RequestPointsRedraw();
        }
        else
        {
            SelectExclusive(index);
        }
    }

    /// <summary>
    /// Space-click starts moving the whole shape. A click on a point updates the selection and
    /// starts dragging it. A click on empty space inserts or appends a point.
    /// </summary>
    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        Point position = e.GetPosition(this);
        if (Keyboard.IsKeyDown(Key.Space) && Points.Count > 0)
        {
            BeginShapeDrag(position);
            e.Handled = true;
            return;
        }
        int hitIndex = HitTestPoint(position);
        if (hitIndex >= 0)
        {
            ApplyClickSelection(hitIndex, Keyboard.Modifiers);
            // A Ctrl-toggle may have just deselected the point, in which case no drag starts.
            if (_selection.Contains(hitIndex))
            {
                BeginPointsDrag(hitIndex, position);
            }
            e.Handled = true;
        }
        else
        {
            Vector2 normalized = ToNormalizedPoint(position);
            // Ctrl-click near the curve, within SplineHitRadius, inserts at segmentIndex + 1,
            // between that segment's two end points. If nothing is close enough, the click appends
            // a point like a plain click.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && Points.Count >= 2 && TryFindNearestSplinePoint(position, out var segmentIndex, out var splinePoint))
            {
                InsertPoint(segmentIndex + 1, splinePoint);
            }
            else
            {
                AddPoint(normalized);
            }
            e.Handled = true;
        }
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Point drags end on this release. Shape drags can also be started by the middle button,
        // so they end here only when the left button is the one released; OnMouseUp handles the
        // middle button.
        if (_dragKind != DragKind.None && (_dragKind != DragKind.Shape || e.ChangedButton == MouseButton.Left))
        {
            EndDrag();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Right-clicking a selected point deletes the whole selection. Right-clicking an unselected
    /// point first makes it the only selection, so just that point is deleted.
    /// </summary>
    private void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        int hitIndex = HitTestPoint(e.GetPosition(this));
        if (hitIndex >= 0)
        {
            if (!_selection.Contains(hitIndex))
            {
                SetSelection(new int[1] { hitIndex }, hitIndex);
            }
            DeleteSelected();
            e.Handled = true;
        }
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && Points.Count != 0)
        {
            Focus();
            BeginShapeDrag(e.GetPosition(this));
            e.Handled = true;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && _dragKind == DragKind.Shape)
        {
            EndDrag();
            e.Handled = true;
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragKind == DragKind.None || _dragStartPositions == null)
        {
            return;
        }
        // Point drags continue only while the left button is held. Shape drags accept either the
        // left button (Space start) or the middle button.
        bool buttonHeld = ((_dragKind != DragKind.Shape) ? (e.LeftButton == MouseButtonState.Pressed) : (e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed));
        if (buttonHeld)
        {
            Point position = e.GetPosition(this);
            if (_dragKind == DragKind.Shape)
            {
                UpdateShapeDrag(position);
            }
            else
            {
                UpdatePointsDrag(position);
            }
            e.Handled = true;
        }
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Points.Count != 0 && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Each notch scales by 1.08 when zooming in or by about 0.926 when zooming out.
            float factor = ((e.Delta > 0) ? 1.08f : 1f / 1.08f);
            // With Shift the pivot is the mouse position; otherwise it is the centre of the
            // points' bounding box.
            Vector2 pivot = (((Keyboard.Modifiers & ModifierKeys.Shift) != 0) ? ToNormalizedPointUnclamped(e.GetPosition(this)) : GetShapeCenter(Points));
            // Only growth can push points past the unit square, so only zoom-in is capped. With
            // pivot x 0.5 and a point at x 0.9 the cap is 0.5 / 0.4 = 1.25, and 1.08 passes. A
            // point already at x 1.0 caps the factor at 1, and the tolerance check below skips the
            // edit, so no undo entry is recorded.
            if (ClampTo01 && factor > 1f)
            {
                factor = MathF.Min(factor, GetMaximumScale(pivot, Points));
            }
            if (!(Math.Abs(factor - 1f) <= 1E-06f))
            {
                PushUndo();
                for (int i = 0; i < Points.Count; i++)
                {
                    Vector2 scaled = pivot + (Points[i] - pivot) * factor;
                    Points[i] = Clamp(scaled);
                    _spline.SetPoint(i, Points[i]);
                }
                if (Points.Count >= 2)
                {
                    _spline.CalculateCoefficients();
                }
                RequestFullRedraw();
                OnPointsChanged(RoadPointsChangeType.Modified);
                e.Handled = true;
            }
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Ctrl+Shift+Z is tested before plain Ctrl+Z, because the plain test would also match
            // it.
            if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                Redo();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Z)
            {
                Undo();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Y)
            {
                Redo();
                e.Handled = true;
                return;
            }
        }
        if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            DeleteSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape ends any drag through EndDrag, which keeps the moved positions and records
            // them as one undo step, then clears the selection.
            EndDrag();
            ClearSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Records the start position of every selected point, so the whole selection moves as one
    /// group, along with a start snapshot for undo. Mouse capture keeps move and release events
    /// coming when the pointer leaves the element.
    /// </summary>
    private void BeginPointsDrag(int primaryIndex, Point mouse)
    {
        if (!_selection.Contains(primaryIndex))
        {
            SelectExclusive(primaryIndex);
        }
        _dragKind = DragKind.Points;
        _dragPrimaryIndex = primaryIndex;
        _dragStartMouse = mouse;
        _dragStartPositions = _selection.ToDictionary((int i) => i, (int i) => Points[i]);
        _dragStartSnapshot = CaptureSnapshot();
        _dragModified = false;
        CaptureMouse();
    }

    private void UpdatePointsDrag(Point mouse)
    {
        if (_dragStartPositions == null || _dragPrimaryIndex < 0)
        {
            return;
        }
        // The mouse offset uses unclamped coordinates, so dragging beyond the element's edge still
        // produces movement; clamping happens later on the group.
        Vector2 mouseDelta = ToNormalizedPointUnclamped(mouse) - ToNormalizedPointUnclamped(_dragStartMouse);
        Vector2 primaryStart = _dragStartPositions[_dragPrimaryIndex];
        // Constraints are applied only to the primary point's target position, and the resulting
        // offset moves every dragged point, so the group keeps its shape and snaps with the
        // primary. On a 400-pixel control with 20-pixel grid spacing, a primary starting at x 0.2
        // moved by 0.13 lands at 132 pixels, rounds to 140 pixels (x 0.35), and the group moves by
        // 0.15.
        Vector2 delta = ApplyPositionConstraints(primaryStart + mouseDelta, _dragPrimaryIndex) - primaryStart;
        if (ClampTo01)
        {
            // Limits the shared offset so that no dragged point leaves [0, 1], instead of clamping
            // points one by one and distorting the group.
            delta = ClampGroupDelta(delta, _dragStartPositions.Values);
        }
        foreach (KeyValuePair<int, Vector2> dragStartPosition in _dragStartPositions)
        {
            dragStartPosition.Deconstruct(out var index, out var start);
            Vector2 moved = start + delta;
            Points[index] = moved;
            _spline.SetPoint(index, moved);
        }
        if (Points.Count >= 2)
        {
            _spline.CalculateCoefficients();
        }
        _dragModified = true;
        RequestFullRedraw();
        // Intermediate update, marked non-final. EndDrag raises the final event.
        OnPointsChanged(RoadPointsChangeType.Modified, _dragPrimaryIndex, isFinal: false);
    }

    private void BeginShapeDrag(Point mouse)
    {
        _dragKind = DragKind.Shape;
        _dragPrimaryIndex = -1;
        _dragStartMouse = mouse;
        // A shape drag covers every point, and -1 as the primary index tells the events that no
        // single point is meant.
        _dragStartPositions = Enumerable.Range(0, Points.Count).ToDictionary((int i) => i, (int i) => Points[i]);
        _dragStartSnapshot = CaptureSnapshot();
        _dragModified = false;
        CaptureMouse();
    }

    private void UpdateShapeDrag(Point mouse)
    {
        if (_dragStartPositions == null)
        {
            return;
        }
        Vector2 delta = ToNormalizedPointUnclamped(mouse) - ToNormalizedPointUnclamped(_dragStartMouse);
        // Grid snapping aligns the bounding-box centre of the start positions rather than any one
        // point. Alt disables it for the duration of the move.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0 && SnapToGrid)
        {
            Vector2 shapeCenter = GetShapeCenter(_dragStartPositions.Values);
            delta = SnapGrid(shapeCenter + delta) - shapeCenter;
        }
        if (ClampTo01)
        {
            delta = ClampGroupDelta(delta, _dragStartPositions.Values);
        }
        foreach (KeyValuePair<int, Vector2> dragStartPosition in _dragStartPositions)
        {
            dragStartPosition.Deconstruct(out var index, out var start);
            Vector2 moved = start + delta;
            Points[index] = moved;
            _spline.SetPoint(index, moved);
        }
        if (Points.Count >= 2)
        {
            _spline.CalculateCoefficients();
        }
        _dragModified = true;
        RequestFullRedraw();
        OnPointsChanged(RoadPointsChangeType.Modified, -1, isFinal: false);
    }

    /// <summary>
    /// Drag state is reset before the capture is released. Releasing capture can raise
    /// LostMouseCapture, which calls EndDrag again, and that nested call then returns at once
    /// because _dragKind is already None.
    /// </summary>
    private void EndDrag()
    {
        if (_dragKind == DragKind.None)
        {
            return;
        }
        DragKind dragKind = _dragKind;
        int dragPrimaryIndex = _dragPrimaryIndex;
        bool dragModified = _dragModified;
        _dragKind = DragKind.None;
        _dragPrimaryIndex = -1;
        _dragStartPositions = null;
        _dragModified = false;
        if (base.IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
        if (dragModified)
        {
            // The snapshot from drag start becomes one undo entry covering the whole drag. The
            // final PointsChanged uses the default isFinal of true.
            PushUndo(_dragStartSnapshot);
            _dragStartSnapshot = null;
            OnPointsChanged(RoadPointsChangeType.Modified, (dragKind == DragKind.Shape) ? (-1) : dragPrimaryIndex);
        }
        else
        {
            _dragStartSnapshot = null;
        }
    }

    private Snapshot CaptureSnapshot()
    {
        // Stores array copies, so later edits to Points or _selection do not alter stored history.
        return new Snapshot(Points.ToArray(), _selection.OrderBy((int x) => x).ToArray(), SelectedIndex);
    }

    private void PushUndo()
    {
        PushUndo(CaptureSnapshot());
    }

    /// <summary>
    /// Any new undo entry clears the redo stack, so redo is only possible straight after undo
    /// steps.
    /// </summary>
    private void PushUndo(Snapshot? snapshot)
    {
        if (snapshot != null)
        {
            _undo.Push(snapshot);
            if (_undo.Count > HistoryLimit)
            {
                // Stack.ToArray lists the newest entry first. Pushing indices 99 down to 0
                // rebuilds the stack with the 100 newest entries and the newest on top; with 101
                // entries, the one at array index 100, the oldest, is dropped.
                Snapshot[] snapshots = _undo.ToArray();
                _undo.Clear();
                for (int i = HistoryLimit - 1; i >= 0; i--)
                {
                    _undo.Push(snapshots[i]);
                }
            }
            _redo.Clear();
            OnHistoryChanged();
        }
    }

    /// <summary>
    /// Applies a stored state and reports it as a general modification with no single index.
    /// </summary>
    private void RestoreSnapshot(Snapshot snapshot)
    {
        SetPointsCore(snapshot.Points, snapshot.Selection, snapshot.SelectedIndex);
        OnPointsChanged(RoadPointsChangeType.Modified);
    }

    private void RebuildSpline()
    {
        _spline.Clear();
        foreach (Vector2 point in Points)
        {
            _spline.AddPoint(point);
        }
        if (Points.Count >= 2)
        {
            _spline.CalculateCoefficients();
        }
    }

    private void OnHistoryChanged()
    {
        this.HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Recomputes the segments numbered pointIndex - 1 and pointIndex where they exist. For point 2
    /// these are segments 1 and 2; for point 0 only segment 0.
    /// </summary>
    private void RecalculateAffectedSegments(int pointIndex)
    {
        int segmentsCount = _spline.SegmentsCount;
        if (segmentsCount <= 0)
        {
            return;
        }
        int previousSegment = pointIndex - 1;
        int nextSegment = pointIndex;
        if (previousSegment >= 0 && previousSegment < segmentsCount)
        {
            _spline.CalculateCoefficients(previousSegment);
        }
        if (nextSegment >= 0 && nextSegment < segmentsCount)
        {
            if (nextSegment != previousSegment)
            {
                _spline.CalculateCoefficients(nextSegment);
            }
        }
    }

    /// <summary>
    /// Searches every segment, passing the best squared pixel distance so far as the next segment's
    /// limit. The search starts at SplineHitRadius squared, so only curve points within that radius
    /// count. The returned position is in normalized coordinates, because EvaluateBezier works on
    /// the segment's own points.
    /// </summary>
    private bool TryFindNearestSplinePoint(Point mouse, out int segmentIndex, out Vector2 position)
    {
        segmentIndex = -1;
        position = default(Vector2);
        int segmentsCount = _spline.SegmentsCount;
        if (segmentsCount <= 0)
        {
            return false;
        }
        double bestDistanceSquared = SplineHitRadius * SplineHitRadius;
        float nearestT = 0f;
        for (int i = 0; i < segmentsCount; i++)
        {
            BezierSegmentPoints bezierSegment = _spline.GetBezierSegment(i);
            if (TryFindNearestPointOnBezier(bezierSegment, mouse, bestDistanceSquared, out var segmentT, out var nearestDistanceSquared))
            {
                bestDistanceSquared = nearestDistanceSquared;
                nearestT = segmentT;
                segmentIndex = i;
            }
        }
        if (segmentIndex < 0)
        {
            return false;
        }
        BezierSegmentPoints nearestSegment = _spline.GetBezierSegment(segmentIndex);
        position = EvaluateBezier(nearestSegment, nearestT);
        return true;
    }

    /// <summary>
    /// Samples 25 evenly spaced parameters, 0 to 1 in steps of 1/24, to find the best starting
    /// point, then narrows a bracket of one step on each side with 8 ternary-search rounds. Each
    /// round keeps two thirds of the bracket, so a full width of 2/24 shrinks to about 0.0033. Near
    /// the ends the bracket is cut at 0 or 1. Distances are measured in control pixels.
    /// </summary>
    private bool TryFindNearestPointOnBezier(BezierSegmentPoints segment, Point mouse, double maximumDistanceSquared, out float nearestT, out double nearestDistanceSquared)
    {
        nearestT = 0f;
        nearestDistanceSquared = maximumDistanceSquared;
        int bestSample = -1;
        for (int i = 0; i <= 24; i++)
        {
            float t = (float)i / 24f;
            Point samplePoint = ToControlPoint(EvaluateBezier(segment, t));
            double distanceSquared = DistanceSquared(mouse, samplePoint);
            if (!(distanceSquared >= nearestDistanceSquared))
            {
                nearestDistanceSquared = distanceSquared;
                nearestT = t;
                bestSample = i;
            }
        }
        // No sample came within the limit, so this segment cannot beat the current best.
        if (bestSample < 0)
        {
            return false;
        }
        float sampleStep = 1f / 24f;
        float low = Math.Max(0f, nearestT - sampleStep);
        float high = Math.Min(1f, nearestT + sampleStep);
        for (int j = 0; j < 8; j++)
        {
            float lowerThird = low + (high - low) / 3f;
            float upperThird = high - (high - low) / 3f;
            double distanceLow = DistanceSquared(mouse, ToControlPoint(EvaluateBezier(segment, lowerThird)));
            double distanceHigh = DistanceSquared(mouse, ToControlPoint(EvaluateBezier(segment, upperThird)));
            if (distanceLow <= distanceHigh)
            {
                high = upperThird;
            }
            else
            {
                low = lowerThird;
            }
        }
        nearestT = (low + high) * 0.5f;
        nearestDistanceSquared = DistanceSquared(mouse, ToControlPoint(EvaluateBezier(segment, nearestT)));
        // The refined point is checked against the limit again before it is accepted.
        return nearestDistanceSquared <= maximumDistanceSquared;
    }

    /// <summary>
    /// Evaluates a cubic Bézier with Bernstein weights. t = 0 gives P0, t = 1 gives P3, and t = 0.5
    /// gives (P0 + 3·P1 + 3·P2 + P3) / 8.
    /// </summary>
    private static Vector2 EvaluateBezier(BezierSegmentPoints segment, float t)
    {
        float oneMinusT = 1f - t;
        float oneMinusTSquared = oneMinusT * oneMinusT;
        float tSquared = t * t;
        return segment.P0 * (oneMinusTSquared * oneMinusT) + segment.P1 * (3f * oneMinusTSquared * t) + segment.P2 * (3f * oneMinusT * tSquared) + segment.P3 * (tSquared * t);
    }

    /// <summary>
    /// Clamping before snapping lets the snaps start from an in-range position; clamping again
    /// afterwards keeps the snapped result inside the square whatever GridSize is. Holding Alt
    /// skips both snaps but never the clamps.
    /// </summary>
    private Vector2 ApplyPositionConstraints(Vector2 value, int movingIndex)
    {
        if (ClampTo01)
        {
            value = Clamp(value);
        }
        bool altHeld = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        if (!altHeld && SnapToGrid)
        {
            value = SnapGrid(value);
        }
        if (!altHeld && SnapToPoints)
        {
            value = SnapPoints(value, movingIndex);
        }
        if (ClampTo01)
        {
            value = Clamp(value);
        }
        return value;
    }

    /// <summary>
    /// Rounds each axis independently to the nearest multiple of GridSize in pixels. On a 400-pixel
    /// control with spacing 20, x 0.33 is 132 pixels, rounds to 140, and returns 0.35.
    /// </summary>
    private Vector2 SnapGrid(Vector2 value)
    {
        if (base.ActualWidth <= 0.0 || base.ActualHeight <= 0.0 || GridSize <= 0.0)
        {
            return value;
        }
        double pixelX = (double)value.X * base.ActualWidth;
        double pixelY = (double)value.Y * base.ActualHeight;
        double x = Math.Round(pixelX / GridSize) * GridSize;
        pixelY = Math.Round(pixelY / GridSize) * GridSize;
        return new Vector2((float)(x / base.ActualWidth), (float)(pixelY / base.ActualHeight));
    }

    /// <summary>
    /// Returns the nearest unselected point other than movingIndex whose pixel distance is within
    /// SnapDistance; otherwise returns the input unchanged. Selected points are skipped, so a
    /// dragged group never snaps onto itself.
    /// </summary>
    private Vector2 SnapPoints(Vector2 value, int movingIndex)
    {
        if (base.ActualWidth <= 0.0 || base.ActualHeight <= 0.0)
        {
            return value;
        }
        double bestDistanceSquared = SnapDistance * SnapDistance;
        Vector2 result = value;
        for (int i = 0; i < Points.Count; i++)
        {
            if (i != movingIndex && !_selection.Contains(i))
            {
                Vector2 candidate = Points[i];
                double dx = ((double)candidate.X - (double)value.X) * base.ActualWidth;
                double dy = ((double)candidate.Y - (double)value.Y) * base.ActualHeight;
                double distanceSquared = dx * dx + dy * dy;
                if (!(distanceSquared >= bestDistanceSquared))
                {
                    bestDistanceSquared = distanceSquared;
                    result = candidate;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Intersects each point's allowed offset range. For points with x 0.1 and 0.8, the x offset
    /// must stay within [-0.1, 0.2]. With no points the bounds stay infinite and the offset passes
    /// through unchanged.
    /// </summary>
    private static Vector2 ClampGroupDelta(Vector2 delta, IEnumerable<Vector2> points)
    {
        float minX = float.NegativeInfinity;
        float maxX = float.PositiveInfinity;
        float minY = float.NegativeInfinity;
        float maxY = float.PositiveInfinity;
        foreach (Vector2 point in points)
        {
            minX = MathF.Max(minX, 0f - point.X);
            maxX = MathF.Min(maxX, 1f - point.X);
            minY = MathF.Max(minY, 0f - point.Y);
            maxY = MathF.Min(maxY, 1f - point.Y);
        }
        return new Vector2(Math.Clamp(delta.X, minX, maxX), Math.Clamp(delta.Y, minY, maxY));
    }

    /// <summary>
    /// Returns the centre of the bounding box, not the average of the points. An empty sequence
    /// yields the middle of the unit square.
    /// </summary>
    private static Vector2 GetShapeCenter(IEnumerable<Vector2> points)
    {
        bool any = false;
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        foreach (Vector2 point in points)
        {
            any = true;
            minX = MathF.Min(minX, point.X);
            minY = MathF.Min(minY, point.Y);
            maxX = MathF.Max(maxX, point.X);
            maxY = MathF.Max(maxY, point.Y);
        }
        if (!any)
        {
            return new Vector2(0.5f);
        }
        return new Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f);
    }

    /// <summary>
    /// For each point and axis, finds the largest factor that keeps origin + offset × factor inside
    /// [0, 1]. With origin 0.5 and a point at 0.9 this is 0.5 / 0.4 = 1.25. An axis where the point
    /// equals the origin adds no limit, and if no point adds one, float.MaxValue is returned.
    /// </summary>
    private static float GetMaximumScale(Vector2 origin, IEnumerable<Vector2> points)
    {
        float maximumScale = float.MaxValue;
        foreach (Vector2 point in points)
        {
            Vector2 offset = point - origin;
            if (offset.X > 0f)
            {
                maximumScale = MathF.Min(maximumScale, (1f - origin.X) / offset.X);
            }
            else if (offset.X < 0f)
            {
                maximumScale = MathF.Min(maximumScale, (0f - origin.X) / offset.X);
            }
            if (offset.Y > 0f)
            {
                maximumScale = MathF.Min(maximumScale, (1f - origin.Y) / offset.Y);
            }
            else if (offset.Y < 0f)
            {
                maximumScale = MathF.Min(maximumScale, (0f - origin.Y) / offset.Y);
            }
        }
        return maximumScale;
    }

    /// <summary>
    /// Indices at or after the insertion point move up by one: inserting at 2 turns {1, 2, 4} into
    /// {1, 3, 5}. SelectedIndex is not shifted here.
    /// </summary>
    private void ShiftSelectionForInsert(int index)
    {
        if (_selection.Count != 0)
        {
            int[] selected = _selection.ToArray();
            _selection.Clear();
            foreach (int selectedIndex in selected)
            {
                _selection.Add((selectedIndex >= index) ? (selectedIndex + 1) : selectedIndex);
            }
        }
    }

    /// <summary>
    /// Drops the removed index and moves higher ones down. Removing 2 from {1, 2, 4} with primary 4
    /// leaves {1, 3} with primary 3. If the primary itself was removed, another remaining member
    /// takes its place.
    /// </summary>
    private void ShiftSelectionForRemove(int index)
    {
        int[] selected = _selection.ToArray();
        _selection.Clear();
        foreach (int selectedIndex in selected)
        {
            if (selectedIndex != index)
            {
                _selection.Add((selectedIndex > index) ? (selectedIndex - 1) : selectedIndex);
            }
        }
        if (_selection.Count == 0)
        {
            SelectedIndex = -1;
        }
        else if (SelectedIndex == index)
        {
            SelectedIndex = _selection.First();
        }
        else if (SelectedIndex > index)
        {
            SelectedIndex--;
        }
        RequestPointsRedraw();
    }

    private static double DistanceSquared(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private void RequestFullRedraw()
    {
        _redrawBackground = true;
        _redrawSpline = true;
        _redrawPoints = true;
        ScheduleRedraw();
    }

    private void RequestBackgroundRedraw()
    {
        _redrawBackground = true;
        ScheduleRedraw();
    }

    private void RequestSplineRedraw()
    {
        _redrawSpline = true;
        ScheduleRedraw();
    }

    private void RequestPointsRedraw()
    {
        _redrawPoints = true;
        ScheduleRedraw();
    }

    /// <summary>
    /// A request arriving while an operation is pending only sets its flag. The pending operation
    /// reads all flags when it runs, so that change is still drawn.
    /// </summary>
    private void ScheduleRedraw()
    {
        DispatcherOperation? redrawOperation = _redrawOperation;
        if (redrawOperation != null && redrawOperation.Status == DispatcherOperationStatus.Pending)
        {
            return;
        }
        _redrawOperation = base.Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)RenderPendingVisuals);
    }

    private void RenderPendingVisuals()
    {
        if (_redrawBackground)
        {
            _redrawBackground = false;
            DrawBackground();
        }
        if (_redrawSpline)
        {
            _redrawSpline = false;
            DrawSpline();
        }
        if (_redrawPoints)
        {
            _redrawPoints = false;
            DrawPoints();
        }
        _redrawOperation = null;
    }

    /// <summary>
    /// RenderOpen runs before the size check, so a zero-size control ends up with an empty drawing
    /// rather than stale content.
    /// </summary>
    private void DrawBackground()
    {
        using DrawingContext drawingContext = _backgroundVisual.RenderOpen();
        if (base.ActualWidth <= 0.0 || base.ActualHeight <= 0.0)
        {
            return;
        }
        drawingContext.DrawRectangle(BackgroundBrush, null, new Rect(0.0, 0.0, base.ActualWidth, base.ActualHeight));
        // Twenty columns across the width, with every fifth line major, so major lines fall on
        // quarters. A 400-pixel control gets 20-pixel minor and 100-pixel major spacing.
        GridSize = base.ActualWidth / 4.0 / 5.0;
        if (ShowGrid && !(GridSize <= 0.0))
        {
            int column = 0;
            // Lines are drawn while x is no more than the width, so the far edge gets a line when
            // the accumulated steps land exactly on it.
            for (double x = 0.0; x <= base.ActualWidth; x += GridSize)
            {
                drawingContext.DrawLine((column % 5 == 0) ? MajorGridPen : GridPen, new Point(x, 0.0), new Point(x, base.ActualHeight));
                column++;
            }
            int row = 0;
            for (double y = 0.0; y <= base.ActualHeight; y += GridSize)
            {
                drawingContext.DrawLine((row % 5 == 0) ? MajorGridPen : GridPen, new Point(0.0, y), new Point(base.ActualWidth, y));
                row++;
            }
        }
    }

    /// <summary>
    /// Joins all segments into one open figure. Each BezierTo continues from the previous end
    /// point, so only the first segment's P0 is used.
    /// </summary>
    private void DrawSpline()
    {
        using DrawingContext drawingContext = _splineVisual.RenderOpen();
        int segmentsCount = _spline.SegmentsCount;
        if (segmentsCount <= 0 || base.ActualWidth <= 0.0 || base.ActualHeight <= 0.0)
        {
            return;
        }
        StreamGeometry streamGeometry = new StreamGeometry();
        using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
        {
            BezierSegmentPoints bezierSegment = _spline.GetBezierSegment(0);
            streamGeometryContext.BeginFigure(ToControlPoint(bezierSegment.P0), isFilled: false, isClosed: false);
            streamGeometryContext.BezierTo(ToControlPoint(bezierSegment.P1), ToControlPoint(bezierSegment.P2), ToControlPoint(bezierSegment.P3), isStroked: true, isSmoothJoin: true);
            for (int i = 1; i < segmentsCount; i++)
            {
                BezierSegmentPoints segment = _spline.GetBezierSegment(i);
                streamGeometryContext.BezierTo(ToControlPoint(segment.P1), ToControlPoint(segment.P2), ToControlPoint(segment.P3), isStroked: true, isSmoothJoin: true);
            }
        }
        streamGeometry.Freeze();
        // The outline pen is three times wider and is drawn first, under the main stroke, leaving
        // a border one SplineThickness wide on each side.
        Pen outlinePen = new Pen(SplineOutlineBrush, SplineThickness * 3.0)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        Pen splinePen = new Pen(SplineBrush, SplineThickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // Nothing is filled, only stroked: the outline first, then the coloured stroke on top.
        drawingContext.DrawGeometry(null, outlinePen, streamGeometry);
        drawingContext.DrawGeometry(null, splinePen, streamGeometry);
    }

    /// <summary>
    /// Points are drawn in index order, so higher indices appear on top. Selected points use the
    /// larger radius and their own pen and brush.
    /// </summary>
    private void DrawPoints()
    {
        using DrawingContext drawingContext = _pointsVisual.RenderOpen();
        for (int i = 0; i < Points.Count; i++)
        {
            bool isSelected = _selection.Contains(i);
            double radius = (isSelected ? SelectedPointRadius : PointRadius);
            Point point = ToControlPoint(Points[i]);
            Brush brush = (isSelected ? SelectedPointBrush : PointBrush);
            Pen pen = (isSelected ? SelectedPointPen : PointPen);
            drawingContext.DrawEllipse(brush, pen, point, radius, radius);
        }
    }

    /// <summary>
    /// An index of -1 means the change is not tied to one point, as with clears, reversals, zooms,
    /// shape drags and undo restores.
    /// </summary>
    private void OnPointsChanged(RoadPointsChangeType changeType, int index = -1, bool isFinal = true)
    {
        this.PointsChanged?.Invoke(this, new RoadPointsChangedEventArgs(changeType, index, isFinal));
    }

    /// <summary>
    /// Returns -1 when no point lies within the pick radius.
    /// </summary>
    private int HitTestPoint(Point mouse)
    {
        int result = -1;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < Points.Count; i++)
        {
            double distance = Distance(mouse, ToControlPoint(Points[i]));
            // HitRadius is in normalized units, scaled here to control pixels. The closest point
            // within it wins, and when distances tie the lower index is kept.
            if (!(distance > HitRadius * base.ActualWidth))
            {
                if (distance < bestDistance)
                {
                    result = i;
                    bestDistance = distance;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Maps normalized coordinates to pixels: (0.25, 0.5) on a 400×400 control becomes (100, 200).
    /// </summary>
    private Point ToControlPoint(Vector2 point)
    {
        return new Point((double)point.X * base.ActualWidth, (double)point.Y * base.ActualHeight);
    }

    private Vector2 ToNormalizedPoint(Point point)
    {
        return Clamp(ToNormalizedPointUnclamped(point));
    }

    /// <summary>
    /// Before layout gives the control a size, every position maps to zero, so drag offsets stay
    /// zero instead of dividing by zero.
    /// </summary>
    private Vector2 ToNormalizedPointUnclamped(Point point)
    {
        if (base.ActualWidth <= 0.0 || base.ActualHeight <= 0.0)
        {
            return Vector2.Zero;
        }
        return new Vector2((float)(point.X / base.ActualWidth), (float)(point.Y / base.ActualHeight));
    }

    /// <summary>
    /// When ClampTo01 is off this returns the point unchanged, so coordinates may lie outside the
    /// unit square.
    /// </summary>
    private Vector2 Clamp(Vector2 point)
    {
        if (!ClampTo01)
        {
            return point;
        }
        return new Vector2(Math.Clamp(point.X, 0f, 1f), Math.Clamp(point.Y, 0f, 1f));
    }

    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Losing capture during a drag ends it through EndDrag, which keeps any moved positions and
    /// records them as one undo step.
    /// </summary>
    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        EndDrag();
    }
}
