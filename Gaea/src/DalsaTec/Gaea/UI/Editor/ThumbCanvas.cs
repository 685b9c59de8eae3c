/*
 * Edits a colour gradient as a WPF canvas whose thumbs each hold a colour and a position along the
 * width, where 0 is the left edge and 1 is the right. Clicks on the bare canvas add a stop.
 * Dragging or arrow keys move the selected stop, and Delete or dragging past either end removes it
 * while more than two remain. Each change rebuilds one polyline per colour channel from the stops.
 * It then renders them into a 14×14 bitmap used as the canvas background and raises Updated. A
 * translucent vertical line marks the selected stop.
 */
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Utilities;
using DalsaTec.Gaea.Engine.Processing.Spline;
using System.Linq;
using DalsaTec.Gaea.Nodes;
using System.Numerics;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Color = DalsaTec.Gaea.Engine.Fx.Color;
using Map = DalsaTec.Gaea.Engine.Fx.Map;

namespace DalsaTec.Gaea.UI.Editor;

internal class ThumbCanvas : Canvas
{
    /// <summary>
    /// Stops in insertion order, not sorted by position; each is also a child of the canvas.
    /// </summary>
    private readonly List<ColorThumb> Thumbs = [];
    private ColorThumb? SelectedThumb;
    /// <summary>
    /// Vertical marker line, created once and re-added on every Clear.
    /// </summary>
    private Rectangle? CurrentPosition;
    public delegate void UpdatedHandler(object sender);
    private WriteableBitmap? Bitmap;
    /// <summary>
    /// Source map created once on the first redraw; each channel's polyline is evaluated over it.
    /// </summary>
    private Map? Gradient;
    /// <summary>
    /// Rendered 14-wide gradient; it is also sampled when a click adds a stop.
    /// </summary>
    private Map result;
    /// <summary>
    /// One polyline per output channel, indexed by the processing channel 0–2.
    /// </summary>
    private List<Polyline1DIrregular> gradient;
    /// <summary>
    /// Byte buffer of 14×14 pixels at 3 bytes each for the Bgr24 bitmap.
    /// </summary>
    private byte[]? ldr;
    const float multiplier = 0.005f;
    const double thumbSize = 10;
    public ThumbCanvas()
    {
        gradient = [Polyline1DIrregular.Linear, Polyline1DIrregular.Linear, Polyline1DIrregular.Linear];
        this.Background = Brushes.Transparent;
        this.Loaded += ThumbCanvas_Loaded;
        Clear();
    }
    private void ThumbCanvas_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first keeps repeated Loaded events from attaching the size handler more
        // than once.
        SizeChanged -= ThumbCanvas_SizeChanged;
        SizeChanged += ThumbCanvas_SizeChanged;
    }

    private void ThumbCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RecreateThumbs();
    }

    private void RecreateThumbs()
    {
        // Pixel positions depend on ActualWidth, so the stops are rebuilt at their stored
        // fractions.
        using (this.Dispatcher.DisableProcessing())
        {
            // Snapshot taken because Clear empties Thumbs.
            var temp = Thumbs.ToArray();
            Clear();
            foreach (var item in temp)
                AddThumb(item.ColorFx, item.Position);

            GeneralHelper.SetCanvasPosition(CurrentPosition, 0, 0);
        }
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Only clicks on the canvas itself count, so clicks on a thumb add nothing.
        if (e.OriginalSource == this)
        {
            Point ms = e.GetPosition(this);

            //Canvas pos to color
            ColorThumb? ct = null;
            // Example: a click at X=50 on a 200-wide canvas gives 0.25, and 0.25×14=3.5 truncates
            // to column 3 of row 0.
            double position = ms.X / this.ActualWidth;
            int x;
            x = (int)(position * result.Width);
            ct = this.AddThumb(new Color(result.R[x, 0], result.G[x, 0], result.B[x, 0]), position);

            SelectThumb(ct);
        }
        base.OnMouseLeftButtonUp(e);
    }
    public void Clear()
    {
        this.Children.Clear();
        this.Thumbs.Clear();
        this.SelectedThumb = null;
        // Height is taken from ActualHeight only here and is refreshed later in
        // UpdatePositionVisual.
        if (this.CurrentPosition == null)
        {
            CurrentPosition = new Rectangle
            {
                Fill = Brushes.White,
                StrokeThickness = 1,
                Width = 1,
                Opacity = 0.5,
                Height = this.ActualHeight
            };
        }
        this.Children.Add(CurrentPosition);
    }
    private ColorThumb AddThumb(Color color, double position)
    {
        ColorThumb ct = new()
        {
            Position = position,
            ColorFx = color,
            Height = thumbSize,
            Width = thumbSize,
            Fill = GeneralHelper.ToSolidColorBrush(GeneralHelper.ToWPFColor(color, 255))
        };
        // Positioning also refreshes the marker and may raise Updated before the thumb is a child.
        this.Thumbs.Add(ct);
        UpdateThumbPosition(ct);
        this.Children.Add(ct);
        ct.PreviewMouseLeftButtonDown += Ct_PreviewMouseLeftButtonDown;
        ct.DragDelta += Ct_DragDelta;
        ct.PreviewKeyUp += Ct_PreviewKeyUp;
        ct.MouseUp += Ct_MouseUp;
        return ct;
    }
    private void Ct_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Repeated key events are marked handled and ignored.
        if (e.IsRepeat)
        {
            e.Handled = true;
            return;
        }
        switch (e.Key)
        {
            case Key.Delete:
                // At least two stops must remain, so Delete does nothing below three.
                if (this.SelectedThumb != null && this.Thumbs.Count > 2)
                {
                    RemoveThumb(SelectedThumb!);
                    RaiseUpdated();
                }
                e.Handled = true;
                break;

            case Key.Left:
                // Arrow keys step by 0.001 and stay within 0–1, unlike dragging.
                SelectedThumb!.Position = Math.Clamp(SelectedThumb.Position - 0.001, 0, 1);
                UpdateThumbPosition(SelectedThumb);
                break;

            case Key.Right:
                SelectedThumb!.Position = Math.Clamp(SelectedThumb.Position + 0.001, 0, 1);
                UpdateThumbPosition(SelectedThumb);
                break;
        }
    }
    private void Ct_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (this.SelectedThumb == null)
            return;
        bool test = false;
        double pos = this.SelectedThumb!.Position;
        // Only a stop dragged past either end is handled here.
        if (pos < 0 || pos > 1)
            test = true;
        if (test)
        {
            // With more than two stops, dropping outside the bar deletes it.
            if (this.Thumbs.Count > 2)
            {
                RemoveThumb(SelectedThumb!);
                return;
            }
            // With only two stops, the stop snaps to the nearer end, e.g. −0.07 becomes 0 and 1.05
            // becomes 1.
            SelectedThumb!.Position = Math.Round(SelectedThumb.Position);
            UpdateThumbPosition(SelectedThumb);
        }
    }
    private void RemoveThumb(ColorThumb sender)
    {
        this.Thumbs.Remove(sender);
        this.Children.Remove(sender);
        if (SelectedThumb == sender)
            SelectedThumb = null;
        // Redraws the marker and notifies listeners.
        UpdatePositionVisual();
        RaiseUpdated();
    }

    private void Ct_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SelectThumb(sender as ColorThumb);
    }

    private void UpdateThumbPosition(ColorThumb thumb)
    {
        //Make sure the thumb is within bounds
        thumb.Position = Math.Clamp(thumb.Position, -0.1, 1.1);
        // The 10-pixel thumb is centred on its fraction and placed below the canvas, e.g. 0.5 on a
        // 200-wide canvas gives left 95.
        GeneralHelper.SetCanvasPosition(thumb, -(thumbSize / 2.0) + (thumb.Position * this.ActualWidth), this.ActualHeight + (thumbSize / 2.0));
        double pos = thumb.Position;
        bool test = false;
        if (pos < 0 || pos > 1)
            test = true;
        // Outside 0–1 the tooltip shows the position times 200, truncated, from −20 to 220, and no
        // update is raised.
        if (test)
        {
            thumb.ToolTip = $"Height {(int)(thumb.Position * 200)}";
        }
        else
        {
            thumb.ToolTip = "";
            RaiseUpdated();
        }
        UpdatePositionVisual();
    }

    private void Ct_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Lets a drag work even if the thumb was not selected first.
        if (this.SelectedThumb == null || this.SelectedThumb != sender)
            SelectThumb(sender as ColorThumb);
        // Drag uses the horizontal change: each pixel moves the stop by
        // 0.005, so 20 pixels move it 0.1 of the bar.
        this.SelectedThumb!.Position += e.HorizontalChange * multiplier;
        UpdateThumbPosition(this.SelectedThumb);
    }

    private void SelectThumb(ColorThumb? thumb)
    {
        this.SelectedThumb = thumb;
        // Clears every flag so only one thumb appears selected.
        foreach (var t in Thumbs) t.IsSelected = false;
        this.SelectedThumb!.IsSelected = true;
        RaiseSelectionChanged(this.SelectedThumb!);
        UpdatePositionVisual();
    }

    private void UpdatePositionVisual()
    {
        // A stop outside 0–1 leaves the marker where it was.
        if (SelectedThumb != null && SelectedThumb.Position >= 0 && SelectedThumb.Position <= 1)
        {
            System.Windows.Shapes.Rectangle rect = CurrentPosition!;
            // Thumb left plus half its size centres the 1-pixel line on the stop.
            GeneralHelper.SetCanvasPosition(rect, GeneralHelper.GetCanvasPosition(SelectedThumb).X + (thumbSize / 2.0) - 0.5, 0);
            this.CurrentPosition!.Height = this.ActualHeight;
            // Inverse of the channel average, e.g. R=G=B=0.2 gives 0.8, so the marker contrasts
            // with the stop's colour.
            float colorBrightness = 1 - (((SelectedThumb.ColorFx.R + SelectedThumb.ColorFx.G + SelectedThumb.ColorFx.B)) / 3);
            this.CurrentPosition!.Fill = new SolidColorBrush(System.Windows.Media.Color.FromScRgb(1, colorBrightness, colorBrightness, colorBrightness));
            return;
        }
    }

    public List<Float4> GetColors()
    {
        // One entry per stop; Redraw reads X as position and Y, Z, W as the three channels.
        return this.Thumbs.Select(thumb => thumb.ToFloat4()).ToList();
    }
    public event UpdatedHandler? Updated;
    protected virtual void RaiseUpdated()
    {
        // The bitmap is redrawn before listeners are notified, so handlers see the new image.
        Redraw();
        var handler = Updated;
        if (handler == null)
            return;
        handler(this);
    }
    public void UpdateSelectedColor(System.Windows.Media.Color color)
    {
        if (this.SelectedThumb != null)
        {
            this.SelectedThumb.ColorFx = GeneralHelper.ToColor(color);
            this.SelectedThumb.Fill = GeneralHelper.ToSolidColorBrush(color);
            // Redraws without raising Updated.
            Redraw();
        }
    }
    public event SelectionChangedHandler? SelectionChanged;
    public delegate void SelectionChangedHandler(object sender, ColorThumb thumb);
    protected virtual void RaiseSelectionChanged(ColorThumb thumb)
    {
        var handler = SelectionChanged;
        if (handler != null)
            handler(this, thumb);
        // Focus goes to the thumb so its PreviewKeyUp receives Delete and the arrow keys.
        Keyboard.Focus(thumb);
    }

    internal void Redraw()
    {
        var colors = GetColors();
        // A gradient needs at least two stops; with fewer, the background is left unchanged.
        if (colors == null || colors.Count < 2)
            return;

        // Stops may be in any order; rebuilding sorts by X.
        this.gradient[0].RebuildFromUnsortedData(colors, s => s.X, s => s.Y);
        this.gradient[1].RebuildFromUnsortedData(colors, s => s.X, s => s.Z);
        this.gradient[2].RebuildFromUnsortedData(colors, s => s.X, s => s.W);
        // The bitmap is always created 14 high, so this block runs only on the first redraw.
        if (this.Bitmap == null || this.Bitmap.PixelHeight != 14)
        {
            if (Bitmap == null)
                Bitmap = new WriteableBitmap(14, 14, 7, 7, System.Windows.Media.PixelFormats.Bgr24, null);
            this.Background = new ImageBrush(Bitmap) { Stretch = Stretch.Fill };
            ldr = new byte[14 * 14 * 3];
            if (result == null)
                result = new Map(new Int2(14), 3);
            if (Gradient == null)
                Gradient = new Map(14, 0.4f, 0.4f, 0.437f, 0.437f, GradientEdgeBehaviour.Clamp);
        }
        result.Process(Gradient, delegate (Vector<float> vData, Map.ProcessContext context)
        {
            Vector<float> result;
            // Each output channel evaluates its own polyline over the source map's values.
            result = gradient[context.sChannel].Solve(vData);
            return result;
        });

        result.WriteToColorSpan(ldr);
        this.Bitmap.Lock();
        // Stride is 14 pixels × 3 bytes = 42 bytes per row.
        this.Bitmap.WritePixels(new(0, 0, 14, 14), ldr, 14 * 3, 0);
        this.Bitmap.Unlock();
    }
    public void PopulateThumbs(List<Float4> thumbs)
    {
        // Clear runs before processing is suspended, and then each stop is added at its X with a
        // colour built from the whole Float4.
        Clear();
        using (this.Dispatcher.DisableProcessing())
        {
            foreach (Float4 thumb in thumbs)
                AddThumb(new Color(thumb), thumb.X);

            GeneralHelper.SetCanvasPosition(CurrentPosition, 0, 0);
        }
    }
}
