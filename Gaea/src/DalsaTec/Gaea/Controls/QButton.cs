/*
 * Extends the standard button with icon settings held in dependency properties: which parts to
 * show, icon size, the icon, its brush and its padding. These carry no behaviour here and only
 * take effect where the button's style reads them; clicks, commands and the rest come unchanged
 * from Button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// The default style key is not overridden, so unless a style targets QButton it takes Button's
/// default style, where the icon properties are not used.
/// </summary>
public class QButton : Button
{
	/// <summary>
	/// Defaults to IconAndText here, unlike PopupButton, whose IconDisplay defaults to Icon.
	/// </summary>
	public static readonly DependencyProperty IconDisplayProperty = DependencyProperty.Register(nameof(IconDisplay),
		typeof(IconStyle),
		typeof(QButton), new PropertyMetadata(IconStyle.IconAndText)) ;
	public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(QButton),
		new PropertyMetadata(16.0));
	public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(string), typeof(QButton), new PropertyMetadata(null));
	public static readonly DependencyProperty IconBrushProperty =
		DependencyProperty.Register(nameof(IconBrush), typeof(Brush), typeof(QButton), new PropertyMetadata(null));
	/// <summary>
	/// Defaults to a Thickness of zero on all four sides.
	/// </summary>
	public static readonly DependencyProperty IconPaddingProperty =
		DependencyProperty.Register(nameof(IconPadding), typeof(Thickness), typeof(QButton), new PropertyMetadata(new Thickness()));

	public IconStyle IconDisplay
	{
		get => (IconStyle)GetValue(IconDisplayProperty);
		set => SetValue(IconDisplayProperty, value);
	}
	public double IconSize
	{
		get => (double)GetValue(IconSizeProperty);
		set => SetValue(IconSizeProperty, value);
	}

	public string Icon
	{
		get => (string)GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public Brush IconBrush
	{
		get => (Brush)GetValue(IconBrushProperty);
		set => SetValue(IconBrushProperty, value);
	}

	public Thickness IconPadding
	{
		get => (Thickness)GetValue(IconPaddingProperty);
		set => SetValue(IconPaddingProperty, value);
	}

	/// <summary>
	/// Only calls the base method; no template parts are looked up.
	/// </summary>
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
	}
}
