/*
 * Code-behind for a WPF build settings panel that keeps the panel's controls and G.BuildDefinition
 * in step, and also manages named build profiles and the output path and tile-name previews.
 * Control selections go into an ExportPlanRequest, and ExportPlanner turns that into an
 * ExportPlan. The plan is cached, pushed back onto the controls, shown in a readout, and then
 * written into the definition by SaveToDefinition. The shared updating flag marks stretches where
 * the code itself is setting control values, and the hooked handlers return early during them, so
 * a half-loaded panel is never saved. OnLoaded fixes the startup order: presets, event hooks,
 * guarded defaults, first plan, then the stored definition and the profiles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;
using Gaea.Licensing;
using DalsaTec.Deferred;
using AquaControls2;
using DalsaTec;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Launcher;
using DalsaTec.Gaea.Types;
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx;
using DalsaTec.Gaea.Nodes.Terrains;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Documents;
using DalsaTec.Gaea.Exporting;
using DalsaTec.Gaea.Terrains;
using DalsaTec.Gaea.Scripting;
using DalsaTec.Gaea.Services;
using DalsaTec.Gaea.Swarm;
using DalsaTec.Gaea.Swarm.Builders;
using DalsaTec.Gaea.Swarm.Controls;
using DalsaTec.Gaea.Swarm.Elements;
using DalsaTec.Gaea.Swarm.Types;
using DalsaTec.Gaea.Swarm.Services;
using DalsaTec.Gaea.Startup;
using DalsaTec.Gaea.Swarm.Progress;
using DalsaTec.Gaea.Workflows;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Builders;
using DalsaTec.Gaea.Engine.Nodes;
using DalsaTec.Gaea.Engine.Renderers;
using DalsaTec.Gaea.Engine.Terrains;
using DalsaTec.Gaea.Viewport;

namespace DalsaTec.Gaea.Areas
{
public partial class BuildArea : Area
{
  /// <summary>
  /// Set while the code itself changes controls. UpdateAndSave, OnScopeChanged, UpdateExportUi and
  /// TxtLocation_TextChanged all return at once while it is true, so selection events raised by
  /// loading or plan application never trigger a save.
  /// </summary>
  private bool updating;
  /// <summary>
  /// Holds the plan built by the last UpdateExportUi call. GetCurrentPlan only builds a new plan
  /// when this is null, so SaveToDefinition sees the controls as they were at that call.
  /// </summary>
  private ExportPlan currentPlan;

  /// <summary>
  /// Called at the end of SaveToDefinition and Reload. With no subscribers the null-conditional
  /// call does nothing.
  /// </summary>
  protected virtual void RaiseSettingsSaved()
  {
    SettingsSaved?.Invoke(this);
  }

  public BuildArea()
  {
    InitializeComponent();
    // Presets, event hooks and the first load are deferred to OnLoaded.
    this.Loaded += OnLoaded;
  }

  private int _currentProfile = -1;
  /// <summary>
  /// This text is used as scope item 0, as the fallback area name in GetSelectedText, and as the
  /// test in UpdateReadout that decides whether tile details are shown, so all three depend on it.
  /// </summary>
  private const string WholeWorldLabel = "Whole World";

  /// <summary>
  /// Name of the profile last picked from the menu, and it drives the check icon. RemoveProfile
  /// sets it to null and Reload(true) sets it to an empty string, so neither value matches any
  /// profile.
  /// </summary>
  internal string SelectedProfile;

  /// <summary>
  /// Rebuilds the profiles menu from scratch on every call. It adds the create entry and a
  /// separator, then one removable item per stored profile, or a disabled placeholder when the
  /// dictionary is empty.
  /// </summary>
  private void LoadBuildProfiles()
  {
    miBuildProfiles.Items.Clear();

    var addProfile = new MenuItem
    {
      Header = "Create Profile",
      ToolTip = "Create a build profile using the current settings. If a profile with the same name exists, you'll be asked to confirm overwriting it."
    };
    addProfile.Click += MiCreateProfile_Click;
    miBuildProfiles.Items.Add(addProfile);
    miBuildProfiles.Items.Add(new Separator());

    foreach (var profile in G.CurrentTerrain.BuildProfiles)
    {
      // Each pair of select and remove callbacks captures this per-profile local, so every menu
      // item acts on its own name.
      var profileName = profile.Key;
      var item = new RemovableMenuItem(
        () =>
        {
          // SelectedProfile is set before ShowProfile because ShowProfile reaches
          // LoadBuildProfiles through LoadFromDefinition, and the rebuilt menu reads this field to
          // place the check icon.
          SelectedProfile = profileName;

          ShowProfile(profileName);

          UpdateProfileSelection(miBuildProfiles);
          G.MarkDirty();
        },
        () =>
        {
          RemoveProfile(profileName);
        })
      {
        Header = profileName,
        Tag = profileName,
        Icon = SelectedProfile == profileName ? "check" : null
      };

      miBuildProfiles.Items.Add(item);

    }

    if (G.CurrentTerrain.BuildProfiles.Count == 0)
      miBuildProfiles.Items.Add(new MenuItem
      {
        Header = "No Build Profiles Found...",
        IsEnabled = false
      });

  }

  /// <summary>
  /// The Tag of each removable item holds the profile name. The static Equals compares it with
  /// SelectedProfile, so a null on either side just leaves the icon off.
  /// </summary>
  private void UpdateProfileSelection(MenuItem menu)
  {
    foreach (var item in menu.Items.OfType<RemovableMenuItem>())
      item.Icon = Equals(item.Tag, SelectedProfile) ? "check" : null;
  }

  /// <summary>
  /// Returns null when the dialog is not confirmed. Otherwise it returns the dialog's "InputBox"
  /// value as a string, and an empty entry comes back as an empty name.
  /// </summary>
  private string RequestProfileName(string existing = "")
  {
    var dialog = new InputBox("Profile name", existing);

    if (dialog.ShowDialog() != true)
      return null;


    return dialog.Values["InputBox"].ToString();
  }

  /// <summary>
  /// Flow: ask for a name, make sure the dictionary exists, confirm any overwrite, write the
  /// current controls into G.BuildDefinition, store the result of Clone() under the name, and
  /// rebuild the menu.
  /// </summary>
  private void MiCreateProfile_Click(object sender, RoutedEventArgs e)
  {

    var name = RequestProfileName();
    if (name == null)
      return;

    G.CurrentTerrain.BuildProfiles ??= [];
    if (G.CurrentTerrain.BuildProfiles.ContainsKey(name))
    {
      // .Result waits for the answer. Cancel or No aborts before anything is written. Yes carries
      // on and replaces the existing entry.
      var g = MboxService.MBox(this, "A profile with this name already exists. Do you want to overwrite it?", "Overwrite " + name, MessageBoxButton.YesNo, QTaskDialogIcon.Information).Result;
      if (g == QTaskDialogButtonResult.Cancel || g == QTaskDialogButtonResult.No)
        return;
    }

    // This must run before the clone so the stored profile holds the current control state rather
    // than the last saved one.
    SaveBuildDefinition();

    // The Clone() result is stored rather than the live definition, so later panel edits change
    // G.BuildDefinition and not this entry.
    G.CurrentTerrain.BuildProfiles[name] =
      (BuildDefinition)G.BuildDefinition.Clone();

    LoadBuildProfiles();
  }

  /// <summary>
  /// Copies the checkboxes and combos into G.BuildDefinition for profile creation. Scope index 0
  /// means the whole world: Portion is cleared, and the mode is Batch unless a hybrid subdivision
  /// is set, in which case it is Hybrid. Any other scope gives Region mode with the selected region
  /// and a single output.
  /// </summary>
  private void SaveBuildDefinition()
  {
    var definition = G.BuildDefinition;
    definition.Runtime.PostBuildScript = string.Empty;
    definition.Runtime.OpenFolder = chkOpenFolder.IsChecked();
    definition.Runtime.CopyTerrain = chkCopyTerrain.IsChecked();
    definition.Output.MaintainPrimeFolder = chkPrimeCopy.IsChecked();
    // The color space is stored by index. This relies on LoadFromDefinition filling cboColorSpace
    // in enum order, so that index equals enum value.
    definition.Output.ColorSpace = (Colorspace)cboColorSpace.SelectedIndex;
    if (cboScope.SelectedIndex == 0)
    {
      definition.Scope.Portion = null;

      if (lstOutput.SelectedIndex == 0)
      {
        definition.Mode.Type = definition.Mode.HybridSubdivision == HybridSubdivision.None
          ? BuildType.Batch
          : BuildType.Hybrid;
        definition.Output.Type = OutputType.Single;
      }
      else
      {
        definition.Mode.Type = definition.Mode.HybridSubdivision == HybridSubdivision.None
          ? BuildType.Batch
          : BuildType.Hybrid;
        definition.Output.Type = OutputType.Multiple;
      }
    }
    else
    {
      definition.Mode.Type = BuildType.Region;
      definition.Scope.Portion = GetSelectedRegion();
      definition.Output.Type = OutputType.Single;
    }

    definition.Tiles.Naming.PadDigits = chkTilePadDigits.IsChecked();
    definition.Tiles.Naming.ZeroIndex = chkTileZeroIndex.IsChecked();
    definition.Tiles.FlipY = chkTileFlipY.IsChecked();
    definition.Output.OrganizeFiles = (OrganizeFiles)cboTileOrganization.SelectedIndex;
    definition.Runtime.PreserveTiledCache = chkTilePreserveCache.IsChecked();
    definition.Tiles.OverlappingPixels = cboOverlapingPixels.SelectedIndex;
    // The final Output.Type is the enum value at lstOutput's index, replacing the value the scope
    // branch chose above.
    definition.Output.Type = (OutputType)lstOutput.SelectedIndex;
    definition.Output.RemovePrimaryPortName = chkRemovePrimaryPortName.IsChecked();

    // For a tile grid, TilesPerSide is clamped to at least 1. For example, TilesPerSide 0 gives 1,
    // and a single-image plan also gives 1.
    definition.Tiles.CountPerAxis =
      GetCurrentPlan().OutputMode == ExportOutputMode.TileGrid
        ? Math.Max(1, GetCurrentPlan().TilesPerSide)
        : 1;

    // This block comes last so that the limiting export mode wins: it forces a whole-world Batch
    // build with no subdivision, whatever the controls said.
    if (G.IsLimitingExportMode())
    {
      definition.Mode.HybridSubdivision = HybridSubdivision.None;
      definition.Mode.Type = BuildType.Batch;
      definition.Scope.Portion = null;
    }

    G.MarkDirty();
  }

  /// <summary>
  /// Replaces the terrain's build definition with a clone of the named profile and copies that
  /// clone's Portion onto G.BuildDefinition. It then rebuilds the plan and reloads the controls.
  /// The name must exist in BuildProfiles, because the indexer is used directly.
  /// </summary>
  private void ShowProfile(string profileName)
  {
    G.CurrentTerrain.BuildDefinition = (BuildDefinition)G.CurrentTerrain.BuildProfiles[profileName].Clone();
    G.BuildDefinition.Scope.Portion = G.CurrentTerrain.BuildDefinition.Scope.Portion;
    UpdateExportUi();
    LoadFromDefinition();
  }

  /// <summary>
  /// An unknown name is ignored. Otherwise the U.Add entry is recorded before the profile is
  /// removed, the selection is dropped if it pointed at this profile, the document is marked dirty,
  /// and the menu is rebuilt.
  /// </summary>
  private void RemoveProfile(string profileName)
  {
    var profiles = G.CurrentTerrain.BuildProfiles;
    if (!profiles.ContainsKey(profileName))
      return;

    U.Add(U.GraphModified($"Build profile {profileName} removed"));

    profiles.Remove(profileName);

    if (SelectedProfile == profileName)
      SelectedProfile = null;

    G.MarkDirty();
    LoadBuildProfiles();
  }

  internal string GetSelectedProfile() => SelectedProfile;

  /// <summary>
  /// Pushes G.BuildDefinition into the controls and then notifies SettingsSaved subscribers without
  /// writing the controls back. resetProfile clears the profile selection first.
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

  private void Execute(object sender, RoutedEventArgs e)
  {
    O.Shell.ExecuteActionFromElement(sender);
  }

  /// <summary>
  /// Fills every control from G.BuildDefinition inside the updating guard. Empty destination or
  /// tile pattern values are given defaults, and those defaults are written back into the
  /// definition. Only after the guard is released are the tile combo, profiles menu, plan and
  /// pattern preview refreshed.
  /// </summary>
  private void LoadFromDefinition()
  {
    var definition = G.BuildDefinition;
    updating = true;
    try
    {
      LoadScopeItems(definition.Scope.Position);
      // When a region is the scope, its own Size is shown as the resolution instead of the
      // whole-world Sizing.Resolution.
      var selectedResolution = (definition.Scope.Portion as Region)?.Size ?? definition.Sizing.Resolution;
      SelectComboBoxTag(cboResolution, selectedResolution);
      lstOutput.SelectedIndex = definition.Output.Type == OutputType.Multiple ? 1 : 0;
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
      txtTilePattern.Text =  definition.Tiles.Naming.Pattern;
      txtWidth.Value = G.Terrain.Width;
      txtHeight.Value = G.Terrain.Height;
      // Integer division: a 4096 resolution with 1024 tiles gives 4 tiles per axis.
      definition.Tiles.CountPerAxis = definition.Sizing.Resolution / definition.Tiles.Resolution;
      if (string.IsNullOrEmpty(definition.Output.Destination))
      {
        txtLocation.Text = "<Builds>\\[Filename]\\[+++]";
        G.BuildDefinition.Output.Destination = txtLocation.Text;
      }
      else
      {
        txtLocation.Text = G.BuildDefinition.Output.Destination;
      }
      if (string.IsNullOrEmpty(G.BuildDefinition.Tiles.Naming.Pattern))
      {
        txtTilePattern.Text = "_y[y]_x[x]";
        G.BuildDefinition.Tiles.Naming.Pattern = txtTilePattern.Text;
      }

      // The list is rebuilt with 40 entries named after enum values 0 to 39, so SelectedIndex and
      // the Colorspace value map one to one in both directions.
      cboColorSpace.Items.Clear();
      for (var i = 0; i < 40; i++)
      {
        cboColorSpace.Items.Add(new ComboBoxItem()
        {
          Content = ((Colorspace)i).ToString()
        });
      }
      cboColorSpace.SelectedIndex = (int)G.BuildDefinition.Output.ColorSpace;
      cboOverlapingPixels.SelectedIndex = G.BuildDefinition.Tiles.OverlappingPixels;
      // Allow maps to item 0, and every other overwrite mode maps to item 1. SaveToDefinition
      // reverses this as 0 to Allow and anything else to Prevent.
      lstOverwriteMode.SelectedIndex = G.BuildDefinition.Output.OverwriteMode == OverwriteMode.Allow ? 0 : 1;
    }
    finally
    {
      updating = false;
    }

    // This runs after the guard is released, so a selection change in cboTile here can reach
    // UpdateAndSave once HookEvents has wired it.
    SelectTileResolution(definition.Tiles.Resolution);
    LoadBuildProfiles();
    UpdateExportUi();
    UpdateTilePatternPreview();
  }

  /// <summary>
  /// Writes the cached plan and the controls into G.BuildDefinition. Build type and subdivision
  /// come from the plan's execution and processing modes. A zero bucket or tile size falls back to
  /// the plan resolution: with resolution 8192 and BucketSize 0, BucketResolution becomes 8192.
  /// SettingsSaved is raised at the end.
  /// </summary>
  public void SaveToDefinition()
  {
    // GetCurrentPlan returns the cached plan, which is why UpdateAndSave refreshes it through
    // UpdateExportUi before calling here.
    ExportPlan plan = GetCurrentPlan();
    var definition = G.BuildDefinition;
    var region = GetSelectedRegion();

    definition.Mode.Type = GetBuildType(plan);
    definition.Mode.HybridSubdivision = GetHybridSubdivision(plan);
    // With no region the position becomes a zero Float2, which SelectScope later reads back as the
    // whole world.
    definition.Scope.Position = region?.ProportionatePosition ?? new Float2();
    definition.Scope.Portion = region;
    definition.Output.Destination = txtLocation.Text;

    if (region != null)
    {
      // The region is the same object stored in G.Terrain.Regions, so its Size changes on the
      // terrain itself. Sizing.Resolution is left alone for region builds.
      region.Size = plan.Resolution;
    }
    else
    {
      definition.Sizing.Resolution = plan.Resolution;
    }

    definition.Scope.Portion = region;
    definition.Sizing.BakeResolution = plan.Resolution;
    definition.Sizing.BucketResolution = plan.BucketSize > 0 ? plan.BucketSize : plan.Resolution;
    definition.Sizing.EdgeBlending = (float)plan.Blend;
    definition.Tiles.Resolution = plan.TileSize > 0 ? plan.TileSize : plan.Resolution;
    definition.Tiles.CountPerAxis = plan.OutputMode == ExportOutputMode.TileGrid
      ? Math.Max(1, plan.TilesPerSide)
      : 1;
    definition.Tiles.OverlappingPixels = plan.OverlapPixels;
    // A blank or whitespace-only pattern box is replaced by the fixed default shown here.
    definition.Tiles.Naming.Pattern =
      string.IsNullOrWhiteSpace(txtTilePattern.Text)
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
    definition.Output.Type = plan.OutputMode == ExportOutputMode.TileGrid ? OutputType.Multiple : OutputType.Single;
    definition.Output.OverwriteMode = lstOverwriteMode.SelectedIndex == 0
      ? OverwriteMode.Allow
      : OverwriteMode.Prevent;

    RaiseSettingsSaved();
  }

  /// <summary>
  /// Item 0 is the whole world, with a null Tag. Each terrain region follows with the Region object
  /// in its Tag. A null region list is replaced with an empty one first, so the loop always runs
  /// safely.
  /// </summary>
  private void LoadScopeItems(Float2 currentPosition)
  {
    cboScope.Items.Clear();
    cboScope.Items.Add(new ComboBoxItem
    {
      Content = WholeWorldLabel,
      Tag = null
    });

    var regions = G.Terrain;

    regions.Regions ??= [];

    foreach (var region in G.Terrain.Regions)
      cboScope.Items.Add(new ComboBoxItem
      {
        Content = region.Name,
        Tag = region
      });

    SelectScope(currentPosition);
  }

  /// <summary>
  /// A zero position selects the whole world. Otherwise the first region whose position matches
  /// within tolerance is selected, so with duplicate positions the earlier region wins. If nothing
  /// matches, the selection falls back to item 0.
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


      if (!PositionsEqual(region.ProportionatePosition, position)) continue;

      cboScope.SelectedIndex = i;
      return;
    }


    cboScope.SelectedIndex = 0;
  }

  /// <summary>
  /// Returns null for the whole-world item, since its Tag is null, and also when nothing is
  /// selected.
  /// </summary>
  internal Region GetSelectedRegion()
  {
    return cboScope.SelectedItem is ComboBoxItem item
           && item.Tag is Region region
      ? region
      : null;
  }

  private static bool IsWholeWorldPosition(Float2 position)
  {

    return PositionsEqual(position, new Float2());
  }

  private static bool PositionsEqual(Float2 left, Float2 right)
  {
    // Each axis may differ by up to 0.00001 and still count as equal.
    return Math.Abs(left.X - right.X) <= 0.00001f
           && Math.Abs(left.Y - right.Y) <= 0.00001f;
  }

  /// <summary>
  /// Items whose tag cannot be read come back as int.MinValue, so they never match an ordinary
  /// value. If no item matches, the current selection is left unchanged.
  /// </summary>
  private static void SelectComboBoxTag(ComboBox comboBox, int value)
  {
    for (var i = 0; i < comboBox.Items.Count; i++)
    {
      if (GetComboTagInt(comboBox.Items[i], int.MinValue) != value) continue;
      comboBox.SelectedIndex = i;
      return;
    }
  }

  /// <summary>
  /// Tags of any numeric type, or strings parsed with the invariant culture, are compared within
  /// 0.0001. Unreadable tags become NaN and are skipped. If nothing matches, the current selection
  /// is kept.
  /// </summary>
  private static void SelectComboBoxTag(ComboBox comboBox, double value)
  {
    for (var i = 0; i < comboBox.Items.Count; i++)
    {
      if (comboBox.Items[i] is not ComboBoxItem item)
        continue;

      double itemValue = item.Tag switch
      {
        double d => d,
        float f => f,
        decimal m => (double)m,
        int i2 => i2,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => double.NaN
      };

      if (double.IsNaN(itemValue) || Math.Abs(itemValue - value) > 0.0001)
        continue;

      comboBox.SelectedIndex = i;
      return;
    }
  }

  /// <summary>
  /// Maps a stored definition to a cboProcessing index using the same numbering as GetProcessing.
  /// Single output or Batch gives 1 (Direct), the hybrid subdivisions give 2 to 4, and anything
  /// else gives 0 (Auto).
  /// </summary>
  private static int GetProcessingIndex(BuildDefinition definition)
  {
    if (definition.Output.Type == OutputType.Single)
      return 1;

    return definition.Mode.Type switch
    {
      BuildType.Batch => 1,
      BuildType.Hybrid => definition.Mode.HybridSubdivision switch
      {
        HybridSubdivision.First => 2,
        HybridSubdivision.ThreeQuarter => 3,
        HybridSubdivision.Half => 4,
        _ => 0
      },
      _ => 0
    };
  }

  /// <summary>
  /// Only tiled processing becomes Hybrid. Both direct-single and slice-from-single execution, and
  /// any unknown mode, are stored as Batch.
  /// </summary>
  private static BuildType GetBuildType(ExportPlan plan)
  {
    return plan.ExecutionMode switch
    {
      ExportExecutionMode.DirectSingle => BuildType.Batch,
      ExportExecutionMode.SliceFromSingle => BuildType.Batch,
      ExportExecutionMode.TiledProcessing => BuildType.Hybrid,
      _ => BuildType.Batch
    };
  }

  /// <summary>
  /// Non-tiled plans get no subdivision. A tiled plan whose processing mode is not one of the three
  /// tiled modes falls back to ThreeQuarter.
  /// </summary>
  private static HybridSubdivision GetHybridSubdivision(ExportPlan plan)
  {
    if (plan.ExecutionMode != ExportExecutionMode.TiledProcessing)
      return HybridSubdivision.None;

    return plan.ProcessingMode switch
    {
      ExportProcessingMode.TiledFirst => HybridSubdivision.First,
      ExportProcessingMode.TiledThreeQuarter => HybridSubdivision.ThreeQuarter,
      ExportProcessingMode.TiledHalf => HybridSubdivision.Half,
      _ => HybridSubdivision.ThreeQuarter
    };
  }

  private void HookEvents()
  {
    // Scope changes use their own handler because the resolution combo must be resynced to the
    // region's size before saving. Every other control here goes straight to UpdateAndSave.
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
  /// Moves the resolution combo to the new region's size, or to the whole-world resolution, inside
  /// the guard so that step alone does not save. It then records the region as the Portion and runs
  /// a single update and save.
  /// </summary>
  private void OnScopeChanged()
  {
    if (updating)
      return;

    var definition = G.BuildDefinition;
    var region = GetSelectedRegion();
    updating = true;
    try
    {
      SelectComboBoxTag(cboResolution, region?.Size ?? definition.Sizing.Resolution);
    }
    finally
    {
      updating = false;
    }

    definition.Scope.Portion = region;
    UpdateAndSave();
  }

  /// <summary>
  /// Order matters: UpdateExportUi replaces the cached plan with one built from the current
  /// controls, and SaveToDefinition then reads that plan.
  /// </summary>
  private void UpdateAndSave()
  {
    if (updating)
      return;

    UpdateExportUi();
    SaveToDefinition();
  }

  /// <summary>
  /// Only fills combos that have no selection and do have items. The blend default index 1 also
  /// requires at least two items. The chosen indices refer to whatever items the markup defines.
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

  private void TxtHeightOnTextChanged(object sender)
  {
    // A change from a NumericTextBox without keyboard focus comes from code, such as
    // LoadFromDefinition, and is ignored. Only user typing writes to the terrain.
    if (sender is NumericTextBox {IsKeyboardFocusWithin: false})
    {
      return;
    }

    // After storing the height, the metrics label, the resolution cache and the current node
    // preview are refreshed, and a global render change is raised.
    G.Terrain.Height = txtHeight.Value;
    Log.Information($"Terrain Definition - Height: {G.Terrain.Height}");
    UpdateMetricsLabel();
    UpdateCurrentNodePreview();

    O.RaiseGlobalRenderChanged();


  }

  private void TxtWidthOnTextChanged(object sender)
  {
    if (sender is NumericTextBox {IsKeyboardFocusWithin: false})
    {
      return;
    }


    G.Terrain.Width = txtWidth.Value;
    Log.Information($"Terrain Definition - Width: {G.Terrain.Width}");
    UpdateMetricsLabel();
    UpdateCurrentNodePreview();
    O.RaiseGlobalRenderChanged();
  }

  /// <summary>
  /// The cache is refreshed by resolution first, and B.SafelyBuildNode is only called when a
  /// current terrain exists.
  /// </summary>
  private static void UpdateCurrentNodePreview()
  {
    G.RecacheTerrainByResolution();

    if (G.CurrentTerrain != null)
      B.SafelyBuildNode(G.CurrentTerrain, false, false);
  }

  /// <summary>
  /// The label can be missing during template loading, so a null check returns early. The text
  /// shows width per pixel of G.Resolution.X and the height-to-width ratio.
  /// </summary>
  private void UpdateMetricsLabel()
  {
    if (txtMetrics == null)
      return;

    txtMetrics.Text =
      $"Real scale {G.Terrain.Width / G.Resolution.X:##.###}m/px\n" +
      $"Height-Scale Ratio: {G.Terrain.Height / G.Terrain.Width:00.00}";
  }

  /// <summary>
  /// Builds a plan from the current control values and caches it for GetCurrentPlan. It then lets
  /// ApplyPlanToUi adjust the controls, and refreshes the readout and the path preview. It returns
  /// immediately while the guard is set.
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
  /// Each edit to the path refreshes the preview and saves the whole definition, including the new
  /// destination.
  /// </summary>
  private void TxtLocation_TextChanged(object sender, TextChangedEventArgs e)
  {
    if (updating)
      return;

    UpdateLocationPreview();
    SaveToDefinition();
  }

  private void UpdateLocationPreview()
  {
    if (txtPathPreview == null)
      return;

    var path = txtLocation.Text;

    // Avoid displaying the Warning if [+++] is added due to normal interactions with typing the path
    path = path.TrimEnd('\\');
    // The warning appears only when more than two characters follow the token. After trimming,
    // "C:\Out\[+++]" passes, while "C:\[+++]\Out" (index 3, length 12, 3 < 5) warns and skips
    // parsing.
    if (path.Contains("[+++]"))
      if (path.IndexOf("[+++]") < path.Length - 7)
      {
        txtPathPreview.Text = "WARNING: [+++] can only be added at the end of the path.";
        return;
      }

    // The path is resolved against the current preferences, terrain, scale, selected portion and
    // resolution combo, so changing any of these changes the preview.
    var node = new BuildPathParser()
    {
      Folder = path, 
      Settings = G.Preferences,
      Terrain = G.Terrain,
      Scale = G.Scale,
      Portion = G.BuildDefinition.Scope.Portion, 
      Resolution = GetResolution()
    };

    var parsedPath = node.Parse();

    txtPathPreview.Text = parsedPath;

    // Checks that the parsed path is not relative and has no more than one colon; for example
    // "C:\a:b" fails. The UNC check runs after this one, so its message takes priority.
    if (!Utils.IsAbsolutePath(parsedPath) || parsedPath.Count(x => x == ':') > 1)
    {
      txtPathPreview.Text = "INVALID PATH. Check the path for illegal characters.";
    }

    if (parsedPath.StartsWith("\\\\"))
    {
      txtPathPreview.Text = "UNC PATHS ARE NOT SUPPORTED.";
    }
  }

  /// <summary>
  /// Builds a context menu with a disabled header followed by one entry per location preset,
  /// replacing any existing menu.
  /// </summary>
  internal void LoadLocationPresets()
  {
    txtLocation.ContextMenu = null;
    var menu = new ContextMenu();

    var item = new MenuItem
    {
      Header = "Presets",
      IsEnabled = false
    };

    // Add the MenuItem to our ContextMenu
    menu.Items.Add(item);

    foreach (var preset in BuildPathParser.Presets)
    {
      item = new MenuItem
      {
        Header = preset
      };

      // Register to the Click event to add the preset by key to our TextBox (txtLocation)
      item.Click += MiAddPreset_Click;
      menu.Items.Add(item);
    }

    // At the end add the context menu to our TextBox
    txtLocation.ContextMenu = menu;
  }

  /// <summary>
  /// Replaces the whole path with the preset text and stores it as the destination.
  /// </summary>
  private void MiAddPreset_Click(object sender, RoutedEventArgs e)
  {

    var header = sender as MenuItem is null ? null : ((MenuItem)sender).Header.ToString();
    if (header != null)
    {
      txtLocation.Text = header;
      G.BuildDefinition.Output.Destination = header;
    }
  }

  private void BtnLocation_OnClick(object sender, RoutedEventArgs e)
  {
    // The context menu opens from the button as well as by right-click.
    if (txtLocation.ContextMenu is not null)
      txtLocation.ContextMenu.IsOpen = true;
  }

  /// <summary>
  /// The current path is only used as the starting folder when it exists on disk. A dialog result
  /// of false leaves the path untouched. A chosen folder replaces both the text box and the stored
  /// destination.
  /// </summary>
  private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
  {
    string selectedFolder = null;
    
    // Set a valid initial directory if the current path exists
    if (!string.IsNullOrEmpty(txtLocation.Text) && Directory.Exists(txtLocation.Text))
    {
      selectedFolder = txtLocation.Text;
    }

    // Create dialog with initial folder
    var folderDialog = new Microsoft.Win32.OpenFolderDialog()
    {
      FolderName = selectedFolder,
      InitialDirectory = selectedFolder,
      Title = "Select the folder under which multiple build folders will be stored and organized."
    };

    // Ensure the initial directory exists
    if (!Directory.Exists(folderDialog.InitialDirectory))
    {
      folderDialog.InitialDirectory = null;
    }

    var result = folderDialog.ShowDialog();
    if (result == false)
      return;

    if (folderDialog.FolderName != null)
    {
      txtLocation.Text = folderDialog.FolderName;
      G.BuildDefinition.Output.Destination = folderDialog.FolderName;
    }
  }

  /// <summary>
  /// Runs with the guard set, so the selection changes it makes do not loop back into
  /// UpdateAndSave. Options the plan forbids are disabled and dimmed. The output and processing
  /// selections follow the plan, and tile controls are hidden for regions and for single-image
  /// output.
  /// </summary>
  private void ApplyPlanToUi(ExportPlan plan)
  {
    updating = true;

    SetOutputOptionEnabled(0, plan.SingleImageAllowed);
    SetProcessingOptionEnabled(1, plan.DirectProcessingAllowed);

    var outputIndex = plan.OutputMode == ExportOutputMode.TileGrid ? 1 : 0;
    if (lstOutput.SelectedIndex != outputIndex)
      lstOutput.SelectedIndex = outputIndex;

    var processingIndex = GetProcessingIndex(plan.ProcessingMode);
    if (cboProcessing.SelectedIndex != processingIndex)
      cboProcessing.SelectedIndex = processingIndex;


    RebuildTileSizeList(plan);

    if (GetSelectedRegion() is not null)
    {
      dockOutput.Collapse();
      tileSettings.Collapse();
      cboProcessing.Collapse();
      expTiles.Collapse();
    }
    else {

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


    updating = false;
  }

  /// <summary>
  /// Keeps the current tile selection and only rebuilds the items when their count or any tag
  /// differs from the plan's valid sizes. It then selects the plan's tile size, or the previous one
  /// when the plan gives none. For example, with sizes [512, 1024] and a previous 4096, nothing
  /// matches and the first item, 512, is selected.
  /// </summary>
  private void RebuildTileSizeList(ExportPlan plan)
  {
    var selected = GetTileSize();

    var sameItems = cboTile.Items.Count == plan.ValidTileSizes.Count;
    if (sameItems)
    {
      for (var i = 0; i < cboTile.Items.Count; i++)
      {
        if (cboTile.Items[i] is not ComboBoxItem item || GetComboTagInt(item) != plan.ValidTileSizes[i])
        {
          sameItems = false;
          break;
        }
      }
    }

    if (!sameItems)
    {
      cboTile.Items.Clear();
      foreach (var size in plan.ValidTileSizes)
      {
        cboTile.Items.Add(new ComboBoxItem
        {
          Content = $"{size:00} x {size:00}",
          Tag = size
        });
      }
    }




    var desired = plan.TileSize > 0 ? plan.TileSize : selected;
    SelectTileResolution(desired);

    if (cboTile.SelectedItem == null && cboTile.Items.Count > 0)
      cboTile.SelectedIndex = 0;
  }

  /// <summary>
  /// If no item has the requested size, the selection is cleared to -1.
  /// </summary>
  private void SelectTileResolution(int tileSize)
  {
    for (var i = 0; i < cboTile.Items.Count; i++)
    {
      if (cboTile.Items[i] is ComboBoxItem item &&
          GetComboTagInt(item) == tileSize)
      {
        cboTile.SelectedIndex = i;
        return;
      }
    }

    cboTile.SelectedIndex = -1;
  }

  /// <summary>
  /// Area and final size are always shown. For a region the readout stops there. A single image
  /// adds fixed direct-processing text. Tiles add the planner messages, bucket or source-image
  /// details depending on the execution mode, and the tile grid summary.
  /// </summary>
  internal void UpdateReadout(TextBlock target, ExportPlan plan)
  {
    target.ClearRuns();
    target.AddRun("Area", plan.Request.AreaName ?? "");
    target.AddRun("Final size", $"{plan.Resolution:00} x {plan.Resolution:00}");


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
    target.AddRun("Mode", GetExecutionModeLabel(plan.ExecutionMode));
    target.Linebreak();

    foreach (var message in plan.Messages)
      target.AddInfo(message);

    target.Linebreak();

    if (plan.ExecutionMode == ExportExecutionMode.TiledProcessing)
    {
      target.AddRun("Processing bucket", $"{plan.BucketSize:00} x {plan.BucketSize:00}");
      target.AddRun("Processing buckets", $"{plan.BucketsPerSide} x {plan.BucketsPerSide} ({plan.BucketCount:00})");
      target.AddRun("Tiles per bucket", $"{plan.TilesPerBucketSide} x {plan.TilesPerBucketSide} ({plan.TilesPerBucket:00})");
    }
    else if (plan.ExecutionMode == ExportExecutionMode.SliceFromSingle)
    {
      target.AddRun("Source image", $"{plan.Resolution:00} x {plan.Resolution:00}");
    }

    target.Linebreak();
    target.AddRun("Export tile", $"{plan.TileSize:00} x {plan.TileSize:00}");
    target.AddRun("Export tiles", $"{plan.TilesPerSide} x {plan.TilesPerSide} ({plan.TileCount:00} files)");
    // P0 formatting shows a blend of 0.25 as 25 percent. A zero blend or zero overlap shows as
    // None.
    target.AddRun("Blend", plan.Blend > 0 ? $"{plan.Blend:P0}" : "None");
    target.AddRun("Overlap", plan.OverlapPixels > 0 ? $"{plan.OverlapPixels:00}px" : "None");
  }

  private static string GetExecutionModeLabel(ExportExecutionMode mode)
  {
    return mode switch
    {
      ExportExecutionMode.DirectSingle => "Direct processing",
      ExportExecutionMode.SliceFromSingle => "Slice after export",
      ExportExecutionMode.TiledProcessing => "Tiled processing",
      _ => "Unknown"
    };
  }

  private ExportOutputMode GetOutput()
  {
    // Only index 1 means a tile grid. Index 0 and no selection (-1) both mean a single image.
    return lstOutput.SelectedIndex == 1 ? ExportOutputMode.TileGrid : ExportOutputMode.SingleImage;
  }

  private ExportProcessingMode GetProcessing()
  {
    // Indices 1 to 4 map to the explicit modes. Index 0 and no selection map to Auto.
    // GetProcessingIndex below is the inverse.
    return cboProcessing.SelectedIndex switch
    {
      1 => ExportProcessingMode.Direct,
      2 => ExportProcessingMode.TiledFirst,
      3 => ExportProcessingMode.TiledThreeQuarter,
      4 => ExportProcessingMode.TiledHalf,
      _ => ExportProcessingMode.Auto
    };
  }

  private static int GetProcessingIndex(ExportProcessingMode mode)
  {
    return mode switch
    {
      ExportProcessingMode.Direct => 1,
      ExportProcessingMode.TiledFirst => 2,
      ExportProcessingMode.TiledThreeQuarter => 3,
      ExportProcessingMode.TiledHalf => 4,
      _ => 0
    };
  }

  internal int GetResolution()
  {
    // Falls back to 2048 when nothing is selected or the tag cannot be read.
    return GetSelectedTagInt(cboResolution, 2048);
  }

  private int GetTileSize()
  {
    return GetSelectedTagInt(cboTile, 0);
  }

  private int? GetTileSizeOrNull()
  {
    var value = GetTileSize();
    // A zero or missing tile size becomes null, so the request carries no tile size.
    return value > 0 ? value : null;
  }

  private double GetTileBlend()
  {
    // With no selection or an unreadable tag, a blend of 0.25 is used.
    return GetSelectedTagDouble(cboBlend, 0.25);
  }

  private int GetOverlap()
  {
    // The combo's index is itself the overlap value: index 0 means 0. The definition stores the
    // same number, and LoadFromDefinition restores it as the index.
    return cboOverlapingPixels.SelectedIndex;
  }

  private static int GetSelectedTagInt(ComboBox comboBox, int fallback)
  {
    if (comboBox.SelectedItem is not ComboBoxItem item)
      return fallback;

    return GetComboTagInt(item, fallback);
  }

  private static double GetSelectedTagDouble(ComboBox comboBox, double fallback)
  {
    if (comboBox.SelectedItem is not ComboBoxItem item)
      return fallback;

    return item.Tag switch
    {
      double d => d,
      float f => f,
      decimal m => (double)m,
      int i => i,
      string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) => value,
      _ => fallback
    };
  }

  private static int GetComboTagInt(object item)
  {
    return GetComboTagInt(item, 0);
  }

  /// <summary>
  /// Reads an int tag directly, truncates long and double tags (1024.7 becomes 1024), and parses
  /// string tags with the invariant culture. A non-ComboBoxItem or any other tag type gives the
  /// fallback.
  /// </summary>
  private static int GetComboTagInt(object item, int fallback)
  {
    if (item is not ComboBoxItem comboItem)
      return fallback;

    return comboItem.Tag switch
    {
      int i => i,
      long l => (int)l,
      double d => (int)d,
      string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
      _ => fallback
    };
  }

  private static string GetSelectedText(ComboBox comboBox)
  {
    // No selection, or an item with null content, reports the whole-world label.
    return comboBox.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? WholeWorldLabel : WholeWorldLabel;
  }

  private void SetOutputOptionEnabled(int index, bool enabled)
  {
    // An index past the end, or an item of another type, is ignored without error. Disabled items
    // are also dimmed to 0.35 opacity.
    if (lstOutput.Items.Count <= index || lstOutput.Items[index] is not ListBoxItem item)
      return;

    item.IsEnabled = enabled;
    item.Opacity = enabled ? 1 : 0.35;
  }

  private void SetProcessingOptionEnabled(int index, bool enabled)
  {
    if (cboProcessing.Items.Count <= index || cboProcessing.Items[index] is not ComboBoxItem item)
      return;

    item.IsEnabled = enabled;
    item.Opacity = enabled ? 1 : 0.35;
  }

  /// <summary>
  /// Builds a plan from the controls only when none is cached. After that it returns the cached
  /// plan until UpdateExportUi replaces it, so it does not re-read the controls.
  /// </summary>
  public ExportPlan GetCurrentPlan()
  {
    currentPlan ??= ExportPlanner.Create(new ExportPlanRequest
    {
      AreaName = GetSelectedText(cboScope),
      Resolution = GetResolution(),
      OutputMode = GetOutput(),
      ProcessingMode = GetProcessing(),
      TileSize = GetTileSizeOrNull(),
      Blend = GetTileBlend(),
      Overlap = GetOverlap()
    });

    return currentPlan;
  }
  public ExportPlan GetFromBuildDefinition() => ExportPlanner.GetCurrentPlanFromBuildDefinition();

  private void TxtTilePattern_TextChanged(object sender, TextChangedEventArgs e)
  {
    UpdateTilePatternPreview();
  }

  /// <summary>
  /// Every text change writes the pattern into the definition. The preview shows the tile at offset
  /// 0,0, with two-digit padding when the checkbox is set and one digit otherwise, wrapped as
  /// "FileName" plus the suffix plus ".ext".
  /// </summary>
  private void UpdateTilePatternPreview()
  {
    G.BuildDefinition.Tiles.Naming.Pattern = txtTilePattern.Text;
    
    var offset = new Point(0, 0);
    var zeroIndex = chkTileZeroIndex.IsChecked();
    var padding = (bool)chkTilePadDigits.IsChecked() ? 2 : 1;
    var suffix = TilePatternParser.TrimmedSuffix((int)offset.X, (int)offset.Y, G.BuildDefinition.Tiles.Naming.Pattern, zeroIndex, padding, G.BuildDefinition.Sizing.BucketCount, true);
    txtSuffixPreview.Text = "FileName" + suffix + ".ext";
  }

  /// <summary>
  /// Same structure as the location presets, but built from the tile pattern presets and attached
  /// to the tile pattern box.
  /// </summary>
  internal void LoadTilePatternPresets()
  {
    txtTilePattern.ContextMenu = null;
    var menu = new ContextMenu();

    var item = new MenuItem
    {
      Header = "Presets",
      IsEnabled = false
    };

    // Add the MenuItem to our ContextMenu
    menu.Items.Add(item);

    foreach (var preset in TilePatternParser.Presets)
    {
      item = new MenuItem
      {
        Header = preset
      };

      // Register to the Click event to add the preset by key to our TextBox (txtTilePattern)
      item.Click += MiAddTilePatternPreset_Click;
      menu.Items.Add(item);
    }

    // At the end add the context menu to our TextBox
    txtTilePattern.ContextMenu = menu;
  }

  private void MiAddTilePatternPreset_Click(object sender, RoutedEventArgs e)
  {

    // Replaces the pattern box text and the stored pattern with the preset.
    var header = sender as MenuItem is null ? null : ((MenuItem)sender).Header.ToString();
    if (header != null)
    {
      txtTilePattern.Text = header;
      G.BuildDefinition.Tiles.Naming.Pattern = header;
    }
  }

  private void BtnTilePattern_OnClick(object sender, RoutedEventArgs e)
  {
    if (txtTilePattern.ContextMenu is not null)
      txtTilePattern.ContextMenu.IsOpen = true;
  }

  private void ShowBuildRegions(object sender, RoutedEventArgs e)
  {
    // Opens modally, owned by the shell window, and blocks until the window closes.
    var window = new RegionWindow
    {
      Owner = O.Shell
    };

    window.ShowDialog();
  }

  private void TxtPathPreview_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
  {
    QActions.Execute("build.open-folder");
  }

  /// <summary>
  /// Events are hooked before EnsureDefaults, and the guard keeps the default selections set there
  /// out of UpdateAndSave. LoadFromDefinition then replaces them with the stored values.
  /// </summary>
  private void OnLoaded(object sender, RoutedEventArgs e)
  {
    // The toolbar and the terrain definition expander are shown only in Normal build mode.
    BuildAreaToolbar.Visibility = G.BuildMode == BuildMode.Normal ? Visibility.Visible : Visibility.Collapsed;
    expanderTerrainDefinition.Visibility = G.BuildMode == BuildMode.Normal ? Visibility.Visible : Visibility.Collapsed;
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
    // This first plan comes from the default selections. LoadFromDefinition then loads the stored
    // values and rebuilds the plan from them.
    UpdateExportUi();
    UpdateMetricsLabel();
    LoadFromDefinition();
    LoadBuildProfiles();
  }

  public delegate void SettingsSavedHandler(object sender);

  /// <summary>
  /// Raised after SaveToDefinition has written the definition and after Reload.
  /// </summary>
  public event SettingsSavedHandler SettingsSaved;
}
}
