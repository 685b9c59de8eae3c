/*
 * Enums shared by UI controls, covering browse modes, mouse buttons, icon animation, nudge steps,
 * chart and progress display, node filters, search kinds, tab shapes, stretch modes and tree item
 * kinds. None has explicit values, so each member's number is its position in the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Win32;


namespace DalsaTec.Gaea.UI.Controls
{
	public enum BrowserMode
	{
		FileBrowser,
		FolderBrowser,
	}

	public enum ButtonName
	{
		Left,
		Right,
		Middle
	}

	public enum IconXState
	{
		Normal,
		LoopAnimation
	}

	/// <summary>
	/// Members take implicit values 0 to 8 in declared order, so Min is 2, Default is 5 and Max is
	/// 8. Reordering them changes those numbers wherever they are stored or compared.
	/// </summary>
	public enum NudgeCommand
	{
		Half,
		Double,
		Min,
		Down10,
		Down1,
		Default,
		Up1,
		Up10,
		Max
	}

	public enum ChartMode
	{
		Time,
		Memory
	}

	public enum ProgressMode
	{
		Lines,
		Dots,
	}

	public enum FilterCriteria
	{
		None,
		MarkedForExport,
		Generators,
		Simulations,
		Colorizors,
		Exportable,
		Logic,
		Heavy,
		Orphans,
		Errors,
		RequiresBaking,
		Bypassed,
		HasModifiers
	}

	public enum SearchType
	{
		NodeSearch,
		DraggedConnection,
		Portals,
		Navigate,
	}

	public enum SearchItemType
	{
		Nodes,
		Portals,
		Presets,
		ExistingNodes,
		Macro,
	}

	public enum TabShapeType
	{
		TabMiddle,
		TabLeft,
		TabRight,
	}

	/// <summary>
	/// This is a separate type from WPF's own Stretch enum, even though the member names match.
	/// </summary>
	public enum StretchMode
	{
		None, Fill, Uniform, UniformToFill
	}

	public enum TreeViewItemXType
	{
		Graph,
		Group,
		Item,
	}
}
