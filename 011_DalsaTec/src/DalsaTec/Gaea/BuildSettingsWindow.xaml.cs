using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Dark.Net;
using Gaea;
using Gaea.UI.Controls;
using Humanizer;
using Microsoft.Win32;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Controls;

// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable UnusedMember.Local
// ReSharper disable RedundantIfElseBlock
// ReSharper disable UseNegatedPatternMatching
// ReSharper disable UseIsOperator


namespace DalsaTec.Gaea
{
    public partial class BuildSettingsWindow : Window
    {
        bool IsRegionSelected = false;
        private int originalGridCount;
        private bool resChanged = false;

        /// <summary>
        /// Every read and write here goes to whatever O.BuildDefinition is at that moment, so after
        /// a profile load replaces it, later edits land on the loaded copy.
        /// </summary>
        private static BuildDefinition def => O.BuildDefinition;

        /// <summary>
        /// Rebuilds the bucket choices for the current resolution. The first item's tag is the
        /// resolution itself, so "0" buckets means one chunk the size of the whole map. The other
        /// items carry fixed chunk sizes of 1024, 2048 and 4096. The list order must match the
        /// HybridSubdivision values, because the selected index is cast straight to that enum.
        /// </summary>
        private void GenerateBuckets()
        {
            cboBucket.Items.Clear();
            var resolution = GetInt(cboResolution);
            var li = new ListBoxItem();
            li.Content = "0";
            li.Tag = resolution;
            cboBucket.Items.Add(li);
            li = new ListBoxItem();
            li.Content = "2";
            li.Tag = 1024;
            cboBucket.Items.Add(li);
            li = new ListBoxItem();
            li.Content = "5";
            li.Tag = 2048;
            cboBucket.Items.Add(li);
            li = new ListBoxItem();
            li.Content = "19";
            li.Tag = 4096;
            cboBucket.Items.Add(li);
            foreach(ListBoxItem item in cboBucket.Items)
            {
                var tag = (int)item.Tag;
                bool isEnabled;
                // The whole-map item is enabled only up to 16384, so 24576 and 32768 can only be
                // built in chunks.
                if (tag == resolution && item.Content.ToString() == "0")
                {
                    isEnabled = resolution <= 16384;
                }
                else
                {
                    switch (tag)
                    {
                        case 1024:
                            isEnabled = resolution > 1024;
                            break;
                        case 2048:
                            // A chunk size is offered only when the resolution is strictly larger
                            // and, for 2048 and 4096, an exact multiple. For example, 6144 allows
                            // 1024 and 2048 but not 4096, and 4096 allows 1024 but not 4096.
                            isEnabled = resolution % 2048 == 0 && resolution > 2048;
                            break;
                        case 4096:
                            isEnabled = resolution % 4096 == 0 && resolution > 4096;
                            break;
                        default:
                            isEnabled = false;
                            break;
                    }
                }
                item.IsEnabled = isEnabled;
            }

            // ensure bucket selection is valid
            if ((def.HybridSubdivision == HybridSubdivision.Buckets19 && resolution < 4096) || (def.HybridSubdivision == HybridSubdivision.Buckets5 && resolution < 2048) || (def.HybridSubdivision == HybridSubdivision.Buckets2 && resolution < 1024))
            {
                // The minimums tested here are inclusive (4096 still keeps Buckets19), while the
                // enable rules above are strict, so a kept selection can still land on a disabled
                // item. The step after the switch handles that case.
                def.HybridSubdivision = HybridSubdivision.None;
            }

            switch (def.HybridSubdivision)
            {
                case HybridSubdivision.None:
                    cboBucket.SelectedIndex = 0;
                    break;
                case HybridSubdivision.Buckets2:
                    cboBucket.SelectedIndex = 1;
                    break;
                case HybridSubdivision.Buckets5:
                    cboBucket.SelectedIndex = 2;
                    break;
                case HybridSubdivision.Buckets19:
                    cboBucket.SelectedIndex = 3;
                    break;
                default:
                    // Unknown enum values keep whatever index the list already has. Right after
                    // Items.Clear that is -1, which the null check below then resets to 0.
                    cboBucket.SelectedIndex = cboBucket.SelectedIndex;
                    break;
            }

            // no null selections on buckets
            if (cboBucket.SelectedItem == null)
                cboBucket.SelectedIndex = 0;
            // The limited edition always builds in memory, whatever the stored subdivision is.
            if (B.IsLimitedEdition)
            {
                cboBucket.SelectedIndex = 0;
                return;
            }
            var selectedBucket = cboBucket.SelectedItem as ListBoxItem;
            if (selectedBucket != null && selectedBucket.IsEnabled == false)
            {
                // Moves to the next item, then writes that index back as the enum. This only stays
                // in range while the disabled item is not the last one. It also does not check
                // that the next item is enabled.
                cboBucket.SelectedIndex = cboBucket.SelectedIndex + 1; // pick the next bucket
                def.HybridSubdivision = (HybridSubdivision)cboBucket.SelectedIndex;
            }
        }

