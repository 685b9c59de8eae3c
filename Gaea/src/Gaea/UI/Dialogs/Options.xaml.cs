/*
 * Hosts the options dialog, which copies the shared preferences in GlobalUI into its controls when
 * it loads and, on OK, builds a fresh PreferencesEx from those controls and saves it. Three browse
 * buttons open folder pickers that only fill text boxes, so nothing is committed until OK. The
 * cache folder is kept apart from the preferences, as plain text in its own data file that is read
 * on load and written on OK. Changing certain visual settings marks a restart as needed, and the
 * LoadedFromStartup flag decides whether OK shows a restart message and unfades the owner.
 */
using Gaea.Internals;
using Gaea.Services;
using Ookii.Dialogs.Wpf;
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gaea.Internals.Engines;
using Gaea.Nodes;

namespace Gaea.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options
    {
        /// <summary>
        /// Holds only the cache folder path as plain text; it is separate from the preferences
        /// saved by PreferencesEx.
        /// </summary>
        private string dataFile = Paths.DataFolder + "\\CacheLocation";

        public Options()
        {
            InitializeComponent();
            // Controls are filled from the preferences when the window loads, not in the
            // constructor.
            Loaded += Options_Loaded;

            // A left-button press not handled by a child control drags the whole window.
            MouseLeftButtonDown += delegate
            {
                DragMove();
                return;
            };

            BtnOk.Click += BtnOk_Click;
            BtnClose.Click += BtnClose_Click;
            BtnDocuments.Click += BtnBrowseGaeaDocs_Click;
            BtnBuildrepo.Click += BtnBrowseRepo_Click;
            BtnCache.Click += BtnBrowseCache_Click;
            Closing += Options_Closing;

            // Change Cursor
            Cursor = new System.Windows.Input.Cursor(AppDomain.CurrentDomain.BaseDirectory + "\\" + "Resources\\Cursors\\Main Cursor.cur");
        }

        /// <summary>
        /// Set by the caller; when true, OK skips both the restart message and the unfade of the
        /// owner.
        /// </summary>
        internal bool LoadedFromStartup { get; set; }

        private void BtnBrowseGaeaDocs_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog fd = new VistaFolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.Desktop,
                SelectedPath = TxtDocuments.Text,
                ShowNewFolderButton = true,
                Description = @"Select the folder to store Gaea Documents.",
                UseDescriptionForTitle = true
            };
            bool? result = fd.ShowDialog();
            // A cancelled picker leaves the text box unchanged; the chosen path is only kept in
            // the UI until OK.
            if (result == false) return;
            TxtDocuments.Text = fd.SelectedPath;
        }

        private void BtnBrowseCache_Click(object sender, RoutedEventArgs e)
        {
            var fd = new VistaFolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.Desktop,
                SelectedPath = TxtCachePath.Text,
                ShowNewFolderButton = true,
                Description = @"Select the Cache folder.",
                UseDescriptionForTitle = true
            };
            var result = fd.ShowDialog();
            if (result == false) return;
            TxtCachePath.Text = fd.SelectedPath;
        }

        private void Options_Closing(object sender, CancelEventArgs e)
        {
            GlobalUI.Unfade(this);
        }

        private void BtnBrowseRepo_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog fd = new VistaFolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.Desktop,
                SelectedPath = TxtBuildrepo.Text,
                ShowNewFolderButton = true,
                Description = @"Select the folder under which multiple build folders will be stored and organized.",
                UseDescriptionForTitle = true
            };
            var result = fd.ShowDialog();
            if (result == false) return;
            TxtBuildrepo.Text = fd.SelectedPath;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Compares against the preferences as they stood before this dialog and raises the
            // shared GlobalUI.tempBool flag when the viewport mode differs.
            if (ViewportMode.SelectedIndex != (int)GlobalUI.Preferences.Viewport)
            {
                GlobalUI.tempBool = true;
            }

            // Combo indexes are cast straight to enums here and back to ints in Options_Loaded, so
            // the item order in the XAML must match the enum values.
            Gaea.Services.PreferencesEx prefs = new PreferencesEx();
            bool needRestart = false;

            prefs.Toolbox = (Gaea.ToolboxConfiguration)ToolboxLayout.SelectedIndex;
            // Node style, connection style, colour scheme and the optimize flag are the settings
            // that mark a restart; for example, a stored colour scheme of 1 with index 0 picked
            // sets needRestart.
            if ((int)GlobalUI.Preferences.NodeStyle != NodeStyle.SelectedIndex)
                needRestart = true;
            prefs.NodeStyle = (Gaea.NodeStyle)NodeStyle.SelectedIndex;
            if ((int)GlobalUI.Preferences.ConnectionStyle != ConnectionStyle.SelectedIndex)
                needRestart = true;
            prefs.ConnectionStyle = (Gaea.ConnectionStyle)ConnectionStyle.SelectedIndex;
            if ((int)GlobalUI.Preferences.ColorScheme != ColorScheme.SelectedIndex)
                needRestart = true;
            prefs.ColorScheme = (Gaea.ColorScheme)ColorScheme.SelectedIndex;
            if (GlobalUI.Preferences.OptimizeForPerformance != ChkOptimize.IsChecked)
                needRestart = true;
            prefs.OptimizeForPerformance = (bool)ChkOptimize.IsChecked;
            prefs.ShowFavoritesInGraph = (bool)ChkShowFavoritesInGraph.IsChecked;
            prefs.ConfirmDelete = (bool)ChkConfirmDelete.IsChecked;
            prefs.OrbitControls = (Gaea.NavigationConfig)CbOrbitControls.SelectedIndex;
            prefs.ViewportQuality = ViewPortQuality.SelectedIndex;
            prefs.Viewport = (Gaea.ViewportConfig)ViewportMode.SelectedIndex;
            prefs.OrbitInvertY = (bool)ChkInvertY.IsChecked;
            prefs.FinalResolution = ResolutionCombo.SelectedIndex;
            prefs.BuildFormat = CbFormat.SelectedIndex;
            prefs.BuildRepo = TxtBuildrepo.Text;
            prefs.TorDocuments = TxtDocuments.Text;
            prefs.Autosave = (bool)ChkAutosave.IsChecked;
            prefs.KeepAutosave = (bool)ChkKeepAutosaves.IsChecked;
            prefs.Checkupdate = (bool)ChkCheckUpdate.IsChecked;
            prefs.SendAnonymous = (bool)ChkSendAnonymous.IsChecked;
            // The last open tab is kept in GlobalUI for the next opening rather than in the saved
            // preferences.
            GlobalUI.LastTab = PrefTabs.SelectedIndex;
            prefs.SaveFile(needRestart);
            // save cache
            try
            {
                // A failed write of the cache path is swallowed, so the dialog still closes and
                // the preferences above stay saved.
                File.WriteAllText(dataFile, TxtCachePath.Text);
            }
            catch
            {
                // ignored
            }
            // When a restart is needed outside startup, GlobalUI.Preferences is not replaced, so
            // the running session keeps its old values and only the message is shown.
            if (needRestart && !LoadedFromStartup)
            {
                MboxService.Show(this, "Some of the preferences changes require Gaea to restart for changes to take effect.", "Gaea restart required", MessageBoxButton.OK, TaskDialogIcon.Warning);
            }
            else
            {
                // Otherwise the new object becomes the live preferences at once; the Closing
                // handler calls Unfade whichever branch runs.
                GlobalUI.Preferences = prefs;
                if (!LoadedFromStartup)
                    GlobalUI.Unfade(this);
            }
            // Lets the caller of ShowDialog see that the options were accepted.
            DialogResult = true;
            Close();
        }

        private void Options_Loaded(object sender, RoutedEventArgs e)
        {
            ToolboxLayout.SelectedIndex = (int)GlobalUI.Preferences.Toolbox;
            NodeStyle.SelectedIndex = (int)GlobalUI.Preferences.NodeStyle;
            ConnectionStyle.SelectedIndex = (int)GlobalUI.Preferences.ConnectionStyle;
            ColorScheme.SelectedIndex = (int)GlobalUI.Preferences.ColorScheme;
            ChkOptimize.IsChecked = GlobalUI.Preferences.OptimizeForPerformance;
            ChkShowFavoritesInGraph.IsChecked = GlobalUI.Preferences.ShowFavoritesInGraph;
            ChkConfirmDelete.IsChecked = GlobalUI.Preferences.ConfirmDelete;
            CbOrbitControls.SelectedIndex = (int)GlobalUI.Preferences.OrbitControls;
            ViewPortQuality.SelectedIndex = GlobalUI.Preferences.ViewportQuality;
            ViewportMode.SelectedIndex = (int)GlobalUI.Preferences.Viewport;
            ChkInvertY.IsChecked = GlobalUI.Preferences.OrbitInvertY;
            ResolutionCombo.SelectedIndex = GlobalUI.Preferences.FinalResolution;
            // Format items come from the keys of TileFormat.buildMappings in enumeration order, so
            // the saved BuildFormat index refers to that order and is applied only after the items
            // exist.
            foreach (var kvp in TileFormat.buildMappings)
            {
                CbFormat.Items.Add(new ComboBoxItem { Content = kvp.Key });
            }
            CbFormat.SelectedIndex = GlobalUI.Preferences.BuildFormat;
            TxtBuildrepo.Text = GlobalUI.Preferences.BuildRepo;
            TxtDocuments.Text = GlobalUI.Preferences.TorDocuments;
            ChkAutosave.IsChecked = GlobalUI.Preferences.Autosave;
            ChkKeepAutosaves.IsChecked = GlobalUI.Preferences.KeepAutosave;
            ChkCheckUpdate.IsChecked = GlobalUI.Preferences.Checkupdate;
            ChkSendAnonymous.IsChecked = GlobalUI.Preferences.SendAnonymous;


            // Limited mode hides the content group and never opens on tab 0: LastTab 0 gives 1,
            // and LastTab 3 stays 3. Standard mode shows every group and restores LastTab as is.
            // Any other mode leaves the visibility and tab as set in the XAML.
            switch (StartupState.Mode)
            {
                case StartupMode.Limited:
                    GpContent.Visibility = Visibility.Collapsed;
                    PrefTabs.SelectedIndex =
                        GlobalUI.LastTab == 0
                            ? 1
                            : GlobalUI.LastTab;
                    break;
                case StartupMode.Standard:
                    GpContent.Visibility = Visibility.Visible;
                    GpNodeStyle.Visibility = Visibility.Visible;
                    GpBuild.Visibility = Visibility.Visible;
                    GpShortCuts.Visibility = Visibility.Visible;
                    PrefTabs.SelectedIndex = GlobalUI.LastTab;
                    break;
            }
            // Read cache
            try
            {
                // The path comes from the data file if it exists; otherwise the default cache
                // folder is used and written out, so the file exists on the next load.
                string dir;
                // check the data file. can be read from the file or from default place.
                if (File.Exists(dataFile))
                {
                    dir = File.ReadAllText(dataFile);
                }
                else
                {
                    dir = Paths.CacheFolder;
                    File.WriteAllText(dataFile, dir);
                }

                // Any IO error skips this line, leaving the text box with its XAML value.
                TxtCachePath.Text = dir;

            }
            catch
            {
                // ignored
            }

            // Brings the dialog to the foreground once it is filled.
            Activate();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving anything; Options_Closing still unfades the owner.
            Close();
        }
    }
}
