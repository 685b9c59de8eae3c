/*
 * Registers the shell window's commands with the QActions registry and implements many of their
 * handlers, alongside menu handlers that forward clicks to those same action ids.
 * RegisterShellActions runs the per-area registration methods once, each of which goes through the
 * R helpers. R looks up a localized title, category and description by action id before building
 * the action, then creates a ShortcutRouter over the filled registry and hooks verbose logging of
 * executed actions. Autosave state lives in two fields, the interval in seconds and the time of
 * the last save. The interval command, the reset command, TryAutosave and LoadAutosaveInterval all
 * read or write them.
 */
using Serilog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using AvalonDock;
using Microsoft.Win32;
using Ookii.CommandLine;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Areas;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Controls.Interactions;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Options;
using DalsaTec.Gaea.Resources.Localization;
using DalsaTec.Gaea.Toolbars;
using CommandStrings = DalsaTec.Gaea.Resources.Localization.Commands;
using Action = System.Action;

namespace DalsaTec.Gaea
{
    /// <summary>
    /// Interaction logic for Shell.xaml
    /// </summary>
    public partial class Shell : Window
    {
        /// <summary>
        /// Routes keyboard shortcuts to registered actions.
        /// </summary>
        private ShortcutRouter shortcutRouter;

        /// <summary>Autosave interval in seconds, and when the last (auto)save ran.</summary>
        private int _autosaveInterval = 300;
        /// <summary>
        /// Starts at construction time, so the first safety autosave cannot fire until a full
        /// interval after the window is created; TryAutosave, the interval command and the reset
        /// command move it forward.
        /// </summary>
        private DateTime _lastSaveTime = DateTime.Now;

        /// <summary>The file the project was last saved to or opened from.</summary>
        private string _lastFileName => ProjectSession.ProjectPath;

        /// <summary>
        /// Cached copied node properties.
        /// </summary>
        public PropertyInfo[] CopiedProperties = null;


        /// <summary>
        /// The node that was right-clicked
        /// </summary>
        public Engine.Fx.Node SourceNode;

        private ProgressDialog _px;
        /// <summary>
        /// Executes the action bound to the sender element.
        /// </summary>
		internal void Execute(object sender, RoutedEventArgs e)
        {
            // The sender element is passed through unchanged, so the action to run is chosen from
            // that element rather than from the routed event arguments.
            ExecuteActionFromElement(sender);
        }

        private void OpenAutoSave(object sender, RoutedEventArgs e)
        {
            // Goes through the registered id rather than calling CommandOpenAutoSave directly, so
            // the menu item and the command finder run the same registered action.
            QActions.Execute("autosave.open");
        }

        private void OpenAutosaveEntry(object sender, RoutedEventArgs e)
        {
            // Only a MenuItem whose Tag holds a string path is forwarded; any other sender or tag
            // is ignored without feedback. The path reaches CommandOpenAutosaveEntry through the
            // typed execute overload.
            if (sender is MenuItem item && item.Tag is string file)
                QActions.Execute<string>("autosave.open-entry", file);
        }

        private bool isHQBuild = false;

        /// <summary>
        /// Set this whenever refreshing control state from shell state to avoid re-entrant menu click events.
        /// </summary>
        private bool _isRefreshingCommandUi;


        #region Dock Layout Name Constants
        /// <summary>
        /// Each value is a dotted name whose first part names a pane group such as Properties,
        /// Viewport, Graph, Explorer or Shell.
        /// </summary>
        public const string Properties = "Properties.Main";
        public const string Build = "Properties.Build";
        public const string Assets = "Properties.Assets";
        public const string Viewport = "Viewport.Main";
        public const string Viewport2D = "Viewport.2D";
        public const string Graph = "Graph.Main";
        public const string Toolbox = "Graph.Toolbox";
        public const string ToolboxInGraph = "Graph.Toolbox-In-Graph";
        public const string Terminal = "Shell.Terminal";
        public const string Explorer = "Explorer.Tree";
        public const string Variables = "Explorer.Variables";
        public const string Readouts = "Explorer.Readouts";
        public const string Connections = "Explorer.Connections";
        #endregion

