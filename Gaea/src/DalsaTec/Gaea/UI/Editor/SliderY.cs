/*
 * Edits a two-component value, a low XValue and a high YValue, through two overlaid sliders and a
 * track border drawn between their handles. When the template is applied, SetupControl reads the
 * bound property's ParameterAttribute and its current value from Node or AdditionalObject, and
 * then the sliders, popups and mouse handlers are wired up. A slider move goes through
 * Slider_ValueChanged into SetValue, which clamps both values into Min..Max. The XValue and YValue
 * change callbacks then raise the raw change events, whose handlers write the pair back to the
 * property by reflection and redraw the track. Ctrl plus left drag shifts the whole span, a left
 * click moves the nearer handle, and a right click opens a text-entry or nudge popup chosen by
 * where the click lands. IsRawValue is set during write-back so that slider updates made then do
 * not reassign XValue or YValue.
 */
using DalsaTec.Gaea.Engine.Extension;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Quality;
using DalsaTec.Gaea.UI.Controls;
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Editor;

public class SliderY : Control, IEditorControl
{
    /// <summary>
    /// Pixel spacing used both as the overlap tolerance between the two thumbs while dragging and
    /// as the track border's margin.
    /// </summary>
    private const double gap = 2d;
    /// <summary>
    /// Extra pixel inset between a handle's computed position and the edge of the track border.
    /// </summary>
    private const double gap2 = 4d;

    #region Properties

