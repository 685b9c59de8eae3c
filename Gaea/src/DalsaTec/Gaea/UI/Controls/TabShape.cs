/*
 * Draws a tab outline whose geometry is rebuilt from a path string each time WPF asks for it. The
 * string depends on the current render width and the ShapeType variant. Each variant keeps a fixed
 * 46-unit region and moves its right-hand points with the width. ShapeType and size changes both
 * invalidate rendering, so the outline follows resizes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalsaTec.Gaea.UI.Controls;

public class TabShape : Shape
{
	public static readonly DependencyProperty ShapeTypeProperty;

	public TabShapeType ShapeType
	{
		get
		{
			return (TabShapeType)GetValue(ShapeTypeProperty);
		}
		set
		{
			SetValue(ShapeTypeProperty, value);
		}
	}

	protected override Geometry DefiningGeometry
	{
		get
		{
			Size renderSize = RenderSize;
			// Only the width feeds the geometry, because every vertical coordinate in the path is
			// fixed.
			return GetGeometry(renderSize.Width, ShapeType);
		}
	}

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		// DefiningGeometry depends on RenderSize, so a resize must trigger a redraw.
		InvalidateVisual();
	}

	internal static Geometry GetGeometry(double width, TabShapeType type = TabShapeType.TabMiddle)
	{
		// Geometry.Parse reads the WPF path mini-language that GetSvgPath produces.
		return Geometry.Parse(GetSvgPath(width, type));
	}

	internal static string GetSvgPath(double width, TabShapeType type = TabShapeType.TabMiddle)
	{
		switch (type)
		{
		case TabShapeType.TabLeft:
		{
			// The offset is clamped at 0 so narrow widths do not produce negative coordinates. For
			// example, width 146 gives 100, which puts points at 100 and 146.
			double num3 = width - 46.0;
			num3 = Math.Max(num3, 0.0);
			// Invariant culture keeps the decimal separator a period, as the path syntax needs.
			return string.Create(CultureInfo.InvariantCulture, $"M 46,55 \r\n            L 46,0 \r\n            L {num3},65 \r\n            L {num3 + 46.0},55 \r\n            L {num3 + 46.0},65 \r\n            L {10.0 + num3},65 \r\n            L {10.0 + num3}, 55\r\n            ");
		}
		case TabShapeType.TabRight:
		{
			// This variant subtracts 47 rather than 46 and adds a final point at 65 + offset.
			double num = width - 47.0;
			num = Math.Max(num, 0.0);
			return string.Create(CultureInfo.InvariantCulture, $"M 46,55 \r\n            L 46,0 \r\n            L {num},0 \r\n            L {num + 46.0},55 \r\n            L {num + 46.0},65 \r\n            L {10.0 + num},65 \r\n            L {10.0 + num}, 55 \r\n            L {65.0 + num}, 55\r\n            ");
		}
		case TabShapeType.TabMiddle:
		default:
		{
			double num2 = width - 46.0;
			num2 = Math.Max(num2, 0.0);
			return string.Create(CultureInfo.InvariantCulture, $"M 46,55 \r\n            L 0, 65 \r\n            L {num2},65 \r\n            L {num2 + 46.0},55 \r\n            L {num2 + 46.0},65 \r\n            L {10.0 + num2},65 \r\n            L {10.0 + num2}, 55\r\n            ");
		}
		}
	}

	static TabShape()
	{
		// AffectsRender and AffectsMeasure make a ShapeType change re-lay out and redraw the
		// shape. TabMiddle is the default, which matches the switch fallback.
		ShapeTypeProperty = DependencyProperty.Register("ShapeType", typeof(TabShapeType), typeof(TabShape), new FrameworkPropertyMetadata(TabShapeType.TabMiddle, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));
	}
}
