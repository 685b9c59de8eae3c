/*
 * Edits a 2D spline whose point positions are normalized to 0..1 and drawn onto a square canvas.
 * Mouse and key handlers hit-test points and Bezier handles, then start drags or add, insert,
 * delete, close or scale points. Each change follows the same sequence: BeginEdit snapshots the
 * spline and selection, the spline is mutated, RaiseChanged redraws and notifies, and CompleteEdit
 * pushes the old snapshot onto the undo stack if anything differs. Undo and Redo swap whole
 * snapshots between two stacks. Redraw rebuilds every canvas child from scratch, and a restartable
 * timer raises SplineUpdated once changes pause. SyncToolbar copies state into the toolbar while
 * _updatingToolbar stops the toolbar handlers from writing it back.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LineCap = System.Windows.Media.PenLineCap;
using LineJoin = System.Windows.Media.PenLineJoin;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Polygon = System.Windows.Shapes.Polygon;
using Window = System.Windows.Window;
namespace DalsaTec.Gaea.Editors;

using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Nodes.Core.ShapeCore;

public partial class SplineEditor : UserControl
{
    /// <summary>
    /// Names what the current drag moves. Index is the point index for Point, InHandle and
    /// OutHandle drags, and -1 for Shape and None.
    /// </summary>
    private readonly record struct DragTarget(DragTargetKind Kind, int Index)
    {
        /// <summary>
        /// Sentinel for no drag in progress; code checks Kind rather than comparing against this
        /// value.
        /// </summary>
        public static readonly DragTarget None = new(DragTargetKind.None, -1);
    }

    /// <summary>
    /// Point moves the selected points together, Shape moves every point, and InHandle or OutHandle
    /// moves one handle of a single point.
    /// </summary>
    private enum DragTargetKind
    {
        None,
        Point,
        Shape,
        InHandle,
        OutHandle
    }

    /// <summary>
    /// Value copy of one point; record equality lets SnapshotsEqual compare points with !=.
    /// </summary>
    private sealed record SplinePointSnapshot(
        System.Numerics.Vector2 Position,
        System.Numerics.Vector2 InHandle,
        System.Numerics.Vector2 OutHandle,
        SplineTangentMode TangentMode);

    /// <summary>
    /// Full editor state for undo and redo; the arrays compare by reference, so SnapshotsEqual
    /// walks Selection and Points element by element.
    /// </summary>
    private sealed record SplineSnapshot(
        SplineInterpolation Interpolation,
        bool Closed,
        SplinePointSnapshot[] Points,
        int[] Selection,
        int PrimarySelection);

    /// <summary>
    /// Indices into Spline's points; a set has no order, so every caller that needs order sorts it
    /// first. SetSelection and RestoreSnapshot drop indices outside the spline.
    /// </summary>
    private readonly HashSet<int> _selection = [];
    private DragTarget _dragTarget = DragTarget.None;
    /// <summary>
    /// Canvas position where the drag began; each move measures its delta from here, so snapping
    /// and clamping work on the total movement instead of piling up per move.
    /// </summary>
    private Point _dragStartMouse;
    /// <summary>
    /// Start positions of the points being moved, keyed by index; set only by point and shape drags
    /// and reset to null by EndDrag.
    /// </summary>
    private Dictionary<int, System.Numerics.Vector2>? _dragStartPositions;
    /// <summary>
    /// True between BeginEdit and CompleteEdit; while set, another BeginEdit takes no snapshot and
    /// raises no EditStarted, and the next CompleteEdit ends the edit.
    /// </summary>
    private bool _editActive;
    /// <summary>
    /// Raised while SyncToolbar writes toolbar controls, so their change handlers return instead of
    /// editing the spline.
    /// </summary>
    private bool _updatingToolbar;
    /// <summary>
    /// Debounce timer for SplineUpdated, restarted on every change by RequestSplineUpdated.
    /// </summary>
    private readonly DispatcherTimer _splineUpdatedTimer;
    /// <summary>
    /// Kept so Unloaded can detach the StateChanged handler from the same window that Loaded
    /// attached it to.
    /// </summary>
    private Window? _hostWindow;

    /// <summary>
    /// Maximum number of undo entries TrimHistory keeps; it is applied to the undo stack after each
    /// push.
    /// </summary>
    private const int HistoryLimit = 100;
    private readonly Stack<SplineSnapshot> _undo = new();
    private readonly Stack<SplineSnapshot> _redo = new();
    /// <summary>
    /// State captured by BeginEdit before the current edit; CompleteEdit pushes it only if the
    /// state afterwards differs.
    /// </summary>
    private SplineSnapshot? _editSnapshot;
    /// <summary>
    /// Set during RestoreSnapshot so that BeginEdit and CompleteEdit record no history for the
    /// restore itself.
    /// </summary>
    private bool _restoringHistory;
    /// <summary>
    /// Drawing sizes in canvas pixels; the hit radii are larger than the drawn radii, so a click a
    /// few pixels outside a dot still picks it.
    /// </summary>
    private const double PointRadius = 5.0;
    private const double SelectedPointRadius = 6.0;
    private const double HandleRadius = 5.0;
    private const double PointHitRadius = 10.0;
    private const double HandleHitRadius = 11.0;

    /// <summary>
    /// EditStarted and EditCompleted fire once per edit, while SplineChanged fires on every change,
    /// including each mouse move of a drag.
    /// </summary>
    public event EventHandler<SplineEditEventArgs>? EditStarted;
    public event EventHandler<SplineEditEventArgs>? SplineChanged;
    public event EventHandler<SplineEditEventArgs>? EditCompleted;
    public event EventHandler<SplineSelectionChangedEventArgs>? SelectionChanged;

    /// <summary>
    /// Binds two-way by default; assigning a new spline resets selection and history in
    /// OnSplineChanged.
    /// </summary>
    public static readonly DependencyProperty SplineProperty = DependencyProperty.Register(
        nameof(Spline), typeof(Spline2D), typeof(SplineEditor),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSplineChanged));

    public static readonly DependencyProperty ShowControlPolygonProperty = DependencyProperty.Register(
        nameof(ShowControlPolygon), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(true, OnVisualPropertyChanged));

    public static readonly DependencyProperty ShowGridProperty = DependencyProperty.Register(
        nameof(ShowGrid), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(true, OnVisualPropertyChanged));

    public static readonly DependencyProperty ShowHandlesProperty = DependencyProperty.Register(
        nameof(ShowHandles), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(true, OnVisualPropertyChanged));

    /// <summary>
    /// Mirrors the toolbar snap check box; OnSnapPropertyChanged resyncs the toolbar and redraws.
    /// </summary>
    public static readonly DependencyProperty SnapToGridProperty = DependencyProperty.Register(
        nameof(SnapToGrid), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(false, OnSnapPropertyChanged));

    /// <summary>
    /// Has no change callback; SnapPoints reads it each time a position is constrained.
    /// </summary>
    public static readonly DependencyProperty SnapToPointsProperty = DependencyProperty.Register(
        nameof(SnapToPoints), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(true));

    /// <summary>
    /// Grid step in canvas pixels, coerced to 4..512 by CoerceGridSize.
    /// </summary>
    public static readonly DependencyProperty GridSizeProperty = DependencyProperty.Register(
        nameof(GridSize), typeof(double), typeof(SplineEditor),
        new PropertyMetadata(32.0, OnVisualPropertyChanged, CoerceGridSize));

    /// <summary>
    /// Point snap radius in canvas pixels; SnapPoints compares it squared against squared pixel
    /// distances.
    /// </summary>
    public static readonly DependencyProperty SnapDistanceProperty = DependencyProperty.Register(
        nameof(SnapDistance), typeof(double), typeof(SplineEditor),
        new PropertyMetadata(8.0));

    /// <summary>
    /// When true, positions and group moves are clamped so every point stays inside 0..1 on both
    /// axes, and wheel growth is limited.
    /// </summary>
    public static readonly DependencyProperty ClampToBoundsProperty = DependencyProperty.Register(
        nameof(ClampToBounds), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(true));

    public static readonly DependencyProperty AllowMultiSelectProperty = DependencyProperty.Register(
        nameof(AllowMultiSelect), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(true));

    /// <summary>
    /// Curve samples per segment passed to Flatten, coerced to 2..256.
    /// </summary>
    public static readonly DependencyProperty SamplesPerSegmentProperty = DependencyProperty.Register(
        nameof(SamplesPerSegment), typeof(int), typeof(SplineEditor),
        new PropertyMetadata(32, OnVisualPropertyChanged, CoerceSamples));

    public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(
        nameof(GridBrush), typeof(Brush), typeof(SplineEditor),
        new PropertyMetadata(Brushes.DimGray, OnVisualPropertyChanged));

    public static readonly DependencyProperty CurveBrushProperty = DependencyProperty.Register(
        nameof(CurveBrush), typeof(Brush), typeof(SplineEditor),
        new PropertyMetadata(Brushes.White, OnVisualPropertyChanged));

    public static readonly DependencyProperty PointBrushProperty = DependencyProperty.Register(
        nameof(PointBrush), typeof(Brush), typeof(SplineEditor),
        new PropertyMetadata(Brushes.Gray, OnVisualPropertyChanged));

    public static readonly DependencyProperty SelectedPointBrushProperty = DependencyProperty.Register(
        nameof(SelectedPointBrush), typeof(Brush), typeof(SplineEditor),
        new PropertyMetadata(Brushes.DeepSkyBlue, OnVisualPropertyChanged));

    public static readonly DependencyProperty HandleBrushProperty = DependencyProperty.Register(
        nameof(HandleBrush), typeof(Brush), typeof(SplineEditor),
        new PropertyMetadata(Brushes.Orange, OnVisualPropertyChanged));

    public static readonly DependencyProperty ControlPolygonBrushProperty = DependencyProperty.Register(
        nameof(ControlPolygonBrush), typeof(Brush), typeof(SplineEditor),
        new PropertyMetadata(Brushes.Gray, OnVisualPropertyChanged));

    /// <summary>
    /// Has no change callback; Terrain_Changed applies it to the terrain surface.
    /// </summary>
    public static readonly DependencyProperty ShowTerrainProperty = DependencyProperty.Register(
        nameof(ShowTerrain), typeof(bool), typeof(SplineEditor),
        new PropertyMetadata(false));

    /// <summary>
    /// -1 when nothing is selected and otherwise an element of _selection; the toolbar shows this
    /// point's tangent mode.
    /// </summary>
    public int PrimarySelectedIndex { get; private set; } = -1;

    public SplineEditor()
    {
        // Each call to RequestSplineUpdated restarts the 150 ms interval, so SplineUpdated fires
        // once after changes stop.
        _splineUpdatedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _splineUpdatedTimer.Tick += SplineUpdatedTimer_Tick;

        InitializeComponent();

        // The enum arrays become ItemsSource; SyncToolbar casts ItemsSource back to Array to find
        // the index of the current value.
        PART_Interpolation.ItemsSource = Enum.GetValues<SplineInterpolation>();
        PART_TangentMode.ItemsSource = Enum.GetValues<SplineTangentMode>();

        // Sizes come from ActualWidth and ActualHeight, which are valid only after layout, so the
        // first sizing and drawing wait for Loaded.
        Loaded += (_, _) =>
        {
            UpdateSquareSize();
            SyncToolbar();
            Redraw();
            UpdateHistoryUi();
            _hostWindow = Window.GetWindow(this)!;
            _hostWindow.StateChanged += HostWindow_StateChanged;
        };
        // Detaches from the window so an unloaded editor no longer reacts to its state changes.
        Unloaded += (_, _) =>
        {
            if (_hostWindow is not null)
                _hostWindow.StateChanged -= HostWindow_StateChanged;
            _hostWindow = null;
        };
        // The square and every normalized-to-pixel mapping depend on the current size, so both are
        // redone on resize.
        SizeChanged += (_, _) =>
        {
            UpdateSquareSize();
            Redraw();
        };
        // Key input arrives only while the control has focus; the mouse handlers call Focus() so
        // that shortcuts work after a click.
        KeyDown += SplineEditor_KeyDown;
        // If capture is lost, for example to another window, the drag ends and its edit is
        // committed.
        LostMouseCapture += (_, _) => EndDrag();
    }

    /// <summary>
    /// Recomputes the square and redraws whenever the host window's state changes.
    /// </summary>
    private void HostWindow_StateChanged(object? sender, EventArgs e)
    {
        UpdateSquareSize();
        Redraw();
    }

    public bool ShowTerrain
    {
        get { return (bool)GetValue(ShowTerrainProperty); }
        set { SetValue(ShowTerrainProperty, value); }
    }

    public Spline2D? Spline
    {
        get => (Spline2D?)GetValue(SplineProperty);
        set => SetValue(SplineProperty, value);
    }

    /// <summary>
    /// Returns a sorted copy, so later selection changes do not show up in a collection already
    /// handed out.
    /// </summary>
    public IReadOnlyCollection<int> SelectedIndices => new ReadOnlyCollection<int>(_selection.OrderBy(x => x).ToList());

    public bool ShowControlPolygon
    {
        get => (bool)GetValue(ShowControlPolygonProperty);
        set => SetValue(ShowControlPolygonProperty, value);
    }

    public bool ShowGrid
    {
        get => (bool)GetValue(ShowGridProperty);
        set => SetValue(ShowGridProperty, value);
    }

    public bool ShowHandles
    {
        get => (bool)GetValue(ShowHandlesProperty);
        set => SetValue(ShowHandlesProperty, value);
    }

    public bool SnapToGrid
    {
        get => (bool)GetValue(SnapToGridProperty);
        set => SetValue(SnapToGridProperty, value);
    }

    public bool SnapToPoints
    {
        get => (bool)GetValue(SnapToPointsProperty);
        set => SetValue(SnapToPointsProperty, value);
    }

    public double GridSize
    {
        get => (double)GetValue(GridSizeProperty);
        set => SetValue(GridSizeProperty, value);
    }

    public double SnapDistance
    {
        get => (double)GetValue(SnapDistanceProperty);
        set => SetValue(SnapDistanceProperty, value);
    }

    public bool ClampToBounds
    {
        get => (bool)GetValue(ClampToBoundsProperty);
        set => SetValue(ClampToBoundsProperty, value);
    }

    public bool AllowMultiSelect
    {
        get => (bool)GetValue(AllowMultiSelectProperty);
        set => SetValue(AllowMultiSelectProperty, value);
    }

    public int SamplesPerSegment
    {
        get => (int)GetValue(SamplesPerSegmentProperty);
        set => SetValue(SamplesPerSegmentProperty, value);
    }

    public Brush GridBrush
    {
        get => (Brush)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public Brush CurveBrush
    {
        get => (Brush)GetValue(CurveBrushProperty);
        set => SetValue(CurveBrushProperty, value);
    }

    public Brush PointBrush
    {
        get => (Brush)GetValue(PointBrushProperty);
        set => SetValue(PointBrushProperty, value);
    }

    public Brush SelectedPointBrush
    {
        get => (Brush)GetValue(SelectedPointBrushProperty);
        set => SetValue(SelectedPointBrushProperty, value);
    }

    public Brush HandleBrush
    {
        get => (Brush)GetValue(HandleBrushProperty);
        set => SetValue(HandleBrushProperty, value);
    }

    public Brush ControlPolygonBrush
    {
        get => (Brush)GetValue(ControlPolygonBrushProperty);
        set => SetValue(ControlPolygonBrushProperty, value);
    }

    /// <summary>
    /// Keeps only in-range indices, with duplicates collapsed by the set, and empties the selection
    /// when there is no spline. If primaryIndex is not kept, the primary falls back to whichever
    /// index the set yields first. Example: indices [4, 2, 9] on a 5-point spline with primary 9
    /// gives {4, 2}, and the primary becomes one of those. SelectionChanged is raised even if
    /// nothing changed.
    /// </summary>
    public void SetSelection(IEnumerable<int> indices, int primaryIndex = -1)
    {
        _selection.Clear();

        if (Spline is not null)
        {
            foreach (int index in indices)
            {
                // The uint cast turns a negative index into a huge value, so one comparison
                // rejects both negatives and indices at or beyond Count.
                if ((uint)index < (uint)Spline.Count)
                    _selection.Add(index);
            }
        }

        PrimarySelectedIndex = primaryIndex >= 0 && _selection.Contains(primaryIndex) ? primaryIndex
            : _selection.Count > 0 ? _selection.First() : -1;

        OnSelectionChanged();
    }

    public void SelectAll()
    {
        if (Spline is null)
            return;

        _selection.Clear();
        for (int i = 0; i < Spline.Count; i++)
            _selection.Add(i);

        // Every point is selected, and the first point becomes primary.
        PrimarySelectedIndex = Spline.Count > 0 ? 0 : -1;
        OnSelectionChanged();
    }

    public void ClearSelection()
    {
        // Returns without events when there is nothing to clear.
        if (_selection.Count == 0 && PrimarySelectedIndex == -1)
            return;

        _selection.Clear();
        PrimarySelectedIndex = -1;
        OnSelectionChanged();
    }

    /// <summary>
    /// Removes every selected point as one undoable edit and leaves nothing selected.
    /// </summary>
    public void DeleteSelected()
    {
        if (Spline is null || _selection.Count == 0)
            return;

        // Descending order keeps the remaining indices valid while removing. Example: selection
        // {1, 3} removes 3 and then 1; ascending order would remove 1 first, shifting the old
        // point 3 to index 2 so the second removal would take the wrong point.
        int[] deleted = _selection.OrderByDescending(x => x).ToArray();
        // BeginEdit runs before any removal so the undo snapshot holds the points and selection as
        // they were.
        BeginEdit(SplineEditKind.DeletePoint, deleted);

        foreach (int index in deleted)
            Spline.RemoveAt(index);

        _selection.Clear();
        PrimarySelectedIndex = -1;
        RaiseChanged(SplineEditKind.DeletePoint, deleted);
        CompleteEdit(SplineEditKind.DeletePoint, deleted);
        // The redraw already happened in RaiseChanged; this notifies listeners that the selection
        // is now empty.
        OnSelectionChanged();
    }

    /// <summary>
    /// Removes all points as a single undoable edit; an empty or missing spline is left alone.
    /// </summary>
    public void Clear()
    {
        if (Spline is null || Spline.Count == 0)
            return;

        int[] indices = Enumerable.Range(0, Spline.Count).ToArray();
        BeginEdit(SplineEditKind.Clear, indices);

        Spline.Clear();
        _selection.Clear();
        PrimarySelectedIndex = -1;
        RaiseChanged(SplineEditKind.Clear, indices);
        CompleteEdit(SplineEditKind.Clear, indices);
        OnSelectionChanged();
    }

    /// <summary>
    /// Applies one tangent mode to every selected point as one edit; smooth handles are recomputed
    /// only when the new mode is Smooth.
    /// </summary>
    public void SetTangentMode(SplineTangentMode mode)
    {
        if (Spline is null || _selection.Count == 0)
            return;

        int[] indices = _selection.OrderBy(x => x).ToArray();
        BeginEdit(SplineEditKind.TangentModeChanged, indices);

        foreach (int index in indices)
            Spline[index].TangentMode = mode;

        if (mode == SplineTangentMode.Smooth)
            Spline.UpdateSmoothHandles();

        RaiseChanged(SplineEditKind.TangentModeChanged, indices);
        CompleteEdit(SplineEditKind.TangentModeChanged, indices);
        // The toolbar is resynced so the tangent combo shows the primary point's new mode.
        SyncToolbar();
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Steps back one edit. A drag in progress is ended first, which commits it, so undo during a
    /// drag reverts that drag.
    /// </summary>
    public void Undo()
    {
        if (Spline is null || _undo.Count == 0)
            return;

        if (_dragTarget.Kind != DragTargetKind.None)
            EndDrag();

        // The present state is captured before popping so Redo can return to it.
        SplineSnapshot current = CaptureSnapshot();
        SplineSnapshot snapshot = _undo.Pop();
        _redo.Push(current);
        RestoreSnapshot(snapshot, SplineEditKind.Undo);
        UpdateHistoryUi();
    }

    /// <summary>
    /// Mirror of Undo: the present state goes onto the undo stack and the popped redo snapshot is
    /// restored.
    /// </summary>
    public void Redo()
    {
        if (Spline is null || _redo.Count == 0)
            return;

        if (_dragTarget.Kind != DragTargetKind.None)
            EndDrag();

        SplineSnapshot current = CaptureSnapshot();
        SplineSnapshot snapshot = _redo.Pop();
        _undo.Push(current);
        RestoreSnapshot(snapshot, SplineEditKind.Redo);
        UpdateHistoryUi();
    }

    /// <summary>
    /// Also drops a pending pre-edit snapshot, so an edit already begun records nothing when it
    /// completes.
    /// </summary>
    public void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        _editSnapshot = null;
        UpdateHistoryUi();
    }

    /// <summary>
    /// Does nothing before Loaded. Otherwise it clears the canvas and draws grid, control polygon,
    /// curve, handles and points in that order, so points end up on top.
    /// </summary>
    public void Redraw()
    {
        if (!IsLoaded)
            return;

        PART_Canvas.Children.Clear();

        if (ShowGrid)
            DrawGrid();

        if (Spline is null)
        {
            PART_Status.Text = "No spline";
            return;
        }

        if (Spline.Count == 0)
        {
            PART_Status.Text = "Click to add points";
            return;
        }

        // A polygon or curve needs at least two points; a single point is drawn as a dot only.
        if (ShowControlPolygon && Spline.Count > 1)
            DrawControlPolygon();

        if (Spline.Count > 1)
            DrawSpline();

        // Handles exist only in Bezier mode; HitTestHandle applies the same conditions.
        if (ShowHandles && Spline.Interpolation == SplineInterpolation.Bezier)
            DrawHandles();

        DrawPoints();
        PART_Status.Text = $"{Spline.Count} pts · {Spline.Interpolation}" + (Spline.Closed ? " · Closed" : " · Open");
    }

    /// <summary>
    /// Checks in priority order: Space-drag of the whole shape, then a handle of a selected point,
    /// then a point with its closing gestures, then empty space. Empty space inserts on the curve
    /// with Ctrl, or appends a point otherwise. With no spline bound, a new one is created, which
    /// triggers OnSplineChanged.
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();

        if (Spline is null)
            Spline = new Spline2D();

        Point mouse = e.GetPosition(PART_Canvas);
        // Holding Space turns a left drag anywhere into a move of the whole shape.
        if (Keyboard.IsKeyDown(Key.Space) && Spline.Count > 0)
        {
            BeginShapeDrag(mouse);
            e.Handled = true;
            return;
        }

        // Handles are tested before points, so a handle lying over a point is grabbed instead of
        // the point.
        DragTarget handle = HitTestHandle(mouse);
        if (handle.Kind != DragTargetKind.None)
        {
            // Handles are tested only on selected points; grabbing one narrows the selection to
            // its point.
            SelectExclusive(handle.Index);
            BeginHandleDrag(handle);
            e.Handled = true;
            return;
        }

        int pointIndex = HitTestPoint(mouse);
        if (pointIndex >= 0)
        {
            bool noModifiers = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None;

            // The closing gestures apply only to the first point with neither Ctrl nor Shift held.
            if (pointIndex == 0 && noModifiers)
            {
                // Double-clicking the first point toggles Closed when there are at least two
                // points; the first click of that double click already ran the normal
                // select-and-drag path.
                if (e.ClickCount >= 2 && Spline.Count >= 2)
                {
                    SetClosed(!Spline.Closed);
                    SelectExclusive(0);
                    e.Handled = true;
                    return;
                }
                // Clicking the first point closes an open spline of at least three points when the
                // last point is primary, which is the state after appending points one by one,
                // since each new point becomes primary.
                if (!Spline.Closed && Spline.Count >= 3 && PrimarySelectedIndex == Spline.Count - 1)
                {
                    SetClosed(true);
                    SelectExclusive(0);
                    e.Handled = true;
                    return;
                }
            }

            // A Ctrl-click can deselect the point, so the drag starts only if the point is still
            // selected.
            ApplyClickSelection(pointIndex, Keyboard.Modifiers);
            if (_selection.Contains(pointIndex))
                BeginPointDrag(pointIndex, mouse);

            e.Handled = true;
            return;
        }

        // From here on the click hit nothing, so its position is used as a new point location in
        // normalized coordinates.
        System.Numerics.Vector2 normalized = ToNormalized(mouse);
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && Spline.Count > 1)
        {
            InsertNearest(normalized);
        }
        else
        {
            // movingIndex -1 excludes no index by number, but SnapPoints still skips the points
            // currently selected.
            System.Numerics.Vector2 value = ApplyPositionConstraints(normalized, -1, Keyboard.Modifiers);
            // The new point's index is the count before Add.
            int index = Spline.Count;
            BeginEdit(SplineEditKind.AddPoint, [index]);
            Spline.Add(value);
            // SetSelection runs inside the edit, so SelectionChanged fires before SplineChanged
            // and the undo snapshot records the selection change as well.
            SetSelection([index], index);
            RaiseChanged(SplineEditKind.AddPoint, [index]);
            CompleteEdit(SplineEditKind.AddPoint, [index]);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Left-button release ends whichever drag is active and commits its edit.
    /// </summary>
    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragTarget.Kind == DragTargetKind.None)
            return;

        if (_dragTarget.Kind == DragTargetKind.Shape && e.ChangedButton != MouseButton.Left)
            return;

        EndDrag();
        e.Handled = true;
    }

    /// <summary>
    /// A middle-button press moves the whole shape, the same as a Space plus left drag.
    /// </summary>
    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
            return;

        Focus();

        if (Spline is null || Spline.Count == 0)
            return;

        e.Handled = true;
        BeginShapeDrag(e.GetPosition(PART_Canvas));
    }

    /// <summary>
    /// Middle-button release ends only shape drags; point and handle drags wait for the left
    /// button.
    /// </summary>
    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
            return;

        if (_dragTarget.Kind != DragTargetKind.Shape)
            return;

        EndDrag();
        e.Handled = true;
    }

    /// <summary>
    /// A shape drag continues while left or middle is held; the other drags need the left button.
    /// Moves without the required button are ignored rather than ending the drag.
    /// </summary>
    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTarget.Kind == DragTargetKind.None || Spline is null)
            return;

        bool pressed = _dragTarget.Kind == DragTargetKind.Shape
            ? e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed
            : e.LeftButton == MouseButtonState.Pressed;

        if (!pressed)
            return;

        Point mouse = e.GetPosition(PART_Canvas);

        switch (_dragTarget.Kind)
        {
            case DragTargetKind.Point:
                UpdatePointDrag(mouse);
                break;
            case DragTargetKind.Shape:
                UpdateShapeDrag(mouse);
                break;
            case DragTargetKind.InHandle:
            case DragTargetKind.OutHandle:
                UpdateHandleDrag(mouse);
                break;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Right-clicking a selected point deletes the whole selection; right-clicking an unselected
    /// point selects and deletes only that point.
    /// </summary>
    private void Canvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();

        if (Spline is null)
            return;

        int index = HitTestPoint(e.GetPosition(PART_Canvas));
        if (index < 0)
            return;

        if (!_selection.Contains(index))
            SetSelection([index], index);

        DeleteSelected();
        e.Handled = true;
    }

    /// <summary>
    /// Ctrl+Y or Ctrl+Shift+Z redoes; this is checked before plain Ctrl+Z, so the Shift variant is
    /// not taken as undo.
    /// </summary>
    private void SplineEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (Spline is null)
            return;

        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            if (e.Key == Key.Y
                || (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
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
        }

        // Delete or Backspace deletes the selection, Ctrl+A selects all, Escape ends a drag and
        // deselects, and Ctrl+C toggles Closed without the two-point minimum of the double-click
        // gesture.
        switch (e.Key)
        {
            case Key.Delete:
            case Key.Back:
                DeleteSelected();
                e.Handled = true;
                break;
            case Key.A when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                SelectAll();
                e.Handled = true;
                break;
            // The drag is ended first, which commits it as an edit, and only then is the selection
            // cleared.
            case Key.Escape:
                EndDrag();
                ClearSelection();
                e.Handled = true;
                break;
            case Key.C when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                SetClosed(!Spline.Closed);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Records every point's start position and opens one MoveShape edit that stays open until
    /// EndDrag.
    /// </summary>
    private void BeginShapeDrag(Point mouse)
    {
        if (Spline is null || Spline.Count == 0)
            return;

        _dragStartMouse = mouse;
        _dragStartPositions = Enumerable.Range(0, Spline.Count).ToDictionary(i => i, i => Spline[i].Position);
        _dragTarget = new DragTarget { Kind = DragTargetKind.Shape, Index = -1 };
        BeginEdit(SplineEditKind.MoveShape, Enumerable.Range(0, Spline.Count));
        // Capturing the mouse keeps move and release events coming when the pointer leaves the
        // canvas.
        PART_Canvas.CaptureMouse();
    }

    /// <summary>
    /// Moves every point by the same delta measured from the drag start.
    /// </summary>
    private void UpdateShapeDrag(Point mouse)
    {
        if (Spline is null || _dragStartPositions is null)
            return;

        System.Numerics.Vector2 delta = ToNormalized(mouse) - ToNormalized(_dragStartMouse);

        // Alt held disables grid snapping for this move.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
        {
            // The grid snap is applied to the centre of the start bounding box, so the shape's
            // centre lands on the grid. Example: canvas 640 px wide with GridSize 32; a centre at
            // x 0.31 moved by 0.10 gives 0.41, which is 262.4 px, rounds to 256 px = 0.40, so the
            // applied delta is 0.09.
            if (SnapToGrid || PART_Snap.IsChecked == true)
            {
                System.Numerics.Vector2 anchor = GetShapeAnchor(_dragStartPositions.Values);
                delta = SnapGrid(anchor + delta) - anchor;
            }
        }

        // Limits the delta so no point leaves 0..1; the group stops at the edge instead of
        // deforming.
        if (ClampToBounds)
            delta = ClampGroupDelta(delta, _dragStartPositions.Values);

        foreach ((int index, System.Numerics.Vector2 start) in _dragStartPositions)
            Spline[index].Position = start + delta;

        // UpdateSmoothHandles is called after positions change, as after the other position edits
        // in this class.
        Spline.UpdateSmoothHandles();
        RaiseChanged(SplineEditKind.MoveShape, Enumerable.Range(0, Spline.Count));
    }

    /// <summary>
    /// Starts moving all selected points with pointIndex as the grabbed point that steers snapping.
    /// </summary>
    private void BeginPointDrag(int pointIndex, Point mouse)
    {
        if (Spline is null)
            return;

        if (!_selection.Contains(pointIndex))
            SelectExclusive(pointIndex);

        _dragStartMouse = mouse;
        // Start positions of every selected point; they all move by the same delta.
        _dragStartPositions = _selection.ToDictionary(i => i, i => Spline[i].Position);
        _dragTarget = new DragTarget { Kind = DragTargetKind.Point, Index = pointIndex };
        BeginEdit(SplineEditKind.MovePoint, _selection);
        PART_Canvas.CaptureMouse();
    }

    /// <summary>
    /// Constraints apply only to where the grabbed point would go; the resulting delta is then
    /// applied to the whole selection, so the others keep their offsets.
    /// </summary>
    private void UpdatePointDrag(Point mouse)
    {
        if (Spline is null || _dragStartPositions is null)
            return;

        System.Numerics.Vector2 mouseDelta = ToNormalized(mouse) - ToNormalized(_dragStartMouse);
        System.Numerics.Vector2 anchor = _dragStartPositions[_dragTarget.Index];
        System.Numerics.Vector2 proposed = anchor + mouseDelta;
        // SnapPoints skips selected points, so the group never snaps onto one of its own members.
        System.Numerics.Vector2 constrained = ApplyPositionConstraints(proposed, _dragTarget.Index, Keyboard.Modifiers);
        System.Numerics.Vector2 delta = constrained - anchor;

        // ApplyPositionConstraints clamps only the grabbed point; this clamp keeps every moving
        // point inside 0..1.
        if (ClampToBounds)
            delta = ClampGroupDelta(delta, _dragStartPositions.Values);

        foreach ((int index, System.Numerics.Vector2 start) in _dragStartPositions)
            Spline[index].Position = start + delta;

        Spline.UpdateSmoothHandles();
        RaiseChanged(SplineEditKind.MovePoint, _selection);
    }

    /// <summary>
    /// A handle drag keeps no start positions, because the handle follows the mouse directly.
    /// </summary>
    private void BeginHandleDrag(DragTarget target)
    {
        if (Spline is null)
            return;

        _dragTarget = target;
        BeginEdit(SplineEditKind.MoveHandle, [target.Index]);
        PART_Canvas.CaptureMouse();
    }

    /// <summary>
    /// The handle offset is the mouse position relative to its point, in normalized units, passed
    /// to SetHandle without snapping or clamping.
    /// </summary>
    private void UpdateHandleDrag(Point mouse)
    {
        if (Spline is null)
            return;

        var point = Spline[_dragTarget.Index];
        System.Numerics.Vector2 offset = ToNormalized(mouse) - point.Position;
        bool isIn = _dragTarget.Kind == DragTargetKind.InHandle;
        Spline.SetHandle(_dragTarget.Index, isIn, offset);
        RaiseChanged(SplineEditKind.MoveHandle, [_dragTarget.Index]);
        // Resyncs the toolbar after each move so the tangent combo shows the point's mode after
        // SetHandle.
        SyncToolbar();
    }

    /// <summary>
    /// Ends the active drag and completes its edit with the matching kind and the indices it moved.
    /// </summary>
    private void EndDrag()
    {
        if (_dragTarget.Kind == DragTargetKind.None)
            return;

        SplineEditKind kind = _dragTarget.Kind switch
        {
            DragTargetKind.Point => SplineEditKind.MovePoint,
            DragTargetKind.Shape => SplineEditKind.MoveShape,
            _ => SplineEditKind.MoveHandle
        };

        int[] indices = _dragTarget.Kind switch
        {
            DragTargetKind.Point => _selection.OrderBy(x => x).ToArray(),
            DragTargetKind.Shape when Spline is not null => Enumerable.Range(0, Spline.Count).ToArray(),
            _ => [_dragTarget.Index]
        };

        // The drag state is reset before capture is released. Releasing raises LostMouseCapture,
        // which calls EndDrag again, and that nested call then returns at the first check.
        _dragTarget = DragTarget.None;
        _dragStartPositions = null;

        if (PART_Canvas.IsMouseCaptured)
            PART_Canvas.ReleaseMouseCapture();

        // CompleteEdit runs once per drag; a press and release with no movement leaves equal
        // snapshots, so nothing is pushed.
        CompleteEdit(kind, indices);
    }
    /// <summary>
    /// Inserts a point on the curve at the spot nearest the click, as one edit.
    /// </summary>
    private void InsertNearest(System.Numerics.Vector2 normalized)
    {
        if (Spline is null || Spline.Count < 2)
            return;

        // Returns a segment index and a curve parameter t; a negative segment means no nearest
        // spot was found.
        var (segment, t, _, _) = Spline.FindNearestPoint(normalized, 32, 6);
        if (segment < 0)
            return;

        // segment + 1 is only the provisional index reported in EditStarted; the index returned by
        // InsertPointOnCurve is used afterwards.
        int insertIndex = segment + 1;
        BeginEdit(SplineEditKind.InsertPoint, [insertIndex]);

        insertIndex = Spline.InsertPointOnCurve(segment, t);
        SetSelection([insertIndex], insertIndex);
        RaiseChanged(SplineEditKind.InsertPoint, [insertIndex]);
        CompleteEdit(SplineEditKind.InsertPoint, [insertIndex]);
    }

    /// <summary>
    /// With AllowMultiSelect, Ctrl toggles the point and Shift adds it; otherwise the point alone
    /// is selected. Ctrl takes precedence when both are held.
    /// </summary>
    private void ApplyClickSelection(int index, ModifierKeys modifiers)
    {
        bool useMulti = AllowMultiSelect && (modifiers & ModifierKeys.Shift) != 0;

        if (AllowMultiSelect && (modifiers & ModifierKeys.Control) != 0)
        {
            if (!_selection.Add(index))
                _selection.Remove(index);

            // Toggling on makes the point primary; toggling off moves the primary to a remaining
            // point, or to -1 if none remain.
            PrimarySelectedIndex = _selection.Contains(index) ? index : _selection.Count > 0 ? _selection.First() : -1;
            OnSelectionChanged();
        }
        else if (useMulti)
        {
            _selection.Add(index);
            PrimarySelectedIndex = index;
            OnSelectionChanged();
        }
        else
        {
            SelectExclusive(index);
        }
    }

    /// <summary>
    /// Returns early when the point is already the only selection and primary, saving a redraw and
    /// a SelectionChanged event.
    /// </summary>
    private void SelectExclusive(int index)
    {
        if (_selection.Count == 1 && _selection.Contains(index) && PrimarySelectedIndex == index)
            return;

        _selection.Clear();
        _selection.Add(index);
        PrimarySelectedIndex = index;
        OnSelectionChanged();
    }

    /// <summary>
    /// Clamps, snaps to the grid, snaps to points, then clamps again. The final clamp catches grid
    /// rounding beyond the edge. Example: width 500, GridSize 32, x 0.999 gives 499.5 px, which
    /// rounds to 512 px = 1.024 and is clamped back to 1.
    /// </summary>
    private System.Numerics.Vector2 ApplyPositionConstraints(System.Numerics.Vector2 value, int movingIndex, ModifierKeys modifiers)
    {
        if (ClampToBounds)
            value = Clamp01(value);

        // Alt held disables both grid and point snapping.
        bool noSnap = (modifiers & ModifierKeys.Alt) != 0;

        if (!noSnap)
        {
            // Either the property or the toolbar check box turns grid snapping on.
            if (SnapToGrid || PART_Snap.IsChecked == true)
                value = SnapGrid(value);
        }

        if (!noSnap && SnapToPoints && Spline is not null)
            value = SnapPoints(value, movingIndex);

        if (ClampToBounds)
            value = Clamp01(value);

        return value;
    }

    /// <summary>
    /// Each point allows a delta from -p to 1 - p per axis; intersecting these ranges bounds the
    /// group's move. Example: x values 0.2 and 0.9 allow -0.2..0.1, so a delta of 0.3 becomes 0.1.
    /// With no points the bounds stay infinite and the delta is unchanged.
    /// </summary>
    private static System.Numerics.Vector2 ClampGroupDelta(System.Numerics.Vector2 delta, IEnumerable<System.Numerics.Vector2> points)
    {
        float minX = float.NegativeInfinity;
        float maxX = float.PositiveInfinity;
        float minY = float.NegativeInfinity;
        float maxY = float.PositiveInfinity;

        foreach (var p in points)
        {
            minX = Math.Max(minX, -p.X);
            maxX = Math.Min(maxX, 1f - p.X);
            minY = Math.Max(minY, -p.Y);
            maxY = Math.Min(maxY, 1f - p.Y);
        }

        return new System.Numerics.Vector2(Math.Clamp(delta.X, minX, maxX), Math.Clamp(delta.Y, minY, maxY));
    }

    /// <summary>
    /// Converts to pixels, rounds to the nearest multiple of GridSize and converts back. Example:
    /// 640 px width with GridSize 32 turns x 0.52 (332.8 px) into 320 px = 0.5. The value is
    /// returned unchanged before layout or with a non-positive step.
    /// </summary>
    private System.Numerics.Vector2 SnapGrid(System.Numerics.Vector2 value)
    {
        double width = PART_Canvas.ActualWidth;
        double height = PART_Canvas.ActualHeight;
        double step = GridSize;

        if (width <= 0 || height <= 0 || step <= 0)
            return value;

        double x = value.X * width;
        double y = value.Y * height;
        x = Math.Round(x / step) * step;
        y = Math.Round(y / step) * step;

        return new System.Numerics.Vector2((float)(x / width), (float)(y / height));
    }

    /// <summary>
    /// Returns the exact position of the nearest point that is neither moving nor selected and lies
    /// within SnapDistance pixels, or the value unchanged if there is none.
    /// </summary>
    private System.Numerics.Vector2 SnapPoints(System.Numerics.Vector2 value, int movingIndex)
    {
        if (Spline is null || PART_Canvas.ActualWidth <= 0 || PART_Canvas.ActualHeight <= 0)
            return value;

        double threshold = SnapDistance * SnapDistance;
        var best = value;

        for (int i = 0; i < Spline.Count; i++)
        {
            if (i == movingIndex || _selection.Contains(i))
                continue;

            var candidate = Spline[i].Position;
            double dx = (candidate.X - value.X) * PART_Canvas.ActualWidth;
            double dy = (candidate.Y - value.Y) * PART_Canvas.ActualHeight;
            double distance = dx * dx + dy * dy;

            if (distance >= threshold)
                continue;

            // Shrinking the threshold to the best distance so far makes the closest candidate win;
            // an exactly equal distance keeps the earlier one.
            threshold = distance;
            best = candidate;
        }

        return best;
    }

    /// <summary>
    /// Finds the nearest point within PointHitRadius pixels, or -1. Because the test is strict, on
    /// a tie the lower index wins.
    /// </summary>
    private int HitTestPoint(Point mouse)
    {
        if (Spline is null)
            return -1;

        double best = PointHitRadius * PointHitRadius;
        int bestIndex = -1;

        for (int i = 0; i < Spline.Count; i++)
        {
            Point p = ToCanvas(Spline[i].Position);
            double distance = DistanceSquared(mouse, p);
            if (distance >= best)
                continue;

            best = distance;
            bestIndex = i;
        }

        return bestIndex;
    }

    /// <summary>
    /// Only handles of selected points can be hit, matching DrawHandles. The nearest handle within
    /// HandleHitRadius wins, and on a tie the in handle is kept because it is tested first.
    /// </summary>
    private DragTarget HitTestHandle(Point mouse)
    {
        if (Spline is null || !ShowHandles || Spline.Interpolation != SplineInterpolation.Bezier)
            return DragTarget.None;

        double best = HandleHitRadius * HandleHitRadius;
        DragTarget result = DragTarget.None;

        foreach (int i in _selection)
        {
            SplinePoint point = Spline[i];

            // Handles of almost zero length sit on the point and are neither drawn nor hit-tested,
            // so clicks there reach the point itself.
            if (point.InHandle.LengthSquared() > 1e-7f)
            {
                Point p = ToCanvas(point.Position + point.InHandle);
                double d = DistanceSquared(mouse, p);
                if (d < best)
                {
                    best = d;
                    result = new DragTarget { Kind = DragTargetKind.InHandle, Index = i };
                }
            }

            if (point.OutHandle.LengthSquared() > 1e-7f)
            {
                Point p = ToCanvas(point.Position + point.OutHandle);
                double d = DistanceSquared(mouse, p);
                if (d < best)
                {
                    best = d;
                    result = new DragTarget { Kind = DragTargetKind.OutHandle, Index = i };
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Draws the flattened curve as one polyline in a frozen StreamGeometry; the figure is marked
    /// closed when the spline is, so the stroke joins the last sample to the first.
    /// </summary>
    private void DrawSpline()
    {
        var samples = Spline!.Flatten(Math.Max(SamplesPerSegment, 2));
        if (samples.Length < 2)
            return;

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(ToCanvas(samples[0]), false, Spline.Closed);

            var points = new List<Point>(samples.Length - 1);
            for (int i = 1; i < samples.Length; i++)
                points.Add(ToCanvas(samples[i]));
            ctx.PolyLineTo(points, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();

        var path = new Path
        {
            Data = geometry,
            Stroke = CurveBrush,
            StrokeThickness = 2.0,
            StrokeLineJoin = LineJoin.Round,
            StrokeStartLineCap = LineCap.Round,
            StrokeEndLineCap = LineCap.Round,
            IsHitTestVisible = false
        };

        PART_Canvas.Children.Add(path);
    }

    /// <summary>
    /// Faint straight lines through the points in order; a closed spline also links back to the
    /// first point.
    /// </summary>
    private void DrawControlPolygon()
    {
        var guide = new Polyline
        {
            Stroke = ControlPolygonBrush,
            StrokeThickness = 1.0,
            Opacity = 0.35,
            IsHitTestVisible = false
        };

        foreach (var point in Spline!.Points)
            guide.Points.Add(ToCanvas(point.Position));

        if (Spline.Closed && Spline.Count > 1)
            guide.Points.Add(ToCanvas(Spline[0].Position));

        PART_Canvas.Children.Add(guide);
    }

    /// <summary>
    /// Draws a line and a diamond for each visible handle of each selected point.
    /// </summary>
    private void DrawHandles()
    {
        if (Spline is null)
            return;

        foreach (int index in _selection)
        {
            SplinePoint point = Spline[index];
            Point anchor = ToCanvas(point.Position);

            if (point.InHandle.LengthSquared() > 1e-7f)
            {
                Point p = ToCanvas(point.Position + point.InHandle);
                DrawHandleLine(anchor, p);
                DrawHandle(p);
            }

            if (point.OutHandle.LengthSquared() > 1e-7f)
            {
                Point p = ToCanvas(point.Position + point.OutHandle);
                DrawHandleLine(anchor, p);
                DrawHandle(p);
            }
        }
    }

    private void DrawHandleLine(Point a, Point b)
    {
        var line = new Line
        {
            X1 = a.X,
            Y1 = a.Y,
            X2 = b.X,
            Y2 = b.Y,
            Stroke = HandleBrush,
            StrokeThickness = 1.0,
            Opacity = 0.7,
            IsHitTestVisible = false
        };

        PART_Canvas.Children.Add(line);
    }

    /// <summary>
    /// Builds a diamond with vertices (5,0), (10,5), (5,10) and (0,5) from the radius constants, so
    /// its centre is (5,5). Shifting it by PointRadius centres it on p, and the Background fill
    /// hides the handle line underneath.
    /// </summary>
    private void DrawHandle(Point p)
    {
        var handle = new Polygon
        {
            Points = [new(PointRadius, 0), new(PointHitRadius, PointRadius), new(PointRadius, PointHitRadius), new(0, PointRadius)],
            Fill = Background,
            Stroke = HandleBrush,
            StrokeThickness = 1.75,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(handle, p.X - PointRadius);
        Canvas.SetTop(handle, p.Y - PointRadius);
        PART_Canvas.Children.Add(handle);
    }

    /// <summary>
    /// Each dot is a circle twice the chosen radius value across, shifted by that value to centre
    /// it. Example: a selected point becomes 12 px wide with its corner 6 px up and left of the
    /// point.
    /// </summary>
    private void DrawPoints()
    {
        for (int i = 0; i < Spline!.Count; i++)
        {
            bool selected = _selection.Contains(i);
            var diameter = selected ? SelectedPointRadius : PointRadius;
            Point p = ToCanvas(Spline[i].Position);
            var ellipse = new Ellipse
            {
                Width = diameter * 2,
                Height = diameter * 2,
                Stroke = selected ? SelectedPointBrush : PointBrush,
                StrokeThickness = selected ? 2.5 : 1.5,
                Fill = selected ? SelectedPointBrush : Background,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(ellipse, p.X - diameter);
            Canvas.SetTop(ellipse, p.Y - diameter);
            PART_Canvas.Children.Add(ellipse);
        }
    }

    private void DrawGrid()
    {
        // Lines start at 0 and step by the grid size, matching the multiples SnapGrid rounds to;
        // the edge line is included when the size divides evenly.
        double width = PART_Canvas.ActualWidth;
        // Cells are GridSize pixels, the step SnapGrid snaps to; major lines mark every fifth
        // cell. Example: the default 32 px gives major lines every 160 px.
        double gridSize = GridSize;

        double height = PART_Canvas.ActualHeight;

        if (gridSize <= 0 || width <= 0 || height <= 0)
            return;

        // Counts lines from the left or top edge, so the first line on each axis is major.
        int i = 0;
        for (double x = 0; x <= width; x += gridSize)
        {
            bool major = (i % 5) == 0;
            var line = new Line
            {
                X1 = x,
                Y1 = 0,
                X2 = x,
                Y2 = height,
                Stroke = GridBrush,
                StrokeThickness = major ? 1.5 : 1.0,
                Opacity = major ? 1.0 : 0.5,
                IsHitTestVisible = false
            };
            PART_Canvas.Children.Add(line);
            i++;
        }

        i = 0;
        for (double y = 0; y <= height; y += gridSize)
        {
            bool major = (i % 5) == 0;
            var line = new Line
            {
                X1 = 0,
                Y1 = y,
                X2 = width,
                Y2 = y,
                Stroke = GridBrush,
                StrokeThickness = major ? 1.5 : 1.0,
                Opacity = major ? 1.0 : 0.5,
                IsHitTestVisible = false
            };
            PART_Canvas.Children.Add(line);
            i++;
        }
    }

    /// <summary>
    /// Ignores check changes made by SyncToolbar and applies the user's toggle as an undoable edit.
    /// </summary>
    private void Closed_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingToolbar || Spline is null)
            return;

        SetClosed(PART_Closed.IsChecked == true);
    }

    /// <summary>
    /// Toggles Closed as one edit; setting the value the spline already has does nothing and
    /// records nothing.
    /// </summary>
    private void SetClosed(bool value)
    {
        if (Spline is null || Spline.Closed == value)
            return;

        BeginEdit(SplineEditKind.ClosedChanged);
        Spline.Closed = value;
        Spline.UpdateSmoothHandles();
        RaiseChanged(SplineEditKind.ClosedChanged);
        CompleteEdit(SplineEditKind.ClosedChanged);
        SyncToolbar();
    }

    /// <summary>
    /// Applies a new interpolation chosen in the toolbar as one edit and ignores changes made by
    /// SyncToolbar.
    /// </summary>
    private void Interpolation_SelectionChanged(object sender)
    {
        if (_updatingToolbar
            || Spline is null
            || PART_Interpolation.SelectedItem is not SplineInterpolation value
            || Spline.Interpolation == value)
        {
            return;
        }
        BeginEdit(SplineEditKind.InterpolationChanged);
        Spline.Interpolation = value;

        // On switching to Bezier, points whose handles are both zero are set to Smooth before
        // UpdateSmoothHandles runs; points that already have handles keep their mode.
        if (value == SplineInterpolation.Bezier)
        {
            foreach (SplinePoint point in Spline.Points)
            {
                if (point.InHandle == System.Numerics.Vector2.Zero && point.OutHandle == System.Numerics.Vector2.Zero)
                    point.TangentMode = SplineTangentMode.Smooth;
            }
            Spline.UpdateSmoothHandles();
        }

        RaiseChanged(SplineEditKind.InterpolationChanged);
        CompleteEdit(SplineEditKind.InterpolationChanged);
        SyncToolbar();
    }

    /// <summary>
    /// Setting the property runs OnSnapPropertyChanged, which resyncs the toolbar; the guard stops
    /// that write from coming back here.
    /// </summary>
    private void Snap_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingToolbar)
            return;

        SnapToGrid = PART_Snap.IsChecked == true;
    }

    private void ShowGuide_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingToolbar)
            return;

        ShowControlPolygon = PART_ShowGuide.IsChecked == true;
    }
    /// <summary>
    /// Changes the tangent mode only in Bezier mode with a selection, which is also when
    /// SyncToolbar enables the combo.
    /// </summary>
    private void TangentMode_SelectionChanged(object sender)
    {
        if (_updatingToolbar
            || Spline is null
            || Spline.Interpolation != SplineInterpolation.Bezier
            || PART_TangentMode.SelectedItem is not SplineTangentMode mode
            || _selection.Count == 0)
        {
            return;
        }

        SetTangentMode(mode);
    }

    /// <summary>
    /// Sets the toolbar from the spline, its primary selected point and the view settings;
    /// _updatingToolbar keeps the toolbar's handlers from acting meanwhile.
    /// </summary>
    private void SyncToolbar()
    {
        // The finally block clears the flag even if a control throws, so the handlers do not stay
        // blocked.
        _updatingToolbar = true;
        try
        {
            PART_Closed.IsChecked = Spline?.Closed == true;
            if (Spline is not null)
                PART_Interpolation.SelectedIndex = Array.IndexOf((Array)PART_Interpolation.ItemsSource, Spline.Interpolation);
            PART_TangentMode.IsEnabled = Spline?.Interpolation == SplineInterpolation.Bezier && _selection.Count > 0;
            // The combo shows only the primary point's mode; without a valid primary it keeps
            // whatever it showed before.
            if (Spline is not null && PrimarySelectedIndex >= 0 && PrimarySelectedIndex < Spline.Count)
                PART_TangentMode.SelectedIndex = Array.IndexOf((Array)PART_TangentMode.ItemsSource, Spline[PrimarySelectedIndex].TangentMode);
            PART_Grid.IsChecked = ShowGrid;
            PART_Terrain.IsChecked = ShowTerrain;
            PART_Snap.IsChecked = SnapToGrid;
            PART_ShowGuide.IsChecked = ShowControlPolygon;
        }
        finally
        {
            _updatingToolbar = false;
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();
    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();

    /// <summary>
    /// Opens an edit: takes the pre-edit snapshot unless history is being restored, then raises
    /// EditStarted. Returns at once if an edit is already open.
    /// </summary>
    private void BeginEdit(SplineEditKind kind, IEnumerable<int>? indices = null)
    {
        if (_editActive)
            return;

        _editActive = true;

        if (!_restoringHistory && Spline is not null)
            _editSnapshot = CaptureSnapshot();

        EditStarted?.Invoke(this, new SplineEditEventArgs(kind, indices));
    }

    /// <summary>
    /// Called after each mutation: redraws, raises SplineChanged and pushes back the SplineUpdated
    /// timer.
    /// </summary>
    private void RaiseChanged(SplineEditKind kind, IEnumerable<int>? indices = null)
    {
        Redraw();
        SplineChanged?.Invoke(this, new SplineEditEventArgs(kind, indices));
        RequestSplineUpdated();
    }

    /// <summary>
    /// Stop then Start restarts the interval. Example: drag moves every 16 ms keep delaying it, so
    /// SplineUpdated fires 150 ms after the last move.
    /// </summary>
    private void RequestSplineUpdated()
    {
        _splineUpdatedTimer.Stop();
        _splineUpdatedTimer.Start();
    }

    /// <summary>
    /// The timer fires once per burst of changes and is stopped until the next request.
    /// </summary>
    private void SplineUpdatedTimer_Tick(object? sender, EventArgs e)
    {
        _splineUpdatedTimer.Stop();
        RaiseSplineUpdated();
    }

    /// <summary>
    /// Closes the open edit. If the state now differs from the pre-edit snapshot, that snapshot
    /// goes onto the undo stack, the stack is trimmed and the redo stack is cleared.
    /// </summary>
    private void CompleteEdit(SplineEditKind kind, IEnumerable<int>? indices = null)
    {
        if (!_editActive)
            return;

        _editActive = false;

        if (!_restoringHistory && Spline is not null && _editSnapshot is not null)
        {
            SplineSnapshot after = CaptureSnapshot();
            // Edits that change nothing, such as a drag with no movement, leave no undo entry.
            if (!SnapshotsEqual(_editSnapshot, after))
            {
                _undo.Push(_editSnapshot);
                TrimHistory(_undo);
                _redo.Clear();
            }

            _editSnapshot = null;
            UpdateHistoryUi();
        }

        // EditCompleted is raised whether or not an undo entry was recorded.
        EditCompleted?.Invoke(this, new SplineEditEventArgs(kind, indices));
    }

    /// <summary>
    /// Copies point values and the sorted selection into new arrays, so later edits do not alter
    /// the snapshot. Without a spline it yields an empty, open, Linear snapshot.
    /// </summary>
    private SplineSnapshot CaptureSnapshot()
    {
        SplinePointSnapshot[] points = Spline?.Points
            .Select(p => new SplinePointSnapshot(p.Position, p.InHandle, p.OutHandle, p.TangentMode))
            .ToArray() ?? [];

        return new SplineSnapshot(
            Spline?.Interpolation ?? SplineInterpolation.Linear,
            Spline?.Closed ?? false,
            points,
            _selection.OrderBy(x => x).ToArray(),
            PrimarySelectedIndex);
    }

    /// <summary>
    /// Rebuilds the spline from a snapshot. All points are added first; then modes and handles are
    /// written per point, so whatever Add set for them is replaced by the snapshot values.
    /// </summary>
    private void RestoreSnapshot(SplineSnapshot snapshot, SplineEditKind kind)
    {
        if (Spline is null)
            return;

        _restoringHistory = true;
        try
        {
            Spline.Clear();
            Spline.Interpolation = snapshot.Interpolation;
            Spline.Closed = snapshot.Closed;

            foreach (SplinePointSnapshot point in snapshot.Points)
                Spline.Add(point.Position);

            for (int i = 0; i < snapshot.Points.Length; i++)
            {
                SplinePointSnapshot source = snapshot.Points[i];
                SplinePoint point = Spline[i];
                point.TangentMode = source.TangentMode;
                point.InHandle = source.InHandle;
                point.OutHandle = source.OutHandle;
            }

            _selection.Clear();
            // Restored indices are checked against the rebuilt point count, the same way
            // SetSelection does.
            foreach (int index in snapshot.Selection)
            {
                if ((uint)index < (uint)Spline.Count)
                    _selection.Add(index);
            }

            PrimarySelectedIndex = snapshot.PrimarySelection >= 0 && _selection.Contains(snapshot.PrimarySelection)
                ? snapshot.PrimarySelection
                : (_selection.Count > 0 ? _selection.First() : -1);

            Redraw();
            SyncToolbar();
            // Events are raised directly instead of through OnSelectionChanged and RaiseChanged,
            // which avoids a second redraw; no EditStarted or EditCompleted is raised for a
            // restore.
            SelectionChanged?.Invoke(this, new SplineSelectionChangedEventArgs(_selection, PrimarySelectedIndex));
            SplineChanged?.Invoke(this, new SplineEditEventArgs(kind));
            RequestSplineUpdated();
        }
        finally
        {
            _restoringHistory = false;
        }
    }

    /// <summary>
    /// Compares structure, the sorted selection and every point by value. Because selection is
    /// included, an edit that only changes the selection still counts as a change.
    /// </summary>
    private static bool SnapshotsEqual(SplineSnapshot a, SplineSnapshot b)
    {
        if (a.Interpolation != b.Interpolation || a.Closed != b.Closed || a.PrimarySelection != b.PrimarySelection || !a.Selection.AsSpan().SequenceEqual(b.Selection))
            return false;

        if (a.Points.Length != b.Points.Length)
            return false;

        for (int i = 0; i < a.Points.Length; i++)
        {
            if (a.Points[i] != b.Points[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// A Stack enumerates from the top, so Take keeps the newest HistoryLimit entries; pushing them
    /// back in reverse leaves the newest on top. Example: 101 entries lose only the oldest.
    /// </summary>
    private static void TrimHistory(Stack<SplineSnapshot> history)
    {
        if (history.Count <= HistoryLimit)
            return;

        SplineSnapshot[] snapshots = history.Take(HistoryLimit).ToArray();
        history.Clear();
        for (int i = snapshots.Length - 1; i >= 0; i--)
            history.Push(snapshots[i]);
    }

    /// <summary>
    /// Enables or disables the toolbar undo and redo buttons; skipped before Loaded.
    /// </summary>
    private void UpdateHistoryUi()
    {
        if (!IsLoaded)
            return;

        PART_Undo.IsEnabled = CanUndo;
        PART_Redo.IsEnabled = CanRedo;
    }

    /// <summary>
    /// Redraws, resyncs the toolbar and raises SelectionChanged with the current selection and
    /// primary.
    /// </summary>
    private void OnSelectionChanged()
    {
        Redraw();
        SyncToolbar();
        SelectionChanged?.Invoke(this, new SplineSelectionChangedEventArgs(_selection, PrimarySelectedIndex));
    }

    /// <summary>
    /// The square's edge is the smaller side of the root, so x and y share one pixel scale.
    /// Example: a root of 800x600 gives a 600x600 square.
    /// </summary>
    private void UpdateSquareSize()
    {
        double edge = Math.Max(0, Math.Min(PART_Root.ActualWidth, PART_Root.ActualHeight));
        PART_Square.Width = edge;
        PART_Square.Height = edge;
    }

    /// <summary>
    /// Centre of the bounding box of the points; an empty sequence gives zero.
    /// </summary>
    private static System.Numerics.Vector2 GetShapeAnchor(IEnumerable<System.Numerics.Vector2> points)
    {
        bool hasPoint = false;
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;

        foreach (System.Numerics.Vector2 p in points)
        {
            hasPoint = true;
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        return hasPoint ? new System.Numerics.Vector2((minX + maxX) * 0.5f, (minY + maxY) * 0.5f) : System.Numerics.Vector2.Zero;
    }

    /// <summary>
    /// Divides by at least 1 so a canvas without layout does not divide by zero; positions outside
    /// the canvas map outside 0..1.
    /// </summary>
    private System.Numerics.Vector2 ToNormalized(Point point)
    {
        double width = Math.Max(PART_Canvas.ActualWidth, 1);
        double height = Math.Max(PART_Canvas.ActualHeight, 1);
        return new System.Numerics.Vector2((float)(point.X / width), (float)(point.Y / height));
    }

    /// <summary>
    /// Inverse of ToNormalized; on a zero-size canvas every point maps to the origin.
    /// </summary>
    private Point ToCanvas(System.Numerics.Vector2 point)
    {
        return new Point(point.X * PART_Canvas.ActualWidth, point.Y * PART_Canvas.ActualHeight);
    }

    private static System.Numerics.Vector2 Clamp01(System.Numerics.Vector2 value)
    {
        return new System.Numerics.Vector2(
            Math.Clamp(value.X, 0f, 1f),
            Math.Clamp(value.Y, 0f, 1f));
    }

    private static double DistanceSquared(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Coercion keeps GridSize within 4..512 pixels and SamplesPerSegment within 2..256, whatever
    /// value is assigned.
    /// </summary>
    private static object CoerceGridSize(DependencyObject d, object value) => Math.Clamp((double)value, 4.0, 512.0);
    private static object CoerceSamples(DependencyObject d, object value) => Math.Clamp((int)value, 2, 256);

    /// <summary>
    /// Selection indices and history snapshots refer to the previous spline, so both are reset for
    /// the new one; a Bezier spline also gets its smooth handles updated when assigned.
    /// </summary>
    private static void OnSplineChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var editor = (SplineEditor)d;
        editor._selection.Clear();
        editor.PrimarySelectedIndex = -1;
        editor.ClearHistory();

        if (editor.Spline?.Interpolation == SplineInterpolation.Bezier)
            editor.Spline.UpdateSmoothHandles();

        editor.SyncToolbar();
        editor.Redraw();
    }

    private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((SplineEditor)d).Redraw();
    }

    /// <summary>
    /// Ctrl+wheel scales every point by 1.08 per event, about the mouse when Shift is held and
    /// about the spline centre otherwise. Each event is a separate undoable edit.
    /// </summary>
    private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Spline is null || Spline.Count == 0 || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;

        // Only the sign of Delta is used; a larger wheel delta scales no further.
        float scaleFactor = e.Delta > 0 ? 1.08f : 1.0f / 1.08f;
        System.Numerics.Vector2 center;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            center = ToNormalized(e.GetPosition(PART_Canvas));
        else
            center = Spline.GetCenter();

        // With ClampToBounds only growth is limited, to GetMaximumScale; if that leaves the factor
        // at about 1, nothing is changed or recorded.
        if (ClampToBounds && scaleFactor > 1.0f)
        {
            float limitedScale = Spline.GetMaximumScale(center);
            scaleFactor = Math.Min(scaleFactor, limitedScale);
        }

        if (Math.Abs(scaleFactor - 1.0f) < 1e-6f)
            return;

        int[] indices = Enumerable.Range(0, Spline.Count).ToArray();
        BeginEdit(SplineEditKind.ScaleShape, indices);
        Spline.Scale(scaleFactor, center);
        RaiseChanged(SplineEditKind.ScaleShape, indices);
        CompleteEdit(SplineEditKind.ScaleShape, indices);

        e.Handled = true;
    }

    private static void OnSnapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var editor = (SplineEditor)d;
        editor.SyncToolbar();
        editor.Redraw();
    }

    // Fires after the spline has been modified by user interaction (edit, move, etc.)
    public delegate void SplineUpdatedHandler(object sender);
    /// <summary>
    /// Raised from the debounce timer's tick, once per burst of changes, including after undo and
    /// redo.
    /// </summary>
    public event SplineUpdatedHandler? SplineUpdated;

    /// <summary>
    /// Opens the help page from a relative documentation path in a sidebar window without blocking
    /// the editor.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e)
    {
        var window = new BrowserWindow(
            "Vector Editor Help",
            new Uri("Resources\\Documentation\\VectorEditor.md", UriKind.Relative),
            BrowserWindowMode.Sidebar);
        window.Show();
    }

	/// <summary>
	/// Clear records its own undoable edit; Redraw runs even when Clear had nothing to remove.
	/// </summary>
	private void DeleteAll_Click(object sender, RoutedEventArgs e)
	{
		Clear();
		Redraw();
	}

	/// <summary>
	/// Ignores check changes made by SyncToolbar; setting ShowGrid redraws through
	/// OnVisualPropertyChanged.
	/// </summary>
	private void ShowGrid_Changed(object sender, RoutedEventArgs e)
	{
        if (_updatingToolbar)
            return;

        ShowGrid = PART_Grid.IsChecked == true;
	}

	/// <summary>
	/// The terrain surface's drawing and visibility are switched only here, since ShowTerrain has
	/// no change callback; it is redrawn only when turned on.
	/// </summary>
	private void Terrain_Changed(object sender, RoutedEventArgs e)
	{
        if (_updatingToolbar)
            return;

        ShowTerrain = PART_Terrain.IsChecked == true;
        surface.IsDrawing = ShowTerrain;
        surface.Visibility = ShowTerrain.ToVisibility();

        if (ShowTerrain)
            this.surface.Redraw();
    }

	// Raises the event
	protected virtual void RaiseSplineUpdated()
	{
		// Notify subscribers the spline has been updated by the editor
		SplineUpdated?.Invoke(this);
	}
}
