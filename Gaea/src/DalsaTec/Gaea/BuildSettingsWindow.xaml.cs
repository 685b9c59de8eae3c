/*
 * Runs a WPF build-settings window that edits the shared build definition reached through
 * EngineFacade.BuildDefinition. Controls are filled from it on load, many handlers write single
 * values back as the user changes them, and SaveBuildDefinition writes the remaining checkbox and
 * dropdown states when the window closes or a profile is saved. Resolution, bucket and tile
 * choices cascade: a resolution change rebuilds the bucket list, a bucket change rebuilds the tile
 * list, and each step refreshes the metric and count labels. Named profiles are clones of the
 * definition kept in the current terrain's BuildProfiles dictionary. Region selection ties the
 * window to the shell's region menu and preview, with a subscription made on load and removed when
 * the window closes.
 */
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
using DalsaTec.Gaea.Engine;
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
        /// <summary>
        /// Set to true by ApplyRegionSelection when the region selector points at a region, and to
        /// false when it returns to the base-terrain entry at index 0.
        /// </summary>
        bool IsRegionSelected = false;
        /// <summary>
        /// Grid count taken as def.Sizing.Resolution divided by
        /// regions.ProportionateRegionsGridUnit. For example, a resolution of 4096 with a unit of
        /// 512 gives 8. It is captured from the resolution in force before a change.
        /// </summary>
        private int originalGridCount;
        /// <summary>
        /// True only while cboResolution_OnSelectionChanged runs. Any BucketChanged call triggered
        /// from inside it then keeps the grid count recorded from the old resolution instead of
        /// recomputing it from the new one.
        /// </summary>
        private bool resChanged = false;

        /// <summary>
        /// Every read and write here goes to whatever EngineFacade.BuildDefinition is at that moment, so after
        /// a profile load replaces it, later edits land on the loaded copy.
        /// </summary>
        private static BuildDefinition def => EngineFacade.BuildDefinition;

        /// <summary>
        /// Rebuilds the four bucket items for the selected resolution and brings them in line with
        /// def.Mode.HybridSubdivision. Each tag is a bucket edge length: the first item (in memory)
        /// carries the full resolution, the others 1024, 2048 and 4096. Item positions are tied to
        /// the enum: the switch below maps None, Faster, Balanced and Slower to indexes 0 to 3, and
        /// BucketChanged casts the index straight back to the enum.
        /// </summary>
        private void GenerateBuckets()
        {
            cboBucket.Items.Clear();
            // GetInt needs a selected resolution item and throws if none is selected.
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
            // Worked enable rules. At 8192 all four items are enabled. At 4096 the in-memory, 1024
            // and 2048 items are enabled, but 4096 is not, because the resolution must be strictly
            // greater. At 1024 only the in-memory item is enabled. At 32768 the in-memory item is
            // disabled because it exceeds 16384.
            foreach(ListBoxItem item in cboBucket.Items)
            {
                var tag = (int)item.Tag;
                bool isEnabled;
                // The Content check keeps the other items out of this branch when the resolution
                // itself equals 1024, 2048 or 4096, since their tags then also equal the
                // resolution.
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
            if ((def.Mode.HybridSubdivision == HybridSubdivision.Slower && resolution < 4096) || (def.Mode.HybridSubdivision == HybridSubdivision.Balanced && resolution < 2048) || (def.Mode.HybridSubdivision == HybridSubdivision.Faster && resolution < 1024))
            {
                // The minimums tested here are inclusive (4096 still keeps Slower), while the
                // enable rules above are strict, so a kept selection can still land on a disabled
                // item. The step after the switch handles that case.
                def.Mode.HybridSubdivision = HybridSubdivision.None;
            }

            // Puts the stored subdivision onto the list position that matches it, using the same
            // order as the items built above.
            switch (def.Mode.HybridSubdivision)
            {
                case HybridSubdivision.None:
                    cboBucket.SelectedIndex = 0;
                    break;
                case HybridSubdivision.Faster:
                    cboBucket.SelectedIndex = 1;
                    break;
                case HybridSubdivision.Balanced:
                    cboBucket.SelectedIndex = 2;
                    break;
                case HybridSubdivision.Slower:
                    cboBucket.SelectedIndex = 3;
                    break;
                default:
                    cboBucket.SelectedIndex = cboBucket.SelectedIndex;
                    break;
            }

            // no null selections on buckets
            if (cboBucket.SelectedItem == null)
                cboBucket.SelectedIndex = 0;
            // Community edition is forced to the in-memory item and returns before the
            // disabled-item check. def.Mode.HybridSubdivision is not changed here.
            if (LicenseInfo.IsCommunityEdition)
            {
                cboBucket.SelectedIndex = 0;
                return;
            }
            var selectedBucket = cboBucket.SelectedItem as ListBoxItem;
            // When the chosen item is disabled, the selection moves one position forward. The new
            // index is then cast straight to HybridSubdivision, which relies on the enum order
            // matching the item order.
            if (selectedBucket != null && selectedBucket.IsEnabled == false)
            {
                cboBucket.SelectedIndex = cboBucket.SelectedIndex + 1; // pick the next bucket
                def.Mode.HybridSubdivision = (HybridSubdivision)cboBucket.SelectedIndex;
            }
        }

        /// <summary>
        /// Fills the tile-size list by halving a start size for as long as it is above 512, so 512
        /// itself is never offered. For example, at resolution 8192 with the in-memory bucket (tag
        /// 8192) the start halves to 4096, giving 4096, 2048 and 1024. With a 2048 bucket the list
        /// is 2048 and 1024. A start of 1024 or less leaves the list empty.
        /// </summary>
        private void GenerateTiles()
        {
            cboTile.Items.Clear();
            var res = GetLInt(cboBucket);

            // The first item's tag is compared with def.Sizing.Resolution, not with the combo value. For
            // a region build the two can differ, and then no halving happens.
            if (res == def.Sizing.Resolution)
                res = res / 2;

            while (res > 512)
            {
                var li = new ComboBoxItem();
                li.Content = $"{res} x {res}";
                li.Tag = res;
                cboTile.Items.Add(li);
                res = res / 2;
            }

            // Restores the saved tile size by matching each item's numeric tag. The loop stops at
            // the first match.
            foreach (ComboBoxItem cboItem in cboTile.Items)
            {
                var tag = def.Tiles.Resolution;
                var itemTag = cboItem.Tag.ToString();
                if (itemTag == null)
                    itemTag = string.Empty;
                // Tiles.Resolution holds a tile edge length in pixels, not a count of tiles. Matching on
                // it restores the saved tile size.
                if (tag == int.Parse(itemTag))
				{
					cboItem.IsSelected = true;
					break;
				}   
			}
                
            // Falls back to the first size when nothing matched.
            if (cboTile.SelectedItem == null)
                cboTile.SelectedIndex = 0;
        }

        /// <summary>
        /// Only base-terrain builds (region selector index 0) get counts; a region selection blanks
        /// both labels. Buckets per side and tiles per side are resolution divided by edge length.
        /// Example: 8192 with 2048 buckets gives 4 per side, shown as 16 buckets. 8192 with 1024
        /// tiles in tiled output (index 1) gives "8 x 8 tiles for 64 files." A per-side count of 1,
        /// such as the in-memory bucket, leaves the label blank.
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
        /// Parses the selected ComboBoxItem's Tag as an int. It throws when nothing is selected,
        /// when the item is not a ComboBoxItem, or when the tag is not numeric.
        /// </summary>
        private static int GetInt(DropdownX d)
        {
            var resStr = (d.SelectedItem as ComboBoxItem).Tag.ToString();
            return int.Parse(resStr);
        }

        /// <summary>
        /// Same as GetInt, for ListBox-based lists such as cboBucket, whose items are ListBoxItem.
        /// </summary>
        private static int GetLInt(ListBox d)
        {
            var resStr = (d.SelectedItem as ListBoxItem).Tag.ToString();
            return int.Parse(resStr);
        }

        /// <summary>
        /// Stores the bucket edge length and the bucket index (as HybridSubdivision), then rebuilds
        /// the tile list, because tile sizes are derived from the bucket. The metric and count
        /// labels are refreshed afterwards.
        /// </summary>
        private void BucketChanged()
        {
            // Returns before the window is initialized, or while the bucket list has no selection,
            // for example while it is being cleared and refilled.
            if (IsInitialized == false || (cboBucket?.SelectedItem == null)) return;
            if (resChanged == false)
                originalGridCount = def.Sizing.Resolution / regions.ProportionateRegionsGridUnit;
            def.Sizing.BucketResolution = GetLInt(cboBucket);
            def.Mode.HybridSubdivision = (HybridSubdivision)cboBucket.SelectedIndex;
            GenerateTiles();
            UpdateMetricsLabel();
            UpdateTileLabels();

            // The edge-blend dropdown is shown only for tiled output (index 1) with a bucket other
            // than the in-memory one. This is the blend rule of TileControlsVisibility without its
            // region check.
            cboBlend.Visibility = WPF.ToVisibility(cboOutput.SelectedIndex != 1 ? false : cboBucket.SelectedIndex != 0);
        }

        private void TileChanged()
        {
            // Returns before initialization, or while the tile list has no selection, as happens
            // when it is empty or being rebuilt.
            if (IsInitialized == false || (cboTile?.SelectedItem == null)) return;
            // Splits per side equal resolution divided by tile size. For example, 8192 / 2048
            // gives 4, which is 16 tiles. A Tiles.Resolution of zero would throw here.
            def.Tiles.Resolution = GetInt(cboTile);
            // how many regions should we have?
            def.Tiles.CountPerAxis = def.Sizing.Resolution / def.Tiles.Resolution;
            UpdateMetricsLabel();
            UpdateTileLabels();
        }
        #region Profiles
        /// <summary>
        /// Lists each profile by its dictionary key. Nothing is listed when the terrain has no
        /// profile dictionary yet.
        /// </summary>
        private void ReloadProfiles()
        {
            lstProfiles.Items.Clear();
            if (EngineFacade.Project.CurrentTerrain.BuildProfiles != null)
            {
                foreach (var buildDefinition in EngineFacade.Project.CurrentTerrain.BuildProfiles)
                {
                    var li = new ListBoxItem();
                    li.Content = buildDefinition.Key;
                    lstProfiles.Items.Add(li);
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the item has no content. The Load, Save and
        /// Delete buttons, which use the name as a dictionary key, are enabled only while a
        /// selection exists (see lstProfiles_SelectionChanged).
        /// </summary>
        private string GetSelectedProfile()
        {
            if (!(lstProfiles.SelectedItem is ListBoxItem li))
                return null;
            var selectedItem = li.Content;
            if (selectedItem == null)
                return null;
            return selectedItem.ToString();
        }

        /// <summary>
        /// Shows a modal InputBox owned by this window, prefilled with the given name. On OK the
        /// text is read back from Application.Current.Properties under "InputBoxResult". A dialog
        /// result of false or null returns null.
        /// </summary>
        private string RequestProfileName(string existing = "")
        {
            var box = new InputBox("Enter profile name", existing);
            box.Owner = this;
            var useResult = box.ShowDialog();
            if (useResult == true)
                return Application.Current.Properties["InputBoxResult"].ToString();
            return null;
        }

        /// <summary>
        /// Prefills the dialog with the selected profile's name. Cancelling stops here, and
        /// answering No to the overwrite prompt keeps the existing profile.
        /// </summary>
        private void btnProfileSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var name = RequestProfileName(GetSelectedProfile());
            if (name == null) return;

            // ensure there is a profile collection
            if (EngineFacade.Project.CurrentTerrain.BuildProfiles == null)
                EngineFacade.Project.CurrentTerrain.BuildProfiles = new Dictionary<string, BuildDefinition>();

            if (EngineFacade.Project.CurrentTerrain.BuildProfiles.ContainsKey(name))
            {
                var answer = MboxService.MBox(this, "Profile Exists", string.Format("A profile named '{0}' already exists, overwrite?", name), MessageBoxButton.YesNo, QTaskDialogIcon.Warning, "", QTaskDialogIcon.Warning);
                if (answer.Result == QTaskDialogButtonResult.No)
                {
                    return;
                }
            }
            // Controls are saved into def first, so the stored profile reflects what is on screen.
            // The dictionary then holds the clone, not def itself.
            SaveBuildDefinition();
            EngineFacade.Project.CurrentTerrain.BuildProfiles[name] = (BuildDefinition)def.CloneObjectThroughJson();
            ReloadProfiles();

        }

        /// <summary>
        /// The profile's clone becomes the terrain's build definition. If it carries a region, the
        /// live terrain region with the same name takes the profile's region size.
        /// ReloadBuildDefinition then refills every control from the loaded values.
        /// </summary>
        private void btnProfileLoad_Click(object sender, RoutedEventArgs e)
        {
            EngineFacade.Project.CurrentTerrain.BuildDefinition = (BuildDefinition)EngineFacade.Project.CurrentTerrain.BuildProfiles[GetSelectedProfile()].CloneObjectThroughJson();
            def.Scope.Portion = EngineFacade.Project.CurrentTerrain.BuildDefinition.Scope.Portion;
            if (def.Scope.Portion != null)
            {
                var region = EngineFacade.Terrain.Regions.FirstOrDefault(x => x.Name == def.Scope.Portion.Name);
                if (region != null)
                {
                    region.Size = ((Region)def.Scope.Portion).Size;
                }
            }
            ReloadBuildDefinition();
        }

        /// <summary>
        /// Overwrites the selected profile with the current settings without asking, then refreshes
        /// the summary text.
        /// </summary>
        private void btnProfileSave_Click(object sender, RoutedEventArgs e)
        {
            var name = GetSelectedProfile();
            SaveBuildDefinition();
            EngineFacade.Project.CurrentTerrain.BuildProfiles[name] = (BuildDefinition)def.CloneObjectThroughJson();
            ShowProfile();
        }

        /// <summary>
        /// Asks before deleting. Removing a name that is not in the dictionary has no effect.
        /// </summary>
        private void btnProfileDelete_Click(object sender, RoutedEventArgs e)
        {
            var name = GetSelectedProfile();
            var answer = MboxService.MBox(this, "Delete Profile", string.Format("Do you want to delete profile '{0}'?", name), MessageBoxButton.YesNo, QTaskDialogIcon.Warning, "", QTaskDialogIcon.Warning);
            if (answer.Result == QTaskDialogButtonResult.No)
            {
                return;
            }
            EngineFacade.Project.CurrentTerrain.BuildProfiles.Remove(name);
            ReloadProfiles();
        }

        /// <summary>
        /// The three profile buttons follow whether any profile is selected. With no selection the
        /// summary text is cleared.
        /// </summary>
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
        /// Builds a read-only text summary of the selected profile, one setting per line.
        /// Tile-specific lines appear only for tiled output.
        /// </summary>
        private void ShowProfile()
        {
            var bd = EngineFacade.Project.CurrentTerrain.BuildProfiles[GetSelectedProfile()];
            var sb = new StringBuilder();
            // figure out resolution
            int resSize = bd.Mode.Type == BuildType.Region
                ? ((Region)bd.Scope.Portion).Size
                : bd.Sizing.Resolution;
            sb.AppendLine($"Resolution: {resSize}");

            switch (bd.Mode.Type)
            {
                case BuildType.Standard:
                    sb.AppendLine("Build type: Terrain");
                    break;
                case BuildType.Hybrid:
                    sb.AppendLine("Build type: One file per object");
                    break;
                case BuildType.Tiled:
                    sb.AppendLine("Build type: One file per grid cell");
                    break;
                case BuildType.Region:
                    sb.AppendLine("Build type: One file per Region");
                    sb.AppendLine($"{bd.Scope.Portion.Name}");
                    break;
            }

            // Any value other than None, Faster or Balanced is shown as 19 buckets.
            var method = bd.Mode.HybridSubdivision == HybridSubdivision.None ? "In Memory" : bd.Mode.HybridSubdivision == HybridSubdivision.Faster ? "Hybrid - 2 buckets" : bd.Mode.HybridSubdivision == HybridSubdivision.Balanced ? "Hybrid - 5 buckets" : "Hybrid - 19 buckets";
            sb.AppendLine($"Build method: {method}");

            sb.AppendLine($"Output type: {bd.Output.Type}");
            sb.AppendLine("");
            if (bd.Output.Type == OutputType.Tiled)
            {
                sb.AppendLine($"Tile size: {bd.Tiles.Resolution}");
                sb.AppendLine($"Edge blend: {bd.Sizing.EdgeBlending}");
                sb.AppendLine($"Tile count: {bd.Tiles.CountPerAxis} ({bd.Tiles.CountPerAxis * bd.Tiles.CountPerAxis} tiles)");
                sb.AppendLine($"Overlap pixels: {bd.Tiles.OverlappingPixels}");
                sb.AppendLine($"Pad digits: {bd.Tiles.Naming.PadDigits}");
                // The line is labelled "one based" but prints Tiles.Naming.ZeroIndex directly. That
                // field is stored as the inverse of the "One based" checkbox (see
                // SaveBuildDefinition).
                sb.AppendLine($"One based slot numbering: {bd.Tiles.Naming.ZeroIndex}");
                sb.AppendLine($"Invert output Y direction: {bd.Tiles.FlipY}");
                sb.AppendLine($"Tile filename naming pattern: {bd.Tiles.Naming.Pattern}");
                sb.AppendLine("");
            }

            sb.AppendLine($"File organization: {bd.Output.OrganizeFiles}");            
            sb.AppendLine($"Save node caches: {bd.Runtime.PreserveTiledCache}");            
            sb.AppendLine($"Delete descriptivechunky prefix: {bd.Output.RemovePrimaryPortName}");            
            sb.AppendLine($"Prime copy: {bd.Output.MaintainPrimeFolder}");
            sb.AppendLine($"Open results folder: {bd.Runtime.OpenFolder}");
            sb.AppendLine($"Copy terrain export asset: {bd.Runtime.CopyTerrain}");                        
            if (!string.IsNullOrWhiteSpace(bd.Runtime.PostBuildScript))
                sb.AppendLine($"Post build command: {bd.Runtime.PostBuildScript}");            
            sb.AppendLine($"Export location: {bd.Output.Destination}");            
            sb.AppendLine($"Overwrite mode: {bd.Output.OverwriteMode}");
            txtBuildProfile.Text = sb.ToString();
        }
        #endregion

        /// <summary>
        /// The dark theme is applied before InitializeComponent. UI scale factors are copied from
        /// O.Shell.UIScale.
        /// </summary>
        public BuildSettingsWindow()
        {
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark, null);
            InitializeComponent();
            UIScaler.ScaleX = O.Shell.UIScale;
            UIScaler.ScaleY = O.Shell.UIScale;
            this.Loaded += BuildSettingsWindow_Loaded;
            this.Closing += BuildSettingsWindow_Closing;
            // Detaches the shell's region-selection handler once the window closes, so the shell
            // stops calling into a closed window.
            this.Closed += (s, args) => O.Shell.RegionSelectionChanged -= Shell_RegionSelectionChanged;
        }

        /// <summary>
        /// The shell handler is removed before it is added, so a second Loaded event does not
        /// subscribe it twice. The text and value handlers are attached only after
        /// ReloadBuildDefinition has filled the controls. Without that order, filling width and
        /// height would already reset all nodes and rebuild the preview.
        /// </summary>
        private void BuildSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            tabRegions.IsEnabled = Features.Regions;
            regions.RegionUpdated += Regions_RegionUpdated;
            regions.RegionSourceUpdated += Regions_RegionSourceUpdated;
            O.Shell.RegionSelectionChanged -= Shell_RegionSelectionChanged;
            O.Shell.RegionSelectionChanged += Shell_RegionSelectionChanged;
            txtTokens.Text = O.BuildArea?.txtTokens.Text;
            ReloadProfiles();
            ReloadBuildDefinition();
            txtLocation.TextChanged += TxtLocation_TextChanged;
            txtTilePattern.TextChanged += TxtTilePattern_TextChanged;
            txtWidth.ValueChanged += TxtWidthOnTextChanged;
            txtHeight.ValueChanged += TxtHeightOnTextChanged;
            tabs.SelectionChanged += Tabs_SelectionChanged;
        }

        /// <summary>
        /// Refreshes the region list and ties live preview and the menu header to the newly
        /// selected region. A null region shows the placeholder and disables the menu.
        /// </summary>
        private void Shell_RegionSelectionChanged(Region region)
        {
            regions.UpdateRegions();
            if (region != null)
            {
                regions.LivePreview = true;
                miBuildSettingsRegionsMenu.Header = region.Name ?? string.Empty;
                miBuildSettingsRegionsMenu.IsEnabled = true;
            }
            else
            {
                regions.LivePreview = false;
                miBuildSettingsRegionsMenu.Header = "(Select a region)";
                miBuildSettingsRegionsMenu.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs for every selection change this handler receives while the Regions tab is enabled,
        /// whichever tab is active. It refreshes regions, repopulates the menu and syncs the menu
        /// with Terrain.Region.
        /// </summary>
        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tabRegions.IsEnabled)
            {
                regions.ShowRefImage = true;
                regions.UpdateRegions();
                O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
                if (Terrain.Region != null)
                {
                    miBuildSettingsRegionsMenu.Header = (Terrain.Region as Region)?.Name;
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
        /// Refills every control from def. Several steps write back into def: an empty destination
        /// or tile pattern is replaced by prompt text, and that text is stored as the value.
        /// </summary>
        private void ReloadBuildDefinition()
        {
            // Dropdowns are rebuilt first, so resolution, blend and region are selected before the
            // text fields are set.
            GenerateComboItems();
            txtPostBuild.Text = def.Runtime.PostBuildScript;
            txtHeight.Value = (int)EngineFacade.Terrain.Height;
            txtWidth.Value = (int)EngineFacade.Terrain.Width;
            UpdateMetricsLabel();

            LoadLocationPresets();
            LoadTilePatternPresets();
            if (!string.IsNullOrWhiteSpace(def.Output.Destination))
            {
                txtLocation.Text = def.Output.Destination;
            }
            else
            {
                txtLocation.Text = "Please choose or enter an export location";
                def.Output.Destination = txtLocation.Text;
            }
            UpdateLocationPreview();
            // Renderers that cannot reach 8192 lose the tiled output option, and single output is
            // selected.
            if (EngineFacade.GetMaxRenderableResolution() < 8192)
            {
                liTiled.IsEnabled = false;
                liSingle.IsSelected = true;
            }

            if (LicenseInfo.IsCommunityEdition)
                cboBucket.SelectedIndex = 0;
            
            if (!string.IsNullOrWhiteSpace(def.Tiles.Naming.Pattern))
            {
                txtTilePattern.Text = def.Tiles.Naming.Pattern;
            }
            else
            {
                txtTilePattern.Text = "Please choose or enter a tile filename naming pattern";
                def.Tiles.Naming.Pattern = txtTilePattern.Text;
            }
            UpdateTilePatternPreview();

            cboColorSpace.Items.Clear();
            // Creates one item per enum value from 0 to 87, named by its ToString. The saved color
            // space is restored by index, so the enum's numeric values must match the item
            // positions.
            for (int index = 0; index < 88; index++)
            {
                var li = new ComboBoxItem();
                var space = (Colorspace)index;
                li.Content = space.ToString();
                cboColorSpace.Items.Add(li);
            }
            cboColorSpace.SelectedIndex = (int)def.Output.ColorSpace;

            chkPrimeCopy.IsChecked = def.Output.MaintainPrimeFolder;
            chkOpenFolder.IsChecked = def.Runtime.OpenFolder;
            chkCopyTerrain.IsChecked = def.Runtime.CopyTerrain;
            // Output type is restored last, by index: 0 is single, 1 is tiled.
            cboOutput.SelectedIndex = (int)def.Output.Type;
        }

        /// <summary>
        /// Restores the shell's preview for the current portion: the region preview for region
        /// scope, or the standard preview plus an active-node rebuild for standard scope. Nothing
        /// is restored when no region exists. Settings are then saved and the build area reloaded
        /// on every close, including the one started by the Build button.
        /// </summary>
        private void BuildSettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Terrain.Region != null && Terrain.CurrentPortion == CurrentPortion.Region)
            {
                O.Shell.UpdateRegionPreview(Terrain.Region);
            }
            else if (Terrain.Region != null && Terrain.CurrentPortion == CurrentPortion.Standard)
            {
                O.Shell.StandardPreview();
                if (O.ActiveNode != null)
                    O.ActiveNode.SafelyBuildNode(true);
            }
            SaveBuildDefinition();
            O.BuildArea.Reload();
        }

        /// <summary>
        /// Copies control states into def and derives the build type. Example: tiled output with
        /// Balanced buckets gives BuildType.Tiled with OutputType.Tiled. Tiled output in memory
        /// gives Standard with Tiled. Single output with buckets gives Hybrid. Community edition
        /// then overrides type, subdivision and scope.
        /// </summary>
        private void SaveBuildDefinition()
        {
            def.Runtime.PostBuildScript = txtPostBuild.Text;
            def.Runtime.OpenFolder = WPF.IsChecked(chkOpenFolder);
            def.Runtime.CopyTerrain = WPF.IsChecked(chkCopyTerrain);
            def.Output.MaintainPrimeFolder = WPF.IsChecked(chkPrimeCopy);
            def.Output.ColorSpace = (Colorspace)cboColorSpace.SelectedIndex;

            // block base terrain build types for Region exports
            if (cboRegionSelector.SelectedIndex == 0)
            {
                if (cboOutput.SelectedIndex == 0)
                {
                    // In-memory builds are always BuildType.Standard. Bucketed builds pick the
                    // embedded variant by output: single file gives Hybrid, tiled
                    // gives Tiled.
                    def.Mode.Type = def.Mode.HybridSubdivision == HybridSubdivision.None ? BuildType.Standard : BuildType.Hybrid;
                    def.Output.Type = OutputType.Single;
                }
                else
                {
                    def.Mode.Type = def.Mode.HybridSubdivision == HybridSubdivision.None ? BuildType.Standard : BuildType.Tiled;
                    def.Output.Type = OutputType.Tiled;
                }
            }
            else
            {
                // is a region export
                def.Mode.Type = BuildType.Region;
                // A selected item whose Tag is not a Region leaves Portion null.
                def.Scope.Portion = (cboRegionSelector.SelectedItem as ComboBoxItem)?.Tag as Region;
                // A region export is forced to single output here, but Output.Type is reassigned
                // from cboOutput a few lines below, and that later write is what remains.
                def.Output.Type = OutputType.Single;
            }

            def.Tiles.Naming.PadDigits = WPF.IsChecked(chkTilePadDigits);
            // ZeroIndex is stored as the inverse of the checkbox: checked gives false.
            def.Tiles.Naming.ZeroIndex = chkTileZeroIndex.IsChecked == false;
            def.Tiles.FlipY = WPF.IsChecked(chkTileFlipY);
            def.Output.OrganizeFiles = (OrganizeFiles)cboTileOrganization.SelectedIndex;
            def.Runtime.PreserveTiledCache = WPF.IsChecked(chkTilePreserveCache);
            def.Tiles.OverlappingPixels = cboOverlapingPixels.SelectedIndex;
            def.Output.Type = (OutputType)cboOutput.SelectedIndex;
            def.Output.RemovePrimaryPortName = WPF.IsChecked(chkRemovePrimaryPortName);
            // how many regions should we have?
            def.Tiles.CountPerAxis = def.Sizing.Resolution / def.Tiles.Resolution;

            if (LicenseInfo.IsCommunityEdition)
            {
                def.Mode.HybridSubdivision = HybridSubdivision.None;
                def.Mode.Type = BuildType.Standard;
                def.Scope.Portion = null;
            }
            B.DisableGPUWhenExitingBuild = true;
        }

        /// <summary>
        /// Writes the terrain height at once, then resets all nodes through BuildOrchestrator and
        /// rebuilds the active node's preview.
        /// </summary>
        private void TxtHeightOnTextChanged(object sender)
        {
            EngineFacade.Terrain.Height = txtHeight.Value;
            UpdateMetricsLabel();
            UpdateCurrentNodePreview();
        }

        /// <summary>
        /// Resets every node, then calls B.SafelyBuildNode for the active node, if there is one.
        /// </summary>
        private static void UpdateCurrentNodePreview()
        {
            BuildOrchestrator.ResetAllNodes();
            if (O.ActiveNode != null)
                B.SafelyBuildNode(O.ActiveNode, true, false);
        }

        /// <summary>
        /// Same as the height handler, for width.
        /// </summary>
        private void TxtWidthOnTextChanged(object sender)
        {
            EngineFacade.Terrain.Width = txtWidth.Value;
            UpdateMetricsLabel();
            UpdateCurrentNodePreview();
        }

        /// <summary>
        /// The first figure is terrain width divided by the sizing resolution's X, to two decimals.
        /// For example, 8192 over 4096 shows 2.00m. The second figure is terrain height divided by
        /// terrain width, shown without a unit.
        /// </summary>
        private void UpdateMetricsLabel()
        {
            txtMetrics.Text = $"Pixel width: {(EngineFacade.Terrain.Width / ProjectSession.SizingResolution.X):N2}m | Pixel height: {(EngineFacade.Terrain.Height / EngineFacade.Terrain.Width):N2}";
        }

        private void TxtTilePattern_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateTilePatternPreview();
        }

        /// <summary>
        /// Previews the name of a sample tile at slot (3, 3) using the current options. With
        /// padding on, the digits are padded to 2. Tiles.Naming.Pattern is updated on every
        /// keystroke.
        /// </summary>
        private void UpdateTilePatternPreview()
        {
            def.Tiles.Naming.Pattern = txtTilePattern.Text;
            var screen = new System.Windows.Point(3, 3);
            // This is the raw checkbox state, whereas the saved ZeroIndex holds the inverse.
            var zb = WPF.IsChecked(chkTileZeroIndex);
            int padCount = (chkTilePadDigits.IsChecked == true) ? 2 : 1;
            string suffix = TilingHelpers.ExpandTilePattern((int)screen.X, (int)screen.Y, def.Tiles.Naming.Pattern, zb, padCount, def.Tiles.CountPerAxis, true);
            this.txtSuffixPreview.Text = $"{suffix}[.tif,.png]";
        }

        /// <summary>
        /// Replaces the tile pattern field's context menu with a disabled "Presets" header followed
        /// by one item per preset string. Clicking an item copies its header text into the field.
        /// </summary>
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
        
        /// <summary>
        /// Puts the clicked preset into the field and into def. The field's TextChanged handler
        /// also runs the preview.
        /// </summary>
        private void MiAddTilePatternPreset_Click(object sender, RoutedEventArgs e)
        {
            var s = (sender as MenuItem)?.Header.ToString();
            if (s != null)
            {
                txtTilePattern.Text = s;
                def.Tiles.Naming.Pattern = s;
            }
        }

        /// <summary>
        /// Opens the preset menu from a button, since a context menu otherwise opens on
        /// right-click.
        /// </summary>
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
        /// Destination is written before BuildOrchestrator.ComputeOutputFolder is called, and that
        /// call takes no arguments. The early return happens after that write, so def is updated
        /// even when the preview block is absent.
        /// </summary>
        private void UpdateLocationPreview()
        {
            def.Output.Destination = txtLocation.Text;

            if (txtPathPreview == null) return;
            var path = BuildOrchestrator.ComputeOutputFolder();
            this.txtPathPreview.Text = path;

            // A rooted result containing more than one '%', such as a leftover token pair, is
            // rejected. A single '%' passes. Any unrooted result is rejected.
            if (System.IO.Path.IsPathRooted(path))
            {
                if (path.Count(x => x == '%') > 1)
                {
                    this.txtPathPreview.Text = "Invalid folder path.  Tiled file names and Image file refresh tokens should be contained in the filename field, not the export location.";
                }
            }
            else
            {
                this.txtPathPreview.Text = "Invalid folder path.  Tiled file names and Image file refresh tokens should be contained in the filename field, not the export location.";
            }

            // This check comes last and overrides the earlier messages. It is a case-sensitive
            // substring match.
            if (path.Contains(@"C:\Program Files\"))
            {
                this.txtPathPreview.Text = @"Invalid path.  Windows prevents writing to C:\Program Files";
            }
        }

        /// <summary>
        /// Replaces the location field's context menu with a disabled "Presets" header followed by
        /// one item per preset path.
        /// </summary>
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

        /// <summary>
        /// Puts the clicked preset into the location field and into def.
        /// </summary>
        private void MiAddPreset_Click(object sender, RoutedEventArgs e)
        {
            var s = (sender as MenuItem)?.Header.ToString();
            if (s != null)
            {
                txtLocation.Text = s;
                def.Output.Destination = s;
            }
        }

        /// <summary>
        /// Opens the location presets from a button instead of a right-click.
        /// </summary>
        private void BtnLocation_OnClick(object sender, RoutedEventArgs e)
        {
            if (txtLocation.ContextMenu != null)
                txtLocation.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Starts the folder dialog in the typed folder only when that folder exists. Cancelling
        /// leaves everything unchanged, and a chosen folder goes to both the field and def.
        /// </summary>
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
                def.Output.Destination = dlg.FolderName;
            }
        }

        /// <summary>
        /// Refreshes the shell preview only when the edited region is the terrain's current region.
        /// </summary>
        private void Regions_RegionUpdated(Region region)
        {
            if (Terrain.Region == region)
                O.Shell.UpdateRegionPreview(region);
        }

        /// <summary>
        /// The region list changed, so the dropdowns, including the region selector, are rebuilt.
        /// The header and enabled state of three menus are then synced through chained assignments:
        /// this window's menu, the build area's preview menu and the shell's preview menu.
        /// </summary>
        private void Regions_RegionSourceUpdated()
        {
            GenerateComboItems();
            O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
            O.Shell.RegionPreviewMenuVisibility();
            if (Terrain.Region != null)
            {
                regions.LivePreview = true;
                var r = Terrain.Region as Region;
                miBuildSettingsRegionsMenu.Header = O.BuildArea.miDataViewRegionsPreview.Header =
                    O.Shell.miRegionsPreview.Header = r?.Name ?? "";
                this.miBuildSettingsRegionsMenu.IsEnabled = O.BuildArea.miDataViewRegionsPreview.IsEnabled =
                    O.Shell.miRegionsPreview.IsEnabled = true;
            }
            else
            {
                regions.LivePreview = false;
                miBuildSettingsRegionsMenu.Header = O.BuildArea.miDataViewRegionsPreview.Header =
                    O.Shell.miRegionsPreview.Header = "(Select a region)";
                this.miBuildSettingsRegionsMenu.IsEnabled = O.BuildArea.miDataViewRegionsPreview.IsEnabled =
                    O.Shell.miRegionsPreview.IsEnabled = false;
            }
        }

        //Add combo box properties
        private void GenerateComboItems()
        {
            // The resolution to select is the region's size for region scope. Otherwise it is
            // def.Sizing.Resolution capped at the renderable maximum. For example, with a maximum
            // of 8192 and a stored 16384, 8192 is selected and the 16384 item is disabled. If no
            // preset tag equals it, the selection is left as it was.
            var maxres = EngineFacade.GetMaxRenderableResolution();
            int res;
            if (def.Scope.Portion is Region region)
            {
                res = region.Size;
            }
            else
            {
                res = Math.Min(maxres, def.Sizing.Resolution);
            }

            for(int i = 0; i < cboResolution.Items.Count; ++i) // disable resolutions above the usable maximum
            {
                var li = cboResolution.Items[i] as ComboBoxItem;
                var presetRes = int.Parse(li.Tag.ToString());

                if (presetRes > maxres)
                    li.IsEnabled = false;
                if (presetRes == res)
                    cboResolution.SelectedIndex = i;
            }

            // The blend item is chosen by exact numeric equality of its tag with EdgeBlending. If
            // no tag matches, the selection is left as it was.
            foreach (ComboBoxItem item in cboBlend.Items)
            {
                double blend;
                if (double.TryParse(item.Tag.ToString(), out blend))
                {
                    if (blend == def.Sizing.EdgeBlending)
                    {
                        cboBlend.SelectedItem = item;
                        break;
                    }
                }
            }

            // The handler is detached before the list is cleared and refilled, so
            // ApplyRegionSelection does not run for these changes.
            cboRegionSelector.SelectionChanged -= cboRegionSelector_SelectionChanged;
            
            cboRegionSelector.Items.Clear();
            ComboBoxItem noRegionItem = new ComboBoxItem();
            noRegionItem.Content = "No Region - Based on build settings";
            cboRegionSelector.Items.Add(noRegionItem);
                       
            // Regions are listed only outside community edition. The item whose name matches the
            // stored Portion becomes selected.
            if (!LicenseInfo.IsCommunityEdition && EngineFacade.Terrain.Regions != null)
            {
                cboRegionSelector.SelectionChanged -= cboRegionSelector_SelectionChanged;
                foreach (Region r in EngineFacade.Terrain.Regions)
                {
                    var li = new ComboBoxItem();
                    li.Content = r.Name;
                    li.Tag = r;
                    cboRegionSelector.Items.Add(li);
                    if (def.Scope.Portion != null)
                    {
                        if (r.Name == def.Scope.Portion.Name)
                            cboRegionSelector.SelectedItem = li;
                    }
                }
            }
            // ensure the select is always a valid enum
            if (def.Scope.Portion == null || cboRegionSelector.SelectedIndex == -1)
                cboRegionSelector.SelectedIndex = 0;
        }

        private void cboRegionSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyRegionSelection();
        }

        /// <summary>
        /// Portion is assigned before the resolution index changes. When
        /// cboResolution_OnSelectionChanged runs, it therefore writes the region's size for a
        /// region, or def.Sizing.Resolution for base terrain. Region builds hide the hybrid and
        /// output groups, and tile controls, labels and warnings are then re-evaluated.
        /// </summary>
        private void ApplyRegionSelection()
        {
            if (cboRegionSelector.SelectedIndex == 0)
            {
                def.Scope.Portion = null;
                IsRegionSelected = false;
                // restore base terrain properties
                cboResolution.SelectedIndex =
                    B.GetIndexFromFullResolutionSet(def.Sizing.Resolution);
                grdHybrid.Visibility = Visibility.Visible;
                grdOutput.Visibility = Visibility.Visible;
            }
            else
            {
                def.Scope.Portion = (cboRegionSelector.SelectedItem as ComboBoxItem)?.Tag as Region;
                IsRegionSelected = true;
                cboResolution.SelectedIndex =
                    B.GetIndexFromResolution(((Region)def.Scope.Portion).Size);
                grdHybrid.Visibility = Visibility.Collapsed;
                grdOutput.Visibility = Visibility.Collapsed;
            }
            TileControlsVisibility();
            UpdateTileLabels();
            CheckRegionSelectBuildDefWarning();
        }

        /// <summary>
        /// Padding changes the sample digits, so the preview is refreshed.
        /// </summary>
        private void chkTilePadDigit_Click(object sender, RoutedEventArgs e)
        {
            UpdateTilePatternPreview();
        }

        /// <summary>
        /// Slot numbering changes the sample name, so the preview is refreshed.
        /// </summary>
        private void chkTileZeroIndex_Click(object sender, RoutedEventArgs e)
        {
            UpdateTilePatternPreview();
        }

        /// <summary>
        /// Parses the selected tag as a float and stores it as EdgeBlending. Unparsable tags are
        /// ignored.
        /// </summary>
        private void CboBlend_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var li = cboBlend.SelectedItem as ComboBoxItem;

            if (li != null)
            {
                float blend;
                if (float.TryParse(li.Tag.ToString(), out blend))
                {
                    def.Sizing.EdgeBlending = blend;
                }
            }
        }

        /// <summary>
        /// Visibility is updated first, then Output.Type is set from the index, region stats are
        /// recalculated and the tile counts refreshed.
        /// </summary>
        private void CboOutputOnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TileControlsVisibility();
            def.Output.Type = (OutputType)cboOutput.SelectedIndex;
            regions.CalculateStats();
            // update chunk count
            UpdateTileLabels();
        }

        /// <summary>
        /// The tile-size list and the Tiles tab appear only for base-terrain (index 0) tiled output
        /// (index 1). The blend dropdown additionally needs a bucket other than the in-memory one.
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

        /// <summary>
        /// Maps the list position directly to OverwriteMode, so the item order must follow the enum
        /// values.
        /// </summary>
        private void lstOverWrite_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            def.Output.OverwriteMode = (OverwriteMode) lstOverwriteMode.SelectedIndex;
        }

        /// <summary>
        /// The flag stays set through the whole cascade. GenerateBuckets may move the bucket
        /// selection, which rebuilds tiles and labels through BucketChanged before the remaining
        /// refreshes and warnings run.
        /// </summary>
        private void cboResolution_OnSelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            resChanged = true;
            // With a region selected, only the region's resolution changes and def.Sizing.Resolution is
            // left as it was.
            if (def.Scope.Portion is Region region)
            {
                region.Size = GetInt(cboResolution);
                regions.UpdateRegions();
                regions.UpdateRegionLabel(region);
            }
            else
            {
                // Recorded from the old resolution before it is overwritten. For example, with a
                // unit of 512, a change from 8192 to 4096 records 16.
                originalGridCount = def.Sizing.Resolution / regions.ProportionateRegionsGridUnit;
                def.Sizing.Resolution = GetInt(cboResolution);
            }

            GenerateBuckets();
            UpdateMetricsLabel();
            UpdateTileLabels();
            TileControlsVisibility();
            CheckResolutionWarning();
            CheckRegionWarning();
            CheckRegionSelectBuildDefWarning();
            resChanged = false;
        }

        /// <summary>
        /// The 16K notice shows only at exactly 16384 with the in-memory build.
        /// </summary>
        private void CheckResolutionWarning()
        {
            txt16K.Visibility = (def.Sizing.Resolution == 16384 && def.Mode.HybridSubdivision == HybridSubdivision.None)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        
        /// <summary>
        /// Applies the bucket change, then re-checks the 16K notice, which depends on the
        /// subdivision.
        /// </summary>
        private void cboBucket_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BucketChanged();
            CheckResolutionWarning();
        }

        /// <summary>
        /// Applies the tile change, then re-checks the 16K notice.
        /// </summary>
        private void cboTile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TileChanged();
            CheckResolutionWarning();
        }

        /// <summary>
        /// Close raises Closing, whose handler saves the definition and reloads the build area
        /// before B.VerifyAndBuild is called.
        /// </summary>
        private void BtnBuild_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
            B.VerifyAndBuild();
        }
        
        /// <summary>
        /// Calls RecreateExportView when O.AssetArea is present; otherwise nothing happens.
        /// </summary>
        private void ExportArea_Loaded(object sender, RoutedEventArgs e)
        {
            O.AssetArea?.RecreateExportView();
        }

        private void BtnCLI_OnClick(object sender, RoutedEventArgs e)
        {
            O.Shell.ShowCommandLine(this);
        }

        /// <summary>
        /// Sets the selected tab by position.
        /// </summary>
        internal void ChangeTab(int index)
        {
            tabs.SelectedIndex = index;
        }

        /// <summary>
        /// Switches tab via ChangeTab, repopulates the regions menu, syncs its header and enabled
        /// state with Terrain.Region, and refreshes the region list.
        /// </summary>
        internal void SelectRegionsTab()
        {
            this.ChangeTab(7);
            O.Shell.PopulateRegionsMenu(miBuildSettingsRegionsMenu, false);
            if (Terrain.Region != null)
            {
                miBuildSettingsRegionsMenu.Header = (Terrain.Region as Region)?.Name;
                miBuildSettingsRegionsMenu.IsEnabled = true;
            }
            else
            {
                miBuildSettingsRegionsMenu.Header = "(Select a region)";
                miBuildSettingsRegionsMenu.IsEnabled = false;
            }
            regions.UpdateRegions();
        }
        
        /// <summary>
        /// Rebuilds the submenu from the shell each time it opens, so it lists the current regions.
        /// </summary>
        private void MiBuildSettingsRegionsMenu_OnSubmenuOpened(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            O.Shell.PopulateRegionsMenu(mi, false);
        }

        /// <summary>
        /// Shown when the base resolution is 2048 or lower.
        /// </summary>
        private void CheckRegionWarning()
        {
            this.txtRegionWarning.Visibility =
                def.Sizing.Resolution <= 2048 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shown only when a region is selected and the base resolution, not the region's size, is
        /// 2048 or lower.
        /// </summary>
        private void  CheckRegionSelectBuildDefWarning()
        {
            if (cboRegionSelector.SelectedIndex != 0 && def.Sizing.Resolution <= 2048)
            {
                txtRegionWarningBuildRes.Visibility = Visibility.Visible;
            }
            else
                txtRegionWarningBuildRes.Visibility = Visibility.Collapsed;
        }
    }
}
