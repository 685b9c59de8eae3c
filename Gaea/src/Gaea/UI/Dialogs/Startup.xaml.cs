/*
 * Shows the startup window, where the user picks how to start: a recovered project, a recent
 * project, a new project in one of three workflows, or a file chosen from disk. Every path that
 * opens a project runs through LoadProject. It writes the chosen workflow and file into GlobalUI,
 * shows either Simplex or ErosionStudio, sets the load flag and then closes this window. The
 * Closing handler reads that flag and ends the whole process when no project was chosen. Loaded
 * subscribes to GlobalUpdates.UpdateChecked and starts the quick tests on a pool thread, and
 * Closing removes that subscription again.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gaea.Internals;
using Gaea.Internals.Online;
using Gaea.Engine.Engine.Color;
using Microsoft.Win32;

namespace Gaea.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for Startup.xaml
    /// </summary>
    public partial class Startup : Window
    {
        /// <summary>
        /// Full paths of the recent projects, refilled each time ShowRecent runs.
        /// </summary>
        string[] loadedFiles;
        /// <summary>
        /// Set only by LoadProject, before it closes the window, so that Startup_Closing knows a
        /// project is opening and does not exit the process.
        /// </summary>
        bool load = false;
        /// <summary>
        /// Version of the running assembly, shown in labelVersion.
        /// </summary>
        Version vers = Assembly.GetExecutingAssembly().GetName().Version;

        public Startup()
        {
            InitializeComponent();
            Loaded += Startup_Loaded;
            Closing += Startup_Closing;
            MouseLeftButtonDown += (sender, e) => { DragMove(); };
            btnOpen.Click += BtnOpen_Click;
            btnUpdates.Click += BtnUpdates_Click;
            btnClose.Click += BtnClose_Click;
            
            // ———————— UPDATES DISABLED FOR NOW
            btnUpdates.Visibility = Visibility.Collapsed;

            KeyUp += Startup_KeyUp;

            btnQuickstart.Click += (c, _) => { LoadProject(string.Empty, Workflow.Simplified); };
            btnAdvanced.Click += (c, _) => { LoadProject (string.Empty, Workflow.Advanced); };
            btnBlankGraph.Click += BtnBlankGraph_Click;
            btnLoadQuickstart.Click += BtnQuickstart_Click;
            btnSculpt.Click += BtnSculpt_Click;

            mnuOptions.Click += (c, _) => new Options {Owner = this, LoadedFromStartup = true}.ShowDialog();
            mnuExit.Click += (c, _) => Close();
            mnuLicense.Click += MnuLicense_Click;
            mnuAbout.Click += (c, _) => new AboutEx { Owner = this }.ShowDialog();
            mnuDocs.Click += (c, _) => {
                Process.Start("https://docs.vendor.example/documentation/index.html");
            };
            mnu2DView.Click += Mnu2DView_Click;
            
            // Reset here because BtnBlankGraph_Click, BtnSculpt_Click and LoadProject set this
            // flag to true for new-project starts.
            GlobalUI.tempBool = false;

            Cursor = new Cursor(AppDomain.CurrentDomain.BaseDirectory + @"\Resources\Cursors\Main Cursor.cur");
        }

        /// <summary>
        /// The menu item shows the inverse of Options._3dViewport, so checking "2D view" writes
        /// false and unchecking it writes true.
        /// </summary>
        private void Mnu2DView_Click (object sender, RoutedEventArgs e)
        {
            Options._3dViewport = !mnu2DView.IsChecked;
        }

        /// <summary>
        /// Sets tempBool and passes an empty path, so LoadProject opens ErosionStudio without a
        /// file.
        /// </summary>
        private void BtnSculpt_Click(object sender, RoutedEventArgs e)
        {
            GlobalUI.tempBool = true;
            LoadProject(string.Empty, Workflow.Sculpting);
        }

        private void BtnQuickstart_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog
            {
                Title = "Open Quickstart",
                Filter = "Gaea Terrain (*.tor)|*.tor",
                AddExtension = true,
                CheckPathExists = true,
                InitialDirectory = Environment.GetFolderPath (Environment.SpecialFolder.Personal) + @"\Gaea\Examples"
            };
            // The dialog result is ignored. On cancel FileName stays empty, File.Exists fails, and
            // nothing loads.
            open.ShowDialog();
            if (File.Exists(open.FileName)) LoadProject(open.FileName, Workflow.Simplified);
        }

        private void BtnBlankGraph_Click(object sender, RoutedEventArgs e)
        {
            GlobalUI.tempBool = true;
            LoadProject(string.Empty, Workflow.Simplified);
        }

        /// <summary>
        /// This handler does not run when BtnClose_Click ends the process through Environment.Exit,
        /// because that never closes the window.
        /// </summary>
        private void Startup_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GlobalUpdates.UpdateChecked -= GlobalUpdates_UpdateChecked;
            // Closing without choosing a project ends the whole application with exit code 502
            // instead of leaving the process without a window.
            if (!load) Environment.Exit(502);
        }

        private void Startup_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the inverse of Options._3dViewport, matching the write in Mnu2DView_Click.
            mnu2DView.IsChecked = !Options._3dViewport;
            labelVersion.Content = $"Version {vers.Major}.{vers.Minor}.{vers.Build}.{vers.Revision}";
            // Subscribes before the check starts, so a result raised right away is not missed.
            GlobalUpdates.UpdateChecked += GlobalUpdates_UpdateChecked;
            // The check runs on a pool thread, so UpdateChecked can arrive off the UI thread.
            Task.Run (() => GlobalUpdates.RunQuickTests());
            ShowRecent();
            Activate();
            this.Focus();
        }

        private void MnuLicense_Click(object sender, RoutedEventArgs e)
        {
            LicenseDialog();

        }

        /// <summary>
        /// Adds link buttons to the stack panel: first an optional recovered project, then the
        /// recent files. Each button keeps its full path in Tag for B_Click.
        /// </summary>
        private void ShowRecent ()
        {
            Style styleButton = (Style) this.FindResource("LinkButton");

            // The recovery button appears only when recover.mru exists and its text is the path of
            // a file that still exists.
            if (File.Exists(Directories.SettingsDirectory + @"\recover.mru"))
            {
                string recover = File.ReadAllText(Directories.SettingsDirectory + @"\recover.mru");
                if (File.Exists(recover))
                {
                    Button b = new Button
                    {
                        Content = new StackPanel {
                            Children = {
                                new TextBlock {
                                    Text = $"RECOVERED: {Path.GetFileNameWithoutExtension(recover)}", FontSize = 16, FontWeight = FontWeights.Normal,
                                    Foreground = ColorHelper.CreateBrush ("#dc4646") },
                                new TextBlock { Text = Path.GetDirectoryName(recover) + "\\", Opacity = .4, TextTrimming = TextTrimming.CharacterEllipsis }
                            }
                        },
                        Tag = recover,
                        Style = styleButton,
                        Margin = new Thickness (0, 8, 0, 0),
                        Cursor = Cursors.Hand,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        ToolTip = recover
                    };
                    b.Click += B_Click;
                    stack.Children.Add(b);
                }
            }
            
            // The arguments 8 and false are passed as they stand, and whatever array comes back
            // fills the list.
            loadedFiles = Directories.Recent.GetFilesFromFolder (8, false);
            // For a path such as C:\Maps\Alpine.tor, the title reads "Alpine" and the grey
            // subtitle reads "C:\Maps\", trimmed with an ellipsis when too long.
            foreach (var c in loadedFiles.Select(c => new Button {
                    Content = new StackPanel {
                        Children = {
                            new TextBlock { Text = Path.GetFileNameWithoutExtension(c), FontSize = 16, FontWeight = FontWeights.Normal },
                            new TextBlock { Text = Path.GetDirectoryName(c) + "\\", Opacity = .4, TextTrimming = TextTrimming.CharacterEllipsis }
                        }
                    },
                    Tag = c,
                    Style = styleButton,
                    Margin = new Thickness(0, 8, 0, 0),
                    Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    ToolTip = c
                })) {
                    
                    c.Click += B_Click;
                    stack.Children.Add(c);
                
            }
        }

        private void B_Click(object sender, RoutedEventArgs e)
        {
            // The recovered button and every recent button open their Tag path in the Simplified
            // workflow, even for a .sculpt file.
            LoadProject((sender as FrameworkElement).Tag.ToString(), Workflow.Simplified);
        }

        /// <summary>
        /// Ends the process right away with code 501, without going through Startup_Closing.
        /// </summary>
        private static void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(501);
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog
            {
                Title = "Open Terrain...",
                Filter = "All terrain projects (*.tor, *.torx, *.sculpt)|*.tor;*.torx;*.sculpt|" +
                         "Gaea Terrain (*.tor)|*.tor|" +
                         "Gaea Terrain OpenFormat (*.torx)|*.torx|" +
                         "Sculpt Project (*.sculpt)|*.sculpt",
                AddExtension = true,
                CheckFileExists = true,
                CheckPathExists = true
            };
            var _1 = open.ShowDialog(this);
            // A cancelled or closed dialog returns false and leaves the window open.
            if (_1 == false) return;
            // The extension is lowercased first, so ".SCULPT" also picks Sculpting, while .tor and
            // .torx open in Simplified.
            if (File.Exists(open.FileName)) LoadProject (open.FileName, Path.GetExtension (open.FileName).ToLower() == ".sculpt" ? Workflow.Sculpting : Workflow.Simplified);
        }

        /// <summary>
        /// Common end point of every start option. Its state changes must happen before Close so
        /// that the next window and the Closing handler see them.
        /// </summary>
        private void LoadProject(string path, Workflow w)
        {
            // Must be set before Close further down; otherwise Startup_Closing would call
            // Environment.Exit.
            load = true;
            // Sets the application-wide wait cursor, which this method does not reset.
            Mouse.OverrideCursor = Cursors.Wait;
            GlobalUI.SelectedWorkflow = w;
            // OpeningFile is set only when path names an existing file, so new-project starts
            // leave it unchanged.
            if (File.Exists(path)) GlobalUI.OpeningFile = path;
            if (w == Workflow.Sculpting)
            {
                // The flag is set for sculpting without a file, and left unset when a .sculpt file
                // is opened.
                if(path == string.Empty) GlobalUI.tempBool = true;
                GlobalUI.AdvancedMode = AdvancedMode.ErosionOnly;
                new ErosionStudio().Show();
            }
            else
            {
                new Simplex().Show();
            }
            // Runs after the next window is shown, so the application still has a window open
            // while this one closes.
            Close();
        }

        private static void Startup_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var key = e.Key;
            if (key == Key.F12) throw new NullReferenceException("DEV!");
            switch (key)
            {
                case Key.F2:
                    // Ctrl+F2 opens the console, but only the left Ctrl key is checked.
                    if (Keyboard.IsKeyDown(Key.LeftCtrl)) new Console().Show();
                    break;
            }
        }

        private static void BtnUpdates_Click(object sender, RoutedEventArgs e)
        {
            Update update = new Update();
            update.ShowDialog();
        }
        
        /// <summary>
        /// The button is made visible through the Dispatcher because this event can come from the
        /// pool thread started in Startup_Loaded. This can show the button even though the
        /// constructor collapses it.
        /// </summary>
        private void GlobalUpdates_UpdateChecked(UpdateManifest Manifest)
        {
            GlobalUI.manifest = Manifest;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { btnUpdates.Visibility = Visibility.Visible; }));
        }

        private void LicenseDialog ()
        {
            // Asks the user first; any answer but Yes ends the method before the file dialog
            // opens.
            MboxResult openLicense = MboxService.DBox (this, "Please load your license to continue. The license is a .qkey file that was emailed to you upon purchase.", "Load Early Access License?", System.Windows.MessageBoxButton.YesNo, Ookii.Dialogs.Wpf.TaskDialogIcon.Shield, false, "The license file is a .qkey file attached to the Invoice / Download email from support@vendor.example. Please check if it is in your spam folder.", "Where can I find my license?");
            if (openLicense.TaskDialogButton.ButtonType != Ookii.Dialogs.Wpf.ButtonType.Yes) return;

            OpenFileDialog open = new OpenFileDialog
            {
                Title = "Load Gaea Early Access License",
                Filter = "Gaea Early Access Key (*.qkey)|*.qkey",
                CheckPathExists = true,
                CheckFileExists = true
            };
            var _1 = open.ShowDialog(this);
            // ShowDialog returns a nullable bool, so both false and null count as cancel.
            if (_1 != true) return;

            // The whole text of the chosen .qkey file is passed to Licensing.QuickE.Q, and the
            // result is then read through Y.
            Licensing.QuickE.Q(File.ReadAllText(open.FileName));
            Licensing.QuickE.Q2 result = Licensing.QuickE.Y();

            // result.Type picks the dialog: 4 shows a warning about a changed computer
            // configuration, 0 a welcome message, and any other value an error. Each dialog shows
            // result.DisplayMessage.
            switch (result.Type)
            {
                case 4:
                    MboxService.MboxFull (this, result.DisplayMessage, "Computer configuration changed", System.Windows.MessageBoxButton.OK, Ookii.Dialogs.Wpf.TaskDialogIcon.Warning, false,
                        "Your license is registered to your computer. If there is a major software or hardware change, the license may not match your configuration anymore.\n\nWhen this happens, the license must be reloaded so the configuration in the license can be updated.\n\nIf you keep seeing this error repeatedly, contact technical support for assistance.", "Why am I getting this error?");
                    break;

                case 0:
                    MboxService.MboxFull (this, result.DisplayMessage, "Thank you for supporting genuine software!\n\nWelcome to Gaea EARLY ACCESS PREVIEW.", System.Windows.MessageBoxButton.OK, Ookii.Dialogs.Wpf.TaskDialogIcon.Information, false, "", "Details");
                    break;

                default:
                    MboxService.MboxFull (this, result.DisplayMessage, "Gaea Early Access License", System.Windows.MessageBoxButton.OK, Ookii.Dialogs.Wpf.TaskDialogIcon.Error, false, "", "Details");
                    break;

            }
        }

    }
}
