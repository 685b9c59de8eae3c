/*
 * Editor that binds a boolean property of Target to a templated toggle button with a label. Clicks
 * on the control, ToggleValue, SetChecked and the inner button's Checked and Unchecked events all
 * lead to RaiseToggled. That method syncs IsChecked and the inner button, writes the value to
 * Target by reflection, then fires Toggled and Changed. The template has to supply
 * PART_ToggleButton, because OnApplyTemplate and RaiseToggled use it directly. HasShrunk
 * classifies the control's current width into three bands.
 */
using DalsaTec.Gaea.Engine.Fx;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// ToggleButton with a display name. Similar to CheckBox.
/// </summary>
public class ToggleX : Control, IEditorControl
{
	public delegate void ToggledHandler(object sender, bool state);

	public static readonly DependencyProperty IsCheckedProperty =
		DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(ToggleX),
			new PropertyMetadata(false));

	public static readonly DependencyProperty HasShrunkProperty =
		DependencyProperty.Register(nameof(HasShrunk), typeof(Shrunken), typeof(ToggleX), new PropertyMetadata(Shrunken.None));

	public static readonly DependencyProperty LabelMarginProperty =
		DependencyProperty.Register(nameof(LabelMargin), typeof(Thickness), typeof(ToggleX), new PropertyMetadata(new Thickness(96, 0, 0, 0)));
	
	public static readonly DependencyProperty HeaderProperty = 
		DependencyProperty.Register(nameof(Header), typeof(string), typeof(ToggleX), new PropertyMetadata(null));
	
	private TextBlock _displayName;
	private ToggleButton _toggleButton;
	/// <summary>
	/// Guards RaiseToggled against the re-entry caused by setting the inner button's state.
	/// </summary>
	private bool _isRaisingToggled;

	static ToggleX()
	{
		FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleX), new FrameworkPropertyMetadata(typeof(ToggleX)));
	}

	public Thickness LabelMargin
	{
		get => (Thickness)GetValue(LabelMarginProperty);
		set => SetValue(LabelMarginProperty, value);
	}

	public Shrunken HasShrunk
	{
		get => (Shrunken)GetValue(HasShrunkProperty);
		set => SetValue(HasShrunkProperty, value);
	}

	public string Header
	{
		get => (string)GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}

	public bool IsChecked
	{
		get => (bool)GetValue(IsCheckedProperty);
		set => SetValue(IsCheckedProperty, value);
	}
	
	public ToggleX(IPropable node, PropertyInfo property)
	{
		Target = node;
		Property = property;
		Header = property.GetDisplayName();
	}
	
	private void _toggleButton_Unchecked(object sender, RoutedEventArgs e)
	{
		RaiseToggled(false);
	}

	private void _toggleButton_Checked(object sender, RoutedEventArgs e)
	{
		RaiseToggled(true);
	}

	private void ToggleX_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		ToggleValue();
	}
	
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		SizeChanged -= ToggleX_SizeChanged;
		SizeChanged += ToggleX_SizeChanged;
		_displayName = (TextBlock)Template.FindName("PART_DisplayName", this);
		if (_displayName != null)
		{
			_displayName.Text = Header;
		}
		// Handlers on a previous template's button are detached before the new part is looked up.
		if (_toggleButton != null)
		{
			_toggleButton.Checked -= _toggleButton_Checked;
			_toggleButton.Unchecked -= _toggleButton_Unchecked;
		}
		_toggleButton = (ToggleButton)Template.FindName("PART_ToggleButton", this);
		// Syncing from Target before subscribing keeps the initial state from reaching
		// RaiseToggled, which would write the value back and raise Changed.
		RefreshFromTarget();
		_toggleButton.Checked += _toggleButton_Checked;
		_toggleButton.Unchecked += _toggleButton_Unchecked;
		MouseLeftButtonUp -= ToggleX_MouseLeftButtonUp;
		MouseLeftButtonUp += ToggleX_MouseLeftButtonUp;
	}
	
	private void ToggleX_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// A width of 250 falls in the middle band and yields Little, 199 yields Lot, and 300 or
		// more yields None.
		HasShrunk = e.NewSize.Width switch
		{
			< 200 => Shrunken.Lot,
			< 300 => Shrunken.Little,
			_ => Shrunken.None,
		};
	}
	
	/// <summary>
	/// With fireEvent false only IsChecked flips; the inner button, Target and listeners are not
	/// updated.
	/// </summary>
	public void ToggleValue(bool fireEvent = true)
	{
		IsChecked = !IsChecked;
		if (fireEvent)
		{
			RaiseToggled(IsChecked);
		}
	}

	public void SetChecked(bool value, bool fireEvent = true)
	{
		IsChecked = value;
		if (fireEvent)
		{
			RaiseToggled(IsChecked);
		}
	}
	
	public event ToggledHandler Toggled;
	protected virtual void RaiseToggled(bool state)
	{
		if (_isRaisingToggled)
		{
			return;
		}
		_isRaisingToggled = true;
		IsChecked = state;
		// Changing the inner button's state raises its Checked/Unchecked handlers, which call back
		// into this method; that nested call returns early.
		_toggleButton.IsChecked = state;
		_isRaisingToggled = false;
		// The write to Target and both events happen only in the outer call, after the guard is
		// cleared.
		Property.SetValue(Target, state);
		Toggled?.Invoke(this, state);
		RaiseChanged();
	}
	
	public IPropable Target { get; set; }
	public PropertyInfo Property { get; set; }
	public EditorBase Editor { get; set; }
	
	public void SetDefault()
	{
		if (Target is Node n)
		{
			// The default comes from the node's metadata instance and, through SetChecked, is
			// written to Target and announced.
			SetChecked((bool)Property.GetValue(n.Metadata.Instance));
		}
	}

	public void RefreshFromTarget()
	{
		// A null value leaves IsChecked unchanged, but the inner button is still synced to it.
		var checkedValue = Property.GetValue(Target);
		if (checkedValue != null)
		{
			IsChecked = (bool)checkedValue;	
		}
		_toggleButton.IsChecked = IsChecked;
	}
	
	public event IEditorControl.ChangedHandler Changed;
	public void RaiseChanged()
	{
		Changed?.Invoke(this);
	}
}
