/*
 * Handles the main window's project lifecycle: resetting the workspace, picking a project file,
 * loading it into the shared Project state, and choosing which layer to show afterwards. OpenFile
 * first calls InitializeWorkspace, which may prompt to save and can cancel the whole action. It
 * then shows a file dialog, maps the chosen filter to a file type and hands the path to Open. Open
 * reads a Terrain from disk, loads its graph cache, applies it through Project.Apply, then runs
 * the version stamp in TileXAndTileZFix and the repair prompt in RepairLayers before building
 * caches. If loading throws, Open falls back to New, which resets to an empty project.
 */
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Export;
using Gaea.Engine.Core.Export.Shader;
using Gaea.Engine.Core.Generator;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Nodes;
using Gaea.Engine.Core.Nodes.Mutate;
using Gaea.Engine.Core.Nodes.Terrain;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Preview.Renderer;
using Gaea.Engine.Core.Redo;
using Gaea.Engine.Core.Support;
using Gaea.Engine.Core.Types;
using Gaea.Engine.Core.World;
using Gaea.Internals;
using Gaea.UI.Controls.Ookii;
using Gaea.UI.Editors;
using Gaea.UI.Graph;
using Gaea.UI.Graph.Internal;
using Gaea.UI.Layer.Controls;
using Microsoft.Win32;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Serialization;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Diagrams;
using Telerik.Windows.Diagrams.Core;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using TaskDialog = Ookii.Dialogs.Wpf.TaskDialog;
using Timer = System.Timers.Timer;

namespace Gaea.UI
{
    public partial class Simplex : Window
    {
        /// <summary>
        /// Returns false only when the user cancels the unsaved-changes prompt; on every other path
        /// the workspace is cleared and true is returned, so callers must stop when it returns
        /// false.
        /// </summary>
        bool InitializeWorkspace()
        {
            try
            {
                // A marker file in the application directory; once it exists, the feedback prompt
                // below is no longer shown.
                var eulaSeen = AppDomain.CurrentDomain.BaseDirectory + @"eula.txt";

                if (!File.Exists(eulaSeen) && !AppDomain.CurrentDomain.BaseDirectory.IsTemp())
                {
                    // The prompt needs more than two cache entries without a Terrain and at least
                    // five entries in total, e.g. three null-terrain entries out of five
                    // qualifies, two out of ten does not.
                    if (PreviewCache.Default.Count(p => p.Terrain == null) > 2 && PreviewCache.Count >= 5)
                    {
                        var dialog = new TaskDialog();
                        dialog.WindowTitle = "";
                        dialog.AllowDialogCancellation = true;
                        dialog.ButtonStyle = TaskDialogButtonStyle.Standard;
                        dialog.MainInstruction = "";
                        dialog.Width = 300;
                        // The second format argument is the summed build time plus one second,
                        // converted to minutes: build times summing to 119 seconds give 120
                        // seconds, which is 2.0 minutes.
                        dialog.Content = String.Format(Application.Current.Resources["PopUp_Feedback"] as String,
                            PreviewCache.Default.Count(p => p.Terrain == null),
                            TimeSpan.FromSeconds(
                                    PreviewCache.Default.Sum(p => p.BuildTime) +
                                    1)
                                .TotalMinutes);
                        dialog.Header = Application.Current.Resources["PopUp_Feedback_Title"] as String;
                        dialog.VerificationText = "";
                        dialog.Buttons.Add(new TaskDialogButton(ButtonType.Yes));
                        dialog.Buttons.Add(new TaskDialogButton(ButtonType.No));

                        // Answering Yes turns off the menu auto-popup setting and clears the
                        // modified flag, so the save prompt below is skipped unless its second
                        // condition holds.
                        if (dialog.ShowDialog(this).ButtonType == ButtonType.Yes)
                        {
                            Properties.Settings.Default.MenuAutoPopup = false;
                            this.IsModified = false;
                        }

                        // Writing the marker file is what suppresses this prompt on later starts.
                        if (dialog.IsVerificationChecked)
                        {
                            File.WriteAllText(eulaSeen, "-");
                        }
                    }
                }

                // Because && binds tighter than ||, this reads as (IsPro with at least one layer)
                // or (cache of at least 5000 MB with two or more null-terrain entries); either
                // half alone triggers the save prompt.
                if ((IsPro && Project.Layers.Count > 0) || PreviewCache.ApproxMB >= 5000 &&
                    PreviewCache.Default.Count(p => p.Terrain == null) >= 2)
                {
                    var saveAs = MboxService.ShowMessage(this,
                        (string)Application.Current.Resources["MessageBox_UnsavedChanges_Title"],
                        (string)Application.Current.Resources["MessageBox_UnsavedChanges"], MessageBoxButton.YesNoCancel, TaskDialogIcon.Information).ButtonType;

                    switch (saveAs)
                    {
                        case ButtonType.Yes:
                            // Yes saves through SY before the reset continues; No falls through to
                            // the reset without saving.
                            SY(false, false);
                            break;
                        case ButtonType.No:
                            break;
                        case ButtonType.Cancel:
                            return false;
                    }
                }

                // Clears the file path, tab index, selection, graph contents, viewport, zoom and
                // property grid, and rewinds the three timestamps to DateTime.MinValue, so nothing
                // from the previous project survives.
                LY();
                Project.FilePath = string.Empty;
                GlobalUI.adk = 0;
                AQ();
                QW();
                DW();
                sg.Clear();
                sg.ResetViewport(false);
                XmlGraphHelper.ShowPin(Project.Map, false);
                Preferences.Zoom = 1.0;
                GlobalUI.adb = null;
                this.SetPropertyGrid(null);
                me = null;
                mv = DateTime.MinValue;
                km = DateTime.MinValue;
                mf = DateTime.MinValue;
                // DW runs a second time here, after the selection and timestamps have been
                // cleared.
                DW();
                this.CenterViewport();
                HY();
                // Switches the preview cache back to the default level before listeners are told
                // through WorkspaceReset that the workspace is empty.
                PreviewCache.SetMode(CacheLevel.Default, true);
                GlobalUI.Notify(new WorkspaceReset());
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so callers still see the failure.
                log.Error<Exception>(ex);
                throw;
            }
        }


