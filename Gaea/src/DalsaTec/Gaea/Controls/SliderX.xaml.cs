/*
 * Code-behind for a slider editor that keeps a float Value with Min, Max and DefaultValue, and
 * drives an inner _slider linearly or, when Curve is nonzero, through an exponential mapping onto
 * 0..1. Edits come from three places: dragging (Slider_ValueChanged), nudge commands, and
 * expressions typed into a popup. Each path calls SetValue, then UpdateUIElements(true), then
 * RaiseChanged. Two flags keep updates from looping. _suppressSliderValueChanged stops _slider's
 * own event while code moves the thumb, and _suppressValueChanged silences RawValueChanged during
 * SetValueSilently. SetupControl must run before use to configure range, ticks, handlers and
 * popups, and Detach removes those subscriptions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

public partial class SliderX
{
    /// <summary>
    /// Set by SetValue; when true, UpdateUIElements drops the slider's opacity to 0.1.
    /// </summary>
    public static readonly DependencyProperty IsValueBeyondRangeProperty =
        DependencyProperty.Register(nameof(IsValueBeyondRange), typeof(bool), typeof(SliderX), new PropertyMetadata(false));

    public static readonly DependencyProperty DisplayNameProperty =
        DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(SliderX), new PropertyMetadata(null));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(float), typeof(SliderX),
            new PropertyMetadata(0.0f, OnValueChanged));

    public static readonly DependencyProperty MinProperty =
        DependencyProperty.Register(nameof(Min), typeof(float), typeof(SliderX), new PropertyMetadata(0.0f));

    public static readonly DependencyProperty MaxProperty =
        DependencyProperty.Register(nameof(Max), typeof(float), typeof(SliderX), new PropertyMetadata(0.0f));

    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.Register(nameof(DefaultValue), typeof(float), typeof(SliderX), new PropertyMetadata(0.0f));

    public event EventHandler? RawValueChanged;

    protected virtual void OnRawValueChanged() => RawValueChanged?.Invoke(this, EventArgs.Empty);

    public bool IsValueBeyondRange
    {
        get => (bool)GetValue(IsValueBeyondRangeProperty);
        set => SetValue(IsValueBeyondRangeProperty, value);
    }

    public string? DisplayName
    {
        get => (string?)GetValue(DisplayNameProperty);
        set => SetValue(DisplayNameProperty, value);
    }

    public float Value
    {
        get => (float)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (SliderX)d;
        var oldValue = (float)e.OldValue;
        var newValue = (float)e.NewValue;

        // Changes of 0.00001 or less are ignored. SetValueSilently stores the value without
        // raising RawValueChanged.
        if (Math.Abs(oldValue - newValue) > 0.00001f && !control._suppressValueChanged)
        {
            control.OnRawValueChanged();
        }
    }

    public float Min
    {
        get => (float)GetValue(MinProperty);
        set => SetValue(MinProperty, value);
    }

    public float Max
    {
        get => (float)GetValue(MaxProperty);
        set => SetValue(MaxProperty, value);
    }

    public float DefaultValue
    {
        get => (float)GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    /// <summary>
    /// A nonzero Curve makes SetupControl use a 0..1 slider range with To01/From01 conversions and
    /// logarithmic ticks.
    /// </summary>
    public float Curve { get; set; }
    public string? Expression { get; set; }
    public TickType TickType { get; set; }
    public bool AllowValuesBeyondRange { get; set; }
    public SliderType ContentType { get; set; } = SliderType.Float;
    private bool _suppressValueChanged;
    private readonly EditablePopup editablePopup = new(null);
    private readonly NudgePopup nudgePopup = new();
    public bool NeedSetup = true;

    public SliderX()
    {
        InitializeComponent();
    }

    /// <summary>
    /// While true, Slider_ValueChanged returns at once, so code that writes _slider.Value does not
    /// feed back into Value.
    /// </summary>
    private bool _suppressSliderValueChanged; // Flag to suppress Slider_ValueChanged
    private bool _terrainMarksSubscribed;

    private void NudgePopup_Opened(object? sender, EventArgs e)
    {
        WPF.Hide(_displayName);
    }

    private void NudgePopup_Closed(object? sender, EventArgs e)
    {
        WPF.Visible(_displayName);
    }

    private void NudgePopup_CommandClicked(object? sender, NudgeCommand command)
    {
        // A step is a tenth of the range. With Min 0 and Max 50, Down10 subtracts 5 and Down1
        // subtracts 0.5.
        var step = (Max - Min) / 10;

        var value = command switch
        {
            NudgeCommand.Half => Value / 2,
            NudgeCommand.Double => Value * 2,
            NudgeCommand.Min => Min,
            NudgeCommand.Down10 => Value - step,
            NudgeCommand.Down1 => Value - (step / 10),
            NudgeCommand.Default => DefaultValue,
            NudgeCommand.Up1 => Value + (step / 10),
            NudgeCommand.Up10 => Value + step,
            NudgeCommand.Max => Max,
            _ => Value
        };

        // SetValue clamps, so Double on 30 with Max 50 yields 50.
        SetValue(value);
        // Refreshes the open nudge popup's text with the clamped result.
        nudgePopup.textBox.Text = FormattedString(Value, true);
        UpdateUIElements(true);
        // Raise Changed event to notify about property change
        RaiseChanged();
    }

    private void EditablePopup_EditSuccess(object? sender, string text)
    {
        var value = ExpressionEvaluator.TryCalculate(text);
        // An expression that cannot be evaluated leaves Value untouched and raises no Changed.
        if (value is null)
            return;

        // Percent sliders take typed input in percent, so "25" stores 0.25. Clamping is off, so
        // typed values may leave Min..Max and set IsValueBeyondRange.
        SetValue(ContentType == SliderType.Percent ? value.Value / 100 : value.Value, false);
        UpdateUIElements(true);
        // Raise Changed event to notify about property change
        RaiseChanged();
    }

    private void SliderX_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(this);
        var controlWidth = ActualWidth;
        var textblockWidth = _valueDisplay.ActualWidth;
        var height = ActualHeight;
        // Clicks over the value text on the right open the text editor; the rest of the control
        // opens the nudge popup. With width 200, text width 40 and height 20, the threshold is X
        // >= 162.
        if (position.X >= controlWidth - textblockWidth + height * 0.1f)
        {
            editablePopup.ShowPopup(FormattedString(Value, true));
        }
        else
        {
            nudgePopup.Width = ActualWidth * User.Options.UiScale;
            nudgePopup.ShowPopup(FormattedString(Value, true));
        }
    }

        
    public void SetupControl(bool force = false)
    {
        if (!NeedSetup && !force)
            return;
            
        // A nonzero Curve overrides whatever TickType was set.
        if (Curve != 0.0f)
        {
            TickType = TickType.Logarithmic;
        }

        // Configure ticks
        ConfigureTicks();

        // Use _suppressSliderValueChanged to prevent the ValueChanged event handler from triggering
        var originalSuppress = _suppressSliderValueChanged;
        // Changing Minimum or Maximum can coerce _slider.Value and raise ValueChanged, which would
        // otherwise write a coerced value back into Value. The previous flag is restored
        // afterwards.
        _suppressSliderValueChanged = true;

        try
        {
            // With a curve the slider works in normalized units and To01/From01 convert to and
            // from Value.
            _slider.Minimum = Curve != 0.0f ? 0 : Min;
            _slider.Maximum = Curve != 0.0f ? 1 : Max;
            UpdateUIElements();
        }
        finally
        {
            _suppressSliderValueChanged = originalSuppress;
        }

        // if tag set to modifier
        if (Tag?.ToString() == "modifier")
        {
            border.RadiusX = 2;
            border.RadiusY = 2;
            border.StrokeThickness = 0;
            _slider.Tag = "modifier";
        }

        // Attach event handlers
        AttachEvents();

        // Configure popups
        ConfigurePopups();
        // Brushes are copied once; a later BorderBrush change shows only after SetupControl(true).
        _slider.Background = BorderBrush;
        _displayName.Foreground = BorderBrush;
        _valueDisplay.Foreground = BorderBrush;
        NeedSetup = false;
    }

    /// <summary>
    /// Configures slider ticks based on the TickType and other properties.
    /// </summary>
    private void ConfigureTicks()
    {
        switch (TickType)
        {
            case TickType.Logarithmic:
                // Takes the first element of the result as the tick positions.
                var ticks = TicksPlacement.Ticks(Min, Max, Curve, 50).Item1;
                _slider.Ticks = new DoubleCollection(ticks);
                _slider.TickPlacement = TickPlacement.BottomRight;
                break;
            case TickType.TerrainMarks:
                SubscribeTerrainMarks();
                SetupTerrainMarks();
                break;
            case TickType.Radian:
                _slider.TickFrequency = 0;
                _slider.Ticks = new DoubleCollection([0, 90, 180, 270]);
                _slider.TickPlacement = TickPlacement.BottomRight;
                break;
            case TickType.Psg:
                _slider.TickFrequency = 0;
                _slider.Ticks = new DoubleCollection([0, 30, 45, 60, 90]);
                _slider.TickPlacement = TickPlacement.BottomRight;
                break;
            case TickType.None:
            default:
                ConfigureDefaultTicks();
                break;
        }
    }

    private void ConfigureDefaultTicks()
    {
        // Only Integer sliders get unit steps and permanent snapping.
        if (ContentType != SliderType.Integer)
            return;

        _slider.SmallChange = 1;
        _slider.LargeChange = 1;
        _slider.IsSnapToTickEnabled = true;

        _slider.TickFrequency = 1;
        if (!User.Options.Nodes.ShowTicks)
            return;

        // Tick marks are drawn only when Max is below 100. Snapping at frequency 1 still applies
        // either way.
        _slider.TickPlacement = Max < 100 ? TickPlacement.BottomRight : TickPlacement.None;
    }

    private void AttachEvents()
    {
        // Detach existing events
        _slider.ValueChanged -= Slider_ValueChanged;
        // Removing before adding keeps each handler attached once when SetupControl is forced
        // again.
        _slider.MouseLeftButtonDown -= _Slider_MouseLeftButtonDown;
        _slider.MouseLeftButtonUp -= _Slider_MouseLeftButtonUp;
        MouseRightButtonUp -= SliderX_MouseRightButtonUp;

        // Attach events
        _slider.ValueChanged += Slider_ValueChanged;
        _slider.MouseLeftButtonDown += _Slider_MouseLeftButtonDown;
        _slider.MouseLeftButtonUp += _Slider_MouseLeftButtonUp;
        MouseRightButtonUp += SliderX_MouseRightButtonUp;
    }

    /// <summary>
    /// Configures the Editable and Nudge popups.
    /// </summary>
    private void ConfigurePopups()
    {
        // **Editable Popup Configuration**
        editablePopup.PlacementTarget = _valueDisplay;
        editablePopup.Placement = PlacementMode.RelativePoint;
        editablePopup.HorizontalOffset = -8;
        editablePopup.VerticalOffset = -8;
        editablePopup.MinWidth = 64;
        editablePopup.Width = _valueDisplay.Width + 16;
        editablePopup.TextBox.FontFamily = (FontFamily)FindResource("Font-Monospace");
        editablePopup.TextBox.FontSize = 16;

        // Detach and attach EditSuccess event
        editablePopup.EditSuccess -= EditablePopup_EditSuccess;
        editablePopup.EditSuccess += EditablePopup_EditSuccess;

        // **Nudge Popup Configuration**
        nudgePopup.PlacementTarget = _slider;
        nudgePopup.Placement = PlacementMode.RelativePoint;
        nudgePopup.HorizontalOffset = -2;
        nudgePopup.VerticalOffset = -4;
        nudgePopup.MinWidth = 96;
        nudgePopup.Brush = BorderBrush;
        nudgePopup.Generate();

        // Detach existing events
        nudgePopup.EditSuccess -= EditablePopup_EditSuccess;
        nudgePopup.CommandClicked -= NudgePopup_CommandClicked;
        nudgePopup.Opened -= NudgePopup_Opened;
        nudgePopup.Closed -= NudgePopup_Closed;

        // Attach events
        nudgePopup.EditSuccess += EditablePopup_EditSuccess;
        nudgePopup.CommandClicked += NudgePopup_CommandClicked;
        nudgePopup.Opened += NudgePopup_Opened;
        nudgePopup.Closed += NudgePopup_Closed;
    }

    /// <summary>
    /// Subscribes to terrain marks if TickType is TerrainMarks.
    /// </summary>
    private void SubscribeTerrainMarks()
    {
        // Guards the event reached through the BuildContext type; Detach removes the subscription
        // and resets this flag.
        if (_terrainMarksSubscribed) return;

        BuildContext.BuildFinishedNode += Build_BuildFinished;
        _terrainMarksSubscribed = true;
    }

    /// <summary>
    /// Event handler for terrain marks updates.
    /// </summary>
    private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
    {
        // Queues the tick refresh on this control's dispatcher at Render priority, so it runs on
        // the UI thread whatever thread raises the event.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, SetupTerrainMarks);
    }

    /// <summary>
    /// Places ticks at the current terrain range.
    /// </summary>
    private void SetupTerrainMarks()
    {
        var range = B.GetTerrainRange();
        _slider.TickFrequency = 0;
        // Marks only the two ends of the terrain range.
        _slider.Ticks = new DoubleCollection { range.X, range.Y };
        _slider.TickPlacement = TickPlacement.BottomRight;
    }

    public void Detach()
    {
        // Detach all events
        _slider.ValueChanged -= Slider_ValueChanged;
        _slider.MouseLeftButtonDown -= _Slider_MouseLeftButtonDown;
        _slider.MouseLeftButtonUp -= _Slider_MouseLeftButtonUp;
        MouseRightButtonUp -= SliderX_MouseRightButtonUp;

        // Popup events
        editablePopup.EditSuccess -= EditablePopup_EditSuccess;
        nudgePopup.EditSuccess -= EditablePopup_EditSuccess;
        nudgePopup.CommandClicked -= NudgePopup_CommandClicked;
        nudgePopup.Opened -= NudgePopup_Opened;
        nudgePopup.Closed -= NudgePopup_Closed;

        // Terrain marks
        if (_terrainMarksSubscribed)
        {
            BuildContext.BuildFinishedNode -= Build_BuildFinished;
            _terrainMarksSubscribed = false;
        }
    }
    

    private void _Slider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ContentType == SliderType.Integer)
            return;

        // For non-integer sliders, snapping lasts only for a drag that began with Shift held, and
        // is turned off again on release.
        _slider.IsSnapToTickEnabled = false;
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSliderValueChanged)
            return;

        // Integer sliders round the mapped value, so 3.6 becomes 4.
        var sliderValue = ContentType == SliderType.Integer
            ? Math.Round(From01((float)_slider.Value))
            : From01((float)_slider.Value);

        // Integer sliders round the resulting value because snapping alone can still leave fractional
        // values.
        SetValue((float)sliderValue);
        UpdateUIElements(true);
        // Raise Changed event to notify about property change
        RaiseChanged();
    }


    private void _Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ContentType == SliderType.Integer)
            return;

        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
            _slider.IsSnapToTickEnabled = true;
        }
    }

    /// <summary>
    /// Updates the UI elements based on the current Value and Min/Max.
    /// </summary>
    /// <param name="noEvents"></param>
    internal void UpdateUIElements(bool noEvents = false)
    {
        // The previous flag is saved and restored in finally, so a call made while SetupControl is
        // already suppressing does not re-enable the event early.
        var originalSuppress = _suppressSliderValueChanged;

        if (noEvents)
        {
            _suppressSliderValueChanged = true;
        }

        try
        {
            // Value can sit outside the range after a typed edit. The thumb is clamped while the
            // text shows the real value: Min 0, Max 1 and Value 1.5 put the thumb at the end and
            // show "1.50".
            var clampedValue = Math.Clamp(Value, Min, Max);
            var sliderValue = To01(clampedValue);

            // Skipping near-identical values avoids a write to _slider.Value and a ValueChanged
            // event caused by float rounding.
            if (Math.Abs(_slider.Value - sliderValue) > 0.00001)
            {
                _slider.Value = sliderValue;
            }

            // Update text display
            _valueDisplay.Text = FormattedString(Value, User.Options.Nodes.PreciseValue);
        }
        finally
        {
            _suppressSliderValueChanged = originalSuppress;
        }

        // Update opacity based on whether the value is beyond range
        _slider.Opacity = IsValueBeyondRange ? 0.1 : 1.0;
    }

    /// <summary>
    /// Sets the Value and updates IsValueBeyondRange accordingly.
    /// </summary>
    internal void SetValue(float value, bool clamp = true)
    {
        Value = clamp ? Math.Clamp(value, Min, Max) : value;
        // This can only be true when clamp is false.
        IsValueBeyondRange = (Value > Max || Value < Min);
    }

    internal void SetValueSilently(float value)
    {
        var originalSuppress = _suppressValueChanged;
        _suppressValueChanged = true;
        
        try
        {
            SetValue(value);
        }
        finally
        {
            _suppressValueChanged = originalSuppress;
        }
    }

    public void SetDefault()
    {
        // Clamps the default into range and may raise RawValueChanged, but not Changed.
        SetValue(DefaultValue);
    }

    private float ExpValue(float value)
    {
        if (Curve != 0)
        {
            // Maps a normalized t through (e^(t*c) - 1) / (e^c - 1). With Curve 2 and t 0.5: 1.718
            // / 6.389 ≈ 0.269, which with Min 0 and Max 10 gives 2.69.
            value = (MathF.Exp(value * Curve) - 1) / (MathF.Exp(Curve) - 1);
        }

        return Min + (value * (Max - Min));
    }

    private float LogValue(float value)
    {
        // A zero-width range returns 0 instead of dividing by zero.
        if (Math.Abs(Max - Min) < 0.00001f)
            return 0;

        value = (value - Min) / (Max - Min);
        // This is the inverse of ExpValue: 2.69 normalizes to 0.269, and ln(0.269 * 6.389 + 1) / 2
        // = ln(2.718) / 2 ≈ 0.5.
        return Curve != 0 ? MathF.Log((value * (MathF.Exp(Curve) - 1)) + 1) / Curve : value;
    }

    // Custom To01 and From01 methods
    private float To01(float value)
    {
        // With Curve 0 both conversions are the identity, because the slider then spans Min..Max
        // directly.
        return Curve != 0 ? LogValue(value) : value;
    }

    private float From01(float value)
    {
        return Curve != 0 ? ExpValue(value) : value;
    }

    private string FormattedString(float value, bool precise = false)
    {
        // Percent shows value * 100, so 0.25 becomes "25.00" or "25.0000". Integer and Angle
        // truncate by cast, so 2.9 shows "2". Any other ContentType throws.
        return ContentType switch
        {
            SliderType.Percent => precise ? (value * 100).ToString("F4") : (value * 100).ToString("F2"),
            SliderType.Float or SliderType.ScaledDecay => precise ? $"{value:F4}" : $"{value:F2}",
            SliderType.Integer or SliderType.Angle => ((int)value).ToString(),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    private string DisplayFormatString()
    {
        return ContentType switch
        {
            SliderType.Percent => "%",
            SliderType.Float or SliderType.Integer or SliderType.ScaledDecay => string.Empty,
            SliderType.Angle => _setDisplayFormatMargin(),
            _ => throw new ArgumentOutOfRangeException()
        };

        string _setDisplayFormatMargin()
        {
            // Selecting Angle also sets a right margin on _displayFormat as a side effect.
            _displayFormat.Margin = new Thickness(0, 0, 4, 0);
            return "°";
        }
    }

    public event IEditorControl.ChangedHandler? Changed;
    /// <summary>
    /// Only the three user edit paths call this; SetValue on its own does not.
    /// </summary>
    public void RaiseChanged() => Changed?.Invoke(this);
}