        /// <summary>
        /// Offers tile sizes from half the bucket size downward, halving each time and stopping
        /// above 512. When no buckets are used, the bucket tag equals the resolution, so 8192 gives
        /// 4096, 2048 and 1024. A bucket of 1024 gives no tiles at all, and the SelectedIndex = 0
        /// fallback then leaves nothing selected.
        /// </summary>
        private void GenerateTiles()
        {
            cboTile.Items.Clear();
            var res = GetLInt(cboBucket);

            // The first item's tag is compared with def.Resolution, not with the combo value. For
            // a region build the two can differ, and then no halving happens.
            if (res == def.Resolution)
                res = res / 2;

            while (res > 512)
            {
                var li = new ComboBoxItem();
                li.Content = $"{res} x {res}";
                li.Tag = res;
                cboTile.Items.Add(li);
                res = res / 2;
            }

            foreach (ComboBoxItem cboItem in cboTile.Items)
            {
                var tag = def.TileCount;
                var itemTag = cboItem.Tag.ToString();
                if (itemTag == null)
                    itemTag = string.Empty;
                // TileCount holds a tile edge length in pixels, not a count of tiles. Matching on
                // it restores the saved tile size.
                if (tag == itemTag.GetInt())
				{
					cboItem.IsSelected = true;
					break;
				}   
			}
                
            if (cboTile.SelectedItem == null)
                cboTile.SelectedIndex = 0;
        }

