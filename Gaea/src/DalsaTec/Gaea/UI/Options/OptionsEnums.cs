/*
 * Enums for user options: toolbox and menu layout, icon state, viewport placement, thumbnail
 * storage location, and handling of much-used nodes. Each enum uses implicit values in declared
 * order.
 */
using System;


namespace DalsaTec.Gaea.UI.Options
{
	public enum ToolboxStyle
	{
		Menus,
		Panel
	}
	
	#region Icon State
	public enum IconState
	{
		Color,
		Muted,
		Hide
	}

	#endregion

	#region ToolboxMode

	public enum ToolboxMode
	{
		Single,
		Double,
		Expanded
	}

	public enum ToolboxMenus
	{
		Flat,
		Nested
	}

	#endregion

	#region Viewport Placement
	public enum ViewportConfig
	{
		Embedded,
		Floating
	}
	#endregion

	#region Thumbnail Storage
	public enum ThumbnailStorage
	{
		None,
		Central,
		Local
	}
	#endregion

	#region Node Usage Collection
	public enum HighUseNodes
	{
		None,
		Pin,
		ShowOnly
	}
	#endregion
}
