using DalsaTec.Themes;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Controls;
using Gaea.UI.Models;
using Gaea.Engine.Models;

namespace DalsaTec.Gaea.UI.Editor;

/// <summary>
/// Interaction logic for SliderX.xaml
/// </summary>
public partial class SliderX : UserControl, IComponentConnector
{
    #region Events

    public event EventHandler RawValueChanged;

    protected virtual void OnRawValueChanged()
    {
        if (RawValueChanged is null)
            return;

        RawValueChanged(this, EventArgs.Empty);
    }
    #endregion

    #region Properties

    public static readonly DependencyProperty DisplayNameProperty = DependencyProperty.Register("DisplayName", typeof(string), typeof(SliderX));

    public string DisplayName
    {
        get { return (string)GetValue(DisplayNameProperty); }
        set { SetValue(DisplayNameProperty, value); }
    }

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(float), typeof(SliderX), 
        new PropertyMetadata(0.0f, OnValueChanged));
    private float _value = 0;

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sender = d as SliderX;

        var newValue = (float)e.NewValue;

        if (Math.Abs((float)e.OldValue - newValue) > 0.0001f)
        {
            sender._value = newValue;
            sender.OnRawValueChanged();
        }
    }

    public float Value
    {
        get { return (float)GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }
    }

    public static readonly DependencyProperty MinProperty = DependencyProperty.Register("Min", typeof(float), typeof(SliderX), new PropertyMetadata(0.0f));

    public float Min
    {
        get { return (float)GetValue(MinProperty); }
        set { SetValue(MinProperty, value); }
    }

    public static readonly DependencyProperty MaxProperty = DependencyProperty.Register("Max", typeof(float), typeof(SliderX), new PropertyMetadata(0.0f));

    public float Max
    {
        get { return (float)GetValue(MaxProperty); }
        set { SetValue(MaxProperty, value); }
    }

    #region Default Value that can be reset.

    public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("DefaultValue", typeof(float), typeof(SliderX), new PropertyMetadata(0.0f));

    public float DefaultValue
    {
        get { return (float)GetValue(DefaultValueProperty); }
        set { SetValue(DefaultValueProperty, value); }
    }

    public static readonly DependencyProperty IsDefaultValueProperty = DependencyProperty.Register("IsDefaultValue", typeof(bool), typeof(SliderX), 
        new PropertyMetadata(false, OnIsDefaultValueChanged));

    public bool IsDefaultValue
    {
        get { return (bool)GetValue(IsDefaultValueProperty); }
        set { SetValue(IsDefaultValueProperty, value); }
    }

    private static void OnIsDefaultValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var sender = d as SliderX;
        if (sender is not null)
            sender.AnimateSlider((bool)e.NewValue);
    }

    private void AnimateSlider(bool isDefault)
    {
        if (_slider is null)
            return;

        var to = isDefault ? 0.6 : 1.0;
        var time = isDefault ? 2 : 1;

        var da = new DoubleAnimation(to, new Duration(TimeSpan.FromSeconds(time)));

        _slider.BeginAnimation(OpacityProperty, da);
    }

    #endregion

    public TickType TickType { get; set; }

    public float Curve
    {
        get; set;
    }

    public string Expression
    {
        get;
        set;
    } = null;

    public SliderType ContentType
    {
        get;
        set;
    } = SliderType.Decimal;

    #endregion

    #region Fields

    private EditablePopup editablePopup = new(null);
    private NudgePopup nudgePopup = new();

    public bool NeedSetup = true;

    #endregion

    public SliderX()
    {
        InitializeComponent();
    }

    #region Nudge Popup Handling

    private void NudgePopup_Opened(object sender, EventArgs e)
    {
        this._displayName.Hide();
    }

    private void NudgePopup_Closed(object sender, EventArgs e)
    {
        this._displayName.Visible();
    }

    private void NudgePopup_CommandClicked(object sender, NudgeCommand command)
    {
        var step = ((Max - Min) / 6.0f);
        var newValue = command switch
        {
            NudgeCommand.Half => MathF.Max(Min, Math.Min(Max, Value / 2)),
            NudgeCommand.Double => Value * 2.0f,
            NudgeCommand.Min => Min,
            NudgeCommand.Down10 => Value - step,
            NudgeCommand.Down1 => Value - step / 6.0f,
            NudgeCommand.Default => DefaultValue,
            NudgeCommand.Up1 => Value + step / 6.0f,
            NudgeCommand.Up10 => Value + step,
            NudgeCommand.Max => Max,
            _ => Value,
        };

        SetValue(newValue);

        this._valueDisplay.Text = FormattedString(Value, User.Options.PreciseValue);

        this.UpdateUIElements();

        nudgePopup.TextBox.SelectAll(FormattedString(Value, true));
    }

    #endregion

    #region Value Editable Popup Handling

    private void EditablePopup_EditSuccess(object sender, string text)
    {
        var result = text.ParseFloat();

        if (result.HasValue)
        {
            SetValue(result.Value);

            this._valueDisplay.Text = FormattedString(Value, User.Options.PreciseValue);

            this.UpdateUIElements();

            this.RaiseChanged();
        }
    }

    #endregion

    private void SliderX_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var position = e.GetPosition(this);

        if ((position.X < (this.ActualWidth - this._valueDisplay.ActualWidth + this.Width * 0.99f)))
            nudgePopup.ShowPopup(FormattedString(Value, User.Options.PreciseValue));
        else
            editablePopup.ShowPopup(FormattedString(Value, User.Options.PreciseValue));

        nudgePopup.Width = this.ActualWidth * User.Options.UiScale;
    }

    public void Detach()
    {
        if (NeedSetup)
            return;
        _slider.ValueChanged -= Slider_ValueChanged;
        _slider.MouseLeftButtonUp -= _Slider_MouseLeftButtonUp;
        _slider.MouseLeftButtonDown -= _Slider_MouseLeftButtonDown;
    }

    private void SetupTerrainMarks()
    {
        Float2 terrainRange = B.GetTerrainRange();

        _slider.Ticks = new DoubleCollection()
        {
            terrainRange.X,
            terrainRange.Y
        };
        _slider.TickFrequency = 1;
        _slider.TickPlacement = TickPlacement.BottomRight;
    }

    private void SetupTicks()
    {
    }

    /// <summary>
    /// This will set Value when received from an external source.
    /// </summary>
    /// <param name="value"></param>
    internal void SetValue(float value)
    {
        Value = MathF.Max(Min, MathF.Min(value, Max));
    }

    /// <summary>
    /// Set Value to DefaultValue.
    /// </summary>
    public void SetDefault()
    {
        SetValue(DefaultValue);
    }

    #region Events

    private void _Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if ((ContentType == SliderType.IntAsFloat) || (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
            return;

        _slider.BeginDrag(true);
    }

    private void _Slider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ContentType == SliderType.IntAsFloat)
            return;

        _slider.EndDrag(false);
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        var value = ContentType == SliderType.IntAsFloat ? Math.Round(From01((float)_slider.Value)) : From01((float)_slider.Value);

        SetValue((float)value);

        UpdateUIElements(true);

        RaiseChanged();
    }

    internal void UpdateUIElements(bool noEvents = false)
    {
        if (noEvents)
            _slider.ValueChanged -= Slider_ValueChanged;

        if (_slider.Value != To01(Value))
            _slider.Value = To01(Value);

        if (noEvents)
            _slider.ValueChanged += Slider_ValueChanged;

        _valueDisplay.Text = FormattedString(Value, User.Options.PreciseValue);

        IsDefaultValue = MathF.Abs(Value - DefaultValue) < 0.0001f;
    }

    #endregion

    #region Funcs

    private float ExpValue(float value)
    {
        value = (Curve == 0) ? value : (MathF.Exp(value * Curve) - 1) / (MathF.Exp(Curve) - 1);
        return Min + value * (Max - Min);
    }

    private float LogValue(float value)
    {
        value = value - Min;
        value /= Max - Min;

        if (Curve != 0)
            return MathF.Log((value * (MathF.Exp(Curve) - 1) + 1)) / Curve;
        return value;
    }

    private float To01(float f)
    {
        if (Curve != 0)
            return LogValue(f);
        return f;
    }

    private float From01(float f)
    {
        if (Curve != 0)
            return ExpValue(f);
        return f;
    }

    #endregion

    private string FormattedString(float value, bool precise = false)
    {
        string valueText = ContentType switch
        {
            SliderType.PercentageAsFloat => precise ? (value * 100).ToString(".00000") : (value * 100).ToString(".000"),
            SliderType.Decimal or SliderType.WholeNumberPercent => precise ? value.ToString(".00000") : value.ToString(".000"),
            SliderType.Integer => ((int)value).ToString(),
            SliderType.IntAsFloat => ((int)value).ToString(),
            _ => throw new InvalidOperationException()
        };

        return valueText;
    }

    private string DisplayFormatString()
    {
        return ContentType switch
        {
            SliderType.PercentageAsFloat => "&lt;%&gt;",
            SliderType.Decimal or SliderType.WholeNumberPercent or SliderType.IntAsFloat => string.Empty,
            SliderType.Integer => ApplyFormatChanges(),
            _ => throw new InvalidOperationException()
        };

        string ApplyFormatChanges()
        {
            _displayFormat.Margin = new Thickness(3, 3, 42, 3);
            return "Int";
        }
    }

    [GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }
        _contentLoaded = true;
        Uri uri = new("/Gaea.Editor;V2.3.0.0;component/Controls/SliderX.xaml", UriKind.Relative);
        Application.LoadComponent(this, uri);
    }

    [GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
    internal Delegate _CreateDelegate(Type delegateType, string handler)
    {
        return Delegate.CreateDelegate(delegateType, this, handler);
    }

    [GeneratedCode("PresentationBuildTasks", "10.0.5.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                uc = (SliderX)target;
                break;
            case 2:
                border = (Rectangle)target;
                break;
            case 3:
                _slider = (SliderBase)target;
                break;
            case 4:
                _displayName = (TextBlock)target;
                break;
            case 5:
                _valueDisplay = (TextBlock)target;
                break;
            case 6:
                _displayFormat = (TextBlock)target;
                break;
            default:
                _contentLoaded = true;
                break;
        }
    }

    internal SliderX uc;

    internal Rectangle border;

    internal SliderBase _slider;

    internal TextBlock _displayName;

    internal TextBlock _valueDisplay;

    internal TextBlock _displayFormat;

    private bool _contentLoaded;

    #region Editor Interface

    private void OnSliderFloatCurveChanged(Node node, BuildResult result, BuildContext context)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(SetupTerrainMarks));
    }

    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
    #endregion
}
