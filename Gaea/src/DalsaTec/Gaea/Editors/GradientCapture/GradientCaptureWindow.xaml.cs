/*
 * Lets the user build a color gradient by picking pixels from an image loaded from a file, a drop
 * or the clipboard. Each load path passes the image through EnsureBgra32 into _bitmap, clears
 * _samples and switches the capture toggle on. Dragging with the left button then appends
 * throttled samples through SampleAt until CaptureSamples colors exist. The automatic capture
 * buttons refill _samples along a line or in random clusters, and the edit buttons reorder or thin
 * the list. Every change to _samples ends in UpdateGradientPreview, and Store_Click or
 * Accept_Click pass the final list on as a stored gradient or as Colorize node data.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dark.Net;
using ImageMagick;
using Microsoft.Win32;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Nodes.V3;
using Serilog;
using Color = System.Windows.Media.Color;

namespace DalsaTec.Gaea.Editors.GradientCapture
{
  public partial class GradientCaptureWindow:Window
  {
    /// <summary>
    /// Holds the current image, kept in Bgra32 or Pbgra32 by EnsureBgra32; null until an image is
    /// loaded, and every sampling path returns early while it is null.
    /// </summary>
    private BitmapSource? _bitmap;
    /// <summary>
    /// True only between a left press on the image and the matching release or loss of mouse
    /// capture.
    /// </summary>
    private bool _isSampling;
    /// <summary>
    /// The ordered colors; each entry becomes one evenly spaced gradient stop. The edit buttons
    /// either mutate this list or replace it with a new one.
    /// </summary>
    private List<Color> _samples = [];
    /// <summary>
    /// Throttles drag sampling: SampleAt skips non-forced samples taken less than 10 ms after the
    /// last one.
    /// </summary>
    private readonly Stopwatch _sampleTimer = new();
    /// <summary>
    /// Serves both as the cap for manual capture and as the length of the automatic captures and of
    /// the buffer Store_Click writes.
    /// </summary>
    private const int CaptureSamples = 512;

    public GradientCaptureWindow()
    {
      DarkNet.Instance.SetWindowThemeWpf(this,Theme.Dark,null);
      InitializeComponent();
      try
      {
        // Scaling is wrapped so that a failure is only logged and the window still opens at its
        // unscaled size.
        this.UIScaler.ScaleX = O.Shell.UIScale;
        this.UIScaler.ScaleY = O.Shell.UIScale;
        this.Width *= O.Shell.UIScale;
        this.Height *= O.Shell.UIScale;
      }
      catch(Exception exception)
      {
        Log.Error(exception.ToString());
      }
      // Runs before any image exists, so the counter shows 000 and the preview starts transparent.
      this.UpdateGradientPreview();
      btnBin.Visibility=Visibility.Collapsed;
      KeyUp+=GradientCaptureWindow_KeyUp;
    }

    private void GradientCaptureWindow_KeyUp(object sender,KeyEventArgs e)
    {
      // Only the left Ctrl key is checked, so Ctrl+V with the right Ctrl key does not paste.
      if (e.Key == Key.V && Keyboard.IsKeyDown(Key.LeftCtrl))
      {
        LoadClipboard_Click(null,null);
      }
    }

    public Node? Node { get; set; }

    private void LoadClipboard_Click(object? sender,RoutedEventArgs? e)
    {
      if (!Clipboard.ContainsImage())
        return;
      BitmapSource? bitmap = Clipboard.GetImage();
      if (bitmap == null)
        return;
      // Converts to the same pixel format that file loads use, so sampling sees one layout
      // whatever the source.
      BitmapSource converted = GradientCaptureWindow.EnsureBgra32(bitmap);
      if (converted.CanFreeze)
        converted.Freeze();
      _bitmap = converted;
      SourceImage.Source=_bitmap;
      DropHint.Visibility=Visibility.Collapsed;
      _samples.Clear();
      UpdateGradientPreview();
      // Setting IsChecked raises SampleCommand_Checked, which switches the host into capture mode.
      SampleCommand.IsChecked=true;
    }

    private void OpenImage_Click(object sender,RoutedEventArgs e)
    {
      OpenFileDialog openFileDialog = new()
      {
        Title="Open Image",
        Filter="Image files|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|All files|*.*"
      };
      if (openFileDialog.ShowDialog((Window) this).GetValueOrDefault())
        this.LoadImage(openFileDialog.FileName);
    }

    private void Window_DragOver(object sender,DragEventArgs e)
    {
      // Runs the full drop check on every drag-over, so the copy cursor appears only for a single
      // first file with an accepted extension.
      e.Effects = !GradientCaptureWindow.HasSupportedImage(e.Data) ? DragDropEffects.None : DragDropEffects.Copy;
      e.Handled = true;
    }

    private void Window_Drop(object sender,DragEventArgs e)
    {
      if (!GradientCaptureWindow.TryGetDroppedImage(e.Data,out string? path))
        return;
      this.LoadImage(path!);
    }

    private void SampleCommand_Checked(object sender,RoutedEventArgs e)
    {
      ImageHost.Cursor=Cursors.Cross;
      SampleCommand.Content="Stop Capture";
      // Removing the handler before adding it keeps it registered once when the toggle is checked
      // again.
      ImageHost.MouseMove-=ImageHost_MouseMove;
      ImageHost.MouseMove+=ImageHost_MouseMove;
      ImageBorder.BorderBrush=WPF.GetBrush(BrushName.Red,BrushSet.Standard);
    }

    private void SampleCommand_Unchecked(object sender,RoutedEventArgs e)
    {
      // Ends any drag in progress and releases mouse capture before the handler is detached.
      StopSampling();
      ImageHost.Cursor=Cursors.Arrow;
      SampleCommand.Content="Start Capture";
      ImageHost.MouseMove-=ImageHost_MouseMove;
      ImageBorder.BorderBrush=WPF.GetBrush(BrushName.Gray,BrushSet.Transparent);
    }

    private void ImageHost_MouseLeftButtonDown(object sender,MouseButtonEventArgs e)
    {
      if (!(this.SampleCommand.IsChecked ?? false) || this._bitmap == null)
        return;
      this._isSampling = true;
      this._sampleTimer.Restart();
      // Capturing the mouse keeps move and release events arriving after the cursor leaves the
      // image.
      this.ImageHost.CaptureMouse();
      // The first sample is forced so it is taken even if the timer shows less than 10 ms.
      this.SampleAt(e.GetPosition(this.ImageHost),true);
      e.Handled = true;
    }

    private void ImageHost_MouseMove(object sender,MouseEventArgs e)
    {
      if (!this._isSampling || e.LeftButton != MouseButtonState.Pressed)
        return;
      this.SampleAt(e.GetPosition(this.ImageHost));
    }

    private void ImageHost_MouseLeftButtonUp(object sender,MouseButtonEventArgs e)
    {
      if (!this._isSampling)
        return;
      // A forced sample at the release point records the end of the stroke before sampling stops.
      this.SampleAt(e.GetPosition(this.ImageHost),true);
      this.StopSampling();
      e.Handled = true;
    }

    /// <summary>
    /// Covers capture lost without a release (for example through a focus change), so _isSampling
    /// does not stay set.
    /// </summary>
    private void ImageHost_LostMouseCapture(object sender,MouseEventArgs e) => this.StopSampling();

    private void ClearGradient_Click(object sender,RoutedEventArgs e)
    {
      this._samples.Clear();
      this.UpdateGradientPreview();
    }

    private void LoadImage(string path)
    {
      try
      {
        // The file is decoded with ImageMagick, so formats WPF cannot read also load; any failure
        // lands in the message box below.
        BitmapSource bitmap = MapExtensions.ToBitmapImage(new MagickImage(path));
        this._bitmap = GradientCaptureWindow.EnsureBgra32(bitmap);
        this.SourceImage.Source = _bitmap;
        this.DropHint.Visibility = Visibility.Collapsed;
        this._samples.Clear();
        this.UpdateGradientPreview();
        this.SampleCommand.IsChecked=true;
      }
      catch(Exception ex)
      {
        MboxService.MBox(this,"Could not load the image.\n\n" + ex.Message,"Open Image",MessageBoxButton.OK,QTaskDialogIcon.Error,"",QTaskDialogIcon.Information);
      }
    }

    private void SampleAt(Point hostPoint,bool force = false)
    {
      if (this._bitmap == null)
        return;
      // Drag samples are rate-limited; forced samples from a press or release ignore the timer.
      if (!force && this._sampleTimer.ElapsedMilliseconds < 10L)
        return;
      // Once the cap is reached, the next attempt ends the drag and unchecks the toggle, which
      // runs SampleCommand_Unchecked.
      if (this._samples.Count == GradientCaptureWindow.CaptureSamples)
      {
        StopSampling();
        SampleCommand.IsChecked=false;
        return;
      }
      // The mapping relies on the image filling ImageHost uniformly and centered; points in the
      // empty bands are dropped.
      if (!ImageCoordinateMapper.TryMapUniform(ImageHost.RenderSize,new Size(_bitmap.PixelWidth,_bitmap.PixelHeight),hostPoint,out Int32Point pixel))
        return;
      var color = WPF.Sample(_bitmap,pixel.X,pixel.Y);
      _samples.Add(color);
      _sampleTimer.Restart();
      this.UpdateGradientPreview();
    }

    private void StopSampling()
    {
      // The guard makes repeated calls harmless, since the release, capture-loss and toggle paths
      // can all reach this method.
      if (!this._isSampling)
        return;
      this._isSampling = false;
      this._sampleTimer.Stop();
      if (Equals(Mouse.Captured,ImageHost))
        this.ImageHost.ReleaseMouseCapture();
    }

    private void UpdateGradientPreview()
    {
      this.SampleCountText.Text = $"Samples Captured: {this._samples.Count:000}/512";
      // Zero samples give no fill, one sample gives a solid color, and two or more give a
      // gradient.
      this.GradientPreview.Fill = this._samples.Count switch
      {
        0 => Brushes.Transparent,
        1 => new SolidColorBrush(_samples[0]),
        _ => GradientCaptureWindow.CreateGradientBrush(_samples)
      };
    }

    private static LinearGradientBrush CreateGradientBrush(List<Color> colors)
    {
      GradientStopCollection collection = [];
      for (int index = 0; index < colors.Count; ++index)
      {
        // Stops are spread evenly from 0 to 1; three colors get offsets 0, 0.5 and 1.
        double offset = colors.Count != 1 ? index/(double)(colors.Count - 1) : 0.0;
        collection.Add(new GradientStop(colors[index], offset));
      }
      // Runs from the left edge to the right edge at mid-height, in coordinates relative to the
      // filled shape.
      return new LinearGradientBrush(collection,new Point(0.0, 0.5),new Point(1.0, 0.5));
    }

    private static BitmapSource EnsureBgra32(BitmapSource source)
    {
      if (source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32)
        return source;
      // Any other format is converted and frozen; Pbgra32 is passed through unconverted.
      FormatConvertedBitmap bitmap = new(source,PixelFormats.Bgra32,null,0.0);
      bitmap.Freeze();
      return bitmap;
    }

    private static bool HasSupportedImage(IDataObject data) => TryGetDroppedImage(data,out _);

    private static bool TryGetDroppedImage(IDataObject data,out string? path)
    {
      path = null;
      if (!data.GetDataPresent(DataFormats.FileDrop))
        return false;
      string[]? files = data.GetData(DataFormats.FileDrop) as string[];
      if (files == null || files.Length == 0)
        return false;
      // Only the first dropped file is considered, and the extension is lowercased so the
      // comparison ignores case.
      string extension = System.IO.Path.GetExtension(files[0]).ToLowerInvariant();
      if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".bmp" && extension != ".tif" && extension != ".webp" && extension != ".tiff")
        return false;
      path = files[0];
      return true;
    }

    private void ReduceStops_Click(object sender,RoutedEventArgs e)
    {
      List<Color> kept = [];
      // Keeps the entries at even indices; 5 samples become samples 0, 2 and 4.
      for (int index = 0; index < _samples.Count; index += 2)
        kept.Add(this._samples[index]);
      this._samples = kept;
      this.UpdateGradientPreview();
    }

    private void ReduceRandomStops_Click(object sender,RoutedEventArgs e)
    {
      // Does nothing below 15 samples; otherwise removes 10 entries at random positions from a
      // generator seeded with the tick count.
      if (this._samples.Count < 15)
        return;
      XorShift64Star random = new(Environment.TickCount);
      for (int index = 0; index < 10; ++index)
        this._samples.RemoveAt(random.NextInt(0,this._samples.Count - 1));
      this.UpdateGradientPreview();
    }

    private void Randomize_Click(object sender,RoutedEventArgs e)
    {
      Color[] shuffled = this._samples.ToArray();
      // Shuffles a copy, then replaces _samples with it.
      Random.Shared.Shuffle(shuffled);
      this._samples = shuffled.ToList();
      this.UpdateGradientPreview();
    }

    private void SortByHue_Click(object sender,RoutedEventArgs e)
    {
      // The sort handlers reorder _samples through ColorSorting, then refresh the preview.
      ColorSorting.SortByHue(this._samples);
      this.UpdateGradientPreview();
    }

    private void SortBySaturation_Click(object sender,RoutedEventArgs e)
    {
      ColorSorting.SortBySaturation(this._samples);
      this.UpdateGradientPreview();
    }

    private void SortByLightness_Click(object sender,RoutedEventArgs e)
    {
      ColorSorting.SortByLightness(this._samples);
      this.UpdateGradientPreview();
    }

    private void SortByLuminance_Click(object sender,RoutedEventArgs e)
    {
      ColorSorting.SortByLuminance(this._samples);
      this.UpdateGradientPreview();
    }

    private void SortByRgb_Click(object sender,RoutedEventArgs e)
    {
      ColorSorting.SortByRgb(this._samples);
      this.UpdateGradientPreview();
    }

    /// <summary>
    /// Interpolates between two channel values and rounds to the nearest byte. Example: 10 to 20 at
    /// 0.25 gives 12.5, which Math.Round takes to the even value 12; the clamp keeps the result
    /// within 0..255.
    /// </summary>
    private static byte LerpByte(byte a,byte b,double amount) =>
      (byte) Math.Clamp(Math.Round(a + (b - a) * amount),0.0,byte.MaxValue);

    private void CaptureHorizontal_Click(object sender,RoutedEventArgs e)
    {
      if (this._bitmap == null)
        return;
      int pixelWidth = this._bitmap.PixelWidth;
      int middleRow = this._bitmap.PixelHeight/2;
      this._samples.Clear();
      for (int index = 0; index < GradientCaptureWindow.CaptureSamples; ++index)
      {
        // Spreads 512 positions across the full width of the middle row; for a width of 1000,
        // index 511 gives x = 999.
        int x = (int) Math.Round(index*(pixelWidth - 1)/(double) (GradientCaptureWindow.CaptureSamples - 1));
        this._samples.Add(WPF.Sample(this._bitmap, x, middleRow));
      }
      this.UpdateGradientPreview();
    }

    private void CaptureVertical_Click(object sender,RoutedEventArgs e)
    {
      if (this._bitmap == null)
        return;
      int pixelWidth = this._bitmap.PixelWidth;
      int pixelHeight = this._bitmap.PixelHeight;
      int middleColumn = pixelWidth/2;
      this._samples.Clear();
      for (int index = 0; index < GradientCaptureWindow.CaptureSamples; ++index)
      {
        // Does the same as the horizontal capture, but down the middle column.
        int y = (int) Math.Round(index*(pixelHeight - 1)/(double) (GradientCaptureWindow.CaptureSamples - 1));
        this._samples.Add(WPF.Sample(this._bitmap, middleColumn, y));
      }
      this.UpdateGradientPreview();
    }

    private void CaptureDiagonal_Click(object sender,RoutedEventArgs e)
    {
      if (this._bitmap == null)
        return;
      int pixelWidth = this._bitmap.PixelWidth;
      int pixelHeight = this._bitmap.PixelHeight;
      this._samples.Clear();
      for (int index = 0; index < GradientCaptureWindow.CaptureSamples; ++index)
      {
        // A single fraction t drives both axes, so samples run from the top-left pixel to the
        // bottom-right pixel.
        double t = index/(double) (GradientCaptureWindow.CaptureSamples - 1);
        int x = (int) Math.Round(t*(pixelWidth - 1));
        int y = (int) Math.Round(t*(pixelHeight - 1));
        this._samples.Add(WPF.Sample(this._bitmap, x, y));
      }
      this.UpdateGradientPreview();
    }

    private void CaptureRandom_Click(object sender,RoutedEventArgs e)
    {
      if (this._bitmap == null)
        return;
      int pixelWidth = this._bitmap.PixelWidth;
      int pixelHeight = this._bitmap.PixelHeight;
      this._samples.Clear();
      Random random = Random.Shared;
      // Takes 64 random seed pixels, each followed by 7 neighbours up to 12 pixels away along one
      // axis, clamped to the image, for 64 x 8 = 512 samples.
      for (int seed = 0; seed < 64; ++seed)
      {
        int seedX = random.Next(pixelWidth);
        int seedY = random.Next(pixelHeight);
        this._samples.Add(WPF.Sample(this._bitmap, seedX, seedY));
        for (int neighbour = 1; neighbour < 8; ++neighbour)
        {
          bool alongX = random.Next(2) == 0;
          int offset = random.Next(-12,13);
          int x = alongX ? Math.Clamp(seedX + offset,0,pixelWidth - 1) : seedX;
          int y = alongX ? seedY : Math.Clamp(seedY + offset,0,pixelHeight-1);
          this._samples.Add(WPF.Sample(this._bitmap, x, y));
        }
      }
      this.UpdateGradientPreview();
    }

    private void ReduceLast10Stops_Click(object sender,RoutedEventArgs e)
    {
      // Runs only with at least 20 samples, then removes exactly the last 10.
      if (this._samples.Count < 20)
        return;
      for (int count = this._samples.Count - 10; this._samples.Count > count; this._samples.RemoveAt(this._samples.Count - 1))
      {
      }
      this.UpdateGradientPreview();
    }

    private void ReduceFirst10Stops_Click(object sender,RoutedEventArgs e)
    {
      if (this._samples.Count < 20)
        return;
      // Removes the first 10 entries by repeatedly removing index 0.
      for (int count = this._samples.Count - 10; this._samples.Count > count; this._samples.RemoveAt(0))
      {
      }
      this.UpdateGradientPreview();
    }

    private void ReverseStops_Click(object sender,RoutedEventArgs e)
    {
      this._samples.Reverse();
      this.UpdateGradientPreview();
    }

    private async void Store_Click(object sender,RoutedEventArgs e)
    {
      if (_samples.Count == 0)
        return;
      // The stored gradient always has CaptureSamples entries, whatever the number of captured
      // samples.
      Byte3[] buffer = new Byte3[CaptureSamples];
      if (_samples.Count == 1)
      {
        var sample = _samples[0];
        var color = new Byte3(sample.R,sample.G,sample.B);
        Array.Fill(buffer,color);
      }
      else
      {
        // Linearly resamples the list onto 512 slots. With 3 samples, index 255 gives position
        // 0.998, blending sample 0 into sample 1; index 511 gives position 2, where upper clamps
        // to 2 and amount is 0.
        double max = _samples.Count - 1;
        double denominator = CaptureSamples - 1.0;
        for (int index = 0; index < CaptureSamples; index++)
        {
          double position = index/denominator*max;
          int lower = (int)Math.Floor(position);
          int upper = Math.Min(lower + 1,_samples.Count - 1);
          double amount = position - lower;
          var start = _samples[lower];
          var end = _samples[upper];
          buffer[index] = new Byte3(
            LerpByte(start.R,end.R,amount),
            LerpByte(start.G,end.G,amount),
            LerpByte(start.B,end.B,amount));
        }
      }

      // The wait cursor covers the registry add, the reload and the control regeneration, and it
      // is cleared only after all three finish.
      Mouse.OverrideCursor = Cursors.Wait;
      var id = PluginRegistry.Gradients.Add(String.Empty,buffer);
      O.Shell.ShowAlert("Custom Gradient saved",$"Entry {id:D}  created.",AlertType.Success);
      await PluginRegistry.LoadGradientsAsync(true);

      O.PropertyArea.ApplyAndRegenerateControls(true);
      Mouse.OverrideCursor=null;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
      var data = new List<Float4>();
      for(var i=0; i<_samples.Count; i++)
      {
        var sample = _samples[i];
        // RGB channels are scaled to 0..1, and the fourth component is i/Count; with 4 samples it
        // is 0, 0.25, 0.5 and 0.75.
        data.Add(new Float4(sample.R/255f,sample.G/255.0f,sample.B/255.0f,(float)i/_samples.Count));
      }
      // Only a Colorize node receives the data and is switched to gradient mode, but the controls
      // are regenerated in every case.
      if(this.Node is Colorize node)
      {
        node.GradientData=data;
        node.Mode = Nodes.ColorMode.Gradient;
      }
      O.PropertyArea.ApplyAndRegenerateControls(true);
    }
  }
}