        // The image files that can be dropped on the graph or picked as import (the formats the UI/ graph copy accepts).
        internal static readonly string[] SupportedFileFormats = { ".exr", ".hdr", ".png", ".bmp", ".jpg", ".jpeg", ".tga", ".bt3", ".bt2", ".raw", ".tif", ".tiff" };

        /// <summary>
        /// Static wrapper that exposes IncrementName to other types in the assembly under a shorter
        /// name.
        /// </summary>
        internal static string Increment(string name)
        {
            return IncrementName(name);
        }

        private bool isFullscreen = false;

        /// <summary>
        /// A generator for modifying portal menus
        /// </summary>
        internal PortalMenuGenerator portalGenerator;

        private bool SaveAs = false;

        /// <summary>
        /// File dialog filter in the standard "description|pattern" pair format used by WPF and
        /// WinForms file dialogs.
        /// </summary>
        private const string TorletFilter = "Gaea Graph Fragment (*.tfrag)|*.tfrag";

        private bool _hadMultipleSelection;
        private int nextMemoryRecovery;
        private const string NodeRemoveText = "Remove?";
        private StartEx start;

        private int passiveCount;
        private const int passiveThreshold = 20;
        public Timer passiveTimer;
        private int touch;
        private const int touchThreshold = 5;
        internal int hideText;
        private const int hideTextThreshold = 2;

        private Process self;
        private long memset;
        private long rented;
        private long pooled;
        private long dead;
        private long remains;

        #region Shell Action Registrations
        private bool _shellActionsRegistered;

        /// <summary>
        /// Registers all shell actions once and sets up shortcut routing.
        /// </summary>
        public void RegisterShellActions()
        {
            // Guard flag set before any registration, so each id is registered and the
            // ActionExecuted handler attached only once, however often this method is called.
            if (_shellActionsRegistered)
                return;
            _shellActionsRegistered = true;

            // Every registration call runs before the ShortcutRouter is created from the registry.
            RegisterShellAppActions();
            RegisterFileActions();
            RegisterEditActions();
            RegisterGraphActions();
            RegisterNodeActions();
            RegisterBakeActions();
            RegisterPreviewActions();
            RegisterEngineActions();
            RegisterBuildActions();
            RegisterScreenshotCommands();
            RegisterToolActions();
            RegisterWindowActions();
            RegisterAutosaveActions();

            shortcutRouter = new ShortcutRouter(QActions.Registry);
            QActions.Registry.ActionExecuted += Registry_ActionExecuted;
        }

        private static void Registry_ActionExecuted(QAction action)
        {
            // Logging happens only in verbose mode; otherwise executed actions leave no terminal
            // trace.
            if (O.Verbose)
                O.Terminal.WriteLine("Executed: " + action.Title, true);
        }

        /// <summary>
        /// Utility method for concisely registering an action.
        /// </summary>
        private static QAction R(string id, string title, string category, System.Action execute, Key shortcutKey = Key.None, ModifierKeys modifiers = ModifierKeys.None)
        {
            // Load from resources 
            title = CommandStrings.ResourceManager.GetString(id) ?? title;
            // The category key is the id prefix before the first dot, so "bake.unbake-all" looks
            // up "bake"; if no resource exists, the passed category such as "Bake" is kept. The
            // title uses the full id, and the description has no fallback, so it may be null.
            category = CommandStrings.ResourceManager.GetString(id.Split('.')[0]) ?? category;
            string description = CommandDescriptions.ResourceManager.GetString(id);

            var builder = QActions.Register(id, execute)
                .Title(title)
                .Category(category)
                .Description(description);
            // Key.None is the default, so actions registered without a key get no shortcut and any
            // modifiers passed are ignored.
            if (shortcutKey != Key.None)
                builder.Shortcut(shortcutKey, modifiers);
            return builder.Build();
        }

        /// <summary>
        /// Shell-local registration helper for state actions.
        /// </summary>
        private static QAction R<T>(string id, string title, string category, System.Action<T> execute, Func<T> getState = null)
        {
            // Same localization lookup as the plain overload, but no description or shortcut is
            // attached; a state getter is added only when one is supplied.
            title = CommandStrings.ResourceManager.GetString(id) ?? title;
            category = CommandStrings.ResourceManager.GetString(id.Split('.')[0]) ?? category;

            var builder = QActions.Register(id, execute)
                .Title(title)
                .Category(category);
            if (getState != null)
                builder.State(getState);
            return builder.Build();
        }


