/*
 * Code-behind for the welcome window shown before a project is open. The constructor applies the
 * dark theme and UI scale and subscribes to license events. On load, the window either hands a
 * start-up file straight to O.Shell and closes, or it fills the recent-file list, builds that
 * list's context menu, shows version and edition, and starts an update check. The three MRUItem
 * arrays are shared state: the search box picks one through a restartable 250 ms timer, and
 * PopulateMRU binds whichever array is current. Closing unsubscribes the license events and sets
 * the engine state to Run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dark.Net;
using Humanizer;
using DalsaTec.Gaea.Engine;
// ReSharper disable StringLiteralTypo

namespace DalsaTec.Gaea.Dialogs
{
    public partial class StartEx
    {
        private ContextMenu ctxOpen;

        /// <summary>
        /// normalMRU is shown when the search box is empty; superMRU is the pool that searches
        /// filter; mru is whatever PopulateMRU binds next.
        /// </summary>
        private MRUItem[] normalMRU = [];
        private MRUItem[] superMRU = [];
        private MRUItem[] mru = [];

        /// <summary>
        /// AutoReset is false, so each Start fires Elapsed once; restarting it on every keystroke
        /// debounces typing.
        /// </summary>
        private readonly System.Timers.Timer timer = new(250) { AutoReset = false };

        public StartEx()
        {
            InitializeComponent();
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);

            DalsaTec.Gaea.Controls.TextBoxFocusHelper.RegisterFocus(txtSearch);

            Loaded += StartEx_Loaded;
            Closing += StartEx_Closing;
            // These are static events, so they are removed in StartEx_Closing; otherwise the
            // static event would keep a reference to the closed window.
            ProjectSession.LicenseMessage += Session_LicenseStatusUpdated;
            LicenseService.LicenseAcquired += Session_RaiseLicenseAcquired;

            // If scaling fails, the error is logged and the window keeps its unscaled size; with a
            // scale of 1.5, an 800-wide window becomes 1200.
            try
            {
                UIScaler.ScaleX = O.Shell.UIScale;
                UIScaler.ScaleY = O.Shell.UIScale;
                Width *= O.Shell.UIScale;
                Height *= O.Shell.UIScale;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("StartEx failed to set resolution!");
                Serilog.Log.Error(ex.ToString());
            }
        }

        private void BtnLicense_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the authorize dialog closes, so the license check below sees
            // the result.
            var authform = new Gaea.Dialogs.Authorize { Owner = this };
            authform.ShowDialog();
            if (ProjectSession.License is not null)
            {
                WPF.Collapse(btnLicense);
            }
        }

        private void BtnWhatsNew_OnClick(object sender, RoutedEventArgs e)
        {
            ShowWhatsNew();
        }

        private void Session_LicenseStatusUpdated(string status)
        {
            // Posts the change to the window's dispatcher at Render priority, so the button is
            // touched on the UI thread whichever thread raises the event.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)(() => btnLicense.Content = status));
        }
        private void Session_RaiseLicenseAcquired()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)(() => WPF.Collapse(btnLicense)));
        }

        private void StartEx_Closing(object? sender, CancelEventArgs e)
        {
            // Resets to run state when user hasn't loaded a file
            Engine.State.Engine = EngineState.Run;
            ProjectSession.LicenseMessage -= Session_LicenseStatusUpdated;
            LicenseService.LicenseAcquired -= Session_RaiseLicenseAcquired;
        }

        private void StartEx_Loaded(object sender, RoutedEventArgs e)
        {
            // A path argument is acted on only when the file exists and has a .terrain extension
            // (any case). Otherwise the welcome window shows as usual.
            // Directly opens if file if parameter is present. This basically acts as a file association ++.
            if (App.StartFile is { } file)
            {
                // The loading mode is set before OpenFile so the open uses it; the return skips
                // all list, handler and update-check setup below.
                ProjectSession.loadingMode = LoadingMechanism.Normal;
                Close();
                Engine.State.Engine = EngineState.Run;
                O.Shell.OpenFile(file);
                return;
            }

            Title = "Welcome to Gaea " + App.GaeaVersion;

            // Search handlers are attached here rather than in the constructor, so they exist only
            // when the window stays open.
            txtSearch.TextChanged += TxtSearch_TextChanged;
            txtSearch.KeyUp += TxtSearch_KeyUp;

            timer.Elapsed += Timer_Elapsed;

            ReloadMRUList();

            CreateMRUContextMenu();

            if (ProjectSession.License is not null)
            {
                WPF.Collapse(btnLicense);
            }

            ///Show Updated version guide if not shown before.
            ShowWhatsNewOnVersionFirstRun();

            txtVersion.Text = App.GaeaVersion + $" (Build {App.GaeaVersion.Revision})";
            txtEdition.Text = ProjectSession.GetLicenseEdition().ToUpper();

            // The returned task is not awaited, so loading finishes while the token is fetched and
            // the update button appears later.
            CheckForUpdates();
        }

        private async Task CheckForUpdates()
        {
            var token = await UpdateService.GetUpdateToken();
            // A null token leaves the update button hidden.
            if (token is null)
            {
                return;
            }

            // The button is shown only for a strictly newer version; an equal version shows
            // nothing.
            if (token.Version > App.GaeaVersion)
            {
                WPF.Visible(btnUpdate);
            }
        }

        private async void BtnUpdate_OnClick(object sender, RoutedEventArgs e)
        {
            await UpdateService.ShowUpdateDialog(btnUpdate);
        }

        private void ReloadMRUList()
        {
            normalMRU = User.MRU_TOR.GetMRUItems();
            superMRU = User.ConsumeSuperMRU().ToArray();
            // The displayed list is reset to the unfiltered list, whatever the search box holds.
            mru = normalMRU;
            PopulateMRU();
        }

        /// <summary>
        /// Creates a context menu for each item allowing the user to force a lower resolution, open the folder and suspend, etc.
        /// </summary>
        private void CreateMRUContextMenu()
        {
            // The null guard builds the menu and attaches the double-click handler once, so
            // repeated calls add no duplicate handlers.
            if (ctxOpen is null)
            {
                ctxOpen = new ContextMenu();
                var miLowRes = new MenuItem { Header = "Force low resolution" };
                miLowRes.Click += MiLowRes_Click;
                var miOpenSuspendEngine = new MenuItem { Header = "Open and suspend engine" };
                miOpenSuspendEngine.Click += MiOpenSuspendEngine_Click;
                var miOpenFolder = new MenuItem { Header = "Open Folder" };
                miOpenFolder.Click += MiOpenFolder_Click;
                var miBuild = new MenuItem { Header = "Build..." };
                miBuild.Click += MiBuild_Click;
                var miRemove = new MenuItem { Header = "Remove from the list" };
                miRemove.Click += MiRemove_Click;

                ctxOpen.Items.Add(miLowRes);
                ctxOpen.Items.Add(miOpenSuspendEngine);
                ctxOpen.Items.Add(new Separator());
                ctxOpen.Items.Add(miOpenFolder);
                ctxOpen.Items.Add(miBuild);
                ctxOpen.Items.Add(new Separator());
                ctxOpen.Items.Add(miRemove);

                ctxOpen.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                // One menu serves the whole list; every item handler acts on lstMRU.SelectedItem
                // and does nothing when no MRUItem is selected.
                lstMRU.ContextMenu = ctxOpen;
                lstMRU.MouseDoubleClick += LstMRU_MouseDoubleClick;
            }
        }

        private void MiBuild_Click(object sender, RoutedEventArgs e)
        {
            if (lstMRU.SelectedItem is not MRUItem mru)
            {
                return;
            }
            // Drops topmost so this window no longer stays above other windows, including the
            // launched process's window.
            Topmost = false;
            var startInfo = new ProcessStartInfo(Paths.Root + @"\Gaea.exe");
            // ArgumentList quotes each argument, so a path containing spaces reaches the build
            // process as one argument.
            startInfo.ArgumentList.Add("-build");
            startInfo.ArgumentList.Add(mru.FullFilename);
            Process.Start(startInfo);
        }

        /// <summary>
        /// Checks if this is the first run, shows the multi-page guide if so.
        /// </summary>
        private static void ShowWhatsNewOnVersionFirstRun()
        {
            try
            {
                var path = Path.Combine(Paths.Settings, "whatsnew.dat");
                var version = App.GaeaVersion.ToString();
                if (File.Exists(path) && File.ReadAllText(path) == version)
                {
                    return;
                }

                ShowGuide();
                // Creates the settings folder before writing; if the write throws, the error is
                // logged and the guide shows again on the next start.
                Directory.CreateDirectory(Paths.Settings);
                File.WriteAllText(path, version);
            }
            catch (Exception ex)
            {
                // Eat it
                Serilog.Log.Error(ex.Message);
            }
        }

        private static void ShowWhatsNew()
        {
            // Shown modelessly and topmost, so the welcome window stays usable underneath.
            var wnw = new BrowserWindow("What's New", new Uri("whatsnew.md", UriKind.Relative)) { Topmost = true };
            wnw.Show();
        }

        private static void ShowGuide()
        {
            var wnw = new BrowserWindow("Gaea 3 Upgrade Guide", new Uri(Paths.Resources + @"\Documentation\guide.html", UriKind.Relative)) { Topmost = true };
            wnw.Show();
        }

        private void TxtSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Trims whitespace and then surrounding quotes, so a pasted "C:\maps\a.terrain" with
            // quotes still matches; a path that does not exist does nothing.
            var txt = txtSearch.Text.Trim().Trim('"');
            if (File.Exists(txt))
            {
                Close();
                O.Shell.OpenFile(txt);
            }
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Stopping first restarts the 250 ms wait, so typing "abc" quickly repopulates once,
            // 250 ms after the last key.
            timer.Stop();

            var query = txtSearch.Text.Trim();
            // The filter is a case-insensitive substring match on FilenameWO over superMRU; it
            // updates mru at once, but the list only redraws when the timer fires.
            mru = query.Length == 0
                      ? normalMRU
                      : superMRU.Where(x => x.FilenameWO.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();

            timer.Start();
        }

        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so PopulateMRU is marshalled to the UI thread.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, (Action)PopulateMRU);
        }

        private void PopulateMRU()
        {
            // Clearing first forces a rebind, because assigning the same array reference again
            // would not refresh the list.
            lstMRU.ItemsSource = null;
            lstMRU.ItemsSource = mru;
        }

        private void MiOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (lstMRU.SelectedItem is MRUItem mru)
            {
                // Explorer's /select, switch opens the containing folder with the item
                // highlighted.
                System.Diagnostics.Process.Start("explorer.exe", "/select," + mru.Path);
            }
        }

        private void MiRemove_Click(object sender, RoutedEventArgs e)
        {
            if (lstMRU.SelectedItem is MRUItem mru)
            {
                // The entry is removed from both stores by full filename, then both arrays are
                // rebuilt and rebound.
                User.MRU_SUPER.Remove(mru.FullFilename);
                User.MRU_TOR.Remove(mru.FullFilename);
                ReloadMRUList();
            }
        }

        private void MiOpenSuspendEngine_Click(object sender, RoutedEventArgs e)
        {
            if (lstMRU.SelectedItem is MRUItem mru)
            {
                // The loading mode must be set before OpenFile reads it; MiLowRes_Click follows
                // the same order with ForceLowResolution.
                ProjectSession.loadingMode = LoadingMechanism.SuspendEngine;
                Close();
                O.Shell.OpenFile(mru.FullFilename);
            }
        }

        private void MiLowRes_Click(object sender, RoutedEventArgs e)
        {
            if (lstMRU.SelectedItem is MRUItem mru)
            {
                ProjectSession.loadingMode = LoadingMechanism.ForceLowResolution;
                Close();
                O.Shell.OpenFile(mru.FullFilename);
            }
        }

        private void LstMRU_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstMRU.SelectedItem is MRUItem mru)
            {
                Close();
                // Close doesn't kill the code! So we need to put safeguard checks here...

                if (U.UndoList.Any() && O.Graph.Elements.Any() && !O.Shell.CloseFileWithPrompt())
                {
                    // Returning here leaves the welcome window closed and the current file open;
                    // the open is skipped only when both collections have items and
                    // CloseFileWithPrompt returns false.
                    return;
                }

                O.Shell.OpenFile(mru.FullFilename);
            }
        }

        private void BlankFile_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // After a blank file is set up, the shell is activated and focused so it comes to the
            // front once this window is gone.
            O.Shell.SetupNewFile();
            O.Shell.Activate();
            O.Shell.Focus();
        }

        private void FromTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The templates dialog is modal and the welcome window stays open after it returns.
            var window = new Gaea.Dialogs.ExamplesWindow { Owner = this, RootDirectory = Paths.Templates, Title = "Templates" };
            window.ShowDialog();
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Closes first, then shows the shell's open-file dialog.
            O.Shell.OpenFileDialog();
        }

        private void ExampleExplorer_Click(object sender, RoutedEventArgs e)
        {
            var window = new Gaea.Dialogs.ExamplesWindow { Owner = this, RootDirectory = Paths.Examples, Title = "Examples" };
            window.ShowDialog();
            // Unlike templates, the examples dialog closes the welcome window once it returns.
            Close();
        }

        private void BtnGuide_OnClick(object sender, RoutedEventArgs e)
        {
            ShowGuide();
        }
    }
}
