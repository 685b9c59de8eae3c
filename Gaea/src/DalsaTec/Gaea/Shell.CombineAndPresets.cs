/*
 * Creates Combine, Mixer or Layers nodes that take their inputs from the current graph selection,
 * and builds and applies the per-node-type preset menus. It also checks whether baking may start
 * and warns before region changes. Smaller helpers save screenshots, start the passive timer, log
 * loaded modules and sync the toolbar and menu check states. The three multi-node builders share
 * one pattern. Each saves the engine state, holds the engine in Standby while it edits the graph
 * with dispatcher processing suspended, and restores the saved state on every exit path, including
 * early returns.
 */
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

namespace DalsaTec.Gaea
{
	public partial class Shell : Window
	{
		/// <summary>
		/// With one node selected, wires each of that node's outputs into a new Combine. With
		/// several selected, wires output 0 of each into a new Combine in reading order, top to
		/// bottom and then left to right.
		/// </summary>
		public void MultiCombine()
		{
   		// The new node goes to the right of the topmost and bottommost selected nodes, level with
   		// their vertical midpoint. For example, with the first node at (100,50), the last at
   		// (300,250) and a width of 120, rightmostX is 300 and middleY is 150, so the node lands at
   		// (480,150). A lone node with fewer than two outputs, or more than nine selected nodes,
   		// restores the engine and adds nothing. Ports are added until the input count matches the
   		// number of outputs or nodes being wired.
   		Serilog.Log.Verbose("action-F11E11"); using (this.Dispatcher.DisableProcessing()) { EngineState engineState = State.Engine; State.Engine = EngineState.Standby; NodeElement combineElement = null; int selectedCount = Enumerable.Count<Element>(O.Graph.Selection.All, (Element x) => x.GetType() == typeof(NodeElement)); NodeElement selectedElement; switch (selectedCount) { case 0: State.Engine = engineState; return; case 1: selectedElement = GraphArea.graph.SelectedItem as NodeElement; if (selectedElement != null) { int outputCount = selectedElement.Node.Outs.Length; if (outputCount < 2) { State.Engine = engineState; return; } Float2 position = selectedElement.Position; float besideX = (float)(position.X + selectedElement.ActualWidth * 1.5); position = selectedElement.Position; Float2 besidePosition = new Float2(besideX, position.Y); combineElement = AddNode(new Combine(), besidePosition); combineElement.ApplyTemplate(); for (int i = outputCount - combineElement.InPortsGrid.Children.Count; i > 0; i--) { combineElement.Node.AddNewPort(); } for (int i = 0; i < outputCount; i++) { PortElement port = combineElement.InPort(i); GraphArea.graph.CreateConnection(selectedElement, selectedElement.OutPort(i), combineElement, port, false); } } break; default: { Element[] sortedElements = Enumerable.ToArray<Element>(Enumerable.ThenBy<Element, float>(Enumerable.OrderBy<Element, float>(Enumerable.Where<Element>(O.Graph.Selection.All, (Element x) => x is NodeElement), (Element x) => x.Position.Y), (Element x) => x.Position.X)); if (sortedElements.Length > 9) { State.Engine = engineState; return; } NodeElement firstElement = (NodeElement)sortedElements[0]; NodeElement lastElement = (NodeElement)sortedElements[sortedElements.Length - 1]; double rightmostX = Math.Max(firstElement.Position.X, lastElement.Position.X); double verticalSpan = Math.Abs(Math.Min(firstElement.Position.Y, lastElement.Position.Y) - Math.Max(firstElement.Position.Y, lastElement.Position.Y)); double middleY = Math.Min(firstElement.Position.Y, lastElement.Position.Y) + verticalSpan / 2.0; Float2 combinePosition = new Float2((float)(rightmostX + firstElement.ActualWidth * 1.5), (float)middleY); combineElement = O.Graph.AddNode(NodeGraphHub.AddNode(new Combine(), skipEvent: true), combinePosition, true); combineElement.Position = combinePosition; combineElement.ApplyTemplate(); for (int i = selectedCount - combineElement.InPortsGrid.Children.Count; i > 0; i--) { combineElement.Node.AddNewPort(); } for (int i = 0; i < sortedElements.Length; i++) { NodeElement inputElement = (NodeElement)sortedElements[i]; O.Graph.CreateConnection(inputElement, inputElement.OutPort(0), combineElement, combineElement.InPort(i), false); } break; } } State.Engine = engineState; O.Graph.ClearConnectionReferences(); if (combineElement != null) { combineElement.Select(); } }
		}

