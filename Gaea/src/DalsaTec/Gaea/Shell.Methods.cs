/*
 * Runs the shell's baking and update-check commands. Baking the active node, or every node that
 * needs it, passes the same gates in order. It refuses on a community-edition license, validates,
 * forces a save, and requires the project file to exist on disk. It then asks for confirmation
 * when the estimated bake memory exceeds a third of installed RAM. The bake itself runs on a
 * thread pool task, and that task's UI updates are queued back through the Dispatcher. The update
 * check compares the latest manifest version with the running assembly version and shows either
 * the update dialog or an up-to-date notice.
 */
using System.Windows.Threading;
using System.Diagnostics;
using System.Reflection;
using Hardware.Info;
using Humanizer;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Resources.Localization;
using static DalsaTec.Gaea.Debug;
using System.IO;
using System.Windows;
using Serilog;
using System.Windows.Input;
using Mouse = System.Windows.Input.Mouse;

namespace DalsaTec.Gaea;

public partial class Shell
{
	#region Baking

	/// <summary>
	/// Bakes current node
	/// </summary>
	internal async Task BakeSelectedNode()
	{
		IL("action-A070F2");

		// Community Edition can't bake
		if (LicenseInfo.IsCommunityEdition)
		{
			MboxService.MBox(
				this,
				"Baking is not available in the Commuity Edition as higher resolutions are not accessible.", "Baking unavailable",
				MessageBoxButton.OK, QTaskDialogIcon.Information);
			return;
		}

		// Node data must be valid
		if (!ValidateCurrentNodeBake())
			return;

		// Force save
		SaveFile();

		// Check if file exists
		if (!File.Exists(ProjectSession.Filename))
		{
			// This check runs after the forced save, so a project that the save has written to
			// disk passes here.
			MboxService.MBox(
				this, "You must save this file to bake it.", "The file must be saved before baking.", MessageBoxButton.OK,
				QTaskDialogIcon.Information);
			return;
		}

		// Counts the nodes this bake touches from the active node at the session's bake
		// resolution, along with an estimated size that is compared below against installed RAM in
		// megabytes.
		var (nodeCount, estimatedMemory) = NodeCacheBaker.CountAndSize(
			O.ActiveNode!,
			ProjectSession.CurrentTerrainState.BakeResolution);
		var machineSpecs = new HardwareInfo();
		machineSpecs.RefreshMemoryList();
		// Module capacities are summed in bytes as decimal, then divided twice by 1024 to give
		// megabytes. For example, two 8 GiB modules give 17179869184 bytes, which is 16384 MB, so
		// the warning fires when the estimate exceeds 5461 MB after integer division by 3.
		var totalMemory = (long)machineSpecs.MemoryList.ToArray().Sum(x => (decimal)x.Capacity) / 1024 / 1024;
		if (estimatedMemory > totalMemory / 3)
		{
			var bakeMemoryWarningResult = TD.YesNo(
				"Memory Warning!",
				"This bake may run out of RAM!",
				$"You need to bake {nodeCount} nodes, resulting in approximately {estimatedMemory.Megabytes()}." +
				$"\n\nYou may not have enough memory. Do you still wish to proceed?",
				"Alternatively, you can bake a few nodes at a time, starting from the earliest node in the graph, and save memory.",
				QTaskDialogIcon.Warning);
			// Only an explicit No cancels; any other result carries on with the bake.
			if (bakeMemoryWarningResult.Result == QTaskDialogButtonResult.No)
				return;
		}

		ShowAlert(
			"Please wait...",
			$"Baking at {ProjectSession.CurrentTerrainState.BakeResolution} may take some time depending on the number of nodes.",
			autoDismiss: true);

		using ProgressDialog dialog =
			new("Baking", $"{O.ActiveNode.Name} is being baked. Please wait...");

		// Bake root node
		await Task.Run(() =>
		{
			try
			{
				// This runs on a thread pool thread. A failure is logged and reported, and the
				// early return skips the second save and the completion event.
				NodeCacheBaker.BakeNode(O.ActiveNode);
			}
			catch (Exception ex)
			{
				IL($"{"action-A09A46"}: {ex}");

				// UI work from the background task must go through the Dispatcher; BeginInvoke
				// queues it without blocking the worker.
				Dispatcher.BeginInvoke(DispatcherPriority.Render,
					new Action(() => ShowAlert("Error!", ex.Message, AlertType.Error, true)));

				return;
			}

			// Update node and save
			Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
			{
				// The file is saved a second time only after a successful bake, and listeners get
				// the completion event on the UI thread.
				SaveFile();

				ShowAlert(
					"Success!", "Baking finished successfully", AlertType.Success,
					autoDismiss: true);

				// Raise event
				O.ActiveNode.RaiseNodeBakeCompleted(EventArgs.Empty);
			}));
		});
	}

	/// <summary>
	/// Bakes every node that requires baking through NodeCacheBaker.RunBake after license,
	/// node-count, validation, confirmation, save and file-existence gates. The memory estimate is
	/// taken only when there is an active node.
	/// </summary>
	private async void BakeNodeGates()
	{
		// Community Edition can't bake
		if (LicenseInfo.IsCommunityEdition)
		{
			MboxService.MBox(
				this,
				"Baking is not available in the Commuity Edition as higher resolutions are not accessible.", "Baking unavailable",
				MessageBoxButton.OK, QTaskDialogIcon.Information);
			return;
		}

		// Check if file has at least one node
		if (O.Graph.Nodes.Length < 1)
		{
			MboxService.MBox(
				this, "There are no nodes in the project", "No nodes to bake", MessageBoxButton.OK,
				QTaskDialogIcon.Information);
			return;
		}

		// Check if node is baked

		if (!ValidateRequiredBakeNodes())
			return;

		// Prompt

		var result = MboxService.MBox(
			this, "Are you sure you want to bake all nodes that require baking?", "Bake required nodes?",
			MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;
		// Either Cancel or No stops the bake.
		if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
			return;

		SaveFile();

		// Check if file exists
		if (!File.Exists(ProjectSession.Filename))
		{
			MboxService.MBox(
				this, "You must save this file to bake it.", "The file must be saved before baking.", MessageBoxButton.OK,
				QTaskDialogIcon.Information);
			return;
		}

		// Without an active node the memory warning is skipped and the bake goes ahead directly.
		if (O.ActiveNode != null)
		{
			var (count, mem) = NodeCacheBaker.CountAndSize(
				O.ActiveNode,
				ProjectSession.CurrentTerrainState.BakeResolution);

			var hardwareInfo = new HardwareInfo();
			hardwareInfo.RefreshMemoryList();
			var totalMemory = (long)hardwareInfo.MemoryList.ToArray().Sum(x => (decimal)x.Capacity) /
			                  1024 /
			                  1024;
			if (mem > totalMemory / 3)
			{
				var uiResult =
					TD.YesNo(
						"Memory Warning!", Messages.Shell_BakeGates_MemWarning_Title,
						string.Format(Messages.Shell_BakeGates_MemWarning_Msg, count, mem.Megabytes()),
						Messages.Shell_BakeGates_MemWarning_Footer,
						QTaskDialogIcon.Warning);
				if (uiResult.Result == QTaskDialogButtonResult.No)
					return;
			}
		}

		// The wait cursor covers the whole background bake and is cleared once the awaited task
		// returns.
		Mouse.OverrideCursor = Cursors.Wait;

		// Bake required node tree
		await Task.Run(() => NodeCacheBaker.RunBake());

		Mouse.OverrideCursor = null;

		MboxService.MBox(
			this, Messages.Shell_BakeGates_BakeSuccess, "Gaea",
			MessageBoxButton.OK, QTaskDialogIcon.Information);

		// Raise event
		O.ActiveNode?.RaiseNodeBakeCompleted(EventArgs.Empty);
	}

	#endregion Baking

	/// <summary>
	/// Checks for updates
	/// </summary>
	private async void CheckForUpdatesInternal()
	{
		IL("action-8C96E5");
		try
		{
			Mouse.OverrideCursor = Cursors.Wait;
			// A manifest already held by UpdateService is reused; otherwise a new one is
			// requested.
			var manifest = UpdateService.LastManifest ?? await UpdateService.GetUpdateToken();
			Mouse.OverrideCursor = null;

			// An update counts only when the manifest version is strictly greater than the running
			// assembly version; a null manifest falls through to the up-to-date dialog.
			if (manifest != null && manifest.Version > Assembly.GetExecutingAssembly()
													   .GetName()
													   .Version)
			{
				O.Shell?.bUpdate?.Visible();
				bUpdate.Visible();
				await UpdateService.ShowUpdateDialog(bUpdate);
			}
			else
			{
				var options = new QTaskDialogOptions
							  {
								  Title = "DalsaTec Gaea " + Assembly.GetExecutingAssembly().GetName().Version,
								  MainInstruction = "You're up-to-date!",
								  Content =
									  "Congratulations! You're running the latest version of Gaea with the most recent feature updates!\n\nIf you would like to re-install Gaea, visit\n<a href=\"https://dalsatec.example/download\">https://dalsatec.example/download</a>",
								  Icon = QTaskDialogIcon.Information,
								  Buttons = [
									  QTaskDialogButton.Ok("_OK", QTaskDialogButtonKind.Primary)
								  ],
								  ButtonLayout = QTaskDialogButtonLayout.Classic,
								  DefaultButtonId = "ok",
								  CancelButtonId = "ok",
								  AllowHyperlinks = true,
								  LinkClicked = _ => Process.Start("explorer.exe", "https://dalsatec.example/download")
							  };

				_ = await QTaskDialog.ShowAsync(this, options);
			}
		}
		catch (Exception ex)
		{
			// The cursor is reset here too, because an exception from the manifest request skips
			// the reset inside the try.
			Mouse.OverrideCursor = null;
			IL($"{"action-E3B2FB"}: {ex}");

			Log.Error(
				$"Failed to check {Constants.UpdateManifestUrl}:" +
				$"\n{ex}");
		}
	}
}
