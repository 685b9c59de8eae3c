/*
 * Dialog that switches the session between full and per-tile (bucket) preview, lets the user pick
 * the current bucket, and can show a reference image behind the tiles. Toggling tile preview sets
 * ProjectSession.Portion. When it is on, PrepareTilesGrid rebuilds BuildOrchestrator.buckets from
 * the build sizing and fills ugTiles with one radio button per tile, each tagged with its bucket.
 * Clicking a radio button makes its bucket BuildOrchestrator.currentBucket. The reference-image
 * choice and its opacity are kept in User.Options.Viewport. OK refreshes the terrain previews for
 * the chosen portion and then closes the dialog.
 */
using DalsaTec.Gaea.Engine.Swarm;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Dialogs;

public partial class TilePreviewDialog : Window
{
    /// <summary>
    /// Tile captions appear only when this is set and the grid has at most 12 tiles per side.
    /// </summary>
    internal bool ShowTileNumbers;

    internal ImageBrush referenceImageBrush;

    /// <summary>
    /// Read once, when the dialog is constructed.
    /// </summary>
    internal string previewFile = O.Shell.RegionPreviewFile;

    /// <summary>
    /// Starting value only; it is replaced from the user options on load.
    /// </summary>
    internal float refernceImageOpacity = 0.25f;

    public TilePreviewDialog()
    {
        InitializeComponent();

        // Layout and window size follow the shell UI scale, so a scale of 1.5 turns a width of 400
        // into 600.
        UIScaler.ScaleX = O.Shell.UIScale;
        UIScaler.ScaleY = O.Shell.UIScale;

        Width *= O.Shell.UIScale;
        Height *= O.Shell.UIScale;

        Loaded += TilePreviewDialog_Loaded;
        tglPreviewTiles.Checked += TglPreviewTiles_Checked;
        tglPreviewTiles.Unchecked += TglPreviewTiles_Unchecked;

        tglReferenceImage.Checked += TglReferenceImage_Checked;
        tglReferenceImage.Unchecked += TglReferenceImage_Unchecked;

        tglShowTileNumber.Checked += TglShowTileNumber_Checked;
        tglShowTileNumber.Unchecked += TglShowTileNumber_Unchecked;

        btnOk.Click += BtnOk_Click;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        UpdateTilePreview();
        Close();
    }

    /// <summary>
    /// Going back to the full portion hides the grid but leaves currentBucket as it is.
    /// </summary>
    private void TglPreviewTiles_Unchecked(object sender, RoutedEventArgs e)
    {
        ProjectSession.Portion = CurrentPortion.Full;
        ugTiles.Visibility = Visibility.Hidden;
    }

    private void TglPreviewTiles_Checked(object sender, RoutedEventArgs e)
    {
        // Outside tiled build mode, every node that requires baking must already be baked.
        // Resetting IsChecked to false fires the Unchecked handler, which puts Portion back to
        // Full.
        if (ProjectSession.CurrentBuildDefinition.Mode.Type != BuildType.Tiled)
        {
            if (O.Graph.Nodes.Any(x => x.Metadata.RequiresBaking && x.StateOverride != StateOverride.Baked))
            {
                MboxService.MBox(this, "There are unbaked generator nodes in the graph. They must be baked before a Tiled Build can be executed.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
                tglPreviewTiles.IsChecked = false;
                return;
            }
        }

        TurnOnTilesPreview();
    }

    private void TurnOnTilesPreview()
    {
        ProjectSession.Portion = CurrentPortion.Bucket;
        PrepareTilesGrid();

        // PrepareTilesGrid has just rebuilt buckets, so when no bucket is selected this picks the
        // first one in that new list.
        BuildOrchestrator.currentBucket ??= BuildOrchestrator.buckets[0];
    }

    private void TilePreviewDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked to true fires the Checked handler, so reopening in bucket mode runs
        // the bake check and rebuilds the grid.
        tglPreviewTiles.IsChecked = ProjectSession.Portion == CurrentPortion.Bucket;

        // An opacity of zero is treated as unset and replaced by the 0.25 default.
        if (User.Options.Viewport.RegionReferenceImageOpacity == 0)
        {
            User.Options.Viewport.RegionReferenceImageOpacity = 0.25f;
        }

        refernceImageOpacity = User.Options.Viewport.RegionReferenceImageOpacity;

        if (User.Options.Viewport.ShowRegionReferenceImage)
        {
            tglReferenceImage.IsChecked = true;
            ShowReferenceImage();
        }
        else
        {
            tglReferenceImage.IsChecked = false;
        }
    }

