/*
 * The main window's start. The window has no XAML: InitializeComponent creates the named elements
 * through ConnectNamedElements and places them (menu bar on top, status bar at the bottom, the
 * docking manager and the alerts in the middle). The areas it created are handed to the dock
 * content cache, so the layout shows the same instances the O shortcuts reach. Shell_Loaded
 * registers the actions, opens the last (or default) layout, wires the areas and services,
 * starts listening for gaea:// links and shows the start screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Protocol;

namespace DalsaTec.Gaea;

public partial class Shell
{
	private void InitializeComponent()
	{
		ConnectNamedElements();

		Title = "Gaea";
		Width = 1600;
		Height = 900;
		AllowDrop = true;
		Content = RootElement;
		RootElement.LayoutTransform = UIScaler;

		// Menu bar: the menus, the file name and the window buttons.
		DockPanel.SetDock(MenuBar, Dock.Top);
		var menu = new Menu();
		menu.Items.Add(Submenu("File", mnuMRU, Submenu("Autosave", mnuSaveTime5, mnuSaveTime10, mnuSaveTime15, mnuSaveTime30, mnuSaveTime99,
			mnuAutosaveEntry1, mnuAutosaveEntry2, mnuAutosaveEntry3, mnuAutosaveEntry4, mnuAutosaveEntry5)));
		var edit = Submenu("Edit", miUndo, miCut, miCopy, miPaste, miCopyProperties, miPasteProperties, miRename, miDuplicate, miDelete);
		edit.SubmenuOpened += MiEdit_OnSubmenuOpened;
		menu.Items.Add(edit);
		var graph = Submenu("Graph", miZoomSelection2, miShowGrid2, miSnapToGrid2, miSnapToItems2, miSelectAncestors, miSelectDescendants,
			miGroupUnGroup2, miStackUnStack, miCombineNodes2, MiMoveSelected2);
		graph.SubmenuOpened += MiGraph_OnSubmenuOpened;
		menu.Items.Add(graph);
		AddItems(miNode, miRefresh, miRenameNode, miReset, miDuplicateNode, miBypass, miBookmark, miPin, miPinUnderlay, miIgnoreUnderlay, miExport,
			MiReplaceNode, miInsertChokepoint, miPortals, miDeleteNode, miCopyNodeProperties, miPasteNodeProperties, miNodeViewport, miMutate,
			miSetNodeColor, AddItems(miOverrideResolution, mnuOverride0, mnuOverride1, mnuOverride2, mnuOverride3, mnuOverride4, mnuOverride5, mnuOverride6),
			miNodePresets);
		miNode.Header = "Node";
		menu.Items.Add(miNode);
		menu.Items.Add(Submenu("Bake", miBakeSelected, miBakeLoadCache, miBakeUnbakeSelected, miBakeUnbakeAll, miBakeResolution1, miBakeResolution2,
			miBakeResolution3, miBakeResolution4, miBakeResolution5, miBakePersistData, miPassiveBakingWhenIdle));
		miRegionsPreview.Icon = iconRegionPreview;
		var preview = Submenu("Preview", miResolution0K, miResolution1K, miResolution2K, miResolution4K, miResolution8K, sepRegion, miRegions,
			miVResolution0K1, miVResolution1K1, miVResolution2K1, miVResolution4K1, miVResolution8K1, miRegionsPreview);
		preview.Icon = iconResolution1;
		preview.SubmenuOpened += MiPreview_OnSubmenuOpened;
		menu.Items.Add(preview);
		menu.Items.Add(Submenu("Engine", mnuToggleEngine));
		menu.Items.Add(Submenu("Screenshot", mnuShotDirect2, mnuGraphScreenshot2, mnuShotBrowse2, mnuShotOpenFolder2));
		menu.Items.Add(Submenu("Window", AddItems(miUiScale, mi80, mi100, mi110, mi120, mi125, mi130, mi150, mi175), mnuLayouts));
		mnuLayouts.Header = "Layouts";
		mnuMRU.Header = "Recent Files";
		miOverrideResolution.Header = "Override Resolution";
		miNodePresets.Header = "Presets";
		miPortals.Header = "Portals";
		miSetNodeColor.Header = "Node Color";
		miRegions.Header = "Regions";
		miRegionsPreview.Header = "Region Preview";
		miCombineNodes2.Header = "Combine Nodes";
		MiMoveSelected2.Header = "Move Selected";
		mnuLayouts.SubmenuOpened += MnuLayouts_OnSubmenuOpened;
		mnuUndo.Header = "Undo";
		menu.Items.Add(mnuUndo);
		var buttons = new StackPanel { Orientation = Orientation.Horizontal };
		buttons.Children.Add(bUpdate);
		buttons.Children.Add(bAbout);
		buttons.Children.Add(btnMax);
		DockPanel.SetDock(buttons, Dock.Right);
		MenuBar.Children.Add(buttons);
		DockPanel.SetDock(menu, Dock.Left);
		MenuBar.Children.Add(menu);
		DockPanel.SetDock(txbFileName, Dock.Left);
		MenuBar.Children.Add(txbFileName);
		DockPanel.SetDock(dirtyMarker, Dock.Left);
		MenuBar.Children.Add(dirtyMarker);
		var chrome = new Grid();
		chrome.Children.Add(dragRectangle);
		chrome.Children.Add(ShineRect);
		MenuBar.Children.Add(chrome);
		RootElement.Children.Add(MenuBar);

		// Status bar.
		DockPanel.SetDock(StatusBar, Dock.Bottom);
		var status = new StackPanel { Orientation = Orientation.Horizontal };
		status.Children.Add(btnMemory);
		status.Children.Add(btnCPU);
		btnCPU.Click += btnCPU_Click;
		status.Children.Add(LicenseText);
		status.Children.Add(AppStatusText);
		status.Children.Add(StatusText);
		StatusBar.Child = status;
		RootElement.Children.Add(StatusBar);

		// Middle: the docking manager, the graph toolbar and the alerts over them.
		var graphTools = new StackPanel { Orientation = Orientation.Horizontal };
		var graphMenu = new Menu();
		graphMenu.Items.Add(miZoomSelection);
		graphMenu.Items.Add(miShowGrid);
		graphMenu.Items.Add(miSnapToGrid);
		graphMenu.Items.Add(miSnapToItems);
		graphTools.Children.Add(graphMenu);
		graphTools.Children.Add(tglEngine);
		GraphToolbarBorder.Child = graphTools;
		GraphToolbarBorder.HorizontalAlignment = HorizontalAlignment.Center;
		GraphToolbarBorder.VerticalAlignment = VerticalAlignment.Bottom;
		Root.Children.Add(DockManager);
		Root.Children.Add(GraphToolbarBorder);
		Root.Children.Add(Alerts);
		RootElement.Children.Add(Root);

		// The menu items reach their registered actions through QA (ExecuteActionFromElement); QA
		// also fills in each caption and shortcut from the action.
		Act("edit.undo", miUndo);
		Act("edit.cut", miCut);
		Act("edit.copy", miCopy);
		Act("edit.paste", miPaste);
		Act("edit.copy-properties", miCopyProperties, miCopyNodeProperties);
		Act("edit.paste-properties", miPasteProperties, miPasteNodeProperties);
		Act("node.rename", miRename, miRenameNode);
		Act("node.duplicate", miDuplicate, miDuplicateNode);
		Act("node.delete", miDelete, miDeleteNode);
		Act("graph.zoom-selection", miZoomSelection, miZoomSelection2);
		Toggle("graph.show-grid", miShowGrid, miShowGrid2);
		Toggle("graph.snap-to-grid", miSnapToGrid, miSnapToGrid2);
		Toggle("graph.snap-to-items", miSnapToItems, miSnapToItems2);
		Act("node.select-ancestors", miSelectAncestors);
		Act("node.select-descendants", miSelectDescendants);
		Act("node.group-or-ungroup", miGroupUnGroup2);
		Act("node.stack-or-unstack", miStackUnStack);
		Act("bake.selected", miBakeSelected);
		Act("bake.load-cache", miBakeLoadCache);
		Act("bake.unbake-selected", miBakeUnbakeSelected);
		Act("bake.unbake-all", miBakeUnbakeAll);
		Toggle("bake.persist-data", miBakePersistData);
		Toggle("bake.passive-when-idle", miPassiveBakingWhenIdle);
		Act("node.refresh", miRefresh);
		Act("node.reset-defaults", miReset);
		Act("node.bypass", miBypass);
		Act("node.bookmark", miBookmark);
		Act("node.lock-preview-toggle", miPin);
		Act("node.toggle-underlay", miPinUnderlay);
		Act("node.ignore-underlay", miIgnoreUnderlay);
		Act("node.toggle-save", miExport);
		Act("node.replace", MiReplaceNode);
		Act("node.chokepoint", miInsertChokepoint);
		Act("node.show-viewport", miNodeViewport);
		Act("node.mutate", miMutate);
		Act("engine.toggle", mnuToggleEngine);
		Act("screenshot.save-viewport", mnuShotDirect2);
		Act("screenshot.save-graph-as", mnuGraphScreenshot2);
		Act("screenshot.save-viewport-as", mnuShotBrowse2);
		Act("screenshot.open-folder", mnuShotOpenFolder2);
		// Parameters as the refresh code reads them: bake steps 1024 to 16384 (UpdateBakeResolution),
		// scales (RefreshUiScaleCommandUiCore), autosave minutes with 999 for the "99" item.
		var bakes = new[] { miBakeResolution1, miBakeResolution2, miBakeResolution3, miBakeResolution4, miBakeResolution5 };
		for (int i = 0; i < bakes.Length; i++)
		{
			ActWith("bake.set-resolution", bakes[i], 1024 << i);
		}
		foreach (var (item, scale) in new[] { (mi80, 0.8), (mi100, 1.0), (mi110, 1.1), (mi120, 1.2), (mi125, 1.25), (mi130, 1.3), (mi150, 1.5), (mi175, 1.75) })
		{
			ActWith("ui.set-scale", item, scale);
		}
		foreach (var (item, minutes) in new[] { (mnuSaveTime5, 5), (mnuSaveTime10, 10), (mnuSaveTime15, 15), (mnuSaveTime30, 30), (mnuSaveTime99, 999) })
		{
			ActWith("autosave.set-interval-minutes", item, minutes);
		}
		// Preview resolutions 512 to 8192, as UpdateResolutions checks them, in the menu and the viewport set.
		var previews = new[] { (miResolution0K, miVResolution0K1), (miResolution1K, miVResolution1K1), (miResolution2K, miVResolution2K1),
			(miResolution4K, miVResolution4K1), (miResolution8K, miVResolution8K1) };
		for (int i = 0; i < previews.Length; i++)
		{
			foreach (var item in new[] { previews[i].Item1, previews[i].Item2 })
			{
				item.Header = DalsaTec.Gaea.Resources.Localization.Commands.ResourceManager.GetString($"preview.resolution-{512 << i}");
				ActWith("preview.set-resolution", item, 512 << i);
			}
		}
		// Override resolutions: 0 clears the override (BuildNodeBakeQuality), then the build sizes 512 to 16384.
		var overrides = new[] { mnuOverride0, mnuOverride1, mnuOverride2, mnuOverride3, mnuOverride4, mnuOverride5, mnuOverride6 };
		for (int i = 0; i < overrides.Length; i++)
		{
			int resolution = i == 0 ? 0 : 256 << i;
			overrides[i].Header = i == 0 ? "None" : $"{resolution} x {resolution}";
			ActWith("build.spec", overrides[i], resolution);
		}
		// The node menu's combine entries, and its colours (0 clears the colour, 1 to 16 are the mark brushes).
		MenuItem? combine = null;
		WPF.AddSubmenu(miCombineNodes2, ref combine, "node.combine-inputs", "Combine as Inputs", Execute);
		WPF.AddSubmenu(miCombineNodes2, ref combine, "node.combine-mixer", "Mixer as Color Layers", Execute);
		WPF.AddSubmenu(miCombineNodes2, ref combine, "node.combine-layers", "Layers as Normal Layers", Execute);
		GraphControl.AddColorMenuItems(miSetNodeColor);
		// Title bar and graph toolbar buttons (btnMax and tglEngine already click through Execute).
		QA.SetActionId(btnMax, "window.maximize");
		QA.SetActionId(tglEngine, "engine.toggle");
		QA.SetActionId(bUpdate, "shell.check-updates");
		bUpdate.Click += Execute;
		QA.SetActionId(bAbout, "shell.about");
		bAbout.Click += Execute;

		// The areas made above are the ones the layout shows (GetOrCreateDockContent reuses them).
		DockContent[Viewport] = ViewportArea;
		DockContent[Viewport2D] = Viewport2DArea;
		DockContent[Toolbox] = ToolboxArea;
		DockContent[Graph] = GraphArea;
		DockContent[Explorer] = ExplorerArea;
		DockContent[Variables] = VariablesArea;
		DockContent[Readouts] = ReadoutsArea;
		DockContent[Connections] = ConnectionsArea;
		DockContent[Terminal] = TerminalArea;
		DockContent[Properties] = EditorArea;
		DockContent[Build] = BuildArea;
		DockContent[Assets] = AssetArea;
	}

	private static void Act(string id, params MenuItem[] items)
	{
		foreach (var item in items)
		{
			QA.SetActionId(item, id);
		}
	}

	private static void ActWith(string id, MenuItem item, object parameter)
	{
		QA.SetActionId(item, id);
		QA.SetParameter(item, parameter);
	}

	/// <summary>
	/// State actions take the item's checked state as their parameter.
	/// </summary>
	private static void Toggle(string id, params MenuItem[] items)
	{
		foreach (var item in items)
		{
			item.IsCheckable = true;
			QA.SetUseCheckedState(item, true);
			QA.SetActionId(item, id);
		}
	}

	private static MenuItem Submenu(string header, params Control[] items) => AddItems(new MenuItem { Header = header }, items);

	private static MenuItem AddItems(MenuItem parent, params Control[] items)
	{
		foreach (var item in items)
		{
			parent.Items.Add(item);
		}
		return parent;
	}

	private void Shell_Loaded(object sender, RoutedEventArgs e)
	{
		try
		{
			RegisterShellActions();
			SetupServices();
			SetupInterface();
			// The last layout file is written only while RememberLayout is on, so it is
			// read back only then; otherwise the user default or the built-in layout opens.
			if (User.Options.Application.RememberLayout)
			{
				LoadLayout(LastLayoutFile);
			}
			else
			{
				CommandResetLayout();
			}
			// A new, empty project first, so the graph tabs below have a terrain to list.
			SetupInitialState();
			SetupGraphArea();
			SetupViewportArea();
			SetupDataViewArea();
			LoadAutosaveInterval();
			StartTimers();
			PassiveCleanup();
			ProtocolWatcher.ProtocolTriggered += ProtocolWatcher_ProtocolTriggered;
			ProtocolWatcher.Start();
			if (!O.Arguments.NoStart)
			{
				CommandShowStartPage();
			}
			StartAnimations();
			// WPF raises SubmenuOpened only on an item that has children, so the undo, region
			// preview and layouts menus are filled once here; their handlers refill them on opening.
			GenerateUndoMenuItems();
			PopulateRegionsMenu(miRegionsPreview, true);
			MnuLayouts_OnSubmenuOpened(null, null);
		}
		catch (Exception ex)
		{
			Serilog.Log.Verbose("action-73715C" + ": " + ex);
		}
	}

	/// <summary>
	/// A gaea:// link queued by Gaea.Protocol; the watcher calls this on the UI thread.
	/// </summary>
	private void ProtocolWatcher_ProtocolTriggered(string payload)
	{
		Serilog.Log.Verbose("action-600342");
		ProtocolHandler.Handle(payload);
	}
}
