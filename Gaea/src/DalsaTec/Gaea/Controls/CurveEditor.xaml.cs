/*
 * A WPF control that edits a curve-valued property of a target object through reflection. The
 * property is either one list of Float2 points (scalar mode) or a List<List<Float2>> holding red,
 * green and blue channels (RGB mode). Each channel keeps its own point list and selected point id,
 * and the two child canvases show and edit the active channel. Whenever either canvas changes, the
 * other is updated inside a Synchronize scope, which makes the handlers ignore events raised by
 * that programmatic update. Drag steps are written back after a debounce. Finished drags, typed
 * coordinates, resets, inverts, undo and redo are written at once and recorded as snapshots on
 * bounded undo and redo stacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

public sealed partial class CurveEditor : UserControl, IEditorControl
{
    /// <summary>
    /// TrimStack applies this depth limit to both stacks, and snapshots older than the newest 64
    /// are dropped.
    /// </summary>
    private const int MaxUndoLevels = 64;
    /// <summary>
    /// Smallest gap kept between an edited point's X and its neighbours. IsTerminal also uses it as
    /// the left-end threshold.
    /// </summary>
    private const float MinimumSpacing = 0.001f;

    /// <summary>
    /// Wait after the latest canvas change before the target property is written. Each new change
    /// restarts the wait.
    /// </summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// One point list per editable channel, created in the constructor, so a channel outside
    /// EditableChannels throws KeyNotFoundException here. The same list instances are reused across
    /// reloads, because ReplaceModel clears and refills them.
    /// </summary>
    private readonly Dictionary<CurveChannel, List<CurveEditorPoint>> _models = [];
    /// <summary>
    /// Selected point id per channel, where null means nothing is selected. Snapshots store a
    /// position instead, because restored points are new objects with new ids.
    /// </summary>
    private readonly Dictionary<CurveChannel, Guid?> _selectedPointIds = [];
    /// <summary>
    /// States from before each recorded edit, with the most recent on top.
    /// </summary>
    private readonly Stack<CurveEditorSnapshot> _undo = [];
    private readonly Stack<CurveEditorSnapshot> _redo = [];

    /// <summary>
    /// Token source for the pending debounced write. It is swapped with Interlocked.Exchange, so
    /// whoever replaces it is the one who cancels and disposes the old one.
    /// </summary>
    private CancellationTokenSource? _updateCts;
    /// <summary>
    /// Incremented by every schedule and every cancel. A delayed write runs only if the version it
    /// captured is still current, so an outdated timer writes nothing.
    /// </summary>
    private long _updateVersion;
    /// <summary>
    /// Nesting depth of Synchronize scopes. While it is above zero, canvas and channel-button
    /// handlers return early, so programmatic refreshes are not treated as user edits.
    /// </summary>
    private int _synchronizing;
    private Spline1DCanvas? _splineCanvas;
    private CurveGradientCanvas? _gradientCanvas;
    /// <summary>
    /// State captured when a canvas edit starts. CompleteEditorEdit consumes it so that a whole
    /// drag becomes a single undo entry.
    /// </summary>
    private CurveEditorSnapshot? _editStartSnapshot;
    /// <summary>
    /// True while RefreshSelectionUi rewrites the coordinate boxes, so the lost-focus handlers
    /// don't commit those programmatic values.
    /// </summary>
    private bool _updatingCoordinateBoxes;
    private CurveChannel _activeChannel;

    /// <summary>
    /// GetMode runs first because EditableChannels depends on Mode to create the per-channel lists.
    /// RefreshFromTarget needs the canvases built by InitializeEditorControls, so it must come
    /// after that call. An unsupported property type throws ArgumentException from GetMode.
    /// </summary>
    public CurveEditor(IPropable node, PropertyInfo property)
    {
        Target = node ?? throw new ArgumentNullException(nameof(node));
        Property = property ?? throw new ArgumentNullException(nameof(property));
        Mode = GetMode(property);
        _activeChannel = Mode == CurveEditorMode.Rgb
            ? CurveChannel.Red
            : CurveChannel.Scalar;

        foreach (var channel in EditableChannels)
        {
            _models[channel] = [];
            _selectedPointIds[channel] = null;
        }

        InitializeComponent();
        InitializeEditorControls();
        RefreshFromTarget();
        HookLifetimeEvents();
    }

    public CurveEditorMode Mode { get; }

    public CurveChannel ActiveChannel => _activeChannel;

    public IPropable Target { get; set; }

    public EditorBase? Editor { get; set; }

    public PropertyInfo Property { get; set; }

    public event IEditorControl.ChangedHandler? Changed;

    /// <summary>
    /// Resets every editable channel to the line (0,0)-(1,1) as one undo step and writes
    /// immediately. If all channels already match that line, nothing is recorded or written.
    /// </summary>
    public void SetDefault()
    {
        RunDiscreteEdit(() =>
        {
            foreach (var channel in EditableChannels)
            {
                SetLinear(channel);
            }

            RefreshCanvases();
        });
    }

    /// <summary>
    /// Reloads every channel from the property and throws if called off the dispatcher thread. It
    /// drops any pending debounced write, clears selections, and empties both undo stacks so the
    /// loaded state becomes the new baseline.
    /// </summary>
    public void RefreshFromTarget()
    {
        VerifyAccess();
        CancelPendingUpdate();

        using (Synchronize())
        {
            if (Mode == CurveEditorMode.Rgb)
            {
                // Any other runtime type, or null, becomes null here, and GetRgbChannel then
                // supplies the identity line for each channel.
                var value = Property.GetValue(Target)
                    as List<List<Float2>>;
                ReplaceModel(
                    CurveChannel.Red,
                    Normalize(GetRgbChannel(value, 0)));
                ReplaceModel(
                    CurveChannel.Green,
                    Normalize(GetRgbChannel(value, 1)));
                ReplaceModel(
                    CurveChannel.Blue,
                    Normalize(GetRgbChannel(value, 2)));
                _selectedPointIds[CurveChannel.Red] = null;
                _selectedPointIds[CurveChannel.Green] = null;
                _selectedPointIds[CurveChannel.Blue] = null;
            }
            else
            {
                // A value that is not an IEnumerable<Float2>, including null, falls back to the
                // two points Zero and One.
                var value = Property.GetValue(Target)
                    as IEnumerable<Float2>
                    ?? [ Float2.Zero, Float2.One ];
                ReplaceModel(CurveChannel.Scalar, Normalize(value));
                _selectedPointIds[CurveChannel.Scalar] = null;
            }

            RefreshCanvases();
        }

        _undo.Clear();
        _redo.Clear();
        _editStartSnapshot = null;
        UpdateUndoUi();
    }

    /// <summary>
    /// Returns the channel at index, or the identity pair when the outer list, the index or the
    /// entry is missing. For example, an outer list with two entries asked for index 2 gives
    /// (0,0),(1,1).
    /// </summary>
    private static IEnumerable<Float2> GetRgbChannel(
        List<List<Float2>>? channels,
        int index)
    {
        if (channels == null ||
            index < 0 ||
            index >= channels.Count ||
            channels[index] == null)
        {
            return new List<Float2> { Float2.Zero, Float2.One };
        }

        return channels[index];
    }

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }

    /// <summary>
    /// In scalar mode every request maps to Scalar, and in RGB mode a non-RGB channel is ignored.
    /// Picking the current channel only resyncs the toggle buttons. A real switch redraws both
    /// canvases under Synchronize, so events raised during the swap are ignored.
    /// </summary>
    public void SetActiveChannel(CurveChannel channel)
    {
        if (Mode == CurveEditorMode.Scalar)
        {
            channel = CurveChannel.Scalar;
        }
        else if (channel is
            not (CurveChannel.Red or CurveChannel.Green or CurveChannel.Blue))
        {
            return;
        }

        if (_activeChannel == channel)
        {
            UpdateChannelUi();
            return;
        }

        _activeChannel = channel;

        using (Synchronize())
        {
            RefreshCanvases();
        }
    }

    /// <summary>
    /// Red, Green and Blue in RGB mode, or just Scalar otherwise. These are the only keys in
    /// _models and _selectedPointIds.
    /// </summary>
    private IEnumerable<CurveChannel> EditableChannels =>
        Mode == CurveEditorMode.Rgb
            ? [ CurveChannel.Red, CurveChannel.Green, CurveChannel.Blue ]
            : [ CurveChannel.Scalar ];

    private List<CurveEditorPoint> ActivePoints => _models[_activeChannel];

    /// <summary>
    /// Reads and writes the selection of the active channel only. The other channels keep their own
    /// selections.
    /// </summary>
    private Guid? ActiveSelectedPointId
    {
        get => _selectedPointIds[_activeChannel];
        set => _selectedPointIds[_activeChannel] = value;
    }

    private void HookLifetimeEvents()
    {
        Unloaded += CurveEditor_Unloaded;
        PreviewKeyDown += CurveEditor_PreviewKeyDown;
    }

    /// <summary>
    /// Builds both canvases and connects all four of their events to the same handlers, so either
    /// canvas edits the shared model. If the Panel-Cladding resource is not found, a dark solid
    /// brush is used as the background.
    /// </summary>
    private void InitializeEditorControls()
    {
        _splineCanvas = new Spline1DCanvas
        {
            Background = TryFindResource("Panel-Cladding") as Brush
                ?? new SolidColorBrush(Color.FromRgb(24, 24, 27)),
            ShowGrid = PART_Grid.IsChecked == true,
            ShowIdentityLine = true,
            SnapStep = 0.05f,
            ToolTip = "Click to add. Drag to edit. Ctrl snaps. " +
                "Shift constrains axis. Alt is fine movement. " +
                "Right-click removes a point."
        };

        _gradientCanvas = new CurveGradientCanvas
        {
            SnapStep = 0.05f,
            ToolTip = "Click to add a point at this input value. " +
                "Drag points horizontally. Ctrl snaps. " +
                "Right-click removes a point."
        };

        PART_SplineHost.Children.Add(_splineCanvas);
        PART_GradientHost.Children.Add(_gradientCanvas);

        // The RGB channel toggles are only visible in RGB mode.
        PART_ChannelLabel.Text = Mode == CurveEditorMode.Rgb ? "RGB" : "Curve";
        PART_RgbControls.Visibility = Mode == CurveEditorMode.Rgb
            ? Visibility.Visible
            : Visibility.Collapsed;

        _splineCanvas.PointsChanged += Child_PointsChanged;
        _splineCanvas.EditStarted += Child_EditStarted;
        _splineCanvas.EditCompleted += Child_EditCompleted;
        _splineCanvas.SelectionChanged += Child_SelectionChanged;

        _gradientCanvas.PointsChanged += Child_PointsChanged;
        _gradientCanvas.EditStarted += Child_EditStarted;
        _gradientCanvas.EditCompleted += Child_EditCompleted;
        _gradientCanvas.SelectionChanged += Child_SelectionChanged;

        UpdateChannelUi();
        UpdateUndoUi();
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        Undo();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        Redo();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        ResetActiveCurve();
    }

    private void Invert_Click(object sender, RoutedEventArgs e)
    {
        InvertActiveCurve();
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        RefreshReferenceCurves();
    }

    private void Grid_Click(object sender, RoutedEventArgs e)
    {
        if (_splineCanvas != null)
        {
            _splineCanvas.ShowGrid = PART_Grid.IsChecked == true;
        }
    }

    /// <summary>
    /// The sender's Tag must hold a CurveChannel. Clicks raised while synchronizing, such as those
    /// from UpdateChannelUi setting IsChecked, are ignored so SetActiveChannel is not re-entered.
    /// </summary>
    private void Channel_Click(object sender, RoutedEventArgs e)
    {
        if (NotificationsSuppressed ||
            sender is not FrameworkElement { Tag: CurveChannel channel })
        {
            return;
        }

        SetActiveChannel(channel);
    }

    /// <summary>
    /// Only the first start before a completion is kept, so repeated starts from either canvas
    /// still produce one undo entry.
    /// </summary>
    private void Child_EditStarted(object? sender, EventArgs e)
    {
        if (NotificationsSuppressed || _editStartSnapshot != null)
        {
            return;
        }

        _editStartSnapshot = CaptureSnapshot();
    }

    /// <summary>
    /// Runs for each step of an edit. It adopts the sender's selection, reloads the other canvas
    /// from the shared model, reselects on the sender without reloading it, and then schedules the
    /// debounced write. Undo is recorded on EditCompleted, not here.
    /// </summary>
    private void Child_PointsChanged(object? sender, EventArgs e)
    {
        if (NotificationsSuppressed)
        {
            return;
        }

        ActiveSelectedPointId = sender switch
        {
            Spline1DCanvas canvas => canvas.SelectedPointId,
            CurveGradientCanvas canvas => canvas.SelectedPointId,
            _ => ActiveSelectedPointId
        };

        using (Synchronize())
        {
            // The sending canvas already shows the edit, so only the other canvas reloads from the
            // model.
            if (sender != _splineCanvas)
            {
                _splineCanvas!.RefreshFromModel(ActiveSelectedPointId);
            }
            else
            {
                _splineCanvas.SelectPoint(ActiveSelectedPointId, false);
            }

            if (sender != _gradientCanvas)
            {
                _gradientCanvas!.RefreshFromModel(ActiveSelectedPointId);
            }
            else
            {
                _gradientCanvas.SelectPoint(ActiveSelectedPointId, false);
                _gradientCanvas.Redraw();
            }

            _splineCanvas!.InvalidateVisual();
            RefreshSelectionUi();
        }

        ScheduleUpdate();
    }

    /// <summary>
    /// Ends a canvas edit by recording undo and writing the property right away, which supersedes
    /// the debounced write.
    /// </summary>
    private void Child_EditCompleted(object? sender, EventArgs e)
    {
        if (NotificationsSuppressed)
        {
            return;
        }

        CompleteEditorEdit();
    }

    /// <summary>
    /// Copies a selection from one canvas to both canvases and to the coordinate boxes. Selection
    /// changes write nothing and add no undo entry.
    /// </summary>
    private void Child_SelectionChanged(
        object? sender,
        CurvePointSelectionChangedEventArgs e)
    {
        if (NotificationsSuppressed)
        {
            return;
        }

        ActiveSelectedPointId = e.PointId;

        using (Synchronize())
        {
            _splineCanvas!.SelectPoint(ActiveSelectedPointId, false);
            _gradientCanvas!.SelectPoint(ActiveSelectedPointId, false);
            RefreshSelectionUi();
        }
    }

    private void InputBox_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        // Skipped while the boxes are being filled in by code.
        if (!_updatingCoordinateBoxes)
        {
            CommitCoordinateBox(isInput: true);
        }
    }

    private void OutputBox_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        // Skipped while the boxes are being filled in by code.
        if (!_updatingCoordinateBoxes)
        {
            CommitCoordinateBox(isInput: false);
        }
    }

    private void CoordinateBox_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        // Enter commits the box that received the key: the input box if the sender is PART_Input,
        // otherwise the output box.
        if (e.Key == Key.Enter)
        {
            CommitCoordinateBox(sender == PART_Input);
            Keyboard.ClearFocus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshSelectionUi();
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Applies a typed coordinate to the selected point as its own undo step and writes
    /// immediately. If the text doesn't parse, the boxes are restored. The value is clamped to
    /// [0,1] and then limited by ConstrainExistingPointX. For example, with neighbours at X 0.2 and
    /// 0.5, typing 0.7 gives 0.499.
    /// </summary>
    private void CommitCoordinateBox(bool isInput)
    {
        var point = GetSelectedPoint();
        if (point == null)
        {
            return;
        }

        if (!TryParseFloat(
                isInput ? PART_Input.Text : PART_Output.Text,
                out var value))
        {
            RefreshSelectionUi();
            return;
        }

        value = Math.Clamp(value, 0f, 1f);

        // Terminal points keep their X, so only their output value can be edited.
        if (isInput && IsTerminal(point))
        {
            RefreshSelectionUi();
            return;
        }

        var oldValue = isInput ? point.X : point.Y;
        var constrainedValue = isInput
            ? ConstrainExistingPointX(point, value)
            : value;

        // A difference below 0.000001 counts as no change, so no undo entry and no write happen.
        if (Math.Abs(oldValue - constrainedValue) < 0.000001f)
        {
            RefreshSelectionUi();
            return;
        }

        // Captured before the point changes so that undo restores the earlier value.
        var oldSnapshot = CaptureSnapshot();

        if (isInput)
        {
            point.X = constrainedValue;
        }
        else
        {
            point.Y = constrainedValue;
        }

        // Restores X order after the change, which later readers such as ConstrainExistingPointX's
        // neighbour lookup depend on.
        ActivePoints.Sort((a, b) => a.X.CompareTo(b.X));

        using (Synchronize())
        {
            RefreshCanvases();
        }

        PushUndo(oldSnapshot);
        CommitImmediately();
    }

    private void ResetActiveCurve()
    {
        RunDiscreteEdit(() =>
        {
            SetLinear(_activeChannel);
            RefreshCanvases();
        });
    }

    /// <summary>
    /// Mirrors each output value, for example Y 0.25 becomes 0.75, and leaves X untouched.
    /// </summary>
    private void InvertActiveCurve()
    {
        RunDiscreteEdit(() =>
        {
            foreach (var point in ActivePoints)
            {
                point.Y = 1f - point.Y;
            }

            RefreshCanvases();
        });
    }

    /// <summary>
    /// Replaces the channel's points with the identity pair. The selection is cleared because the
    /// old id no longer exists.
    /// </summary>
    private void SetLinear(CurveChannel channel)
    {
        var points = _models[channel];
        points.Clear();
        points.Add(new CurveEditorPoint(0, 0));
        points.Add(new CurveEditorPoint(1, 1));
        _selectedPointIds[channel] = null;
    }

    /// <summary>
    /// Pushes the active channel's live point list, selection and brush to both canvases. In RGB
    /// mode the gradient canvas also receives all three channel lists. Callers wrap this in
    /// Synchronize so any canvas events it raises are ignored.
    /// </summary>
    private void RefreshCanvases()
    {
        var activeBrush = GetChannelBrush(_activeChannel);
        _splineCanvas!.CurveBrush = activeBrush;
        RefreshReferenceCurves();

        var selectedId = ActiveSelectedPointId;
        _splineCanvas.SetPoints(ActivePoints, selectedId);

        if (Mode == CurveEditorMode.Rgb)
        {
            _gradientCanvas!.SetRgbModel(
                ActivePoints,
                _models[CurveChannel.Red],
                _models[CurveChannel.Green],
                _models[CurveChannel.Blue],
                activeBrush,
                selectedId);
        }
        else
        {
            _gradientCanvas!.SetScalarModel(
                ActivePoints,
                activeBrush,
                selectedId);
        }

        UpdateChannelUi();
        RefreshSelectionUi();
    }

    /// <summary>
    /// In RGB mode with Show all checked, the two inactive channels are drawn as reference curves
    /// in their own brushes. Otherwise an empty set clears them.
    /// </summary>
    private void RefreshReferenceCurves()
    {
        if (_splineCanvas == null)
        {
            return;
        }

        if (Mode != CurveEditorMode.Rgb || PART_ShowAll?.IsChecked != true)
        {
            _splineCanvas.SetReferenceCurves(Array.Empty<CurveCanvasReference>());
            return;
        }

        var references = new List<CurveCanvasReference>();

        foreach (var channel in new[]
        {
            CurveChannel.Red,
            CurveChannel.Green,
            CurveChannel.Blue
        })
        {
            if (channel == _activeChannel)
            {
                continue;
            }

            references.Add(new CurveCanvasReference(
                _models[channel],
                GetChannelBrush(channel),
                0.34,
                1.35));
        }

        _splineCanvas.SetReferenceCurves(references);
    }

    /// <summary>
    /// Fills the coordinate boxes from the selected point with four decimals in invariant culture,
    /// or with "--" when nothing is selected. The input box is disabled for terminal points. The
    /// flag is reset in finally, so even the early return clears it.
    /// </summary>
    private void RefreshSelectionUi()
    {
        var point = GetSelectedPoint();

        _updatingCoordinateBoxes = true;
        try
        {
            var enabled = point != null;
            PART_Input.IsEnabled = enabled && !IsTerminal(point);
            PART_Output.IsEnabled = enabled;

            if (point == null)
            {
                PART_Input.Text = "--";
                PART_Output.Text = "--";
                PART_Selection.Text = "No point selected";
                return;
            }

            PART_Input.Text = point.X.ToString("0.0000", CultureInfo.InvariantCulture);
            PART_Output.Text = point.Y.ToString("0.0000", CultureInfo.InvariantCulture);
            PART_Selection.Text = IsTerminal(point)
                ? "Terminal point"
                : "Control point";
        }
        finally
        {
            _updatingCoordinateBoxes = false;
        }
    }

    /// <summary>
    /// Returns null when there is no selection or the stored id is no longer in the active list.
    /// </summary>
    private CurveEditorPoint? GetSelectedPoint()
    {
        var id = ActiveSelectedPointId;
        if (id == null)
        {
            return null;
        }

        return ActivePoints.FirstOrDefault(item => item.Id == id.Value);
    }

    /// <summary>
    /// Setting IsChecked inside Synchronize makes Channel_Click ignore the resulting clicks.
    /// PART_Red being null means the XAML parts are not available yet.
    /// </summary>
    private void UpdateChannelUi()
    {
        if (Mode != CurveEditorMode.Rgb || PART_Red == null)
        {
            return;
        }

        using (Synchronize())
        {
            PART_Red.IsChecked = _activeChannel == CurveChannel.Red;
            PART_Green.IsChecked = _activeChannel == CurveChannel.Green;
            PART_Blue.IsChecked = _activeChannel == CurveChannel.Blue;
        }
    }

    /// <summary>
    /// Scalar, the only channel not named in the switch, uses the fixed yellowish brush.
    /// </summary>
    private Brush GetChannelBrush(CurveChannel channel)
    {
        return channel switch
        {
            CurveChannel.Red => WPF.GetBrush(BrushName.Red, BrushSet.Standard),
            CurveChannel.Green => WPF.GetBrush(BrushName.Green, BrushSet.Standard),
            CurveChannel.Blue => WPF.GetBrush(BrushName.Blue, BrushSet.Standard),
            _ => new SolidColorBrush(Color.FromRgb(208, 208, 128))
        };
    }

    /// <summary>
    /// Refills the existing list rather than replacing it, so references already handed to the
    /// canvases still point at current data. The points are sorted by X and given terminals.
    /// </summary>
    private void ReplaceModel(
        CurveChannel channel,
        IEnumerable<CurveEditorPoint> points)
    {
        var model = _models[channel];
        model.Clear();
        model.AddRange(points.OrderBy(item => item.X));
        EnsureTerminals(model);
    }

    /// <summary>
    /// Converts raw Float2 values into editor points sorted by X. Fewer than two points are
    /// replaced by the identity pair, so a single point (0.3,0.6) becomes (0,0),(1,1).
    /// </summary>
    private static List<CurveEditorPoint> Normalize(
        IEnumerable<Float2> source)
    {
        var points = source
            .Select(point => new CurveEditorPoint(point.X, point.Y))
            .OrderBy(point => point.X)
            .ToList();

        if (points.Count < 2)
        {
            points =
            [
                new CurveEditorPoint(0, 0),
                new CurveEditorPoint(1, 1)
            ];
        }

        EnsureTerminals(points);
        return points;
    }

    /// <summary>
    /// Guarantees the first X is 0 and the last X is 1. A first point to the right of 0 gets a new
    /// point at X 0 with the same Y inserted before it; otherwise its X is snapped to 0. The same
    /// rule applies at 1. For example, (0.2,0.4),(1.3,0.9) becomes (0,0.4),(0.2,0.4),(1,0.9).
    /// </summary>
    private static void EnsureTerminals(List<CurveEditorPoint> points)
    {
        points.Sort((a, b) => a.X.CompareTo(b.X));

        if (points.Count == 0)
        {
            points.Add(new CurveEditorPoint(0, 0));
            points.Add(new CurveEditorPoint(1, 1));
            return;
        }

        if (points[0].X > 0)
        {
            points.Insert(0, new CurveEditorPoint(0, points[0].Y));
        }
        else
        {
            points[0].X = 0;
        }

        if (points[^1].X < 1)
        {
            points.Add(new CurveEditorPoint(1, points[^1].Y));
        }
        else
        {
            points[^1].X = 1;
        }
    }

    /// <summary>
    /// Finds the point's position in X order and clamps the requested X between its neighbours,
    /// keeping MinimumSpacing from each. If the neighbours are closer together than twice that gap,
    /// min exceeds max and the X stays unchanged.
    /// </summary>
    private float ConstrainExistingPointX(CurveEditorPoint point, float x)
    {
        var ordered = ActivePoints
            .OrderBy(item => item.X)
            .ToList();
        var index = ordered.IndexOf(point);
        var min = index <= 0
            ? 0
            : ordered[index - 1].X + MinimumSpacing;
        var max = index >= ordered.Count - 1
            ? 1
            : ordered[index + 1].X - MinimumSpacing;

        return min > max ? point.X : Math.Clamp(x, min, max);
    }

    /// <summary>
    /// Any point with X at or below 0.001, or at or above 0.999, counts as terminal, including
    /// interior points that sit that close to an end. Null is never terminal.
    /// </summary>
    private static bool IsTerminal(CurveEditorPoint? point)
    {
        return point != null &&
            (point.X <= MinimumSpacing || point.X >= 0.999f);
    }

    /// <summary>
    /// Replaces and cancels any earlier pending write, bumps the version, and starts the delayed
    /// write without awaiting it, so only the last change in a burst reaches the property.
    /// </summary>
    private void ScheduleUpdate()
    {
        var cts = new CancellationTokenSource();
        var old = Interlocked.Exchange(ref _updateCts, cts);
        old?.Cancel();
        old?.Dispose();

        var version = Interlocked.Increment(ref _updateVersion);
        _ = CommitAfterDelayAsync(version, cts.Token);
    }

    /// <summary>
    /// Cancellation during the delay or the dispatch arrives as OperationCanceledException and is
    /// swallowed. If the continuation resumes off the UI thread, the write is marshalled to the
    /// dispatcher at Render priority.
    /// </summary>
    private async Task CommitAfterDelayAsync(
        long version,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(DebounceInterval, cancellationToken);

            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(
                    () => CommitUpdate(version, cancellationToken),
                    System.Windows.Threading.DispatcherPriority.Render,
                    cancellationToken);
                return;
            }

            CommitUpdate(version, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Writes only if this call's token was not cancelled and no newer schedule or cancel has
    /// changed the version since.
    /// </summary>
    private void CommitUpdate(
        long version,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested ||
            version != Volatile.Read(ref _updateVersion))
        {
            return;
        }

        WriteProperties();
    }

    /// <summary>
    /// Discards the debounced write so the following direct write is not repeated later.
    /// </summary>
    private void CommitImmediately()
    {
        CancelPendingUpdate();
        WriteProperties();
    }

    /// <summary>
    /// In RGB mode, writes a new list of the red, green and blue channels. In scalar mode, the
    /// X-sorted list is used as is if the property type accepts it, converted to an array for array
    /// properties, and otherwise passed as the single constructor argument of the property type.
    /// Changed is raised after either write.
    /// </summary>
    private void WriteProperties()
    {
        if (Mode == CurveEditorMode.Rgb)
        {
            var channels = new List<List<Float2>>
            {
                GetChannelValue(CurveChannel.Red),
                GetChannelValue(CurveChannel.Green),
                GetChannelValue(CurveChannel.Blue)
            };

            Property.SetValue(Target, channels);
        }
        else
        {
            var value = GetChannelValue(CurveChannel.Scalar);
            var type = Property.PropertyType;
            Property.SetValue(
                Target,
                type.IsInstanceOfType(value)
                    ? value
                    : type.IsArray
                        ? value.ToArray()
                        : Activator.CreateInstance(type, value));
        }

        RaiseChanged();
    }

    /// <summary>
    /// Returns a fresh list sorted by X, so later model edits don't change values already written.
    /// </summary>
    private List<Float2> GetChannelValue(CurveChannel channel)
    {
        return _models[channel]
            .OrderBy(point => point.X)
            .Select(point => point.ToFloat2())
            .ToList();
    }

    /// <summary>
    /// The version bump happens in addition to token cancellation, so a write already queued on the
    /// dispatcher still fails its version check.
    /// </summary>
    private void CancelPendingUpdate()
    {
        Interlocked.Increment(ref _updateVersion);
        var cts = Interlocked.Exchange(ref _updateCts, null);
        cts?.Cancel();
        cts?.Dispose();
    }

    /// <summary>
    /// Records undo only if the points differ from those captured at edit start, but always writes
    /// immediately, replacing the debounced write from the drag.
    /// </summary>
    private void CompleteEditorEdit()
    {
        var start = _editStartSnapshot;
        _editStartSnapshot = null;

        if (start != null && !SnapshotEquals(start, CaptureSnapshot()))
        {
            PushUndo(start);
        }

        CommitImmediately();
    }

    /// <summary>
    /// Runs the edit under Synchronize and compares states before and after. If the point values
    /// didn't change, nothing is recorded or written, even if the selection did change.
    /// </summary>
    private void RunDiscreteEdit(Action edit)
    {
        ArgumentNullException.ThrowIfNull(edit);

        var oldSnapshot = CaptureSnapshot();

        using (Synchronize())
        {
            edit();
        }

        var newSnapshot = CaptureSnapshot();

        if (SnapshotEquals(oldSnapshot, newSnapshot))
        {
            return;
        }

        PushUndo(oldSnapshot);
        CommitImmediately();
    }

    /// <summary>
    /// Any new edit clears the redo history.
    /// </summary>
    private void PushUndo(CurveEditorSnapshot snapshot)
    {
        _undo.Push(snapshot);
        _redo.Clear();
        TrimStack(_undo);
        UpdateUndoUi();
    }

    /// <summary>
    /// The current state goes onto redo before the older state is restored. The write follows at
    /// once, after the pending debounced write has been cancelled.
    /// </summary>
    private void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        CancelPendingUpdate();
        _redo.Push(CaptureSnapshot());
        ApplySnapshot(_undo.Pop());
        TrimStack(_redo);
        UpdateUndoUi();
        WriteProperties();
    }

    /// <summary>
    /// Mirror image of Undo: the current state goes onto undo before the redo state is applied.
    /// </summary>
    private void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }

        CancelPendingUpdate();
        _undo.Push(CaptureSnapshot());
        ApplySnapshot(_redo.Pop());
        TrimStack(_undo);
        UpdateUndoUi();
        WriteProperties();
    }

    /// <summary>
    /// Copies each channel's coordinates in X order and records the selection as a position in that
    /// order. A missing id, where FindIndex returns -1, is stored as null.
    /// </summary>
    private CurveEditorSnapshot CaptureSnapshot()
    {
        var values = new Dictionary<CurveChannel, List<Float2>>();
        var indices = new Dictionary<CurveChannel, int?>();

        foreach (var channel in EditableChannels)
        {
            var points =
                _models[channel]
                    .OrderBy(p => p.X)
                    .ToList();

            values[channel] =
                points
                    .Select(p => new Float2(p.X, p.Y))
                    .ToList();

            var selectedId = _selectedPointIds[channel];

            var index =
                selectedId.HasValue
                    ? points.FindIndex(
                        p => p.Id == selectedId.Value)
                    : -1;

            indices[channel] = index < 0 ? null : index;
        }

        return new CurveEditorSnapshot(
            values,
            indices,
            _activeChannel);
    }
    /// <summary>
    /// Rebuilds each channel with new points, then maps each stored position back to the id of the
    /// point at that position. Out-of-range or null positions clear the selection. In RGB mode the
    /// active channel is also restored.
    /// </summary>
    private void ApplySnapshot(CurveEditorSnapshot snapshot)
    {
        using (Synchronize())
        {
            foreach (var channel in EditableChannels)
            {
                var points =
                    snapshot.Values[channel]
                        .Select(p =>
                            new CurveEditorPoint(p.X, p.Y))
                        .ToList();

                ReplaceModel(channel, points);

                var selectedIndex =
                    snapshot.SelectedIndices.TryGetValue(
                        channel,
                        out var i)
                        ? i
                        : null;

                var ordered =
                    _models[channel]
                        .OrderBy(p => p.X)
                        .ToList();

                _selectedPointIds[channel] =
                    selectedIndex is int valid &&
                    valid >= 0 &&
                    valid < ordered.Count
                        ? ordered[valid].Id
                        : null;
            }

            if (Mode == CurveEditorMode.Rgb &&
                snapshot.ActiveChannel is
                    CurveChannel.Red or
                    CurveChannel.Green or
                    CurveChannel.Blue)
            {
                _activeChannel = snapshot.ActiveChannel;
            }
            else if (Mode == CurveEditorMode.Scalar)
            {
                _activeChannel = CurveChannel.Scalar;
            }

            RefreshCanvases();
        }
    }
    /// <summary>
    /// Compares only the point coordinates of each channel, with a 0.000001 tolerance. Selection
    /// and active channel are ignored.
    /// </summary>
    private static bool SnapshotEquals(
        CurveEditorSnapshot a,
        CurveEditorSnapshot b)
    {
        if (a.Values.Count != b.Values.Count)
        {
            return false;
        }

        foreach (var (channel, pointsA) in a.Values)
        {
            if (!b.Values.TryGetValue(
                    channel,
                    out var pointsB) ||
                pointsA.Count != pointsB.Count)
            {
                return false;
            }

            for (var i = 0; i < pointsA.Count; i++)
            {
                if (Math.Abs(
                        pointsA[i].X -
                        pointsB[i].X) > 0.000001f)
                {
                    return false;
                }

                if (Math.Abs(
                        pointsA[i].Y -
                        pointsB[i].Y) > 0.000001f)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A Stack enumerates from the top, so Take keeps the newest 64. Pushing them back in reverse
    /// order restores the original order; for example, 65 entries lose only the oldest.
    /// </summary>
    private static void TrimStack(
        Stack<CurveEditorSnapshot> stack)
    {
        if (stack.Count <= MaxUndoLevels)
        {
            return;
        }

        var values = stack
            .Take(MaxUndoLevels)
            .ToArray();

        stack.Clear();

        for (var i = values.Length - 1; i >= 0; i--)
        {
            stack.Push(values[i]);
        }
    }

    private void UpdateUndoUi()
    {
        if (PART_Undo != null)
        {
            PART_Undo.IsEnabled = _undo.Count > 0;
        }

        if (PART_Redo != null)
        {
            PART_Redo.IsEnabled = _redo.Count > 0;
        }
    }

    /// <summary>
    /// Ctrl+Z undoes, and Ctrl+Y or Ctrl+Shift+Z redoes. In RGB mode, R, G and B switch the
    /// channel. All of these are skipped while a TextBox has focus, so typing in the coordinate
    /// boxes is unaffected.
    /// </summary>
    private void CurveEditor_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is not TextBox)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.Z &&
                    !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    Undo();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Y ||
                    (e.Key == Key.Z &&
                     Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
                {
                    Redo();
                    e.Handled = true;
                    return;
                }
            }
        }

        if (Mode != CurveEditorMode.Rgb ||
            Keyboard.FocusedElement is TextBox)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.R:
                SetActiveChannel(CurveChannel.Red);
                e.Handled = true;
                break;
            case Key.G:
                SetActiveChannel(CurveChannel.Green);
                e.Handled = true;
                break;
            case Key.B:
                SetActiveChannel(CurveChannel.Blue);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Cancels the pending debounced write, so a change still waiting for its delay is not written.
    /// </summary>
    private void CurveEditor_Unloaded(object sender, RoutedEventArgs e)
    {
        CancelPendingUpdate();
    }

    private bool NotificationsSuppressed => _synchronizing > 0;

    /// <summary>
    /// Each call must be paired with disposing the returned scope, usually through using. Scopes
    /// can nest.
    /// </summary>
    private IDisposable Synchronize()
    {
        _synchronizing++;
        return new SynchronizationScope(this);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, so text using either culture's
    /// number format can still be parsed.
    /// </summary>
    private static bool TryParseFloat(
        string text,
        out float value)
    {
        return float.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out value) ||
               float.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value);
    }

    /// <summary>
    /// Only the exact type List&lt;List&lt;Float2&gt;&gt; selects RGB mode. Any other type
    /// assignable to IEnumerable&lt;Float2&gt; selects scalar mode, and every other type is
    /// rejected.
    /// </summary>
    private static CurveEditorMode GetMode(PropertyInfo property)
    {
        var type = property.PropertyType;

        if (type == typeof(List<List<Float2>>))
        {
            return CurveEditorMode.Rgb;
        }

        if (typeof(IEnumerable<Float2>).IsAssignableFrom(type))
        {
            return CurveEditorMode.Scalar;
        }

        throw new ArgumentException(
            $"{nameof(CurveEditor)} requires IEnumerable<Float2> or " +
            $"List<List<Float2>>. Property '{property.Name}' is {type}.",
            nameof(property));
    }

    /// <summary>
    /// Immutable holder of per-channel coordinates, selected positions and the active channel for
    /// the undo and redo stacks.
    /// </summary>
    private sealed class CurveEditorSnapshot
    {
        public CurveEditorSnapshot(
            Dictionary<CurveChannel, List<Float2>> values,
            Dictionary<CurveChannel, int?> selectedIndices,
            CurveChannel activeChannel)
        {
            Values = values;
            SelectedIndices = selectedIndices;
            ActiveChannel = activeChannel;
        }

        public Dictionary<CurveChannel, List<Float2>> Values { get; }

        public Dictionary<CurveChannel, int?> SelectedIndices { get; }

        public CurveChannel ActiveChannel { get; }
    }

    /// <summary>
    /// Decrements the owner's nesting count when disposed. Clearing the owner makes a second
    /// Dispose do nothing, so the count cannot be decremented twice.
    /// </summary>
    private sealed class SynchronizationScope : IDisposable
    {
        private CurveEditor? _owner;

        public SynchronizationScope(CurveEditor owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            if (_owner == null)
            {
                return;
            }

            _owner._synchronizing--;
            _owner = null;
        }
    }
}
