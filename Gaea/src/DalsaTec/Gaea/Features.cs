using System;

namespace DalsaTec.Gaea
{
	/// <summary>
	/// Process-wide feature switches read by the editor; each holds its default until something
	/// sets it at runtime.
	/// </summary>
	public static partial class Features
	{
		/// <summary>
		/// Off by default, so the editor uses its standard control instead of a dropdown.
		/// </summary>
		internal static bool EditorPreferDropdown { get; set; } = false;

		/// <summary>Off by default: the colour picker opens in its compact form.</summary>
		internal static bool ExpandedColorPicker { get; set; } = false;

		/// <summary>Off by default: the graph is not autosaved on every change.</summary>
		internal static bool AutosaveOnChange { get; set; } = false;

		/// <summary>Off by default: node build metrics are not shown.</summary>
		internal static bool ShowNodeMetrics { get; set; } = false;

		/// <summary>
		/// Will only mark new nodes as new to the current user. New nodes added in the most recent update will NOT show as new.
		/// If disabled, it will show everyone what's new in every version since you've updated.
		/// </summary>
		internal static bool ToolboxShowNewness { get; set; } = false;

		/// <summary>
		/// Prioritize commonly used nodes when result count exceeds a set threshold (we define common by a use value over 100 if you're curious).
		/// </summary>
		internal static bool SearchPrioritizeUsage { get; set; } = true;

		/// <summary>
		/// Show values of type int as an int list rather than a Dropdown in the property control.
		/// </summary>
		internal static bool UseIntList { get; set; } = false;

		/// <summary>
		/// Skip port types during graph traversal to allow execution through incompatible ports.
		/// When enabled, execution can propagate through mismatched port types (e.g., float to int).
		/// </summary>
		internal static bool SkipTraversal { get; set; } = true;

		/// <summary>
		/// Switches scoped to the Terminal, grouped separately and public, unlike most switches
		/// here.
		/// </summary>
		public static class Terminal
		{
			public static bool Animations { get; set; } = true;
		}

		/// <summary>
		/// Enable spatial regions/zones in the node graph
		/// </summary>
		internal static bool Regions { get; set; } = true;

		/// <summary>
		/// Placeholder toggle for advanced node options view.
		/// </summary>
		internal static bool AdvancedOptions { get; set; } = false;

		/// <summary>
		/// Hide the Timeline/Builds graph tabs; only "Main" will appear.
		/// </summary>
		internal static bool HideGraphTabs { get; set; } = false;

		/// <summary>
		/// Use group-aware snapping when moving nodes in the graph.
		/// When disabled, each node snaps independently (original 3.6 behavior).
		/// </summary>
		internal static bool UseGroupAwareSnapping { get; set; } = true;

		/// <summary>
		/// Double-click an unlabeled link to connect the hovered port to the right-clicked node
		/// using the strongest matching port combination.
		/// </summary>
		internal static bool DoubleClickConnect { get; set; } = false;

		/// <summary>
		/// When enabled, Esc/Enter shortcuts in the Terminal apply while the graph viewport has focus instead of the whole window.
		/// When disabled, shortcuts apply window-wide (default).
		/// </summary>
		internal static bool ConfineShortcuts { get; set; } = false;

		/// <summary>
		/// Disable Step6 traversal animations in graph and viewport views.
		/// </summary>
		internal static bool DisableAnimations { get; set; } = false;

		/// <summary>
		/// Automatically adjust debounce times (for saves) based on project size and system resources.
		/// </summary>
		internal static bool UseAdaptiveDebounce { get; set; } = false;

		/// <summary>
		/// Re-accept numeric/text input values when those fields lose keyboard focus.
		/// </summary>
		internal static bool AcceptValueOnLoseFocus { get; set; } = true;

		/// <summary>
		/// Compact UI.
		/// </summary>
		internal static bool CompactUI { get; set; } = true;

		/// <summary>
		/// When enabled, opening/loading a project or toolbox document adds its URI to MRU.
		/// </summary>
		internal static bool AddDocsToMRU { get; set; } = true;

		/// <summary>
		/// Record undo snapshots for node unite/delaunay (message-level undo).
		/// Disable to prevent flooding the undo stack with full graph snapshots
		/// when these operations create many nodes/links at once.
		/// </summary>
		internal static bool RecordGraphMovementUndos { get; set; } = true;

		// 3D viewport gizmo
		internal static bool Use2DGizmo { get; set; } = true;
		/// <summary>
		/// The 2D and 3D gizmo switches are independent, so both default to shown.
		/// </summary>
		internal static bool Use3DGizmo { get; set; } = true;
		internal static bool QParamDisableMouseWheel { get; set; } = true;
		/// <summary>
		/// Border size for the QParam control; the default is 1.
		/// </summary>
		internal static int QParamBorder { get; set; } = 1;
		/// <summary>
		/// Off by default, so expanders open and close independently unless solo mode is turned on.
		/// </summary>
		internal static bool ExpanderSoloMode { get; set; } = false;

		/// <summary>
		/// Append the node's live state text (source, disabled, lock, branch, open, merge) to its tooltip.
		/// </summary>
		public static bool AdvancedTooltip { get; set; } = false;

		/// <summary>
		/// Use the scored search hit path: global subsequence matching (reordering + word-boundary bonuses),
		/// weighted [per-field scoring], and substring promotion.
		/// The legacy path uses family-prefix logic, word-join tricks, and abbreviation logic.
		/// </summary>
		public static bool SearchScoredRanking { get; set; } = false;
	}
}