		/// <summary>
		/// Feeds two to nine selected nodes, in reading order, into one new Mixer.
		/// </summary>
		public void MultiMixer()
		{
   		// Input 0 connects to "In" and input i connects to "Layer{i}". Before wiring each input
   		// after the second, a new port is added, so the fourth input (i=3) reaches Layer3. All
   		// fifteen layer colors are then set whatever the input count: Layer1 to Layer14 take
   		// brushes[1] to brushes[14], and Layer15 wraps to brushes[0].
   		Serilog.Log.Verbose("action-E2FAE6"); using (this.Dispatcher.DisableProcessing()) { EngineState engineState = State.Engine; State.Engine = EngineState.Standby; NodeElement mixerElement = null; int selectedCount = Enumerable.Count<Element>(O.Graph.Selection.All, (Element x) => x.GetType() == typeof(NodeElement)); Element[] sortedElements; NodeElement firstElement; NodeElement lastElement; double width; double rightmostX; double verticalSpan; Float2 position; Mixer mixer; if (selectedCount <= 1) { State.Engine = engineState; return; } sortedElements = Enumerable.Where<Element>(O.Graph.Selection.All, (Element x) => x is NodeElement).OrderBy((Element x) => x.Position.Y).ThenBy((Element x) => x.Position.X) .ToArray(); if (sortedElements.Length > 9) { State.Engine = engineState; return; } firstElement = (NodeElement)sortedElements[0]; lastElement = (NodeElement)sortedElements[sortedElements.Length - 1]; width = firstElement.ActualWidth; rightmostX = Math.Max(firstElement.Position.X, lastElement.Position.X); verticalSpan = Math.Abs(Math.Min(firstElement.Position.Y, lastElement.Position.Y) - Math.Max(firstElement.Position.Y, lastElement.Position.Y)); double middleY = Math.Min(firstElement.Position.Y, lastElement.Position.Y) + verticalSpan / 2.0; position = new Float2((float)(rightmostX + width * 1.5), (float)middleY); mixer = new Mixer(); mixerElement = O.Graph.AddNode(NodeGraphHub.AddNode(mixer, skipEvent: true), position, true); mixerElement.Position = position; mixerElement.ApplyTemplate(); for (int i = 0; i < sortedElements.Length; i++) { NodeElement inputElement = (NodeElement)sortedElements[i]; if (i > 1) { mixerElement.Node.AddNewPort(); } O.Graph.CreateConnection(inputElement, inputElement.OutPort(0), mixerElement, mixerElement.GetPort((i == 0) ? "In" : $"Layer{i}"), false); } mixer.Layer1.Color = LayerEditorPanel.brushes[1]; mixer.Layer2.Color = LayerEditorPanel.brushes[2]; mixer.Layer3.Color = LayerEditorPanel.brushes[3]; mixer.Layer4.Color = LayerEditorPanel.brushes[4]; mixer.Layer5.Color = LayerEditorPanel.brushes[5]; mixer.Layer6.Color = LayerEditorPanel.brushes[6]; mixer.Layer7.Color = LayerEditorPanel.brushes[7]; mixer.Layer8.Color = LayerEditorPanel.brushes[8]; mixer.Layer9.Color = LayerEditorPanel.brushes[9]; mixer.Layer10.Color = LayerEditorPanel.brushes[10]; mixer.Layer11.Color = LayerEditorPanel.brushes[11]; mixer.Layer12.Color = LayerEditorPanel.brushes[12]; mixer.Layer13.Color = LayerEditorPanel.brushes[13]; mixer.Layer14.Color = LayerEditorPanel.brushes[14]; mixer.Layer15.Color = LayerEditorPanel.brushes[0]; State.Engine = engineState; mixerElement.Select(); }
		}

