/*
 * Turns a toolbar corner into the pair of WPF alignments that pin an element there; call both
 * methods with the same corner.
 */
using System;
using System.Windows;

namespace DalsaTec.Gaea.Engine.Fx;

public static class CornerManager
{
 
 
	/// <summary>
	/// Both left corners give Left and both right ones give Right. Any value other than the four
	/// named corners throws ArgumentOutOfRangeException.
	/// </summary>
	public static HorizontalAlignment GetHorizontalAlignment(ToolbarCorner corner)
	{
		return corner switch
		{
			ToolbarCorner.TopLeft => HorizontalAlignment.Left, 
			ToolbarCorner.BottomLeft => HorizontalAlignment.Left, 
			ToolbarCorner.TopRight => HorizontalAlignment.Right, 
			ToolbarCorner.BottomRight => HorizontalAlignment.Right, 
			_ => throw new ArgumentOutOfRangeException("corner", corner, (string)null), 
		};
	}

	/// <summary>
	/// Same mapping on the vertical axis: top corners give Top, bottom corners give Bottom.
	/// </summary>
	public static VerticalAlignment GetVerticalAlignment(ToolbarCorner corner)
	{
		return corner switch
		{
			ToolbarCorner.TopLeft => VerticalAlignment.Top, 
			ToolbarCorner.TopRight => VerticalAlignment.Top, 
			ToolbarCorner.BottomLeft => VerticalAlignment.Bottom, 
			ToolbarCorner.BottomRight => VerticalAlignment.Bottom, 
			_ => throw new ArgumentOutOfRangeException("corner", corner, (string)null), 
		};
	}
}
