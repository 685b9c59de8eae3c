/*
 * Builds and wires up the main window. The constructor attaches handlers for window, docking,
 * session, licence, engine and power events. Most of these handlers hand their control updates to
 * the dispatcher with BeginInvoke, so they can be raised from any thread. The Setup methods detach
 * each handler before attaching it, so calling them again leaves exactly one subscription. Command
 * handlers check the project and settings before starting external work such as a network build.
 * Dropped .terrain files go through the save prompt before they are opened.
 */
using AvalonDock;
using AvalonDock.Layout.Serialization;
using Humanizer;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;
using Ookii.CommandLine;
using OpenTK.Mathematics;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Popups;
using DalsaTec.Gaea.Themes.Arc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Serilog;

namespace DalsaTec.Gaea;

public partial class Shell : global::System.Windows.Window
{
	private Dictionary<Node, NodeState> oldStates = new Dictionary<Node, NodeState>();

	/// <summary>
	/// Both settings paths are fixed when the window is constructed and are joined with a
	/// backslash, so they follow the Windows path form.
	/// </summary>
	private readonly string LastLayoutFile = $"{Paths.Settings}\\lastLayout.xml";

	private readonly string UserDefaultFile = $"{Paths.Settings}\\userdefault.xml";

	private readonly Dictionary<string, object> DockContent = new Dictionary<string, object>();

	/// <summary>
	/// Maps each pane key to the area control type it hosts; a key not listed here has no type to
	/// look up.
	/// </summary>
	private readonly Dictionary<string, Type> WindowType = new Dictionary<string, Type>
	{
		[Viewport] = typeof(ViewportArea),
		[Graph] = typeof(GraphArea),
		[Toolbox] = typeof(ToolboxArea),
		[Viewport2D] = typeof(Viewport2DArea),
		[Explorer] = typeof(ExplorerArea),
		[Variables] = typeof(VariablesArea),
		[Properties] = typeof(PropertyArea),
		[Build] = typeof(BuildArea),
		[Assets] = typeof(AssetArea),
		[Terminal] = typeof(TerminalArea),
		[Readouts] = typeof(Readouts),
		[Connections] = typeof(ConnectionsArea)
	};

	private string oldCachePath = "";

	/// <summary>
	/// Random.Next excludes its upper bound, so the starting threshold is a whole number from 5 to
	/// 49.
	/// </summary>
	private int nextMemoryRecoveryThreshold = Random.Shared.Next(5, 50);

	private Guid lastUndo = Guid.Empty;

	/// <summary>
	/// Copied from O.UIScale when the window is constructed; later changes to O.UIScale do not
	/// reach this field on their own.
	/// </summary>
	internal double UIScale = O.UIScale;

	internal int screenshotSupersample = 1;

	/// <summary>
	/// AutoReset is false, so the timer fires once, 3500 ms after each Start, rather than
	/// repeating.
	/// </summary>
	private readonly System.Timers.Timer dismissTimer = new System.Timers.Timer(3500.0)
	{
		AutoReset = false
	};

	private int AutosaveIndex = 1;

	private DateTime lastFreeMem = DateTime.Now;

	private readonly CommandFinder commandFinder = new CommandFinder();

