/*
 * Manages the dock layout of the main window through AvalonDock: it shows, hides and creates tool
 * panels, saves and loads layouts as XML, and swaps into and out of two fullscreen layouts. Panel
 * controls are kept in the DockContent cache, keyed by content id, so the same instance is reused
 * each time a layout is rebuilt. Loading follows a fixed order: capture the live content into the
 * cache, detach it from the old anchorables, deserialize, then capture again. Fullscreen state
 * lives in isFullscreen, and the pre-fullscreen layout is held in temp.layout under Paths.Cache.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AvalonDock;
using AvalonDock.Layout;
using Serilog;

using DalsaTec.Gaea.Areas;
using AvalonDock.Layout.Serialization;

namespace DalsaTec.Gaea;

public partial class Shell
{
	/// <summary>
	/// Fullscreen layout with the Viewport as the only docked anchorable. The empty panes keep
	/// their Id attributes. Every other window is listed under Hidden, with a PreviousContainerId
	/// naming one of those panes, so a window shown again from this layout returns to its matching
	/// pane.
	/// </summary>
	private const string fviewport =
		"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
		"<LayoutRoot>\r\n" +
		"  <RootPanel Orientation=\"Vertical\">\r\n" +
		"    <LayoutAnchorablePaneGroup DockWidth=\"2.5751852570800517*\" DockHeight=\"1.0317125736006636*\" FloatingWidth=\"2321.333333333333\" FloatingHeight=\"610.6666666666666\" FloatingLeft=\"1269.3333333333333\" FloatingTop=\"79.33333333333333\" Orientation=\"Horizontal\">\r\n" +
		"      <LayoutAnchorablePane DockWidth=\"2.5751852570800517*\" FloatingWidth=\"2321.333333333333\" FloatingHeight=\"610.6666666666666\" FloatingLeft=\"1269.3333333333333\" FloatingTop=\"79.33333333333333\">\r\n" +
		"        <LayoutAnchorable Title=\"Viewport\" ContentId=\"Viewport.Main\" IsSelected=\"true\" FloatingLeft=\"1269.3333333333333\" FloatingTop=\"79.33333333333333\" FloatingWidth=\"2321.333333333333\" FloatingHeight=\"610.6666666666666\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:09\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"      </LayoutAnchorablePane>\r\n" +
		"    </LayoutAnchorablePaneGroup>\r\n" +
		"    <LayoutPanel DockHeight=\"0.9682874263993364*\" Orientation=\"Horizontal\">\r\n" +
		"      <LayoutPanel DockWidth=\"4.491712852302278*\" Orientation=\"Vertical\">\r\n" +
		"        <LayoutPanel DockHeight=\"2.0286436148651155*\" Orientation=\"Horizontal\">\r\n" +
		"          <LayoutAnchorablePane DockWidth=\"1.4248147429199483*\" Id=\"476b9ffd-bf95-4075-b574-c002bbe84dac\" />\r\n" +
		"        </LayoutPanel>\r\n" +
		"        <LayoutPanel DockHeight=\"1.9713563851348845*\" Orientation=\"Horizontal\">\r\n" +
		"          <LayoutAnchorablePane DockWidth=\"0.508287147697723*\" DockHeight=\"1.5317018230546635*\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" FloatingLeft=\"792\" FloatingTop=\"1032\" Id=\"46438143-60be-4425-a2a5-db4944babcd5\" />\r\n" +
		"          <LayoutAnchorablePane DockWidth=\"4*\" Id=\"35654885-529d-4805-89be-769500aa11c4\" />\r\n" +
		"          <LayoutAnchorablePaneGroup Orientation=\"Vertical\">\r\n" +
		"            <LayoutAnchorablePane DockWidth=\"0.741535551994957*\" DockHeight=\"2.3552505706661635*\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" FloatingLeft=\"1904\" FloatingTop=\"986.6666666666666\" Id=\"c5f149b4-ef39-4e0e-b020-26f47019308b\" />\r\n" +
		"            <LayoutAnchorablePane DockHeight=\"0.8059767091106049*\" FloatingWidth=\"965.3333333333333\" FloatingHeight=\"279.3333333333333\" FloatingLeft=\"1865.3333333333333\" FloatingTop=\"1069.3333333333333\" Id=\"8c315212-21c9-4aef-8404-56f08a28018d\" />\r\n" +
		"          </LayoutAnchorablePaneGroup>\r\n" +
		"        </LayoutPanel>\r\n" +
		"      </LayoutPanel>\r\n" +
		"      <LayoutAnchorablePaneGroup Orientation=\"Vertical\">\r\n" +
		"        <LayoutAnchorablePane DockHeight=\"1.1953566299541862*\" Id=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" />\r\n" +
		"      </LayoutAnchorablePaneGroup>\r\n" +
		"    </LayoutPanel>\r\n" +
		"  </RootPanel>\r\n" +
		"  <TopSide />\r\n" +
		"  <RightSide />\r\n" +
		"  <LeftSide />\r\n" +
		"  <BottomSide />\r\n" +
		"  <FloatingWindows />\r\n" +
		"  <Hidden>\r\n" +
		"    <LayoutAnchorable Title=\"Toolbox\" ContentId=\"Graph.Toolbox\" IsSelected=\"true\" FloatingLeft=\"792\" FloatingTop=\"1032\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"46438143-60be-4425-a2a5-db4944babcd5\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Graph\" ContentId=\"Graph.Main\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"35654885-529d-4805-89be-769500aa11c4\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"2D View\" ContentId=\"Viewport.2D\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"476b9ffd-bf95-4075-b574-c002bbe84dac\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Properties\" ContentId=\"Properties.Main\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Build\" ContentId=\"Properties.Build\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Assets\" ContentId=\"Properties.Assets\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Terminal\" ContentId=\"Shell.Terminal\" IsSelected=\"true\" FloatingLeft=\"1865.3333333333333\" FloatingTop=\"1069.3333333333333\" FloatingWidth=\"965.3333333333333\" FloatingHeight=\"279.3333333333333\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"8c315212-21c9-4aef-8404-56f08a28018d\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Explorer\" ContentId=\"Explorer.Tree\" IsSelected=\"true\" FloatingLeft=\"1904\" FloatingTop=\"986.6666666666666\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"c5f149b4-ef39-4e0e-b020-26f47019308b\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"  </Hidden>\r\n" +
		"</LayoutRoot>";

	/// <summary>
	/// Same structure as fviewport, but the Terminal is docked in the top pane group. The Viewport
	/// is hidden and points back to the pane that the Terminal uses in fviewport.
	/// </summary>
	private const string fterminal =
		"<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
		"<LayoutRoot>\r\n" +
		"  <RootPanel Orientation=\"Vertical\">\r\n" +
		"    <LayoutAnchorablePaneGroup DockWidth=\"2.5751852570800517*\" DockHeight=\"1.0317125736006636*\" FloatingWidth=\"2321.333333333333\" FloatingHeight=\"610.6666666666666\" FloatingLeft=\"1269.3333333333333\" FloatingTop=\"79.33333333333333\" Orientation=\"Horizontal\">\r\n" +
		"      <LayoutAnchorablePane DockWidth=\"2.5751852570800517*\" FloatingWidth=\"2321.333333333333\" FloatingHeight=\"610.6666666666666\" FloatingLeft=\"1269.3333333333333\" FloatingTop=\"79.33333333333333\">\r\n" +
		"        <LayoutAnchorable Title=\"Terminal\" ContentId=\"Shell.Terminal\" IsSelected=\"true\" FloatingLeft=\"1269.3333333333333\" FloatingTop=\"79.33333333333333\" FloatingWidth=\"2321.333333333333\" FloatingHeight=\"610.6666666666666\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:09\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"      </LayoutAnchorablePane>\r\n" +
		"    </LayoutAnchorablePaneGroup>\r\n" +
		"    <LayoutPanel DockHeight=\"0.9682874263993364*\" Orientation=\"Horizontal\">\r\n" +
		"      <LayoutPanel DockWidth=\"4.491712852302278*\" Orientation=\"Vertical\">\r\n" +
		"        <LayoutPanel DockHeight=\"2.0286436148651155*\" Orientation=\"Horizontal\">\r\n" +
		"          <LayoutAnchorablePane DockWidth=\"1.4248147429199483*\" Id=\"476b9ffd-bf95-4075-b574-c002bbe84dac\" />\r\n" +
		"        </LayoutPanel>\r\n" +
		"        <LayoutPanel DockHeight=\"1.9713563851348845*\" Orientation=\"Horizontal\">\r\n" +
		"          <LayoutAnchorablePane DockWidth=\"0.508287147697723*\" DockHeight=\"1.5317018230546635*\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" FloatingLeft=\"792\" FloatingTop=\"1032\" Id=\"46438143-60be-4425-a2a5-db4944babcd5\" />\r\n" +
		"          <LayoutAnchorablePane DockWidth=\"4*\" Id=\"35654885-529d-4805-89be-769500aa11c4\" />\r\n" +
		"          <LayoutAnchorablePaneGroup Orientation=\"Vertical\">\r\n" +
		"            <LayoutAnchorablePane DockWidth=\"0.741535551994957*\" DockHeight=\"2.3552505706661635*\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" FloatingLeft=\"1904\" FloatingTop=\"986.6666666666666\" Id=\"c5f149b4-ef39-4e0e-b020-26f47019308b\" />\r\n" +
		"            <LayoutAnchorablePane DockHeight=\"0.8059767091106049*\" FloatingWidth=\"965.3333333333333\" FloatingHeight=\"279.3333333333333\" FloatingLeft=\"1865.3333333333333\" FloatingTop=\"1069.3333333333333\" Id=\"8c315212-21c9-4aef-8404-56f08a28018d\" />\r\n" +
		"          </LayoutAnchorablePaneGroup>\r\n" +
		"        </LayoutPanel>\r\n" +
		"      </LayoutPanel>\r\n" +
		"      <LayoutAnchorablePaneGroup Orientation=\"Vertical\">\r\n" +
		"        <LayoutAnchorablePane DockHeight=\"1.1953566299541862*\" Id=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" />\r\n" +
		"      </LayoutAnchorablePaneGroup>\r\n" +
		"    </LayoutPanel>\r\n" +
		"  </RootPanel>\r\n" +
		"  <TopSide />\r\n" +
		"  <RightSide />\r\n" +
		"  <LeftSide />\r\n" +
		"  <BottomSide />\r\n" +
		"  <FloatingWindows />\r\n" +
		"  <Hidden>\r\n" +
		"    <LayoutAnchorable Title=\"Toolbox\" ContentId=\"Graph.Toolbox\" IsSelected=\"true\" FloatingLeft=\"792\" FloatingTop=\"1032\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"46438143-60be-4425-a2a5-db4944babcd5\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Graph\" ContentId=\"Graph.Main\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"35654885-529d-4805-89be-769500aa11c4\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"2D View\" ContentId=\"Viewport.2D\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"476b9ffd-bf95-4075-b574-c002bbe84dac\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Properties\" ContentId=\"Properties.Main\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Build\" ContentId=\"Properties.Build\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Assets\" ContentId=\"Properties.Assets\" IsSelected=\"true\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"bb2b450a-de02-4ecb-8dbe-8c32fd2df8a9\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Viewport\" ContentId=\"Viewport.Main\" IsSelected=\"true\" FloatingLeft=\"1865.3333333333333\" FloatingTop=\"1069.3333333333333\" FloatingWidth=\"965.3333333333333\" FloatingHeight=\"279.3333333333333\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"8c315212-21c9-4aef-8404-56f08a28018d\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"    <LayoutAnchorable Title=\"Explorer\" ContentId=\"Explorer.Tree\" IsSelected=\"true\" FloatingLeft=\"1904\" FloatingTop=\"986.6666666666666\" FloatingWidth=\"1280\" FloatingHeight=\"1392\" CanClose=\"true\" LastActivationTimeStamp=\"10/15/2026 19:23:36\" PreviousContainerId=\"c5f149b4-ef39-4e0e-b020-26f47019308b\" PreviousContainerIndex=\"0\" CanAutoHide=\"false\" CanDockAsTabbedDocument=\"false\" />\r\n" +
		"  </Hidden>\r\n" +
		"</LayoutRoot>";

	/// <summary>
	/// Handlers are bound to action ids under the Window group. All panel handlers end in
	/// TogglePanel, so the same action both opens and closes its panel.
	/// </summary>
	private void RegisterWindowActions()
	{
		R("window.viewport", "Viewport", "Window", CommandShowViewport);
		R("window.graph", "Graph", "Window", CommandShowGraph);
		R("window.toolbox", "Toolbox", "Window", CommandShowToolbox);
		R("window.toolbox-in-graph", "Toolbox in Graph", "Window", CommandShowToolboxInGraph);
		R("window.view2d", "2D View", "Window", CommandShowView2D);
		R("window.explorer", "Explorer", "Window", CommandShowExplorer);
		R("window.variables", "Variables", "Window", CommandShowVariables);
		R("window.properties", "Properties", "Window", CommandShowProperties);
		R("window.terminal", "Terminal", "Window", CommandShowTerminal);
		R("window.readouts", "Readouts", "Window", CommandShowReadouts);
		R("window.build", "Build", "Window", CommandShowBuild);
		R("window.assets", "Assets", "Window", CommandShowAssets);
		R("window.connections", "Connections", "Window", CommandShowConnections);

		// Both fullscreen actions use plain F11 and F12 and share isFullscreen. Pressing F12 while
		// the viewport is fullscreen therefore restores the saved layout instead of switching to
		// the terminal layout.
		R("window.fullscreen-viewport", "Fullscreen Viewport", "Window", CommandFullscreenViewport, Key.F11, ModifierKeys.None);
		R("window.fullscreen-terminal", "Fullscreen Terminal", "Window", CommandFullscreenTerminal, Key.F12, ModifierKeys.None);

		R("window.layout.load", "Load Layout", "Window", CommandLoadLayout);
		R("window.layout.save", "Save Layout", "Window", CommandSaveLayout);
		// The lambda reads the current RememberLayout option. CommandRememberLayout receives the
		// new value when the action is toggled.
		R("window.layout.remember", "Remember Layout on Close", "Window", CommandRememberLayout, () => User.Options.Application.RememberLayout);
		R("window.layout.save-default", "Save Current as Default", "Window", CommandSaveDefaultLayout);
		R("window.layout.reset", "Reset to Default Layout", "Window", CommandResetLayout);
		R("window.layout.factory-reset", "Reset to Factory Defaults", "Window", CommandFactoryResetLayout);
		
		// Seeds DockContent with the controls already in the dock manager, so later layout loads
		// reuse them instead of creating new instances.
		CaptureExistingDockContent();
	}

	/// <summary>
	/// Ignores any user default file. Discarding temp.layout means a later restore from fullscreen
	/// cannot bring back a layout taken before this reset.
	/// </summary>
	private void CommandFactoryResetLayout()
	{
		DeleteNonFullscreenLayout();
		BuildDefaultLayout();
		RememberLayout();
	}

	/// <summary>
	/// If temp.layout is missing, LoadLayout falls through to CommandResetLayout.
	/// </summary>
	private void RestoreNonFullscreenLayout()
	{
		LoadLayout($@"{Paths.Cache}\temp.layout");
	}

	private void StoreNonFullscreenLayout()
	{
		SaveLayout($@"{Paths.Cache}\temp.layout");
	}
	
	private static void DeleteNonFullscreenLayout()
	{
		File.Delete($@"{Paths.Cache}\temp.layout");
	}

	/// <summary>
	/// Entering fullscreen first snapshots the current layout to temp.layout. The embedded layout
	/// is then written to full.layout, because the serializer reads from a file path. Leaving
	/// fullscreen reloads the snapshot.
	/// </summary>
	private void CommandFullscreenViewport()
	{
		if (isFullscreen)
		{
			RestoreNonFullscreenLayout();
			isFullscreen = false;
		}
		else
		{
			StoreNonFullscreenLayout();
			File.WriteAllText($@"{Paths.Cache}\full.layout", fviewport);
			LoadLayout($@"{Paths.Cache}\full.layout");
			isFullscreen = true;
		}
	}

	private void CommandFullscreenTerminal()
	{
		Log.Debug("STACK!" + Environment.StackTrace);		
		if (isFullscreen)
		{
			RestoreNonFullscreenLayout();
			isFullscreen = false;
		}
		else
		{
			StoreNonFullscreenLayout();
			File.WriteAllText($@"{Paths.Cache}\full.layout", fterminal);
			LoadLayout($@"{Paths.Cache}\full.layout");
            // full.layout is only needed while deserializing, so it is removed right after
            // LoadLayout returns.
            File.Delete($@"{Paths.Cache}\full.layout");
			isFullscreen = true;
            // Focus is queued at Render priority so it runs after LoadLayout has rebuilt the dock
            // tree, not while the terminal control may still be detached.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            {
                O.Terminal.FocusInput();
            });
		}
	}
	
	
	/// <summary>
	/// Toggles the toolbox overlay inside the graph area, separate from the docked Toolbox panel.
	/// The saved option always matches the visibility this call chose.
	/// </summary>
	private static void CommandShowToolboxInGraph()
	{
		if (O.GraphArea.Toolbox.Visibility == Visibility.Visible)
		{
			WPF.FadeOutAndCollapse(O.GraphArea.Toolbox, 0.5, 0);
			User.Options.Toolbox.InGraph = false;
		}
		else
		{
			WPF.FadeInAndShow(O.GraphArea.Toolbox, 0.15, 0);
			User.Options.Toolbox.InGraph = true;
		}
	}
	
	private static void CommandRememberLayout(bool remember)
	{
		User.Options.Application.RememberLayout = remember;
	}

	/// <summary>
	/// Saves the current layout as the user default, then mirrors it to LastLayoutFile when
	/// remembering is on. Deleting temp.layout drops any pre-fullscreen snapshot, so restoring from
	/// fullscreen afterwards resets instead.
	/// </summary>
	private void CommandSaveDefaultLayout()
	{
		DeleteNonFullscreenLayout();
		SaveLayout(UserDefaultFile);
		RememberLayout();
	}

	/// <summary>
	/// Writes LastLayoutFile only while the RememberLayout option is set; otherwise this does
	/// nothing.
	/// </summary>
	private void RememberLayout()
	{
		if (User.Options.Application.RememberLayout)
		{
			SaveLayout(LastLayoutFile);
		}
	}

	private void CommandShowViewport()
	{
		TogglePanel(Viewport);
	}

	private void CommandShowGraph()
	{
		TogglePanel(Graph);
	}

	private void CommandShowView2D()
	{
		TogglePanel(Viewport2D);
	}

	private void CommandShowExplorer()
	{
		TogglePanel(Explorer);
	}

	private void CommandShowVariables()
	{
		TogglePanel(Variables);
	}

	private void CommandShowProperties()
	{
		TogglePanel(Properties);
	}

	private void CommandShowToolbox()
	{
		TogglePanel(Toolbox);
	}

	private void CommandShowBuild()
	{
		TogglePanel(Build);
	}

	private void CommandShowTerminal()
	{
		TogglePanel(Terminal);
	}

	private void CommandShowAssets()
	{
		TogglePanel(Assets);
	}

	private void CommandShowConnections()
	{
		TogglePanel(Connections);
	}

	private void CommandShowReadouts()
	{
		TogglePanel(Readouts);
	}

	/// <summary>
	/// The dialog passes the chosen path to LoadLayout, so a missing or malformed file takes the
	/// same fallbacks as any other load.
	/// </summary>
	private void CommandLoadLayout()
	{
		FileDialogs.Load(
			new FileDialogOptions
			{
				Title = "Load Layout",
				Filter = "Layouts (*.layout)|*.layout|XML Layouts (*.xml)|*.xml",
				InitialDirectory = Paths.Settings,
			},
			LoadLayout
		);
	}

	private void CommandSaveLayout()
	{
		FileDialogs.Save(
			new FileDialogOptions
			{
				Title = "Save Layout",
				Filter = "Layouts (*.layout)|*.layout|XML Layouts (*.xml)|*.xml",
				InitialDirectory = Paths.Settings,
			},
			SaveLayout
		);
	}

	/// <summary>
	/// Prefers UserDefaultFile and falls back to BuildDefaultLayout. LoadLayout calls back here
	/// only when a file is absent, and this method loads UserDefaultFile only after File.Exists
	/// confirms it, so the two do not recurse into each other.
	/// </summary>
	private void CommandResetLayout()
	{
		DeleteNonFullscreenLayout();
		if (File.Exists(UserDefaultFile))
		{
			LoadLayout(UserDefaultFile);
		}
		else
		{
			BuildDefaultLayout();
		}

		RememberLayout();
	}

	private void SaveLayout(string file)
	{
		// For a bare name such as "my.layout" the directory is empty, so nothing is created and
		// the file is written relative to the current working directory.
		string? directory = Path.GetDirectoryName(file);
		if (!string.IsNullOrWhiteSpace(directory))
		{
			Directory.CreateDirectory(directory);
		}

		// Serializes the dock manager's whole layout tree, including hidden anchorables, into the
		// file.
		XmlLayoutSerializer serializer = new(DockManager);
		serializer.Serialize(file);
	}

	private void LoadLayout(string file)
	{
		// A missing file resets the layout instead of leaving it unchanged.
		if (!File.Exists(file))
		{
			CommandResetLayout();
			return;
		}

		// A file that fails the check is passed to MoveBrokenLayoutAside. The current layout and
		// its content stay attached, because the return comes before any detaching.
		if (!LooksLikeXml(file))
		{
			MoveBrokenLayoutAside(file);
			return;
		}

		// Snapshot taken before detaching, so every live control is in DockContent when the
		// callback asks for it.
		CaptureExistingDockContent();

		XmlLayoutSerializer serializer = new(DockManager);

		// AvalonDock calls this once for each content element it reads. The model arrives without
		// content, and the handler decides what to attach.
		serializer.LayoutSerializationCallback += (_, args) =>
		{
			string contentId = args.Model.ContentId;

			// Cancelling drops the element from the loaded layout. Ids that WindowType does not
			// know are discarded here, so GetOrCreateDockContent never throws during a load.
			if (string.IsNullOrWhiteSpace(contentId) || !WindowType.ContainsKey(contentId))
			{
				args.Cancel = true;
				return;
			}

			// Reuses the cached control when there is one. Otherwise a new instance is created
			// from WindowType.
			args.Content = GetOrCreateDockContent(contentId);

			// Titles stored in the file are replaced by the current ones from WindowTitles when an
			// entry exists.
			if (WindowTitles.TryGetValue(contentId, out string? title))
			{
				args.Model.Title = title;
			}

			if (args.Model is LayoutAnchorable anchorable)
			{
				ApplyDockWindowRules(anchorable);
			}
		};

		// Controls must be released from the old anchorables before new ones take them, because a
		// WPF element can have only one logical parent.
		DetachCurrentDockContent();

		try
		{
			serializer.Deserialize(file);
			// Recaptures the content so the cache matches what the new layout holds.
			CaptureExistingDockContent();
		}
		catch (Exception)
		{
			// Any failure while deserializing rebuilds the built-in layout. The content was
			// already detached, so the rebuilt layout has to supply it again.
			BuildDefaultLayout();
		}
	}

	/// <summary>
	/// Three cases: a panel absent from the layout is created through ShowPanel; a hidden one is
	/// shown, selected and activated; any other is hidden. A panel that is docked but sits behind
	/// another tab therefore gets hidden, not brought to the front.
	/// </summary>
	internal void TogglePanel(string contentId)
	{
		LayoutAnchorable? panel = FindAnchorable(contentId);

		if (panel is null)
		{
			ShowPanel(contentId);
			return;
		}

		if (panel.IsHidden)
		{
			panel.Show();
			panel.IsSelected = true;
			panel.IsActive = true;
		}
		else
		{
			panel.Hide();
		}
	}

	/// <summary>
	/// Unknown ids are ignored silently. An existing panel is always selected and activated,
	/// whether or not it was hidden.
	/// </summary>
	private void ShowPanel(string contentId)
	{
		if (!WindowType.ContainsKey(contentId))
		{
			return;
		}

		LayoutAnchorable? panel = FindAnchorable(contentId);

		if (panel is not null)
		{
			if (panel.IsHidden)
			{
				panel.Show();
			}

			panel.IsSelected = true;
			panel.IsActive = true;
			return;
		}

		// The Terminal does not use its own default pane. It is placed by ShowTerminal.
		if (contentId == Terminal)
		{
			ShowTerminal();
			return;
		}

		// Other panels go into the default pane for their id, which is created if needed.
		LayoutAnchorablePane pane = GetOrCreateDefaultPane(contentId);
		panel = CreateAnchorable(contentId);

		pane.Children.Add(panel);
		panel.IsSelected = true;
		panel.IsActive = true;
	}

	/// <summary>
	/// Does nothing when the panel is not in the layout.
	/// </summary>
	private void HidePanel(string contentId)
	{
		LayoutAnchorable? panel = FindAnchorable(contentId);
		if (panel is null)
		{
			return;
		}

		panel.Hide();
	}

	/// <summary>
	/// Target order: the docked pane that holds the Graph, then the first non-empty anchorable pane
	/// under the root panel, then the Graph's default pane. The Terminal therefore opens as a tab
	/// beside the Graph when possible.
	/// </summary>
	private void ShowTerminal()
	{
		LayoutAnchorablePane? targetPane =
			FindDockedPaneContainingAny(Graph)
			?? DockManager.Layout.RootPanel.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault(p => p.ChildrenCount > 0)
			?? GetOrCreateDefaultPane(Graph);

		LayoutAnchorable terminal = CreateAnchorable(Terminal);

		targetPane.Children.Add(terminal);
		terminal.IsSelected = true;
		terminal.IsActive = true;
	}

	/// <summary>
	/// Builds a new anchorable around the cached or newly created control.
	/// </summary>
	private LayoutAnchorable CreateAnchorable(string contentId)
	{
		LayoutAnchorable anchorable = new()
		{
			ContentId = contentId,
			Content = GetOrCreateDockContent(contentId),
			Title = WindowTitles.GetValueOrDefault(contentId, contentId),
		};

		ApplyDockWindowRules(anchorable);

		return anchorable;
	}

	/// <summary>
	/// Each content id maps to at most one control instance, which lives in DockContent for the
	/// life of the shell.
	/// </summary>
	private object GetOrCreateDockContent(string contentId)
	{
		if (DockContent.TryGetValue(contentId, out object? content))
		{
			return content;
		}

		if (!WindowType.TryGetValue(contentId, out Type? type))
		{
			throw new InvalidOperationException($"Unknown dock window: {contentId}");
		}

		// Activator.CreateInstance needs a public parameterless constructor on the registered
		// type; it throws when there is none. The null check covers the remaining case.
		content = Activator.CreateInstance(type)
			?? throw new InvalidOperationException($"Could not create dock window: {contentId}");

		DockContent[contentId] = content;

		return content;
	}

	/// <summary>
	/// Entries with a blank id or no content are skipped. Existing cache entries are overwritten
	/// with the instance that is currently live.
	/// </summary>
	private void CaptureExistingDockContent()
	{
		if (DockManager.Layout is null)
		{
			return;
		}

		foreach (LayoutAnchorable anchorable in EnumerateAnchorables())
		{
			if (!string.IsNullOrWhiteSpace(anchorable.ContentId) && anchorable.Content is not null)
			{
				DockContent[anchorable.ContentId] = anchorable.Content;
			}
		}
	}

	/// <summary>
	/// Clears Content on every anchorable but keeps the anchorables, so the DockContent cache is
	/// the only place still holding the controls.
	/// </summary>
	private void DetachCurrentDockContent()
	{
		if (DockManager.Layout is null)
		{
			return;
		}

		foreach (LayoutAnchorable anchorable in EnumerateAnchorables())
		{
			anchorable.Content = null;
		}
	}
}