        /// <summary>
        /// Register actions for top–level commands.
        /// </summary>
		private void RegisterShellAppActions()
        {
            R("shell.about", "About Gaea", "Help", ShowAbout);
            R("shell.gaea-button", "Gaea", "Shell", ShowAbout);

            // OemComma with no modifiers binds the bare comma key.
            R("shell.quick-navigation", "Quick Navigation", "Shell", OpenQuickNavigationMenu, Key.OemComma);

            // Plain Escape and Ctrl+Escape share a key and are told apart only by the Control
            // modifier.
            R("shell.cancel-or-reset", "Cancel / Reset", "Shell", CommandCancelOrReset, Key.Escape);
            R("shell.manual-cancellation-reset", "Reset Cancellation Token", "Shell", CommandManualCancellationReset, Key.Escape, ModifierKeys.Control);

            R("shell.options", "Options", "Tools", ShowOptionsDialog);
            R("shell.shortcuts", "Shortcuts", "Help", ShowShortcuts);
            R("shell.whats-new", "What's New", "Help", ShowWhatsNew);
            R("shell.upgrade-guide", "Upgrade Guide", "Help", ShowUpgradeGuide);
            R("shell.check-updates", "Check For Updates", "Help", CheckForUpdatesInternal);
            R("shell.license-manager", "License Manager", "Help", ShowLicenseManager);

            R("window.minimize", "Minimize Window", "Window", CommandMinimizeWindow);
            R("window.maximize", "Maximize Window", "Window", CommandToggleMaximizeWindow);

            R("shell.commandfinder", "Command Finder", "Application", ShowCommandFinder, Key.T, ModifierKeys.Control);
            R("help.send-feedback", "Send Feedback", "Help", ShowFeedbackWindow);

            R<double>("ui.set-scale", "UI Scale", "Tools", CommandSetUiScale);

            // Closes the command finder after any action it runs, so it does not stay open over
            // the window.
            commandFinder.ActionExecuted += (action) => HideCommandFinder();

        }

        private void ShowUpgradeGuide()
        {
            // The path is built from Paths.Resources but marked relative. Topmost keeps the guide
            // above the shell, and Show makes it non-modal, unlike most dialogs here.
            BrowserWindow bw = new BrowserWindow(
             "Gaea 3 Upgrade Guide",
              new Uri($"{Paths.Resources}\\Documentation\\guide.html", UriKind.Relative),
              BrowserWindowMode.Normal, null, null, BrowserCssMode.Append)
            { Topmost = true };
            bw.Show();
        }
        private void ShowFeedbackWindow()
        {
            var window = new FeedbackWindow();
            window.ShowDialog();
        }

        private void ShowCommandFinder() => commandFinder.Show();
        private void HideCommandFinder() => commandFinder.IsOpen = false;

        private void CommandSetUiScale(double scale)
        {
            // Stores the value, applies it, then refreshes the command UI so checked menu state
            // matches the new scale.
            UIScale = scale;
            UpdateUIScale(scale);
            RefreshUiScaleCommandUi();
        }
        internal void CommandCancelOrReset()
        {
            // While building, the cancellation token is restarted; otherwise only the waiting flag
            // is cleared. The graph reset below runs in both cases.
            if (Engine.State.Engine == EngineState.Building)
                Cancellation.Restart();
            else
                B.IsWaiting = false;

            // Cancel any in progress operations.
            O.Graph.IsManipulating = false;
            O.Graph.ChangeAction(Actions.Select);
            // Clearing the override cursor lets elements show their own cursors again, undoing any
            // busy cursor left by a cancelled operation.
            Mouse.OverrideCursor = null;
            // The start window may never have been created, hence the null-conditional close.
            start?.Close();
        }

        private static void CommandManualCancellationReset()
        {
            Log.Information("Manual reset of Cancellation Token.");
            Cancellation.Restart();
        }

        private void CommandCloseWindow()
        {
            Close();
        }

