/*
 * Provides a templated on/off switch that edits a bool property of Node through reflection.
 * OnApplyTemplate fetches the named template parts, loads the property's current value, and wires
 * up the inner ToggleButton and the mouse-up handler. Node and Property must therefore be set, as
 * the constructor does, before the template is applied. Clicks on the inner button, a mouse-up on
 * the control, and ToggleValue or SetChecked with fireEvent true all funnel into RaiseToggled.
 * That method syncs the inner button, writes the node property, and fires Toggled and then
 * Changed. Size changes set HasShrunk to one of three Shrunken steps.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;
using Type = System.Type;

namespace DalsaTec.Gaea.UI.Editor;

public class ToggleX : Control, IEditorControl
{
    private TextBlock _displayName;
    private TextBlock _separator;
    private ToggleButton _toggleButton;

    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(ToggleX),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasShrunkProperty =
        DependencyProperty.Register(nameof(HasShrunk), typeof(Shrunken), typeof(ToggleX),
            new PropertyMetadata(Shrunken.Zero));


    static ToggleX()
    {
        // Points the default style key at ToggleX so its theme style is applied; that style must
        // supply the PART_ template children that OnApplyTemplate looks up.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleX), new FrameworkPropertyMetadata(typeof(ToggleX)));
    }
    public Shrunken HasShrunk
    {
        get => (Shrunken)GetValue(HasShrunkProperty);
        set => SetValue(HasShrunkProperty, value);
    }
    #region IEditorControl Members

    public IPropable? AdditionalObject { get; set; }
    public string Header { get; set; }

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    #endregion

    #region Constructors

    public ToggleX(Node node, PropertyInfo property)
    {
        Node = node;
        // Header is the raw property name and is not humanized.
        Header = property.Name;
        Property = property;
    }

    private void _toggleButton_Unchecked(object sender, RoutedEventArgs e)
    {
        RaiseToggled(false);
    }

    private void _toggleButton_Checked(object sender, RoutedEventArgs e)
    {
        RaiseToggled(true);
    }

    #endregion

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _toggleButton = (ToggleButton)this.GetTemplateChild("PART_TOGGLE_BUTTON");
        _separator = (TextBlock)this.GetTemplateChild("PART_SEPARATOR");
        _displayName = (TextBlock)this.GetTemplateChild("PART_DISPLAY_NAME");
        _displayName.Text = Header;
        SizeChanged -= ToggleX_SizeChanged;
        this.SizeChanged += new SizeChangedEventHandler(ToggleX_SizeChanged);
        // A null value leaves IsChecked as it was, which is false by default.
        var propValue = Property.GetValue(Node);
        if (propValue != null)
            IsChecked = (bool)propValue;
        // The inner button is synced before its Checked and Unchecked handlers are attached, so
        // this initial load does not write the property or raise events.
        _toggleButton.IsChecked = IsChecked;
        _toggleButton.Checked += _toggleButton_Checked;
        _toggleButton.Unchecked += _toggleButton_Unchecked;
        // A mouse-up anywhere on the control flips the value; unsubscribing first keeps a reapplied
        // template from attaching it twice.
        MouseUp -= ToggleX_MouseUp;
        MouseUp += ToggleX_MouseUp;
    }

    private void ToggleX_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ToggleValue();
    }

    private void ToggleX_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var size = e.NewSize;
        // The new height, held in width, picks the step: below 15 gives Zero, 15 up to just below
        // 18 gives One, and 18 or more gives Two. For example, a height of 16 gives One.
        double width = size.Height;
        if (width < 15)
            HasShrunk = Shrunken.Zero;
        else if (width < 18)
            HasShrunk = Shrunken.One;
        else
            HasShrunk = Shrunken.Two;
    }

    public void ToggleValue(bool fireEvent = true)
    {
        // With fireEvent false only IsChecked changes; the inner button and the node property keep
        // their old values until the next RaiseToggled.
        IsChecked = IsChecked == false;
        if (fireEvent)
            RaiseToggled(IsChecked);
    }
    public void SetChecked(bool value, bool fireEvent = true)
    {
        IsChecked = value;
        if (fireEvent)
            RaiseToggled(IsChecked);
    }


    #region IEditorControl Members

    public Node Node { get; set; }
    public PropertyInfo Property { get; set; }

    public EditorBase Editor { get; set; }

    public delegate void ToggledHandler(object sender, bool state);

    public event ToggledHandler? Toggled;

    public event IEditorControl.ChangedHandler? Changed;

    #endregion

    /// <summary>
    /// The single place that pushes a state into the inner button, the node property and both
    /// events; its Checked and Unchecked handlers are detached while the inner button is set.
    /// </summary>
    protected virtual void RaiseToggled(bool state)
    {
        IsChecked = state;
        // Without detaching, setting the inner button to a new state would fire Checked or
        // Unchecked and re-enter RaiseToggled.
        _toggleButton.Checked -= _toggleButton_Checked;
        _toggleButton.Unchecked -= _toggleButton_Unchecked;
        _toggleButton.IsChecked = state;
        _toggleButton.Checked += _toggleButton_Checked;
        _toggleButton.Unchecked += _toggleButton_Unchecked;
        // The value is written to Node rather than AdditionalObject, so Property must be a
        // settable bool property of the node's type.
        Property.SetValue(Node, state);
        Toggled?.Invoke(this, state);
        RaiseChanged();
    }

    public void RaiseChanged()
    {
        Changed?.Invoke(this);
    }
}