        /// <summary>
        /// The counts assume a square map, so the side count is squared. For example, 8192 with
        /// 2048 buckets gives 4 per side, which is 16 buckets. The labels are only shown for
        /// non-region builds. For tiles they are also shown only when the output is Tiled (index
        /// 1).
        /// </summary>
        private void UpdateTileLabels()
        {
            try
            {
                if (cboRegionSelector.SelectedIndex == 0)
                {
                    var res = GetInt(cboResolution);
                    var tileX = GetLInt(cboBucket);
                    var tilesX = res / tileX;
                    runBucketCount.Text = tilesX > 1 ? "bucket".ToQuantity(tilesX * tilesX, ShowQuantityAs.Numeric) : "";

                    tileX = GetInt(cboTile);              // User
                    tilesX = res / tileX;
                    if (cboOutput.SelectedIndex != 1)
                        runTilesCount.Text = "";
                    else
                    {
                        if (tilesX > 1)
                        {
                            runTilesCount.Text =
                                $"{tilesX} x {tilesX} tiles for {tilesX * tilesX} files.";
                        }
                        else
                            runTilesCount.Text = "";
                    }
                }
                else
                {
                    runTilesCount.Text = "";
                    runBucketCount.Text = "";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the int stored in the selected item's Tag. This throws if nothing is selected or
        /// the Tag is null.
        /// </summary>
        private static int GetInt(DropdownX d)
        {
            var resStr = (d.SelectedItem as ComboBoxItem).Tag.ToString();
            return resStr.GetInt();
        }

        private static int GetLInt(ListBox d)
        {
            var resStr = (d.SelectedItem as ListBoxItem).Tag.ToString();
            return resStr.GetInt();
        }

        /// <summary>
        /// originalGridCount is taken from the current resolution only when this change did not
        /// come from a resolution change. cboResolution_OnSelectionChanged sets resChanged and
        /// records its own value first.
        /// </summary>
        private void BucketChanged()
        {
            if (IsInitialized == false || (cboBucket?.SelectedItem == null)) return;
            if (resChanged == false)
                originalGridCount = def.Resolution / regions.ProportionateRegionsGridUnit;
            def.BucketSize = GetLInt(cboBucket);
            // Setting the enum from the list index depends on the bucket items being added in enum
            // order (see GenerateBuckets).
            def.HybridSubdivision = (HybridSubdivision)cboBucket.SelectedIndex;
            GenerateTiles();
            UpdateMetricsLabel();
            UpdateTileLabels();

            // Edge blend only applies when the output is tiled and buckets are in use.
            cboBlend.Visibility = WPF.ToVisibility(cboOutput.SelectedIndex != 1 ? false : cboBucket.SelectedIndex != 0);
        }

        private void TileChanged()
        {
            if (IsInitialized == false || (cboTile?.SelectedItem == null)) return;
            // Splits per side equal resolution divided by tile size. For example, 8192 / 2048
            // gives 4, which is 16 tiles. A TileCount of zero would throw here.
            def.TileCount = GetInt(cboTile);
            // how many regions should we have?
            def.RegionSplits = def.Resolution / def.TileCount;
            UpdateMetricsLabel();
            UpdateTileLabels();
        }
        #region Profiles
        private void ReloadProfiles()
        {
            lstProfiles.Items.Clear();
            if (O.ActiveAsset.BuildDefinitions != null)
            {
                foreach (var buildDefinition in O.ActiveAsset.BuildDefinitions)
                {
                    var li = new ListBoxItem();
                    li.Content = buildDefinition.Key;
                    lstProfiles.Items.Add(li);
                }
            }
        }

        private string GetSelectedProfile()
        {
            // Returns null when nothing is selected. The Load, Save and Delete handlers index the
            // dictionary with this value, so they rely on those buttons being disabled while the
            // selection is empty.
            if (!(lstProfiles.SelectedItem is ListBoxItem li))
                return null;
            var selectedItem = li.Content;
            if (selectedItem == null)
                return null;
            return selectedItem.ToString();
        }

        private string RequestProfileName(string existing = "")
        {
            var box = new InputBox("Enter profile name", existing);
            box.Owner = this;
            var useResult = box.ShowDialog();
            if (useResult == true)
                return Application.Current.Properties["InputBoxResult"].ToString();
            return null;
        }

        private void btnProfileSaveAs_Click(object sender, RoutedEventArgs e)
        {
            // The current profile name is offered as the default. When nothing is selected, null
            // is passed in place of the "" default.
            var name = RequestProfileName(GetSelectedProfile());
            if (name == null) return;

            // ensure there is a profile collection
            if (O.ActiveAsset.BuildDefinitions == null)
                O.ActiveAsset.BuildDefinitions = new Dictionary<string, BuildDefinition>();

            if (O.ActiveAsset.BuildDefinitions.ContainsKey(name))
            {
                var answer = MboxService.MBox(this, "Profile Exists", string.Format("A profile named '{0}' already exists, overwrite?", name), MessageBoxButton.YesNo, TaskDialogIcon.Warning, "", TaskDialogIcon.Warning);
                if (answer.ButtonType == ButtonType.No)
                {
                    return;
                }
            }
            // Pushes the control values into def before cloning. Without this, the saved profile
            // would miss edits that are only held in controls until close.
            SaveBuildDefinition();
            // A clone is stored, so later edits in the dialog do not change the saved profile
            // until it is saved again.
            O.ActiveAsset.BuildDefinitions[name] = (BuildDefinition)def.Clone();
            ReloadProfiles();

        }

        private void btnProfileLoad_Click(object sender, RoutedEventArgs e)
        {
            // The active definition is replaced with a clone so the stored profile stays
            // untouched. After this, def refers to the new object.
            O.ActiveAsset.BuildDefinition = (BuildDefinition)O.ActiveAsset.BuildDefinitions[GetSelectedProfile()].Clone();
            // def already points at the replacement after the line above, so this assigns the
            // region to itself.
            def.Region = O.ActiveAsset.BuildDefinition.Region;
            if (def.Region != null)
            {
                var region = O.ActiveAsset.Regions.FirstOrDefault(x => x.Name == def.Region.Name);
                if (region != null)
                {
                    // Copies the profile's region resolution back onto the project's region with
                    // the same name. Regions are matched by name, not by reference.
                    region.Resolution = def.Region.Resolution;
                }
            }
            // Refreshes all controls from the newly loaded definition.
            ReloadBuildDefinition();
        }

        private void btnProfileSave_Click(object sender, RoutedEventArgs e)
        {
            var name = GetSelectedProfile();
            SaveBuildDefinition();
            // Overwrites the selected profile. If no profile were selected, the name would be null
            // and the dictionary indexer would throw.
            O.ActiveAsset.BuildDefinitions[name] = (BuildDefinition)def.Clone();
            ShowProfile();
        }

        private void btnProfileDelete_Click(object sender, RoutedEventArgs e)
        {
            var name = GetSelectedProfile();
            var answer = MboxService.MBox(this, "Delete Profile", string.Format("Do you want to delete profile '{0}'?", name), MessageBoxButton.YesNo, TaskDialogIcon.Warning, "", TaskDialogIcon.Warning);
            if (answer.ButtonType == ButtonType.No)
            {
                return;
            }
            // Remove on a missing name just returns false, so deleting an already-removed profile
            // is harmless.
            O.ActiveAsset.BuildDefinitions.Remove(name);
            ReloadProfiles();
        }

        private void lstProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnProfileLoad.IsEnabled = lstProfiles.SelectedIndex == -1 ? false : true;
            btnProfileSave.IsEnabled = lstProfiles.SelectedIndex == -1 ? false : true;
            btnProfileDelete.IsEnabled = lstProfiles.SelectedIndex == -1 ? false : true;
            if (lstProfiles.SelectedIndex != -1)
            {
                ShowProfile();
            }
            else
            {
                txtBuildProfile.Text = string.Empty;
            }
        }

        /// <summary>
        /// Builds the read-only text summary of the selected profile.
        /// </summary>
        private void ShowProfile()
        {
            var bd = O.ActiveAsset.BuildDefinitions[GetSelectedProfile()];
            var sb = new StringBuilder();
            // figure out resolution
            int resSize = bd.BuildType == BuildType.Regional
                ? bd.Region.Resolution
                : bd.Resolution;
            sb.AppendLine($"Resolution: {resSize}");

            switch (bd.BuildType)
            {
                case BuildType.Terrain:
                    sb.AppendLine("Build type: Terrain");
                    break;
                case BuildType.TerrainFromEmbedded:
                    sb.AppendLine("Build type: One file per object");
                    break;
                case BuildType.ObjectFromEmbedded:
                    sb.AppendLine("Build type: One file per grid cell");
                    break;
                case BuildType.Regional:
                    sb.AppendLine("Build type: One file per Region");
                    sb.AppendLine($"{bd.Region.Name}");
                    break;
            }

            // Any value other than None, Buckets2 or Buckets5 is shown as 19 buckets.
            var method = bd.HybridSubdivision == HybridSubdivision.None ? "In Memory" : bd.HybridSubdivision == HybridSubdivision.Buckets2 ? "Hybrid - 2 buckets" : bd.HybridSubdivision == HybridSubdivision.Buckets5 ? "Hybrid - 5 buckets" : "Hybrid - 19 buckets";
            sb.AppendLine($"Build method: {method}");

            sb.AppendLine($"Output type: {bd.OutputType}");
            sb.AppendLine("");
            if (bd.OutputType == OutputType.Tiled)
            {
                sb.AppendLine($"Tile size: {bd.TileCount}");
                sb.AppendLine($"Edge blend: {bd.Elevation}");
                sb.AppendLine($"Tile count: {bd.RegionSplits} ({bd.RegionSplits * bd.RegionSplits} tiles)");
                sb.AppendLine($"Overlap pixels: {bd.TileOverlap}");
                sb.AppendLine($"Pad digits: {bd.ChunkPadDigits}");
                // The line is labelled "one based" but prints ChunkZeroBasedIndex directly. That
                // field is stored as the inverse of the "One based" checkbox (see
                // SaveBuildDefinition).
                sb.AppendLine($"One based slot numbering: {bd.ChunkZeroBasedIndex}");
                sb.AppendLine($"Invert output Y direction: {bd.TileFlipY}");
                sb.AppendLine($"Tile filename naming pattern: {bd.TileFileNamePattern}");
                sb.AppendLine("");
            }

            sb.AppendLine($"File organization: {bd.TileOrganization}");            
            sb.AppendLine($"Save node caches: {bd.PreserveNodeCaches}");            
            sb.AppendLine($"Delete descriptivechunky prefix: {bd.TileRemovePrimaryPortName}");            
            sb.AppendLine($"Prime copy: {bd.IsPrimedCopy}");
            sb.AppendLine($"Open results folder: {bd.OpenResultsFolder}");
            sb.AppendLine($"Copy terrain export asset: {bd.CopyTerrain}");                        
            if (!string.IsNullOrWhiteSpace(bd.PostBuildCommand))
                sb.AppendLine($"Post build command: {bd.PostBuildCommand}");            
            sb.AppendLine($"Export location: {bd.ExportLocation}");            
            sb.AppendLine($"Overwrite mode: {bd.OverwriteFiles}");
            txtBuildProfile.Text = sb.ToString();
        }
        #endregion

        public BuildSettingsWindow()
        {
            // The dark title bar has to be set before InitializeComponent creates the window.
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark, null);
            InitializeComponent();
            UIScaler.ScaleX = O.Shell.UIScale;
            UIScaler.ScaleY = O.Shell.UIScale;
            // Most loading waits for Loaded, so the named controls and the region manager exist
            // before handlers run.
            this.Loaded += BuildSettingsWindow_Loaded;
            this.Closing += BuildSettingsWindow_Closing;
        }

        private void BuildSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            tabRegions.IsEnabled = B.tabRegions;
            regions.RegionUpdated += Regions_RegionUpdated;
            regions.RegionSourceUpdated += Regions_RegionSourceUpdated;
            // Unsubscribes before subscribing so a repeated Loaded event cannot attach the handler
            // twice.
            O.Shell.RegionSelectionChanged -= Shell_RegionSelectionChanged;
            O.Shell.RegionSelectionChanged += Shell_RegionSelectionChanged;
            txtTokens.Text = DataViewArea.PatternMsg;
            ReloadProfiles();
            // The text and value change handlers are attached only after the initial fill. This
            // stops the fill itself from writing values back into def and the asset or triggering
            // a node rebuild.
            ReloadBuildDefinition();
            txtLocation.TextChanged += TxtLocation_TextChanged;
            txtTilePattern.TextChanged += TxtTilePattern_TextChanged;
            txtWidth.ValueChanged += TxtWidthOnTextChanged;
            txtHeight.ValueChanged += TxtHeightOnTextChanged;
            tabs.SelectionChanged += Tabs_SelectionChanged;
        }