        /// <summary>
        /// Prepares a blank project; Open calls it with afterLoad set to true after a failed load.
        /// </summary>
        internal void New(bool afterLoad = false)
        {
            try
            {
                je = false;
                Project.FilePath = string.Empty;
                GlobalUI.adk = 0;
                Preferences.LastLayerMax = true;
                vl.IsChecked = true;
                NY();
                oh.SelectedIndex = 0;
                // afterLoad is passed on to C unchanged; the rest of this method runs the same way
                // for both values.
                C(afterLoad);

                // The three preview toggles are synced from the map's settings, each converted to
                // bool through Mutate with the "bool" hint.
                vj.IsChecked = Convert.ToBoolean(Project.Map.Mutate(Project.Map.PreviewDrawGradient, "bool"));
                vk.IsChecked = Convert.ToBoolean(Project.Map.Mutate(Project.Map.PreviewDrawSun, "bool"));
                vf.IsChecked =
                    Convert.ToBoolean(Project.Map.Mutate(Project.Map.PreviewDrawHillshade, "bool"));
                GlobalUI.adb = null;

                XJ();
                QW();
                this.IsModified = false;

                // A forced, non-blocking generation-0 collection, run once the new project has
                // replaced the old objects.
                GC.Collect(0, GCCollectionMode.Forced, false);

                DW();
            }
            catch (Exception ex)
            {
                log.Error<Exception>(ex);
                throw;
            }
        }


