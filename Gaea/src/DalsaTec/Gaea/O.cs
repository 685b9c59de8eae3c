/*
 * Holds the application's shared state in one static class. Area and control properties read
 * through Shell on every access and give null while Shell is unset; node properties forward to
 * ProjectSession, and AfterNodeChanged forwards subscriptions to G's event. The load, start and
 * event flags are plain switches that other code reads. Doc creates, deletes and renames project
 * variables through V.
 */
using DalsaTec.Gaea.Controls;
using System;
using System.CodeDom;
using System.Collections.Generic;
using DalsaTec.Gaea.Areas;
using System.Windows;
using System.Windows.Threading;
using Humanizer;
using DalsaTec.Gaea.Engine;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Helpers;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using OperationCanceledException = System.OperationCanceledException;

namespace DalsaTec.Gaea
{
	// A container for Gaea's global variables.
	internal static class O
	{
		// Root UI controller (exposes areas and windows).
		internal static Shell Shell { get; set; }
		/// <summary>
		/// Stores nothing here; reads and writes go straight to ProjectSession.
		/// </summary>
		internal static Node SelectedNode { get => ProjectSession.SelectedNode; set => ProjectSession.SelectedNode = value; }
		internal static Node ActiveNode => ProjectSession.ActiveNode;
		/// <summary>
		/// Null while the session has no terrain.
		/// </summary>
		internal static Dictionary<int, Node> Nodes => ProjectSession.Terrain?.Nodes;

		internal static ViewportArea ViewportArea => Shell?.ViewportArea;
		internal static Viewport2DArea View2D => Shell?.Viewport2DArea;
		/// <summary>
		/// Viewport2DArea and View2D return the same area, as do ViewportArea and Viewport3DArea.
		/// </summary>
		internal static Viewport2DArea Viewport2DArea => Shell?.Viewport2DArea;
		internal static ViewportArea Viewport3DArea => Shell?.ViewportArea;
		/// <summary>
		/// Handlers are attached to G's event, so removal must also go through here or through G.
		/// </summary>
		internal static event Action<Node> AfterNodeChanged { add => G.AfterNodeChanged += value; remove => G.AfterNodeChanged -= value; }
		internal static BuildArea BuildArea => Shell?.BuildArea;
		internal static AssetArea AssetArea => Shell?.AssetArea;
		internal static ToolboxArea ToolboxArea => Shell?.ToolboxArea;
		internal static GraphArea GraphArea => Shell?.GraphArea;
		internal static PropertyArea PropertyArea => Shell?.EditorArea;
		internal static ViewportControl Viewport => ViewportArea?.Viewport;
		internal static GraphControl Graph => GraphArea?.graph;

		internal static TerminalArea TerminalArea => Shell?.TerminalArea;
		public static TerminalControl Terminal => TerminalArea.terminal;

		internal static ExplorerArea Explorer => Shell?.ExplorerArea;

		public static List<MapViewer> MapViewers = new List<MapViewer>();

		// CLI Arguments processor.
		internal static Arguments Arguments { get; set; } = null;
		internal static Dictionary<Guid, BitmapSource> CLUTPreviews = null;

		internal static AnnotationHost annotationHost = new AnnotationHost();
		/// <summary>
		/// One black pen, 2 units wide, shared by every caller.
		/// </summary>
		internal static readonly Pen pen = new Pen(Brushes.Black, 2);

		public static bool Verbose { get; set; }

		#region Events and Delegates

		public delegate void InterfaceScaleChangedHandler(double scale);
		public static event InterfaceScaleChangedHandler InterfaceScaleChanged;

		#endregion

		// Disable a few event handlers in some situations
		internal static bool IsLoading { get; set; } = false;
		internal static bool IsStarting { get; set; } = true;
		public static bool AllowCursorOverride { get; set; } = true;

		internal static bool AreEventsDisabled { get; set; } = false;

		/// <summary>
		/// DisableEvents and EnableEvents do not count calls: one EnableEvents after two
		/// DisableEvents turns events back on.
		/// </summary>
		public static void DisableEvents()
		{
			AreEventsDisabled = true;
		}

		public static void EnableEvents()
		{
			AreEventsDisabled = false;
		}

		// x1.00 default UI scale.
		public static double UIScale { get; set; } = 1.0;

		internal static void SetInterfaceScale(double scale = 1.0)
		{
			// UIScale is set before the event is raised, so handlers that read it see the new
			// scale.
			UIScale = scale;
			RaiseInterfaceScaleChanged(scale);
		}

		internal static void UpdateStatus(string text = "", bool isError = false)
		{
			// BeginInvoke queues the update and returns at once, so this can be called from any
			// thread; the text changes later at Render priority.
			Shell.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
			{
				Shell.StatusText.Text = text;
			});
		}

		/// <summary>
		/// The project's variables as the variable editors create, rename and delete them.
		/// </summary>
		internal static class Doc
		{
			/// <summary>Sets the named variable to the value, creating it when missing; returns the value.</summary>
			internal static T CreateVariable<T>(string name, T value)
			{
				// An existing variable gets the value as an invariant-culture string, so 0.5 is
				// written as "0.5" under any locale. A new one is typed Text for strings and Float
				// for everything else, an int 3 included.
				if (V.Variables.ContainsKey(name))
				{
					V.SetVariableValue(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
				}
				else
				{
					V.AddOrUpdateVariable(name, new Variable { Name = name, Value = value, Type = value is string ? VarType.Text : VarType.Float });
				}
				return value;
			}

			/// <summary>Removes the variable and its bindings; false when there was none.</summary>
			internal static bool DeleteVariable(string name)
			{
				if (!V.Variables.ContainsKey(name)) return false;
				V.RemoveVariable(name);
				return true;
			}

			/// <summary>Changes the name the variable shows; its key stays.</summary>
			internal static void RenameVariableDisplayName(string name, string displayName)
			{
				// A missing name throws KeyNotFoundException; otherwise listeners are told about
				// the change.
				V.Variables[name].Name = displayName;
				V.RaiseVariablesRefreshed(V.Variables[name]);
			}
		}

		private static void RaiseInterfaceScaleChanged(double scale)
		{
			// With no subscribers nothing happens.
			InterfaceScaleChanged?.Invoke(scale);
		}
	}
}
