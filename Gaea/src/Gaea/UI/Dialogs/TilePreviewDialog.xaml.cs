/*
 * Lets the user turn tiled terrain preview on or off, pick one tile from a square grid of radio
 * buttons, and optionally show a reference thumbnail and tile labels. The toggles change the
 * shared TerrainRenderer flags and rebuild the grid, while tile clicks only record a position. OK
 * commits that position to the current node and the main window and re-renders. The Closing
 * handler uses _wasOpened to reconcile the renderer's tiled flag, so closing without OK restores
 * the state from load or from the last OK. Owner must be a MainWindow, since _main is taken from
 * it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ImageMagick;
using ImageMagick.Formats;
using System.Windows.Threading;
using Gaea.Engine.Core.Terrains;
using Gaea.UI.ViewModels;
using Gaea.UI.Controls.Ookii;
using Gaea.Structs;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Internals;

namespace Gaea.UI.Dialogs
{
  public partial class TilePreviewDialog: Window
  {
    /// <summary>
    /// Column and row of the chosen tile; -1,-1 until the dialog loads.
    /// </summary>
    internal Structs.Int2 CurrentTilePosition = new Structs.Int2(-1, -1);
    MainWindow _main;
    /// <summary>
    /// Tiled state that Closing restores; it is set on load and on OK.
    /// </summary>
    internal Boolean _wasOpened = false;
    /// <summary>
    /// Kept across toggles and copied to the main window on OK.
    /// </summary>
    internal Boolean ReferenceImageVisible = false;
    internal Boolean TileNumbersVisible = false;

    public TilePreviewDialog()
    {
      InitializeComponent();
      Loaded += TilePreviewDialog_Loaded;

      BtnOk.Click += BtnOk_Click;
      Closing += TilePreviewDialog_Closing;
      TglPreviewTiles.Checked += TglPreviewTiles_Checked;
      TglPreviewTiles.Unchecked += TglPreviewTiles_Unchecked;
      TglReferenceImage.Checked += TglReferenceImage_Checked;
      TglReferenceImage.Unchecked += TglReferenceImage_Unchecked;
      TglShowTileNumbers.Checked += TglShowTileNumbers_Checked;
      TglShowTileNumbers.Unchecked += TglShowTileNumbers_Unchecked;
    }

    private void TilePreviewDialog_Loaded(object sender, RoutedEventArgs e)
    {
      using (Dispatcher.CurrentDispatcher.DisableProcessing()) {
        // _main must be set first, because assigning the toggles below raises their Checked
        // handlers, which may use _main.
        _main = Owner as MainWindow;
        TglPreviewTiles.IsChecked = TerrainRenderer.IsCurrentDataTiled;
        TglReferenceImage.IsChecked = ReferenceImageVisible;
        TglShowTileNumbers.IsChecked = TileNumbersVisible;
        CurrentTilePosition = MathHelper.ConvertDoubleIndexToTileIndex(NodeProperties.GetCurrentNode());
        _wasOpened = TerrainRenderer.IsCurrentDataTiled;
      }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
      _main.ShowReferenceToggle = ReferenceImageVisible;
      _main.ShowTileNumberToggle = TileNumbersVisible;

      if (TerrainRenderer.IsCurrentDataTiled) {
        _wasOpened = true;
        _main.TileSize = ActualWidth;
        _main.TileFontSize = ActualHeight;
        // Passes the chosen tile to the current node before ReprocessCanvas rebuilds the terrain
        // with it.
        MathHelper.ConvertTileIndexToDoubleIndex(NodeProperties.GetCurrentNode(), CurrentTilePosition);
        _main.TxtCurrentTilePosition.Text = string.Format("{0}|{1}", CurrentTilePosition.X, CurrentTilePosition.Y);
        ReprocessCanvas();
      }
      else {
        _wasOpened = false;
        // With tiling off, the scale is reset, the panel is hidden and the terrain is rebuilt
        // untiled.
        ClearTilePreview();
      }

      Close();
    }

    private void TilePreviewDialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      // For example, if tiling was off at load and the user checked it and then closed without OK,
      // the flag is switched back off.
      if (!_wasOpened) {
        TerrainRenderer.IsCurrentDataTiled = false;
      }
      else {
        if (TerrainRenderer.IsCurrentDataTiled == false)
          TerrainRenderer.IsCurrentDataTiled = true;
      }
    }

    private void TglPreviewTiles_Checked(object sender, RoutedEventArgs e)
    {
      // The cache stays at None while tiling is on; RefreshTerrain sets it back to Normal.
      CacheManager.SetLevel(CacheLevel.None);
      // With no layers there is nothing to tile, so a warning is shown and every tiling control,
      // here and on the main window, is reset.
      if (NodeAccess.Layers.Any())
        DoPreviewTiles();
      else {
        MboxService.Show(this, Strings.txtNoDataLoaded, Strings.txtOutOfMemory, MessageBoxButton.OK,
                         TaskDialogIcon.Warning, Strings.txtNotAvailable,
                         TaskDialogIcon.Information);
        TerrainRenderer.IsCurrentDataTiled = false;
        TerrainRenderer.TileScale = 1;
        _main.CmbTilePreview.SelectedIndex = 0;
        // Unchecking raises TglPreviewTiles_Unchecked, which also hides the panel.
        TglPreviewTiles.IsChecked = false;
        _main.TglTilePreview.IsChecked = false;
      }
    }

    private void TglPreviewTiles_Unchecked(object sender, RoutedEventArgs e)
    {
      TerrainRenderer.IsCurrentDataTiled = false;
      TilesPanel.Visibility = Visibility.Hidden;
    }

    private void DoPreviewTiles()
    {
      // Must be set first, because ApplyTilePreview returns at once while the flag is false.
      TerrainRenderer.IsCurrentDataTiled = true;

      ApplyTilePreview();
    }

    private void ClearTilePreview()
    {
      using (Dispatcher.CurrentDispatcher.DisableProcessing()) {
        TerrainRenderer.IsCurrentDataTiled = false;
        TerrainRenderer.TileScale = 1;
        TilesPanel.Visibility = Visibility.Hidden;
        _main.TxtCurrentTilePosition.Text = Strings.txtSeeTileInfo;
        TxtPreviewDescription.Text = string.Empty;
      }
      RefreshTerrain();
    }

    internal void ApplyTilePreview()
    {
      int tileCount;
      Boolean isCurrentTileSelected;
      Structs.Int2 currentTilePosition;
      using (Dispatcher.CurrentDispatcher.DisableProcessing()) {
        if (!TerrainRenderer.IsCurrentDataTiled) return;
        TilesPanel.Visibility = Visibility.Visible;

        // The grid is rebuilt from scratch on each call, so a label toggle replaces every button.
        TilesPanel.Children.Clear();
        tileCount = NodeAccess.TilesCount;
        isCurrentTileSelected = false;

        // The grid is square: a tileCount of 4 gives 4 columns, 16 buttons and tags 0|0 through
        // 3|3.
        TilesPanel.Columns = tileCount;
        UpdateReferenceImageAndScaling();

        currentTilePosition = MathHelper.ConvertDoubleIndexToTileIndex(NodeProperties.GetCurrentNode());
        var style = FindResource("RadioButtonStyle") as Style;
        for (var y = 0; y < tileCount; y++) {
          for (var x = 0; x < tileCount; x++) {
            // The "x|y" tag is split back into a position by TileRadio_Click.
            var tag = string.Format("{0}|{1}", x, y);
            var tileRadio = new RadioButton {
              Tag = tag,
              GroupName = "TilePreview",
              HorizontalAlignment = HorizontalAlignment.Center,
              VerticalAlignment = VerticalAlignment.Center,
              Style = style
            };
            // Labels are shown only when there are 8 or fewer tiles per row; otherwise the tag
            // moves to the tooltip and the label toggle is disabled below.
            if (TileNumbersVisible && tileCount <= 8) {
              tileRadio.Content = tag;
            }
            else {
              tileRadio.ToolTip = tag;
            }

            if ((currentTilePosition.X == x) && (currentTilePosition.Y == y)) {
              tileRadio.IsChecked = true;
              isCurrentTileSelected = true;
            }

            tileRadio.Click += TileRadio_Click;
            TilesPanel.Children.Add(tileRadio);
          }
        }

        TglShowTileNumbers.IsEnabled = tileCount <= 8;
        TxtPreviewDescription.Text = string.Format(Strings.txtTilePreviewDescription, tileCount, tileCount,
                                                   tileCount * tileCount);

        // If the node's tile lies outside the grid, for example 5|5 when tileCount is 4, tile 0|0
        // is applied and selected instead.
        if (!isCurrentTileSelected) {
          MathHelper.ConvertTileIndexToDoubleIndex(NodeProperties.GetCurrentNode(), new Structs.Int2(0, 0));
          ((RadioButton)TilesPanel.Children[0]).IsChecked = true;
          ReprocessCanvas();
        }
      }
    }

    /// <summary>
    /// Only records the choice; nothing is applied until OK.
    /// </summary>
    private void TileRadio_Click(object sender, RoutedEventArgs e)
    {
      TerrainRenderer.IsCurrentDataTiled = true;

      var sTilePosition = (sender as RadioButton).Tag.ToString();
      var tilePosition = sTilePosition.Split('|');
      // For example, the tag 2|3 gives X 2 and Y 3.
      CurrentTilePosition = new Structs.Int2(Convert.ToInt32(tilePosition[0]),
                                      Convert.ToInt32(tilePosition[1]));
    }

    private void ReprocessCanvas()
    {
      TerrainRenderer.IsCurrentDataTiled = true;
      // Scales by the Hypotenuse result for the resolution times MaxHeight, divided by Scale.
      TerrainRenderer.TileScale = MathHelper.ToDouble(MathHelper.Hypotenuse(NodeAccess.Resolution)) * NodeAccess.MaxHeight /
                                   NodeAccess.Scale;

      RefreshTerrain();
    }

    private void RefreshTerrain()
    {
      // Without layers there is nothing to rebuild.
      if (!NodeAccess.Layers.Any())
        return;
      // Drops the last build, the viewport state and every cache level, then marks each layer
      // dirty and unlocked so the next build recomputes all of them with the new tile settings.
      PreviewState.LastBuild = null;
      NodeAccess.Viewport.Reset();
      NodeAccess.Viewport.Invalidate();
      NodeAccess.Cache.Clear(CacheLevel.All, true);
      foreach (var layer in NodeAccess.AllLayers) {
        LayerState.SetDirty(layer, true);
        LayerState.SetLocked(layer, false);
        LayerState.Refresh(layer);
      }
      // Restores the level that TglPreviewTiles_Checked lowered to None.
      CacheManager.SetLevel(CacheLevel.Normal);
      if (NodeSelection.GetSelected(_main) != null)
        _main.BuildNode(NodeSelection.GetSelected(_main), true);
    }

    private void UpdateReferenceImageAndScaling()
    {
      // Also called from each grid rebuild, so the background follows the panel's current size.
      if (ReferenceImageVisible) {
        // The thumbnail is read as PNG, resized to the panel and laid behind the grid at 75%
        // opacity; the MagickImage is disposed once the brush holds its bitmap.
        using (var thumbnail = new MagickImage(ImageResampler.CreateThumbnail(), new MagickReadSettings(new PngReadDefines()))) {
          thumbnail.Resize((int)TilesReferencePanel.ActualWidth, (int)TilesReferencePanel.ActualHeight);
          var imageBrush = new ImageBrush(thumbnail.ToBitmapSource()) { Opacity = Convert.ToDouble(0.75) };
          TilesReferencePanel.Background = imageBrush;
        }
      }
      else {
        TilesReferencePanel.Background = new SolidColorBrush(Colors.Transparent);
      }
    }

    private void TglReferenceImage_Checked(object sender, RoutedEventArgs e)
    {
      ReferenceImageVisible = true;
      UpdateReferenceImageAndScaling();
    }

    private void TglReferenceImage_Unchecked(object sender, RoutedEventArgs e)
    {
      ReferenceImageVisible = false;
      UpdateReferenceImageAndScaling();
    }

    private void TglShowTileNumbers_Checked(object sender, RoutedEventArgs e)
    {
      TileNumbersVisible = true;
      // Rebuilds the grid so the buttons gain or drop their labels.
      ApplyTilePreview();
    }

    private void TglShowTileNumbers_Unchecked(object sender, RoutedEventArgs e)
    {
      TileNumbersVisible = false;
      ApplyTilePreview();
    }
  }
}