        private void Shell_RegionSelectionChanged(Region region)
        {
            regions.UpdateRegions();
            if (region != null)
            {
                regions.LivePreview = true;
                miBuildSettingsRegionsMenu.Header = region.DisplayName ?? string.Empty;
                miBuildSettingsRegionsMenu.IsEnabled = true;
            }
            else
            {
                regions.LivePreview = false;
                miBuildSettingsRegionsMenu.Header = "(Select a region)";
                miBuildSettingsRegionsMenu.IsEnabled = false;
            }
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabRegions.IsEnabled)
            {
                regions.ShowRefImage = true;
                regions.UpdateRegions();
                O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
                if (O.ActiveRegion != null)
                {
                    miBuildSettingsRegionsMenu.Header = (O.ActiveRegion as Region)?.DisplayName;
                    miBuildSettingsRegionsMenu.IsEnabled = true;
                }
                else
                {
                    miBuildSettingsRegionsMenu.Header = "(Select a region)";
                    miBuildSettingsRegionsMenu.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Fills every control from def and the active asset. The order matters: presets and text
        /// are set before the previews that read them, and cboOutput is set last so its change
        /// handler sees the other controls already filled.
        /// </summary>
        private void ReloadBuildDefinition()
        {
            LoadProjectArea();
            txtPostBuild.Text = def.PostBuildCommand;
            txtHeight.Value = (int)O.ActiveAsset.WorldHeight;
            txtWidth.Value = (int)O.ActiveAsset.WorldWidth;
            UpdateMetricsLabel();

            LoadLocationPresets();
            LoadTilePatternPresets();
            if (!string.IsNullOrWhiteSpace(def.ExportLocation))
            {
                txtLocation.Text = def.ExportLocation;
            }
            else
            {
                txtLocation.Text = "Please choose or enter an export location";
                // The prompt text is also written into def, so an unchanged prompt becomes the
                // saved export location.
                def.ExportLocation = txtLocation.Text;
            }
            UpdateLocationPreview();
            // Tiled output is disabled when the largest usable heightmap is under 8192.
            if (O.Shell.GetMaxUsableHeightmap() < 8192)
            {
                liTiled.IsEnabled = false;
                liSingle.IsSelected = true;
            }

            if (B.IsLimitedEdition)
                cboBucket.SelectedIndex = 0;
            
            if (!string.IsNullOrWhiteSpace(def.TileFileNamePattern))
            {
                txtTilePattern.Text = def.TileFileNamePattern;
            }
            else
            {
                txtTilePattern.Text = "Please choose or enter a tile filename naming pattern";
                // As with the export location, the placeholder becomes the stored pattern if left
                // unchanged.
                def.TileFileNamePattern = txtTilePattern.Text;
            }
            UpdateTilePatternPreview();

            cboColorSpace.Items.Clear();
            // Lists the first 88 Colorspace values by index. The combo index is later cast
            // straight back to Colorspace.
            for (int index = 0; index < 88; index++)
            {
                var li = new ComboBoxItem();
                var space = (Colorspace)index;
                li.Content = space.ToString();
                cboColorSpace.Items.Add(li);
            }
            cboColorSpace.SelectedIndex = (int)def.Colorspace;

            chkPrimeCopy.IsChecked = def.IsPrimedCopy;
            chkOpenFolder.IsChecked = def.OpenResultsFolder;
            chkCopyTerrain.IsChecked = def.CopyTerrain;
            cboOutput.SelectedIndex = (int)def.OutputType;
        }

        /// <summary>
        /// Restores the shell's region preview, or clears it and rebuilds the active node in node
        /// mode. Then it saves everything, because closing is the only path that commits the
        /// control values for a plain close.
        /// </summary>
        private void BuildSettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (O.ActiveRegion != null && GenericProjectRenderer.Mode == RenderMode.Region)
            {
                O.Shell.UpdateRegionPreview(O.ActiveRegion);
            }
            else if (O.ActiveRegion != null && GenericProjectRenderer.Mode == RenderMode.Node)
            {
                GenericProjectRenderer.ClearRegionPreview();
                if (O.ActiveNode != null)
                    O.ActiveNode.MarkDirty(true);
            }
            SaveBuildDefinition();
            O.DataViewArea.ReloadBuildSettings();
        }

        /// <summary>
        /// Copies control state into def. This runs on close and before any profile save.
        /// </summary>
        private void SaveBuildDefinition()
        {
            def.PostBuildCommand = txtPostBuild.Text;
            def.OpenResultsFolder = WPF.IsChecked(chkOpenFolder);
            def.CopyTerrain = WPF.IsChecked(chkCopyTerrain);
            def.IsPrimedCopy = WPF.IsChecked(chkPrimeCopy);
            def.Colorspace = (Colorspace)cboColorSpace.SelectedIndex;

            // block base terrain build types for Region exports
            if (cboRegionSelector.SelectedIndex == 0)
            {
                if (cboOutput.SelectedIndex == 0)
                {
                    // In-memory builds are always BuildType.Terrain. Bucketed builds pick the
                    // embedded variant by output: single file gives TerrainFromEmbedded, tiled
                    // gives ObjectFromEmbedded.
                    def.BuildType = def.HybridSubdivision == HybridSubdivision.None ? BuildType.Terrain : BuildType.TerrainFromEmbedded;
                    def.OutputType = OutputType.Single;
                }
                else
                {
                    def.BuildType = def.HybridSubdivision == HybridSubdivision.None ? BuildType.Terrain : BuildType.ObjectFromEmbedded;
                    def.OutputType = OutputType.Tiled;
                }
            }
            else
            {
                // is a region export
                def.BuildType = BuildType.Regional;
                def.Region = (cboRegionSelector.SelectedItem as ComboBoxItem)?.Tag as Region;
                // A region export is forced to single output here, but OutputType is reassigned
                // from cboOutput a few lines below, and that later write is what remains.
                def.OutputType = OutputType.Single;
            }

            def.ChunkPadDigits = WPF.IsChecked(chkTilePadDigits);
            // The checkbox means one-based numbering, so the stored zero-based flag is its
            // inverse. An indeterminate (null) state counts as zero-based.
            def.ChunkZeroBasedIndex = chkTileZeroIndex.IsChecked == false;
            def.TileFlipY = WPF.IsChecked(chkTileFlipY);
            def.TileOrganization = (OrganizeFiles)cboTileOrganization.SelectedIndex;
            def.PreserveNodeCaches = WPF.IsChecked(chkTilePreserveCache);
            // The overlap in pixels equals the selected index, because the items are 0 through 4
            // in order.
            def.TileOverlap = cboOverlapingPixels.SelectedIndex;
            def.OutputType = (OutputType)cboOutput.SelectedIndex;
            def.TileRemovePrimaryPortName = WPF.IsChecked(chkRemovePrimaryPortName);
            // how many regions should we have?
            def.RegionSplits = def.Resolution / def.TileCount;

            // Applied last so the limited edition overrides anything chosen above.
            if (B.IsLimitedEdition)
            {
                def.HybridSubdivision = HybridSubdivision.None;
                def.BuildType = BuildType.Terrain;
                def.Region = null;
            }
            B.DisableGPUWhenExitingBuild = true;
        }

        private void TxtHeightOnTextChanged(object sender)
        {
            O.ActiveAsset.WorldHeight = txtHeight.Value;
            UpdateMetricsLabel();
            UpdateCurrentNodePreview();
        }

        /// <summary>
        /// Redraws the project view and rebuilds the active node so a world size change shows at
        /// once.
        /// </summary>
        private static void UpdateCurrentNodePreview()
        {
            GenericProjectRenderer.Refresh();
            if (O.ActiveNode != null)
                B.SafelyBuildNode(O.ActiveNode, true, false);
        }

        private void TxtWidthOnTextChanged(object sender)
        {
            O.ActiveAsset.WorldWidth = txtWidth.Value;
            UpdateMetricsLabel();
            UpdateCurrentNodePreview();
        }

        private void UpdateMetricsLabel()
        {
            // The first figure is metres per pixel across. For example, 8000 m over 4096 pixels
            // gives 1.95 m. The second figure divides height by width, so it is a ratio, not
            // metres.
            txtMetrics.Text = $"Pixel width: {(O.ActiveAsset.WorldWidth / GenericProjectRenderer.Resolution.X):N2}m | Pixel height: {(O.ActiveAsset.WorldHeight / O.ActiveAsset.WorldWidth):N2}";
        }

        private void TxtTilePattern_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateTilePatternPreview();
        }