        private void CommandToggleMaximizeWindow()
        {
            // Maximized goes to Normal; Normal or Minimized both go to Maximized.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void CommandMinimizeWindow()
        {
            WindowState = WindowState.Minimized;
        }

        private void ShowOptionsDialog()
        {
            // Owned by the shell, so in WPF it stays above the shell and closes with it.
            OptionsWindow ow = new()
            {
                Owner = this
            };
            ow.ShowDialog();
        }

        internal void ShowAbout()
        {
            About about = new()
            {
                Owner = this
            };
            about.ShowDialog();
        }

        private static void ShowLicenseManager()
        {
            LicenseWindow lw = new();
            lw.ShowDialog();
        }

        private void ShowShortcuts()
        {
            // Build docs in memory
            var md = new System.Text.StringBuilder();

            // Only actions with a shortcut are listed, ordered by category. A new heading and
            // table header are written whenever the category changes: categories Bake, Bake, Help
            // give two sections. Because the tracker starts as an empty string, the first action
            // always opens a section unless its category is empty.
            var rows = QActions.Registry.All.Where(x => !x.Shortcut.IsEmpty).OrderBy(x => x.Category);
            string category = "";
            foreach (var action in rows)
            {
                if (category != action.Category)
                {
                    category = action.Category;
                    md.AppendLine();
                    md.AppendLine($"## {category}");
                    md.AppendLine();
                    md.AppendLine("| Command | Description | Shortcut |");
                    md.AppendLine("| ------- | ----------- | -------: |");
                }

                md.AppendLine($"{action.Title} | {action.Description} | `{action.Shortcut.GetDisplayString()}` |");
            }

            // The markdown is passed as content, with Paths.Root given alongside it, and shown
            // modally.
            BrowserWindow bw = new BrowserWindow("Shortcut Guide", md.ToString(), Paths.Root, null, BrowserCssMode.Append, BrowserWindowMode.Normal);
            bw.ShowDialog();
        }

        private static void ShowWhatsNew()
        {
            BrowserWindow bw = new BrowserWindow("What's New", new Uri("whatsnew.md", UriKind.Relative), BrowserWindowMode.Normal);
            bw.ShowDialog();
        }

        private void ShowArtifactExplorer()
        {
            ArtifactExplorerWindow ae = new()
            {
                Owner = this
            };
            ae.ShowDialog();
        }

        private static void ShowTurntableWindow()
        {
            TurntableWindow tw = new TurntableWindow();
            tw.ShowDialog();
        }

        private void ShowStatistics()
        {
            StatisticsWindow sw = new StatisticsWindow()
            {
                Owner = this
            };
            // Show rather than ShowDialog, so the statistics window stays open while the shell
            // remains usable.
            sw.Show();
        }
        #endregion


        #region Autosaving

        /// <summary>
        /// Register autosave-related actions.
        /// </summary>
        private void RegisterAutosaveActions()
        {
            // The interval argument is in minutes; the handler converts it to seconds.
            R<int>("autosave.set-interval-minutes", "Set Autosave Interval", "Autosave", CommandSetAutosaveIntervalMinutes);
            R("autosave.reset", "Reset Autosave", "Autosave", CommandResetAutosave);
            R<string>("autosave.open-entry", "Open Autosave Entry", "Autosave", CommandOpenAutosaveEntry);
            R("autosave.open", "Open Autosave", "Autosave", CommandOpenAutoSave);
            R("autosave.revert-to-saved", "Revert To Saved", "Autosave", RevertToSaved);
        }

        private void CommandSetAutosaveIntervalMinutes(int minutes)
        {
            // Minutes become seconds, so 10 gives 600. The countdown restarts and the value is
            // written to user options. LoadAutosaveInterval keeps only 300, 600, 900, 1800 or
            // 59940, so 7 minutes (420) would be stored here but read back as 600 on the next
            // load.
            _autosaveInterval = minutes * 60;
            _lastSaveTime = DateTime.Now;
            User.Options.Application.AutosaveInterval = _autosaveInterval;
            RefreshAutosaveCommandUi();
        }

        private void CommandResetAutosave()
        {
            _lastSaveTime = DateTime.Now;
            // Queued at Render priority on the dispatcher rather than run inline.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => ChangeFilenameColor(false)));
        }

        private void CommandOpenAutosaveEntry(string file)
        {
            // Blank paths return at once, and a path that no longer exists is skipped without a
            // message.
            if (string.IsNullOrWhiteSpace(file))
                return;
            if (File.Exists(file))
                OpenFile(file);
        }

        private void TryAutosave()
        {
            // Elapsed seconds since the last save. The check is strictly greater than, so with a
            // 300 s interval, 299.9 s or exactly 300 s returns and 300.5 s autosaves.
            double totalSeconds = DateTime.Now.Subtract(_lastSaveTime).TotalSeconds;

            if (!(totalSeconds > _autosaveInterval))
                return;

            // The save happens before the timestamp is reset, so the countdown restarts from this
            // save.
            ProjectSession.AutoSaveProject("Safety Autosave");
            // The countdown restarts, so the next autosave comes one interval later.
            _lastSaveTime = DateTime.Now;

            // The autosave has already run; this flag only decides whether the filename display is
            // updated afterwards.
            if (!_isLightSaveAllowed)
                return;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => ChangeFilenameColor(true)));
        }