    internal void PrepareTilesGrid()
    {
        // Outside bucket mode this does nothing, so the tile-number toggle has no effect while
        // tile preview is off.
        if (ProjectSession.Portion != CurrentPortion.Bucket)
        {
            return;
        }

        // Dispatcher processing is suspended while the children are cleared and recreated.
        using (Dispatcher.DisableProcessing())
        {
            ugTiles.Visibility = Visibility.Visible;
            ugTiles.Children.Clear();

            // Tiles per side equals Resolution / BucketResolution. For example, 4096 and 1024 give
            // 4, which makes a 4×4 grid of 16 buttons.
            var tileSize = ProjectSession.CurrentBuildDefinition.Sizing.Resolution / ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution;
            // This replaces the shared bucket list, while currentBucket may still hold an object
            // from an earlier list. That is why the selection below is matched by position rather
            // than by reference.
            BuildOrchestrator.buckets = TilingHelpers.CreateTileGrid(tileSize, ProjectSession.CurrentBuildDefinition.Sizing.BucketResolution, null);

            var tiles = BuildOrchestrator.buckets;

            var style = FindResource("TileRadioButton") as Style;

            // Buttons are added with y as the outer loop and x as the inner loop, so each row of x
            // values is added before the next y.
            for (var y = 0; y < tileSize; y++)
            {
                for (var x = 0; x < tileSize; x++)
                {
                    string caption = $"{x} , {y}";
                    // The result is null if no tile has this position, and clicking such a button
                    // then leaves the selection unchanged.
                    var bucket = tiles.FirstOrDefault(a => a.Position.X == x && a.Position.Y == y);

                    var radio = new RadioButton { Tag = bucket, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Style = style };

                    // An 8×8 grid shows captions such as "3 , 5", but a 16×16 grid shows none even
                    // when numbers are turned on.
                    if (ShowTileNumbers && tileSize <= 12)
                    {
                        radio.Content = caption;
                    }

                    if (BuildOrchestrator.currentBucket != null)
                    {
                        if (BuildOrchestrator.currentBucket.Position.X == x)
                        {
                            if (BuildOrchestrator.currentBucket.Position.Y == y)
                            {
                                radio.IsChecked = true;
                            }
                        }
                    }

                    radio.Click += TileRadio_Click;
                    ugTiles.Children.Add(radio);
                }
            }
        }
    }

    private void TileRadio_Click(object sender, RoutedEventArgs e)
    {
        ProjectSession.Portion = CurrentPortion.Bucket;

        // The bucket comes from the button's Tag. A missing or non-Bucket tag leaves currentBucket
        // as it was.
        var bucket = (sender as RadioButton)?.Tag as Bucket;

        if (bucket != null)
        {
            BuildOrchestrator.currentBucket = bucket;
        }
    }

    private static void UpdateTilePreview()
    {
        // The previews go stale, the baked outputs are cut again to the portion (the selected
        // bucket when tiled) and the views reload.
        Terrain.Update();
        NodeCacheBaker.RefreshDirtyNodes();
        Terrain.CurrentTerrainChanged();
    }

    /// <summary>
    /// If the file does not exist, the background and the ShowRegionReferenceImage option are both
    /// left unchanged.
    /// </summary>
    private void ShowReferenceImage()
    {
        if (File.Exists(previewFile))
        {
            var info = new BitmapImage();
            info.BeginInit();
            // The tick-count query makes each load a new URI, so WPF does not reuse a cached image
            // from an earlier load of the same path.
            string uri = new Uri(previewFile, UriKind.RelativeOrAbsolute)?.ToString() + "?ts=" + System.DateTime.Now.Ticks;
            info.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
            // OnLoad reads the whole image at EndInit, and Freeze lets the frozen bitmap be shared
            // across threads.
            info.CacheOption = BitmapCacheOption.OnLoad;
            info.EndInit();
            info.Freeze();

            referenceImageBrush = new ImageBrush
            {
                ImageSource = info,
                Opacity = refernceImageOpacity
            };

            PreviewBorder.Background = referenceImageBrush;

            User.Options.Viewport.ShowRegionReferenceImage = true;
        }
    }

    private void TglReferenceImage_Checked(object sender, RoutedEventArgs e)
    {
        User.Options.Viewport.ShowRegionReferenceImage = true;
        ShowReferenceImage();
    }

    private void TglReferenceImage_Unchecked(object sender, RoutedEventArgs e)
    {
        // The normal popup border brush replaces the reference image.
        PreviewBorder.Background = (Brush)FindResource("Popup-Border");

        User.Options.Viewport.ShowRegionReferenceImage = false;
    }

    /// <summary>
    /// The grid is rebuilt so that captions are added or removed.
    /// </summary>
    private void TglShowTileNumber_Checked(object sender, RoutedEventArgs e)
    {
        ShowTileNumbers = true;
        PrepareTilesGrid();
    }

    private void TglShowTileNumber_Unchecked(object sender, RoutedEventArgs e)
    {
        ShowTileNumbers = false;
        PrepareTilesGrid();
    }
}