		/// <summary>
		/// Works like MultiMixer but builds a Layers node and sets no layer colors.
		/// </summary>
		public void MultiLayers()
		{
   		// Fewer than two selected nodes or more than nine cancels with the engine restored.
   		// Placement and port naming follow MultiMixer.
   		Serilog.Log.Verbose("action-9395BD"); using (this.Dispatcher.DisableProcessing()) { EngineState engineState = State.Engine; State.Engine = EngineState.Standby; NodeElement layersElement = null; int selectedCount = Enumerable.Count<Element>(O.Graph.Selection.All, (Element x) => x.GetType() == typeof(NodeElement)); if (selectedCount <= 1) { State.Engine = engineState; return; } Element[] sortedElements = Enumerable.Where<Element>(O.Graph.Selection.All, (Element x) => x is NodeElement).OrderBy((Element x) => x.Position.Y).ThenBy((Element x) => x.Position.X) .ToArray(); if (sortedElements.Length > 9) { State.Engine = engineState; return; } NodeElement firstElement = (NodeElement)sortedElements[0]; NodeElement lastElement = (NodeElement)sortedElements[sortedElements.Length - 1]; double rightmostX = Math.Max(firstElement.Position.X, lastElement.Position.X); double verticalSpan = Math.Abs(Math.Min(firstElement.Position.Y, lastElement.Position.Y) - Math.Max(firstElement.Position.Y, lastElement.Position.Y)); double middleY = Math.Min(firstElement.Position.Y, lastElement.Position.Y) + verticalSpan / 2.0; Float2 position = new Float2((float)(rightmostX + firstElement.ActualWidth * 1.5), (float)middleY); Layers layers = new Layers(); layersElement = O.Graph.AddNode(NodeGraphHub.AddNode(layers, skipEvent: true), position, true); layersElement.Position = position; layersElement.ApplyTemplate(); for (int i = 0; i < sortedElements.Length; i++) { NodeElement inputElement = (NodeElement)sortedElements[i]; if (i > 1) { layersElement.Node.AddNewPort(); } O.Graph.CreateConnection(inputElement, inputElement.OutPort(0), layersElement, layersElement.GetPort((i == 0) ? "In" : $"Layer{i}"), false); } State.Engine = engineState; layersElement.Select(); }
		}

		/// <summary>
		/// Returns true, after showing an informational box, when the current terrain has a state
		/// and either some graph node requiring baking is pinned as Baked or the given node
		/// requires baking. Otherwise it returns false silently.
		/// </summary>
		public bool ShowRegionUnbakeWarning(Node node = null)
		{
   		Serilog.Log.Verbose("action-90CA36");        bool result = (ProjectSession.project?.CurrentTerrain?.State != null && Enumerable.Any<Node>(GraphNodes.All, (Node x) => x.StateOverride == StateOverride.Baked && x.Metadata.RequiresBaking)) || (node != null && node.Metadata.RequiresBaking && ProjectSession.project?.CurrentTerrain?.State != null); if (result) { MboxService.MBox(this, Messages.Region_UnbakeWarning_Msg, Messages.Region_UnbakeWarning_Title, MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information); } return result;
		}

		/// <summary>
		/// Rebuilds a preset submenu for one node type. "Create Preset" always comes first. It is
		/// followed either by a separator and one entry per stored preset, or by a disabled "No
		/// presets found..." line.
		/// </summary>
		internal void LoadNodePresets(MenuItem presetMenu, string nodeType)
		{
   		// The early return inside the using keeps the placeholder off menus that list presets.
   		// Each entry's header is the preset name, which MiApplyPreset_Click later uses for lookup.
   		// The tooltip falls back to the name when the description is empty.
   		Serilog.Log.Verbose("action-6E4B40");        presetMenu.Items.Clear(); MenuItem createItem = new MenuItem { Header = "Create Preset" }; createItem.Click += MiCreatePreset_Click; presetMenu.Items.Add(createItem); List<Preset> presetsByType = PresetService.GetPresetsByType(nodeType.Trim()); if (presetsByType.Count > 0) { presetMenu.Items.Add(new Separator()); using (List<Preset>.Enumerator enumerator = presetsByType.GetEnumerator()) { while (enumerator.MoveNext()) { Preset preset = enumerator.Current; MenuItem presetItem = new MenuItem { Header = preset.Name, ToolTip = (string.IsNullOrEmpty(preset.Description) ? preset.Name : preset.Description) }; presetItem.Click += MiApplyPreset_Click; presetMenu.Items.Add(presetItem); } return; } } MenuItem emptyItem = new MenuItem { Header = "No presets found...", IsEnabled = false }; presetMenu.Items.Add(emptyItem);
		}

