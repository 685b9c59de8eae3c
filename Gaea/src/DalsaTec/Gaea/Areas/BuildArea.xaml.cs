/*
 * Binds the export settings controls to the shared build definition from EngineFacade and keeps a
 * computed export plan in step with them. Loading reads the definition into the controls while the
 * updating flag is set, so the selection events raised meanwhile write nothing back; afterwards
 * UpdateExportUi asks ExportPlanner for a plan built from the current control values, caches it in
 * currentPlan and reshapes the controls from it. Each user change runs UpdateAndSave, which
 * refreshes the plan first and then writes plan and controls into the definition through
 * SaveToDefinition, raising SettingsSaved. Named profiles live in the current terrain's
 * BuildProfiles dictionary, are listed in the toolbar menu, and are applied by replacing the
 * terrain's build definition and reloading the controls.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Builders;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using AppGlobals = DalsaTec.Gaea.O;

namespace DalsaTec.Gaea.Areas;

public partial class BuildArea
{
    /// <summary>
    /// -1 stands for no numbered profile; only Reload sets it, and only when asked to reset the
    /// profile.
    /// </summary>
    private int _currentProfile = -1;
    /// <summary>
    /// Reentrancy guard: while true, UpdateExportUi, UpdateAndSave, OnScopeChanged and
    /// TxtLocation_TextChanged return at once, so controls set by code trigger neither a recompute
    /// nor a save partway through.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Last plan built by UpdateExportUi; GetCurrentPlan and SaveToDefinition read it, so it must
    /// be refreshed before a save if it is to match the controls.
    /// </summary>
    private ExportPlan? currentPlan;
    /// <summary>
    /// Text of scope item 0, also the fallback of GetSelectedText and the value UpdateReadout tests
    /// before showing output details.
    /// </summary>
    private const string WholeWorldLabel = "Whole World";

    public BuildArea()
    {
        InitializeComponent();

        Loaded += BuildArea_Loaded;
    }

    /// <summary>
    /// Presets and event hooks are set up before defaults are chosen, and the guard keeps each
    /// default selection in EnsureDefaults out of UpdateAndSave; LoadFromDefinition then replaces
    /// the defaults with stored values, and the profile menu is built last.
    /// </summary>
    private void BuildArea_Loaded(object sender,
        RoutedEventArgs e)
    {
        // The toolbar and the terrain size editor are shown only in the standard build mode.
        BuildAreaToolbar.Visibility = EngineFacade.BuildMode != BuildMode.Swarm ? Visibility.Visible : Visibility.Collapsed;
        expanderTerrainDefinition.Visibility = EngineFacade.BuildMode != BuildMode.Swarm ? Visibility.Visible : Visibility.Collapsed;

        LoadLocationPresets();
        LoadTilePatternPresets();
        HookEvents();
        updating = true;
        try
        {
            EnsureDefaults();
        }
        finally
        {
            updating = false;
        }
        UpdateExportUi();
        UpdateMetricsLabel();
        LoadFromDefinition();
        LoadBuildProfiles();
    }

    /// <summary>
    /// Rebuilds the menu from scratch on each call: a create entry, a separator, one removable
    /// entry per stored profile with a check icon on the selected one, and a disabled placeholder
    /// when the dictionary is empty.
    /// </summary>
    private void LoadBuildProfiles()
    {
        miBuildProfiles.Items.Clear();

        var newProfile = new MenuItem
        {
            Header = "Create Profile",
            ToolTip = "Create a build profile using the current settings. If a profile with the same name exists, you'll be asked to confirm overwriting it."
        };
        newProfile.Click += MiCreateProfile_Click;

        miBuildProfiles.Items.Add(newProfile);

        miBuildProfiles.Items.Add(new Separator());

        foreach (var build in EngineFacade.Project.CurrentTerrain.BuildProfiles)
        {
            var profileName = build.Key;
            var profile = new RemovableMenuItem(
                onClick: () =>
                {
                    // Picking a profile loads it into the definition and controls, moves the check
                    // icon to it and notifies the engine.
                    SelectedProfile = profileName;
                    ShowProfile(profileName);
                    UpdateProfileSelection(miBuildProfiles);
                    EngineFacade.RaiseChangedIfLoaded();
                },
                onRemove: () => RemoveProfile(profileName))
            {
                Header = profileName,
                Tag = profileName,
                Icon = SelectedProfile == profileName ? "check" : null
            };

            miBuildProfiles.Items.Add(profile);
        }

        if (EngineFacade.Project.CurrentTerrain.BuildProfiles.Count == 0)
        {
            miBuildProfiles.Items.Add(new MenuItem
            {
                Header = "No Build Profiles Found...",
                IsEnabled = false
            });
        }
    }

    /// <summary>
    /// Only the entry whose Tag equals SelectedProfile keeps the check icon; the create entry, the
    /// separator and the placeholder are skipped because they are not RemovableMenuItem.
    /// </summary>
    private void UpdateProfileSelection(MenuItem menu)
    {
        foreach (var item in menu.Items
                     .OfType<RemovableMenuItem>())
        {
            item.Icon = object.Equals(item.Tag, SelectedProfile) ? "check" : null;
        }
    }


    /// <summary>
    /// Returns null when the dialog is dismissed; otherwise the entered name is read from
    /// EngineFacade.Settings under the "InputBox" key, not from the dialog object.
    /// </summary>
    private string RequestProfileName(string existing = "")
    {
        var inputBox = new DalsaTec.Gaea.Dialogs.InputBox("Profile name", existing);
        if (inputBox.ShowDialog() != true)
            return null;

        return inputBox.InputText;
    }

    /// <summary>
    /// Saves the current controls as a profile under a name the user enters; an existing name is
    /// replaced only after the user answers Yes.
    /// </summary>
    private void MiCreateProfile_Click(object sender, RoutedEventArgs e)
    {
        var name = RequestProfileName();
        if (name == null)
            return;

        var asset = EngineFacade.Project.CurrentTerrain;
        // Creates the dictionary on first use so the lookup and assignment below have a target.
        if (asset.BuildProfiles == null)
            asset.BuildProfiles = new();

        if (EngineFacade.Project.CurrentTerrain.BuildProfiles.ContainsKey(name))
        {
            var diagRes = MboxService.MBox(this,
                    "A profile with this name already exists. Do you want to overwrite it?",
                    "Overwrite " + name, MessageBoxButton.YesNo, QTaskDialogIcon.Information)
                .Result;
            // No or Cancel leaves the existing profile untouched and stores nothing.
            if (diagRes == QTaskDialogButtonResult.Cancel || diagRes == QTaskDialogButtonResult.No)
            {
                return;
            }
        }

        // The controls are written into the definition first so the stored profile matches what is
        // on screen.
        SaveBuildDefinition();

        // The entry stored is a deep copy (through JSON) of the live definition, keyed by
        // name, so a repeated name replaces the earlier entry.
        EngineFacade.Project.CurrentTerrain.BuildProfiles[name] = (BuildDefinition)EngineFacade.BuildDefinition.CloneObjectThroughJson();

        LoadBuildProfiles();
    }

    /// <summary>
    /// Writes the checkboxes, color space, scope and tile settings into the definition before a
    /// profile is stored; unlike SaveToDefinition it ends with the engine change notice instead of
    /// SettingsSaved.
    /// </summary>
    private void SaveBuildDefinition()
    {
        EngineFacade.BuildDefinition.Runtime.PostBuildScript = string.Empty;
        EngineFacade.BuildDefinition.Runtime.OpenFolder = chkOpenFolder.IsChecked();
        EngineFacade.BuildDefinition.Runtime.CopyTerrain = chkCopyTerrain.IsChecked();
        EngineFacade.BuildDefinition.Output.MaintainPrimeFolder = chkPrimeCopy.IsChecked();
        EngineFacade.BuildDefinition.Output.ColorSpace = (Colorspace)cboColorSpace.SelectedIndex;

        // Scope index 0 is the whole world: no portion, and a heightmap build unless a hybrid
        // subdivision is already set, in which case a hybrid build; any region makes a tiling
        // region build with single output.
        if (cboScope.SelectedIndex == 0)
        {
            EngineFacade.BuildDefinition.Scope.Portion = null;
            if(lstOutput.SelectedIndex == 0)
            {
                EngineFacade.BuildDefinition.Mode.Type = EngineFacade.BuildDefinition.Mode.HybridSubdivision == HybridSubdivision.None ? BuildType.Standard : BuildType.Hybrid;
                EngineFacade.BuildDefinition.Output.Type = OutputType.Single;
            }
            else
            {
                EngineFacade.BuildDefinition.Mode.Type = EngineFacade.BuildDefinition.Mode.HybridSubdivision == HybridSubdivision.None ? BuildType.Standard : BuildType.Hybrid;
                EngineFacade.BuildDefinition.Output.Type = OutputType.Tiles;
            }
            
        }
        else
        {
            EngineFacade.BuildDefinition.Mode.Type = BuildType.Region;
            EngineFacade.BuildDefinition.Scope.Portion = GetSelectedRegion();
            EngineFacade.BuildDefinition.Output.Type = OutputType.Single;
        }

        EngineFacade.BuildDefinition.Tiles.Naming.PadDigits = chkTilePadDigits.IsChecked();
        EngineFacade.BuildDefinition.Tiles.Naming.ZeroIndex = chkTileZeroIndex.IsChecked();
        EngineFacade.BuildDefinition.Tiles.FlipY = chkTileFlipY.IsChecked();
        // The selected index is cast straight to OrganizeFiles, so the item order has to follow
        // the enum's values.
        EngineFacade.BuildDefinition.Output.OrganizeFiles = (OrganizeFiles)cboTileOrganization.SelectedIndex;
        EngineFacade.BuildDefinition.Runtime.PreserveTiledCache = chkTilePreserveCache.IsChecked();
        // The overlap items run 0 to 4 in order, so the index equals the pixel count.
        EngineFacade.BuildDefinition.Tiles.OverlappingPixels = cboOverlapingPixels.SelectedIndex;
        EngineFacade.BuildDefinition.Output.Type = (OutputType)lstOutput.SelectedIndex;
        EngineFacade.BuildDefinition.Output.RemovePrimaryPortName = chkRemovePrimaryPortName.IsChecked();

        // Tiles per axis come from the cached plan: tile export with 4 tiles per side stores 4, a
        // plan reporting 0 stores 1, and a single image stores 1.
        EngineFacade.BuildDefinition.Tiles.CountPerAxis = GetCurrentPlan().OutputMode == ExportOutputMode.TileExport ? Math.Max(1, GetCurrentPlan().TilesPerSide) : 1;
        // When the engine reports a risky build, the hybrid and region settings chosen above are
        // reset to a whole world heightmap build.
        if (EngineFacade.IsRiskyBuild())
        {
            EngineFacade.BuildDefinition.Mode.HybridSubdivision = HybridSubdivision.None;
            EngineFacade.BuildDefinition.Mode.Type = BuildType.Standard;
            EngineFacade.BuildDefinition.Scope.Portion = null;
        }

        EngineFacade.RaiseChangedIfLoaded();
    }


    /// <summary>
    /// Replaces the terrain's build definition with the clone of the named profile, so later edits
    /// do not go through the stored profile entry; the name must exist in BuildProfiles.
    /// </summary>
    private void ShowProfile(string profileName)
    {
        EngineFacade.Project.CurrentTerrain.BuildDefinition = (BuildDefinition)EngineFacade.Project.CurrentTerrain.BuildProfiles[profileName].CloneObjectThroughJson();
        EngineFacade.BuildDefinition.Scope.Portion = EngineFacade.Project.CurrentTerrain.BuildDefinition.Scope.Portion;

        UpdateExportUi();
        // LoadFromDefinition pushes the profile's values into the controls under the updating
        // guard and recomputes the plan at its end.
        LoadFromDefinition();
    }

    /// <summary>
    /// Unknown names are ignored; otherwise the entry is removed, the selection cleared if it
    /// pointed there, the engine notified and the menu rebuilt.
    /// </summary>
    private void RemoveProfile(string profileName)
    {
        var profiles = EngineFacade.Project.CurrentTerrain.BuildProfiles;
        if (!profiles.ContainsKey(profileName))
            return;
        U.Add(U.GraphModified("Build profile " + profileName + " removed"));
        profiles.Remove(profileName);

        if (SelectedProfile == profileName)
            SelectedProfile = null;

        EngineFacade.RaiseChangedIfLoaded();
        LoadBuildProfiles();
    }

    internal string? SelectedProfile;

    internal string? GetSelectedProfile()
    {
        return SelectedProfile;
    }

    /// <summary>
    /// Re-reads the controls from the definition and raises SettingsSaved; with resetProfile it
    /// also clears both profile selection markers first.
    /// </summary>
    public void Reload(bool resetProfile = false)
    {
        if (resetProfile)
        {
            _currentProfile = -1;
            SelectedProfile = string.Empty;
        }

        LoadFromDefinition();
        RaiseSettingsSaved();
    }

    /// <summary>
    /// Hands the clicked element to the shell, which decides the action from it.
    /// </summary>
    private void Execute(object sender,
        RoutedEventArgs e)
    {
        AppGlobals.Shell.ExecuteActionFromElement(sender);
    }

    /// <summary>
    /// Loads the current build definition into every control. The updating flag covers the whole
    /// block and is cleared in finally even on an exception, so the selection events these
    /// assignments fire are ignored; the calls after finally run with the guard off and recompute
    /// the plan.
    /// </summary>
    private void LoadFromDefinition()
    {
        var definition = EngineFacade.BuildDefinition;

        updating = true;

        try
        {
            // Rebuilding the scope list also selects the item whose region position matches the
            // stored position.
            LoadScopeItems(definition.Scope.Position);

            var noScope = EngineFacade.IsRiskyBuild();

            // When tile output is restricted, single image is forced and the output chooser is
            // hidden.
            if (EngineFacade.IsTileOutputRestricted())
            {
                lstOutput.SelectedIndex = 0;
                dockOutput.Visibility = Visibility.Collapsed;
            }

            if (definition.Scope.Portion == null)
            {
                cboScope.SelectedIndex = 0;
            }
            else if (!noScope)
            {
                // Regions are matched by name; FindIndex gives -1 for no match, which plus one
                // selects item 0, the whole world, and a null region list leaves the selection as
                // it was.
                var index = EngineFacade.Terrain.Regions?.FindIndex(r =>
                    r.Name == ((Region)definition.Scope.Portion).Name);
                if (index != null)
                    cboScope.SelectedIndex = index.Value + 1;
            }

            // In a risky build the scope list, the regions button and the processing chooser are
            // hidden and the scope is forced back to the whole world.
            var atlassingVisibility = noScope ? Visibility.Collapsed : Visibility.Visible;
            btnShowBuildRegions.Visibility = atlassingVisibility;
            cboProcessing.Visibility = atlassingVisibility;

            if (noScope)
                cboScope.SelectedIndex = 0;

            cboScope.Visibility = atlassingVisibility;
            dockOutput.Visibility = EngineFacade.IsTileOutputRestricted() ? Visibility.Collapsed : Visibility.Visible;

            var maxResolution = EngineFacade.GetMaxRenderableResolution();
            // A region's own size wins; otherwise the stored resolution is capped at the
            // renderable maximum. With a maximum of 8192 and a stored 16384, 8192 is selected and
            // the 16384 entry is disabled.
            var resolutionByRegionSize = (definition.Scope.Portion as Region)?.Size ?? Math.Min(maxResolution, definition.Sizing.Resolution);
            SelectComboBoxTag(cboResolution, resolutionByRegionSize, maxResolution);
            lstOutput.SelectedIndex = definition.Output.Type == OutputType.Tiles && !EngineFacade.IsTileOutputRestricted() ? 1 : 0;

            cboProcessing.SelectedIndex = GetProcessingIndex(definition);
            SelectComboBoxTag(cboBlend, definition.Sizing.EdgeBlending);

            chkCopyTerrain.IsChecked = definition.Runtime.CopyTerrain;
            chkOpenFolder.IsChecked = definition.Runtime.OpenFolder;
            chkPrimeCopy.IsChecked = definition.Output.MaintainPrimeFolder;
            chkRemovePrimaryPortName.IsChecked = definition.Output.RemovePrimaryPortName;
            chkTileFlipY.IsChecked = definition.Tiles.FlipY;
            chkTilePadDigits.IsChecked = definition.Tiles.Naming.PadDigits;
            chkTilePreserveCache.IsChecked = definition.Runtime.PreserveTiledCache;
            chkTileZeroIndex.IsChecked = definition.Tiles.Naming.ZeroIndex;
            txtTilePattern.Text = definition.Tiles.Naming.Pattern;
            txtWidth.Value = EngineFacade.Terrain.Width;
            txtHeight.Value = EngineFacade.Terrain.Height;

            // Integer division of the two resolutions, for example 8192 / 2048 = 4 tiles per axis.
            definition.Tiles.CountPerAxis = definition.Sizing.Resolution / definition.Tiles.Resolution;

            // An empty destination gets the default token path, written back to the definition so
            // later saves and previews start from it.
            if (string.IsNullOrEmpty(definition.Output.Destination))
            {
                txtLocation.Text = "<Builds>\\[Filename]\\[+++]";
                EngineFacade.BuildDefinition.Output.Destination = txtLocation.Text;
            }
            else
            {
                txtLocation.Text = EngineFacade.BuildDefinition.Output.Destination;
            }

            // An empty tile naming pattern gets its default the same way.
            if (string.IsNullOrEmpty(EngineFacade.BuildDefinition.Tiles.Naming.Pattern))
            {
                txtTilePattern.Text = "_y[y]_x[x]";
                EngineFacade.BuildDefinition.Tiles.Naming.Pattern = txtTilePattern.Text;
            }

            // The color space list is rebuilt from enum values 0 to 39, so item i is Colorspace i
            // and SelectedIndex can be cast to and from the enum.
            cboColorSpace.Items.Clear();
            for (var i = 0; i < 40; i++)
            {
                cboColorSpace.Items.Add(new ComboBoxItem()
                {
                    Content = ((Colorspace)i).ToString()
                });
            }


            cboColorSpace.SelectedIndex = (int)EngineFacade.BuildDefinition.Output.ColorSpace;

            cboOverlapingPixels.SelectedIndex = EngineFacade.BuildDefinition.Tiles.OverlappingPixels;

            // Any overwrite mode other than Overwrite is shown as Increment.
            lstOverwriteMode.SelectedIndex = EngineFacade.BuildDefinition.Output.OverwriteMode == OverwriteMode.Overwrite ? 0 : 1;
        }
        finally
        {
            updating = false;
        }

        // With the guard now off, selecting a tile size here can run UpdateAndSave; when no item
        // matches, nothing is selected until RebuildTileSizeList in UpdateExportUi picks one.
        SelectTileResolution(definition.Tiles.Resolution);
        LoadBuildProfiles();
        UpdateExportUi();
        UpdateTilePatternPreview();
    }

    /// <summary>
    /// Writes the plan and the controls into the definition and raises SettingsSaved. It reads the
    /// cached plan, so after a control change UpdateExportUi has to run first, as UpdateAndSave
    /// does.
    /// </summary>
    public void SaveToDefinition()
    {
        var plan = GetCurrentPlan();
        var definition = EngineFacade.BuildDefinition;
        var region = GetSelectedRegion();

        definition.Mode.Type = GetBuildType(plan);
        definition.Mode.HybridSubdivision = GetHybridSubdivision(plan);
        // The whole world stores position (0,0), which SelectScope reads back as the whole world.
        definition.Scope.Position = region?.ProportionatePosition ?? new Float2();
        definition.Scope.Portion = region;
        definition.Output.Destination = txtLocation.Text;

        // A region keeps its own resolution in Size; only the whole world writes
        // Sizing.Resolution.
        if (region != null)
            region.Size = plan.Resolution;
        else
            definition.Sizing.Resolution = plan.Resolution;

        definition.Scope.Portion = region;
        definition.Sizing.BakeResolution = plan.Resolution;
        // Zero bucket or tile sizes fall back to the full resolution, so a single 2048 image
        // stores 2048 for bucket and tile resolution.
        definition.Sizing.BucketResolution = plan.BucketSize > 0 ? plan.BucketSize : plan.Resolution;
        definition.Sizing.EdgeBlending = (float)plan.Blend;
        definition.Tiles.Resolution = plan.TileSize > 0 ? plan.TileSize : plan.Resolution;
        definition.Tiles.CountPerAxis = plan.OutputMode == ExportOutputMode.TileExport ? Math.Max(1, plan.TilesPerSide) : 1;
        definition.Tiles.OverlappingPixels = plan.OverlapPixels;
        definition.Tiles.Naming.Pattern = string.IsNullOrWhiteSpace(txtTilePattern.Text)
            ? "_y%Y%_x%X%"
            : txtTilePattern.Text;
        definition.Output.MaintainPrimeFolder = chkPrimeCopy.IsChecked();
        definition.Output.RemovePrimaryPortName = chkRemovePrimaryPortName.IsChecked();
        definition.Runtime.CopyTerrain = chkCopyTerrain.IsChecked();
        definition.Runtime.OpenFolder = chkOpenFolder.IsChecked();
        definition.Runtime.PreserveTiledCache = chkTilePreserveCache.IsChecked();
        definition.Tiles.FlipY = chkTileFlipY.IsChecked();
        definition.Tiles.Naming.PadDigits = chkTilePadDigits.IsChecked();
        definition.Tiles.Naming.ZeroIndex = chkTileZeroIndex.IsChecked();
        definition.Output.ColorSpace = (Colorspace)cboColorSpace.SelectedIndex;
        // The output type follows the plan, which may differ from the list choice the user made.
        definition.Output.Type = plan.OutputMode == ExportOutputMode.TileExport ? OutputType.Tiles : OutputType.Single;
        definition.Output.OverwriteMode = lstOverwriteMode.SelectedIndex == 0 ? OverwriteMode.Overwrite : OverwriteMode.Increment;
        RaiseSettingsSaved();
    }

    /// <summary>
    /// Item 0 is the whole world with a null Tag; each region item carries its Region in Tag, which
    /// GetSelectedRegion reads back.
    /// </summary>
    private void LoadScopeItems(Float2 position)
    {
        cboScope.Items.Clear();
        cboScope.Items.Add(new ComboBoxItem
        {
            Content = WholeWorldLabel,
            Tag = null
        });

        // A null region list is replaced by an empty one on the terrain itself, so later code can
        // enumerate it.
        EngineFacade.Terrain.Regions ??= [];

        foreach (var region in EngineFacade.Terrain.Regions)
        {
            cboScope.Items.Add(new ComboBoxItem
            {
                Content = region.Name,
                Tag = region
            });
        }

        SelectScope(position);
    }

    /// <summary>
    /// Position (0,0) selects the whole world; otherwise the first region whose position matches
    /// within the tolerance is chosen; no match also falls back to item 0.
    /// </summary>
    private void SelectScope(Float2 position)
    {
        if (IsWholeWorldPosition(position))
        {
            cboScope.SelectedIndex = 0;
            return;
        }

        for (var i = 1; i < cboScope.Items.Count; i++)
        {
            if (cboScope.Items[i] is not ComboBoxItem item || item.Tag is not Region region)
                continue;

            if (PositionsEqual(region.ProportionatePosition, position))
            {
                cboScope.SelectedIndex = i;
                return;
            }
        }

        cboScope.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null for the whole world, since its Tag is null, and when nothing is selected.
    /// </summary>
    internal Region GetSelectedRegion()
    {
        if (cboScope.SelectedItem is not ComboBoxItem item || item.Tag is not Region region)
            return null;

        return region;
    }

    private static bool IsWholeWorldPosition(Float2 position)
    {
        return PositionsEqual(position, new Float2());
    }

    /// <summary>
    /// Component-wise comparison with an absolute tolerance of 0.00001, so (0.5, 0.250004) equals
    /// (0.5, 0.25).
    /// </summary>
    private static bool PositionsEqual(Float2 left,
        Float2 right)
    {
        return Math.Abs(left.X - right.X) <= .00001f &&
               Math.Abs(left.Y - right.Y) <= .00001f;
    }

    /// <summary>
    /// Selects the item whose integer Tag equals value and, when maxValue is given, disables items
    /// above it. The loop visits every item so each gets its enabled state; items without a
    /// readable Tag get int.MinValue and stay enabled; with no match the selection is left
    /// unchanged.
    /// </summary>
    private static void SelectComboBoxTag(ComboBox comboBox,
        int value,
        int? maxValue = null)
    {
        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            var item = comboBox.Items[i];
            var tagValue = GetComboTagInt(item, int.MinValue);
            if (maxValue != null && comboBox.Items[i] is ComboBoxItem comboBoxItem)
                comboBoxItem.IsEnabled = tagValue <= maxValue;
            if (tagValue == value)
                comboBox.SelectedIndex = i;
        }
    }

    /// <summary>
    /// Selects the first item whose Tag, as a number or an invariant culture string, lies within
    /// 0.0001 of value; "0.25" matches 0.25, and with no match the selection is left unchanged.
    /// </summary>
    private static void SelectComboBoxTag(ComboBox comboBox,
        double value)
    {
        for (var i = 0; i < comboBox.Items.Count; i++)
        {
            if (comboBox.Items[i] is not ComboBoxItem item)
                continue;

            double tagValue = item.Tag switch
            {
                double v => v,
                float v => v,
                decimal v => (double)v,
                int v => v,
                string s when double.TryParse(s,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed) => parsed,
                _ => double.NaN
            };

            if (!double.IsNaN(tagValue) && Math.Abs(tagValue - value) <= .0001)
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Maps a stored definition to a processing index: single output or a heightmap build gives 1,
    /// Conventional; hybrid builds give 2, 3 or 4 by subdivision; anything else, including a tiling
    /// region build or a hybrid build without subdivision, gives 0, Auto.
    /// </summary>
    private static int GetProcessingIndex(BuildDefinition definition)
    {
        if (definition.Output.Type == OutputType.Single)
            return 1;

        return definition.Mode.Type switch
        {
            BuildType.Standard => 1,
            BuildType.Hybrid => definition.Mode.HybridSubdivision switch
            {
                HybridSubdivision.Single => 2,
                HybridSubdivision.Quarter => 3,
                HybridSubdivision.Sixteenth => 4,
                _ => 0
            },
            _ => 0
        };
    }

    /// <summary>
    /// Only tiled processing makes a hybrid build; single image, slice after export and any other
    /// mode build a heightmap.
    /// </summary>
    private static BuildType GetBuildType(ExportPlan plan)
    {
        return plan.ExecutionMode switch
        {
            ExportExecutionMode.DirectSingleImage => BuildType.Standard,
            ExportExecutionMode.SliceAfterExport => BuildType.Standard,
            ExportExecutionMode.TiledProcessing => BuildType.Hybrid,
            _ => BuildType.Standard
        };
    }

    /// <summary>
    /// Subdivision is None outside tiled processing; inside it, Auto and Conventional fall back to
    /// Quarter.
    /// </summary>
    private static HybridSubdivision GetHybridSubdivision(ExportPlan plan)
    {
        if (plan.ExecutionMode != ExportExecutionMode.TiledProcessing)
            return HybridSubdivision.None;

        return plan.ProcessingMode switch
        {
            ExportProcessingMode.HybridSingle => HybridSubdivision.Single,
            ExportProcessingMode.HybridQuarter => HybridSubdivision.Quarter,
            ExportProcessingMode.HybridSixteenth => HybridSubdivision.Sixteenth,
            _ => HybridSubdivision.Quarter
        };
    }

    /// <summary>
    /// Each listed change goes through UpdateAndSave, and scope changes through OnScopeChanged so
    /// the resolution follows the region first; all of them honour the updating guard.
    /// </summary>
    private void HookEvents()
    {
        cboScope.SelectionChanged += (_, _) => OnScopeChanged();
        cboResolution.SelectionChanged += (_, _) => UpdateAndSave();
        cboTile.SelectionChanged += (_, _) => UpdateAndSave();
        cboBlend.SelectionChanged += (_, _) => UpdateAndSave();
        cboOverlapingPixels.SelectionChanged += (_, _) => UpdateAndSave();
        cboProcessing.SelectionChanged += (_, _) => UpdateAndSave();
        lstOutput.SelectionChanged += (_, _) => UpdateAndSave();
        chkOpenFolder.Checked += (_, _) => UpdateAndSave();
        chkOpenFolder.Unchecked += (_, _) => UpdateAndSave();
        chkCopyTerrain.Checked += (_, _) => UpdateAndSave();
        chkCopyTerrain.Unchecked += (_, _) => UpdateAndSave();
        chkRemovePrimaryPortName.Checked += (_, _) => UpdateAndSave();
        chkRemovePrimaryPortName.Unchecked += (_, _) => UpdateAndSave();
        chkPrimeCopy.Checked += (_, _) => UpdateAndSave();
        chkPrimeCopy.Unchecked += (_, _) => UpdateAndSave();
        cboColorSpace.SelectionChanged += (_, _) => UpdateAndSave();
        lstOverwriteMode.SelectionChanged += (_, _) => UpdateAndSave();
    }

    /// <summary>
    /// Moves the resolution choice to the new region's size, or to the stored whole world
    /// resolution, under the guard so this selection does not save on its own; one UpdateAndSave
    /// then saves scope and resolution together.
    /// </summary>
    private void OnScopeChanged()
    {
        if (updating)
            return;

        var definition = EngineFacade.BuildDefinition;
        var region = GetSelectedRegion();

        updating = true;

        try
        {
            var resolution = region?.Size ?? definition.Sizing.Resolution;
            SelectComboBoxTag(cboResolution, resolution);
        }
        finally
        {
            updating = false;
        }

        definition.Scope.Portion = region;
        UpdateAndSave();
    }

    /// <summary>
    /// The plan is recomputed before saving so SaveToDefinition reads a plan that matches the
    /// controls.
    /// </summary>
    private void UpdateAndSave()
    {
        if (updating)
            return;

        UpdateExportUi();
        SaveToDefinition();
    }

    /// <summary>
    /// Fills empty selections: resolution index 2 is 2048, blend index 1 is 25%, processing index 0
    /// is Auto; these match the fallbacks of GetResolution and GetTileBlend.
    /// </summary>
    private void EnsureDefaults()
    {
        if (cboScope.SelectedIndex < 0 && cboScope.Items.Count > 0)
            cboScope.SelectedIndex = 0;

        if (lstOutput.SelectedIndex < 0 && lstOutput.Items.Count > 0)
            lstOutput.SelectedIndex = 0;

        if (cboResolution.SelectedIndex < 0 && cboResolution.Items.Count > 0)
            cboResolution.SelectedIndex = 2;

        if (cboBlend.SelectedIndex < 0 && cboBlend.Items.Count > 1)
            cboBlend.SelectedIndex = 1;

        if (cboProcessing.SelectedIndex < 0 && cboProcessing.Items.Count > 0)
            cboProcessing.SelectedIndex = 0;
    }

    /// <summary>
    /// Value changes are ignored while the box lacks keyboard focus, so values set by
    /// LoadFromDefinition are not written back to the terrain; only typed edits are.
    /// </summary>
    private void TxtHeightOnTextChanged(object sender)
    {
        if (sender is DalsaTec.Gaea.Controls.NumericTextBox { IsKeyboardFocusWithin: false })
            return;

        EngineFacade.Terrain.Height = txtHeight.Value;
        Log.Information($"Terrain Definition - Height: {EngineFacade.Terrain.Height}");

        UpdateMetricsLabel();
        UpdateCurrentNodePreview();
        BuildNotifier.RaiseChanged();
    }

    private void TxtWidthOnTextChanged(object sender)
    {
        if (sender is DalsaTec.Gaea.Controls.NumericTextBox { IsKeyboardFocusWithin: false })
            return;
        EngineFacade.Terrain.Width = txtWidth.Value;
        Log.Information($"Terrain Definition - Width: {EngineFacade.Terrain.Width}");

        UpdateMetricsLabel();
        UpdateCurrentNodePreview();
        BuildNotifier.RaiseChanged();
    }

    /// <summary>
    /// Schedules an update of all build definitions and, when a current one exists, passes it to
    /// B.SafelyBuildNode with both flags false.
    /// </summary>
    private static void UpdateCurrentNodePreview()
    {
        BuildOrchestrator.ResetAllNodes();
        if (EngineFacade.BuildDefinition != null)
            B.SafelyBuildNode(EngineFacade.Selected, false, false);
    }

    private void UpdateMetricsLabel()
    {
        if (txtMetrics == null)
            return;

        // A scale below 1 shows without a leading zero, such as .5, since ##.### has no required
        // integer digit; 00.00 pads the ratio, so 0.5 shows as 00.50.
        txtMetrics.Text =
            $"Real scale {EngineFacade.Terrain.Width / ProjectSession.SizingResolution.X:##.###}m/px\nHeight-Scale Ratio: {EngineFacade.Terrain.Height / EngineFacade.Terrain.Width:00.00}";
    }

    /// <summary>
    /// Builds a plan request from the current control values, caches the result, then applies it to
    /// the controls, the summary and the path preview in that order.
    /// </summary>
    private void UpdateExportUi()
    {
        if (updating)
            return;

        var plan = ExportPlanner.Create(new ExportPlanRequest
        {
            AreaName = GetSelectedText(cboScope),
            Resolution = GetResolution(),
            OutputMode = GetOutput(),
            ProcessingMode = GetProcessing(),
            TileSize = GetTileSizeOrNull(),
            Blend = GetTileBlend(),
            Overlap = GetOverlap()
        });

        currentPlan = plan;

        ApplyPlanToUi(plan);
        UpdateReadout(readout, plan);
        UpdateLocationPreview();
    }

    /// <summary>
    /// Location edits refresh the preview and save without recomputing the plan, since the plan
    /// request does not include the path.
    /// </summary>
    private void TxtLocation_TextChanged(object sender,
        TextChangedEventArgs e)
    {
        if (updating)
            return;

        UpdateLocationPreview();
        SaveToDefinition();
    }

    /// <summary>
    /// Shows the resolved output folder for the token path, or one of three messages; each later
    /// check replaces the text an earlier one set.
    /// </summary>
    private void UpdateLocationPreview()
    {
        if (txtPathPreview == null)
            return;

        var raw = txtLocation.Text;
        // Trailing backslashes are dropped before the token check, so a path ending in "[+++]\"
        // still counts as ending in the token.
        raw = raw.TrimEnd('\\');
        // The warning appears once more than two characters follow the token. For
        // "<Builds>\[Filename]\[+++]" the token starts at 20 and the length is 25, and 20 < 18 is
        // false, so no warning.
        if (raw.Contains("[+++]") && raw.IndexOf("[+++]") < raw.Length - 7)
        {
            txtPathPreview.Text = "WARNING: [+++] can only be added at the end of the path.";
            return;
        }

        var pathReq = new ExportContext
        {
            OutputName = raw,
            SourceFilePath = EngineFacade.Filename,
            BuildsDirectory = ProjectSession.ProjectDirectory,
            Seed = ProjectSession.RandomSeed,
            TargetResolution = GetResolution().ToResolution(),
            Portion = EngineFacade.BuildDefinition.Scope.Portion
        };

        var impl = new OutputPathResolver(pathReq);
        var dir = impl.ResolveOutputFolder();
        txtPathPreview.Text = dir;

        // More than one colon is rejected, leaving room only for the drive letter colon.
        if (!FileUtils.HasInvalidPathChars(dir) || dir.Count(x => x == ':') > 1)
        {
            txtPathPreview.Text = "INVALID PATH. Check the path for illegal characters.";
        }

        // Paths starting with two backslashes are UNC paths; this message replaces any earlier
        // one.
        if (dir.StartsWith("\\\\"))
        {
            txtPathPreview.Text = "UNC PATHS ARE NOT SUPPORTED.";
        }

        // The risky path button shows whenever the resolved path contains special characters, even
        // when a message has replaced the preview.
        btnRiskyPath.Visibility = FileUtils.ContainsSpecialCharacters(dir).ToVisibility();
    }

    /// <summary>
    /// Gives the location box a context menu with a disabled Presets header followed by one entry
    /// per path preset.
    /// </summary>
    internal void LoadLocationPresets()
    {
        txtLocation.ContextMenu = null;

        var contextMenu = new ContextMenu();

        var header = new MenuItem
        {
            Header = "Presets",
            IsEnabled = false,
        };
        contextMenu.Items.Add(header);

        foreach (var preset in PathPresets)
        {
            var item = new MenuItem()
            {
                Header = preset
            };
            item.Click += MiAddPreset_Click;
            contextMenu.Items.Add(item);
        }

        txtLocation.ContextMenu = contextMenu;
    }

    /// <summary>
    /// Setting Text raises TxtLocation_TextChanged, which refreshes the preview and also saves
    /// unless updating is set.
    /// </summary>
    private void MiAddPreset_Click(object sender,
        RoutedEventArgs e)
    {
        var preset = sender is MenuItem item ? item.Header.ToString() : null;
        if (preset != null)
        {
            txtLocation.Text = preset;
            EngineFacade.BuildDefinition.Output.Destination = preset;
        }
    }

    /// <summary>
    /// Opens the preset menu of the location box as a right click would.
    /// </summary>
    private void BtnLocation_OnClick(object sender,
        RoutedEventArgs e)
    {
        if (txtLocation.ContextMenu != null)
            txtLocation.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// The dialog is seeded only when the location text is an existing folder; a token path such as
    /// "&lt;Builds&gt;\[Filename]" is not one, so the dialog opens at its own default. A chosen
    /// folder replaces the tokens with a literal path.
    /// </summary>
    private void BtnBrowse_OnClick(object sender,
        RoutedEventArgs e)
    {
        string? defaultPath = null;
        if (!string.IsNullOrEmpty(txtLocation.Text) && Directory.Exists(txtLocation.Text))
            defaultPath = txtLocation.Text;

        var browseFileDialog = new Microsoft.Win32.OpenFolderDialog
        {
            FolderName = defaultPath,
            InitialDirectory = defaultPath,
            Title = "Select the folder under which multiple build folders will be stored and organized."
        };
        // InitialDirectory is cleared when it does not exist, which also covers the null case.
        if (!Directory.Exists(browseFileDialog.InitialDirectory))
            browseFileDialog.InitialDirectory = null;

        if (browseFileDialog.ShowDialog() == false)
        {
            return;
        }

        if (browseFileDialog.FolderName != null)
        {
            txtLocation.Text = browseFileDialog.FolderName;
            EngineFacade.BuildDefinition.Output.Destination = browseFileDialog.FolderName;
        }
    }

    /// <summary>
    /// Enables the output and processing items the plan allows and mirrors its choices into the
    /// controls under the guard, so these selection changes do not re-enter UpdateAndSave. A region
    /// or restricted tile output hides all output and tile controls; single image hides only the
    /// tile controls.
    /// </summary>
    private void ApplyPlanToUi(ExportPlan plan)
    {
        updating = true;
        SetOutputOptionEnabled(0, plan.SingleImageAllowed);
        SetProcessingOptionEnabled(1, plan.DirectProcessingAllowed);

        var outputIndex = plan.OutputMode == ExportOutputMode.TileExport ? 1 : 0;
        if (lstOutput.SelectedIndex != outputIndex)
            lstOutput.SelectedIndex = outputIndex;

        var processingIndex = GetProcessingIndex(plan.ProcessingMode);
        if (cboProcessing.SelectedIndex != processingIndex)
            cboProcessing.SelectedIndex = processingIndex;

        RebuildTileSizeList(plan);

        if (GetSelectedRegion() != null || EngineFacade.IsTileOutputRestricted())
        {
            dockOutput.Collapse();
            tileSettings.Collapse();
            cboProcessing.Collapse();
            expTiles.Collapse();
        }
        else
        {
            dockOutput.Visible();
            if (plan.OutputMode == ExportOutputMode.SingleImage)
            {
                tileSettings.Collapse();
                cboProcessing.Collapse();
                expTiles.Collapse();
            }
            else
            {
                tileSettings.Visible();
                cboProcessing.Visible();
                expTiles.Visible();
            }
        }

        // A risky build also hides the processing chooser.
        if (EngineFacade.IsRiskyBuild())
            cboProcessing.Visibility = Visibility.Collapsed;
        updating = false;
    }

    /// <summary>
    /// Rebuilds the tile size list only when plan.ValidTileSizes differs from the current item tags
    /// in count or order, then selects the plan's tile size, else the previous one, else the first
    /// item.
    /// </summary>
    private void RebuildTileSizeList(ExportPlan plan)
    {
        var currentTileSize = GetTileSize();

        var sameSizes = cboTile.Items.Count == plan.ValidTileSizes.Count;
        if (sameSizes)
        {
            for (var i = 0; i < cboTile.Items.Count; i++)
            {
                if (cboTile.Items[i] is not ComboBoxItem item || GetComboTagInt(item) != plan.ValidTileSizes[i])
                {
                    sameSizes = false;
                    break;
                }
            }
        }

        if (!sameSizes)
        {
            cboTile.Items.Clear();
            foreach (var tileSize in plan.ValidTileSizes)
            {
                // The 00 format only pads small sizes: 1024 shows as "1024 x 1024", 8 as "08 x
                // 08".
                cboTile.Items.Add(new ComboBoxItem
                {
                    Content = $"{tileSize:00} x {tileSize:00}",
                    Tag = tileSize
                });
            }
        }

        var selectedTile = plan.TileSize > 0 ? plan.TileSize : currentTileSize;
        SelectTileResolution(selectedTile);

        if (cboTile.SelectedItem == null && cboTile.Items.Count > 0)
            cboTile.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the item whose Tag equals tileSize, or clears the selection to -1 when none does.
    /// </summary>
    private void SelectTileResolution(int tileSize)
    {
        for (var i = 0; i < cboTile.Items.Count; i++)
        {
            if (cboTile.Items[i] is not ComboBoxItem item)
                continue;

            if (GetComboTagInt(item) == tileSize)
            {
                cboTile.SelectedIndex = i;
                return;
            }
        }

        cboTile.SelectedIndex = -1;
    }

    /// <summary>
    /// Writes the summary as runs: area and final size always; details only for the whole world,
    /// short for a single image, otherwise plan messages, bucket or source figures by execution
    /// mode, then tile counts, blend and overlap.
    /// </summary>
    internal void UpdateReadout(TextBlock target, ExportPlan plan)
    {
        target.ClearRuns();
        target.AddRun("Area", plan.Request.AreaName ?? "");
        target.AddRun("Final size", $"{plan.Resolution:00} x {plan.Resolution:00}");

        // Any area whose name differs from the whole world label, a region included, stops after
        // area and size; a region named exactly like the label would go on.
        if (plan.Request.AreaName != WholeWorldLabel)
            return;
        if (plan.OutputMode == ExportOutputMode.SingleImage)
        {
            target.AddRun("Output", "Single image");
            target.AddRun("Mode", "Direct processing");
            return;
        }

        target.Linebreak();
        target.AddRun("Output", "Image tiles");
        target.AddRun("Mode", GetExecutionModeLabel(plan.ExecutionMode) ?? "");
        target.Linebreak();
        foreach (var message in plan.Messages)
            target.AddInfo(message);

        target.Linebreak();
        // Bucket figures appear only for tiled processing; slice after export shows the full
        // resolution source image instead.
        if (plan.ExecutionMode == ExportExecutionMode.TiledProcessing)
        {
            target.AddRun("Processing bucket", $"{plan.BucketSize:00} x {plan.BucketSize:00}");
            target.AddRun("Processing buckets", $"{plan.BucketsPerSide} x {plan.BucketsPerSide} ({plan.BucketCount:00})");
            target.AddRun("Tiles per bucket", $"{plan.TilesPerBucketSide} x {plan.TilesPerBucketSide} ({plan.TilesPerBucket:00})");
        }
        else if (plan.ExecutionMode == ExportExecutionMode.SliceAfterExport)
        {
            target.AddRun("Source image", $"{plan.Resolution:00} x {plan.Resolution:00}");
        }

        target.Linebreak();
        target.AddRun("Export tile", $"{plan.TileSize:00} x {plan.TileSize:00}");
        target.AddRun("Export tiles", $"{plan.TilesPerSide} x {plan.TilesPerSide} ({plan.TileCount:00} files)");
        // P0 prints the blend as a whole percent, 0.25 as 25 in the current culture's percent
        // format, and 0 as None; an overlap of 3 shows as "03px".
        target.AddRun("Blend", plan.Blend > 0 ? $"{plan.Blend:P0}" : "None");
        target.AddRun("Overlap", plan.OverlapPixels > 0 ? $"{plan.OverlapPixels:00}px" : "None");
    }


    private static string GetExecutionModeLabel(ExportExecutionMode mode)
    {
        return mode switch
        {
            ExportExecutionMode.DirectSingleImage => "Direct processing",
            ExportExecutionMode.SliceAfterExport => "Slice after export",
            ExportExecutionMode.TiledProcessing => "Tiled processing",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Index 1 is image tiles; anything else, including no selection, is single image.
    /// </summary>
    private ExportOutputMode GetOutput()
    {
        return lstOutput.SelectedIndex == 1 ? ExportOutputMode.TileExport : ExportOutputMode.SingleImage;
    }

    /// <summary>
    /// Indexes follow the order of cboProcessing's items; no selection (-1) and index 0 both mean
    /// Auto. GetProcessingIndex below is the inverse mapping.
    /// </summary>
    private ExportProcessingMode GetProcessing()
    {
        return cboProcessing.SelectedIndex switch
        {
            1 => ExportProcessingMode.Conventional,
            2 => ExportProcessingMode.HybridSingle,
            3 => ExportProcessingMode.HybridQuarter,
            4 => ExportProcessingMode.HybridSixteenth,
            _ => ExportProcessingMode.Auto
        };
    }

    private static int GetProcessingIndex(ExportProcessingMode mode)
    {
        return mode switch
        {
            ExportProcessingMode.Conventional => 1,
            ExportProcessingMode.HybridSingle => 2,
            ExportProcessingMode.HybridQuarter => 3,
            ExportProcessingMode.HybridSixteenth => 4,
            _ => 0
        };
    }

    /// <summary>
    /// The XAML tag is the string "2048" and the like, parsed by GetComboTagInt; 2048 is used when
    /// nothing is selected.
    /// </summary>
    internal int GetResolution()
    {
        return GetSelectedTagInt(cboResolution, 2048);
    }

    private int GetTileSize() => GetSelectedTagInt(cboTile, 0);

    /// <summary>
    /// A tile size of 0 means none chosen and goes to the planner as null.
    /// </summary>
    private int? GetTileSizeOrNull()
    {
        var tileSize = GetTileSize();
        return tileSize > 0 ? tileSize : null;
    }

    private double GetTileBlend() => GetSelectedTagDouble(cboBlend, .25);

    /// <summary>
    /// The overlap items run 0 to 4, so the index is the overlap in pixels.
    /// </summary>
    private int GetOverlap() => cboOverlapingPixels.SelectedIndex;

    private static int GetSelectedTagInt(ComboBox comboBox,
        int fallback)
    {
        if (comboBox.SelectedItem is not ComboBoxItem item)
            return fallback;

        return GetComboTagInt(item, fallback);
    }

    /// <summary>
    /// XAML tags are strings, so "0.25" is parsed with the invariant culture and reads the same
    /// where a comma is the decimal separator.
    /// </summary>
    private static double GetSelectedTagDouble(ComboBox comboBox,
        double fallback)
    {
        if (comboBox.SelectedItem is not ComboBoxItem item)
            return fallback;

        switch (item.Tag)
        {
            case double value:
                return value;
            case float value:
                return value;
            case decimal value:
                return (double)value;
            case int value:
                return value;
            case string value when double.TryParse(value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed):
                return parsed;
            default:
                return fallback;
        }
    }

    /// <summary>
    /// Fallback 0 is never a valid tile size, so tile lookups treat items without a readable Tag as
    /// no match.
    /// </summary>
    private static int GetComboTagInt(object item)
    {
        return GetComboTagInt(item, 0);
    }

    /// <summary>
    /// Reads an integer Tag: int as is, long and double by cast (2048.7 becomes 2048), strings
    /// parsed with the invariant culture; anything else, or an item that is not a ComboBoxItem,
    /// gives fallback.
    /// </summary>
    private static int GetComboTagInt(object item,
        int fallback)
    {
        if (item is not ComboBoxItem comboBoxItem)
            return fallback;

        switch (comboBoxItem.Tag)
        {
            case int value:
                return value;
            case long value:
                return (int)value;
            case double value:
                return (int)value;
            case string value when int.TryParse(value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var parsed):
                return parsed;
            default:
                return fallback;
        }
    }

    /// <summary>
    /// Falls back to the whole world label when nothing is selected or the content is null.
    /// </summary>
    private static string GetSelectedText(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is not ComboBoxItem item)
            return WholeWorldLabel;

        return item.Content?.ToString() ?? WholeWorldLabel;
    }

    /// <summary>
    /// Out of range indexes and unexpected item types are ignored; a disabled item is also dimmed
    /// to 35% opacity.
    /// </summary>
    private void SetOutputOptionEnabled(int index,
        bool enabled)
    {
        if (lstOutput.Items.Count <= index)
            return;
        if (lstOutput.Items[index] is not ListBoxItem item)
            return;

        item.IsEnabled = enabled;
        item.Opacity = enabled ? 1 : .35;
    }

    private void SetProcessingOptionEnabled(int index,
        bool enabled)
    {
        if (cboProcessing.Items.Count <= index)
            return;
        if (cboProcessing.Items[index] is not ComboBoxItem item)
            return;

        item.IsEnabled = enabled;
        item.Opacity = enabled ? 1 : .35;
    }

    /// <summary>
    /// Returns the cached plan, building one from the controls only when none exists yet; a cached
    /// plan is not refreshed here.
    /// </summary>
    public ExportPlan GetCurrentPlan()
    {
        return currentPlan ??= ExportPlanner.Create(new ExportPlanRequest
        {
            AreaName = GetSelectedText(cboScope),
            Resolution = GetResolution(),
            OutputMode = GetOutput(),
            ProcessingMode = GetProcessing(),
            TileSize = GetTileSizeOrNull(),
            Blend = GetTileBlend(),
            Overlap = GetOverlap()
        });
    }

    public ExportPlan GetFromBuildDefinition()
    {
        return ExportPlanner.GetCurrentPlanFromBuildDefinition();
    }

    private void TxtTilePattern_TextChanged(object sender,
        TextChangedEventArgs e)
    {
        UpdateTilePatternPreview();
    }

    /// <summary>
    /// Writes the pattern text into the definition and previews the name of tile (0,0), with two
    /// digit padding when checked and the bucket count passed along, shown as "FileName" plus the
    /// suffix plus ".ext".
    /// </summary>
    private void UpdateTilePatternPreview()
    {
        EngineFacade.BuildDefinition.Tiles.Naming.Pattern = txtTilePattern.Text;
        var buildingpt = new Point(0, 0);
        var zeroIndex = chkTileZeroIndex.IsChecked();
        var padDigits = chkTilePadDigits.IsChecked() == true ? 2 : 1;
        var suffix = TilingHelpers.ExpandTilePattern((int)buildingpt.X, (int)buildingpt.Y,
            EngineFacade.BuildDefinition.Tiles.Naming.Pattern, zeroIndex,
            padDigits, EngineFacade.BuildDefinition.Sizing.BucketCount, true);
        txtSuffixPreview.Text = $"FileName{suffix}.ext";
    }

    /// <summary>
    /// Same menu layout as the location presets, built from NamingPresets.
    /// </summary>
    internal void LoadTilePatternPresets()
    {
        txtTilePattern.ContextMenu = null;

        var contextMenu = new ContextMenu();

        var header = new MenuItem
        {
            Header = "Presets",
            IsEnabled = false,
        };
        contextMenu.Items.Add(header);

        foreach (var preset in NamingPresets)
        {
            var item = new MenuItem()
            {
                Header = preset
            };
            item.Click += MiAddTilePatternPreset_Click;
            contextMenu.Items.Add(item);
        }

        txtTilePattern.ContextMenu = contextMenu;
    }

    /// <summary>
    /// Sets both the pattern box and the definition's naming pattern from the clicked preset's
    /// header.
    /// </summary>
    private void MiAddTilePatternPreset_Click(object sender,
        RoutedEventArgs e)
    {
        var preset = sender is MenuItem item ? item.Header.ToString() : null;
        if (preset != null)
        {
            txtTilePattern.Text = preset;
            EngineFacade.BuildDefinition.Tiles.Naming.Pattern = preset;
        }
    }

    /// <summary>
    /// Opens the pattern preset menu as a right click would.
    /// </summary>
    private void BtnTilePattern_OnClick(object sender,
        RoutedEventArgs e)
    {
        if (txtTilePattern.ContextMenu != null)
            txtTilePattern.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Opens the region window modally, owned by the shell.
    /// </summary>
    private void ShowBuildRegions(object sender,
        RoutedEventArgs e)
    {
        var window = new RegionWindow
        {
            Owner = AppGlobals.Shell
        };
        window.ShowDialog();
    }

    /// <summary>
    /// Clicking the path preview runs the shell action named "build.open-folder".
    /// </summary>
    private void TxtPathPreview_OnMouseLeftButtonUp(object sender,
        MouseButtonEventArgs e)
    {
        Commands.QActions.Execute("build.open-folder");
    }

    /// <summary>
    /// Raised at the end of SaveToDefinition and Reload, with this panel as sender.
    /// </summary>
    public event SettingsSavedHandler SettingsSaved;

    public delegate void SettingsSavedHandler(object? sender);

    protected virtual void RaiseSettingsSaved()
    {
        SettingsSaved?.Invoke(this);
    }

    /// <summary>
    /// The button is shown only when UpdateLocationPreview finds special characters in the path;
    /// the message is informational and the path is kept as entered.
    /// </summary>
    private void BtnRiskyPath_OnClick(object sender,
        RoutedEventArgs e)
    {
        MboxService.MBox(this,
            "Gaea supports Unicode filenames and paths. However, some third-party libraries used for exporting certain file formats have limitations when handling non-English characters or special symbols.\n\nYou can continue with your selected path. If the export fails, please try an alternative path using basic Latin letters, numbers, and underscores.\n\nWe apologize for this inconvenience.",
            "Path has Risky Characters", MessageBoxButton.OK, QTaskDialogIcon.Warning);
    }
}
