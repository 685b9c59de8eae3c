/*
 * Code-behind of a WPF user control that exposes a label, a lower and an upper value, a range, a
 * step, a number format and a read-only flag. All of them are dependency properties, so XAML can
 * bind, style and animate them. The visuals live in the XAML that the constructor loads. The
 * control's own code does no range or step checking; these values only act through whatever the
 * XAML binds to them.
 */
using System.Windows;

namespace DalsaTec.Gaea.Controls;

public partial class QParamY
{
    
#region statics    

    /// <summary>
    /// Until a label is set, the text "Label" is the default value.
    /// </summary>
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof  (QParamY), new PropertyMetadata("Label"));
    /// <summary>
    /// LowerValue and UpperValue are typed object and default to the doubles 0 and 1. They bind
    /// two-way by default, so edits flow back to the source without Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty LowerValueProperty = DependencyProperty.Register("LowerValue", typeof(object), typeof(QParamY), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty UpperValueProperty = DependencyProperty.Register("UpperValue", typeof(object), typeof(QParamY), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    /// <summary>
    /// The infinite defaults for Minimum and Maximum leave the range unbounded until the caller
    /// sets them.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(QParamY), new PropertyMetadata(double.NegativeInfinity));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(QParamY), new PropertyMetadata(double.PositiveInfinity));
    /// <summary>
    /// Step defaults to 0.0.
    /// </summary>
    public static readonly DependencyProperty StepProperty = DependencyProperty.Register("Step", typeof(double), typeof(QParamY), new PropertyMetadata(0.0d));
    /// <summary>
    /// Read as a .NET custom numeric format, "0.00" shows two decimals, so 3.14159 becomes "3.14".
    /// </summary>
    public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(string), typeof(QParamY), new PropertyMetadata("0.00"));
    public static readonly DependencyProperty FillNumbersProperty = DependencyProperty.Register("FillNumbers", typeof(bool), typeof(QParamY), new PropertyMetadata(true));
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(QParamY), new PropertyMetadata(false));
    
#endregion statics

#region Construction

    public QParamY()
    {
        // The named XAML parts exist only after this call.
        InitializeComponent();
    }
    
#endregion Construction

#region props
    public string Label
    {
        get { return (string)GetValue(LabelProperty); }
        set { SetValue(LabelProperty, value); }
    }
    public object LowerValue
    {
        // The value is returned as stored, with no conversion, so callers get whatever type the
        // binding supplied.
        get { return GetValue(LowerValueProperty); }
        set { SetValue(LowerValueProperty, value); }
    }
    public object UpperValue
    {
        get { return GetValue(UpperValueProperty); }
        set { SetValue(UpperValueProperty, value); }
    }
    public double Minimum
    {
        // The direct cast is safe because the property is registered as double, which WPF enforces
        // on SetValue.
        get { return (double)GetValue(MinimumProperty); }
        set { SetValue(MinimumProperty, value); }
    }
    public double Maximum
    {
        get { return (double)GetValue(MaximumProperty); }
        set { SetValue(MaximumProperty, value); }
    }
    public double Step
    {
        get { return (double)GetValue(StepProperty); }
        set { SetValue(StepProperty, value); }
    }
    public string Format
    {
        get { return (string)GetValue(FormatProperty); }
        set { SetValue(FormatProperty, value); }
    }
    public bool FillNumbers
    {
        get { return (bool)GetValue(FillNumbersProperty); }
        set { SetValue(FillNumbersProperty, value); }
    }
    public bool IsReadOnly
    {
        get { return (bool)GetValue(IsReadOnlyProperty); }
        set { SetValue(IsReadOnlyProperty, value); }
    }
#endregion props
}
