/*
 * Edits an int through a WPF control by vertical drag, Left/Right keys, an optional mouse wheel, a
 * text popup and a reset action. Each edit is bracketed by BeginInteraction and EndInteraction and
 * applied through SetInteractionValue, which clamps in long arithmetic and raises events only on a
 * real change. Drag motion is scaled by Sensitivity and collected in an accumulator whose whole
 * units step the value. The scale can double when the drag is both long in time and far from the
 * press point. The press, threshold, long-press and cursor-wrap handling follows the same sequence
 * of left-down, move and left-up, with the same shared position fields.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea.Controls;

public class QIntParam : QParamControl
{
    #region properties

    /// <summary>
    /// Binds two-way by default, so a binding on Value follows the changes made here without being
    /// set up as TwoWay.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(int), typeof(QIntParam),
            new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnDisplayPropertyChanged));

    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.Register(nameof(DefaultValue), typeof(int), typeof(QIntParam),
            new FrameworkPropertyMetadata(0, OnDisplayPropertyChanged));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(QIntParam),
            new FrameworkPropertyMetadata(int.MinValue, OnDisplayPropertyChanged));

    /// <summary>
    /// With the default int.MaxValue, GetIntegerDigits gives 10, so filled display pads small
    /// values to ten digits, as in "0000000005".
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(QIntParam),
            new FrameworkPropertyMetadata(int.MaxValue, OnDisplayPropertyChanged));

    /// <summary>
    /// At 0.25 and a ModifierScale of 1, four units of vertical motion make one step.
    /// </summary>
    public static readonly DependencyProperty SensitivityProperty =
        DependencyProperty.Register(nameof(Sensitivity), typeof(double), typeof(QIntParam),
            new FrameworkPropertyMetadata(0.25d));

    public static readonly DependencyProperty FillNumbersProperty =
        DependencyProperty.Register(nameof(FillNumbers), typeof(bool), typeof(QIntParam),
            new FrameworkPropertyMetadata(true, OnDisplayPropertyChanged));

    public static readonly DependencyProperty UseAccelerationProperty =
        DependencyProperty.Register(nameof(UseAcceleration), typeof(bool), typeof(QIntParam),
            new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty UseCursorWrapProperty =
        DependencyProperty.Register(nameof(UseCursorWrap), typeof(bool), typeof(QIntParam),
            new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty UseTextEditProperty =
        DependencyProperty.Register(nameof(UseTextEdit), typeof(bool), typeof(QIntParam),
            new FrameworkPropertyMetadata(true));

    /// <summary>
    /// Gets or sets whether the mouse wheel changes this parameter. Disabled by default.
    /// </summary>
    public static readonly DependencyProperty UseMouseWheelProperty =
        DependencyProperty.Register(nameof(UseMouseWheel), typeof(bool), typeof(QIntParam),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Gets or sets the current value.
    /// </summary>
    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Gets or sets the value restored by the reset button.
    /// </summary>
    public int DefaultValue
    {
        get => (int)GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    /// <summary>
    /// Gets or sets the minimum allowed value.
    /// </summary>
    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    /// <summary>
    /// Gets or sets the maximum allowed value.
    /// </summary>
    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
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
    /// Gets or sets whether the displayed value is zero-filled for alignment.
    /// </summary>
    public bool FillNumbers
    {
        get => (bool)GetValue(FillNumbersProperty);
        set => SetValue(FillNumbersProperty, value);
    }

    /// <summary>
    /// Gets or sets whether sustained dragging accelerates changes.
    /// </summary>
    public bool UseAcceleration
    {
        get => (bool)GetValue(UseAccelerationProperty);
        set => SetValue(UseAccelerationProperty, value);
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

    private Point _downPoint;
    private Point _lastPoint;
    private Point _mouseDownScreen;
    private Point _lastCursorScreen;
    private DateTime _mouseDownTime;
    private int _editOriginalValue;
    /// <summary>
    /// Fractional drag progress carried between moves; it is reset on each press and kept between
    /// -1 and 1 after each Drag.
    /// </summary>
    private double _dragAccumulator;
    private readonly QEditPopup _editPopup = new();
    
    private const int SafeWrapMargin = 256;
    /// <summary>
    /// Acceleration starts once the press is at least 0.7 seconds old and the drag is 80 units from
    /// the press point.
    /// </summary>
    private const double AccelerationSeconds = 0.7d;
    private const double AccelerationDistance = 80;

    #endregion

    #region overrides
    protected override void UpdateCursor()
    {
        Cursor = IsBlockedForInput() || _editPopup.IsOpen
            ? null
            : Cursors.SizeNS;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (IsBlockedForInput() || _editPopup.IsOpen)
            return;

        Focus();
        _pressed = true;
        _dragging = false;
        // Clears leftover fractions so a new drag does not start with a partial step.
        _dragAccumulator = 0;
        _mouseDownTime = DateTime.UtcNow;
        _downPoint = e.GetPosition(this);
        _lastPoint = _downPoint;
        // The shifted warp target leaves room to move both ways after a warp, while
        // _lastCursorScreen keeps the raw position so the first delta starts at the press.
        _mouseDownScreen = GetSafeWrapPoint(NativeMethods.GetCursorScreen());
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
            // the horizontal movement.
            if (Math.Abs(diff.Y) < 5 || Math.Abs(diff.Y) < Math.Abs(diff.X))
                return;

            _dragging = true;
            BeginInteraction(Value);
        }

        // Positive when the cursor moves up; zero deltas are skipped.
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
        // axis, and opens the editor only when no drag started.
        var longPress = (DateTime.UtcNow - _mouseDownTime).TotalSeconds >= LongPressSeconds &&
                        Math.Abs(upPoint.X - _downPoint.X) < 5 &&
                        Math.Abs(upPoint.Y - _downPoint.Y) < 5;

        _pressed = false;
        _dragging = false;
        ReleaseMouseCapture();

        if (wasDragging)
            EndInteraction(Value, false);
        else if (longPress && UseTextEdit)
            OpenTextEdit();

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

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (!UseMouseWheel || IsBlockedForInput() || _editPopup.IsOpen)
            return;

        int direction = e.Delta > 0 ? 1 : -1;
        // ModifierScale is rounded with a floor of 1, so a scale that rounds to 0 still moves one
        // unit.
        var increment = Math.Max(1, (int)Math.Round(ModifierScale()));

        BeginInteraction(Value);
        // Widened to long so int.MaxValue + 1 is clamped rather than wrapping.
        SetInteractionValue((long)Value + ((long)direction * increment));
        MoveDash(direction);
        EndInteraction(Value, false);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (IsBlockedForInput() || _editPopup.IsOpen)
            return;

        if (e.Key is Key.Left or Key.Right)
        {
            // Keys always move by exactly one, ignoring Sensitivity and ModifierScale.
            var direction = e.Key == Key.Right ? 1 : -1;

            BeginInteraction(Value);
            SetInteractionValue((long)Value + direction);
            MoveDash(direction);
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
    /// Without wrap, returns the change in local Y. With wrap, it returns screen-pixel deltas and
    /// warps the cursor back to _mouseDownScreen within 8 pixels of the top or bottom of its
    /// monitor. _lastCursorScreen is reset to that point so the warp is not counted as motion.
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
        var bounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)cursor.X, (int)cursor.Y)).Bounds;

        var isTop = cursor.Y <= bounds.Top + 8;
        var isBottom = cursor.Y >= bounds.Bottom - 1 - 8;

        if (isTop || isBottom)
        {
            NativeMethods.SetCursorScreen(_mouseDownScreen);
            _lastCursorScreen = _mouseDownScreen;
            _lastPoint = localPoint;
            return screenDelta;
        }

        _lastCursorScreen = cursor;
        _lastPoint = localPoint;
        return screenDelta;
    }

    /// <summary>
    /// Moves Y by SafeWrapMargin away from a nearby edge, testing the bottom first; on a 0-1080
    /// screen, y 1000 becomes 744.
    /// </summary>
    private Point GetSafeWrapPoint(Point p)
    {
        var bounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)p.X, (int)p.Y)).Bounds;
        var y = p.Y;

        if (y >= bounds.Bottom - SafeWrapMargin)
            y -= SafeWrapMargin;
        else if (y <= bounds.Top + SafeWrapMargin)
            y += SafeWrapMargin;

        return new Point(p.X, y);
    }

    private void Drag(double dy)
    {
        var scale = ModifierScale();

        if (UseAcceleration)
        {
            var elapsed = DateTime.UtcNow - _mouseDownTime;
            // Distance is measured in local coordinates from the press point to the last seen
            // position.
            var distance = Math.Abs(_lastPoint.Y - _downPoint.Y);

            if (elapsed.TotalSeconds >= AccelerationSeconds &&
                distance >= AccelerationDistance)
            {
                scale *= 2;
            }
        }

        // With Sensitivity 0.25 and scale 1, a delta of 3 leaves 0.75 and no change. A following
        // delta of 2 makes 1.25, which steps the value by 1 and leaves 0.25.
        _dragAccumulator += dy * scale * Sensitivity;

        // Held as long so stepping past the int range cannot overflow before the clamp.
        long value = Value;

        while (_dragAccumulator >= 1)
        {
            value += 1;
            _dragAccumulator -= 1;
        }

        while (_dragAccumulator <= -1)
        {
            value -= 1;
            _dragAccumulator += 1;
        }
        
        // When no whole step was reached, nothing is raised and MoveDash is not called.
        if (value == Value)
            return;

        SetInteractionValue(value);
        MoveDash(dy);
    }

    private void SetInteractionValue(long value)
    {
        var oldValue = Value;
        // Clamping here also pins accumulated motion, and the accumulator is not trimmed when the
        // limit is hit. Minimum and Maximum are ints, so a long sum past the int range is pinned
        // to them and the cast back to int never wraps.
        var candidate = (int)Math.Clamp(value, Minimum, Maximum);

        if (candidate == oldValue)
            return;

        RaiseValueChanging(oldValue, candidate);
        SetCurrentValue(ValueProperty, candidate);
        UpdateDisplay();
        RaiseValueChange(oldValue, candidate);
    }

    private void OpenTextEdit()
    {
        if (ValueText is null)
            return;

        _editOriginalValue = Value;
        BeginInteraction(Value);

        // Format "0" and the Int kind restrict the editor to whole numbers; no Step is passed.
        _editPopup.Open(new NumericEditOptions
        {
            Kind = NumericEditKind.Int,
            Value = Value,
            Minimum = Minimum,
            Maximum = Maximum,
            Format = "0",
            Culture = CultureInfo.InvariantCulture,
            CommitOnLostFocus = false,
            MinWidth = Math.Max(56, ValueText.ActualWidth + 12),
            FontFamily = ValueText.FontFamily,
            FontSize = ValueText.FontSize,
            Foreground = ValueText.Foreground,
            Commit = value =>
            {
                // Committed text is converted with the invariant culture and clamped through the
                // same path as drags.
                SetInteractionValue(Convert.ToInt32(value, CultureInfo.InvariantCulture));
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
        // DefaultValue is clamped, so a default outside the range resets to the nearer limit.
        SetInteractionValue(DefaultValue);
        EndInteraction(Value, false);
    }

    /// <summary>
    /// Updates the display of the parameter.
    /// </summary>
    protected override void UpdateDisplay()
    {
        // The reset glyph reflects equality with DefaultValue.
        SetResetGlyph(Value == DefaultValue);
        SetValueText(FillNumbers
            ? FormatFilledInteger(Value)
            : Value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Pads the magnitude to the digit count of Maximum and puts the sign in front: with Maximum
    /// 999, -7 becomes "-007". The long widening lets Math.Abs accept int.MinValue.
    /// </summary>
    private string FormatFilledInteger(int value)
    {
        var digits = GetIntegerDigits(Maximum);
        var negative = value < 0;
        var text = Math.Abs((long)value).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');

        return negative ? "-" + text : text;
    }

    /// <summary>
    /// Counts digits through Log10 on the magnitude: 1000 gives 4, and 0 gives 1.
    /// </summary>
    private static int GetIntegerDigits(int value)
    {
        var absolute = Math.Abs((double)value);
        return absolute < 1 || double.IsInfinity(absolute)
            ? 1
            : (int)Math.Floor(Math.Log10(absolute)) + 1;
    }

    private static void OnDisplayPropertyChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e) =>
        ((QIntParam)d).UpdateDisplay();

    #endregion
}
