/*
 * Builds the active node's upstream tree as an 8192 preview, or rebuilds the active node or the
 * selection at a chosen override resolution. Both run the build work on thread pool tasks behind a
 * progress dialog. The 8K path resets the shared oldStates field and sets
 * BuildOrchestrator.CurrentContext itself, while the multi-selection path snapshots node states
 * into oldStates.
 */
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
		// The request is ignored while a build is pending, the engine is building or the project
		// is loading, so no second build starts on top of a running one.
		if (BuildOrchestrator.IsBuildPending || Engine.State.Engine == EngineState.Building || O.IsLoading)
			return;

		if (O.ActiveNode == null)
			return;

		isHQBuild = true;
		oldStates = [];

		// The context asks for 8192 resolution in both the Proxy and Preview cache clusters.
		BuildContext ctx = new(new Resolution(8192))
						   {
							   Cluster = CacheClusters.Proxy | CacheClusters.Preview,
							   Type = BuildContextType.Preview
						   };

		// Prepare and execute on another thread
		var tree = BuildOrchestrator.CollectUpstreamNodes(O.ActiveNode)
						.ToArray();
		// Prepare and Build run as separate awaited tasks, so the preparation dialog can be closed
		// and the rendering dialog shown between them.
		HQBuildScope scope = new() { tree = tree, shell = this };
		BuildOrchestrator.CurrentContext = ctx;

		using ProgressDialog dialog = new("Preparing caches 8K Preview", "Please wait");

		await Task.Run(scope.Prepare);

		dialog.Close();

		// _px is created only when absent, and this method does not close it.
		if (_px == null)
			_px = new("Rendering 8K Preview", "Please wait");

		await Task.Run(scope.Build);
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
			// A resolution of 0 clears the override; any other value, such as 4096, becomes a 4096
			// override.
			O.ActiveNode.OverrideResolution = resolution == 0
				? null
				: new(resolution);
			SetOverrideResolutionMenuItem();
			await Task.Run(
				() =>
				{
					if (O.Graph.Selection.NodeCount > 1)
					{
						BuildOrchestrator.CurrentContext = new BuildContext();
						foreach (var node in O.Graph.Selection.Nodes)
						{
							node.Node.OverrideResolution = O.ActiveNode.OverrideResolution;
							ProjectSession.ClearNodeCaches(node.Node.Id);
						}

						// States are captured after the caches are cleared and before any node is
						// built.
						oldStates = O.Graph.Selection.Nodes.ToDictionary(x => x.Node, x => x.Node.State);
						// Nodes are built one at a time in ascending BuildOrder.
						foreach (var node in O.Graph.Selection.Nodes.OrderBy(x => x.Node.BuildOrder))
						{
							BuildOrchestrator.BuildNode(node.Node, false);
						}
					}
					else
					{
						BuildOrchestrator.BuildNode(O.ActiveNode, true);
					}
				});
			dialog.Close();
		}
	}

	#endregion Build Cache

}
