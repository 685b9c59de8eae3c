/*
 * A two-thumb WPF range editor that binds a low/high pair (XValue, YValue), kept inside Min..Max,
 * to a Float2 or Int2 property of an IPropable target that it reads and writes by reflection.
 * Values arrive from the two sliders, mouse gestures, the edit and nudge popups, SetDefault and
 * RefreshFromTarget, and most of these paths end in the private SetValue(float, float), which
 * clamps both ends. A change to XValue, YValue or Min raises a raw-change event. Its handler
 * writes the pair back to the target, raises ValueChanged and redraws through UpdateUIElements,
 * with IsRawValue set so that the redraw's slider updates do not reassign the pair. Event wiring
 * and popup setup happen in OnApplyTemplate while NeedSetup is true, and UpdateUIElements does
 * nothing until the template has been applied.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Canvas = System.Windows.Controls.Canvas;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using RangeBase = System.Windows.Controls.Primitives.RangeBase;
using Thumb = System.Windows.Controls.Primitives.Thumb;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// OnApplyTemplate looks up the template parts PART_SliderA, PART_SliderB, the value, max-value,
/// format and name text blocks, and PART_RangeTrack by name. The setup code and UpdateUIElements
/// dereference them once the template is applied.
/// </summary>
public class SliderY : Control, IEditorControl {
    public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register(
      "DisplayName", typeof(string), typeof(SliderY), new PropertyMetadata(null)
     );

    /// <summary>
    /// A change to XValue runs OnValueChanged, which raises RawMinValueChanged.
    /// </summary>
    public static readonly DependencyProperty XValueProperty = DependencyProperty.Register(
     "XValue", typeof(float), typeof(SliderY), new PropertyMetadata(OnValueChanged));

    /// <summary>
    /// A change to YValue runs OnMaxValueChanged, which raises RawMaxValueChanged.
    /// </summary>
    public static readonly DependencyProperty YValueProperty = DependencyProperty.Register(
     "YValue", typeof(float), typeof(SliderY), new PropertyMetadata(OnMaxValueChanged));

    /// <summary>
    /// Min shares XValue's callback, so setting a new Min also writes the pair back to Target and
    /// redraws. The sliders' Minimum is copied from Min only in OnApplyTemplate.
    /// </summary>
    public static readonly DependencyProperty MinProperty = DependencyProperty.Register(
    "Min", typeof(float), typeof(SliderY), new PropertyMetadata(OnValueChanged));

    /// <summary>
    /// Max has no change callback, so setting it alone neither redraws nor writes back. The
    /// sliders' Maximum is copied from it only in OnApplyTemplate.
    /// </summary>
    public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(
     "Max", typeof(float), typeof(SliderY), new PropertyMetadata(0.0f));

    /// <summary>
    /// X is the low default and Y the high default. They are used by SetDefault and by the Default
    /// nudge command.
    /// </summary>
    public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register(
     "DefaultValue", typeof(Float2), typeof(SliderY), new PropertyMetadata(new Float2()));

    private QSlider _sliderA;
    private QSlider _sliderB;
    private TextBlock _valueDisplay;
    private TextBlock _valueMaxDisplay;
    private TextBlock _displayFormat;
    private TextBlock _displayName;
    private Border _rangeTrack;
    /// <summary>
    /// Both thumbs stay null until a slider's Loaded handler finds them by the template name
    /// "thumb". The drag handlers check both for null.
    /// </summary>
    internal Thumb _thumbA;
    internal Thumb _thumbB;

    /// <summary>
    /// While this is true, SetValue skips assigning XValue and YValue and only raises Changed. The
    /// raw-change handlers set it just for the span of their write-back and redraw.
    /// </summary>
    public bool IsRawValue;

    /// <summary>
    /// Set on right-click. It decides whether text accepted from either popup goes to XValue (true)
    /// or to YValue.
    /// </summary>
    private bool IsEditingLeft;
    /// <summary>
    /// The pointer position as a fraction of ActualWidth, recorded on press and on each T-drag
    /// move. For example, 50 px in a 200 px wide control gives 0.25. It is reset to 0 on release.
    /// </summary>
    private double lastPos;
    /// <summary>
    /// Chooses which end the nudge commands act on: XValue when true, YValue otherwise.
    /// </summary>
    private bool IsNudgeMin;

    /// <summary>
    /// The space between labels
    /// </summary>
    private const double gap = 2;
    /// <summary>
    /// The space between thumbs
    /// </summary>
    private const double gap2 = 4;

    public string DisplayName {
        get { return (string)GetValue(DisplayNameProperty); }
        set { SetValue(DisplayNameProperty, value); }
    }

    /// <summary>
    /// This callback is shared by XValue and Min, so both old and new values unbox as float. A
    /// change of 0.00001 or less raises nothing; for example, 0.5 to 0.500005 is ignored.
    /// </summary>
    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var control = (SliderY)d;
        float newValue = (float)e.NewValue;
        if (Math.Abs((float)e.OldValue - newValue) > 0.00001) {
            control.OnRawMinValueChanged();
        }
    }

    public float XValue {
        get { return (float)GetValue(XValueProperty); }
        set { SetValue(XValueProperty, value); }
    }

    public float YValue {
        get { return (float)GetValue(YValueProperty); }
        set { SetValue(YValueProperty, value); }
    }

    /// <summary>
    /// This applies the same 0.00001 threshold as OnValueChanged, but it raises RawMaxValueChanged.
    /// </summary>
    private static void OnMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var control = (SliderY)d;
        float newValue = (float)e.NewValue;
        if (Math.Abs((float)e.OldValue - newValue) > 0.00001) {
            control.OnRawMaxValueChanged();
        }
    }

    public float Min {
        get { return (float)GetValue(MinProperty); }
        set { SetValue(MinProperty, value); }
    }

    public float Max {
        get { return (float)GetValue(MaxProperty); }
        set { SetValue(MaxProperty, value); }
    }

    public Float2 DefaultValue {
        get => (Float2)GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    /// <summary>
    /// RaiseValueChanged writes back only when Target is set. SetupControl and RefreshFromTarget
    /// read through Property.
    /// </summary>
    public IPropable Target { get; set; }
    public PropertyInfo Property { get; set; }
    public EditorBase Editor { get; set; }

    /// <summary>
    /// OnApplyTemplate performs setup, event wiring and popup configuration only while this is
    /// true. SetupControl clears it only after finding a ParameterAttribute.
    /// </summary>
    public bool NeedSetup = true;
    /// <summary>
    /// This selects Float2 or Int2 storage and the text format. SetupControl switches it to Int
    /// when the property type is Int2.
    /// </summary>
    public SliderType ContentType { get; set; } = SliderType.Range;

    /// <summary>
    /// editablePopup takes typed values for either end, and nudgePopup offers step commands.
    /// Accepted text from both goes to EditablePopup_EditSuccess.
    /// </summary>
    private EditablePopup editablePopup = new EditablePopup(null);
    private NudgePopup nudgePopup = new NudgePopup();

    /// <summary>
    /// Overriding the default style key makes WPF apply the themed template for SliderY, which
    /// supplies the PART_ elements.
    /// </summary>
    static SliderY() {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SliderY),
         new FrameworkPropertyMetadata(typeof(SliderY)));
    }

    public SliderY() : base() {
        Loaded += SliderY_Loaded;
    }

    /// <summary>
    /// Stores the target and its property. Values are read from them later, in SetupControl during
    /// OnApplyTemplate.
    /// </summary>
    public SliderY(IPropable node, PropertyInfo prop) : base() {
        Target = node;
        Property = prop;
        Loaded += SliderY_Loaded;
    }

    public override void OnApplyTemplate() {
        base.OnApplyTemplate();

        // Get references to template parts
        _sliderA = GetTemplateChild("PART_SliderA") as QSlider;
        _sliderB = GetTemplateChild("PART_SliderB") as QSlider;
        _valueDisplay = Template.FindName("PART_ValueDisplay", this) as TextBlock;
        _valueMaxDisplay = Template.FindName("PART_MaxValueDisplay", this) as TextBlock;
        _displayFormat = Template.FindName("PART_DisplayFormat", this) as TextBlock;
        _displayName = Template.FindName("PART_DisplayName", this) as TextBlock;
        _rangeTrack = Template.FindName("PART_RangeTrack", this) as Border;

        // SetupControl runs before the slider and raw-change handlers below are attached. Because
        // of that, the initial values read from the target neither go through SetValue nor get
        // written back to Target.
        if (NeedSetup) {
            SetupControl();

            _sliderA.Minimum = Min;
            _sliderA.Maximum = Max;
            // These slider assignments happen before Slider_ValueChanged is attached, so they do
            // not feed back into XValue or YValue.
            _sliderA.Value = XValue;

            _sliderB.Minimum = Min;
            _sliderB.Maximum = Max;
            _sliderB.Value = YValue;

            _valueDisplay.ToolTip = FormattedString(XValue, User.Options.Nodes.PreciseValue);
            _valueMaxDisplay.ToolTip = FormattedString(YValue, User.Options.Nodes.PreciseValue);
            _displayFormat.Text = DisplayFormatString();

            if (_sliderA != null && _sliderB != null) {
                // Forcing the slider templates to build here lets their parts exist before the
                // sliders load.
                _sliderA.ApplyTemplate();
                _sliderB.ApplyTemplate();

                _sliderA.ValueChanged += Slider_ValueChanged;
                _sliderB.ValueChanged += Slider_ValueChanged;

                // Left press, move and release implement T-key dragging of the whole range and
                // click-to-move. Right release opens the popups.
                MouseMove += SliderY_MouseMove;
                MouseLeftButtonDown += SliderY_MouseLeftButtonDown;
                MouseLeftButtonUp += SliderY_MouseLeftButtonUp;
                MouseRightButtonUp += SliderY_MouseRightButtonUp;
                RawMinValueChanged += SliderY_RawMinValueChanged;
                RawMaxValueChanged += SliderY_RawMaxValueChanged;

                // Each slider's Loaded handler locates both thumbs to attach the drag limits.
                _sliderA.Loaded += SliderALoaded;
                _sliderB.Loaded += SliderBLoaded;

            }

            editablePopup.Placement = PlacementMode.Top;
            editablePopup.VerticalOffset = -8;
            editablePopup.EditSuccess += EditablePopup_EditSuccess;
            // FindResource throws if no "Font-Monospace" resource is in scope.
            editablePopup.TextBox.FontFamily = (System.Windows.Media.FontFamily)FindResource("Font-Monospace");
            editablePopup.TextBox.FontSize = 16;

            nudgePopup.PlacementTarget = _sliderA;
            nudgePopup.Placement = PlacementMode.Top;
            nudgePopup.HorizontalOffset = -2;
            nudgePopup.VerticalOffset = -2;
            nudgePopup.MinWidth = 96;
            nudgePopup.Brush = Background;
            // The nudge popup is configured and then generated before its events are attached.
            nudgePopup.Generate();
            nudgePopup.EditSuccess += EditablePopup_EditSuccess;
            nudgePopup.CommandClicked += NudgePopup_CommandClicked;
            nudgePopup.Opened += NudgePopup_Opened;
            nudgePopup.Closed += NudgePopup_Closed;
        }

        // This runs on every template application. SizeChanged keeps the range track aligned when
        // the control is resized.
        UpdateUIElements();
        SizeChanged += SliderY_SizeChanged;
    }

    private void NudgePopup_Opened(object sender, EventArgs e) {
        // The display name is hidden while the nudge popup is open and shown again when it closes.
        WPF.Hide(_displayName);
    }

    private void NudgePopup_Closed(object sender, EventArgs e) {
        WPF.Visible(_displayName);
    }

    /// <summary>
    /// Applies a nudge command to the end chosen on right-click, then clamps through SetValue. For
    /// example, with Min 0 and Max 200, units is 2: Up10 adds 2 and Up1 adds 0.2. Half and Double
    /// scale the current value, and Min and Max jump to the bounds.
    /// </summary>
    private void NudgePopup_CommandClicked(object sender, NudgeCommand command) {
        float range = Max - Min;
        float units = range / 100f;
        // Default first resets both ends. The switch then sets the edited end to its default
        // again.
        if (command == NudgeCommand.Default) {
            SetValue(DefaultValue.X, DefaultValue.Y);
        }
        if (IsNudgeMin) {
            // The step commands assign XValue directly before SetValue clamps. For example, with
            // Min 0, Max 200 and XValue 1, Down10 sets XValue to -1, and SetValue then sets it to
            // 0.
            var value = command switch {
                NudgeCommand.Half => XValue / 2,
                NudgeCommand.Double => XValue * 2,
                NudgeCommand.Min => Min,
                NudgeCommand.Down10 => XValue -= units,
                NudgeCommand.Down1 => XValue -= units / 10,
                NudgeCommand.Default => DefaultValue.X,
                NudgeCommand.Up1 => XValue += units / 10,
                NudgeCommand.Up10 => XValue += units,
                NudgeCommand.Max => Max,
                _ => XValue
            };
            SetValue(value, YValue);
            // The text box shows the value after clamping, in precise format.
            nudgePopup.textBox.Text = FormattedString(XValue, true);
        } else {
            var value = command switch {
                NudgeCommand.Half => YValue / 2,
                NudgeCommand.Double => YValue * 2,
                NudgeCommand.Min => Min,
                NudgeCommand.Down10 => YValue -= units,
                NudgeCommand.Down1 => YValue -= units / 10,
                NudgeCommand.Default => DefaultValue.Y,
                NudgeCommand.Up1 => YValue += units / 10,
                NudgeCommand.Up10 => YValue += units,
                NudgeCommand.Max => Max,
                _ => YValue
            };
            SetValue(XValue, value);
            nudgePopup.textBox.Text = FormattedString(YValue, true);
        }
        // The UI is redrawn once after either branch.
        UpdateUIElements();
    }

    private void SliderY_SizeChanged(object sender, SizeChangedEventArgs e) {
        UpdateUIElements();
    }

    #region Dragging

    private void SliderY_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        // Holding T while pressing turns off hit testing on both sliders, so the thumbs do not
        // capture the drag and the control receives the moves.
        if (e.LeftButton == MouseButtonState.Pressed && Keyboard.IsKeyDown(Key.T)) {
            _sliderA.IsHitTestVisible = false;
            _sliderB.IsHitTestVisible = false;
        }
        // The start position is recorded on every press, T or not.
        lastPos = e.GetPosition(this).X / ActualWidth;
    }

    private void SliderY_MouseMove(object sender, MouseEventArgs e) {
        if (e.LeftButton == MouseButtonState.Pressed && Keyboard.IsKeyDown(Key.T)) {
            double currentRelativePosition = e.GetPosition(this).X / ActualWidth;
            float deltaRelativePosition = (float)(currentRelativePosition - lastPos);

            // A fractional delta is scaled by Max - Min, so the shift matches pointer travel. For
            // example, moving 10% of the width with Min 0 and Max 200 shifts both thumbs by 20.
            CenterDrag(deltaRelativePosition * (Max - Min));
            lastPos = currentRelativePosition;

            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves both ends by delta while keeping their span, and pins at the bounds instead of
    /// shrinking. For example, with Min 0, Max 10, A 2, B 5 and delta -3, tryNewA is -1, so A
    /// becomes 0 and B becomes 3.
    /// </summary>
    private void CenterDrag(double delta) {
        double currentRange = _sliderB.Value - _sliderA.Value;
        double tryNewA = _sliderA.Value + delta;
        double tryNewB = tryNewA + currentRange;

        if (tryNewA >= Min && tryNewB <= Max) {
            _sliderA.Value = tryNewA;
            _sliderB.Value = tryNewB;
        } else {
            if (tryNewA < Min) {
                _sliderA.Value = Min;
                _sliderB.Value = Min + currentRange;
            } else if (tryNewB > Max) {
                _sliderB.Value = Max;
                _sliderA.Value = Max - currentRange;
            }
        }
        // Each slider assignment above also runs Slider_ValueChanged, so the pair and Changed
        // follow the new slider values.
        UpdateUIElements();
    }

    #endregion

    #region Editing

    /// <summary>
    /// Parses the accepted text. If ToFloat returns null, nothing changes. The left end is raised
    /// to at least Min and the right end lowered to at most Max, and SetValue then clamps both.
    /// Changed is raised by SetValue and again here.
    /// </summary>
    private void EditablePopup_EditSuccess(object sender, string text) {
        float? value = text.ToFloat();
        if (value != null) {
            if (IsEditingLeft) {
                value = Math.Max(value.Value, Min);
                SetValue(value.Value, YValue);
            } else {
                value = Math.Min(value.Value, Max);
                SetValue(XValue, value.Value);
            }

            UpdateUIElements();
            RaiseChanged();

        }
    }

    /// <summary>
    /// Opens a popup according to where the right-click lands as a fraction of the width. Below 0.2
    /// edits XValue by text and above 0.8 edits YValue. From 0.2 to 0.5 nudges XValue, and from 0.5
    /// to 0.8 nudges YValue. For example, a click at 30 px in a 200 px control is 0.15, which edits
    /// XValue.
    /// </summary>
    private void SliderY_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
        double X = e.GetPosition(this).X / ActualWidth;
        // This is the text popup width. For example, with UiScale 1.25 it is 60.
        double fourMinutes = (48 * User.Options.UiScale);
        // Clicks outside the control's horizontal extent are ignored.
        if (X <= 0 || X >= 1) {
            return;
        }
        if (X < 0.2) {
            IsEditingLeft = true;
            editablePopup.PlacementTarget = _valueDisplay;
            editablePopup.HorizontalOffset = -8;
            editablePopup.MinWidth = fourMinutes;
            editablePopup.Width = fourMinutes;
            editablePopup.ShowPopup(XValue.ToString("##0.0##"));
        } else if (X > 0.8) {
            IsEditingLeft = false;
            editablePopup.PlacementTarget = _valueMaxDisplay;
            editablePopup.HorizontalOffset = 38;
            editablePopup.MinWidth = fourMinutes;
            editablePopup.Width = fourMinutes;
            editablePopup.ShowPopup(YValue.ToString("##0.0##"));
        } else if (X > 0.2 && X < 0.5) {
            IsNudgeMin = true;
            IsEditingLeft = true;
            nudgePopup.SetTextBoxLocationLeft();
            nudgePopup.PlacementTarget = _sliderB;
            nudgePopup.Width = ActualWidth * User.Options.UiScale;
            nudgePopup.ShowPopup(FormattedString(XValue, true));
        } else if (X > 0.5 && X < 0.8) {
            IsNudgeMin = false;
            IsEditingLeft = false;
            nudgePopup.SetTextBoxLocationRight();
            nudgePopup.PlacementTarget = _sliderA;
            nudgePopup.Width = ActualWidth * User.Options.UiScale;
            nudgePopup.ShowPopup(FormattedString(YValue, true));
        }
    }

    #endregion

    /// <summary>
    /// Hit testing is always restored on release. If T is still held, the release ends a range drag
    /// and does not move a thumb.
    /// </summary>
    private void SliderY_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        _sliderA.IsHitTestVisible = true;
        _sliderB.IsHitTestVisible = true;
        lastPos = 0;
        if (Keyboard.IsKeyDown(Key.T)) {
            return;
        }
        MoveSlidersToPoint(e);
    }

    /// <summary>
    /// Moves the thumb that the click favours. For example, with Min 0, Max 10, XValue 2, YValue 8
    /// and width 200, left is 40 and right is 160. A click at 70 lies 30 from the left thumb and 90
    /// from the right, so _sliderA moves.
    /// </summary>
    private void MoveSlidersToPoint(MouseButtonEventArgs e) {
        // Not editing, move thumbs.
        float range = Max - Min;

        // Get the actual values of the thumbs in relative positions using range.
        float thumbX = (XValue - Min) / range;
        float thumbY = (YValue - Min) / range;

        // Get the actual values of the thumbs in window coordinates in this control.
        double left = thumbX * ActualWidth;
        double right = thumbY * ActualWidth;

        // Get the position of this mouse event.
        Point click = e.GetPosition(this);

        // All comparisons are strict, so a click exactly on a thumb's computed pixel moves neither
        // thumb.
        if (click.X < left) {
            // Clicking left of both sliders. Move _sliderA.
            _sliderA.Value = Min + e.GetPosition(_sliderA).X / _sliderA.ActualWidth * range;
        }
        if (click.X > left && click.X < right) {
            // Between the two sliders, which one is closer?
            if (Math.Abs(click.X - left) < Math.Abs(click.X - right)) {
                _sliderA.Value = Min + e.GetPosition(_sliderA).X / _sliderA.ActualWidth * range;
            } else {
                _sliderB.Value = Min + click.X / _sliderB.ActualWidth * range;
            }
        }
        if (click.X > right) {
            // Clicking right of both sliders, move _sliderB.
            _sliderB.Value = Min + click.X / _sliderB.ActualWidth * range;
        }
    }

    /// <summary>
    /// Reads the target's current value and the ParameterAttribute bounds and default into the
    /// control. Without Property, or without the attribute, nothing is initialized and NeedSetup
    /// stays true.
    /// </summary>
    public void SetupControl() {
        if (Property == null) return;

        // An Int2 property always switches the type to Int, even if IntRange was set before.
        if (Property.PropertyType == typeof(Int2)) {
            ContentType = SliderType.Int;
        }

        var displayName = Property.GetDisplayName();
        var param = Property.GetCustomAttribute(typeof(ParameterAttribute)) as ParameterAttribute;

        if (param != null) {
            Float2 def = (Float2)param.Default;
            float min = param.Min;
            float max = param.Max;
            float value = 0;
            float value2 = 0;

            // Percent, Range and float2 read a Float2. Int and IntRange read an Int2 and widen it
            // to float. Any other ContentType leaves both values at 0.
            switch (ContentType) {
                case SliderType.Percent:
                case SliderType.Range:
                case SliderType.float2:
                    var raw = (Float2)Property.GetValue(Target);
                    value = raw.X;
                    value2 = raw.Y;
                    break;
                case SliderType.Int:
                case SliderType.IntRange:
                    // For integer types both X and Y are read from the Int2.
                    var rawInt = (Int2)Property.GetValue(Target);
                    value = rawInt.X;
                    value2 = rawInt.Y;
                    break;
            }

            InitializeControlValues(displayName, min, max, value, value2, def);
            NeedSetup = false;
        }
    }

    /// <summary>
    /// Min and Max are set before the values. Each setter with a callback (Min, XValue, YValue) may
    /// raise a raw-change event if handlers are already attached.
    /// </summary>
    public void InitializeControlValues(string name, float min, float max, float xValue, float yValue, Float2 defaultValue) {
        DisplayName = name;
        Min = min;
        Max = max;
        XValue = xValue;
        YValue = yValue;

        DefaultValue = defaultValue;
    }

    private void SliderY_Loaded(object sender, RoutedEventArgs e) {
        UpdateUIElements();
    }

    #region Events

    /// <summary>
    /// Raised after the pair has been written to Target, or without a write when Target is null.
    /// </summary>
    public delegate void ValueChangedHandler();
    public event ValueChangedHandler ValueChanged;

    public event IEditorControl.ChangedHandler Changed;
    /// <summary>
    /// SetValue raises this on every call, even while IsRawValue is set, and
    /// EditablePopup_EditSuccess raises it again.
    /// </summary>
    public void RaiseChanged() {
        Changed?.Invoke(this);
    }

    /// <summary>
    /// Writes the pair back to the target through the property setter, as a Float2 or an Int2
    /// depending on ContentType.
    /// </summary>
    private void RaiseValueChanged() {
        if (Target != null) {
            switch (ContentType) {
                case SliderType.Percent:
                case SliderType.Range:
                case SliderType.float2:
                    Property.SetValue(Target, new Float2(XValue, YValue));
                    break;
                case SliderType.Int:
                case SliderType.IntRange:
                    // The int cast truncates toward zero. For example, 3.9 becomes 3 and -1.5
                    // becomes -1.
                    Property.SetValue(Target, new Int2((int)XValue, (int)YValue));
                    break;
            }
        }
        ValueChanged?.Invoke();
    }

    public event EventHandler RawMinValueChanged;

    protected virtual void OnRawMinValueChanged() {
        RawMinValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler RawMaxValueChanged;

    protected virtual void OnRawMaxValueChanged() {
        RawMaxValueChanged?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Thumb delta control

    /// <summary>
    /// Both sliders share this handler. Each call reads both slider values, so the pair always
    /// mirrors the sliders, then passes it to SetValue for clamping.
    /// </summary>
    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
        if (Property != null) {
            // Int2 properties are rounded to whole numbers.
            double xProp = Property.PropertyType == typeof(Int2) ? Math.Round(_sliderA.Value) : (float)_sliderA.Value;
            double yProp = Property.PropertyType == typeof(Int2) ? Math.Round(_sliderB.Value) : (float)_sliderB.Value;
            SetValue((float)xProp, (float)yProp);
        } else {
            SetValue((float)_sliderA.Value, (float)_sliderB.Value);
        }
    }

    /// <summary>
    /// Whichever slider loads, both thumbs are looked up. The drag limits are attached only if both
    /// are found.
    /// </summary>
    private void SliderALoaded(object sender, RoutedEventArgs e) {
        _thumbA = _sliderA.Template.FindName("thumb", _sliderA) as Thumb;
        _thumbB = _sliderB.Template.FindName("thumb", _sliderB) as Thumb;

        if (_thumbA is not null && _thumbB is not null) {
            _thumbA.DragDelta += SliderADragDelta;
            _thumbB.DragDelta += SliderBDragDelta;
        }
    }

    private void SliderBLoaded(object sender, RoutedEventArgs e) {
        // We can now safely find the thumbs
        _thumbA = _sliderA.Template.FindName("thumb", _sliderA) as Thumb;
        _thumbB = _sliderB.Template.FindName("thumb", _sliderB) as Thumb;

        if (_thumbA is not null && _thumbB is not null) {
            _thumbA.DragDelta += SliderADragDelta;
            _thumbB.DragDelta += SliderBDragDelta;
        }
    }

    /// <summary>
    /// Stops thumb A from crossing thumb B. For example, if A is at 50 with width 10, B is at 62
    /// and the change is +8, then 68 exceeds 66, so A's Canvas.Left is set to 52 and the delta is
    /// marked handled.
    /// </summary>
    private void SliderADragDelta(object sender, DragDeltaEventArgs e) {
        if (_thumbA is not null && _thumbB is not null) {
            Point thumbAPosition = _thumbA.TransformToAncestor(this).Transform(new Point(0, 0));
            Point thumbBPosition = _thumbB.TransformToAncestor(this).Transform(new Point(0, 0));

            if (thumbAPosition.X + _thumbA.ActualWidth + e.HorizontalChange > thumbBPosition.X + gap2) {
                _thumbA.SetValue(Canvas.LeftProperty, thumbBPosition.X - _thumbA.ActualWidth);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Stops thumb B from crossing thumb A. For example, if A is at 50 with width 10 and B is at
    /// 70, a change of -15 gives 55, which is less than 56, so B's Canvas.Left is set to 60.
    /// </summary>
    private void SliderBDragDelta(object sender, DragDeltaEventArgs e) {
        if (_thumbA is not null && _thumbB is not null) {
            Point thumbAPosition = _thumbA.TransformToAncestor(this).Transform(new Point(0, 0));
            Point thumbBPosition = _thumbB.TransformToAncestor(this).Transform(new Point(0, 0));

            if ((thumbBPosition.X + e.HorizontalChange) < (thumbAPosition.X + _thumbA.ActualWidth - gap2)) {
                _thumbB.SetValue(Canvas.LeftProperty, thumbAPosition.X + _thumbA.ActualWidth);
                e.Handled = true;
            }
        }
    }

    #endregion

    #region UI Display

    /// <summary>
    /// Percent shows the value times 100; for example, 0.25 becomes "25.00", or "25.0000" when
    /// precise. Int types truncate. The number format follows the current culture, and an unlisted
    /// ContentType throws.
    /// </summary>
    private string FormattedString(float value, bool precise = false) {
        switch (ContentType) {
            case SliderType.Percent:
                return precise ? (value * 100).ToString("F4") : (value * 100).ToString("F2");
            case SliderType.Range:
            case SliderType.float2:
                return precise ? $"{value:F4}" : $"{value:F2}";
            case SliderType.IntRange:
            case SliderType.Int:
                return ((int)value).ToString();
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Returns the unit suffix. For IntRange it also sets a right margin of 4 on the format text,
    /// and that margin is not reset when another type is shown later.
    /// </summary>
    private string DisplayFormatString() {
        switch (ContentType) {
            case SliderType.Percent:
                return "%";
            case SliderType.Range:
            case SliderType.float2:
                return string.Empty;
            case SliderType.IntRange:
                _displayFormat.Margin = new Thickness(0, 0, 4, 0);
                return "°";
            case SliderType.Int:
                return string.Empty;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// The sequence is write back, raise ValueChanged, then redraw. IsRawValue stays set during the
    /// redraw, so the slider changes it causes reach SetValue without reassigning XValue or YValue.
    /// </summary>
    private void SliderY_RawMinValueChanged(object sender, EventArgs e) {
        IsRawValue = true;
        RaiseValueChanged();
        UpdateUIElements();
        IsRawValue = false;
    }

    private void SliderY_RawMaxValueChanged(object sender, EventArgs e) {
        IsRawValue = true;
        RaiseValueChanged();
        UpdateUIElements();
        IsRawValue = false;
    }

    /// <summary>
    /// Maps the slider value to a pixel offset inside the slider's margins. For example, with range
    /// 0 to 10, value 5, width 220 and margins 10/10, the fillable width is 200 and the result is
    /// 10 + 0.5 × 200 = 110. The fraction is clamped to 0..1.
    /// </summary>
    private static double GetSliderPosition(Slider slider) {
        // Use the slider's margin if issues arise where value size is not available
        double range = slider.Maximum - slider.Minimum;
        if (range <= 0 || !double.IsFinite(range) || !double.IsFinite(slider.Value) || !double.IsFinite(slider.ActualWidth)) {
            return slider.Margin.Left;
        }

        double fillableWidth = Math.Max(0, slider.ActualWidth - slider.Margin.Left - slider.Margin.Right);
        double fraction = Math.Clamp((slider.Value - slider.Minimum) / range, 0, 1);
        return slider.Margin.Left + (fraction * fillableWidth);
    }

    /// <summary>
    /// Pushes XValue and YValue into the sliders, refreshes the labels and tooltips, and sizes the
    /// track between the thumbs.
    /// </summary>
    public void UpdateUIElements() {
        if (_valueDisplay == null) {
            return; // Not yet loaded. UpdateUIElements will be called after Loaded
        }

        if (_sliderA.Value != XValue) {
            _sliderA.Value = XValue;
        }
        if (_sliderB.Value != YValue) {
            _sliderB.Value = YValue;
        }

        // This cross-check keeps B at or above XValue and A at or below YValue, so the sliders
        // never show a crossed pair.
        if (_sliderB.Value < XValue) {
            _sliderB.Value = XValue;
        }

        if (_sliderA.Value > YValue) {
            _sliderA.Value = YValue;
        }

        // The PreciseValue user option chooses between 4 and 2 decimals for labels and tooltips.
        _valueDisplay.Text = FormattedString(XValue, User.Options.Nodes.PreciseValue);
        _valueMaxDisplay.Text = FormattedString(YValue, User.Options.Nodes.PreciseValue);

        _displayFormat.Text = DisplayFormatString();

        _valueDisplay.ToolTip = FormattedString(XValue, User.Options.Nodes.PreciseValue);
        _valueMaxDisplay.ToolTip = FormattedString(YValue, User.Options.Nodes.PreciseValue);

        // This computes position as (Value - Minimum) / (Maximum - Minimum). If Maximum equals
        // Minimum the result can be NaN, and the check below then falls back to gap.
        double thumbAPosition = _sliderA.Margin.Left + ((_sliderA.Value - _sliderA.Minimum) / (_sliderA.Maximum - _sliderA.Minimum)) * (_sliderA.ActualWidth - _sliderA.Margin.Left - _sliderA.Margin.Right);
        double thumbBPosition = _sliderB.Margin.Left + ((_sliderB.Value - _sliderB.Minimum) / (_sliderB.Maximum - _sliderB.Minimum)) * (_sliderB.ActualWidth - _sliderB.Margin.Left - _sliderB.Margin.Right);
        // For example, with thumbAPosition 40 and thumbBPosition 140, startX is 42, width is 96,
        // the track width is 92 and its left margin is 46.
        double startX = thumbAPosition + gap;
        // double.Equals treats NaN as equal to NaN, so this test works where == would always be
        // false.
        if (startX.Equals(double.NaN)) {
            startX = gap;
        }

        double width = thumbBPosition - startX - gap;
        _rangeTrack.Width = Math.Max(0, width - gap2);
        _rangeTrack.Margin = new Thickness(startX + 4, 4, 4, 4);

    }

    #endregion

    #region Values

    /// <summary>
    /// This overload differs from DependencyObject.SetValue by its parameter types. Each end is
    /// clamped to Min..Max independently; for example, with Min 0 and Max 1, the pair (-0.2, 1.5)
    /// becomes (0, 1). The order of X against Y is not enforced here.
    /// </summary>
    private void SetValue(float minValue, float maxValue) {
        if (!IsRawValue) {
            XValue = MathF.Max(Min, MathF.Min(minValue, Max));
            YValue = MathF.Max(Min, MathF.Min(maxValue, Max));
        }
        RaiseChanged();
    }

    /// <summary>
    /// The defaults are clamped like any other input.
    /// </summary>
    public void SetDefault() {
        SetValue(DefaultValue.X, DefaultValue.Y);
    }

    /// <summary>
    /// Going through SetValue means a target value outside Min..Max is clamped. If that changes
    /// XValue or YValue while the raw-change handlers are attached, the clamped pair is written
    /// back to Target.
    /// </summary>
    public void RefreshFromTarget() {
        // Int2-backed properties are read as Int2; any other type goes through the Float2 cast.
        var raw = Property.GetValue(Target);
        if (raw is Int2 i) {
            SetValue(i.X, i.Y);
            return;
        }
        var v = (Float2)raw;
        SetValue(v.X, v.Y);
    }

    #endregion

}
