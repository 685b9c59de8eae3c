/*
 * Draws a curve editor point as a draggable circular handle whose fill is a shade of gray taken
 * from the point's Y value, with a horizontal-resize cursor. All the visible drawing happens in
 * OnRender. The template is an empty transparent Border, so the whole 18×18 box still takes mouse
 * input. IsSelected, IsTerminal and AccentBrush are registered with AffectsRender, so setting them
 * redraws the handle. Hover and keyboard focus have no such flag, so the constructor hooks their
 * events to call InvalidateVisual.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

internal sealed class CurveGradientThumb : Thumb
{
	public CurveGradientThumb(CurveEditorPoint point)
	{
		Point = point ?? throw new ArgumentNullException("point");
		Width = 18.0;
		Height = 18.0;
		Cursor = Cursors.SizeWE;
		Focusable = true;
		Background = Brushes.Transparent;
		// The shared template adds only a transparent Border, so the drawing made in OnRender
		// stays visible beneath it.
		Template = TransparentTemplate;
		// Hover and keyboard focus change the ring size, so a repaint is forced when either changes.
		MouseEnter += delegate
		{
			InvalidateVisual();
		};
		MouseLeave += delegate
		{
			InvalidateVisual();
		};
		IsKeyboardFocusedChanged += delegate
		{
			InvalidateVisual();
		};
	}

	public CurveEditorPoint Point { get; }

	public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(CurveGradientThumb), new FrameworkPropertyMetadata(defaultValue: false, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty IsTerminalProperty = DependencyProperty.Register("IsTerminal", typeof(bool), typeof(CurveGradientThumb), new FrameworkPropertyMetadata(defaultValue: false, FrameworkPropertyMetadataOptions.AffectsRender));

	public static readonly DependencyProperty AccentBrushProperty = DependencyProperty.Register("AccentBrush", typeof(Brush), typeof(CurveGradientThumb), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Built once by CreateTemplate and shared by every instance.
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
		// With the 18×18 size set in the constructor, the centre is (9, 9) unless layout gives the
		// control a different size.
		Point center = new Point(base.ActualWidth * 0.5, base.ActualHeight * 0.5);
		bool isHighlighted = IsSelected || base.IsMouseOver || base.IsKeyboardFocused;
		// Selection, hover or focus enlarges the handle from 5.5 to 6.25.
		double radius = (isHighlighted ? 6.25 : 5.5);
		// Dark halo: a 4-wide stroke centred on radius + 1 covers radius − 1 to radius + 3. With
		// radius 6.25 that reaches 9.25, just beyond the 9 of half the box.
		dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)), 4.0), center, radius + 1.0, radius + 1.0);
		// Y is clamped to 0..1 and scaled to a byte, so Y = 0.25 gives 63.75, which rounds to 64.
		// Values outside the range, such as −2 or 3, give pure black or white.
		byte gray = (byte)Math.Round(Math.Clamp(Point.Y, 0f, 1f) * 255f);
		Brush brush = new SolidColorBrush(Color.FromRgb(gray, gray, gray));
		dc.DrawEllipse(brush, new Pen(AccentBrush, isHighlighted ? 2.25 : 1.75), center, radius, radius);
		if (IsSelected)
		{
			// A selected handle always uses radius 6.25, so this inner white ring sits at 3.75.
			dc.DrawEllipse(null, new Pen(Brushes.White, 1.0), center, radius - 2.5, radius - 2.5);
		}
		if (IsTerminal)
		{
			// The terminal mark has a fixed radius of 2, whatever the highlight state.
			dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(190, byte.MaxValue, byte.MaxValue, byte.MaxValue)), 1.0), center, 2.0, 2.0);
		}
	}

	private static ControlTemplate CreateTemplate()
	{
		FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		return new ControlTemplate(typeof(CurveGradientThumb))
		{
			VisualTree = border
		};
	}
}
