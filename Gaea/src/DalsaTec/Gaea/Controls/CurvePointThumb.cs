/*
 * Draws a curve editor point as a draggable circular handle with a hand cursor. It uses the same
 * 18×18 transparent-template layout as the gradient handle, but it draws a translucent white fill
 * and a centre dot instead of a colour taken from the point. All drawing is in OnRender. The three
 * dependency properties redraw through AffectsRender. Hover changes and keyboard focus gain or
 * loss are hooked to InvalidateVisual, because OnRender reads IsMouseOver and IsKeyboardFocused.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

internal sealed class CurvePointThumb : Thumb
{
	public CurvePointThumb(CurveEditorPoint point)
	{
		Point = point ?? throw new ArgumentNullException("point");
		Width = 18.0;
		Height = 18.0;
		Cursor = Cursors.Hand;
		Focusable = true;
		SnapsToDevicePixels = false;
		Background = Brushes.Transparent;
		Template = TransparentTemplate;
		MouseEnter += delegate
		{
			InvalidateVisual();
		};
		MouseLeave += delegate
		{
			InvalidateVisual();
		};
		GotKeyboardFocus += delegate
		{
			InvalidateVisual();
		};
		LostKeyboardFocus += delegate
		{
			InvalidateVisual();
		};
	}

	public CurveEditorPoint Point { get; }

	public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(CurvePointThumb), new FrameworkPropertyMetadata(defaultValue: false, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty IsTerminalProperty = DependencyProperty.Register("IsTerminal", typeof(bool), typeof(CurvePointThumb), new FrameworkPropertyMetadata(defaultValue: false, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register("AccentBrush", typeof(Brush), typeof(CurvePointThumb), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Created once by CreateTemplate and shared by every instance, so each thumb's OnRender output
	/// is not covered by any visible template content.
	/// </summary>
	private static readonly ControlTemplate TransparentTemplate = CreateTemplate();

	public bool IsSelected
	{
		get
		{
			return (bool)GetValue(IsSelectedProperty);
		}
		set
		{
			SetValue(IsSelectedProperty, value);
		}
	}

	public bool IsTerminal
	{
		get
		{
			return (bool)GetValue(IsTerminalProperty);
		}
		set
		{
			SetValue(IsTerminalProperty, value);
		}
	}

	public Brush AccentBrush
	{
		get
		{
			return (Brush)GetValue(AccentBrushProperty);
		}
		set
		{
			SetValue(AccentBrushProperty, value);
		}
	}

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);
		Point center = new Point(base.ActualWidth * 0.5, base.ActualHeight * 0.5);
		bool isHighlighted = IsSelected || base.IsKeyboardFocused || base.IsMouseOver;
		// The handle grows when selected, focused or hovered: the ring radius goes from 5.5 to
		// 6.25, and the centre dot from 2.75 to 3.25.
		double radius = (isHighlighted ? 6.25 : 5.5);
		double dotRadius = (isHighlighted ? 3.25 : 2.75);
		// The halo is centred on the radius itself and thickens from 4 to 4.5 when highlighted. At
		// 6.25 its outer edge is 8.5, inside the 9 of half the box.
		dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(155, 0, 0, 0)), isHighlighted ? 4.5 : 4.0), center, radius, radius);
		// The fill is white at alpha 65 for terminal points and 32 for others. The accent ring
		// sits 1 inside the halo.
		dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(IsTerminal ? ((byte)65) : ((byte)32), byte.MaxValue, byte.MaxValue, byte.MaxValue)), new Pen(AccentBrush, isHighlighted ? 2.25 : 1.75), center, radius - 1.0, radius - 1.0);
		// Hover alone leaves the small faint dot. Selection or focus draws the accent dot, which
		// is always the 3.25 size because both also count as highlighted.
		if (IsSelected || base.IsKeyboardFocused)
		{
			dc.DrawEllipse(AccentBrush, null, center, dotRadius, dotRadius);
		}
		else
		{
			dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(150, byte.MaxValue, byte.MaxValue, byte.MaxValue)), null, center, 1.5, 1.5);
		}
		if (IsTerminal)
		{
			// The terminal ring has radius 2.2. It lands inside a 3.25 accent dot but outside the
			// 1.5 faint dot.
			dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(190, byte.MaxValue, byte.MaxValue, byte.MaxValue)), 1.0), center, 2.2, 2.2);
		}
	}

	private static ControlTemplate CreateTemplate()
	{
		FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		return new ControlTemplate(typeof(CurvePointThumb))
		{
			VisualTree = border
		};
	}
}
