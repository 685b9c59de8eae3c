/*
 * Holds a popup button's state entirely in dependency properties: whether it is open, how and at
 * what size its icon shows, the icon itself, where the popup sits, and a text. There is no logic
 * beyond defaults and the style key, so whichever style WPF applies decides how these values
 * appear and how IsOpen gets toggled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalsaTec.Gaea.Controls
{
	public class PopupButton : ContentControl
	{
		/// <summary>
		/// Binds two-way by default, so a binding on IsOpen writes changes made on the control back
		/// to its source without an explicit Mode.
		/// </summary>
		public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen),
			typeof(bool), typeof(PopupButton),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty IconDisplayProperty = DependencyProperty.Register(nameof(IconDisplay),
			typeof(IconStyle),
			typeof(PopupButton), new PropertyMetadata(IconStyle.Icon));
		public static readonly DependencyProperty IconSizeProperty =
			DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(PopupButton),
				new PropertyMetadata(18.0));
		public static readonly DependencyProperty IconProperty =
			DependencyProperty.Register(nameof(Icon), typeof(string), typeof(PopupButton), new PropertyMetadata(null));
		/// <summary>
		/// Uses the popup placement enum from System.Windows.Controls.Primitives and defaults to
		/// Bottom.
		/// </summary>
		public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(nameof(Placement),
			typeof(PlacementMode), typeof(PopupButton),
			new PropertyMetadata(PlacementMode.Bottom));
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register(nameof(Text), typeof(string), typeof(PopupButton), new PropertyMetadata(null));

		/// <summary>
		/// Without this override the control would keep ContentControl's default style key and pick
		/// up that style instead of one keyed by PopupButton.
		/// </summary>
		static PopupButton()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupButton), new FrameworkPropertyMetadata(typeof(PopupButton)));
		}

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

		public bool IsOpen
		{
			get => (bool)this.GetValue(IsOpenProperty);
			set => this.SetValue(IsOpenProperty, value);
		}

		public PlacementMode Placement
		{
			get => (PlacementMode)GetValue(PlacementProperty);
			set => SetValue(PlacementProperty, value);
		}

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}
	}
}