        /// <summary>
        /// Previews the name of a sample tile at slot (3, 3) using the current options. With
        /// padding on, the digits are padded to 2. TileFileNamePattern is updated on every
        /// keystroke.
        /// </summary>
        private void UpdateTilePatternPreview()
        {
            def.TileFileNamePattern = txtTilePattern.Text;
            var screen = new System.Windows.Point(3, 3);
            var zb = WPF.IsChecked(chkTileZeroIndex);
            int padCount = (chkTilePadDigits.IsChecked == true) ? 2 : 1;
            string suffix = ExportAreaStats.GetTileNaming((int)screen.X, (int)screen.Y, def.TileFileNamePattern, zb, padCount, def.TileRemovePrimaryPortName, true);
            this.txtSuffixPreview.Text = $"{suffix}[.tif,.png]";
        }

        internal void LoadTilePatternPresets()
        {
            txtTilePattern.ContextMenu = null;
            var menu = new ContextMenu();
            var header = new MenuItem();
            header.Header = "Presets";
            header.IsEnabled = false;
            menu.Items.Add(header);
            var presets = new[]
            {
                "Tile_%XSLOT%x%YSLOT%_SRC_HMAP",
                "Tile_%XSLOT5%_%YSLOT5%_SRC_HMAP",
                "Tile_%XSLOT15%_%YSLOT15%_SRC_HMAP",
                "Tile_%XSLOT%x%YSLOT%_SRC_HMAP_8k",
                "Tile_%XSLOT%x%YSLOT%_SRC_HMAP_4k",
                "Tile_%XSLOT%x%YSLOT%_SRC_HMAP_2k",
                "Tile_%XSLOT%x%YSLOT%_SRC_HMAP_1k",
                "Tile_%X%_%YSLOT5%_SRC_HMAP",
                "Tile_%XSLOT5%_%Y%_SRC_HMAP",
                "_%YPREVSLOT15%_%XSLOT15%_SRC_HMAP",
                "_%XPREVSLOT15%_%Y%_SRC_HMAP",
                "_%XSLOT15%_%YPREVSLOT15%_SRC_HMAP",
                "_%Y%_%XPREVSLOT15%_SRC_HMAP",
                "%DIR%/Color-%XSLOT%-%YSLOT%",
                "%DIR%Color1Dataset/Color_%XSLOT%x%YSLOT%",
                "%GAEA%_(%XSLOT%x%YSLOT%)"
            };

            for (var index = 0; index < presets.Length; index++)
            {
                var item = presets[index];
                var mi = new MenuItem();
                mi.Header = item;
                mi.Click += MiAddTilePatternPreset_Click;
                menu.Items.Add(mi);
            }
            txtTilePattern.ContextMenu = menu;
        }
        