		/// <summary>
		/// Captures the selected node's settings into a new preset and opens the creation dialog.
		/// </summary>
		private void MiCreatePreset_Click(object sender, RoutedEventArgs e)
		{
   		// Only on a confirmed dialog are all three preset menus rebuilt: the property area, the
   		// shell and the node toolbar. This keeps each of them showing the new preset. The type
   		// name "none" is used when the node or its metadata is null.
   		Serilog.Log.Verbose("action-DED37E");        if (O.Graph.SelectedItem is NodeElement nodeElement) { Preset preset = CreatePreset(nodeElement); CreatePresetWindow createPresetWindow = new CreatePresetWindow(preset) { Owner = this }; createPresetWindow.ShowDialog(); if (createPresetWindow.DialogResult.GetValueOrDefault()) { ProjectSession.Shell.LoadNodePresets(O.PropertyArea.miNodePresets, nodeElement.Node?.Metadata?.Name ?? "none"); ProjectSession.Shell.LoadNodePresets(miNodePresets, nodeElement.Node?.Metadata?.Name ?? "none"); ProjectSession.Shell.LoadNodePresets(O.GraphArea.NodeToolbar.miNodePresets, nodeElement.Node?.Metadata?.Name ?? "none"); } }
		}

		/// <summary>
		/// Applies the clicked preset to the selected node. The preset is found by the menu header
		/// text together with the node's type name, so two presets with the same name and type
		/// cannot be told apart here.
		/// </summary>
		private void MiApplyPreset_Click(object sender, RoutedEventArgs e)
		{
   		// A sender that is not a MenuItem gives a null name. Nothing is applied when the lookup
   		// returns null.
   		Serilog.Log.Verbose("action-93B225");        if (O.Graph.SelectedItem is NodeElement nodeElement) { string presetName = ((sender is MenuItem menuItem) ? menuItem.Header.ToString() : null); Preset preset = PresetService.GetPresetByName(presetName, nodeElement.Node.Metadata.Name); if (preset != null) { PresetService.ApplyPreset(nodeElement.Node, preset, false); } }
		}

		/// <summary>
		/// Snapshots the node's current property values into a new preset object. Storage is left
		/// to the caller's dialog.
		/// </summary>
		private static Preset CreatePreset(NodeElement nodeElement)
		{
   		return PresetService.CreatePreset(nodeElement.Node, nodeElement.Node.GetProperties(), "");
		}

		/// <summary>
		/// Saves a supersampled screenshot named after the project file plus a timestamp, e.g.
		/// "&lt;Screenshots&gt;\\MyTerrain_&lt;timestamp&gt;.png". An alert then offers "Open
		/// Folder".
		/// </summary>
		private void AutoScreenshot()
		{
   			// The alert action runs explorer.exe with /select, which opens the folder with the
   			// saved file highlighted.
   			Serilog.Log.Verbose("action-D193B2"); string screenshotPath = $"{Paths.Screenshots}\\{PathHelper.GetFileTitle(Project.CurrentFile)}_{PathHelper.Timestamp()}.png"; TakeScreenshot(screenshotPath, screenshotSupersample); ShowAlert("Screenshot saved", Path.GetFileName(screenshotPath) + " saved.", AlertType.Information, true, delegate { Process.Start("explorer.exe", "/select,\"" + screenshotPath + "\""); }, "Open Folder", null, true, null);
		}

		/// <summary>
		/// Starts the background pulse and hooks save notifications. Calling it twice would replace
		/// the timer and subscribe Session_FileSaved a second time.
		/// </summary>
		private void StartTimers()
		{
			// A System.Threading.Timer with due time 0 fires PassiveTimer_Pulsed at once, then
			// every 5000 ms on a thread-pool thread rather than the UI thread.
			passiveTimer = new Timer(PassiveTimer_Pulsed, null, 0, 5000);
			ProjectSession.SaveCompleted += new ProjectSession.SaveCompletedHandler(Session_FileSaved);
		}

