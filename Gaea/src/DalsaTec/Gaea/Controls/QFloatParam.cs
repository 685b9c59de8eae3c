/*
 * Edits a double through a WPF control by vertical drag, Left/Right keys, an optional mouse wheel,
 * a text popup and a reset action. Every edit path brackets its change with BeginInteraction and
 * EndInteraction and routes the new value through SetInteractionValue, which snaps, clamps and
 * raises the changing and changed events only when the value really differs. A drag is a sequence:
 * left-down records positions and captures the mouse, moves start the drag after a 5-unit vertical
 * threshold and feed deltas to Drag, and left-up ends the interaction or, after a still long
 * press, opens the text editor. With cursor wrap on, the cursor is warped back to a point kept
 * away from the screen edge each time it nears the top or bottom. Changes to the display-related
 * properties re-render the text through OnDisplayPropertyChanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea.Controls;

public class QFloatParam : QParamControl
{
    #region properties

    /// <summary>
    /// Binds two-way by default, so a binding on Value follows the changes made here without being
    /// set up as TwoWay.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(QFloatParam),
            new FrameworkPropertyMetadata(0.0d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnDisplayPropertyChanged));

    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.Register(nameof(DefaultValue), typeof(double), typeof(QFloatParam),
            new FrameworkPropertyMetadata(0.0d, OnDisplayPropertyChanged));

    /// <summary>
    /// Minimum and Maximum default to the infinities, which leaves Clamp unbounded, makes Snap use
    /// 0 as its grid origin and gives GetIntegerDigits a width of 1.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(QFloatParam),
            new FrameworkPropertyMetadata(double.NegativeInfinity, OnDisplayPropertyChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(QFloatParam),
            new FrameworkPropertyMetadata(double.PositiveInfinity, OnDisplayPropertyChanged));

    /// <summary>
    /// With the default of 0, snapping is off everywhere, and the keys and the wheel fall back to
    /// Sensitivity as their increment.
    /// </summary>
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(QFloatParam),
            new FrameworkPropertyMetadata(0.0d, OnDisplayPropertyChanged));

    /// <summary>
    /// Has no change callback because it only scales input: drag motion per unit and, when Step is
    /// 0, the key and wheel increments.
    /// </summary>
    public static readonly DependencyProperty SensitivityProperty =
        DependencyProperty.Register(nameof(Sensitivity), typeof(double), typeof(QFloatParam),
            new FrameworkPropertyMetadata(0.05d));

    /// <summary>
    /// Used for display and for the text editor, always with the invariant culture, so the decimal
    /// separator is '.', which FormatFilledFloat depends on.
    /// </summary>
    public static readonly DependencyProperty FormatProperty =
        DependencyProperty.Register(nameof(Format), typeof(string), typeof(QFloatParam),
            new FrameworkPropertyMetadata("0.00", OnDisplayPropertyChanged));

    public static readonly DependencyProperty FillNumbersProperty =
        DependencyProperty.Register(nameof(FillNumbers), typeof(bool), typeof(QFloatParam),
            new FrameworkPropertyMetadata(true, OnDisplayPropertyChanged));

    public static readonly DependencyProperty UseCursorWrapProperty =
        DependencyProperty.Register(nameof(UseCursorWrap), typeof(bool), typeof(QFloatParam),
            new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty UseTextEditProperty =
        DependencyProperty.Register(nameof(UseTextEdit), typeof(bool), typeof(QFloatParam),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Gets or sets whether the mouse wheel changes this parameter. Disabled by default.
    /// </summary>
    public static readonly DependencyProperty UseMouseWheelProperty =
        DependencyProperty.Register(nameof(UseMouseWheel), typeof(bool), typeof(QFloatParam),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Gets or sets the current value.
    /// </summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Gets or sets the value restored by the reset button.
    /// </summary>
    public double DefaultValue
    {
        get => (double)GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    /// <summary>
    /// Gets or sets the minimum allowed value.
    /// </summary>
    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>
    /// Gets or sets the maximum allowed value.
    /// </summary>
    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// Gets or sets the snapping interval. Zero disables snapping.
    /// </summary>
    public double Step
    {
        get => (double)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    /// <summary>
    /// Gets or sets the drag multiplier.
    /// </summary>
    public double Sensitivity
    {
        get => (double)GetValue(SensitivityProperty);
        set => SetValue(SensitivityProperty, value);
    }

    /// <summary>
    /// Gets or sets the numeric display and text-entry format.
    /// </summary>
    public string Format
    {
        get => (string)GetValue(FormatProperty);
        set => SetValue(FormatProperty, value);
    }

    /// <summary>
    /// Gets or sets whether the integer part is zero-filled for visual alignment.
    /// </summary>
    public bool FillNumbers
    {
        get => (bool)GetValue(FillNumbersProperty);
        set => SetValue(FillNumbersProperty, value);
    }

    /// <summary>
    /// Gets or sets whether dragging wraps the cursor through screen edges.
    /// </summary>
    public bool UseCursorWrap
    {
        get => (bool)GetValue(UseCursorWrapProperty);
        set => SetValue(UseCursorWrapProperty, value);
    }

    /// <summary>
    /// Gets or sets whether right-click/keyboard text editing is available.
    /// </summary>
    public bool UseTextEdit
    {
        get => (bool)GetValue(UseTextEditProperty);
        set => SetValue(UseTextEditProperty, value);
    }

    public bool UseMouseWheel
    {
        get => (bool)GetValue(UseMouseWheelProperty);
        set => SetValue(UseMouseWheelProperty, value);
    }

    #endregion

    #region fields

    /// <summary>
    /// Press position in control coordinates, used for the drag threshold and the long-press
    /// stillness test.
    /// </summary>
    private Point _downPoint;
    /// <summary>
    /// Previous local position, the base for deltas when cursor wrap is off.
    /// </summary>
    private Point _lastPoint;
    /// <summary>
    /// Screen point the cursor is warped back to; it is moved away from the screen edge when it is
    /// recorded.
    /// </summary>
    private Point _mouseDownScreen;
    /// <summary>
    /// Previous screen cursor position, the base for deltas when cursor wrap is on.
    /// </summary>
    private Point _lastCursorScreen;
    private DateTime _mouseDownTime;
    /// <summary>
    /// Value restored by the text editor's Cancel.
    /// </summary>
    private double _editOriginalValue;
    /// <summary>
    /// Unsnapped running drag value, so small moves add up even when snapping rounds the shown
    /// value. With Step 1, Sensitivity 0.05 and a ModifierScale of 1, 12 units of upward motion
    /// give +0.6, which snaps to +1.
    /// </summary>
    private double _dragValue;

    private readonly QEditPopup _editPopup = new();
    /// <summary>
    /// Screen pixels kept between the warp target and the top or bottom of its screen.
    /// </summary>
    private const int SafeWrapMargin = 256;

    #endregion

    #region overrides

    protected override void UpdateCursor()
    {
        Cursor = IsBlockedForInput() || _editPopup.IsOpen
            ? null
            : Cursors.SizeNS;
    }

    /// <summary>
    /// Ignored while input is blocked or the text popup is open, so a click cannot start a drag on
    /// top of an edit.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (IsBlockedForInput() || _editPopup.IsOpen)
            return;

        Focus();
        _pressed = true;
        _dragging = false;
        _mouseDownTime = DateTime.UtcNow;
        _downPoint = e.GetPosition(this);
        _lastPoint = _downPoint;

        _mouseDownScreen = NativeMethods.GetCursorScreen();
        // Warping back to the raw press point could leave the cursor near an edge again at once;
        // the shifted point leaves room to move both ways.
        _mouseDownScreen = GetSafeWrapPoint(_mouseDownScreen);

        // The raw position, not the shifted one, so the first delta is measured from where the
        // press happened.
        _lastCursorScreen = NativeMethods.GetCursorScreen();

        // Capture keeps moves and the button release coming to this control while the cursor
        // leaves it or is warped.
        CaptureMouse();
        e.Handled = true;
    }
    
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_pressed)
        {
            UpdateCursor();
            return;
        }

        if (IsBlockedForInput() || _editPopup.IsOpen)
            return;

        var currentPoint = e.GetPosition(this);

        if (!_dragging)
        {
            var diff = currentPoint - _downPoint;
            // The drag starts only after at least 5 units of vertical movement that also exceeds
            // the horizontal movement: (3, 6) starts it, (8, 6) does not.
            if (Math.Abs(diff.Y) < 5 || Math.Abs(diff.Y) < Math.Abs(diff.X))
                return;

            _dragging = true;
            // BeginInteraction runs once per drag with the value at drag start, and _dragValue is
            // seeded from it.
            BeginInteraction(Value);
            _dragValue = Value;
        }

        // Positive when the cursor moves up, because the delta is old Y minus new Y; zero deltas
        // are skipped.
        var dy = GetVerticalDelta(currentPoint);
        if (Math.Abs(dy) >= double.Epsilon)
        {
            Drag(dy);
            e.Handled = true;
        }
    }
    
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_pressed)
            return;

        var upPoint = e.GetPosition(this);
        var wasDragging = _dragging;

        // A long press needs LongPressSeconds of holding and less than 5 units of travel on each
        // axis; it matters only when no drag started.
        var longPress =
            (DateTime.UtcNow - _mouseDownTime).TotalSeconds >= LongPressSeconds &&
            Math.Abs(upPoint.X - _downPoint.X) < 5 &&
            Math.Abs(upPoint.Y - _downPoint.Y) < 5;

        // The flags are cleared and capture is released before EndInteraction or OpenTextEdit
        // runs, so handlers they trigger see the control as idle.
        _pressed = false;
        _dragging = false;
        ReleaseMouseCapture();

        if (wasDragging)
        {
            EndInteraction(Value, false);
        }
        else if (longPress && UseTextEdit)
        {
            OpenTextEdit();
        }

        e.Handled = true;
    }

    protected override object? DragEndValue => Value;
    
    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (!UseTextEdit || IsBlockedForInput() || _editPopup.IsOpen)
            return;

        OpenTextEdit();
        e.Handled = true;
    }

    /// <summary>
    /// Only the sign of Delta is used, so a single event moves one increment however large its
    /// delta is.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!UseMouseWheel || IsBlockedForInput() || _editPopup.IsOpen)
            return;

        var direction = e.Delta > 0 ? 1 : -1;
        var snap =
            Step > 0 &&
            !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
            !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var increment = snap ? Step : Sensitivity;

        BeginInteraction(Value);
        // The wheel snaps only when Step is in use. With Shift or Alt the increment is
        // Sensitivity and snapping is skipped.
        SetInteractionValue(Value + (direction * increment * ModifierScale()), snap);
        MoveDash(direction);
        // Each wheel event is a complete interaction of its own.
        EndInteraction(Value, false);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (IsBlockedForInput() || _editPopup.IsOpen)
            return;

        // Keys always request snapping; SetInteractionValue applies it only when Step is above 0.
        // With Step 0.25, Minimum 0 and Value 1.1, Right asks for 1.35, which snaps to 0 +
        // round(5.4) * 0.25 = 1.25.
        if (e.Key is Key.Left or Key.Right)
        {
            var increment = e.Key == Key.Right ? 1 : -1;
            var step = Step > 0 ? Step : Sensitivity;

            BeginInteraction(Value);
            SetInteractionValue(Value + (increment * step), true);
            MoveDash(increment);
            EndInteraction(Value, false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && UseTextEdit)
        {
            OpenTextEdit();
            e.Handled = true;
        }
    }
    #endregion

    #region private methods

    /// <summary>
    /// Without wrap, returns the change in local Y. With wrap, it uses the native screen cursor so
    /// the delta is in screen pixels. Within 8 pixels of the top or bottom of the cursor's monitor,
    /// the cursor is warped back to _mouseDownScreen. _lastCursorScreen is set to that point so the
    /// jump is not counted as motion.
    /// </summary>
    private double GetVerticalDelta(Point localPoint)
    {
        if (!UseCursorWrap)
        {
            var overflow = _lastPoint.Y - localPoint.Y;
            _lastPoint = localPoint;
            return overflow;
        }

        var cursor = NativeMethods.GetCursorScreen();
        var screenDelta = _lastCursorScreen.Y - cursor.Y;

        // Determine the actual monitor of the cursor
        var bounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)cursor.X, (int)cursor.Y))
            .Bounds;

        var isTop = cursor.Y <= bounds.Top + 8;
        // Bounds.Bottom is exclusive, so Bottom - 1 is the last pixel row.
        var isBottom = cursor.Y >= bounds.Bottom - 1 - 8;

        if (isTop || isBottom)
        {
            NativeMethods.SetCursorScreen(_mouseDownScreen);

            _lastCursorScreen = _mouseDownScreen;
        }
        else
        {
            _lastCursorScreen = cursor;
        }

        _lastPoint = localPoint;
        return screenDelta;
    }

    /// <summary>
    /// Moves Y by SafeWrapMargin away from a nearby edge, testing the bottom first. On a 0-1080
    /// screen, y 1000 becomes 744 and y 100 becomes 356; X is kept.
    /// </summary>
    private static Point GetSafeWrapPoint(Point p)
    {
        // Find the screen the point is on
        var bounds = System.Windows.Forms.Screen
            .FromPoint(new System.Drawing.Point((int)p.X, (int)p.Y))
            .Bounds;

        var y = p.Y;

        if (y >= bounds.Bottom - SafeWrapMargin)
            y -= SafeWrapMargin;
        else if (y <= bounds.Top + SafeWrapMargin)
            y += SafeWrapMargin;

        var safe = p;
        safe.Y = y;

        return safe;
    }

    private void Drag(double dy)
    {
        // The running value is clamped, so overshoot past a limit does not build up and reversing
        // direction takes effect at once.
        _dragValue = Clamp(_dragValue + (dy * ModifierScale() * Sensitivity));
        var requestedValue = _dragValue;
        var snap = Step > 0 &&
                   !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) &&
                   !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

        SetInteractionValue(requestedValue, snap);
        MoveDash(dy);
    }

    /// <summary>
    /// The snap is applied before the clamp so a snapped value cannot leave the range. A result
    /// equal to Value raises nothing. SetCurrentValue changes the value without replacing a
    /// binding.
    /// </summary>
    private void SetInteractionValue(double value, bool snap)
    {
        var oldValue = Value;
        var candidate = Clamp(snap && Step > 0 ? Snap(value) : value);

        if (candidate.Equals(oldValue))
            return;

        RaiseValueChanging(oldValue, candidate);
        SetCurrentValue(ValueProperty, candidate);
        UpdateDisplay();
        RaiseValueChange(oldValue, candidate);
    }

    /// <summary>
    /// The grid is anchored at Minimum when it is finite. With Minimum 0.1 and Step 0.5, 1.0
    /// becomes 0.1 + round(1.8) * 0.5 = 1.1.
    /// </summary>
    private double Snap(double value)
    {
        var min = double.IsFinite(Minimum) ? Minimum : 0;
        return min + (Math.Round((value - min) / Step) * Step);
    }

    /// <summary>
    /// Math.Clamp throws when Minimum exceeds Maximum, so the two must stay ordered.
    /// </summary>
    private double Clamp(double value) =>
        Math.Clamp(value, Minimum, Maximum);

    /// <summary>
    /// Returns without opening anything when the base has no ValueText. Otherwise the interaction
    /// begun here stays open until the popup calls Commit or Cancel.
    /// </summary>
    private void OpenTextEdit()
    {
        if (ValueText is null)
            return;

        _editOriginalValue = Value;
        BeginInteraction(Value);

        _editPopup.Open(new NumericEditOptions
        {
            Kind = NumericEditKind.Float,
            Value = Value,
            Minimum = Minimum,
            Maximum = Maximum,
            Step = Step,
            Format = Format,
            Culture = CultureInfo.InvariantCulture,
            SnapOnCommit = false,
            CommitOnLostFocus = false,
            MinWidth = Math.Max(56, ValueText.ActualWidth + 12),
            FontFamily = ValueText.FontFamily,
            FontSize = ValueText.FontSize,
            Foreground = ValueText.Foreground,
            Commit = value =>
            {
                // The typed value is converted with the invariant culture and applied without
                // snapping, matching SnapOnCommit = false, but it is still clamped.
                SetInteractionValue(Convert.ToDouble(value, CultureInfo.InvariantCulture),
                    false);
                EndInteraction(Value, false);
            },
            Cancel = () =>
            {
                // Cancel writes the saved value back directly without changing events and ends the
                // interaction with true.
                SetCurrentValue(ValueProperty, _editOriginalValue);
                UpdateDisplay();
                EndInteraction(Value, true);
            }
        }, ValueText);
    }

    protected override void ResetToDefault()
    {
        BeginInteraction(Value);
        // The default is snapped when Step is above 0, so an off-grid DefaultValue lands on the
        // grid.
        SetInteractionValue(DefaultValue, true);
        EndInteraction(Value, false);
    }

    /// <summary>
    /// Updates the display of the parameter.
    /// </summary>
    protected override void UpdateDisplay()
    {
        // The reset glyph reflects exact equality with DefaultValue.
        SetResetGlyph(Value.Equals(DefaultValue));
        SetValueText(FillNumbers
            ? FormatFilledFloat(Value)
            : Value.ToString(Format, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Pads only the integer part, to the digit count of Maximum, and keeps the sign in front. With
    /// Maximum 100 and Format "0.00", -5.5 becomes "-5.50", then "5", then "005", and finally
    /// "-005.50". PadLeft never shortens a longer integer part.
    /// </summary>
    private string FormatFilledFloat(double value)
    {
        var text = value.ToString(Format, CultureInfo.InvariantCulture);
        var decimalIndex = text.IndexOf('.');
        var integer = decimalIndex >= 0 ? text[..decimalIndex] : text;
        var fraction = decimalIndex >= 0 ? text[decimalIndex..] : "";
        var negative = integer.StartsWith('-');

        if (negative)
            integer = integer[1..];

        integer = integer.PadLeft(GetIntegerDigits(Maximum), '0');

        return negative ? $"-{integer}{fraction}" : $"{integer}{fraction}";
    }

    /// <summary>
    /// Returns 1 for infinite values and for values below 1. 100 gives floor(2) + 1 = 3, and 99.9
    /// gives 2.
    /// </summary>
    private static int GetIntegerDigits(double value)
    {
        value = Math.Abs(value);
        return !double.IsFinite(value) || value < 1
            ? 1
            : (int)Math.Floor(Math.Log10(value)) + 1;
    }

    private static void OnDisplayPropertyChanged(DependencyObject d, 
        DependencyPropertyChangedEventArgs e) =>
        ((QFloatParam)d).UpdateDisplay();

    #endregion
}
