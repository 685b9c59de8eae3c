/*
 * A build-settings dialog for the terrain resolved from Globals, and the place where a build is
 * started. Most controls write straight into the terrain's SaveDefinition and resolution as they
 * change. SaveSettings copies the whole form back in one pass before a build and on closing.
 * BtnBuild_Click runs a chain of checks and saves the project file. It then either starts
 * Swarm.exe with command-line switches taken from the check boxes, or exports already-cached
 * layers itself. The location box swaps between two context menus: location presets kept in a text
 * file, and placeholder tokens.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Enterwell.Clients.Wpf.Notifications;
using Gaea.Core;
using Gaea.Core.World;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.World;
using Gaea.Internals;
using Gaea.Layers.Erosion;
using Gaea.Services.Renderer;
using Gaea.UI.Controls;
using Gaea.UI.Controls.Ookii;
using Microsoft.VisualBasic.Devices;
using NLog;
using TaskDialog = Ookii.Dialogs.Wpf.TaskDialog;

namespace Gaea.UI.Dialogs;

/// <summary>
///     Interaction logic for BuildManager.xaml
/// </summary>
public partial class BuildManager
{
    /// <summary>
    /// Text file that holds the location presets, one path per line; CreateWeird reads it, or
    /// creates it from the built-in defaults, and SavePresetLocations rewrites it.
    /// </summary>
    private string _presetLocationPath = AppPaths.Root + @"\data\BuildLocationPreset.txt";

    /// <summary>
    /// Current preset list; CreateWeird replaces it and the "Add Current as Preset..." branch of
    /// Mi_Click grows it by one entry.
    /// </summary>
    private string[] _presetLocations;

    /// <summary>
    /// Starting folder for the browse dialog; BtnBrowse_Click replaces it with the typed location
    /// when that folder exists, and Mi_Click resets it to the preference value.
    /// </summary>
    private string _textPath = GlobalUI.Preferences.BuildLocation;

    /// <summary>
    /// Tokens offered by the right-click menu of the location box; Mi_Click1 inserts each one
    /// wrapped in « » with a space on either side.
    /// </summary>
    private string[] _placeholders = {
        "Project Folder",
        "File Name",
        "Node Name",
        "Format",
        "Resolution",
        "Tile X",
        "Tile Y",
        "Date",
        "Time",
        "Version"
    };

    /// <summary>
    /// Preset menu built by CreateWeird and kept so BtnLocation_Click can restore it after a
    /// right-click has replaced the box's menu with the placeholder menu.
    /// </summary>
    private ContextMenu _weirdContextMenu;

    public BuildManager()
    {
        InitializeComponent();

        Loaded += BuildManager_Loaded;
        // A left-button press anywhere on the window starts a drag, so the window can be moved
        // from any point, not only from its header.
        MouseLeftButtonDown += (sender, e) => DragMove();
        Closing += BuildManager_Closing;
        BtnBuild.Click += BtnBuild_Click;

        BtnBrowse.Click += BtnBrowse_Click;
        BtnLocation.Click += BtnLocation_Click;
        BtnAddNodes.Click += BtnAddNodes_Click;
        TxtLocation.TextChanged += TxtLocation_TextChanged;

        TxtLocation.MouseRightButtonUp += TxtLocation_MouseRightButtonUp;

        // The cursor file is loaded from the data\Cursors folder under the application's base
        // directory.
        Cursor = new Cursor(AppDomain.CurrentDomain.BaseDirectory + @"\data\Cursors\Arrow.cur");
    }

    private static Logger log = LogManager.GetCurrentClassLogger();

    private void TxtLocation_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A new placeholder menu is built on every right-click and replaces whatever menu the box
        // had, including the preset menu, until BtnLocation_Click puts that back.
        var Tcm = new ContextMenu();
        Tcm.Items.Add(new MenuItem {Header = "Custom Stuff", IsEnabled = false});

        foreach (var text in _placeholders.Select(token => new MenuItem {Header = token}))
        {
            text.Click += Mi_Click1;
            Tcm.Items.Add(text);
        }

        TxtLocation.ContextMenu = Tcm;
    }

    private void Mi_Click1(object sender, RoutedEventArgs e)
    {
        // Inserts at the selection start, not at the caret's end. For example, text "C:\out" with
        // SelectionStart 6 and "Node Name" picked becomes "C:\out «Node Name» ". The caret then
        // moves to the end of the text.
        TxtLocation.Text = TxtLocation.Text.Insert(TxtLocation.SelectionStart, string.Format(" «{0}» ", (sender as MenuItem).Header));
        TxtLocation.CaretIndex = TxtLocation.Text.Length;
    }

    private void CboClamping_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Globals.Resolve<Terrain>().SaveDefinition.Clamping = cboClamping.SelectedIndex;
    }

    private void SetFormatOption()
    {
        // Only layers already marked savable, or of Output type, take the format picked in
        // cboFormat.
        var savableLayers = Globals.Resolve<Terrain>().Layers.Where(x => x.IsSavable || x.Type == NodeType.Output).ToArray();
        if (savableLayers.Length == 0)
            return;

        foreach (var savableLayer in savableLayers)
            savableLayer.Format = cboFormat.SelectedIndex;
    }

    private void BtnAddNodes_Click(object sender, RoutedEventArgs e)
    {
        var cm = new ContextMenu();

        // Lists the layers not yet marked savable, so each menu entry offers a layer that can be
        // added to the build; the layer Id is kept in Tag for MiAddSavable_Click.
        var savableNodes = Globals.Resolve<Terrain>().Layers.Where(x => !x.IsSavable).ToArray();

        if (savableNodes.Length == 0)
        {
            // With nothing to offer, a single disabled entry is shown so that the button still
            // gives visible feedback.
            var mi = new MenuItem {Header = "No Savable Nodes Here.", IsEnabled = false};
            cm.Items.Add(mi);
            BtnAddNodes.ContextMenu = cm;
            BtnAddNodes.ContextMenu.IsOpen = true;
            return;
        }

        foreach (var text in savableNodes.Select(node => new MenuItem {Header = node.Name, Tag = node.Id}))
        {
            text.Click += MiAddSavable_Click;
            cm.Items.Add(text);
        }

        BtnAddNodes.ContextMenu = cm;
        BtnAddNodes.ContextMenu.IsOpen = true;
    }

    private void MiAddSavable_Click(object sender, RoutedEventArgs e)
    {
        // The Id comes back out of the Tag set in BtnAddNodes_Click; the second argument passes
        // the layer's negated IsSavable flag, which is true for the layers offered there.
        var id = (sender as MenuItem).Tag as Guid?;

        var layer = Globals.Resolve<Terrain>().Layers.First(x => x.Id == id.GetValueOrDefault());
        BuildService.AddLayer(layer, !layer.IsSavable);
        // Rebuilds the save list so the added layer appears and file name clashes are renamed.
        UpdateLayerList();
    }

    private void BuildManager_Closing(object sender, CancelEventArgs e)
    {
        SaveSettings();
        // Stores the window size in GlobalUI so the next instance can reuse it.
        GlobalUI.WSize_BuildManager = new Point(Width, Height);
    }

    private void TxtLocation_TextChanged(object sender, TextChangedEventArgs e)
    {
        // An empty box leaves the stored location as it is; SaveSettings later writes the text
        // unconditionally.
        if (!string.IsNullOrEmpty(TxtLocation.Text))
            Globals.Resolve<Terrain>().SaveDefinition.LocationPath = TxtLocation.Text;
    }

    private void BtnLocation_Click(object sender, RoutedEventArgs e)
    {
        // Expects CreateWeird to have built the preset menu already; the box's own menu is
        // replaced so a later right-click can swap it again.
        TxtLocation.ContextMenu = _weirdContextMenu;
        TxtLocation.ContextMenu.IsOpen = true;
    }

    private void BtnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // The typed location is used as the dialog's start folder only when it already exists on
        // disk; otherwise the last _textPath is kept.
        if (!string.IsNullOrEmpty(TxtLocation.Text))
            if (Directory.Exists(TxtLocation.Text))
                _textPath = TxtLocation.Text;

        var dialog = new VistaFolderBrowserDialog
        {
            RootFolder = Environment.SpecialFolder.Desktop,
            SelectedPath = _textPath,
            UseDescriptionForTitle = true,
            Description = "Where to save world parts...",
            ShowNewFolderButton = true
        };
        // A cancelled dialog leaves the location text unchanged.
        if (dialog.ShowDialog() == false) return;
        TxtLocation.Text = dialog.SelectedPath;
    }

    private void CboTileProcess_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Overlap can only be chosen for the first tile-processing mode; any other mode disables
        // it.
        cboTileOverlap.IsEnabled = cboTileProcess.SelectedIndex == 0;
    }

    private void CreateWeird()
    {
        TxtLocation.ContextMenu = null;

        var weirdContext = new ContextMenu();
        var mi = new MenuItem {Header = "Custom Stuff", IsEnabled = false};
        weirdContext.Items.Add(mi);

        // Built-in defaults are used when the preset file cannot be read; they are also the
        // contents written when the file does not exist yet.
        this._presetLocations = new[] {
            @"D:\My Unity Projects\MyProject\Assets\Terrains",
            @"D:\My Unity Projects\MyProject\Assets",
            @"D:\My Unreal Engine Projects\MyUEProject\Content\Terrains",
            @"D:\My Unreal Engine Projects\MyUEProject\Content",
            @"D:\MyData\Projects\MyWorldProject\exports\earth",
            @"D:\MyData\Projects\MyWorldProject\exports",
            @"D:\MyData",
            @"G:\MyData"
        };

        try
        {
            // If the file exists, it replaces the defaults completely; a read or write error is
            // only logged, and the defaults stay in use.
            if (File.Exists(this._presetLocationPath))
                this._presetLocations = File.ReadAllLines(this._presetLocationPath);
            else
                File.WriteAllLines(this._presetLocationPath, this._presetLocations);
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }

        // The add command and the preset entries share the Mi_Click handler, which tells them
        // apart by header text.
        var miAdd = new MenuItem {Header = "Add Current as Preset..."};

        miAdd.Click += Mi_Click;

        weirdContext.Items.Add(miAdd);
        weirdContext.Items.Add(new Separator());

        foreach (var text in this._presetLocations)
        {
            mi = new MenuItem {Header = text};

            mi.Click += Mi_Click;

            weirdContext.Items.Add(mi);
        }

        _weirdContextMenu = weirdContext;

        TxtLocation.ContextMenu = weirdContext;
    }

    private void Mi_Click(object sender, RoutedEventArgs e)
    {
        // Dispatch goes by header text, so the add command is recognised only by its exact label.
        var str = (sender as MenuItem).Header.ToString();
        if (str == "Add Current as Preset...")
        {
            // Exact string match: a path that differs only in case or a trailing backslash counts
            // as new and is added.
            if (_presetLocations.Contains(TxtLocation.Text))
            {
                (Owner as Simplex).Manager.CreateMessage()
                    .HasMessage("That location path is already saved.")
                    .Accent((Brush) FindResource("GaeaBlue"))
                    .Background("#B8860B")
                    .Dismiss().WithDelay(3000)
                    .Dismiss().WithButton("Okay", b => { })
                    .Queue();
                return;
            }

            // Grows the array by one and puts the current location at the end, then persists the
            // list and rebuilds the menu so the new preset shows up at once.
            Array.Resize(ref _presetLocations, _presetLocations.Length + 1);
            _presetLocations[_presetLocations.Length - 1] = TxtLocation.Text;

            SavePresetLocations();
            CreateWeird();
            return;
        }

        // Picking a preset fills the box, and TxtLocation_TextChanged then stores it in the
        // SaveDefinition.
        TxtLocation.Text = str;
        _textPath = GlobalUI.Preferences.BuildLocation;
    }

    private void SavePresetLocations()
    {
        File.WriteAllLines(_presetLocationPath, _presetLocations);
    }

    private void BtnCmd_Click(object sender, RoutedEventArgs e)
    {
        // Same switch mapping as BtnBuild_Click, but without the progress switch, so the sample
        // can differ from the command that is actually run.
        var xmlSwitch = chkExplorer.IsChecked == true ? "-xmlSave" : "";
        var csvSwitch = chkCopyProject.IsChecked == true ? "-csvSave" : "";
        var normalSwitch = chkDone.IsChecked == true ? "-normalSave" : "";
        var previewSwitch = chkBuildLog.IsChecked == true ? "-preview" : "";

        var cmdString = new[] {
            "\"",
            AppPaths.Installation,
            "\\Swarm.exe\" \"",
            Globals.CurrentFile,
            "\" ",
            xmlSwitch,
            " ",
            csvSwitch,
            " ",
            normalSwitch,
            " ",
            previewSwitch
        };

        // For example, with only chkExplorer checked the result is "<Installation>\Swarm.exe"
        // "<CurrentFile>" -xmlSave followed by three spaces, because empty switches still keep
        // their separators.
        var output = string.Join("", cmdString);

        var copyButton = new TaskDialogButton(ButtonType.Custom) {Text = "Copy to Clipboard"};

        var taskDialog = new TaskDialog
        {
            WindowTitle = "See a sample command for batch build",
            MainInstruction = "See a sample command for batch build",
            CenterParent = true,
            ExpandedInformation = "This command can be passed to your command prompt wherein you can customize\nthe output from there or automate the build by putting\nthis in a batch file for future use",
            MainIcon = TaskDialogIcon.Shield,
            Content = output,
            ButtonStyle = TaskDialogButtonStyle.Standard,
            AllowDialogCancellation = true,
            Buttons =
            {
                copyButton,
                new TaskDialogButton(ButtonType.Cancel)
            }
        };

        var result = taskDialog.ShowDialog(this);

        // Any result other than the Cancel button copies the command.
        if (result.ButtonType == ButtonType.Cancel) return;
        Clipboard.SetText(output);
    }

    private void CboTileSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The tile size must stay below the build texture resolution; otherwise a message is shown
        // and the selection falls back to index 5, which raises this handler again with that
        // index.
        var tileSize = ResolutionTools.TileFromIndex(cboTileSize.SelectedIndex);
        var textureResolution = ResolutionTools.FromIndex(cboTextureRes.SelectedIndex);

        if (tileSize >= textureResolution)
        {
            MboxService.Show(this, "", "Tile size must be smaller than current texture resolution!", MessageBoxButton.OK, TaskDialogIcon.Information, "", TaskDialogIcon.Custom);
            cboTileSize.SelectedIndex = 5;
            return;
        }

        // Only a valid tile size reaches the SaveDefinition, after which the tile count and memory
        // estimate are refreshed.
        Globals.Resolve<Terrain>().SaveDefinition.TileSize = tileSize;

        UpdateTileInfo();

        tbMemory.Text = BuildSizeString();
    }

    private void UpdateTileInfo()
    {
        var resolution = Globals.Resolve<Terrain>().Resolution;
        // Integer division of the build resolution by the tile size; for example a build of 4096
        // with tiles of 1024 gives 4, shown as "4x4 (16 tiles)".
        var tiles = resolution.Build / ResolutionTools.TileFromIndex(cboTileSize.SelectedIndex);
        runTiles.Text = string.Format("{0}x{1} ({2} tiles)", tiles, tiles, tiles * tiles);
    }

    private string BuildSizeString()
    {
        try
        {
            // Counts every output port on every layer, since each output is assumed to produce one
            // 4-byte-per-pixel map.
            double outputs = Globals.Resolve<Terrain>().Layers.Sum(x => x.Ports.Count(port => port.Type == PortType.Output));

            // Tiled builds are estimated per tile side; untiled builds use the full texture
            // resolution.
            double side = chkTiled.IsChecked == true ? ResolutionTools.TileLength(cboTileSize.SelectedIndex) : ResolutionTools.FromIndex(cboTextureRes.SelectedIndex);
            var pixels = side * side;
            // For example, a side of 8192 gives 67,108,864 pixels; with 2 outputs that is
            // 536,870,912 bytes.
            var outputBytes = pixels * outputs * 4;

            var extraBytes = 0d;
            // Design-time extra: 15 bytes per pixel for each Blend layer and 5 bytes per pixel for
            // each Erosion layer.
            extraBytes += pixels * 5 * 3 * Globals.Resolve<Terrain>().Layers.Count(x => x.Type == NodeType.Blend);
            extraBytes += pixels * 5 * 1 * Globals.Resolve<Terrain>().Layers.Count(x => x.GetType() == typeof(Erosion));

            // The run-time figure adds one more 4-byte map to the outputs. Continuing the example,
            // it comes to 805,306,368 bytes; one Blend layer adds 1,006,632,960 more, for
            // 1,811,939,328 at design time.
            var runTimeFactor = outputBytes + 4 * pixels;
            var designTimeFactor = runTimeFactor + extraBytes;

            // Decimal gigabytes, so the example reads "Memory: ~0.8 GB / ~1.8 GB".
            runTimeFactor = runTimeFactor / 1000 / 1000 / 1000;
            designTimeFactor = designTimeFactor / 1000 / 1000 / 1000;

            // Only the design-time figure is compared with physical RAM; if it is larger, the
            // label turns orange-red.
            var isMemoryRisk = designTimeFactor > new ComputerInfo().TotalPhysicalMemory / 1000d / 1000 / 1000;
            // The colour change is queued on the dispatcher, while the returned text is assigned
            // by the caller.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                tbMemory.Foreground = !isMemoryRisk ? Brushes.DimGray : Brushes.OrangeRed;
            }));

            return $"Memory: ~{runTimeFactor:0.0} GB / ~{designTimeFactor:0.0} GB";
        }
        catch (Exception)
        {
            // Any failure during the estimate, such as an unresolved terrain, shows "n/a" instead
            // of raising an error.
            return "n/a";
        }
    }

    private void UpdateLayerList()
    {
        // In the Standard workflow the last layer in the list is always added as savable before
        // the list is built.
        if (Globals.Resolve<Terrain>().Workflow == Workflow.Standard)
            BuildService.AddLayer(Globals.Resolve<Terrain>().Layers.Last(), true);

        var savable = Globals.Resolve<Terrain>().Layers.Where(x => x.IsSavable || x.Type == NodeType.Output).ToArray();
        // With nothing savable the method returns early, so the previous entries and the build
        // button's state stay as they were.
        if (!savable.Any())
            return;

        BtnBuild.IsEnabled = true;
        spNodes.Children.Clear();

        // Collects every layer whose file name is shared with another savable layer, across all
        // clashing names.
        var duplicates = new List<LayerBase>();
        try
        {
            foreach (var layer in savable)
            {
                if (layer.Type == NodeType.Output)
                    layer.IsSavable = true;

                // An Output layer is forced savable before the clash check, so it takes part in
                // the renaming.
                if (savable.Count(x => x.FileName == layer.FileName) > 1)
                    duplicates.Add(layer);
            }

            if (duplicates.Count >= 2)
            {
                var suffix = "";
                foreach (var duplicate in duplicates)
                {
                    // The first clashing layer keeps its name; it only seeds the suffix from an
                    // empty string.
                    if (suffix == "")
                    {
                        suffix = BuildService.NextSuffix(suffix, true);
                        continue;
                    }

                    // Each later clash appends the shared suffix to its original name, advancing
                    // the suffix until no other savable layer uses that name. The suffix carries
                    // over between layers, so no two renamed layers get the same one.
                    var baseName = duplicate.FileName;
                    while (savable.Count(x => x.FileName == duplicate.FileName) > 1)
                    {
                        duplicate.FileName = baseName + suffix;
                        suffix = BuildService.NextSuffix(suffix, true);
                    }
                }
            }

            foreach (var layer in savable)
            {
                if (layer.Type == NodeType.Output)
                    layer.IsSavable = true;

                // Locked layers are shown but cannot be edited.
                spNodes.Children.Add(new SaveItem(layer) {IsEnabled = !layer.IsLocked});
            }
        }
        catch (Exception ex)
        {
            log.Error(ex);
        }
    }

    private void BtnBuild_Click(object sender, RoutedEventArgs e)
    {
        // Layers with OutputType 2 need the converter at AppPaths.FbxConverter; without it, the
        // build can only go on after a download through ShowFbxWindow, and even then this click
        // ends.
        if (Globals.Resolve<Terrain>().Layers.Any(x => x.OutputType == 2))
            if (!File.Exists(AppPaths.FbxConverter))
            {
                var td = new TaskDialog
                {
                    MainInstruction = "GaeaPath Not Found.",
                    Content = @"Your GaeaPath is not set, in order to build, go to the Gaea Folder (not bin) then open Preferences.txt then GaeaPath=" +
                              @"the full path of the GaeaBin folder. Alternatively, you can really overwrite the value in the terrain file but that won't be recommended",
                    FooterIcon = TaskDialogIcon.Information,
                    Footer = "Do you want to download FBXBatch utility? It will download with Nuget Package Manager. " +
                             Path.GetDirectoryName(AppPaths.FbxConverter).Replace(@"\bin", ""),
                    EnableHyperlinks = true,
                    CenterParent = true,
                    ExpandFooterArea = false
                };
                td.Buttons.Add(new TaskDialogButton(ButtonType.Yes));
                td.Buttons.Add(new TaskDialogButton(ButtonType.No));

                // Links in the dialog text are opened through explorer.exe.
                EventHandler<HyperlinkClickedEventArgs> linkClicked = (o, args) => Process.Start("explorer.exe", args.Href);
                td.HyperlinkClicked += linkClicked;

                if (td.ShowDialog(this).ButtonType == ButtonType.Yes)
                {
                    ShowFbxWindow();
                    return;
                }

                MboxService.Show(this, "Can't Build", "Mesh outputs need the FBX converter.", MessageBoxButton.OK, TaskDialogIcon.Warning, "", TaskDialogIcon.Custom);
                return;
            }

        // Any running process whose name contains "fbxbatch", in any case, blocks the build.
        if (Process.GetProcesses().Any(x => x.ProcessName.ToLower().Contains("fbxbatch")))
        {
            MboxService.Show(this, "Perhaps you're runnning FBXBatch in the background!",
                "Please close FBXBatch before anything else.", MessageBoxButton.OK, TaskDialogIcon.Warning, "", TaskDialogIcon.Custom);
            return;
        }

        // The memory warnings apply only when the owner is a Simplex. Because && binds tighter
        // than ||, each warning appears only when its resolution threshold and its low-memory
        // check are both met. Cancel on either warning stops the build; OK on the first still lets
        // the second check run.
        if (Owner is Simplex)
            if (cboTextureRes.SelectedIndex > 3 && SystemInfoHelper.IsLowMemory() && MboxService.Show(this,
                    "You seem to have less system memory than what's recommended for your current build resolution.",
                    "Your PC will freeze...", MessageBoxButton.OKCancel, TaskDialogIcon.Warning, "", TaskDialogIcon.Custom).ButtonType == ButtonType.Cancel ||
                cboTextureRes.SelectedIndex > 6 && SystemInfoHelper.IsLowVRam() && MboxService.Show(this,
                    "Your graphics VRAM is much lower than the hardwares that Ard has the wonder of testing this app into which means twice as much as the current build resulution.",
                    "This application will CRASH probably do to IMAGICK that uses heavy usage of system memory.",
                    MessageBoxButton.OKCancel, TaskDialogIcon.Warning, "", TaskDialogIcon.Custom).ButtonType == ButtonType.Cancel)
                return;

        // An active savable layer with no connected port stops the build, and the first such layer
        // is named in the message.
        if (Globals.Resolve<Terrain>().Layers.Any(x => x.IsSavable && x.IsActive && x.Ports.All(port => !port.IsConnected)))
        {
            var f = Globals.Resolve<Terrain>().Layers.First(x => x.IsSavable && x.IsActive && x.Ports.All(port => !port.IsConnected)).Name;
            MboxService.Show(this, "The mask output " + f + " build cannot be used.",
                f + ": maybe it has no input connection or is unconnected via inverter node.", MessageBoxButton.OK, TaskDialogIcon.Warning, "", TaskDialogIcon.Custom);
            return;
        }

        // The settings are written back before the remaining checks, so they persist even if one
        // of those checks stops the build.
        SaveSettings();
        // The build stops here when no Output node is active.
        if (Globals.Resolve<Terrain>().Layers.All(x => !x.IsActive || x.Type != NodeType.Output))
        {
            MboxService.Show(this, "Build Utility Cannot be used.", "The output is identity.", MessageBoxButton.OK, TaskDialogIcon.Information, "", TaskDialogIcon.Custom);
            return;
        }

        // A CE1 layer whose "Mode" property is 1 triggers a warning; Cancel stops the build.
        if (Globals.Resolve<Terrain>().Layers.Any(x => x is CE1 ce1 && Convert.ToInt32(ce1.Properties.GetValue("Mode", 0)) == 1))
        {
            if (MboxService.Show(this, "Grouping Operations NOT Covered.",
                    "You have group node another layer settings will be overwritten.\nIt is highly recommended to break the group first.",
                    MessageBoxButton.OKCancel, TaskDialogIcon.Warning, "", TaskDialogIcon.Custom).ButtonType == ButtonType.Cancel)
                return;
        }

        var masks = Globals.Resolve<Terrain>().Layers.Where(x => x.IsActive).Where(x => x.IsSavable)
            .Select(x => x.FileName).ToArray();

        // File names are compared exactly among active savable layers; for names ["a", "b", "a"],
        // "a" is reported.
        if (masks.Any(x => masks.Count(i => i == x) > 1))
        {
            var mask = masks.First(x => masks.Count(i => i == x) > 1);
            MboxService.Show(this, "Duplicate location identified.",
                "The file name\n" + mask + "\nis used by more than one savable node. Also be mindful of spaces and treat them as not-existing.",
                MessageBoxButton.OK, TaskDialogIcon.Error, "", TaskDialogIcon.Custom);
            return;
        }

        // The project is saved before the build, because the external process reads the file from
        // disk; the .gsp extension selects the serializer's alternate format.
        if (Owner is Simplex simplex2)
            simplex2.SaveNodes(true, false);
        else
            Serializer.Save(Globals.Resolve<Terrain>(), Globals.CurrentFile, GlobalUI._types,
                Globals.CurrentFile.EndsWith(".gsp"));

        // If the save did not produce the file, the dialog closes instead of starting a build.
        if (!File.Exists(Globals.CurrentFile))
        {
            MboxService.Show(this, ".Gaea File Missing.", "Something went wrong. Maybe try restarting Gaea app.", MessageBoxButton.OK, TaskDialogIcon.Error, "", TaskDialogIcon.Custom);
            Close();
            return;
        }

        // When build and preview resolutions match and every active, unlocked savable layer is
        // cached, answering No exports the caches instead of starting the process. With no such
        // layers, All is true and the prompt still appears.
        var resolution = Globals.Resolve<Terrain>().Resolution;
        if (resolution.Build == resolution.Preview &&
            Globals.Resolve<Terrain>().Layers.Where(x => x.IsSavable && x.IsActive && !x.IsLocked).All(x => x.IsCached))
            if (MboxService.Show(this, "Your last savable node does not seem to require dislay/build unless it includes some designs attached..",
                    "Do you want the build utility app to open?", MessageBoxButton.YesNo, TaskDialogIcon.Information, "", TaskDialogIcon.Custom).ButtonType == ButtonType.No)
            {
                ExportFromCache();
                return;
            }

        var xmlSwitch = chkExplorer.IsChecked == true ? "-xmlSave" : "";
        var csvSwitch = chkCopyProject.IsChecked == true ? "-csvSave" : "";
        var normalSwitch = chkDone.IsChecked == true ? "-normalSave" : "";
        var previewSwitch = chkBuildLog.IsChecked == true ? "-preview" : "";
        // Progress is passed only for indexes above 1; index 3, for example, adds -progress="3".
        var progressSwitch = cboProgress.SelectedIndex > 1 ? $"-progress=\"{cboProgress.SelectedIndex}\"" : "";

        var psi = new ProcessStartInfo(AppPaths.Installation + @"\Swarm.exe");
        psi.Arguments = $"\"{Globals.CurrentFile}\" {xmlSwitch} {progressSwitch} {csvSwitch} {normalSwitch} {previewSwitch}";

        // The process is started without waiting for it, so this dialog is free again at once.
        Process.Start(psi);

        // With close-after-build checked, both this dialog and its owner window are closed.
        if (chkCloseAfterBuild.IsChecked != true) return;
        Close();
        Owner.Close();
    }

    private void ExportFromCache()
    {
        var cache = Globals.Resolve<CacheService>();
        // Prepares the cache output folder before anything is copied or exported into it.
        cache.Prepare(true);

        if (chkCopyProject.IsChecked == true)
        {
            // Copies the project file, and its .bak when there is one, into the output folder,
            // overwriting any existing copies.
            File.Copy(Globals.CurrentFile, cache.OutputFolder.TrimEnd('\\') + "\\" + Path.GetFileName(Globals.CurrentFile), true);
            if (File.Exists(Globals.CurrentFile + ".bak"))
                File.Copy(Globals.CurrentFile + ".bak", cache.OutputFolder.TrimEnd('\\') + "\\" + Path.GetFileName(Globals.CurrentFile) + ".bak", true);
        }

        // The window is disabled and the wait cursor is forced while the synchronous export runs
        // on the UI thread.
        IsEnabled = false;
        System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;

        var done = 0d;
        double total = Globals.Resolve<Terrain>().Layers.Count;
        foreach (var layer in Globals.Resolve<Terrain>().Layers)
        {
            // The title is set before each export, so with 4 layers it shows 0, 25, 50 and 75% and
            // never reaches 100%.
            Title = string.Format("Exporting... {0:0}%", done / total * 100);
            log.Trace(string.Format("Exporting {0}", layer));
            // Every layer is exported at the Full cache level, whether or not it is marked
            // savable.
            cache.Export(layer, CacheLevel.Full);
            log.Trace(string.Format("Exported {0}", layer));
            done += 1;
        }

        System.Windows.Input.Mouse.OverrideCursor = null;
        IsEnabled = true;

        MboxService.Show(this, "", "Files exported to " + cache.OutputFolder, MessageBoxButton.OK, TaskDialogIcon.Information, "", TaskDialogIcon.Custom);

        // Opens the output folder when chkExplorer is checked.
        if (chkExplorer.IsChecked == true)
            Process.Start(new ProcessStartInfo("explorer.exe", cache.OutputFolder) {UseShellExecute = true, Verb = "open"});
    }

    private void ShowFbxWindow()
    {
        var downloader = new FBXDownloader();
        downloader.Owner = this;
        downloader.ShowDialog();
    }

    private void UpdateMemoryInfo()
    {
        // The mask option is 1 or 0 and multiplies the usage line, so with the option unchecked
        // the usage reads 0 bytes.
        var opt1_Mask = chkLod.IsChecked == true ? 1 : 0;
        var opt2_Resolution = (int) sldLod.Value;
        // The level count is the combo box index plus one, whereas SaveSettings stores the raw
        // index.
        var opt3_Range = cboLodCount.SelectedIndex + 1;

        var sb = new StringBuilder();
        var targetRes = opt2_Resolution;

        // The resolution halves at each level by integer division; for example, 512 over 2 levels
        // gives 512 (262,144 bytes output, 261,121 usage with the mask) and then 256.
        for (var i = 0; i < opt3_Range; i++)
        {
            // Level 0 gets a blank line instead of a "[0]" header.
            sb.AppendLine($"[{i}]".Replace("[0]", ""));
            sb.AppendLine($"• Target Resolution: {targetRes}x{targetRes}");
            sb.AppendLine($"• Output Size: {targetRes * targetRes} bytes");
            sb.AppendLine($"• Total Usage: {(targetRes - 1) * (targetRes - 1) * opt1_Mask} bytes");
            targetRes /= 2;
        }

        tbLod.Text = sb.ToString();
    }

    private void SaveSettings()
    {
        Globals.Resolve<Terrain>().SaveDefinition.LocationPath = TxtLocation.Text;
        // The base resolution set here is replaced by index 8 when tiling is on.
        Globals.Resolve<Terrain>().SetBaseResolution(cboBaseRes.SelectedIndex);
        Globals.Resolve<Terrain>().SetTargetResolution(cboTargetRes.SelectedIndex);

        if (chkTiled.IsChecked == true)
        {
            // Tile mode is the processing index shifted by 2, so index 0 becomes 2; 0 means
            // untiled.
            Globals.Resolve<Terrain>().SaveDefinition.TileMode = cboTileProcess.SelectedIndex + 2;
            Globals.Resolve<Terrain>().SetBaseResolution(8);
        }
        else
        {
            Globals.Resolve<Terrain>().SaveDefinition.TileMode = 0;
        }

        Globals.Resolve<Terrain>().SaveDefinition.Preview = chkPreview.IsChecked == true;
        Globals.Resolve<Terrain>().SaveDefinition.LodResolution = (int) sldLod.Value;
        Globals.Resolve<Terrain>().SaveDefinition.LodLevels = cboLodCount.SelectedIndex;
        Globals.Resolve<Terrain>().SaveDefinition.LodMask = chkLod.IsChecked == true;
        Globals.Resolve<Terrain>().SaveDefinition.NormalMode = cboNormals.SelectedIndex;
        Globals.Resolve<Terrain>().SaveDefinition.CopyProject = chkCopyProject.IsChecked.Value;

        Globals.Resolve<Terrain>().SaveDefinition.Clamping = cboClamping.SelectedIndex;
        // The UI flags map as follows: chkCloseAfterBuild to CloseGaeaAfterBuild, chkExplorer to
        // OpenFolderAfterBuild, chkBuildLog to SaveBuildLog and chkDone to SoundAltertAfterBuild.
        GlobalUI.CloseGaeaAfterBuild = chkCloseAfterBuild.IsChecked.Value;
        GlobalUI.OpenFolderAfterBuild = chkExplorer.IsChecked.Value;
        GlobalUI.SaveBuildLog = chkBuildLog.IsChecked.Value;
        GlobalUI.SoundAltertAfterBuild = chkDone.IsChecked.Value;
    }

    private void DpHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }

    private void CboFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The chosen format always becomes the default; it is applied to existing savable and
        // Output layers only after a Yes, followed by a list refresh.
        Globals.Resolve<Terrain>().SaveDefinition.Format = cboFormat.SelectedIndex;
        if (MboxService.Show(this, "Apply this format to all savable nodes?", "The format of every savable node will be changed.",
                MessageBoxButton.YesNo, TaskDialogIcon.Information, "", TaskDialogIcon.Custom).ButtonType == ButtonType.Yes)
        {
            SetFormatOption();
            UpdateLayerList();
        }
    }

    private void CboTextureRes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var resolution = Globals.Resolve<Terrain>().Resolution;
        // Keeps the preview resolution and replaces only the build resolution, then refreshes the
        // memory estimate and the tile count that depend on it.
        Globals.Resolve<Terrain>().Resolution = new Resolution(resolution.Preview, ResolutionTools.FromIndex(cboTextureRes.SelectedIndex));
        tbMemory.Text = BuildSizeString();
        UpdateTileInfo();
    }

    private void ChkCopyProject_Checked(object sender, RoutedEventArgs e)
    {
        // The Checked and Unchecked handlers both copy the current state, so either one keeps the
        // flag in sync.
        Globals.Resolve<Terrain>().SaveDefinition.CopyProject = chkCopyProject.IsChecked == true;
    }

    private void ChkCopyProject_Unchecked(object sender, RoutedEventArgs e)
    {
        Globals.Resolve<Terrain>().SaveDefinition.CopyProject = chkCopyProject.IsChecked == true;
    }

    private void SldLod_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateMemoryInfo();
    }

    private void ChkLod_Checked(object sender, RoutedEventArgs e)
    {
        UpdateMemoryInfo();
    }

    private void ChkLod_Unchecked(object sender, RoutedEventArgs e)
    {
        UpdateMemoryInfo();
    }

    private void CboLodCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMemoryInfo();
    }
}