		/// <summary>
		/// Logs every module loaded into this process whose path lies outside the application
		/// folder, the system folders, the Program Files dotnet folder and the runtime directory.
		/// </summary>
		private void RecordLoadedModules()
		{
			try
			{
   				// Each module is handled in its own try, so one failing module is logged and the
   				// loop continues. When version info cannot be read, company, product and version
   				// are logged as empty strings. Modules with no file name are skipped.
   				using (Process currentProcess = Process.GetCurrentProcess()) { string[] trustedRoots = new string[] { AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.System), Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\dotnet", RuntimeEnvironment.GetRuntimeDirectory() }; foreach (ProcessModule module in currentProcess.Modules) { try { string modulePath = module.FileName ?? string.Empty; if (string.IsNullOrWhiteSpace(modulePath) || PathHelper.PathHasRoot(modulePath, trustedRoots)) { continue; } FileVersionInfo fileVersionInfo = null; try { fileVersionInfo = FileVersionInfo.GetVersionInfo(modulePath); } catch { } Log.Information("External module: {Module} | Path: {Path} | Company: {Company} | Product: {Product} | Version: {Version}", module.ModuleName, modulePath, fileVersionInfo?.CompanyName ?? "", fileVersionInfo?.ProductName ?? "", fileVersionInfo?.FileVersion ?? ""); } catch (Exception ex) { Log.Error(ex, "Module logging error: " + module.ModuleName); } } }
			}
			catch (Exception ex)
			{
				// Reached only when the process or its module list cannot be read at all. Logging
				// stops without affecting startup.
				Log.Error(ex, "Module logging failed.");
			}
		}

		/// <summary>
		/// Once the toolbar exists, fills the bookmark menu and refreshes command enablement so
		/// both reflect current state.
		/// </summary>
		internal void ToolbarLoaded()
		{
   		Serilog.Log.Verbose("action-97CD1F");        UpdateBookmarkMenu(); RefreshCommandUi();
		}

		/// <summary>
		/// Checks the override-resolution menu entry whose command parameter equals the active
		/// node's override X size. With no override, only mnuOverride0 is checked.
		/// </summary>
		internal void SetOverrideResolutionMenuItem()
		{
   		// Every item's parameter must parse as an int, or int.Parse throws. For example, an
   		// override X of 2048 checks the item whose parameter is "2048" and unchecks the rest.
   		// itemX always has a value, so a null overrideX never matches. A missing active node
   		// counts as no override.
   		MenuItem[] overrideItems = new MenuItem[] { mnuOverride0, mnuOverride1, mnuOverride2, mnuOverride3, mnuOverride4, mnuOverride5, mnuOverride6 }; Resolution? overrideResolution = O.ActiveNode?.OverrideResolution; foreach (MenuItem item in overrideItems) { if (!overrideResolution.HasValue) { item.IsChecked = false; } else { int? overrideX = overrideResolution?.X; int? itemX = int.Parse(DalsaTec.Gaea.Commands.QA.GetParameter(item).ToString()); item.IsChecked = (overrideX.GetValueOrDefault() == itemX.GetValueOrDefault() && overrideX.HasValue == itemX.HasValue); } } if (!overrideResolution.HasValue) { mnuOverride0.IsChecked = true; }
		}

		internal void SetBakeResolutionMenuItem()
		{
   		Serilog.Log.Verbose("action-779D21");        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(SetBakeResolutionMenuItem));
		}

		/// <summary>
		/// The engine toggle is shown unchecked while the engine runs and checked while it is
		/// suspended.
		/// </summary>
		private void Build_EngineResumed()
		{
   		Serilog.Log.Verbose("action-8A28E8");        tglEngine.IsChecked = false; Shine();
		}

		private void Build_EngineSuspended()
		{
   		Serilog.Log.Verbose("action-E2CBD3");        tglEngine.IsChecked = true;
		}

