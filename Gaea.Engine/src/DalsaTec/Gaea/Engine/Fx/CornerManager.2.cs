/*
 * Maps each of the four toolbar corners to the WPF horizontal and vertical alignments that pin an
 * element there. Any other enum value throws ArgumentOutOfRangeException.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Engine.Fx;

public static class CornerManager
{
	public static HorizontalAlignment GetHorizontalAlignment(ToolbarCorner corner)
	{
		// The horizontal alignment comes from the left or right side of the corner. For example,
		// BottomRight gives Right.
		return corner switch
		{
			ToolbarCorner.TopLeft => HorizontalAlignment.Left,
			ToolbarCorner.TopRight => HorizontalAlignment.Right,
			ToolbarCorner.BottomLeft => HorizontalAlignment.Left,
			ToolbarCorner.BottomRight => HorizontalAlignment.Right,
			_ => throw new ArgumentOutOfRangeException(nameof(corner), corner, null),
		};
	}

	public static VerticalAlignment GetVerticalAlignment(ToolbarCorner corner)
	{
		// The vertical alignment comes from the top or bottom edge of the corner. For example,
		// BottomRight gives Bottom.
		return corner switch
		{
			ToolbarCorner.TopLeft => VerticalAlignment.Top,
			ToolbarCorner.TopRight => VerticalAlignment.Top,
			ToolbarCorner.BottomLeft => VerticalAlignment.Bottom,
			ToolbarCorner.BottomRight => VerticalAlignment.Bottom,
			_ => throw new ArgumentOutOfRangeException(nameof(corner), corner, null),
		};
	}
}