        /// <summary>
        /// path names the settings key for the start folder; the default value "OpenFile" means the
        /// root directory setting is used instead.
        /// </summary>
        void OpenFile(string path = "OpenFile")
        {
            try
            {
                // The workspace is reset before the dialog opens, so cancelling the file dialog or
                // the example warning later still leaves an empty workspace.
                if (!InitializeWorkspace())
                {
                    return;
                }

                var ofd = new OpenFileDialog()
                {
                    Title = Application.Current.Resources["PopUp_Select_Project"] as String,
                    Filter = Application.Current.Resources["FileFilter"] as String,
                    AddExtension = true,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    InitialDirectory = (path == "OpenFile") ? Properties.Settings.Default.RootDirectory : Properties.Settings.Default.Get(path, ""),
                    CustomPlaces = MboxService.CustomPlaces(),
                    FileName = (path == "OpenFile") ? Properties.Settings.Default.RootDirectory + @"\" : Properties.Settings.Default.Get(path, "") + @"\"
                };

                var result = ofd.ShowDialog();

                if (result == false)
                {
                    return;
                }

                // The chosen folder is stored under "LastPath" so it can be passed back in as the
                // path argument later.
                Properties.Settings.Default.Set("LastPath", Path.GetDirectoryName(ofd.FileName));
                int fileType = 0;

                // FilterIndex is 1-based and the filter list repeats three types twice: positions
                // 0 and 3 give type 0, 1 and 4 give type 1, 2 and 5 give type 2. For example,
                // FilterIndex 5 becomes case 4 and type 1; any other index keeps type 0.
                switch (ofd.FilterIndex - 1)
                {
                    case 0:
                    case 3:
                        fileType = 0;
                        break;
                    case 1:
                    case 4:
                        fileType = 1;
                        break;
                    case 2:
                    case 5:
                        fileType = 2;
                        break;
                }

                // Files under the user's Documents\Gaea\Examples folder, matched
                // case-insensitively, get a warning first; Cancel or closing the dialog aborts the
                // open.
                if (ofd.FileName.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Gaea\Examples", StringComparison.OrdinalIgnoreCase))
                {
                    var dialog = MboxService.N((Window)this,
                        "The Project is an Example",
                        "The project you want to open comes from the included examples.\r\n" +
                        "You can tweak and explore the concept but cannot save it without saving it," +
                        "under a different file name, because they can get updated with future releases without notice.",
                        MessageBoxButton.OKCancel, TaskDialogIcon.Warning, "Don't show this Warning again.", TaskDialogIcon.Information);

                    if (dialog.ButtonType == ButtonType.Cancel || dialog.ButtonType == ButtonType.Close)
                    {
                        return;
                    }
                }

                this.Open(ofd.FileName, fileType);
            }
            catch (Exception ex)
            {
                log.Error<Exception>(ex);
                throw;
            }
        }


        /// <summary>
        /// fileType 1 marks a quickstart import: the build mode is forced to 0 after the world is
        /// applied.
        /// </summary>
        internal void Open(string filePathAndName, int fileType = 0)
        {
            var importQuickstart = this.IsReadOnlyMode || fileType == 1;
            Terrain world = null;

            // Timer callback that posts a reset of importQuickstart back onto the UI thread
            // through the dispatcher.
            void plug(Object obj, System.Timers.ElapsedEventArgs a)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    importQuickstart = false;
                }));
            }

            try
            {
                // Progress is reported at 0, 0.3, 0.5, 0.7 and 0.9 as the load moves through
                // reading, caching, applying and finishing.
                UQ();
                Project.StartProgress(0.0);
                je = false;
                nf = false;
                EY();
                U(false);
                Project.FilePath = filePathAndName;
                og.Text = Path.GetFileName(filePathAndName);
                FG();
                PreviewCache.SetMode(CacheLevel.Default, true);
                HY();

                // The last argument is true only for paths ending in ".mapx", compared in lower
                // case.
                world = XmlGraphHelper.Read(typeof(Terrain), Project.FilePath,
                    GlobalUI._types, filePathAndName.ToLower().EndsWith(@".mapx")) as Terrain;

                log.Info(@"Project Opened: {0}", Project.FilePath);

                try
                {
                    // The graph cache is loaded only when the world reports a cache or a cache
                    // file exists; a failure here does not abort the open.
                    if (world.HasCache || File.Exists(Project.FilePath + ""))
                    {
                        GraphCache.Default.Load(Project.FilePath + "");
                    }
                }
                catch (Exception ex)
                {
                    if (mk)
                        mm = false;
                    log.Error(new LogMessageGenerator(ex.ToString));

                    // After a cache failure, history is re-enabled and DefaultWorld(true) runs at
                    // DataBind priority; Wait blocks until that has finished before the world is
                    // marked unmodified.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                    {
                        HistoryRecord.EnableHistory = true;
                        this.DefaultWorld(true);
                    })).Wait();
                    world.IsModified = false;
                    GlobalUI.Notify(new WorkspaceReset());
                }

                Project.ReportProgress(0.3);
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => CenterViewport()));

                ProjectPreviewRenderer.Instance.Terrain = null;

                try
                {
                    // Pin mode 1 shows the pin; any other value hides it.
                    XmlGraphHelper.ShowPin(Project.Map, world.Settings.PinMode == 1);
                    GlobalUI.N(world.Layers);

                    vj.IsChecked = Convert.ToBoolean(world.Mutate(world.PreviewDrawGradient, "bool"));
                    vk.IsChecked = Convert.ToBoolean(world.Mutate(world.PreviewDrawSun, "bool"));
                }
                catch (Exception ex)
                {
                    if (mk)
                        mm = false;
                    log.Error(new LogMessageGenerator(ex.ToString));

                    // If applying pin, layer or preview settings fails, the file is read again
                    // with the last argument set to false, and loading continues with that result.
                    world = XmlGraphHelper.Read(typeof(Terrain), Project.FilePath,
                        GlobalUI._types, false) as Terrain;
                }

                Project.ReportProgress(0.5);
                // From here on Project.Map refers to the loaded world, and the later steps read
                // and change it rather than the local variable.
                Project.Apply(world);
                sc.Settings.Get("", 0.0).Value = Project.Map.View.X;
                sc.Settings.Get("", 0.0).Value = Project.Map.View.Y;
                sc.Refresh();

                if (fileType == 1)
                {
                    Project.Map.Settings.Build.Mode = 0;
                }

                Project.ReportProgress(0.7);
                Preferences.LastLayerMax = true;
                vl.IsChecked = true;
                NY();

                GlobalUI.adb = null;

                sg.Clear();
                this.CenterViewport();
                QW();
                ((GenericContainerGenerator<RadDiagramItem>)sg.ContainerGenerator).ClearCache();
                this.SetBusy(false);

                // In quickstart import mode the build mode is forced to 0, and ripple is turned
                // off on every layer when GetGuaranteedPreferences returns true.
                if (GlobalUI.ImportQuickstart)
                {
                    Project.Map.Settings.Build.Mode = 0;
                    if (Project.GetGuaranteedPreferences(GlobalUI.Preferences))
                    {
                        foreach (var item in Project.Map.Layers)
                        {
                            PreviewContextItem.DisableRipple(item, string.Empty);
                        }
                    }
                }

                oh.SelectedIndex = GridRowTypeItem.MaximumLodFromMask(Project.Map.Settings.Build.TilePolyCount);

                // Stamps the engine version onto the map and resets legacy parameters, and must
                // run before RepairLayers so the repair check sees the migrated layers.
                this.TileXAndTileZFix();
                this.RepairLayers();

                if (GlobalUI.HintQuickstart(sg, Project.Map.CarvingLayerCount, false, false, false))
                {
                    MboxService.ShowMessage(this, Application.Current.Resources["MessageBox_Upgraded_Title"] + " " + Path.GetFileNameWithoutExtension(filePathAndName) + " " + Application.Current.Resources["MessageBox_Upgraded_Advice"],
                         Application.Current.Resources["PopUp_Upgraded"] + " " + Path.GetFileNameWithoutExtension(filePathAndName) + Application.Current.Resources["PopUp_Upgraded2"],
                         MessageBoxButton.OK, TaskDialogIcon.Information);

                    // When HintQuickstart returns true, the project path gets "_ref" before its
                    // extension: "C:\maps\land.gaea" becomes "C:\maps\land_ref.gaea".
                    var preferedFileName = Path.GetExtension(Project.FilePath);
                    Project.FilePath = Project.FilePath.Substring(0, Project.FilePath.Length - preferedFileName.Length) + "_ref" + preferedFileName;
                    og.Text = Path.GetFileName(filePathAndName);
                    FG();
                }

                if (GlobalUI.MutateQuickstart)
                {
                    PZ();
                    GlobalUI.MutateQuickstart = false;
                }

                GlobalUI.adk = Project.Map.InfinityTabIndex;

                // Project defaults are seeded from the loaded world only when none exist yet.
                if (Project.Defaults.Parameters.Count == 0)
                {
                    Project.Defaults.Parameters = world.Parameters;
                }

                world.Parameters = GlobalUI.N(world.Parameters, fff());
                ProjectPreviewRenderer.Instance.SetQuality(0);
                MQ();
                vf.IsChecked = Convert.ToBoolean(world.Mutate(world.PreviewDrawHillshade, "bool"));
                // Cleared after all the migration and setting changes above, so the freshly opened
                // project does not count as modified.
                this.IsModified = false;

                // The recent-files list is updated only for paths outside the root directory, not
                // equal to the examples path, and not loaded in quickstart import mode.
                if (!Project.FilePath.Contains(Properties.Settings.Default.RootDirectory) && Project.FilePath != Properties.Settings.Default.Examples && !GlobalUI.ImportQuickstart)
                {
                    Properties.Settings.Default.AddToRecent(Project.FilePath, true, "", 10);
                    UY();
                }

                Project.ReportProgress(0.9);

                // Only layers flagged dirty by the load or migration are updated.
                foreach (var layer in Project.Map.Layers.Where(l => l.IsDirty))
                {
                    Project.Update(layer);
                }

                ts.IsChecked = this.MapsOpen();

                ProgressWindow progress = null;

                // A progress window is shown only when a cache build is required, and it receives
                // CacheBuilder's progress values.
                if (CacheBuilder.IsRequired())
                {
                    progress = new ProgressWindow();
                    progress.Title = "";
                    progress.Show();
                }

                if (progress != null)
                {
                    CacheBuilder.Progress += value => progress.Value = value;
                }

                try
                {
                    // The preview-level cache is built before the default level; the finally block
                    // closes the progress window even if a build throws.
                    CacheBuilder.Build(CacheLevel.Preview);
                    CacheBuilder.Build(CacheLevel.Default);
                }
                finally
                {
                    progress?.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure in the main load logs the error, tells the user the project could
                // not be opened, and falls back to an empty project through New.
                if (mk)
                    mm = false;
                log.Error(new LogMessageGenerator(ex.ToString));
                MboxService.ShowMessage(this, Application.Current.Resources["MessageBox_CouldNotOpenProject"] + Path.GetFileNameWithoutExtension(filePathAndName) + ".gaea",
                     Application.Current.Resources["PopUp_CouldNotOpenProject"] + Path.GetFileNameWithoutExtension(filePathAndName) + @".gaea appears to be",
                     MessageBoxButton.OK, TaskDialogIcon.Information, false, "Let me send You the file!", "https://quixel.se/ics");
                this.New(afterLoad: true);
            }
            finally
            {
                // A one-shot 600 ms timer runs plug once the open has finished, whether it
                // succeeded or failed.
                var plugin = new Timer(600) { AutoReset = false };
                plugin.Elapsed += plug;
                plugin.Start();
            }
        }


        /// <summary>
        /// Chooses which layer to hand to W: the adb layer first, then adc, and otherwise the node
        /// visual furthest to the right.
        /// </summary>
        void VerticalScale()
        {
            Double max = 0;
            Graph.Internal.NodeVisual n = null;

            try
            {
                je = false;

                if (GlobalUI.adb != null)
                {
                    // With both set, adb is shown only if Project.Similar accepts the pair;
                    // otherwise adb gets auto-render back, is cleared, and W is not called at all.
                    if (GlobalUI.adc != null)
                    {
                        if (Project.Similar(Project.Map, GlobalUI.adb, GlobalUI.adc))
                        {
                            this.W(GlobalUI.adb);
                            return;
                        }

                        GlobalUI.adb.DoAutoRender = true;
                        GlobalUI.adb = null;
                        return;
                    }

                    this.W(GlobalUI.adb);
                    return;
                }

                if (GlobalUI.adc != null)
                {
                    this.W(GlobalUI.adc);
                    return;
                }

                // Uses a strict greater-than starting from 0, so nodes at X of 0 or below are
                // never picked: X values -5, 0, 120 and 80 select 120, and all-negative positions
                // select nothing.
                foreach (var o in sg.Items)
                {
                    if (o is Graph.Internal.NodeVisual visual && visual.X > max)
                    {
                        n = visual;
                        max = visual.X;
                    }
                }

                if (n != null)
                {
                    this.W(n.Layer);
                }
            }
            catch (Exception ex)
            {
                log.Error<Exception>(ex);
                throw;
            }
        }


        /// <summary>
        /// Same rightmost search as the fallback in VerticalScale, limited to layer visuals; with
        /// no layer at positive X, W is not called.
        /// </summary>
        private void LastLayerMax()
        {
            Double max = 0;
            Graph.Internal.NodeVisual node = null;

            foreach (var nodeVisual in this.sg.Items.Where(p => p is Graph.Internal.LayerVisual))
            {
                if (((Graph.Internal.LayerVisual)nodeVisual).X > max)
                {
                    node = (Graph.Internal.LayerVisual)nodeVisual;
                    max = ((Graph.Internal.LayerVisual)nodeVisual).X;
                }
            }

            if (node != null)
            {
                this.W(node.Layer);
            }
        }


        /// <summary>
        /// Compares the map's stored engine version with the running one and resets legacy
        /// parameters on older maps; despite the name, no tile coordinates are changed here.
        /// </summary>
        private void TileXAndTileZFix()
        {
            sg.Background = null;

            try
            {
                var p = new Version();
                // TryParse leaves p null when Def is missing or unparseable, so such maps are
                // treated as version 9.8.
                Version.TryParse(Project.Map.Def, out p);

                if (p == null)
                {
                    p = new Version(9, 8, 0, 0);
                }

                // Only major.minor of the engine version is compared: a map stamped "1.2" run on
                // engine 1.3.x compares 1.2 < 1.3, so its legacy layers get their boolean
                // parameter set to false and its legacy-masked layers get their integer parameter
                // set to 0.
                if (p < new Version(Project.EngineVersion.ToString(2)))
                {
                    foreach (var layer in Project.Map.Layers.Where(l => l.IsLegacy))
                    {
                        layer.Parameters.Get("", false).Value = false;
                    }

                    foreach (var layer in Project.Map.Layers.Where(l => l.IsLegacyMasked))
                    {
                        layer.Parameters.Get("", 0).Value = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in the migration are logged and not rethrown, so the open goes on.
                log.Error<Exception>(ex);
            }

            try
            {
                // Kept in its own try so the map is always restamped with the current major.minor,
                // even if the migration above failed.
                Project.Map.Def = Project.EngineVersion.ToString(2);
            }
            catch (Exception ex)
            {
                log.Error<Exception>(ex);
            }
        }


        private void RepairLayers()
        {
            try
            {
                // Lists repairable broken layers by name and type, asks the user to confirm unless
                // in quickstart import mode, then repairs them through J.
                if (Project.Map.Layers.Any(l => l.IsBroken))
                {
                    // The query is lazy, so it runs once to build the message and again when J
                    // enumerates it; broken layers that cannot be repaired are left out of both.
                    var brokenLayers = Project.Map.Layers.Where(l => l.IsBroken && l.CanRepair);
                    var message = new StringBuilder();

                    foreach (var layer in brokenLayers)
                    {
                        message.AppendLine(string.Concat("", layer.Name, "", layer.TypeName, ""));
                    }

                    // In quickstart import mode repairs run without asking; otherwise any answer
                    // other than Yes leaves the layers broken.
                    if (!GlobalUI.ImportQuickstart)
                    {
                        var answer = MboxService.N((Window)this, "" + message.ToString(), "",
                            MessageBoxButton.YesNo, TaskDialogIcon.Warning, "", TaskDialogIcon.Information);

                        if (answer.ButtonType != ButtonType.Yes)
                        {
                            return;
                        }
                    }

                    // The window is marked busy only for the time J is working on the broken
                    // layers.
                    this.SetBusy(true);
                    this.J(brokenLayers, sg);
                    this.SetBusy(false);
                }
            }
            catch (Exception ex)
            {
                log.Error<Exception>(ex);
                throw;
            }
        }
    }
}