	public Shell()
	{
		Serilog.Log.Verbose("action-B174CC");
		InitializeComponent();
		WindowStyle = WindowStyle.SingleBorderWindow;
		RootElement.Margin = new Thickness(8.0);
		DockManager.Theme = new ArcDarkTheme();
		DockManager.ContentFloated += DockingManager_ContentFloated;
		DockManager.ContentDocked += DockingManager_ContentDocked;
		Loaded += Shell_Loaded;
		Closing += Shell_Closing;
		MouseDoubleClick += Shell_MouseDoubleClick;
		KeyUp += Shell_KeyUp;
		StateChanged += OnStateChanged;
		Drop += Shell_Drop;
		ProjectSession.StatusMessage += Session_FileOpening;
		ProjectSession.ErrorRaised += LoadFile;
		ProjectSession.KeyValueChanged += Session_FileOpenFailed;
		LicenseService.LicenseAcquired += Session_RaiseLicenseAcquired;
		LicenseService.LicenseLost += Session_RaiseLicenseLost;
		ProjectSession.LicenseMessage += Session_LicenseStatusUpdated;
		ProjectSession.ProjectOpened += Session_FileNewInitialized;
		Activated += Shell_Activated;
		Deactivated += Shell_Deactivated;
		ProjectSession.SuspendRenderer += Session_SuspendRenderer;
		ProjectSession.ResumeRenderer += Session_ResumeRenderer;
		ProjectSession.ModifiedChanged += Session_DirtyStateChanged;
		B.EngineSuspended += Build_EngineSuspended;
		B.EngineResumed += Build_EngineResumed;
		Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
		UndoHandlers();
		btnCPU.Visibility = WPF.ToVisibility(User.ShowCpuButton);
		// DragMove throws InvalidOperationException when the left button is no longer down by the
		// time it runs; that case is only logged so a click never crashes the window.
		MouseLeftButtonDown += (_, _) =>
		{
			try
			{
				DragMove();
			}
			catch (InvalidOperationException)
			{
				Serilog.Log.Verbose("action-18F9EE");
			}
		};
		// Runs on a thread-pool thread ten seconds after construction, which keeps the device
		// prompt out of startup; the constructor does not wait for it.
		Task.Run(async () =>
		{
			await Task.Delay(10000);
			await IsFastestDeviceActive();
		});
		// Recovery messages from JSON deserialization go to the Debug log with a fixed prefix so
		// they can be told apart from other entries.
		JsonRecovery.MessageSink = (string message) =>
		{
			Serilog.Log.Debug("[Serialization Recovery] " + message);
		};
		AnchorableCaptionMenu.Register();
	}

	private void Shell_Deactivated(object sender, EventArgs e)
	{
		// A null anchorable counts as floating, so a missing viewport pane is left alone just as a
		// floating one is; only a docked viewport is throttled and paused.
		if (FindAnchorable(Viewport)?.IsFloating ?? true)
		{
			return;
		}
		O.Viewport?.EnableFpsThrottling();
		O.Viewport?.PauseRendering();
	}

	private void Shell_Activated(object sender, EventArgs e)
	{
		if (FindAnchorable(Viewport)?.IsFloating ?? true)
		{
			return;
		}
		// Activation only turns off FPS throttling; it does not undo the pause set in
		// Shell_Deactivated.
		O.Viewport?.DisableFpsThrottling();
	}

