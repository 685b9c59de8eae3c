/*
 * Implements the main window's project lifecycle: starting a new project, closing the current one,
 * saving, Save As and incremental saves, plus a few menu commands for command-line export, batch
 * builds and imports. NewFile and CloseFileWithPrompt both ask the user first, may call SaveFile,
 * and then call CloseFile; NewFile then calls SetupNewFile to reset every panel. SaveFile shares
 * the SaveAs flag and the oldCachePath field with SaveFileAs and CommandSaveIncremental. Those two
 * record the old cache key before the filename changes, so a successful save can copy baked data
 * to the new file's cache folder.
 */
using System.Reflection;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Options;
using Serilog;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace DalsaTec.Gaea
{
    public partial class Shell
    {
        #region ICommand implementations

        /// <summary>
        /// Builds two forms of the same Gaea.Swarm invocation for the open project. The one-line
        /// form takes its variable arguments from VariableStore.ToCommandLine, while the multi-line
        /// form puts each variable on its own indented line as "-v name=value". Only the multi-line
        /// form is shown in the dialog.
        /// </summary>
        internal void ShowCommandLine(Window window)
        {
            Log.Verbose("action-560E55");
            var variableLines = new StringBuilder();
            foreach (var ec in VariableStore.Variables)
            {
                variableLines.Append($"\n    -v {ec.Key}={ec.Value.Value.ToString().QuoteIfNeeded()} ");
            }
            var oneLineCommand = $"\"{Paths.Root}\\Gaea.Swarm.exe\" --filename {ProjectSession.Filename.Surround()} {VariableStore.ToCommandLine()}".TrimEnd();
            var multiLineCommand = $"\"{Paths.Root}\\Gaea.Swarm.exe\"\n    --filename {ProjectSession.Filename.Surround()}{variableLines.ToString().TrimEnd()}";
            var save = QTaskDialogButton.Primary("copy", "Copy to Clipboard");
            var close = QTaskDialogButton.Close("_Close", QTaskDialogButtonKind.Secondary);
            var options = new QTaskDialogOptions
            {
                Title = "Build Command Line",
                MainInstruction = "Build Command Line",
                Content = multiLineCommand,
                FooterText = "You can use this command line directly from any command prompt.",
                Icon = QTaskDialogIcon.Information,
                Buttons = new List<QTaskDialogButton> { save, close },
                ButtonLayout = QTaskDialogButtonLayout.Classic,
                DefaultButtonId = save.Id,
                CancelButtonId = close.Id,
                AllowHyperlinks = true,
                Width = 520
            };
            var result = QTaskDialog.Show(window, options);
            if (result.ButtonId == "close")
                return;
            if (result.ButtonId == "copy")
                System.Windows.Clipboard.SetText(multiLineCommand);
            System.Windows.Clipboard.SetText(oneLineCommand);
        }

        private void CommandToggleTilePreview()
        {
            Log.Verbose("action-CD65A0");
            new Dialogs.TilePreviewDialog { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// A batch build works from the saved file on disk, so the project must exist as a file
        /// first. The edition check only comes after that.
        /// </summary>
        private void CommandBatchBuild()
        {
            Log.Verbose("action-FFD190");
            if (!File.Exists(ProjectSession.Filename))
            {
                MboxService.MBox(this, "You must save the file before executing a Batch Build.", "Save File to Proceed", MessageBoxButton.OK, QTaskDialogIcon.Information);
                return;
            }
            if (Edition.IsCommunity())
            {
                MboxService.MBox(this, "Batch Builds are not available in your edition.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information);
                return;
            }
            var batchBuildWindow = new BatchBuildWindow { Owner = this };
            batchBuildWindow.ShowDialog();
        }
        #endregion

        #region Watchers

        public delegate void RegionSelectionChangeHandler(Region region);

        public event RegionSelectionChangeHandler RegionSelectionChanged;

        /// <summary>
        /// The delegate is copied to a local first, so a subscriber removing itself between the
        /// null check and the call cannot leave a null handler to be invoked.
        /// </summary>
        protected virtual void OnRegionSelectionChanged(Region region)
        {
            Log.Verbose("action-80FBDE");
            var handler = RegionSelectionChanged;
            if (handler != null) handler(region);
        }
        #endregion

        /// <summary>
        /// Only Cancel stops here. Save writes the file first, and any other answer goes straight
        /// on to close and reset without saving.
        /// </summary>
        public void NewFile()
        {
            Log.Verbose("action-27C3EC");
            var result = SavePrompt();
            switch (result)
            {
                case SavePromptResult.Save:
                    SaveFile();
                    break;
                case SavePromptResult.Cancel:
                    return;
            }
            CloseFile();
            SetupNewFile();
        }

        internal void SetupNewFile()
        {
            Log.Verbose("action-AA66F4");
            // Returns early only when a build is running and the user does not answer Yes.
            if (PreventCloseWhileBuilding())
                return;
            // IsLoading stays true while the session and panels are reset. It goes back to false
            // before the toolbar, annotations and build area are reloaded.
            O.IsLoading = true;
            O.Graph.Selection.Clear(false);
            ProjectSession.NewProject();
            // The resolution carried over from the previous project is capped at the default
            // width. For example, 4096 with a default X of 1024 becomes 1024, while 512 stays 512.
            ProjectSession.State.Sizing.Resolution = Math.Min(ProjectSession.State.Sizing.Resolution, ProjectSession.defaultResolution.X);
            B.ClearViewport();
            ProjectSession.ClearThumbprintBuffers();
            UpdateProjectName(ProjectSession.Filename);
            ProjectSession.projectMetadata.Clear();
            ProjectSession.CurrentPortion = CurrentPortion.Unknown;
            ResetRegionPreviewMenu();
            GraphArea.Reset(false);
            O.Explorer.RecreateTree();
            O.AssetArea.RecreateExportView();
            ViewportArea.ViewportToolbar.SetupSkyEditor();
            ViewportArea.ViewportToolbar.ReloadSettings();
            O.PropertyArea.HidePropertyToolbar();
            O.IsLoading = false;
            ToolbarLoaded();
            // The views stay attached to the editor's one host; a new project empties its store.
            O.annotationHost.Load(null);
            O.BuildArea.Reload(true);
            O.ViewportArea.SetRenderRealistic();
            SetResolutionMenuItem();
            // Autosave entries belong to the previous project, so they are dropped and the menu is
            // rebuilt empty.
            ClearAutoSaves();
            O.Shell.RegionPreviewMenuVisibility();
            ProjectSession.LastSaveTime = DateTime.Now;

        }

        /// <summary>
        /// Because of the short-circuit, the Yes/No dialog appears only when a build is pending. A
        /// true result means the caller must abort.
        /// </summary>
        private bool PreventCloseWhileBuilding()
        {
            Log.Verbose("action-911C35");
            if(BuildOrchestrator.IsBuildPending && MboxService.MBox(this, "Nodes are building, are you sure you want close the existing project?", "Nodes are building?", MessageBoxButton.YesNo, QTaskDialogIcon.Information).Result!= QTaskDialogButtonResult.Yes)
                return true;
            return false;
        }

        private void ResetRegionPreviewMenu()
        {
            Log.Verbose("action-5F814E");
            miRegionsPreview.IsChecked = false;
            miRegionsPreview.ToolTip = "Current region : Whole Terrain";
        }

        internal void ClearAutoSaves()
        {
            Log.Verbose("action-CC9FCC");
            ProjectSession.MruAutosaves.Clear();
            RecreateAutosaveMenu();
        }

        /// <summary>
        /// Returns false only when the user cancels, so callers such as window closing can stop.
        /// Otherwise the file is closed, whether or not it was saved.
        /// </summary>
        public bool CloseFileWithPrompt()
        {
            Log.Verbose("action-4B69CD");
            var result = SavePrompt();
            switch (result)
            {
                case SavePromptResult.Save:
                    SaveFile();
                    break;
                case SavePromptResult.Cancel:
                    return false;
            }
            CloseFile();
            return true;
        }


        public void CloseFile()
        {
            Log.Verbose("action-0C87BA");
            // Cached node data is written to disk only when a preference or the project asks for
            // it, and only if the cache is not already frozen. The progress dialog is disposed
            // when this inner block ends, after offloading finishes.
            if (PluginRegistry.Preferences.Cache.AlwaysSaveCache || ProjectSession.State.Runtime.PersistOnSave)
            {
                if (!ProjectSession.IsDiskCacheFrozen)
                {
                    using var dialog = new Dialogs.ProgressDialog("Freezing Cached Data to Disk", "Please wait, this may take some time...", false);
                    NodeCacheManager.OffloadCompletedNodes();
                }
            }

            // close all map viewers
            if (O.MapViewers.Any())
            {
                foreach (var v in O.MapViewers)
                {
                    v.Close();
                }
            }
            // The collection is emptied after the loop rather than inside it, so the loop never
            // changes the collection it is iterating.
            O.MapViewers.Clear();

            O.AssetArea.RecreateExportView();

            ColorPickerRepository.ClearAllHistories();
            ChangeFilenameColor(false);
            B.ClearViewport();
            ProjectSession.LastSaveTime = DateTime.Now;
        }

        /// <summary>
        /// Reports the failure, then calls CloseFile so the shell does not keep a half-loaded
        /// project.
        /// </summary>
        private void Session_FileOpenFailed(string filename, string reason)
        {
            Log.Verbose("action-DF8BBD");
            MboxService.MBox(this, $"Failed to open file: {Path.GetFileName(filename)}", $"Failed to open file.\n\n{reason}",MessageBoxButton.OK,QTaskDialogIcon.Error);
            CloseFile();
        }

        internal void SaveFile()
        {
            Log.Verbose("action-1AB398");
            try
            {
                // File-type variables must hold their data as a string before serialisation, so
                // any other object is replaced by its ToString form. A null ExtraData throws
                // inside the inner try, is logged, and leaves that variable unchanged.
                foreach (var v in VariableStore.Variables)
                {
                    if (v.Value.Type != VarType.File || v.Value.ExtraData is string) continue;
                    try
                    {
                        v.Value.ExtraData = v.Value.ExtraData.ToString();
                    }
                    catch (Exception ex)
                    {
                        Log.Verbose($"action-705240: {ex}");
                        Log.Error(ex.ToStringDemystified());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Verbose($"action-705240-1: {ex}");
                Log.Error("Enforcing string for existing variables.");
                Log.Error(ex.ToStringDemystified());
            }
            string backup;
            // The previous name is kept so the save dialog can suggest an incremented version of
            // it, even after Save As has cleared ProjectSession.Filename.
            backup = ProjectSession.Filename;
            if(SaveAs) ProjectSession.Filename = null;
            var fileName = ProjectSession.Filename;
            // The dialog opens for Save As, for unnamed projects, and for any name not ending in
            // ".terrain". EndsWith is case-sensitive here, so "map.TERRAIN" also prompts.
            if(string.IsNullOrEmpty(fileName) || fileName == "Untitled" || !fileName.EndsWith(".terrain"))
			{
				try
				{
                    //save
					FileDialogs.Save(new FileDialogOptions
					{
						Filter = FileDialogs.Filters.Terrains,
						InitialDirectory = MRULocations.GetLocation("save", ""),
						Title = "Save Terrain",
						FileName = Path.GetFileName(Increment(backup))
					}, f => fileName = f);
				}catch(Exception e)
				{
					// If building the first dialog throws, a second dialog opens without a
					// suggested name or start folder, so the user can still choose a path.
					Log.Verbose($"action-705240-2: {e}");
					e.Log("Save File");
					//save
					FileDialogs.Save(new FileDialogOptions
					{
						Filter = FileDialogs.Filters.Terrains,
						Title = "Save Terrain"
					}, f => fileName = f);
				}
			}
            // The flag is cleared before the early returns below, so a cancelled or rejected Save
            // As does not make the next plain save prompt again.
            SaveAs = false;
            // After a cancelled Save As prompt, ProjectSession.Filename remains null because it
            // was cleared above.
            if (string.IsNullOrEmpty(fileName) || fileName == "Untitled")
                return;
            // Only the install directory itself is refused. The trailing backslash is trimmed so
            // the comparison is an exact string match with Paths.Root, which means subfolders of
            // it pass this check.
            if (Path.GetDirectoryName(fileName).TrimEnd('\\') == Paths.Root)
            {
                Log.Warning("File not saved. Trying to save at Gaea install location: " + fileName);
                ShowAlert("File not saved!", "The file was not saved. You still have unsaved changes. Try saving to a new location.", AlertType.Error);
                return;
            }
            // A read-only target aborts the save, but TryAutosave is still attempted so the
            // unsaved changes have another copy.
            if (File.Exists(fileName) && new FileInfo(fileName).IsReadOnly)
            {
                Log.Warning("File not saved. Read-only location at " + fileName);
                ShowAlert("File not saved!", "The file was not saved as it is read-only. You still have unsaved changes. Try saving to a new location.", AlertType.Error);
                TryAutosave();
                return;
            }
            MRULocations.SetLocation("save", Path.GetDirectoryName(fileName));
            // Session state is updated only after every rejection check has passed. If
            // the write then fails, ProjectSession.Filename already points at the new name.
            ProjectSession.Filename = fileName;
            ProjectSession.LastSaveTime = DateTime.Now;
            txbFileName.Text = fileName;
            UpdateProjectName(fileName);
            // Each node gets its OnSaving hook before the project object is serialised, so node
            // state is settled in the written JSON.
            foreach (var n in GraphDocument.Nodes.Values)
                n.OnSaving();

            ProjectSession.project.Metadata["ModifiedVersion"] = App.GaeaVersion.ToString();
            ProjectSession.project.Metadata["DateLastSaved"] = DateTime.Now.ToString("u");
            var camera = O.Viewport.GetCamera();
            // The camera is stored as yaw, distance and pitch in Orbit, and as the target point in
            // Settings, so reopening the project can restore the view.
            ProjectSession.project.CurrentTerrain.State.Viewport.Camera = new CameraPreset
            {
                Orbit = new Float3(camera.Yaw, camera.Distance, camera.Pitch),
                Settings = new Float3(camera.Target.X, camera.Target.Y, camera.Target.Z)
            };
            // Bookmarks and node references are pruned before the write, so the file never points
            // at deleted nodes.
            SanitizeStateObject();
            ProjectSession.project.CurrentAsset.Annotations = O.annotationHost.Save();

            // On failure the method returns before MarkUnmodified, so the project still counts as
            // modified. The thumbnail, MRU lists and cache clone are also skipped.
            try
            {
                // attempt to save
                IoHelpers.WriteJsonAtomically(fileName, ProjectSession.project);
            }
            catch (Exception e)
            {
                Log.Verbose($"action-705240-3: {e}");
                MboxService.MBox(this, "There was an error saving the file.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information);
                Log.Error(e.ToString().Scrub());
                return;
            }
            ProjectSession.MarkUnmodified();
            ProjectSession.PruneThumbprintBuffers();
            // SaveThumbnail is async void and is not awaited, so the capture finishes after this
            // method returns.
            SaveThumbnail();
            ChangeFilenameColor(false);
            Shine();
            //clone baked data
            if (Directory.Exists(oldCachePath))
            {
                using var dialog = new Dialogs.ProgressDialog("Cloning baked data for new file...", "Please wait, this may take some time...", true);
                var newCachePath = ProjectSession.BuildCacheKey();
                Directory.CreateDirectory(newCachePath);
                IoHelpers.CopyDirectoryTree(oldCachePath, newCachePath);
                oldCachePath = "";
            }
            MRULocations.Save();
            // The saved path is added to both recent-file lists before the menu is rebuilt from
            // them.
            User.MRU_TOR.AddItem(fileName, false);
            User.MRU_SUPER.AddItem(fileName, false);
            RecreateMRU();
            SaveAs = false;
        }

        /// <summary>
        /// Red marks unsaved changes, and the default label brush marks a saved or closed file.
        /// FindResource throws if "Label-Default" is not defined.
        /// </summary>
        private void ChangeFilenameColor(bool makeRed = false)
        {
            Log.Verbose("action-C0E8CD");
            if (makeRed)
            {
                txbFileName.Foreground = WPF.GetBrush(BrushName.Red, BrushSet.Muted);
            }
            else
            {
                txbFileName.Foreground = (System.Windows.Media.Brush) FindResource("Label-Default");
            }
        }

        /// <summary>
        /// A node is an orphan when its GraphIndex matches no tab's Index. Answering No deletes all
        /// of them. Any other answer creates one tab per distinct index, appended in order. For
        /// example, two existing tabs and orphans in graphs 3 and 5 give "Recovered Graph 3" with
        /// Order 2 and "Recovered Graph 5" with Order 3.
        /// </summary>
        private void RecoverOrphans()
        {
            Log.Verbose("action-442A99");
            var orphans = GraphDocument.Nodes.Values
                .Where(x => ProjectSession.Terrain.GraphTabs.All(g => g.Index != x.GraphIndex)).ToArray();
            if (orphans.Any())
            {
                var result = MboxService.MBox(this, "Gaea found orphan nodes in this file. Should it place them in new tabs for you to review? If you say NO, then the orphan nodes will be deleted.", "Review Orphan Nodes?", MessageBoxButton.YesNo, QTaskDialogIcon.Information);
                if (result.Result == QTaskDialogButtonResult.No)
                {
                    foreach (var id in orphans.Select(x => x.Id))
                        GraphDocument.Nodes.Remove(id);
                }
                else
                {
                    foreach (var graphIndex in orphans.Select(x => x.GraphIndex).Distinct().ToArray())
                    {
                        ProjectSession.Terrain.GraphTabs.Add(new GraphTab
                        {
                            Name = $"Recovered Graph {graphIndex}",
                            Index = graphIndex,
                            Order = ProjectSession.Terrain.GraphTabs.Count
                        });
                    }
                }
            }
        }

        private static void SanitizeStateObject()
        {
            Log.Verbose("action-659751");
            // remove orphan node bookmarks
            try
            {
                // The bookmark IDs are copied to an array first, so removing entries does not
                // change the collection being looped over. Any exception is logged and ignored, so
                // the save continues.
                var ids = ProjectSession.TerrainState.NodeBookmarks.ToArray();
                for (var i = 0; i < ids.Length; i++)
                {
                    if(!GraphDocument.Nodes.ContainsKey(ids[i]))
                        ProjectSession.TerrainState.NodeBookmarks.Remove(ids[i]);
                }
            }
            catch (Exception)
            {
                Log.Verbose("action-1A32D0");
            }

            // check for existence of selected, locked, and underlay ID
            if (!GraphDocument.Nodes.ContainsKey(ProjectSession.TerrainState.SelectedNode))
                ProjectSession.TerrainState.SelectedNode = -1;
            if (!GraphDocument.Nodes.ContainsKey(ProjectSession.TerrainState.LockedNode))
                ProjectSession.TerrainState.LockedNode = 0;
            if (!GraphDocument.Nodes.ContainsKey(ProjectSession.TerrainState.UnderlayNode))
                ProjectSession.TerrainState.UnderlayNode = 0;
        }

        /// <summary>
        /// Because this is async void, every exception is caught inside. An uncaught one would be
        /// raised on the UI synchronization context instead of reaching the caller.
        /// </summary>
        private static async void SaveThumbnail()
        {
            try
            {
                // The viewport is captured at its own size; the thumbnail is fitted to 1024 when written.
                var screenshot = await O.Viewport.CaptureScreenshotAsync();
                var filename = GetScreenshotFilename(PathHelper.GetFileTitle(ProjectSession.ProjectPath));
                // The filename is null when thumbnails are stored beside the project and
                // ProjectSession.Filename is null, since Path.ChangeExtension returns null for
                // null. In that case no thumbnail is written.
                if (filename != null)
                {
                    try
                    {
                        await new ThumbnailScope { filename = System.IO.Path.ChangeExtension(filename, "jpg"), rgb = screenshot.Item1, resolution = screenshot.Item2 }.SaveThumbnailAsync();
                        // Disposed once the write has finished (a failed write is swallowed by it).
                        screenshot.Item1.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Verbose($"{ex}");
                        Log.Error(ex.ToStringDemystified());
                    }
                }
            }catch(Exception e)
            {
                Log.Verbose($"{e}");
                Log.Error(e.ToStringDemystified());
            }
        }

        internal static string GetScreenshotFilename(string file)
        {
            Log.Verbose("action-688CB9");
            // With any storage mode other than Central, the thumbnail sits next to the project
            // file with .jpg replacing its extension. With Central, it goes into the shared
            // thumbnail folder under a name built from the project title.
            if (User.Options.Build.ThumbnailStorage != ThumbnailStorage.Central) return System.IO.Path.ChangeExtension(ProjectSession.Filename,".jpg");
            return $"{Paths.Thumbnails}\\" + file.SafeString() + ".jpg";
        }

        public void SaveFileAs()
        {
            Log.Verbose("action-479903");
            // The old cache key must be taken before SaveFile changes the filename. SaveFile uses
            // it to clone baked data into the new cache folder.
            oldCachePath = ProjectSession.BuildCacheKey();
            SaveAs = true;
            SaveFile();
            if (ProjectSession.Filename != null)
                UpdateProjectName(ProjectSession.Filename);
            SaveAs = false;
        }

        private void CommandSaveIncremental()
        {
            Log.Verbose("action-4A5A38");
            // A project that is not yet on disk simply gets a normal save, which prompts for a
            // name when needed.
            if (!File.Exists(ProjectSession.Filename))
            {
                SaveFile();
                return;
            }
            oldCachePath = ProjectSession.BuildCacheKey();
            // The incremented name is written without a dialog as long as it is non-empty, not
            // "Untitled", and ends with ".terrain".
            ProjectSession.Filename = Increment(ProjectSession.Filename);
            SaveFile();
        }

        public void UpdateProjectName(string name = null)
        {
            Log.Verbose("action-EA9AAF");
            // Callers may pass a full path. The text box then shows the bare name without
            // extension, while the window title shows exactly the string passed in.
            var fileName = name ?? Path.GetFileName(ProjectSession.Filename);
            txbFileName.Text = Path.GetFileNameWithoutExtension(fileName);
            Title = $"Gaea {App.GaeaVersion} ({App.GaeaVersion.Revision}) - {fileName}";
        }

        private void CommandImportImage()
        {
            Log.Verbose("action-E98419");
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = BuildFilterString(typeof(Engine.Services.Export.FileFormats)),
                InitialDirectory = MRULocations.GetLocation("open", ""),
                DefaultDirectory = Paths.Projects
            };
            User.AssignCustomLocations(dialog);
            dialog.ShowDialog();
            // A cancelled dialog leaves FileName empty, and File.Exists on an empty string returns
            // false, so nothing is imported.
            var file = dialog.FileName;
            if (!File.Exists(file)) return;
            var import = new Nodes.Import { Id = O.Graph.GetNextId(), Filename = file };
            PropertiesView.WrapElement(import, false);
            import.Filename = file;
            // The node is placed at the selected tab's stored viewport location, offset by half
            // the graph control's width and height.
            var position = ProjectSession.Terrain.GraphTabs[PropertiesView.SelectedDocumentId].ViewportLocation;
            position.X += (float)O.Graph.ActualWidth / 2;
            position.Y += (float)O.Graph.ActualHeight / 2;
            O.Graph.AddNode(import, position, true);
        }

        private void CommandImportGraph()
        {
            Log.Verbose("action-91859A");
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Gaea Project File (*.terrain)|*.terrain|Gaea Graph Fragment (*.tfrag)|*.tfrag",
                InitialDirectory = MRULocations.GetLocation("open", "")
            };
            dialog.ShowDialog();
            var file = dialog.FileName;
            if (!File.Exists(file)) return;
            // Both .terrain and .tfrag files are read as a Project. A file that fails to load
            // yields null and is ignored, and only the current terrain of a loaded project is
            // imported.
            if (IoHelpers.LoadJsonOrDefault<Project>(file, null) is Project p)
            {
                var terrain = p.CurrentTerrain.Terrain;
                ImportTerrain(terrain, file, false);
            }
        }
    }
}