        private void MiAddTilePatternPreset_Click(object sender, RoutedEventArgs e)
        {
            var s = (sender as MenuItem)?.Header.ToString();
            if (s != null)
            {
                txtTilePattern.Text = s;
                def.TileFileNamePattern = s;
            }
        }

        private void BtnTilePattern_OnClick(object sender, RoutedEventArgs e)
        {
            if (txtTilePattern.ContextMenu != null)
                txtTilePattern.ContextMenu.IsOpen = true;
        }

        private void TxtLocation_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLocationPreview();
        }

        /// <summary>
        /// The location is written into def before validation, so invalid text is still stored. The
        /// checks only change the preview message.
        /// </summary>
        private void UpdateLocationPreview()
        {
            def.ExportLocation = txtLocation.Text;

            // TextChanged can fire while the XAML is still loading, before txtPathPreview exists.
            if (txtPathPreview == null) return;
            var path = ExportAreaStats.GetFullPath();
            this.txtPathPreview.Text = path;

            if (System.IO.Path.IsPathRooted(path))
            {
                // More than one '%' in a rooted path means a token was left in the folder part.
                if (path.Count(x => x == '%') > 1)
                {
                    this.txtPathPreview.Text = "Invalid folder path.  Tiled file names and Image file refresh tokens should be contained in the filename field, not the export location.";
                }
            }
            else
            {
                this.txtPathPreview.Text = "Invalid folder path.  Tiled file names and Image file refresh tokens should be contained in the filename field, not the export location.";
            }

            // This is a plain substring match, so it only catches that exact casing and drive
            // letter.
            if (path.Contains(@"C:\Program Files\"))
            {
                this.txtPathPreview.Text = @"Invalid path.  Windows prevents writing to C:\Program Files";
            }
        }

        internal void LoadLocationPresets()
        {
            txtLocation.ContextMenu = null;
            var menu = new ContextMenu();
            var header = new MenuItem();
            header.Header = "Presets";
            header.IsEnabled = false;
            menu.Items.Add(header);
            var presets = new[]
            {
                @"%DIR%Height1DDataset",
                @"%DIR%:\Export\HM\%TILEDROOT%\terrain_%UNIQUE2%_hm_Level01_%XSLOT%-%YSLOT%_16b_TopLeft",
                @"%DIR%Color1Dataset/MappingType01/Color_%XSLOT%x%YSLOT%"
            };

            foreach (var item in presets)
            {
                var mi = new MenuItem();
                mi.Header = item;
                mi.Click += MiAddPreset_Click;
                menu.Items.Add(mi);
            }
            txtLocation.ContextMenu = menu;
        }

        private void MiAddPreset_Click(object sender, RoutedEventArgs e)
        {
            var s = (sender as MenuItem)?.Header.ToString();
            if (s != null)
            {
                txtLocation.Text = s;
                def.ExportLocation = s;
            }
        }

        private void BtnLocation_OnClick(object sender, RoutedEventArgs e)
        {
            if (txtLocation.ContextMenu != null)
                txtLocation.ContextMenu.IsOpen = true;
        }

        private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            string initial = null;
            if (!string.IsNullOrWhiteSpace(txtLocation.Text))
            {
                if (Directory.Exists(txtLocation.Text))
                {
                    initial = txtLocation.Text;
                }
            }
            var dlg = new Microsoft.Win32.OpenFolderDialog();
            dlg.DefaultDirectory = initial;
            dlg.InitialDirectory = initial;
            dlg.Title = "Choose export folder";
            // A location that does not exist is dropped so the dialog opens at its own default.
            if (!Directory.Exists(dlg.InitialDirectory))
            {
                dlg.InitialDirectory = null;
            }

            var result = dlg.ShowDialog();
            if (result == false)
                return;
            
            if (dlg.FolderName != null)
            {
                txtLocation.Text = dlg.FolderName;
                def.ExportLocation = dlg.FolderName;
            }
        }

        private void Regions_RegionUpdated(Region region)
        {
            if (O.ActiveRegion == region)
                O.Shell.UpdateRegionPreview(region);
        }

        /// <summary>
        /// Syncs the region menu header and enabled state in this dialog, the data view and the
        /// shell, so all three show the same active region.
        /// </summary>
        private void Regions_RegionSourceUpdated()
        {
            LoadProjectArea();
            O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
            O.Shell.RegionPreviewMenuVisibility();
            if (O.ActiveRegion != null)
            {
                regions.LivePreview = true;
                var r = O.ActiveRegion as Region;
                miBuildSettingsRegionsMenu.Header = O.DataViewArea.miDataViewRegionsPreview.Header =
                    O.Shell.miRegionsPreview.Header = r?.DisplayName ?? "";
                this.miBuildSettingsRegionsMenu.IsEnabled = O.DataViewArea.miDataViewRegionsPreview.IsEnabled =
                    O.Shell.miRegionsPreview.IsEnabled = true;
            }
            else
            {
                regions.LivePreview = false;
                miBuildSettingsRegionsMenu.Header = O.DataViewArea.miDataViewRegionsPreview.Header =
                    O.Shell.miRegionsPreview.Header = "(Select a region)";
                this.miBuildSettingsRegionsMenu.IsEnabled = O.DataViewArea.miDataViewRegionsPreview.IsEnabled =
                    O.Shell.miRegionsPreview.IsEnabled = false;
            }
        }

        //Add combo box properties
        private void GenerateComboItems()
        {
            var maxres = O.Shell.GetMaxUsableHeightmap();
            int res;
            if (def.Region is Region region2)
            {
                res = region2.BuildResolution;
            }
            else
            {
                // A region build shows the region's build resolution. Otherwise the resolution is
                // clamped to the usable maximum, and if the clamped value is not a listed item, no
                // item is selected.
                res = Math.Min(maxres, def.Resolution);
            }

            for(int i = 0; i < cboResolution.Items.Count; ++i) // disable resolutions above the usable maximum
            {
                var li = cboResolution.Items[i] as ComboBoxItem;
                var presetRes = li.Tag.ToString().GetInt();

                if (presetRes > maxres)
                    li.IsEnabled = false;
                if (presetRes == res)
                    cboResolution.SelectedIndex = i;
            }

            foreach (ComboBoxItem item in cboBlend.Items)
            {
                double val;
                if (double.TryParse(item.Tag.ToString(), out val))
                {
                    // Exact float comparison works because both sides are parsed from the same
                    // small set of literal tags.
                    if (val == def.Elevation)
                    {
                        cboBlend.SelectedItem = item;
                        break;
                    }
                }
            }

            // The handler is detached while the list is rebuilt so clearing and reselecting do not
            // apply a region. It is not reattached here.
            cboRegionSelector.SelectionChanged -= cboRegionSelector_SelectionChanged;
            
            cboRegionSelector.Items.Clear();
            ComboBoxItem li2 = new ComboBoxItem();
            li2.Content = "No Region - Based on build settings";
            cboRegionSelector.Items.Add(li2);
                       
            if (!B.IsLimitedEdition && O.ActiveAsset.Regions != null)
            {
                cboRegionSelector.SelectionChanged -= cboRegionSelector_SelectionChanged;
                foreach (Region r in O.ActiveAsset.Regions)
                {
                    var li = new ComboBoxItem();
                    li.Content = r.Name;
                    li.Tag = r;
                    cboRegionSelector.Items.Add(li);
                    if (def.Region != null)
                    {
                        if (r.Name == def.Region.Name)
                            cboRegionSelector.SelectedItem = li;
                    }
                }
            }
            // ensure the select is always a valid enum
            if (def.Region == null || cboRegionSelector.SelectedIndex == -1)
                cboRegionSelector.SelectedIndex = 0;
        }

        private void cboRegionSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyRegionSelection();
        }