	private void Session_DirtyStateChanged(bool state)
	{
		// The session may raise this off the UI thread, so the fade of the dirty marker is queued
		// to the dispatcher at Render priority.
		Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)delegate
		{
			if (state)
			{
				WPF.FadeIn(dirtyMarker, 0.2, 1.0, 0.0);
			}
			else
			{
				WPF.FadeOut(dirtyMarker, 0.5, 0.0, 0.0);
			}
		});
	}

	private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
	{
		Serilog.Log.Verbose("action-4673BD");
		Serilog.Log.Information($"Power mode changed to {e.Mode}");
		// Resume relaunches the viewport and Suspend disposes it; every other power mode is only
		// logged.
		switch (e.Mode)
		{
			case Microsoft.Win32.PowerModes.Resume:
				O.ViewportArea.Launch();
				break;
			case Microsoft.Win32.PowerModes.Suspend:
				O.Viewport.Dispose();
				break;
		}
	}

	private void Session_FileNewInitialized(object sender)
	{
		Serilog.Log.Verbose("action-5DD5D0");
		ProjectSession.StartTime = DateTime.Now;
	}

	private static void Session_ResumeRenderer()
	{
		// Suspension is just a flag on the current B instance, set true by Session_SuspendRenderer
		// and false here.
		B.Current.IsSuspended = false;
	}

	private static void Session_SuspendRenderer()
	{
		B.Current.IsSuspended = true;
	}

	internal async Task IsFastestDeviceActive()
	{
		// The user option skips the check entirely; otherwise the prompt appears only when a
		// problem device is reported through the out parameter.
		if (User.Options.Application.IgnoreFastestDevicesActivation)
		{
			return;
		}
		if (!Sycl.Device.HasFastestDeviceActive(out var problemDevice))
		{
			return;
		}
		// .Result blocks the calling thread until the dialog is answered; only a Yes answer
		// disables the reported device and shows the success dialog.
		if (TD.YesNo("Fastest Device Active", "Your machine is using the fastest device setting. This can cause display issues in Gaea.", "If Gaea is not working correctly for you, do you want to disable the fastest device option now?\n\nYou can also do this manually using Device Manager.", "", QTaskDialogIcon.Warning, null).Result == QTaskDialogButtonResult.Yes)
		{
			Sycl.Device.DisableDevice(problemDevice);
			TD.Success("Device Adjusted", "Display output device has been adjusted successfully.\n\nAs this is an important change, we recommend that you restart and see if the issues are resolved.", "", "", QTaskDialogIcon.Success, null);
		}
	}

	private void Session_LicenseStatusUpdated(string status)
	{
		Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)delegate
		{
			LicenseText.Text = status;
		});
	}

	private void Session_RaiseLicenseLost(string reason)
	{
		Serilog.Log.Verbose("action-784370");
		// The status text and a timestamped tooltip naming the reason are queued first; the title
		// refresh is queued separately through UpdateEditionTitle.
		Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)delegate
		{
			LicenseText.Text = "License Released";
			LicenseText.ToolTip = $"{DateTime.Now}: {reason}";
		});
		UpdateEditionTitle();
	}

	private void Session_RaiseLicenseAcquired()
	{
		Serilog.Log.Verbose("action-947B22");
		Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)ShowLicenseInformation);
		UpdateEditionTitle();
	}

	internal void UpdateEditionTitle()
	{
		Serilog.Log.Verbose("action-C97A27");
		Dispatcher.BeginInvoke(DispatcherPriority.Render, (System.Action)ApplyEditionTitle);
	}

	/// <summary>Shows the licence in force (edition, state, licensee, expiry) in the status text.</summary>
	private void ShowLicenseInformation()
	{
		LicenseText.Text = $"{LicenseService.GetActiveEdition()} - {LicenseService.StatusText}";
		// Trim removes the joining space when either the user or the validity text is empty.
		LicenseText.ToolTip = $"{LicenseService.User} {LicenseService.ValidDisplay}".Trim();
	}

	/// <summary>Puts the licensed edition into the window title, before the project name.</summary>
	private void ApplyEditionTitle()
	{
		// Gives a title such as "Gaea <edition> <version> (<revision>) - name.terrain"; only the
		// file name is shown, not its folder.
		Title = $"Gaea {LicenseService.GetActiveEdition()} {App.GaeaVersion} ({App.GaeaVersion.Revision}) - {System.IO.Path.GetFileName(ProjectSession.Filename)}";
	}

	private void Shell_Drop(object sender, DragEventArgs e)
	{
		Serilog.Log.Verbose("action-4D1901");
		if (!e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			return;
		}
		string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
		// Only the first dropped file is considered, and only when its name ends in ".terrain";
		// the check is case-sensitive.
		if (!files[0].EndsWith(".terrain"))
		{
			return;
		}
		// Cancel abandons the drop, Save writes the current project first, and any other answer
		// opens the dropped file without saving.
		SavePromptResult promptResult = SavePrompt();
		if (promptResult == SavePromptResult.Cancel)
		{
			return;
		}
		if (promptResult == SavePromptResult.Save)
		{
			SaveFile();
		}
		OpenFile(files[0]);
		try
		{
			// Closing the start window may throw if it is already closed; that is only logged so
			// the opened file stays open.
			start?.Close();
		}
		catch (Exception)
		{
			Serilog.Log.Verbose("action-490356");
		}
	}

	private static void PassiveCleanup()
	{
		Serilog.Log.Verbose("action-D11052");
		if (User.Options.Application.ClearOldFiles)
		{
			// The three folders are cleaned with the same age threshold of 45. With allSubDirs
			// false, files in their subfolders are not touched.
			Clean.RemoveOldFiles(Paths.Logs, 45, allSubDirs: false);
			Clean.RemoveOldFiles(Paths.Autosaves, 45, allSubDirs: false);
			Clean.RemoveOldFiles(Paths.Thumbnails, 45, allSubDirs: false);
		}
	}

	internal void StartAnimations()
	{
		Serilog.Log.Verbose("action-42C91B");
	}

	internal void SetupInitialState()
	{
		Serilog.Log.Verbose("action-740052");
		// Recovery runs before the new-file setup so that a recovered file is in place first, and
		// the top panels are chosen last.
		RecoverOldFile();
		SetupNewFile();
		ShowRelevantTopPanels();
	}

	private static void SetupViewportArea()
	{
		Serilog.Log.Verbose("action-A58806");
		// The disableUnity command-line argument stops the viewport from being launched at all.
		if (!O.Arguments.disableUnity)
		{
			O.ViewportArea.Launch();
		}
	}

	private void SetupInterface()
	{
		Serilog.Log.Verbose("action-B86A9A");
		UpdateUIScale(User.Options.UiScale, true);
		RecreateMRU();
		// Removing each handler before adding it keeps one subscription per event, even if
		// SetupInterface runs more than once.
		State.EngineStateChanged -= State_EngineStateChanged;
		State.AppStateChanged -= State_AppStateChanged;
		State.EngineStateChanged += State_EngineStateChanged;
		State.AppStateChanged += State_AppStateChanged;
	}

	private void State_AppStateChanged(ApplicationState state)
	{
		// Engine and application state both write to the same text, so whichever update runs last
		// is what shows. The title-cased Humanize output turns the enum name into words.
		Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (System.Action)delegate
		{
			AppStatusText.Text = state.Humanize(LetterCasing.Title);
		});
	}

	private void State_EngineStateChanged(EngineState state)
	{
		Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (System.Action)delegate
		{
			AppStatusText.Text = state.Humanize(LetterCasing.Title);
		});
	}

	private static void SetupServices()
	{
		Serilog.Log.Verbose("action-E5265B");
		// Presets are initialized first, then node metadata is loaded, then shortcodes.
		PresetService.Initialize(Paths.Presets);
		M.LoadAllMetadata();
		NodeShortcodeManager.Load();
	}

	private void SetupGraphArea()
	{
		Serilog.Log.Verbose("action-71D33F");
		// The same remove-then-add pattern keeps SetupGraphArea repeatable without doubling the
		// selection, node-finished or key handlers.
		GraphArea.graph.SelectionChanged -= Graph_SelectionChanged;
		GraphArea.graph.SelectionChanged += Graph_SelectionChanged;
		BuildOrchestrator.NodeFinished -= Build_BuildFinished;
		BuildOrchestrator.NodeFinished += Build_BuildFinished;
		GraphArea.CreateGraphTabs();
		GraphArea.graph.Focus();
		O.Graph.PreviewKeyDown -= Graph_PreviewKeyDown;
		O.Graph.PreviewKeyDown += Graph_PreviewKeyDown;
	}

	private void SetupDataViewArea()
	{
		O.Explorer.RefreshDataView();
	}

	private void CommandBuildSettings()
	{
		Serilog.Log.Verbose("action-36E11B");
		ShowPanel(Build);
		O.BuildArea.Reload(false);
	}

	private void CommandNetworkBuild()
	{
		Serilog.Log.Verbose("action-E15A55");
		if (!VerifyNetworkBuild())
		{
			return;
		}
		// Cancel and No both abort; any other answer starts the build manager in manager mode with
		// the current file name.
		QTaskDialogButtonResult answer = TD.YesNo("Execute Network Build", "Are you sure you want to execute a Network Build for this terrain?", "Ensure all workers are running and their addresses have been entered in the Options.\n\nIt is important that the Network Jobs path has been set up on this computer as well as on all the Workers, and the same path is centrally available to all. Otherwise the build may fail.", "See the User Guide for specific instructions.", QTaskDialogIcon.Information).Result;
		if (answer == QTaskDialogButtonResult.Cancel || answer == QTaskDialogButtonResult.No)
		{
			return;
		}
		global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo("Gaea.BuildManager.exe", new[] { "manager", "-filename", ProjectSession.FileName }));
	}

	private bool VerifyNetworkBuild()
	{
		// The checks run in order, and the first one that fails shows its message and returns
		// false. The file must exist on disk, subdivision must not be None, every node that
		// requires baking must be baked, and at least one known worker must be listed.
		Serilog.Log.Verbose("action-120C70");
		if (!File.Exists(ProjectSession.FileName))
		{
			MboxService.MBox(this, "You must save the file before running a Network Build.", "File not found");
			return false;
		}
		if (EngineFacade.BuildDefinition.Mode.HybridSubdivision == HybridSubdivision.None)
		{
			MboxService.MBox(this, "Subdivision is set to none in build settings. For Network Build to work, Subdivision should be set to either Faster, Better or Slower.", "Subdivision is set to None");
			return false;
		}
		if (GaeaNodes.All.Any((Node x) => x.Metadata.RequiresBaking && x.StateOverride != StateOverride.Baked))
		{
			MboxService.MBox(this, "There are unbaked generator nodes in the graph. They must be baked before a Network Build can be executed.", "Unbaked generator nodes found");
			return false;
		}
		// A null Network and a null worker list both make the first condition true, so either one
		// counts as having no workers.
		if (User.Current.Network?.KnownWorkers == null || User.Current.Network?.KnownWorkers.Count < 1)
		{
			MboxService.MBox(this, "No workers list set.You must set the worker IP address and port in Options dialog under network build.", "Workers list not set", MessageBoxButton.OK, QTaskDialogIcon.Warning);
			return false;
		}
		return true;
	}

	private void InitializeVoiceCommands()
	{
	}

	private static string GetUndoIcon(UndoType undoType)
	{
		// Several undo types share an icon name; any type not listed here gets an empty string.
		return undoType switch
		{
			UndoType.UndoGroup => "tournament", 
			UndoType.NodeDelete => "tournament", 
			UndoType.NodeCreate => "code-plus", 
			UndoType.CutGroup => "code-plus", 
			UndoType.NodeMove => "code-dots", 
			UndoType.PasteGroup => "code-dots", 
			UndoType.NodeDisconnect => "port-connect", 
			UndoType.NodeConnect => "port-connect", 
			UndoType.NodeConvert => "port-connect", 
			UndoType.NodeDeleteAll => "tournament", 
			_ => "", 
		};
	}

	private static void ApplyDefaultPresetOnNodeCreate(Node sender)
	{
		// The preset is looked up by the node's metadata name and is applied only when a default
		// exists for it.
		Preset preset = PresetService.GetDefaultPreset(sender.Metadata.Name);
		if (preset != null)
		{
			PresetService.ApplyPreset(sender, preset, true);
		}
	}

	private string BuildFilterString(Type enumType)
	{
		// For each public static field, the Description attribute is used, or the field name if
		// there is none. The text after '(' is taken, ')' is trimmed, and the part after the first
		// dot is kept; for example "PNG (.png)" gives "png". Each description needs a dot there,
		// or the [1] index throws.
		string[] extensions = (from f in enumType.GetFields(BindingFlags.Static | BindingFlags.Public)
			select ((DescriptionAttribute)f.GetCustomAttributes(typeof(DescriptionAttribute), inherit: false).FirstOrDefault())?.Description ?? f.Name into d
			select d.Substring(d.IndexOf('(') + 1).TrimEnd(')').Split('.')[1]).Distinct().ToArray();
		// Duplicate extensions were dropped above, so "png" and "tif" give "*.png;*.tif" for the
		// combined entry.
		string filterExtensions = string.Join(";", extensions.Select((string ext) => "*." + ext));
		// Each entry pairs the full description with "*" plus the bracketed extension; for example
		// "PNG (.png)" becomes "PNG (.png)|*.png".
		IEnumerable<string> individualFilters = from f in enumType.GetFields(BindingFlags.Static | BindingFlags.Public)
			select ((DescriptionAttribute)f.GetCustomAttributes(typeof(DescriptionAttribute), inherit: false).FirstOrDefault())?.Description ?? f.Name into desc
			let cleanExt = "*" + desc.Substring(desc.IndexOf('(') + 1).TrimEnd(')')
			select desc + "|" + cleanExt;
		// The combined "All Image Formats" pair comes first, followed by one pair per field, all
		// joined with '|'.
		return "All Image Formats|" + filterExtensions + "|" + string.Join("|", individualFilters);
	}

	internal void Shine()
	{
		// Nothing happens if ShineRect has no style or the style has no ShineBoard storyboard.
		// Stopping before Begin restarts the shine from its start on ShineRect.
		if ((ShineRect.Style?.Resources["ShineBoard"] as Storyboard) is Storyboard storyboard)
		{
			storyboard.Stop(ShineRect);
			storyboard.Begin(ShineRect);
		}
	}
}
