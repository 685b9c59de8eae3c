/*
 * Lets the user edit a road node's points in a dialog window and writes them back to the node. The
 * embedded road control reports edits and history changes. Only final point changes restart a 250
 * ms debounce timer. When the timer fires, the control's points are copied into Node.RoadNodes and
 * the node is rebuilt. A change to any other node closes the window, and closing runs any pending
 * rebuild before detaching every handler. Two event-argument types carry spline edit indices and a
 * sorted selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Editors;
using DalsaTec.Gaea.Nodes;
using Serilog;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea.Editors;

/// <summary>
/// Interaction logic for RoadEditor.xaml
/// </summary>
public partial class RoadEditor : Window
{
	/// <summary>
	/// Restarted on each final edit, so the node is written and rebuilt only after 250 ms pass
	/// without another final edit.
	/// </summary>
	private readonly System.Windows.Threading.DispatcherTimer _renderDebounceTimer;

	public Gaea.Nodes.Road Node { get; set; }

	public RoadEditor()
	{
		Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, Dark.Net.Theme.Dark);

		InitializeComponent();

		// A failure while applying the UI scale is logged and construction continues.
		try
		{
			UIScaler.ScaleX = O.Shell.UIScale;
			UIScaler.ScaleY = O.Shell.UIScale;
			Width *= O.Shell.UIScale;
			Height *= O.Shell.UIScale;
		}
		catch (Exception ex)
		{
			Log.Error(ex.ToString());
		}

		_renderDebounceTimer = new System.Windows.Threading.DispatcherTimer
		{
			Interval = TimeSpan.FromMilliseconds(250d)
		};
		_renderDebounceTimer.Tick += RenderDebounceTimer_Tick;

		Loaded += RoadEditor_Loaded;
		Closed += RoadEditor_Closed;

		G.AfterNodeChanged += G_AfterNodeChanged;
	}

	private void G_AfterNodeChanged(Engine.Fx.Node sender)
	{
		// Closing here also flushes any pending edit into this editor's node before the handlers
		// are removed.
		if (sender != this.Node)
		{
			this.Close();
		}
	}


	private void RoadEditor_Loaded(object sender, RoutedEventArgs e)
	{
		surface.Mode = RenderSurfaceMode.LastRender;

		// Points are loaded before the handlers are attached, so the explicit calls below set the
		// undo and redo buttons and schedule the first build.
		road.SetPoints(Node.RoadNodes, true);
		road.PointsChanged += Road_PointsChanged;
		road.HistoryChanged += Road_HistoryChanged;
		road.SplineOutlineBrush = WPF.GetBrush(BrushName.Blue, BrushSet.Transparent);
		road.SplineBrush = WPF.GetBrush(BrushName.Blue, BrushSet.Transparent);
		road.SplineThickness = 2;
		Road_HistoryChanged(this, EventArgs.Empty);
		RenderRoad();
	}

	private void Road_PointsChanged(object? sender, RoadPointsChangedEventArgs e)
	{
		// Intermediate changes are ignored and do not delay or trigger a rebuild.
		if (!e.IsFinal)
		{
			return;
		}

		RenderRoad();
	}

	private void Road_HistoryChanged(object? sender, EventArgs e)
	{
		PART_Undo.IsEnabled = road.CanUndo;
		PART_Redo.IsEnabled = road.CanRedo;
	}

	private void RenderRoad()
	{
		// Stop then Start resets the interval: final edits at 0 ms and 200 ms give a single build
		// at about 450 ms.
		_renderDebounceTimer.Stop();
		_renderDebounceTimer.Start();
	}

	private void RenderDebounceTimer_Tick(object? sender, EventArgs e)
	{
		_renderDebounceTimer.Stop();
		// The timer is stopped first so one burst of edits gives exactly one rebuild.
		Node.RoadNodes = road.Points;
		B.SafelyBuildNode(Node);
	}

	private void Undo_Click(object sender, RoutedEventArgs e)
	{
		road.Undo();
	}

	private void Redo_Click(object sender, RoutedEventArgs e)
	{
		road.Redo();
	}

	private void Delete_Click(object sender, RoutedEventArgs e)
	{
		road.DeleteSelected();
	}

	private void BtnClear_OnClick(object sender, RoutedEventArgs e)
	{
		road.Clear();
	}

	private void RoadEditor_Closed(object? sender, EventArgs e)
	{
		// A pending rebuild is run now and the timer stopped, so no tick can write to the node
		// after the window is gone.
		if (_renderDebounceTimer.IsEnabled)
		{
			RenderDebounceTimer_Tick(this, EventArgs.Empty);
		}
		_renderDebounceTimer.Stop();
		_renderDebounceTimer.Tick -= RenderDebounceTimer_Tick;
		road.PointsChanged -= Road_PointsChanged;
		road.HistoryChanged -= Road_HistoryChanged;
		G.AfterNodeChanged -= G_AfterNodeChanged;
	}

	private void Help_Click(object sender, RoutedEventArgs e)
	{
		var uri = new Uri("Resources\\Documentation\\PathEditor.md", UriKind.Relative);
		var helpWindow = new BrowserWindow(title: "Vector Editor Help", uri, BrowserWindowMode.Sidebar, owner: null, style: null, BrowserCssMode.Append);
		helpWindow.Show();
	}
}

public sealed class SplineEditEventArgs(SplineEditKind kind, IEnumerable<int>? indices = null) : EventArgs
{
	public SplineEditKind Kind
	{
		get;
	} = kind;

	/// <summary>
	/// Indices are copied into an array when the event args are created, and null becomes an empty
	/// list.
	/// </summary>
	public IReadOnlyList<int> Indices
	{
		get;
	} = indices?.ToArray() ?? Array.Empty<int>();
}

public sealed class SplineSelectionChangedEventArgs : EventArgs
{
	public SplineSelectionChangedEventArgs(IEnumerable<int> selectedIndices, int primaryIndex)
	{
		// Stored as a copy sorted in ascending order, while the primary index is kept exactly as
		// passed, with no check against the list.
		SelectedIndices = selectedIndices.OrderBy(x => x).ToArray();
		PrimaryIndex = primaryIndex;
	}

	public IReadOnlyList<int> SelectedIndices { get; }
	public int PrimaryIndex { get; }
}