		/// <summary>
		/// Checks that the selected node can be baked. It returns false silently with no selection,
		/// and false with a message for a Macro. Otherwise the single node goes through
		/// ValidateBakeChain.
		/// </summary>
		private bool ValidateCurrentNodeBake()
		{
   		Serilog.Log.Verbose("action-ECFAE2");        if (ProjectSession.SelectedNode == null) { return false; } if (ProjectSession.SelectedNode is Macro) { MboxService.MBox(ProjectSession.Shell, "Selected node is a Macro and cannot be baked.", "Cannot bake macro node", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information); return false; } return ValidateBakeChain(new Node[1] { ProjectSession.SelectedNode });
		}

		/// <summary>
		/// Validates the bake chain of every graph node that requires baking. Nodes whose Id
		/// appears in the list from U.GetOrphans are left out.
		/// </summary>
		private bool ValidateRequiredBakeNodes()
		{
   		Serilog.Log.Verbose("action-490A60");        var orphans = U.GetOrphans(); return ValidateBakeChain(Enumerable.ToArray(Enumerable.Where(GraphNodes.All, (Node x) => x.Metadata.RequiresBaking && Enumerable.All(orphans, (Node y) => y.Id != x.Id))));
		}

		/// <summary>
		/// Returns true only when no node's unbaked inputs include a bypassed node or a Macro. It
		/// stops at the first failing node after showing a dialog. An empty sequence returns true.
		/// </summary>
		private static bool ValidateBakeChain(IEnumerable<Node> nodesToValidate)
		{
   		Serilog.Log.Verbose("action-963529");            foreach (Node node in nodesToValidate)
			{
				// Only inputs not already baked matter. A baked upstream node is accepted even
				// when bypassed or a Macro.
				Node[] unbakedInputs = Enumerable.ToArray(Enumerable.Where(BuildOrchestrator.CollectInputNodes(node), (Node x) => x.CacheStatus != NodeCacheStatus.Baked));
				// The bypass check runs first, so a chain with both a bypassed node and a Macro
				// reports only the bypass.
				if (Enumerable.FirstOrDefault(unbakedInputs, (Node x) => x.StateOverride == StateOverride.Bypassed) != null)
				{
					QTaskDialogButton filterButton = QTaskDialogButton.Primary("filterBypassed", "Filter Bypassed nodes", null, null);
					QTaskDialogButton closeButton = QTaskDialogButton.Close("_Close", QTaskDialogButtonKind.Secondary, null);
					List<QTaskDialogButton> buttons = new List<QTaskDialogButton> { filterButton, closeButton };
					QTaskDialogOptions options = new QTaskDialogOptions();
					options.Title = "Cannot Start Baking";
					options.MainInstruction = "Cannot Start Baking";
					options.Content = "Some nodes required for baking are currently bypassed. Please enable those nodes and try again.\n\n";
					options.FooterText = "";
					options.Icon = QTaskDialogIcon.Warning;
					options.Buttons = buttons;
					options.ButtonLayout = QTaskDialogButtonLayout.Classic;
					options.DefaultButtonId = filterButton.Id;
					options.CancelButtonId = closeButton.Id;
					options.AllowHyperlinks = true;
					options.Width = 520.0;
					// Choosing "Filter Bypassed nodes" switches the explorer filter to bypassed
					// nodes so they can be found and re-enabled. Either button still returns
					// false.
					if (QTaskDialog.Show(ProjectSession.Shell, options).ButtonId == filterButton.Id)
					{
						// The filter criteria is set, applied, and then the bypassed-nodes menu
						// entry is passed to CriteriaChanged so the explorer's menu state follows
						// the new filter.
						ProjectSession.Shell.ExplorerArea.FilterCriteria = FilterCriteria.Bypassed;
						ProjectSession.Shell.ExplorerArea.ApplyFilterCriteria();
						ProjectSession.Shell.ExplorerArea.CriteriaChanged(ProjectSession.Shell.ExplorerArea.miBypassedNodes, null);
					}
					return false;
				}
				// A Macro among the unbaked inputs blocks baking for this node.
				if (Enumerable.Any(unbakedInputs, (Node x) => x is Macro))
				{
   		Serilog.Log.Verbose("action-F05E38");                    MboxService.MBox(ProjectSession.Shell, "This node depends on a Macro and cannot be baked.", "Macro Detected in Bake Chain", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
					return false;
				}
			}
			return true;
		}
	}
}