        public void RevertToSaved()
        {
            // The path comes from ProjectSession.ProjectPath. File.Exists returns false for a null
            // or empty path, so an unsaved project shows the message instead of reopening.
            if (!File.Exists(_lastFileName))
            {
                MboxService.MBox(this, "This file was not saved, so it cannot be reverted to the saved state.", "Cannot revert");
                return;
            }

            // Give the user some warning/option to cancel revert.
            if (MboxService.MBox(this, "Are you sure you want to undo all changes and revert to the last saved state?",
                    "Revert to saved state?", MessageBoxButton.YesNo).Result != QTaskDialogButtonResult.Yes)
                return;

            // Reopening the last saved file discards all unsaved changes, which is why the
            // confirmation above must return Yes.
            OpenFile(_lastFileName);
        }


        /// <summary>
        /// Gets the autosave interval from user preferences.
        /// Defaults to 300 seconds (5 minutes).
        /// </summary>
        private void LoadAutosaveInterval()
        {
            // Missing options fall back to 300. Any stored value outside the switch list,
            // including zero or a negative number, is replaced with 600 before the UI refresh.
            _autosaveInterval = User.Options?.Application.AutosaveInterval ?? 300;

            switch (_autosaveInterval)
            {
                case 300:
                case 600:
                case 900:
                case 1800:
                case 59940:
                    break;
                default:
                    _autosaveInterval = 600;
                    break;
            }

            RefreshAutosaveCommandUi();
        }

        private void CommandOpenAutoSave()
        {
            // Passes the autosave folder path to OpenFileDialog.
            OpenFileDialog(Paths.Autosaves);
        }

        #endregion


        #region Bake Actions

        /// <summary>
        /// Registers bake-related actions.
        /// </summary>
        private void RegisterBakeActions()
        {
            R("bake.selected", "Bake Selected", "Bake", CommandBakeSelected);
            R("bake.gates", "Bake Gates", "Bake", CommandBakeGates);
            R("bake.load-cache", "Load Bake Cache", "Bake", CommandBakeLoadCache);
            R("bake.unbake-selected", "Unbake Selected", "Bake", CommandBakeUnbakeSelected);
            R("bake.unbake-all", "Unbake All", "Bake", CommandBakeUnbakeAll);
            R<int>("bake.set-resolution", "Set Bake Resolution", "Bake", CommandSetBakeResolution);
            R<bool>("bake.persist-data", "Persist Bake Data", "Bake", CommandSetBakePersistData);
            R<bool>("bake.passive-when-idle", "Passive Baking When Idle", "Bake", CommandSetPassiveBakingWhenIdle);
            R("bake.clear-passive-cache", "Clear Passive Cache", "Bake", CommandClearPassiveCache);
        }

        private void CommandSetPassiveBakingWhenIdle(bool enabled)
        {
            // Sets the flag, calls ReTouch, then refreshes the bake command UI so the toggle shows
            // the new state.
            PassiveBaking.IsEnabled = enabled;

            ReTouch();

            RefreshBakeCommandUi();
        }

        #endregion
        private void CommandSetBakePersistData(bool enabled)
        {
            // Writes the persist flag to the runtime build definition first and then calls
            // ReTouch. The passive cache is cleared only when persistence is turned off, before
            // the bake command UI is refreshed.
            EngineFacade.BuildDefinition.Runtime.PersistOnSave = enabled;
            ReTouch();
            if (!enabled)
                PassiveBaking.ClearCache();
            RefreshBakeCommandUi();
        }

    }
}