        /// <summary>
        /// Index 0 restores the base terrain resolution and shows the bucket and output rows. A
        /// region hides them, because a region export is single file with no buckets.
        /// </summary>
        private void ApplyRegionSelection()
        {
            if (cboRegionSelector.SelectedIndex == 0)
            {
                def.Region = null;
                IsRegionSelected = false;
                // restore base terrain properties
                cboResolution.SelectedIndex =
                    B.GetIndexFromFullResolutionSet(def.Resolution);
                grdHybrid.Visibility = Visibility.Visible;
                grdOutput.Visibility = Visibility.Visible;
            }
            else
            {
                def.Region = (cboRegionSelector.SelectedItem as ComboBoxItem)?.Tag as Region;
                IsRegionSelected = true;
                cboResolution.SelectedIndex =
                    B.GetIndexFromResolution(def.Region.Resolution);
                grdHybrid.Visibility = Visibility.Collapsed;
                grdOutput.Visibility = Visibility.Collapsed;
            }
            TileControlsVisibility();
            UpdateTileLabels();
            CheckRegionSelectBuildDefWarning();
        }

        private void chkTilePadDigit_Click(object sender, RoutedEventArgs e)
        {
            UpdateTilePatternPreview();
        }

        private void chkTileZeroIndex_Click(object sender, RoutedEventArgs e)
        {
            UpdateTilePatternPreview();
        }