    public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
        nameof(DisplayName), typeof(string), typeof(SliderY), new PropertyMetadata(default(string)));

    public string DisplayName
    {
        get { return (string)GetValue(DisplayNameProperty); }
        set { SetValue(DisplayNameProperty, value); }
    }

    /// <summary>
    /// XValue is the low end of the pair. Its change callback is shared with Min, so changing
    /// either one raises RawMinValueChanged.
    /// </summary>
    public static readonly DependencyProperty XValueProperty = DependencyProperty.Register(
        nameof(XValue), typeof(float), typeof(SliderY), new PropertyMetadata(0f, OnValueChanged));

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Changes of 0.00001 or less are ignored, so re-assigning an almost equal float does not
        // start a write-back.
        if (d is SliderY sliderY && Math.Abs((float)e.NewValue - (float)e.OldValue) > 0.00001)
        {
            sliderY.OnRawMinValueChanged();
        }
    }
    public float XValue
    {
        get { return (float)GetValue(XValueProperty); }
        set { SetValue(XValueProperty, value); }
    }

    /// <summary>
    /// YValue is the high end of the pair. Each real change raises RawMaxValueChanged, which leads
    /// to a write-back to the bound property.
    /// </summary>
    public static readonly DependencyProperty YValueProperty = DependencyProperty.Register(
        nameof(YValue), typeof(float), typeof(SliderY), new PropertyMetadata(0f, OnMaxValueChanged));

    private static void OnMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SliderY sliderY
            && Math.Abs((float)e.NewValue - (float)e.OldValue) > 0.00001)
        {
            sliderY.OnRawMaxValueChanged();
        }
    }

    public float YValue
    {
        get { return (float)GetValue(YValueProperty); }
        set { SetValue(YValueProperty, value); }
    }

    /// <summary>
    /// Min shares OnValueChanged with XValue, so a changed Min also writes the current pair back.
    /// Max has no callback.
    /// </summary>
    public static readonly DependencyProperty MinProperty = DependencyProperty.Register(
        nameof(Min), typeof(float), typeof(SliderY), new PropertyMetadata(0.0f, OnValueChanged));

    public float Min
    {
        get { return (float)GetValue(MinProperty); }
        set { SetValue(MinProperty, value); }
    }

    public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(
        nameof(Max), typeof(float), typeof(SliderY), new PropertyMetadata(1f));

    public float Max
    {
        get { return (float)GetValue(MaxProperty); }
        set { SetValue(MaxProperty, value); }
    }

    /// <summary>
    /// Target of the Default nudge command and of SetDefault. SetupControl fills it from the
    /// attribute's Default, cast to Float2.
    /// </summary>
    public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
        nameof(DefaultValue), typeof(Float2), typeof(SliderY), new PropertyMetadata(default(Float2)));

    public Float2 DefaultValue
    {
        get { return (Float2)GetValue(DefaultValueProperty); }
        set { SetValue(DefaultValueProperty, value); }
    }

    /// <summary>
    /// Object whose Property is read in SetupControl and written in RaiseValueChanged. If it is
    /// null, no write-back happens.
    /// </summary>
    public Node Node { get; set; }

    public PropertyInfo Property { get; set; }

    /// <summary>
    /// When set, Float2-typed values are read from and written to this object instead of Node.
    /// Int2-typed values always use Node.
    /// </summary>
    public IPropable AdditionalObject { get; set; }

    /// <summary>
    /// Chooses the read and write path (Float2 or Int2) and the text format. SetupControl switches
    /// it to Discrete when the property type is Int2.
    /// </summary>
    public SliderType ContentType { get; set; } = SliderType.Tuple;

    public EditorBase Editor { get; set; }
    #endregion

    static SliderY()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SliderY), new FrameworkPropertyMetadata(typeof(SliderY)));
    }

    #region Constructors
    public SliderY()
    {
        Loaded += SliderY_Loaded;
    }

    /// <summary>
    /// Node and Property must be set before the template is applied, because SetupControl reads
    /// them from OnApplyTemplate and does nothing while Property is null.
    /// </summary>
    public SliderY(Node node, PropertyInfo prop)
    {
        Node = node;
        Property = prop;
        Loaded += SliderY_Loaded;
    }

    #endregion

    #region Events

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Template parts are looked up by name. The value displays, name label and range track are
        // required by the code below, while the sliders are cast with as.
        _sliderA = GetTemplateChild("slate_range_slider_a") as SliderBase;
        _sliderB = GetTemplateChild("slate_range_slider_b") as SliderBase;
        _valueDisplay = (TextBlock)Template.FindName("valueDisplay", this);
        _valueMaxDisplay = (TextBlock)Template.FindName("valueMaxDisplay", this);
        _displayFormat = (TextBlock)Template.FindName("displayFormat", this);
        _displayName = (TextBlock)Template.FindName("displayName", this);
        _rangeTrack = (Border)Template.FindName("rangeTrack", this);

        // Setup and handler wiring run only while NeedSetup is true. SetupControl clears it once a
        // ParameterAttribute has been read.
        if (NeedSetup)
        {
            // Runs before RawMinValueChanged and RawMaxValueChanged get their handlers below, so
            // loading the initial values here does not write them back to the node.
            SetupControl();
            // Each slider gets its bounds before its value, so the value is placed against
            // Min..Max and not against the slider's earlier bounds.
            _sliderA.Minimum = Min;
            _sliderA.Maximum = Max;
            _sliderA.Value = XValue;

            _sliderB.Minimum = Min;
            _sliderB.Maximum = Max;
            _sliderB.Value = YValue;

            _valueDisplay.ToolTip = FormattedString(XValue, User.Options.PreciseValue);
            _valueMaxDisplay.ToolTip = FormattedString(YValue, User.Options.PreciseValue);
            _displayFormat.Text = DisplayFormatString();
            if (_sliderA != null && _sliderB != null)
            {
                _sliderA.ValueChanged += Slider_ValueChanged;
                _sliderB.ValueChanged += Slider_ValueChanged;
                MouseMove += SliderY_MouseMove;
                MouseLeftButtonDown += SliderY_MouseLeftButtonDown;
                MouseLeftButtonUp += SliderY_MouseLeftButtonUp;
                MouseRightButtonUp += SliderY_MouseRightButtonUp;
                RawMinValueChanged += SliderY_RawMinValueChanged;
                RawMaxValueChanged += SliderY_RawMaxValueChanged;
                _sliderA.Loaded += SliderALoaded;
                _sliderB.Loaded += SliderBLoaded;
            }

            // The text-entry popup is shared by both ends. IsEditingLeft, set on right click,
            // decides which value a successful edit replaces.
            editablePopup.Placement = PlacementMode.Right;
            editablePopup.VerticalOffset = -8;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;
            editablePopup.TextBox.FontFamily = (FontFamily)FindResource("SourceCodePro");
            editablePopup.TextBox.FontSize = 13;

            // The nudge popup's EditSuccess also goes to EditablePopup_EditSuccess, so typing into
            // it follows the same IsEditingLeft rule.
            nudgePopup.PlacementTarget = _sliderA;
            nudgePopup.Placement = PlacementMode.Right;
            nudgePopup.HorizontalOffset = -4;
            nudgePopup.VerticalOffset = -4;
            nudgePopup.Height = 80;
            nudgePopup.Brush = Foreground;
            nudgePopup.Generate();
            nudgePopup.EditSuccess += EditablePopup_EditSuccess;
            nudgePopup.CommandClicked += NudgePopup_CommandClicked;
            nudgePopup.Opened += NudgePopup_Opened;
            nudgePopup.Closed += NudgePopup_Closed;
        }

        // Runs on every template application, even when setup was skipped, so the displays and
        // track match the current values.
        UpdateUIElements();
        SizeChanged += SliderY_SizeChanged;
    }

    /// <summary>
    /// The name label is hidden while the nudge popup is open and shown again by NudgePopup_Closed.
    /// </summary>
    private void NudgePopup_Opened(object sender, EventArgs e)
    {
        _displayName.Hide();
    }

    private void NudgePopup_Closed(object sender, EventArgs e)
    {
        _displayName.Visible();
    }

    /// <summary>
    /// Applies a nudge command to XValue or YValue, depending on IsNudgeMin from the last right
    /// click, and then passes the result through SetValue so it is clamped into Min..Max.
    /// </summary>
    private void NudgePopup_CommandClicked(object sender, NudgeCommand command)
    {
        // percent is one hundredth of the range. For example, Min 0 and Max 2 give percent 0.02,
        // so Down10 and Up10 move by 0.02, and Down1 and Up1 move by 0.002.
        var range = Max - Min;
        var percent = range / 100;
        // For Default, both ends are reset first. The switch below then assigns the default of the
        // nudged end again.
        if (command == NudgeCommand.Default)
        {
            SetValue(DefaultValue.x, DefaultValue.y);
        }
        float value;
        if (IsNudgeMin)
        {
            switch (command)
            {
                case NudgeCommand.Half: value = XValue / 2;
                    break;
                case NudgeCommand.Double: value = XValue * 2;
                    break;
                case NudgeCommand.Min:
                    value = Min;
                    break;
                // The compound assignment writes XValue directly, which fires its change callback
                // before SetValue clamps the result.
                case NudgeCommand.Down10:
                    value = (XValue -= percent);
                    break;
                case NudgeCommand.Down1:
                    value = (XValue -= (percent / 10));
                    break;
                case NudgeCommand.Default:
                    value = DefaultValue.x;
                    break;
                case NudgeCommand.Up1:
                    value = (XValue += percent / 10);
                    break;
                case NudgeCommand.Up10:
                    value = (XValue += percent);
                    break;
                case NudgeCommand.Max:
                    value = Max;
                    break;
                default:
                    value = XValue;
                    break;
            }
            // YValue is passed unchanged, so only the low end moves. Half and Double are clamped
            // only here, by SetValue.
            SetValue(value, YValue);
            nudgePopup.TextBox.Text = FormattedString(XValue, true);
        }
        else
        {
            // Mirrors the branch above for YValue. Only the high end changes, and XValue is passed
            // through unchanged.
            switch (command)
            {
                case NudgeCommand.Half: value = YValue / 2;
                    break;
                case NudgeCommand.Double: value = YValue * 2;
                    break;
                case NudgeCommand.Min:
                    value = Min;
                    break;
                case NudgeCommand.Down10:
                    value = (YValue -= percent);
                    break;
                case NudgeCommand.Down1:
                    value = (YValue -= (percent / 10));
                    break;
                case NudgeCommand.Default:
                    value = DefaultValue.y;
                    break;
                case NudgeCommand.Up1:
                    value = (YValue += percent / 10);
                    break;
                case NudgeCommand.Up10:
                    value = (YValue += percent);
                    break;
                case NudgeCommand.Max:
                    value = Max;
                    break;
                default:
                    value = YValue;
                    break;
            }
            var xValue = value;
            SetValue(XValue, xValue);
            nudgePopup.TextBox.Text = FormattedString(YValue, true);
        }
        // The track and both value displays are redrawn after the popup text has been refreshed.
        UpdateUIElements();
    }

    private void SliderY_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateUIElements();
    }

    private double lastPos;
    private bool IsNudgeMin;

    /// <summary>
    /// With left Ctrl held, thumb dragging is turned off so that the press starts a span drag in
    /// SliderY_MouseMove and not a single-handle drag.
    /// </summary>
    private void SliderY_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && Keyboard.IsKeyDown(Key.LeftCtrl))
        {
            _sliderA.IsThumbDraggingEnabled = false;
            _sliderB.IsThumbDraggingEnabled = false;
        }
        // The press position is stored as a fraction of the control width, for example 50 px of
        // 200 px gives 0.25, which is the base for the first drag delta.
        var cursorPos = e.GetPosition(this);
        lastPos = (cursorPos.X / ActualWidth);
    }

    /// <summary>
    /// Left-drag with Ctrl held moves the whole span. The cursor's change as a fraction of the
    /// control width is scaled by Max - Min. For example, 20 px on a 200 px control with Min 0 and
    /// Max 1 gives 0.1.
    /// The event is marked handled so the thumbs do not also react.
    /// </summary>
    private void SliderY_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && Keyboard.IsKeyDown(Key.LeftCtrl))
        {
            var cursorPos = e.GetPosition(this);
            var pos = cursorPos.X / ActualWidth;
            var delta = (float)(pos - lastPos);
            CenterDrag(delta * (Max - Min));
            // The base is moved to the current position, so each move event applies only its own
            // change and not the total since the press.
            lastPos = pos;

            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves both handles by delta while keeping their distance. When the span would leave
    /// Min..Max, it is pinned to the nearer end at full length.
    /// </summary>
    private void CenterDrag(double delta)
    {
        // length is the distance between the handles, kept constant by every branch below.
        var length = _sliderB.Value - _sliderA.Value;
        var valueA = _sliderA.Value + delta;
        var valueB = valueA + length;
        if (valueA >= Min && valueB <= Max)
        {
            _sliderA.Value = valueA;
            _sliderB.Value = valueB;
        }
        else
        {
            // For example, with Min 0, A at 0.2, B at 0.5 and delta -0.3, valueA is -0.1, so A
            // becomes 0 and B becomes 0.3.
            if (valueA < Min)
            {
                _sliderA.Value = Min;
                _sliderB.Value = Min + length;
            }
            else if (valueB > Max)
            {
                // The symmetric case: with Max 1, A at 0.6, B at 0.9 and delta 0.2, B becomes 1
                // and A becomes 0.7.
                _sliderB.Value = Max;
                _sliderA.Value = Max - length;
            }
        }

        UpdateUIElements();
    }


    /// <summary>
    /// Set by right-click placement and read when an edit succeeds. True targets XValue and false
    /// targets YValue.
    /// </summary>
    private bool IsEditingLeft;
    private EditablePopup editablePopup = new EditablePopup(null);
    private NudgePopup nudgePopup = new NudgePopup();

    /// <summary>
    /// Handles text confirmed in either popup. Text that ToFloat cannot turn into a number is
    /// ignored.
    /// </summary>
    private void EditablePopup_EditSuccess(object sender, string text)
    {
        var number = text.ToFloat();
        if (number is not null)
        {
            if (IsEditingLeft)
            {
                // The low end is raised to at least Min here, and SetValue then clamps both ends
                // into Min..Max.
                number = Math.Max(number.Value, Min);
                SetValue(number.Value, YValue);
            }
            else
            {
                // The high end is capped at Max here. SetValue also applies the lower bound.
                number = Math.Min(number.Value, Max);
                SetValue(XValue, number.Value);
            }

            // Changed is raised here as well as inside SetValue.
            UpdateUIElements();
            RaiseChanged();
        }
    }

    /// <summary>
    /// The right-click position, as a fraction of the width, picks the action: below 0.2 edits
    /// XValue as text, above 0.8 edits YValue, 0.2 to 0.5 opens the nudge popup for XValue and 0.5
    /// to 0.8 opens it for YValue.
    /// </summary>
    private void SliderY_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var x = p.X / ActualWidth;
        // The text popup is a square of 120 px times the UI scale, for example 150 px at scale
        // 1.25.
        var s = 120 * User.Options.UiScale;

        // Clicks at or left of the left edge do nothing.
        if (x > 0)
        {
            if (x < 0.2)
            {
                IsEditingLeft = true;
                editablePopup.PlacementTarget = _valueDisplay;
                editablePopup.HorizontalOffset = -8;
                editablePopup.Height = s;
                editablePopup.Width = s;
                editablePopup.ShowPopup(XValue.ToString(CultureInfo.InvariantCulture));
                return;
            }
            // Clicks at or past the right edge do nothing.
            if (x >= 1)
            {
                return;
            }
            if (x > 0.8)
            {
                IsEditingLeft = false;
                editablePopup.PlacementTarget = _valueMaxDisplay;
                editablePopup.HorizontalOffset = 8;
                editablePopup.Height = s;
                editablePopup.Width = s;
                editablePopup.ShowPopup(YValue.ToString(CultureInfo.InvariantCulture));
                return;
            }

            // Clicks exactly at 0.2 or 0.5 match none of the ranges and open nothing.
            if (x > 0.2 && x < 0.5)
            {
                // The nudge popup anchors on the opposite slider from the value it changes, and
                // its text box is placed on the side of that value.
                IsNudgeMin = true;
                IsEditingLeft = true;
                nudgePopup.SetTextBoxLocationLeft();
                nudgePopup.PlacementTarget = _sliderB;
                nudgePopup.Width = ActualWidth * User.Options.UiScale;
                nudgePopup.ShowPopup(FormattedString(XValue, true));
            }
            else if (x > 0.5 && x < 0.8)
            {
                IsNudgeMin = false;
                IsEditingLeft = false;

                nudgePopup.SetTextBoxLocationRight();
                nudgePopup.PlacementTarget = _sliderA;
                nudgePopup.Width = ActualWidth * User.Options.UiScale;
                nudgePopup.ShowPopup(FormattedString(YValue, true));
            }
        }
    }

    /// <summary>
    /// Ends any span drag by re-enabling thumb dragging and clearing the stored drag position.
    /// </summary>
    private void SliderY_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _sliderA.IsThumbDraggingEnabled = true;
        _sliderB.IsThumbDraggingEnabled = true;
        lastPos = 0;
        // While Ctrl is still held, the release only ends the span drag and does not move a
        // handle.
        if (Keyboard.IsKeyDown(Key.LeftCtrl))
        {
            return;
        }
        // A click outside the span moves the nearer-side handle there. A click inside the span
        // moves whichever handle is closer. The value is Min plus the click's fraction of the
        // slider width times the range; for example, x = 50 of 200 with Min 0 and range 2 gives
        // 0.5.
        var range = Max - Min;
        // posA and posB are the handles' fractions of the range, and left and right are those
        // fractions in control pixels. For example, Min 0, Max 2, XValue 0.5 and width 200 give
        // left = 50.
        var posA = (XValue - Min) / range;
        var posB = (YValue - Min) / range;
        var left = posA * ActualWidth;
        var right = posB * ActualWidth;

        var posHit = e.GetPosition(this);
        // A click left of the low handle moves only the low handle to the clicked value.
        if (posHit.X < left)
        {
            var posCursor = e.GetPosition(_sliderA);
            _sliderA.Value = Min + (posCursor.X / _sliderA.ActualWidth) * range;
        }

        // Inside the span, the handle nearer to the click moves. A click exactly on a handle's
        // pixel position moves nothing.
        if (posHit.X > left && posHit.X < right)
        {
            if (Math.Abs(posHit.X - left) < Math.Abs(posHit.X - right))
            {
                var posCursor = e.GetPosition(_sliderA);
                _sliderA.Value = Min + (posCursor.X / _sliderA.ActualWidth) * range;
            }
            else
            {
                // Uses the position relative to this control, while the low handle uses the
                // position relative to _sliderA.
                _sliderB.Value = Min + (posHit.X / _sliderB.ActualWidth) * range;
            }
        }

        if (posHit.X > right)
        {
            _sliderB.Value = Min + (posHit.X / _sliderB.ActualWidth) * range;
        }
    }

    /// <summary>
    /// Reads the bound property's ParameterAttribute and current value into the control. Without a
    /// Property or without the attribute it returns early and leaves NeedSetup true.
    /// </summary>
    public void SetupControl()
    {
        if (Property is null)
        {
            return;
        }
        // An Int2 property makes the control Discrete, so values are read and written as Int2 and
        // shown as whole numbers.
        if (Property.PropertyType == typeof(Int2))
        {
            ContentType = SliderType.Discrete;
        }
        var name = Property.Name;
        var attr = Property.GetCustomAttribute(typeof(ParameterAttribute)) as ParameterAttribute;
        if (attr != null)
        {
            var def = (Float2)attr.Default;
            // xValue and yValue stay at 1 if ContentType matches none of the cases below.
            float min = attr.Min, max = attr.Max, xValue = 1f, yValue = 1f;
            var type = ContentType;
            switch (type)
            {
                case SliderType.Range:
                case SliderType.Tuple:
                case SliderType.Default:
                // Float2 values come from AdditionalObject when one is set and from Node
                // otherwise.
                var value = AdditionalObject != null ? (Float2)Property.GetValue(AdditionalObject) : (Float2)Property.GetValue(Node);
                xValue = value.x;
                yValue = value.y;
                break;
                case SliderType.SquareTuple:
                case SliderType.Discrete:
                // Int2 values are always read from Node, even when AdditionalObject is set.
                var intValue = (Int2)Property.GetValue(Node);
                xValue = intValue.x;
                yValue = intValue.y;
                break;
            }

            InitializeControlValues(name, min, max, xValue, yValue, def);
            NeedSetup = false;
        }
    }

    /// <summary>
    /// Min and Max are assigned before XValue and YValue. Assigning Min also raises
    /// RawMinValueChanged once a handler is attached.
    /// </summary>
    public void InitializeControlValues(string name, float min, float max, float xValue, float yValue,
        Float2 defaultValue)
    {
        DisplayName = name;
        Min = min;
        Max = max;
        XValue = xValue;
        YValue = yValue;
        DefaultValue = defaultValue;
    }

    #endregion

    #region IEditorControl
    private void SliderY_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateUIElements();
    }

    public event IEditorControl.ChangedHandler Changed;

    /// <summary>
    /// Notifies IEditorControl listeners. SetValue calls it on every call, including calls made
    /// while IsRawValue is set.
    /// </summary>
    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }

    public delegate void ValueChangedHandler();

    public event ValueChangedHandler ValueChanged;

    /// <summary>
    /// Writes the current pair to the bound property by reflection, then raises ValueChanged. With
    /// no Node, only the event is raised.
    /// </summary>
    private void RaiseValueChanged()
    {
        if (Node != null)
        {
            var type = ContentType;
            switch (type)
            {
                case SliderType.Range:
                case SliderType.Tuple:
                case SliderType.Default:
                    // Float2 values go to Node when there is no AdditionalObject and to
                    // AdditionalObject otherwise.
                    if (Node != null && AdditionalObject == null)
                    {
                        Property.SetValue(Node, new Float2(XValue, YValue));
                    }
                    else
                    {
                        Property.SetValue(AdditionalObject, new Float2(XValue, YValue));
                    }
                    break;
                case SliderType.SquareTuple:
                case SliderType.Discrete:
                    // The casts drop the fraction, for example 3.7 becomes 3. Slider_ValueChanged
                    // rounds values earlier for Int2 properties.
                    Property.SetValue(Node, new Int2((int)XValue, (int)YValue));
                    break;
            }
        }

        // Raised even when Node is null, after any write-back.
        ValueChanged?.Invoke();
    }

    /// <summary>
    /// Raised by the XValue and Min change callbacks. The control's own handler writes the pair
    /// back.
    /// </summary>
    public event EventHandler RawMinValueChanged;

    protected virtual void OnRawMinValueChanged()
    {
        RawMinValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised by the YValue change callback. The control's own handler writes the pair back.
    /// </summary>
    public event EventHandler RawMaxValueChanged;

    protected virtual void OnRawMaxValueChanged()
    {
        RawMaxValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// For an Int2 property, slider values are rounded to whole numbers before they are stored.
    /// </summary>
    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (Property is not null)
        {
            // Reads both sliders whichever one sent the event. Math.Round rounds halves to even,
            // so 2.5 becomes 2 and 3.5 becomes 4.
            var x = Property.PropertyType == typeof(Int2)
                ? Math.Round(_sliderA.Value)
                : (float)_sliderA.Value;
            var y = Property.PropertyType == typeof(Int2)
                ? Math.Round(_sliderB.Value)
                : (float)_sliderB.Value;
            SetValue((float)x, (float)y);
        }
        else
        {
            // Without a bound property, the slider values are passed on unrounded.
            SetValue((float)_sliderA.Value, (float)_sliderB.Value);
        }
    }

    /// <summary>
    /// True until SetupControl has read a ParameterAttribute. OnApplyTemplate runs setup and wires
    /// handlers only while it is true.
    /// </summary>
    public bool NeedSetup = true;

    private SliderBase _sliderA, _sliderB;
    private TextBlock _valueDisplay, _valueMaxDisplay, _displayFormat, _displayName;
    private Border _rangeTrack;
    /// <summary>
    /// The draggable thumb inside each slider's template. Both are found after a slider has loaded
    /// and are used to stop the handles crossing.
    /// </summary>
    internal Thumb _thumbA, _thumbB;

    /// <summary>
    /// Looks up the thumbs of both sliders, so DragDelta handlers are attached only once both
    /// templates have their thumbs.
    /// </summary>
    private void SliderALoaded(object sender, RoutedEventArgs e)
    {
        _thumbA = _sliderA.Template.FindName("PART_DraggableArea", _sliderA) as Thumb;
        _thumbB = _sliderB.Template.FindName("PART_DraggableArea", _sliderB) as Thumb;
        if (_thumbA != null && _thumbB != null)
        {
            _thumbA.DragDelta += SliderADragDelta;
            _thumbB.DragDelta += SliderBDragDelta;
        }
    }

    private void SliderBLoaded(object sender, RoutedEventArgs e)
    {
        _thumbA = _sliderA.Template.FindName("PART_DraggableArea", _sliderA) as Thumb;
        _thumbB = _sliderB.Template.FindName("PART_DraggableArea", _sliderB) as Thumb;
        if (_thumbA != null && _thumbB != null)
        {
            _thumbA.DragDelta += SliderADragDelta;
            _thumbB.DragDelta += SliderBDragDelta;
        }
    }

    /// <summary>
    /// Stops the low thumb from passing the high one. If its right edge after the move would be
    /// more than gap past the high thumb's left edge, it is pinned just left of the high thumb and
    /// the move is handled.
    /// </summary>
    private void SliderADragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_thumbA == null || _thumbB == null)
        {
            return;
        }

        var originA = _thumbA.TranslatePoint(new Point(0, 0), this);
        var originB = _thumbB.TranslatePoint(new Point(0, 0), this);
        // For example, with A at x 100 and 10 px wide, B at 115 and a change of +8, the right edge
        // would reach 118, which is past 117, so A is placed at 105.
        if (originA.X + _thumbA.ActualWidth + e.HorizontalChange > originB.X + gap)
        {
            Canvas.SetLeft(_thumbA, originB.X - _thumbA.ActualWidth);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Stops the high thumb from passing the low one. It is pinned at the low thumb's right edge
    /// when its left edge would fall more than gap inside it.
    /// </summary>
    private void SliderBDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_thumbA == null || _thumbB == null)
        {
            return;
        }

        var originA = _thumbA.TranslatePoint(new Point(0, 0), this);
        var originB = _thumbB.TranslatePoint(new Point(0, 0), this);
        // For example, with A at 100 and 10 px wide, B at 112 and a change of -5, B would reach
        // 107, which is below 108, so B is placed at 110.
        if (originB.X + e.HorizontalChange < originA.X + _thumbA.ActualWidth - gap)
        {
            Canvas.SetLeft(_thumbB, originA.X + _thumbA.ActualWidth);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Formats a value for the displays by content type. Float formats use group separators and the
    /// current culture, and integer types truncate.
    /// </summary>
    private string FormattedString(float value, bool precise = false)
    {
        switch (ContentType)
        {
            case SliderType.Range:
            // Range values are shown as percentages, for example 0.25 shows as 25.00, or 25.00000
            // when precise.
            return precise ? (value * 100).ToString("N5") : (value * 100).ToString("N2");
            case SliderType.Tuple:
            case SliderType.Default:
            return precise ? $"{value:N5}" : $"{value:N2}";
            case SliderType.SquareTuple:
            var squareValue = (int)value;
            return squareValue.ToString();
            case SliderType.Discrete:
            var intValue = (int)value;
            return intValue.ToString();
            default:
            // Any other content type throws, so new SliderType members need a case here and in
            // DisplayFormatString.
            throw new ArgumentOutOfRangeException();
        }
    }

    private string DisplayFormatString()
    {
        switch (ContentType)
        {
            case SliderType.Range: return "%";
            case SliderType.Tuple:
            case SliderType.Default: return string.Empty;
            case SliderType.SquareTuple:
            // Besides returning the suffix, the SquareTuple case also sets a right margin on the
            // format label, so it needs the template part.
            _displayFormat.Margin = new Thickness(0, 0, gap, 0);
            return "(Square)";
            case SliderType.Discrete: return string.Empty;
            default:
            throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// True only while a raw change event writes back and redraws. During that time SetValue leaves
    /// XValue and YValue untouched.
    /// </summary>
    public bool IsRawValue;

    private void SliderY_RawMinValueChanged(object sender, EventArgs e)
    {
        // UpdateUIElements may set slider values, which calls Slider_ValueChanged and SetValue.
        // The flag keeps that from reassigning XValue or YValue during the write-back.
        IsRawValue = true;
        RaiseValueChanged();
        UpdateUIElements();
        IsRawValue = false;
    }

    private void SliderY_RawMaxValueChanged(object sender, EventArgs e)
    {
        IsRawValue = true;
        RaiseValueChanged();
        UpdateUIElements();
        IsRawValue = false;
    }

    /// <summary>
    /// Syncs the sliders to XValue and YValue, refreshes the texts and lays out the track border.
    /// It does nothing until the template parts exist.
    /// </summary>
    private void UpdateUIElements()
    {
        if (_valueDisplay is null)
        {
            return;
        }
        // Slider values are assigned only when they differ, which avoids extra ValueChanged
        // events.
        if (_sliderA.Value != XValue)
        {
            _sliderA.Value = XValue;
        }
        if (_sliderB.Value != YValue)
        {
            _sliderB.Value = YValue;
        }

        // Keeps the high slider from sitting below XValue.
        if (_sliderB.Value < XValue)
        {
            _sliderB.Value = XValue;
        }

        if (_sliderA.Value > YValue)
        {
            _sliderB.Value = XValue;
        }

        _valueDisplay.Text = FormattedString(XValue, User.Options.PreciseValue);
        _valueMaxDisplay.Text = FormattedString(YValue, User.Options.PreciseValue);
        _displayFormat.Text = DisplayFormatString();
        _valueDisplay.ToolTip = FormattedString(XValue, User.Options.PreciseValue);
        _valueMaxDisplay.ToolTip = FormattedString(YValue, User.Options.PreciseValue);

        // The handle position is padding plus (Value - Minimum)/(Maximum - Minimum) times the inner
        // width. For example, with padding 0, ActualWidth 200, range 0..1, A at 0.25 and B at
        // 0.75: posA = 50 and posB = 150. Then left = 54 and width = 92, so the track is 90 wide
        // with a left margin of 56.
        var posA = _sliderA.Padding.Left +
                                (_sliderA.Value - _sliderA.Minimum) / (_sliderA.Maximum - _sliderA.Minimum) * (_sliderA.ActualWidth - _sliderA.Padding.Left - _sliderA.Padding.Right);
        var posB = _sliderB.Padding.Left +
                                (_sliderB.Value - _sliderB.Minimum) / (_sliderB.Maximum - _sliderB.Minimum) * (_sliderB.ActualWidth - _sliderB.Padding.Left - _sliderB.Padding.Right);
        var left = posA + gap2;
        var width = posB - left - gap2;

        // The width is posB - posA - 10, so handles less than 10 px apart collapse the track to 0
        // and do not give a negative width.
        _rangeTrack.Width = Math.Max(0, width - gap);
        _rangeTrack.Margin = new Thickness(left + gap, gap, gap, gap);
    }

    /// <summary>
    /// Clamps each end into Min..Max on its own, without ordering them. For example, with range
    /// 0..1, (-0.2, 1.4) becomes (0, 1).
    /// </summary>
    private void SetValue(float minValue, float maxValue)
    {
        if (IsRawValue == false)
        {
            // XValue is assigned first, so its write-back still carries the old YValue, and the
            // YValue assignment then writes the full pair.
            XValue = Math.Max(Min, Math.Min(minValue, Max));
            YValue = Math.Max(Min, Math.Min(maxValue, Max));
        }

        RaiseChanged();
    }

    /// <summary>
    /// Applies DefaultValue through SetValue, so a default outside Min..Max is clamped.
    /// </summary>
    public void SetDefault()
    {
        var def = DefaultValue;
        SetValue(def.x, def.y);
    }

    #endregion
}
