/*
 * Hosts a Viewport2D for the node in NodeId and re-renders it whenever a full or partial build
 * finishes for that node. When the window closes it removes itself from O.MapViewers and unhooks
 * from both build events.
 */
using System.Windows;

namespace DalsaTec.Gaea.UI;

using System.Windows.Threading;
using Dark.Net;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Areas;

/// <summary>
/// Interaction logic for MapViewer.xaml
/// </summary>
public partial class MapViewer
{
	internal Viewport2D area;

	public MapViewer()
	{
		DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark, null);
		InitializeComponent();

		Build.BuildFinished += Build_BuildFinished;
		Build.PartialBuildFinished += Build_BuildFinished;

		Loaded += MapViewer_Loaded;
		Closing += MapViewer_Closing;
	}

	internal int NodeId { get; set; }

	private void MapViewer_Loaded(object sender, RoutedEventArgs e)
	{
		PreviewMouseDown += (_, _) => { WindowsQol.DragWindow(this); };

		// NodeId must be set before Loaded, since the viewport copies it only here.
		area = new Viewport2D { NodeId = NodeId };
		root.Children.Add(area);
	}

	private void MapViewer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
	{
		if (O.MapViewers.Contains(this))
			O.MapViewers.Remove(this);

		Build.BuildFinished -= Build_BuildFinished;
		Build.PartialBuildFinished -= Build_BuildFinished;
	}

	private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
	{
		// The refresh is queued on this window's dispatcher, and area stays null until Loaded,
		// hence the null checks.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
		{
			if (area?.NodeId == node.Id)
				area?.UpdateRender(null);
		});
	}
}