        private void CboBlend_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var li = cboBlend.SelectedItem as ComboBoxItem;

            if (li != null)
            {
                float val;
                if (float.TryParse(li.Tag.ToString(), out val))
                {
                    def.Elevation = val;
                }
            }
        }

        private void CboOutputOnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TileControlsVisibility();
            def.OutputType = (OutputType)cboOutput.SelectedIndex;
            regions.CalculateStats();
            // update chunk count
            UpdateTileLabels();
        }

        /// <summary>
        /// Tile controls show only for a non-region build with Tiled output (index 1). Edge blend
        /// also needs buckets.
        /// </summary>
        private void TileControlsVisibility()
        {
            bool isVisible;
            if (this.cboRegionSelector.SelectedIndex == 0)
                isVisible = cboOutput.SelectedIndex == 1;
            else
                isVisible = false;

            this.cboTile.Visibility = WPF.ToVisibility(isVisible);
            this.cboBlend.Visibility = WPF.ToVisibility(isVisible && cboBucket.SelectedIndex != 0);


            this.tabTiles.IsEnabled = isVisible;
        }

        private void lstOverWrite_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The overwrite mode equals the list index, so the item order must match
            // OverwriteMode.
            def.OverwriteFiles = (OverwriteMode) lstOverwriteMode.SelectedIndex;
        }

        /// <summary>
        /// resChanged stays true during the whole update so BucketChanged, called through
        /// GenerateBuckets, keeps the grid count captured here.
        /// </summary>
        private void cboResolution_OnSelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            resChanged = true;
            // With a region selected, only the region's resolution changes and def.Resolution is
            // left as it was.
            if (def.Region is Region region)
            {
                region.Resolution = GetInt(cboResolution);
                regions.UpdateRegions();
                regions.UpdateRegionLabel(region);
            }
            else
            {
                originalGridCount = def.Resolution / regions.ProportionateRegionsGridUnit;
                def.Resolution = GetInt(cboResolution);
            }

            // Buckets are rebuilt first because tiles, labels and warnings all read from the
            // bucket selection.
            GenerateBuckets();
            UpdateMetricsLabel();
            UpdateTileLabels();
            TileControlsVisibility();
            CheckResolutionWarning();
            CheckRegionWarning();
            CheckRegionSelectBuildDefWarning();
            resChanged = false;
        }

        private void CheckResolutionWarning()
        {
            // The warning appears only for an exact 16384 build held in memory.
            txt16K.Visibility = (def.Resolution == 16384 && def.HybridSubdivision == HybridSubdivision.None)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        
        private void cboBucket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BucketChanged();
            CheckResolutionWarning();
        }

        private void cboTile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TileChanged();
            CheckResolutionWarning();
        }

        private void BtnBuild_OnClick(object sender, RoutedEventArgs e)
        {
            // The dialog is closed before building so its Closing handler saves def first.
            this.Close();
            B.VerifyAndBuild();
        }
        
        private void ExportArea_Loaded(object sender, RoutedEventArgs e)
        {
            ExportArea.RecreateExportView();
        }

        private void BtnCLI_OnClick(object sender, RoutedEventArgs e)
        {
            O.Shell.ShowCommandLine(this);
        }

        internal void ChangeTab(int index)
        {
            tabs.SelectedIndex = index;
        }

        internal void SelectRegionsTab()
        {
            // Tab index 7 is the Regions tab in the XAML order. Inserting a tab before it shifts
            // this number.
            this.ChangeTab(7);
            O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
            if (O.ActiveRegion != null)
            {
                miBuildSettingsRegionsMenu.Header = (O.ActiveRegion as Region)?.DisplayName;
                miBuildSettingsRegionsMenu.IsEnabled = true;
            }
            else
            {
                miBuildSettingsRegionsMenu.Header = "(Select a region)";
                miBuildSettingsRegionsMenu.IsEnabled = false;
            }
            regions.UpdateRegions();
        }
        
        private void MiBuildSettingsRegionsMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            O.Shell.PopulateRegionsMenu(mi, false);
        }

        private void CheckRegionWarning()
        {
            this.txtRegionWarning.Visibility =
                def.Resolution <= 2048 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void  CheckRegionSelectBuildDefWarning()
        {
            if (cboRegionSelector.SelectedIndex != 0 && def.Resolution <= 2048)
            {
                txtRegionWarningBuildRes.Visibility = Visibility.Visible;
            }
            else
                txtRegionWarningBuildRes.Visibility = Visibility.Collapsed;
        }
    }
}
