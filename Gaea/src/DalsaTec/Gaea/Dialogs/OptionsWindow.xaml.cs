/*
 * Preferences dialog built from twelve tab controls sharing the IOptionsTab interface. On load it
 * restores the last selected tab and has each tab load its settings, isolating failures per tab;
 * any other failure offers to zip the settings folder as a backup, reset options and preferences
 * to defaults, and retry. Accept saves every tab, persists options and preferences, then pushes
 * the new values into the explorer, property editor, toolbox, graph, node elements and theme.
 * Cancel lets each tab revert. Both record the selected tab index in session data for next time.
 */
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using DalsaTec;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Options;
using DalsaTec.Gaea.Themes;
using Serilog;

namespace DalsaTec.Gaea.Dialogs
{
    public partial class OptionsWindow
    {
        /// <summary>
        /// Session data key holding the last selected tab index.
        /// </summary>
        private const string lastTab = "LastOptionsTab";
        /// <summary>
        /// BtnReset_OnClick indexes this array by tabs.SelectedIndex, so its order has to follow
        /// the tab order.
        /// </summary>
        private readonly IOptionsTab[] pages;

        public OptionsWindow()
        {
            try
            {
                // A theming failure is only logged so the dialog still opens.
                Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, Dark.Net.Theme.Dark, null);
            }
            catch (Exception e)
            {
                Log.Error("Options failed 2!");
                Log.Error(e.ToString().Sanitize());
            }

            InitializeComponent();

            try
            {
                UIScaler.ScaleX = O.Shell.UIScale;
                UIScaler.ScaleY = O.Shell.UIScale;
                Width *= O.Shell.UIScale;
                Height *= O.Shell.UIScale;
            }
            catch (Exception e)
            {
                Log.Error("Options failed 3!");
                Log.Error(e.ToString().Sanitize());
            }

            Loaded += Options_Loaded;
            // Assigned after InitializeComponent, which creates the tab fields.
            pages = [ GeneralTab, PathsTab, ToolboxTab, GraphTab, NodeTab, CustomizeTab, BuildTab, CacheTab, ViewportTab, NavigationTab, ComputeTab, ExperimentalTab ];
        }

        private void Options_Loaded(object sender, RoutedEventArgs e)
        {
            string page = "";
            // Loops only when the user agrees to a reset; every other path ends in break. If
            // loading keeps failing after a reset, the prompt is shown again.
            while (true)
            {
                try
                {
                    // The stored value is written as an int by accept and cancel, which this cast
                    // relies on.
                    tabs.SelectedIndex = ProjectSession.SessionData.ContainsKey(lastTab) ? (int)ProjectSession.SessionData[lastTab] : 0;

                    foreach (IOptionsTab uc in pages)
                    {
                        // Per-tab try keeps one broken tab from stopping the rest from loading.
                        try
                        {
                            page = uc.GetType().Name;

                            Log.Information("Loading " + page);
                            uc.LoadSettings();
                        }
                        catch (Exception exception)
                        {
                            Log.Error("Options failed at " + page + "!");
                            Log.Error(exception.ToString().Sanitize());
                        }
                    }

                    PluginRegistry.Preferences.Locations.FillMissingPaths();
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("Options failed a second time!");
                    Log.Error(ex.ToString().Sanitize());

                    if (MboxService.MBox(this, "There was an error loading your preferences.\n\nWould you like to reset the settings? A backup will be created, just in case.", "Preferences may be corrupted. Reset to defaults?", MessageBoxButton.YesNo, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information).Result == QTaskDialogButtonResult.Yes)
                    {
                        // Timestamp in the name keeps earlier backups from being overwritten.
                        string fileName = Paths.Data + "\\Gaea2_SettingsBackup_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip";
                        // false leaves the settings folder itself out of the archive, storing only
                        // its contents.
                        ZipFile.CreateFromDirectory(Paths.Settings ?? "", fileName, CompressionLevel.SmallestSize, false);
                        PluginRegistry.Preferences = new Preferences();
                        User.Options = new Gaea.Options.Options();
                        PluginRegistry.SavePreferences();
                        User.SaveOptions();
                        // Retries loading every tab against the fresh defaults.
                        continue;
                    }

                    // The user declined the reset, so the dialog stays open with whatever loaded.
                    break;
                }
            }
        }

        private void btnAcceptChanges_Click(object sender, RoutedEventArgs e)
        {
            foreach (IOptionsTab uc in pages)
            {
                uc.SaveSettings();
            }

            // Settings are saved before the UI below is rebuilt, so the rebuilt parts read the new
            // values.
            User.SaveOptions();
            PluginRegistry.SavePreferences();
            User.SetFeatureFlags();
            User.SetInput();
            O.Explorer.RecreateTree();
            O.Explorer.RecreateVariables();
            O.PropertyArea.editor?.GenerateControls();
            O.ToolboxArea.toolbox.Rebuild();
            O.Graph.GridUnit = User.Options.Graph.GridSize;

            foreach (NodeElement node in O.Graph.Source.Values)
            {
                node.ShowBuildTime = User.Options.Nodes.ShowBuildTime;
            }

            ThemeKeys.ApplyCompact(Features.CompactUI);
            O.GraphArea.CreateGraphTabs(false);
            
            // Started without awaiting, so closing doesn't wait for it.
            Task.Run(O.Shell.IsFastestDeviceActive);
            ProjectSession.SessionData[lastTab] = tabs.SelectedIndex;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            foreach (IOptionsTab uc in pages)
            {
                uc.Cancel();
            }

            ProjectSession.SessionData[lastTab] = tabs.SelectedIndex;
            Close();
        }

        private void BtnReset_OnClick(object sender, RoutedEventArgs e)
        {
            if (MboxService.MBox(this, "Are you sure you want to reset preferences in this tab to their default values?", "Reset Preferences", MessageBoxButton.YesNo, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information).Result == QTaskDialogButtonResult.Yes)
            {
                // Resets only the tab currently shown.
                pages[tabs.SelectedIndex].ResetDefaults();
            }
        }
    }
}
