using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea;

/// <summary>
/// Shell
/// </summary>
public partial class Shell
{
	#region Build Cache

	/// <summary>
	/// Builds current node
	/// </summary>
	/// <param name="resolution">Resolution (Control, Thumbnail or Preview)</param>
	private async void BuildNode(Resolution? resolution, bool suppressModal = false)
	{
		if (BuildManager.Busy || Engine.State.Engine == EngineState.Building || O.IsLoading)
			return;

		if (O.ActiveNode == null)
			return;

		// Marks the build as high quality and clears saved states before the 8K build starts.
		isHQBuild = true;
		oldStates = [];

		// The preview always builds at 8192 regardless of the resolution argument, filling both
		// the proxy and preview caches.
		BuildContext ctx = new(new Resolution(8192))
						   {
							   Cluster = CacheClusters.Proxy | CacheClusters.Preview,
							   Type = BuildContextType.HqBuild
						   };

		// Prepare and execute on another thread
		var tree = Graph.Get(O.ActiveNode)
						.ToArray();

		using ProgressDialog dialog = new("Preparing caches 8K Preview", "Please wait");

		// Caches are built off the UI thread first; rendering starts only after they are ready.
		await Task.Run(() => BuildManager.Build(ctx, tree));

		dialog.Close();

		// The render dialog is created once and reused on later calls.
		if (_px == null)
			_px = new("Rendering 8K Preview", "Please wait");

		await Task.Run(() => BuildManager.Render());
	}

	/// <summary>
	/// Builds current node with the specified resolution
	/// </summary>
	/// <param name="resolution">Resolution</param>
	private async void BuildNodeBakeQuality(int resolution)
	{
		if (O.ActiveNode != null)
		{
			using ProgressDialog dialog = new($"Rendering at {resolution} x {resolution}", "Please wait");
			// A resolution of 0 clears the override so the node falls back to its normal
			// resolution.
			O.ActiveNode.OverrideResolution = resolution == 0
				? null
				: new(resolution);
			SetOverrideResolutionMenuItem();
			await Task.Run(
				() =>
				{
					// With several nodes selected, every selected node gets its resolution and
					// cache chain reset before any is built, and builds run in build order so
					// upstream results exist first.
					if (O.Graph.Selection.NodeCount > 1)
					{
						BuildManager.Reset();
						foreach (var node in O.Graph.Selection.Nodes)
						{
							BuildManager.SetResolution(node.Node);
							Graph.ResetCacheChain(node.Node);
						}

						BuildManager.SaveStates();
						foreach (var node in O.Graph.Selection.Nodes.OrderBy(x => x.Node.BuildOrder))
						{
							BuildManager.Build(node.Node, false);
						}
					}
					else
					{
						BuildManager.Build(O.ActiveNode, true);
					}
				});
			dialog.Close();
		}
	}

	#endregion Build Cache

}
