/*
 * Runs the startup dialog, which fades in its controls and offers new, open, example and
 * recent-file entries. The constructor hides the controls and subscribes to license events. Loaded
 * queues StartAnimations, which animates the UI and then asks UpdateService whether to show the
 * update button. Timer_Elapsed, whenever raised, refocuses Open, shows Close and, the first time
 * only, starts the updater and fills the recent and example lists through PopulateMRU. New and
 * examples end the dialog with DialogResult true and Open with false. WhatsNewWindow loads
 * markdown resources into tabs and hides the tabs that have no text.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dark.Net;
using MdXaml;
using DalsaTec.Gaea.Nodes;
using System.Timers;


namespace DalsaTec.Gaea.Dialogs;

public partial class StartExperience
{
    string[] mru = Array.Empty<string>();
    /// <summary>
    /// Example project paths, filled by btnLicense_Click from the example folder and read by
    /// PopulateMRU(true).
    /// </summary>
    string[] exs = Array.Empty<string>();
    /// <summary>
    /// Recent files shown in the list; when the super list is enabled this is replaced by a trimmed
    /// copy of superMRU.
    /// </summary>
    string[] normalMRU = Array.Empty<string>();
    string[] superMRU = Array.Empty<string>();
    /// <summary>
    /// One-shot 100 ms timer: with AutoReset false it raises Elapsed once per Start.
    /// </summary>
    System.Timers.Timer timer = new(100) { AutoReset = false };
    /// <summary>
    /// Style given to every generated file button; null leaves the default button style.
    /// </summary>
    Style? findResource;
    /// <summary>
    /// Set after the first Timer_Elapsed pass; until then license status messages are ignored and
    /// the one-time work is still pending.
    /// </summary>
    bool done;
    /// <summary>
    /// Update token from the last StartAnimations query, or null when none was returned.
    /// </summary>
    UpdateToken? token;

    public StartExperience()
    {
        DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
        InitializeComponent();
        Loaded += StartExperience_Loaded;
        TextBoxFocusHelper.RegisterFocus(txtSearch);
        Closing += StartExperience_Closing;
        ProjectSession.LicenseMessage += Session_LicenseStatusUpdated;
        LicenseService.LicenseAcquired += Session_RaiseLicenseAcquired;
        // Removed only once the window is really closed; a cancelled Closing just hides it.
        Closed += (_, _) => { ProjectSession.LicenseMessage -= Session_LicenseStatusUpdated; LicenseService.LicenseAcquired -= Session_RaiseLicenseAcquired; };
        // Controls start fully transparent so the fade-in animations in StartAnimations can reveal
        // them.
        btnNew.Opacity = 0;
        btnOpen.Opacity = 0;
        btnOpenExample.Opacity = 0;
        txtSearch.Opacity = 0;
        SearchWatermark.Opacity = 0;
        btnLicense.Opacity = 0;
        btnSettings.Opacity = 0;
        btnUpdate.Opacity = 0;
        btnWhatsNew.Opacity = 0;
    }

    private void StartExperience_Loaded(object sender, RoutedEventArgs e)
    {
        // Deferred so the animations start after the Loaded handler has returned.
        Dispatcher.BeginInvoke(() => { StartAnimations(); });
    }

    private void Session_LicenseStatusUpdated(string status)
    {
        // Only update status if not starting up
        if (!done) return;

        // Update UI
        Dispatcher.Invoke(() =>
        {
        });
    }

    private void Session_RaiseLicenseAcquired()
    {
        // The New button is visible only when App.IsApple is true and collapsed otherwise.
        btnNew.Visibility = App.IsApple ? Visibility.Visible : Visibility.Collapsed;
    }

    private void StartExperience_Closing(object sender, CancelEventArgs e)
    {
        // An owned window is hidden rather than closed so its owner can show it again; an unowned
        // one closes only when App.CheckGraphForResults returns true.
        if (Owner != null)
        {
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
        else
        {
            bool close = App.CheckGraphForResults();
            e.Cancel = !close;
        }
    }

    private void TxtSearch_KeyUp(object sender, KeyEventArgs e)
    {
    }

    /// <summary>
    /// The UI work is queued at Loaded priority and not awaited, so the update query below starts
    /// without waiting for the animations.
    /// </summary>
    internal async void StartAnimations()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // High contrast swaps in dedicated styles instead of running colour fades.
            if (ProjectSession.IsHighContrast)
            {
                btnOpen.Style = (Style)Resources["OpenButtonHC"];
                btnNew.Style = (Style)Resources["NewButtonHC"];
            }
            else
            {
                btnNew.SetColor(Light.WhiteSmokeColor).FadeInAndShow(InBParams.Appy240, DurationPresets.Eighth);
                btnOpen.SetColor(Light.WhiteSmokeColor).FadeInAndShow(InBParams.Appy240, DurationPresets.Eighth);

                btnClose.FadeInAndShow(InBParams.Appy240, DurationPresets.Third, DurationPresets.ThreeQuarter);
                btnSettings.FadeInAndShow(InBParams.Appy240, DurationPresets.Third, DurationPresets.ThreeQuarter);
                btnLicense.FadeInAndShow(InBParams.Appy240, DurationPresets.Third, DurationPresets.ThreeQuarter);
                btnWhatsNew.FadeInAndShow(InBParams.Appy240, DurationPresets.Third, DurationPresets.ThreeQuarter);

                txtSearch.FadeInAndShow(InBParams.Appy240);
                SearchWatermark.FadeInAndShow(InBParams.Appy120);
                scrollFiles.FadeInAndShow(InBParams.Appy480);
            }

            // A failed example-button animation is swallowed so focus and window opacity are still
            // set.
            try
            {
                btnOpenExample.FadeInAndShow(InBParams.Appy240, DurationPresets.Fifth,
                    DurationPresets.Fourth);
            }
            catch
            {
                //ignore
            }


            VersionFirstRun();


            Opacity = 1.0;
        }));

        try
        {
            // The await resumes on the dispatcher context it started on, so the button updates
            // below touch UI elements from the UI thread.
            token = await UpdateService.GetUpdateToken();

            if (token != null)
            {
                // The update button appears only for a strictly newer version; a non-empty
                // ButtonText replaces its default label. A null token or an older or equal version
                // collapses it.
                if (token.Version.IsNewerThan(App.GaeaVersion))
                {
                    var shell = O.Shell;
                    shell?.bUpdate?.Visible();
                    if (!IsStringNullOrEmpty(token.ButtonText))
                    {
                        btnUpdate.SetTextFast(token.ButtonText);
                    }
                    btnUpdate.FadeInAndShow(InBParams.Appy240, DurationPresets.Sixth);
                }
                else
                {
                    btnUpdate.Collapse();
                }
            }
            else
            {
                btnUpdate.Collapse();
            }
        }
        catch (Exception ex)
        {
            // Query failures are logged only; the update button keeps whatever state it had.
            Logger.Log("Failed to query update availability");
            Logger.Exception(ex);
        }
    }

    private void VersionFirstRun()
    {
        btnOpen.Focus();
    }

    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // Elapsed runs on a thread-pool thread, so every UI access below goes through
        // Dispatcher.Invoke.
        timer.Stop();

        if (btnOpen != null)
        {
            Dispatcher.Invoke(() =>
            {
                btnOpen.Focus();
            });
        }

        Dispatcher.Invoke(() => btnClose.Visibility = Visibility.Visible);
        // The done guard makes the updater launch and the list fill happen once, however often the
        // timer fires. The RunUpdater task is discarded, so only exceptions thrown before it
        // returns are caught.
        if (!done)
        {
            try
            {
                _ = UpdateChecker.RunUpdater();
            }
            catch
            {
                // ignore
            }

            PopulateMRU();

            done = true;
        }
    }

    void PopulateMRU()
    {
        // Builds the recent list first, then the example buttons from exs; an empty exs collapses
        // the example button.
        PopulateMRU(false);
        PopulateMRU(true);
    }

    private void btnNew_Click(object sender, RoutedEventArgs? e)
    {
        DialogResult = true;
    }

    private void btnOpen_Click(object sender, RoutedEventArgs? e)
    {
        DialogResult = false;
    }


    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// Does nothing when ZutoCore.Instance is null. Callers may be on any thread, so UI changes are
    /// marshalled with Dispatcher.Invoke.
    /// </summary>
    void PopulateMRU(bool examples = false)
    {
        if (ZutoCore.Instance == null) return;

        if (examples)
        {
            var files = exs;
            // The thumbs entries are the example paths themselves, used as image sources when a
            // project has no thumbnail.
            var thumbs = exs.ToList();

            Dispatcher.Invoke(() =>
            {
                // Width grows with the row count: 5 files give 150 * (2 + 1) + 20 = 470. With 0
                // files this is 170, but the button is then collapsed.
                btnOpenExample.Width = 150 * ((files.Length / 2) + 1) + 20;

                if (files.Length == 0)
                {
                    btnOpenExample.Visibility = Visibility.Collapsed;
                    return;
                }

                Project project;
                NodeImage node;
                var panel = new StackPanel();

                // Lays files out two per row; the inner loop breaks past the end, so an odd count
                // leaves one button on the last row.
                for (int i = 0; i < files.Length; i += 2)
                {
                    var temp = new StackPanel
                    {
                        Margin = new Thickness(2),
                        Orientation = Orientation.Horizontal
                    };

                    for (int j = i; j < i + 2; j++)
                    {
                        if (files.Length <= j) break;

                        try
                        {
                            // Each example is loaded and a graph created for it; a failure logs
                            // the file name and skips only that button, and the row is still
                            // added.
                            project = new Project(files[j]);
                            if (thumbs[j] != null && project.GetThumbnail() == null) node = new NodeImage(thumbs[j]);
                            ZutoCore.Instance.CreateGraph(project);

                            var button1 = new Button
                            {
                                Style = findResource,
                                Content = Path.GetFileNameWithoutExtension(files[j]),
                                Width = 150,
                                Height = 150,
                                VerticalContentAlignment = VerticalAlignment.Center
                            };

                            // Uses the project thumbnail, scaled down only, when there is one;
                            // otherwise the image comes from the example file path.
                            var bmp = project.GetThumbnail();
                            if (bmp == null)
                            {
                                var canvas = new Image
                                {
                                    Source = ImageUtils.GetImageD2D(thumbs[j]),
                                    IsHitTestVisible = false
                                };
                                button1.Content = canvas;
                            }
                            else
                            {
                                var canvas = new Image
                                {
                                    Source = bmp,
                                    StretchDirection = StretchDirection.DownOnly,
                                    Stretch = Stretch.Uniform,
                                    Margin = new Thickness(0),
                                    IsHitTestVisible = false
                                };
                                button1.Content = canvas;
                            }

                            button1.Padding = new Thickness(0);
                            button1.Focusable = true;
                            // The Tag holds the file path that BtnOpenExample_OnClick reads back.
                            button1.Tag = files[j];

                            temp.Children.Add(button1);
                        }
                        catch (Exception)
                        {
                            Logger.Log($"Problem scanning example file {Path.GetFileNameWithoutExtension(files[j])}");
                        }
                    }

                    panel.Children.Add(temp);
                }

                btnOpenExample.Content = panel;
            });
        }
        else
        {
            normalMRU = App.AppInstance.GetRecent();

            Dispatcher.Invoke(() =>
            {
                // With the super list enabled, normalMRU becomes superMRU passed through
                // TrimToMax(3); otherwise the super list is emptied.
                if (App.AppInstance.IsSuperMRUEnabled)
                {
                    superMRU = App.AppInstance.GetRecent(true);
                    normalMRU = superMRU.TrimToMax(3);
                }
                else
                {
                    superMRU = Array.Empty<string>();
                }

                // Existing recent buttons are cleared only while the search box is blank.
                if (string.IsNullOrWhiteSpace(txtSearch.Text))
                {
                    stackRecent.Children.Clear();
                }
            });

            // The list is normal entries, then super entries not already present, then missing
            // files dropped and the rest sorted. Normal [b, a] plus super [a, c] gives [b, a, c],
            // sorted to [a, b, c].
            List<string> files = new(normalMRU);

            files.AddRange(superMRU.Where(f => !files.Contains(f)));
            files = files.Where(File.Exists).Order()
                .ToList();

            foreach (var s in files)
            {
                // Buttons are created on the UI thread one file at a time; files with no usable
                // thumbnail yield null and are skipped.
                Dispatcher.Invoke(() =>
                {
                    var mru = CreateMRUButton(s);
                    if (mru != null)
                        stackRecent.Children.Add(mru);
                });
            }
        }
    }

    private void MiOpenFolder_Click(object sender, RoutedEventArgs e)
    {
    }

    private void MiOpenSuspendEngine_Click(object sender, RoutedEventArgs e)
    {
    }

    private void MiLowRes_Click(object sender, RoutedEventArgs e)
    {
    }

    private void B_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// The thumbnail path is the alternate path plus extra plus the suffix. A locked thumbnail file
    /// is used as is; otherwise one is fetched or created at 150 px. No thumbnail gives null. The
    /// button carries the path as Content, the IsFileSpecial result as Tag and the thumbnail path
    /// as Uid.
    /// </summary>
    Button? CreateMRUButton(string s, string extra = "", bool attemptThumbnail = true)
    {
        s = Sci.ToAlternatePath(s);
        var thumb = s + extra + Constants.RecentFileThumbSuffix;
        string? tn;

        if (AppUtils.IsTempFileIsLocked(thumb))
        {
            tn = thumb;
        }
        else
        {
            var size = 150;
            tn = ThumbnailCreator.GetOrCreateThumbnail(s, thumb, size, attemptThumbnail);
        }

        if (string.IsNullOrWhiteSpace(tn)) return null;

        return new Button
        {
            Style = findResource,
            Content = s,
            Width = 180,
            Height = 150,
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = true,
            ContentTemplate = App.Instance.MainWindow.FindResource("MRUContentTemplate") as DataTemplate,
            ToolTip = Path.GetFileNameWithoutExtension(s),
            Tag = FileHelper.IsFileSpecial(s),
            Uid = tn
        };
    }

    private void BtnOpenExample_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only clicks whose original source is a button with a string Tag count; clicks
            // elsewhere and paths that no longer exist return quietly.
            if (e.OriginalSource is not Button { Tag: string } ebutton) return;
            var file = (string)ebutton.Tag;
            if (!File.Exists(file))
            {
                return;
            }

            App.ProcessProject(file);
            // Ends the dialog as accepted only after ProcessProject returns; an exception logs,
            // shows a message and keeps the dialog open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Logger.Log("Failed to open example project");
            Logger.Exception(ex);
            System.Windows.MessageBox.Show("The example project could not be opened.");
        }
    }

    private void BtnClose_OnClick(object sender, RoutedEventArgs e)
    {
    }

    private void btnSettings_Click(object sender, RoutedEventArgs? e)
    {
        App.ShowSettings();
    }

    bool ShowingExamples;

    private void btnLicense_Click(object sender, RoutedEventArgs? e)
    {
        // Hides the file list and clears the recent buttons, then fills exs with every file in the
        // example folder and builds the example buttons.
        WPF.Collapse(scrollFiles);
        stackRecent.Children.Clear();
        ShowingExamples = true;
        exs = Directory.GetFiles(App.AppInstance.ExampleFolder);
        PopulateMRU(true);
    }

    private async void BtnUpdate_OnClick(object sender, RoutedEventArgs e)
    {
        // Hands the update button to the update dialog.
        await UpdateService.ShowUpdateDialog(btnUpdate);
    }

    private void BtnWhatsNew_OnClick(object sender, RoutedEventArgs e)
    {
        // Modal, so the start dialog waits until it is closed.
        var ww = new WhatsNewWindow();
        ww.ShowDialog();
    }

    private void UIElement_OnMouseEnter(object sender, MouseEventArgs e)
    {
    }

    private bool IsStringNullOrEmpty(string x) => string.IsNullOrEmpty(x);

    private void NahimicWarning_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens one of two help pages in the default browser through the shell;
            // App.REGISTRATION_HELPER1 picks which, and failures are ignored.
            if (App.REGISTRATION_HELPER1) Process.Start(new ProcessStartInfo("https://forum.example") { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo
                    { FileName = "https://help.example/gaea/help/#technical", UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }
}


/// <summary>
/// Code for the "What's New" dialog window.
/// </summary>
public partial class WhatsNewWindow
{
    /// <summary>
    /// Builds a borderless-style dialog that a left-button press anywhere drags, with height capped
    /// at 1000 or 80% of the primary screen height. A 1080-pixel screen gives 864.
    /// </summary>
    public WhatsNewWindow()
    {
        InitializeComponent();
        Loaded += WhatsNewWindow_Loaded;

        // Make window draggable
        MouseDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        };

        Height = Math.Min(1000, SystemParameters.PrimaryScreenHeight * 0.8);
    }

    void WhatsNewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The highlights text is set without an emptiness check; the other tabs go through
            // LoadMarkdown and are hidden when their resource is empty.
            whatsnew.SetMarkdown(Properties.Resources.GaeaWhatIsNew);
            LoadMarkdown(Properties.Resources.GaeaFeatures, features, tabFeatures);
            LoadMarkdown(Properties.Resources.GaeaNotes, notes, tabNotes);
            LoadMarkdown(Properties.Resources.GaeaFixes, fixes, tabFixes);
            LoadMarkdown(Properties.Resources.GaeaImprovements, improvements, tabImprovements);
            LoadMarkdown(Properties.Resources.GaeaNodes, nodes, tabNodes);
        }
        catch (Exception)
        {
            // On any exception only the highlights text is replaced, so tabs loaded before the
            // failure keep their content.
            whatsnew.SetMarkdown("Failed to show What's New");
        }


        // The notes tab is not part of this check; when the other four are hidden the highlights
        // tab is renamed.
        if (tabFeatures.Visibility == Visibility.Collapsed &&
            tabNodes.Visibility == Visibility.Collapsed &&
            tabImprovements.Visibility == Visibility.Collapsed &&
            tabFixes.Visibility == Visibility.Collapsed)
        {
            tabHighlights.SetHeaderFast("What's New");
        }
    }

    void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Null or empty markdown hides the tab instead of showing a blank page.
    /// </summary>
    static void LoadMarkdown(string md, MarkdownScrollViewer mkd, TabItem tab)
    {
        if (!string.IsNullOrEmpty(md))
        {
            mkd.SetMarkdown(md);
        }
        else
        {
            tab.Visibility = Visibility.Collapsed;
        }
    }
}
