/*
 * Handles the shell's bake, build, edit, engine and memory commands. The register methods bind
 * action ids, labels, categories and optional shortcuts to handlers on this partial class. Bake
 * handlers confirm with a message box before changing state, then refresh the project's messages,
 * and the unbake commands also save the file. Memory commands read the process working set, free
 * caches and force a collection, then report the difference about 1.5 seconds later. Many handlers
 * act on the selected or active node held by O, and on caches reached through U and
 * ProjectSession.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Humanizer;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.IO;
using DalsaTec.Gaea.Engine.Services;
using DalsaTec.Gaea.Engine.Services.IO;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using Timer = System.Timers.Timer;

// ReSharper disable InconsistentNaming

namespace DalsaTec.Gaea;

public partial class Shell
{
    private void CommandSetBakeResolution(int res)
    {
        // When the region warning returns true, the command stops before anything is changed.
        if (ShowRegionUnbakeWarning(null))
            return;

        // The prompt appears only when at least one node is baked and the resolution really
        // changes. Choosing the current value, or having no baked nodes, sets the value directly.
        if (U.Nodes.Any(x => x.StateOverride == StateOverride.Baked) && EngineFacade.BuildDefinition.Sizing.BakeResolution != res)
        {
            var result = MboxService.MBox(this, "Are you sure you want to continue?", "Changing baking resolution will unbake any baked nodes!",
                MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;
            if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
                return;
            // If unbaking fails, an explanation is shown and the old resolution is kept, so baked
            // nodes never end up with a resolution different from the one they were baked at.
            if (!CommandUnbakeAll())
            {
                MboxService.MBox(this, Messages.Shell_CommandSetBakeResolution_Title, Messages.Shell_CommandSetBakeResolution_Msg, MessageBoxButton.OK);
                return;
            }
        }
        // Set the new bake resolution.
        EngineFacade.BuildDefinition.Sizing.BakeResolution = res;
        // Bake menu and toolbar state depend on the resolution, so they are refreshed after it is
        // assigned.
        RefreshBakeCommandUi();
        Project.RefreshMessages();
    }

    private void CommandBakeLoadCache()
    {
        // The progress dialog closes when the using block ends, whether loading succeeds or
        // throws.
        using (new ProgressDialog("Loading Baked Cache", "Please wait, this may take some time..."))
        {
            try
            {
                // Load the baked cache.
                LoadBakedCache(true);
                Project.RefreshMessages();
            }
            catch (Exception e)
            {
                // The exception text is XML-escaped before logging. The alert is queued on the
                // dispatcher at Render priority instead of being shown inline.
                Log.Error(SecurityElement.Escape(e.ToString()));
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    ShowAlert("Error!", e.Message, AlertType.Error);
                });
            }
        }
    }

    /// <summary>
    /// Releases every baked node back to a normal one; false when the release failed.
    /// </summary>
    private static bool CommandUnbakeAll()
    {
        // Any exception is logged in scrubbed form and turned into false. Callers that check the
        // result can then show a message and stop instead of crashing.
        try
        {
            NodeCacheBaker.BakeAllNodes();
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e.ToString().Scrub());
            return false;
        }
    }

    /// <summary>
    /// Releases the node and the baked nodes downstream of it.
    /// </summary>
    private static void CommandUnbake(Node node) => NodeCacheBaker.ReleaseNodeTree(node);

    private void CommandBakeSelected()
    {
        BakeSelectedNode();
    }

    private void CommandBakeUnbakeSelected()
    {
        // The region warning gets the selected node here, while the resolution and unbake-all
        // commands pass null.
        if (ShowRegionUnbakeWarning(O.SelectedNode))
            return;

        var result = MboxService.MBox(this, "Are you sure you want to unbake this node?\n\nAny baked child nodes will also be unbaked.File will be saved after unbake.", "Unbake Node?",
            MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;
        if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
            return;

        // Unbake the node.
        CommandUnbake(O.SelectedNode);
        // The file is saved right after unbaking, as the prompt text tells the user.
        SaveFile();
        Project.RefreshMessages();
    }

    private void CommandBakeUnbakeAll()
    {
        if (ShowRegionUnbakeWarning(null))
            return;

        var result = MboxService.MBox(this, "Are you sure you want to unbake all node? File will be saved after unbake.", "Unbake everything?",
            MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;
        if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
            return;

        // Unbake all nodes.
        CommandUnbakeAll();
        SaveFile();
        Project.RefreshMessages();
    }

    private void CommandSetBakeResolutionFromMenu(object sender, RoutedEventArgs e)
    {
        // Get the bake resolution from the menu.
        var menuItem = sender as MenuItem;
        // The menu item's Tag carries the resolution as text. An item with no Tag is ignored.
        if (menuItem?.Tag == null) return;
        var resolution = int.Parse(menuItem.Tag as string);

        if (ShowRegionUnbakeWarning(null))
            return;

        if (U.Nodes.Any(x => x.StateOverride == StateOverride.Baked) && EngineFacade.BuildDefinition.Sizing.BakeResolution != resolution)
        {
            var result = MboxService.MBox(this, "Are you sure you want to continue?", "Changing baking resolution will unbake any baked nodes!",
                MessageBoxButton.YesNo, QTaskDialogIcon.Warning).Result;
            // On No or Cancel, the clicked item is unchecked and the event marked handled, so the
            // menu keeps showing the previous resolution.
            if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
            {
                menuItem.IsChecked = false;
                e.Handled = true;
                return;
            }
            if (!CommandUnbakeAll())
            {
                MboxService.MBox(this, Messages.Shell_CommandSetBakeResolution_Title, Messages.Shell_CommandSetBakeResolution_Msg, MessageBoxButton.OK);
                return;
            }
        }
        // Set the new bake resolution.
        EngineFacade.BuildDefinition.Sizing.BakeResolution = resolution;
        // The main menu and the node toolbar each have five resolution items. Both sets are
        // updated so that only the chosen value stays checked in each.
        WPF.Check(menuItem, miBakeResolution1, miBakeResolution2, miBakeResolution3, miBakeResolution4, miBakeResolution5);
        WPF.Check(menuItem, O.GraphArea.NodeToolbar.miBakeResolution1, O.GraphArea.NodeToolbar.miBakeResolution2, O.GraphArea.NodeToolbar.miBakeResolution3,
            O.GraphArea.NodeToolbar.miBakeResolution4, O.GraphArea.NodeToolbar.miBakeResolution5);
        // The bake-size estimate in the Bake Selected header depends on the resolution, so it is
        // recomputed here.
        EstimateBakeSizeForMenu();
        Project.RefreshMessages();
    }

    private void EstimateBakeSizeForMenu()
    {
        // The node count and size are computed only while Bake Selected is enabled. Otherwise both
        // headers fall back to the plain label.
        if (miBakeSelected.IsEnabled)
        {
            // The count covers the selected node at the current bake resolution. The size is
            // treated as a megabyte count when formatted, so a value of 512 shows as "512 MB".
            var (nodeCount, bakeSize) = NodeCacheBaker.CountAndSize(O.SelectedNode, TextExtensions.ToRes(EngineFacade.BuildDefinition.Sizing.BakeResolution));
            miBakeSelected.Header = $"Bake Selected ({nodeCount} nodes, {bakeSize.Megabytes()})";
            O.GraphArea.NodeToolbar.miBakeSelected.Header = $"Bake Selected ({nodeCount} nodes, {bakeSize.Megabytes()})";
        }
        else
        {
            miBakeSelected.Header = "Bake Selected";
            O.GraphArea.NodeToolbar.miBakeSelected.Header = "Bake Selected";
        }
    }

    private async void CommandBakeGates()
    {
        using (new ProgressDialog(Messages.Shell_CommandBakeGates_CreatingBakes_Title, Messages.Shell_CommandBakeGates_CreatingBakes_Desc, false))
        {
            // When baking the gates reports success, the file is saved and nothing more is asked.
            if (await Project.BakeGates())
            {
                SaveFile();
                return;
            }
        }
        // After a failed or declined bake, the user is asked to save only if the session has
        // unsaved changes. Only Yes saves.
        if (ProjectSession.IsModified)
        {
            var result = MboxService.MBox(this, Messages.Shell_CommandBakeGates_Save_Msg, Messages.Shell_CommandBakeGates_Save_Title,
                MessageBoxButton.YesNoCancel, QTaskDialogIcon.Warning).Result;
            if (result == QTaskDialogButtonResult.Yes) SaveFile();
        }
    }

    /// <summary>
    /// Each R call ties an action id to a label, a category and a handler, plus an optional key and
    /// modifiers. Here build.settings and build.regions both run CommandBuildSettings.
    /// </summary>
    private void RegisterBuildActions() // ┊ 🚀 BUILD ACTIONS
    {
        R("build.record-animation", "Record Animation", "Build", ShowTurntableWindow);
        R("build.hd", "Build HQ", "Build", CommandBuildHQ);
        R<int>("build.spec", "Override Resolution", "Build", CommandBuildSpecResolution, null);
        R("build.export", "Build Export", "Build", CommandBuildExport, Key.B, ModifierKeys.Control | ModifierKeys.Shift);
        R("build.batch", "Batch Build", "Build", CommandBatchBuild);
        R("build.network", "Network Build", "Build", CommandNetworkBuild);
        R("build.settings", "Build Settings", "Build", CommandBuildSettings);
        R("build.regions", "Build Regions", "Build", CommandBuildSettings, Key.B, ModifierKeys.Control);
        R("build.open-folder", "Open Build Folder", "Build", CommandOpenBuildFolder);
        R("build.statistics", "Show Statistics", "Build", ShowStatistics);
        R("build.migration-report", "Show Migration Report", "Build", ShowMigrationReport);
    }

    /// <summary>Shows the window as a dialog over the shell.</summary>
    private void ShowModal(Window window)
    {
        window.Owner = this;
        // ShowDialog blocks until the window is closed.
        window.ShowDialog();
    }

    public void ShowMigrationReport()
    {
        // A report kept from this session is preferred, but only if it recorded changes or
        // warnings. Otherwise the report file on disk is searched.
        if (ProjectSession.LastMigrationReport is { } report &&
            (report.HasChanges || report.HasWarnings))
        {
            ShowModal(new MigrationReportWindow(report));
            return;
        }

        if (string.IsNullOrWhiteSpace(ProjectSession.ProjectPath))
            return;

        var folder = Path.GetDirectoryName(Path.GetFullPath(ProjectSession.ProjectPath))!;
        var stem = Path.GetFileNameWithoutExtension(ProjectSession.ProjectPath);
        // Each leading "Migrated_" prefix is removed in turn. For example,
        // "Migrated_Migrated_Canyon" gives the candidates "Migrated_Migrated_Canyon",
        // "Migrated_Canyon" and "Canyon".
        var candidates = new System.Collections.Generic.List<string> { stem };
        while (stem.StartsWith("Migrated_", StringComparison.OrdinalIgnoreCase))
        {
            stem = stem["Migrated_".Length..];
            candidates.Add(stem);
        }

        foreach (var originalStem in candidates)
        {
            var path = Path.Combine(folder, $"MigrationReport_{originalStem}.html");
            // Candidates are tried in order, and the first MigrationReport_<stem>.html in the
            // project folder that reads without error is shown.
            if (!File.Exists(path))
                continue;

            try
            {
                ShowModal(new MigrationReportWindow(MigrationReportVisualizer.Read(path)));
                return;
            }
            catch (Exception ex)
            {
                // A report that fails to read is logged as a warning, and the next candidate is
                // tried.
                Log.Warning($"Could not load migration report: {ex.Message}");
            }
        }

        // This message is reached only when no candidate file existed or none could be read.
        MboxService.MBox(O.Shell, "No migration report is available for this project.", "Migration Report", MessageBoxButton.OK);
    }

    internal async void CommandBuildHQ()
    {
        // build node HQ scripts
        Recreate8KPreview(O.ActiveNode);
        // The 8K preview caches are rebuilt before the build starts.
        Project.RefreshMessages();

        // Start build (the 8K build of the active node).
        BuildNode(null);
    }

    internal async void CommandBuildSpecResolution(int resolution)
    {
        // build node HQ scripts
        Recreate8KPreview(O.ActiveNode);
        Project.RefreshMessages();

        // Calculate the progress amount needed.
        var res   = resolution.ToRes();
        var estimate = NodeCacheBaker.CountAndSize(O.ActiveNode, res);

        // Anything other than Yes in the high-RAM prompt cancels the build, and Cancel counts as
        // well.
        if (!HasRamFor(estimate.resolutionLength))
        {
            var result = MboxService.MBox(this, Messages.Shell_Build_HighRamOperation_ContinueQ, Messages.Shell_Build_HighRamOperation_Title,
                MessageBoxButton.YesNoCancel, QTaskDialogIcon.Warning).Result;
            if (result != QTaskDialogButtonResult.Yes)
                return;
        }

        BuildNodeBakeQuality(resolution);
    }

    internal static void Recreate8KPreview(Node node)
    {
        // Each output port's cached map is copied, resized to 8192 when its resolution differs
        // from the project's, and written back to the Output cluster.
        var res8K = 8192.ToRes();
        foreach (var p in node.Outs)
        {
            var cache = U.Cache(node.Id, p.Name);
            if (cache != null)
            {
                // A cache is reloaded unless its state is Offloaded.
                if (cache.State != CacheState.Offloaded) cache.Reload();
                // The copy is taken so the resize never touches the map still held in the cache.
                var map = cache?.Data?.Copy();

                if (map != null)
                {
                    // Info is saved before the resize and put back after it, so the replacement
                    // map keeps the original's metadata.
                    var info = map.Info;
                    if (map.Resolution != Project.Resolution)
                        map = Transformer.Resize(map, res8K, Transformer.ResizeMethod.Bilinear);
                    map.Info = info;
                    U.CacheSet(node.Id, p.Name, map, CacheClusters.Output);
                }
            }
        }
    }

    private void CommandOpenDiagnostics()
    {
        // Loaded modules are recorded before the diagnostics process starts.
        RecordLoadedModules();
        Process.Start("diagnostics.exe");
    }

    private static void CommandOpenBuildFolder()
    {
        var build = Project.CompleteOutput;
        // The path is walked up until an existing directory is found. For example, a missing
        // "D:\Builds\Canyon\Run3" yields "D:\Builds\Canyon" if that folder exists.
        while (!string.IsNullOrEmpty(build))
        {
            if (Directory.Exists(build)) break;
            build = Path.GetDirectoryName(build);
        }

        // If no part of the output path exists, the fallback is a subfolder of Paths.Builds named
        // after the current file, or Paths.Builds itself.
        if (string.IsNullOrEmpty(build))
        {
            var name = Path.Combine(Paths.Builds, Path.GetFileNameWithoutExtension(Project.CurrentFile));
            build = Directory.Exists(name) ? name : Paths.Builds;
        }

        // ArgumentList passes the folder as a single argument, so spaces in the path survive.
        Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { build } });
    }

    private void RegisterEditActions()
    {
        R("edit.undo", "Undo", "Edit", PerformUndo, Key.Z, ModifierKeys.Control);
        R("edit.redo", "Redo", "Edit", PerformRedo, Key.Y, ModifierKeys.Control);
        R("edit.cut", "Cut", "Edit", CutNodes, Key.X, ModifierKeys.Control);
        R("edit.copy", "Copy", "Edit", CopyNodes, Key.C, ModifierKeys.Control);
        R("edit.paste", "Paste", "Edit", PasteNodes, Key.V, ModifierKeys.Control);
        R("edit.copy-properties", "Copy Properties", "Edit", CopyProperties);
        R("edit.paste-properties", "Paste Properties", "Edit", PasteProperties);
    }

    // ? Copy/Paste/Delete nodes

    private void CopyNodes() // ? Copy Node (property)
    {
        O.Graph.CopyNodes();
    }

    private void CutNodes() // ? Cut Node (property)
    {
        O.Graph.CutNodes();
    }

    private void PasteNodes() // ? Paste Node (property)
    {
        O.Graph.PasteNodes();
    }

    #region U.Step Back

    private void PerformUndo() // ? U.Step Back
    {
        // An empty undo list makes undo do nothing.
        if (!U.UndoList.Any())
            return;

        // The newest entry, the last in the list, is undone by its id. Connections are redrawn
        // afterwards because the graph may have changed.
        U.Undo(U.UndoList[^1].Id);
        O.Graph.RedrawConnections();
    }

    private void PerformRedo() // ? Perform U.Step Forward
    {
    }

    #endregion

    #region Copy/Paste Properties

    private void CopyProperties()
    {
        if (O.Graph.SelectedItem is NodeElement element)
        {
            // The source node is stored along with its attributed properties. Pasting reads from
            // SourceNode.
            SourceNode = element.Node;
            CopiedProperties = element.Node.GetAttributedProperties();
        }
    }

    private void PasteProperties()
    {
        if (O.Graph.SelectedItem is NodeElement element)
        {
            // paste
            element.Node.CopyNodeParameters(SourceNode);

            // update UI
            element.DataContext = null;
            element.DataContext = element.Node;
            O.PropertyArea.ApplyNodeSettings();
        }
    }

    #endregion

    private void RegisterEngineActions() // ┊ 🚀 ENGINE ACTIONS
    {
        R("engine.toggle", "Toggle Engine", "Engine", CommandToggleEngine, Key.OemTilde);
        R("engine.clean-memory", "Clean Memory", "Engine", OptimizeMemory, Key.None);
        R("engine.clear-cache", "Clear Cache", "Engine", ClearCache, Key.None);
    }

    private void CommandToggleEngine() // ? Toggle Engine (from Shell)
    {
        // The engine state is updated first, then the engine command UI is refreshed to match it.
        BuildOrchestrator.UpdateEngineState();
        RefreshEngineCommandUi();
    }

    private void OptimizeMemory() // ? Garbage collection
    {
        // Setup dialog
        var memAll = Process.GetCurrentProcess().WorkingSet64;
        var bReleaseResources = new QTaskDialogButton("id1", "Optimize RAM", "Recover RAM while preserving performance.", QTaskDialogButtonKind.Primary);
        var bMaximizeMemory = new QTaskDialogButton("id2", "Maximum RAM Recovery", "Extended RAM recovery.");
        var bDeleteAllCache = new QTaskDialogButton("id3", "Delete All Cache", "WARNING: Requires all nodes to be rebuilt.", QTaskDialogButtonKind.Destructive);
        var bDeleteViewportCache = new QTaskDialogButton("id4", "Delete Viewport Cache", "Clear viewport cache. Does not require rebuild.");
        // These figures are converted to byte sizes only for the log and for the dialog's expanded
        // statistics.
        var cache = rented.Bytes();
        var cachePooled = pooled.Bytes();
        var cacheDead = dead.Bytes();
        var cacheOther = remains.Bytes();
        // Passing true makes GetTotalMemory run a full collection before it reports.
        var sizeGc = GC.GetTotalMemory(true).Bytes();
        var sizeTotalAllocated = GC.GetTotalAllocatedBytes(true).Bytes();
        var totalMemory = memset.Bytes();
        Log.Information("Total Cache: " + cache.Humanize("0.0 GB"));
        Log.Information("Hot Memory: " + cachePooled.Humanize("0.0 GB"));
        Log.Information("Warm Memory: " + cacheDead.Humanize("0.0 GB"));
        Log.Information("Other Uses: " + cacheOther.Humanize("0.0 GB"));
        Log.Information("GC Memory: " + sizeGc.Humanize("0.0 GB") + " / " + sizeTotalAllocated.Humanize("0.0 GB"));
        Log.Information("Total Memory: " + totalMemory.Humanize("0.0 GB"));

        // The dialog buttons appear in a different order from their ids. Choices are matched by
        // id, not by position.
        var choice = QTaskDialog.Show(this, new QTaskDialogOptions
        {
            ButtonLayout = QTaskDialogButtonLayout.CommandLinks,
            Icon = QTaskDialogIcon.Shield,
            Title = "Memory Optimization",
            MainInstruction = $"{memAll.Bytes()} currently allocated to Gaea's terrain engine.",
            Content = "You can force Gaea's engine to release as much unused RAM as possible (Garbage Collection) or clear various caches to free up memory.",
            FooterText = "Note: if you find yourself using this too frequently, you may want to Bake some nodes instead to free up memory.",
            ExpandedContent = $"Total Cache: {cache.Humanize("0.0 GB")}\n" +
                              $"Hot Memory: {cachePooled.Humanize("0.0 GB")}\n" +
                              $"Warm Memory: {cacheDead.Humanize("0.0 GB")}\n" +
                              $"Other Uses: {cacheOther.Humanize("0.0 GB")}\n" +
                              $"GC Memory: {sizeGc.Humanize("0.0 GB")} / {sizeTotalAllocated.Humanize("0.0 GB")}\n" +
                              $"Total Memory: {totalMemory.Humanize("0.0 GB")}",
            ExpandedHeader = "Memory Statistics",
            Buttons = new List<QTaskDialogButton>
            {
                bReleaseResources, bMaximizeMemory,bDeleteViewportCache, bDeleteAllCache,
                QTaskDialogButton.Cancel("_Cancel")
            },
            DefaultButtonId = bReleaseResources.Id
        });
        // The four choices go from lightest to heaviest. Simple clears the viewport and collects.
        // Maximum also frees the project viewport cache. Viewport cache also frees the last
        // render. Delete All Cache clears every node's caches and unbakes as well.
        if (choice.ButtonId == bReleaseResources.Id) MemoryOptimizationSimple();
        else if (choice.ButtonId == bMaximizeMemory.Id) MemoryOptimizationMaximum();
        else if (choice.ButtonId == bDeleteAllCache.Id) MemoryOptimizationDumpCache();
        else if (choice.ButtonId == bDeleteViewportCache.Id) MemoryOptimizationDumpViewportCache();
        else return;

        // The result is checked after a 1500 ms delay so the freed memory shows up in the working
        // set.
        WPF.Delay(() =>
        {
            var memAllAfter = Process.GetCurrentProcess().WorkingSet64;
            var memDif = memAll - memAllAfter;
            // Only a drop above 5,000 bytes counts as freed. For example, 2,000,000,000 falling to
            // 1,999,998,000 is 2,000 bytes, so the "negative" message is shown.
            var memDifStr = memDif > 5 * 1000 ? "Optimization complete. Approximately " + memDif.Bytes().Humanize() + " freed." : Messages.Shell_ClearCache_ResultNegative;
            ShowAlert("Memory", memDifStr);
            UpdateMemoryUsage();
        }, 1500);
    }

    /// <summary>Frees the project's viewport cache cluster.</summary>
    private static void ClearProjectViewportCache() =>
        ProjectSession.DisposeCaches(ProjectSession.GetClusterDictionary(CacheClusters.Viewport));

    /// <summary>Frees the pixels the editor keeps of the last viewport render.</summary>
    private static void ClearShellViewportCache()
    {
        LastRender.Bytes?.Dispose();
        // The buffer is disposed and then cleared, so later code sees null instead of a disposed
        // buffer.
        LastRender.Bytes = null;
    }

    private static void MemoryOptimizationDumpViewportCache()
    {
        ClearProjectViewportCache();
        ClearShellViewportCache();
        O.Viewport.Clear(0);
        ForcedGC();
    }

    private static void MemoryOptimizationDumpCache()
    {
        // Every node's caches are cleared, so all nodes must be rebuilt, as the button warns.
        foreach (var node in U.Nodes) ProjectSession.ClearNodeCaches(node.Id);
        ProjectSession.DisposeCaches(new[] { U.CacheDictionary(CacheClusters.Viewport) });
        ClearShellViewportCache();
        O.Viewport.Clear(0);
        ForcedGC();
        // Unbaking comes last, after the caches and the viewport have been cleared.
        CommandUnbakeAll();
    }

    private static void MemoryOptimizationMaximum()
    {
        ClearProjectViewportCache();
        O.Viewport.Clear(0);
        ForcedGC();
    }

    private static void MemoryOptimizationSimple()
    {
        O.Viewport.Clear(0);
        ForcedGC();
    }

    private void ClearCache() // ? Clear Memory Cache
    {
        var result = MboxService.MBox(this, Messages.Shell_ClearCache_Msg,
            Messages.Shell_ClearCache_Title, MessageBoxButton.YesNo, QTaskDialogIcon.Information).Result;
        // No and Cancel both leave the caches untouched.
        if (result == QTaskDialogButtonResult.Cancel || result == QTaskDialogButtonResult.No)
            return;

        var memAll = Process.GetCurrentProcess().WorkingSet64;
        ProjectSession.DisposeCaches(new Dictionary<int, CacheCollection>[] { U.CacheDictionary(CacheClusters.Viewport) });
        ClearShellViewportCache();
        // CompactOnce applies to the next blocking full collection, so it must be set before the
        // forced, blocking, compacting GC.Collect below.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        O.Viewport.Clear(0);
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);

        // Any override cursor is cleared, restoring the normal cursor.
        Mouse.OverrideCursor = null;
        // The one-shot timer fires once after 1500 ms and reports the working-set difference with
        // the same 5,000-byte threshold.
        var timer = new Timer(1500) { AutoReset = false };
        timer.Elapsed += delegate
        {
            var memAllAfter = Process.GetCurrentProcess().WorkingSet64;
            var memDif = memAll - memAllAfter;
            ShowAlert(Messages.Shell_ClearCache_Result,
                memDif > 5 * 1000 ? Messages.Shell_ClearCache_ResultPart1 + " " + (memDif).Bytes().Humanize() + " " + Messages.Shell_ClearCache_ResultPart2 : Messages.Shell_ClearCache_ResultNegative);
            UpdateMemoryUsage();
        };
        timer.Start();

        // Unbaking runs right after the timer starts, before the delayed report is shown.
        CommandUnbakeAll();
    }
}
