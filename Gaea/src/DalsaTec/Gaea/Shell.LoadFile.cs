/*
 * Loads a saved project into the main window and rebuilds the graph, viewport, menus and side
 * panes from the session state that the load fills in. LoadFile resets the graph area, prepares
 * each node's modifiers, and recreates the graph from the terrain. It then loads caches in the
 * background and restores the underlay and selected node before refreshing the UI. A failure at
 * any stage resets the window to a new file. Its finally block then applies a pending rename and,
 * when migration produced changes or warnings, saves and shows the migration report. Feedback
 * submission bundles a diagnostics log code into a form, and screenshots save the viewport capture
 * as an image.
 */
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Themes;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Services.IO;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Resources;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;

namespace DalsaTec.Gaea;

/// <summary>
///     Interaction logic for Shell.xaml
/// </summary>
public partial class Shell : Window
{
    private enum DefaultBottomPane
    {
        Toolbox,
        Graph,
        DataView
    }

    /// <summary>
    /// Because this is async void, callers cannot await it or see its exceptions, so every failure
    /// is caught here and turned into a fresh new file. ProjectSession.loadingMode is read in
    /// several branches below, so it must stay set until the end of the load.
    /// </summary>
    private async void LoadFile(string filename)
    {
        Log.Verbose("action-85499B");
        try
        {
            try
            {
                // The progress dialog stays open across the awaits below and closes when the using
                // block exits, whether the load succeeds or throws.
                using (new ProgressDialog(Statuses.Progress_OpeningFile, "Please wait, this may take some time...", isIndeterminate: false))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    GraphArea.Reset(true);
                    // The 512 preview resolution is forced only on a normal open of a session or
                    // project, never while recovering.
                    if (!EngineConstants.IsRecovering && ProjectSession.loadingMode == LoadingMechanism.OpenSessionOrProject)
                    {
                        ProjectSession.SetPreviewResolution(512);
                    }
                    SaveMigrationCopy(filename);
                    SetResolutionMenuItem();
                    M.EnsureMacros();
                    // Each node ends with a non-null modifier list whose entries point back to
                    // that node through Parent, so later code can go from a modifier to its owner.
                    foreach (Node node in O.Nodes.Values)
                    {
                        if (node.Modifiers == null)
                        {
                            node.Modifiers = new List<Modifier>();
                        }
                        node.Modifiers?.ForEach(delegate (Modifier x)
                        {
                            x.Parent = node;
                        });
                        // Pruning is opt-in through the user's application options and runs per
                        // node after the parent links are set.
                        if (User.Options.Application.PruneOldData)
                        {
                            node.PruneModifiers();
                        }
                    }
                    RecoverSaveDefinitions();
                    RecoverPorts();
                    RecoverOrphans();
                    ChangeFilenameColor(makeRed: false);
                    RecreateGraphFromTerrain();
                    O.GraphArea.GraphTabSelectionChanged();
                    miBakePersistData.IsChecked = ProjectSession.CurrentBuildDefinition.Runtime.PersistOnSave;
                    // A render mode other than these three leaves the viewport's current render
                    // mode unchanged.
                    switch (ProjectSession.CurrentViewport.Settings.RenderMode)
                    {
                    case RenderMode.Raw:
                        ViewportArea.SetRenderRaw();
                        break;
                    case RenderMode.Clay:
                        ViewportArea.SetRenderClay();
                        break;
                    case RenderMode.Realistic:
                        ViewportArea.SetRenderRealistic();
                        break;
                    }
                    // While recovering, the project name, the baked cache load and the cache
                    // reload are all skipped.
                    if (!EngineConstants.IsRecovering)
                    {
                        UpdateProjectName(filename);
                        try
                        {
                            AppTaskQueue.AddOuterText(Statuses.Progress_LoadingBakedCache);
                            // The baked cache loads on a worker thread so the window stays
                            // responsive. The await resumes on the UI thread, so the UI calls
                            // after it stay on that thread.
                            await Task.Run(delegate
                            {
                                LoadBakedCache(false);
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Verbose($"{"action-B41334"}: {ex}");
                            Log.Error(StringExtensions.Sanitize(ex.ToString()));
                            // A baked cache failure resets to a new file and shows the error on
                            // the dispatcher at Render priority. Loading then carries on to the
                            // cache reload and the steps below.
                            await Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)delegate
                            {
                                // The log is flushed at once only when the failure message
                                // mentions System.Drawing.
                                if (ex.Message.Contains("System.Drawing"))
                                {
                                    Logger.ForceFlush();
                                }
                                SetupNewFile();
                                MboxService.MBox(this, Errors.Shell_OpenFailed_Body, Errors.Shell_OpenFailed_Instruction, MessageBoxButton.OK, QTaskDialogIcon.Information, ex.Message, QTaskDialogIcon.Error);
                            });
                        }
                        await Task.Run(delegate
                        {
                            ProjectSession.ReloadCaches();
                        });
                    }
                    // An underlay id of 0 means none, and the id must also still exist among the
                    // loaded nodes before it is applied.
                    if (ProjectSession.CurrentTerrainState.UnderlayNode != 0 && O.Nodes.ContainsKey(ProjectSession.CurrentTerrainState.UnderlayNode))
                    {
                        O.Graph.SetUnderlay(O.Graph.Source[ProjectSession.CurrentTerrainState.UnderlayNode]);
                    }
                    // A selected id of -1 means nothing was selected. If selecting the stored node
                    // throws, the error is logged and the load continues.
                    if (ProjectSession.CurrentTerrainState.SelectedNode != -1 && O.Graph.Source.ContainsKey(ProjectSession.CurrentTerrainState.SelectedNode))
                    {
                        try
                        {
                            O.Graph.Source[ProjectSession.CurrentTerrainState.SelectedNode].Select();
                        }
                        catch (Exception)
                        {
                            Log.Verbose("action-11B747");
                        }
                    }
                    else
                    {
                        O.SelectedNode = null;
                    }
                    O.ViewportArea.ViewportToolbar.SetupSkyEditor();
                    O.annotationHost.Load(ProjectSession.project.CurrentAsset.Annotations);
                    if (ProjectSession.loadingMode == LoadingMechanism.Asset)
                    {
                        // Asset loads drop the bake cache cluster after restoring the graph.
                        ProjectSession.DisposeCaches(ProjectSession.GetClusterDictionary(CacheClusters.Bakes));
                    }
                    // This runs only when bake data is not persisted on save, a node is selected,
                    // and the load is not an asset.
                    if (!ProjectSession.CurrentBuildDefinition.Runtime.PersistOnSave && O.SelectedNode != null && ProjectSession.loadingMode != LoadingMechanism.Asset)
                    {
                        B.SafelyBuildNode(O.SelectedNode, false, false);
                    }
                    // Copies each node's cache status onto its graph element so the element shows
                    // the state of the freshly loaded caches.
                    foreach (KeyValuePair<int, NodeElement> entry in O.Graph.Source)
                    {
                        entry.Value.CacheStatus = entry.Value.Node.CacheStatus;
                    }
                    SetOverrideResolutionMenuItem();
                    SetBakeResolutionMenuItem();
                    if (!EngineConstants.IsRecovering)
                    {
                        // Templates and safe-mode launches are kept out of both recent-file lists.
                        if (ProjectSession.loadingMode != LoadingMechanism.Template && O.Arguments?.SafeMode != true)
                        {
                            User.MRU_TOR.AddItem(filename, false);
                            User.MRU_SUPER.AddItem(filename, false);
                        }
                        O.BuildArea.Reload();
                        O.AssetArea.RecreateExportView();
                        RecreateMRU();
                        ToolbarLoaded();
                        DebugWindow.Refresh();
                        ResetRegionPreviewMenu();
                        RegionPreviewMenuVisibility();
                        ViewportArea.ViewportToolbar.ReloadSettings();
                    }
                    // Recovery ends here: EndRecovery runs first, then the flag is cleared, so the
                    // recovery checks above saw it set for the whole load.
                    if (EngineConstants.IsRecovering)
                    {
                        EngineConstants.EndRecovery();
                        EngineConstants.IsRecovering = false;
                    }
                    // A project opened from a template is renamed Untitled, so it does not show
                    // the template file's name.
                    if (ProjectSession.loadingMode == LoadingMechanism.Template)
                    {
                        ProjectSession.Filename = "Untitled";
                        UpdateProjectName(ProjectSession.Filename);
                    }
                    O.Explorer.RecreateVariables();
                    UpdateBookmarkMenu();
                    ProjectSession.loadingMode = LoadingMechanism.None;
                }
            }
            catch (Exception ex)
            {
                // Any failure that escapes the load is logged as fatal and recorded against the
                // file. The loading mode is then reset and a new file is set up.
                Log.Verbose($"{"action-B41334-1"}: {ex}");
                Log.Fatal("File open failed");
                Log.Fatal(StringExtensions.Sanitize(ex.ToString()));
                User.RecordFailedFile(filename, ex.Message);
                ProjectSession.loadingMode = LoadingMechanism.None;
                SetupNewFile();
            }
        }
        finally
        {
            // Runs at Render priority and is awaited, so the cursor and loading type are cleared
            // only when no project exists. Lines after this dereference the project and assume one
            // is present.
            await Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)delegate
            {
                if (ProjectSession.project == null)
                {
                    Mouse.OverrideCursor = null;
                    ProjectSession.loadingMode = LoadingMechanism.None;
                }
            });
            // With a pending save, the stored filename is cut to its bare name, so "C:\maps\a.ext"
            // becomes "a".
            if (ProjectSession.PendSave)
            {
                ProjectSession.Filename = Path.GetFileNameWithoutExtension(ProjectSession.Filename);
                ProjectSession.PendSave = false;
                UpdateProjectName(ProjectSession.Filename);
            }
            MigrationReport report = ProjectSession.LastMigrationReport;
            // The migration report is handled only when it holds changes or warnings; an empty or
            // absent report skips this block.
            if (report != null && (report.HasChanges || report.HasWarnings))
            {
                string sessionFile = ProjectSession.Filename;
                try
                {
                    // The report is saved next to the filename as it stands before the Migrated_
                    // prefix is added below. A failure here is shown and logged, but the rename
                    // still happens.
                    MigrationReportVisualizer.SaveNextTo(report, sessionFile);
                }
                catch (Exception ex)
                {
                    MboxService.MBox(this, "Migration Report could not be shown.", "Migration Log Failure", MessageBoxButton.OK, QTaskDialogIcon.Error, ex.Message, QTaskDialogIcon.Information);
                    Log.Error(ex, "Migration report failed.");
                }
                string directory = Path.GetDirectoryName(Path.GetFullPath(sessionFile));
                string name = Path.GetFileName(sessionFile);
                // The prefix check ignores case, so a file already named Migrated_ is not prefixed
                // twice. "D:\w\map.x" becomes "D:\w\Migrated_map.x".
                if (!name.StartsWith("Migrated_", StringComparison.OrdinalIgnoreCase))
                {
                    ProjectSession.Filename = Path.Combine(directory, "Migrated_" + name);
                }
                UpdateProjectName(null);
                ShowMigrationReport();
            }
            Mouse.OverrideCursor = null;
            // The full graph refresh is queued at Render priority after a 2000 delay, so it runs
            // after the load has settled.
            WPF.Delayed(Dispatcher, delegate
            {
                O.Graph.RefreshAll();
            }, 2000, DispatcherPriority.Render, default);
        }
    }

    private async void SubmitFeedback()
    {
        // Shows a progress dialog while the diagnostics log is prepared, then opens the feedback
        // form in a modal browser window.
        using (new ProgressDialog("Preparing Diagnostics Log", "This log will be added to your feedback to help us understand the state of the software.", true))
        {
            // If diagnostics has not rewritten lastLog.txt, this placeholder is sent in its place.
            string logCode = "COULD_NOT_GENERATE";
            Logger.CopyLog(Paths.Local + "\\lastLog.txt");
            // The write time is captured right after copying. A later difference shows that the
            // diagnostics run rewrote the file.
            DateTime copiedAt = File.GetLastWriteTimeUtc(Paths.Local + "\\lastLog.txt");
            RecordLoadedModules();
            // Diagnostics.exe runs hidden with --silent, and it is awaited before the file is
            // checked.
            using (Process diagnostics = Process.Start(new ProcessStartInfo("Diagnostics.exe", "--silent")
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }))
            {
                await diagnostics.WaitForExitAsync();
            }
            if (File.Exists(Paths.Local + "\\lastLog.txt") && File.GetLastWriteTimeUtc(Paths.Local + "\\lastLog.txt") != copiedAt)
            {
                // The rewritten file's whole text becomes the log code.
                logCode = await File.ReadAllTextAsync(Paths.Local + "\\lastLog.txt");
            }
            // The log code is URL-escaped into the query string, and ShowDialog keeps the form
            // modal to this window.
            new BrowserWindow("Gaea Early Access Feedback Form", new Uri("https://feedback.example/@public/forms/FORM_ID?log+code=" + Uri.EscapeDataString(logCode), UriKind.Absolute), BrowserWindowMode.Normal, this, null, BrowserCssMode.Append).ShowDialog();
        }
    }

    /// <summary>Saves the viewport as a PNG; the viewport is captured at its own size, whatever the supersample asked.</summary>
    internal static Task TakeScreenshot(string filename, int supersample) => O.Shell.SaveScreenshotAsync(filename);

    private async Task SaveScreenshotAsync(string filename)
    {
        Log.Verbose("action-5D27F6");
        (PoolArray<byte> pixels, Resolution resolution) = await O.Viewport.CaptureScreenshotAsync();
        // The captured pixel buffer and its resolution are turned into an image and written to
        // filename.
        ImageUtils.Save(ImageUtils.ToImage(pixels, resolution, 3), filename);
    }

}
