/*
 * UI-wide definitions: node color categories, a shrink level, keyboard shortcut constants,
 * connection drawing styles and fixed message-box texts. These are all constants or enums, with no
 * logic or shared state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Hardware.Info;
using System.Resources;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using DalsaTec.Gaea.UI.Controls;
using DalsaTec.Gaea.UI.Graph.Elements;
using Microsoft.Win32;
using Serilog;
using System.Dynamic;
using System.Management;
using System.Security;
using System.Security.Cryptography;

namespace DalsaTec.Gaea.UI
{
	/// <summary>
	/// Each member has an explicit value from 0 to 12, so the numbers stay the same even if members
	/// are reordered.
	/// </summary>
	public enum NodeElementColor
	{
		Primitive = 0,
		Adjustment = 1,
		Filter = 2,
		Erosion = 3,
		LookDev = 4,
		Snow = 5,
		Water = 6,
		Data = 7,
		Surface = 8,
		Color = 9,
		Utility = 10,
		Output = 11,
		Texture = 12
	}

	/// <summary>
	/// The values run opposite to the names. Lot is 0 and None is 2, so a larger number means less
	/// shrinking.
	/// </summary>
	public enum Shrunken
	{
		Lot = 0,
		Little = 1,
		None = 2
	}


	/// <summary>
	/// Shortcut keys held as compile-time WPF Key constants. Only the key itself is stored, never a
	/// modifier combination.
	/// </summary>
	internal static class KeyCodes
	{

		public const Key NodeSearch = Key.Tab;
		public const Key ContextAction = Key.Space;
		public const Key LazyBoy = Key.F1;
		public const Key Modifiers = Key.M;
		public const Key AddGroup = Key.G;
		/// <summary>
		/// Several names share one key. LazyBoy, Help and TabTerrain are all F1; Bypass,
		/// ExecuteBuild and BuildSettings are all B; ToggleGizmo and Undo are both Z. The key value
		/// alone therefore cannot tell these apart.
		/// </summary>
		public const Key SelectAll = Key.A,
						 ConvertPortal = Key.P,
						 AutoLayout = Key.F4,
						 Cut = Key.X,
						 Copy = Key.C,
						 Paste = Key.V,
						 Refresh = Key.F5,
						 ResetNode = Key.R,
						 Rename = Key.F2,
						 Duplicate = Key.D,
						 Bypass = Key.B,
						 LockPreview = Key.F,
						 Underlay = Key.G,
						 Navigate = Key.T,
						 CycleRenderIntent = Key.T,
						 MarkForExport = Key.F3,
						 Delete = Key.Delete,
						 NodeSize = Key.F11,
						 ToggleGizmo = Key.Z,
						 MultiMix = Key.F8,
						 QuickNavigation = Key.OemComma,
						 MapViewer = Key.M,
						 ToggleFlat = Key.V,
						 Screenshot = Key.F9,
						 DebugConsole = Key.F12,
						 SuspendEngine = Key.OemTilde,
						 NewFile = Key.N,
						 OpenFile = Key.O,
						 SaveFile = Key.S,
						 ZoomSelection = Key.D2,
						 ZoomExtents = Key.D0,
						 Zoom100 = Key.D1,
						 PortalMenu = Key.P,
						 Help = Key.F1,
						 ReplaceNode = Key.Q,
						 ExecuteBuild = Key.B,
						 BuildSettings = Key.B,
						 Options = Key.O,
						 TabTerrain = Key.F1,
						 TabSky = Key.F2,
						 TabProject = Key.F3,
						 TabVariables = Key.F4,
						 Show2DViewer = Key.F6,
						 Undo = Key.Z,
						 Redo = Key.Y;
	}

	#region Connection Types

	/// <summary>
	/// The visual style to use for the node connections
	/// </summary>
	public enum ConnectionType
	{
		/// <summary>
		/// Use a standard line (Default)
		/// </summary>
		Simple,

		/// <summary>
		/// Use a basier curve
		/// </summary>
		Bezier,

		/// <summary>
		/// Use a circuit-like line
		/// </summary>
		Circuit
	}

	#endregion


	#region struct Messages

	/// <summary>
	/// The nested structs only group const strings and have no instance fields, so a text is read
	/// by path, for example Messages.SaveDirty.Title.
	/// </summary>
	public struct Messages
	{
		public struct SaveDirty
		{
			public const string Title = "Save changes";
			public const string Message = "There are unsaved changes. Would you like to save the file before proceeding?";
		}

		public struct OpenCorrupt
		{
			public const string Title = "File may be corrupt";
			public const string Message = "The file may be corrupt. Gaea will try to recover it. If a node is damaged or missing, it will be replaced with a dummy node.";
		}

		

		/// <summary>
		/// Besides Title and Message, holds three option labels: compacting memory, clearing the
		/// viewport cache and clearing all cache.
		/// </summary>
		public struct MemoryCleanup
		{
			public const string Title = "Memory Cleanup";
			public const string Message = "Select how you would like to clean up Gaea's memory usage. The current usage can be seen below.";
			public const string B1Compact = "Compact Memory";
			public const string B2Viewport = "Clear Viewport Cache";
			public const string B3All = "Clear all cache";
		}
	}

	#endregion
}
