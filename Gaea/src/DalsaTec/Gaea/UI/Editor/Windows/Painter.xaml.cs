/*
 * Provides a window for painting strokes into a Draw node by dragging over a square preview image.
 * Mouse positions are normalized to 0..1 over the displayed picture and set as the node's
 * Position1 and Position2. Builds are forced on mouse down, throttled during moves, and forced
 * again on mouse up. Finished builds copy the node's preview buffer into Bitmap. In lite mode the
 * builder is suspended during a drag, and strokes are shown from draw.GetPreview() in a grayscale
 * Overlay instead. Slider values drive the brush through SetBrush and are written to settings when
 * the window closes.
 */
using System;
using System.ComponentModel;
using System.Numerics;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.UI.Utilities;
using AppContext = DalsaTec.Gaea.UI.Editor.App.AppContext;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using DalsaTec.Gaea.Generators;
using DalsaTec.Gaea.UI.Editor.Properties;
using Timer = System.Timers.Timer;

namespace DalsaTec.Gaea.UI.Editor.Windows;

/// <summary>
///     Interaction logic for Painter.xaml
/// </summary>
public partial class Painter
{
    /// <summary>
    /// Set as the cursor's RenderTransform on load. Each mouse handler sets X and Y to the mouse
    /// position minus cursorSize, so the cursor is centred on the pointer.
    /// </summary>
    private TranslateTransform transform = new TranslateTransform();

    /// <summary>
    /// Chosen on each mouse down: the active node's current child when CurrentChild is above 0,
    /// otherwise the active node. The mask buttons change its RenderIntent, and it is disposed on
    /// closing.
    /// </summary>
    private Engine.Fx.Node node;
    private Draw draw;

    /// <summary>
    /// Half the cursor's width in image units. It is recomputed only by UpdateBrush(true).
    /// </summary>
    private double cursorSize;

    private bool painting;
    /// <summary>
    /// Timestamp, in milliseconds, of the last build started by RenderIfTime.
    /// </summary>
    private int time;

    private bool isLite;

    private bool isMouseDown;

    /// <summary>
    /// Intensity saved while LeftAlt is held, so it can be restored when the key is released.
    /// </summary>
    private double oldIntensity;

    private bool toggle;

    private double v;

    public Painter()
    {
        InitializeComponent();

        this.StateChanged += Painter_StateChanged;
    }

    public WriteableBitmap Bitmap { get; set; }

    public WriteableBitmap Overlay { get; set; }

    /// <summary>
    /// Leaving the image during a drag ends the stroke as if the left button were released.
    /// </summary>
    private void Image_MouseLeave(object     sender, MouseEventArgs            e)
    {
        if (!isMouseDown)
        {
            return;
        }

        Image_MouseUp(this, new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left));
        WPF.Hide(cursor);
    }

    private void Painter_StateChanged(object sender, EventArgs e)
    {
        if (this.WindowState == WindowState.Maximized)
        {
            this.WindowState = WindowState.Normal;
        }
    }

    private void BtnMask_Unchecked(object sender, RoutedEventArgs e)
    {
        if (node == null)
        {
            return;
        }

        node.RenderIntent = Engine.Fx.RenderIntent.Preview;
        ForceBuild();
    }

    private void BtnMask_Checked(object sender, RoutedEventArgs e)
    {
        if (node == null)
        {
            return;
        }

        node.RenderIntent = Engine.Fx.RenderIntent.Mask;
        ForceBuild();
    }

    /// <summary>
    /// Ends a stroke that is still marked active when the button was released outside the window.
    /// Image_MouseUp ignores its arguments, so passing nulls works.
    /// </summary>
    private void Painter_MouseEnter(object sender, MouseEventArgs e)
    {
        if (isMouseDown && Mouse.LeftButton == MouseButtonState.Released)
        {
            Image_MouseUp(null, null);
        }

        WPF.Visible(cursor);
    }

    private void Painter_MouseLeave(object sender, MouseEventArgs e)
    {
        WPF.Hide(cursor);
    }

    /// <summary>
    /// Saves the brush settings and the lite toggle, then disposes the selected node and detaches
    /// the build handler.
    /// </summary>
    private void Painter_Closing(object sender, CancelEventArgs e)
    {
        AppContext.Settings.SetValue(Setting.PainterHardness, sliHardness.Value);
        AppContext.Settings.SetValue(Setting.PainterLite, WPF.IsChecked(btnLite));
        AppContext.Settings.SetValue(Setting.PainterIntensity, sliIntensity.Value);
        AppContext.Settings.SetValue(Setting.PainterSize, sliSize.Value);


        var n = node;
        if (n != null)
        {
            n.Dispose();
        }

        B.Current.BuildFinished -= Build_BuildFinished;
    }

    private void Painter_KeyUp(object e, KeyEventArgs args)
    {
        // While Alt is down, WPF reports Key.System and puts the real key in SystemKey, so both
        // are checked.
        if (toggle && (args.Key == Key.System ? args.SystemKey : args.Key) == Key.LeftAlt)
        {
            sliIntensity.Value = oldIntensity;
            UpdateBrush();
            cursor.Stroke = new SolidColorBrush(Color.FromArgb(255, 50, 29, 81));
            toggle = false;
        }
    }

    private void Painter_KeyDown(object sender, KeyEventArgs e)
    {
        // The toggle guard keeps key repeat from overwriting oldIntensity with the forced 0.
        if (!toggle && (e.Key == Key.System ? e.SystemKey : e.Key) == Key.LeftAlt)
        {
            oldIntensity = sliIntensity.Value;
            cursor.Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 106, 90));
            sliIntensity.Value = 0;
            UpdateBrush();

            toggle = true;
        }
    }

    /// <summary>
    /// Each wheel event moves a value by exactly 0.01, whatever the size of Delta. Ctrl changes
    /// intensity, Shift changes hardness, and otherwise size changes. For example, intensity 0.50
    /// with Ctrl and the wheel up becomes 0.51. Values are clamped to the slider's range, and the
    /// slider's ValueChanged handler updates the brush.
    /// </summary>
    private void Image_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var modifier = e.Delta > 0 ? 0.01 : -0.01;

        if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
        {
            v = Math.Clamp(sliIntensity.Value + modifier, sliIntensity.Minimum, sliIntensity.Maximum);
            if (sliIntensity.Value != v)
            {
                sliIntensity.Value = v;
            }
        }
        else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
            v = Math.Clamp(sliHardness.Value + modifier, sliHardness.Minimum, sliHardness.Maximum);
            if (sliHardness.Value != v)
            {
                sliHardness.Value = v;
            }
        }
        else
        {
            v = Math.Clamp(sliSize.Value + modifier, sliSize.Minimum, sliSize.Maximum);
            if (sliSize.Value != v)
            {
                sliSize.Value = v;
            }
        }

        var p1 = e.GetPosition(image);
        transform.X = p1.X - cursorSize;
        transform.Y = p1.Y - cursorSize;
    }

    private void BtnUndo_Click(object sender, RoutedEventArgs e)
    {
        draw.Undo();
        ForceBuild();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Both images are kept square with the smaller window dimension; a 900 by 700 window gives
        // 700.
        imageOverlay.Width = imageOverlay.Height = image.Width = image.Height = Math.Min(ActualHeight, ActualWidth);

        MinWidth = imageOverlay.Width;
        UpdateDisplayMetrics();
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        draw.Clear();
        ForceBuild();
    }

    /// <summary>
    /// Sizes are applied one second later on a one-shot timer, once layout has settled. The timer
    /// fires on a pool thread, so the work is marshalled to the UI thread with Dispatcher.Invoke.
    /// </summary>
    private void Painter_Loaded(object sender, RoutedEventArgs e)
    {
        draw = AppContext.ActiveNode as Draw;

        Redraw();

        cursor.RenderTransform = transform;

        var timer = new Timer(1000)
        {
            AutoReset = false,
        };
        timer.Elapsed += (_, _) =>
        {
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                image.Width = image.Height = Math.Min(ActualHeight, ActualWidth);
                imageOverlay.Width = imageOverlay.Height = Math.Min(ActualHeight, ActualWidth);
                UpdateDisplayMetrics();
                UpdateBrush(true);
                MinHeight = ActualHeight;
                WPF.FadeOutAndCollapse(instructions);
            }));
        };
        timer.Start();
    }

    /// <summary>
    /// During a lite-mode drag the overlay shows the stroke, so build results are ignored until
    /// mouse up. Redraw runs on the window's dispatcher.
    /// </summary>
    private void Build_BuildFinished(Engine.Fx.Node a, Engine.BuildResult b, Engine.Fx.BuildContext buildContext)
    {
        if (isLite && isMouseDown)
        {
            return;
        }

        Dispatcher.Invoke(DispatcherPriority.Send, new Action(Redraw));
    }

    /// <summary>
    /// Starts a stroke: preview quality, node selection, brush refresh, and Position1 from the
    /// press point. In lite mode the whole builder is suspended until mouse up.
    /// </summary>
    private void Image_MouseDown(object sender, MouseButtonEventArgs e)
    {
        B.Current.Quality = RendererQuality.Preview;
        node = AppContext.ActiveNode.CurrentChild > 0
            ? B.Current.GetChild(AppContext.ActiveNode.CurrentChild)
            : AppContext.ActiveNode;

        painting = true;

        WPF.FadeIn(imageOverlay);
        // Fills the cursor with its outline colour at alpha 128 for the duration of the stroke.
        cursor.Fill = GeneralHelper.ToSolidColorBrush(GeneralHelper.ToWPFColor(GeneralHelper.ToColor(cursor.Stroke), 128));

        UpdateBrush();

        if (isLite)
        {
            B.Current.IsSuspended = true;
        }

        O.AllowCursorOverride = false;

        draw.Position1 = MousePositionToVector2(e);
        RenderIfTime(e);

        isMouseDown = true;
    }

    private void Image_MouseMove(object sender, MouseEventArgs e)
    {
        // The cursor tracks the pointer even when no stroke is in progress; only painting moves
        // Position2.
        if (!image.IsMouseOver)
        {
            return;
        }

        var mousePos = e.GetPosition(image);
        transform.X = mousePos.X - cursorSize;
        transform.Y = mousePos.Y - cursorSize;

        if (!painting)
        {
            return;
        }

        draw.Position2 = MousePositionToVector2(e);

        if (!isLite)
        {
            RenderIfTime(e);
        }
        else
        {
            // While Alt forces intensity to 0 in lite mode, the overlay is not refreshed.
            if (toggle)
                return;

            draw.IsSuspended = true;

            RedrawLite();
        }
    }

    private void Image_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends the stroke and resumes the builder, then rebuilds once so the final stroke is
        // rendered at GpuOnly quality.
        B.Current.Quality = RendererQuality.GpuOnly;

        isMouseDown = false;
        painting = false;

        cursor.Opacity = 1;
        cursor.Fill = null;
        O.AllowCursorOverride = true;
        B.Current.IsSuspended = false;

        WPF.FadeOut(imageOverlay);

        ForceBuild();
    }

    /// <summary>
    /// Rebuilds at most once per 180 ms of input time. With the last build at 1000, an event at
    /// 1150 is skipped and one at 1181 builds and sets time to 1181.
    /// </summary>
    private void RenderIfTime(MouseEventArgs e)
    {
        if (e.Timestamp - time > 180)
        {
            ForceBuild();
            time = e.Timestamp;
        }
    }

    /// <summary>
    /// Maps the pointer into the displayed square and clamps it to 0..1. With a 700 by 700 display
    /// and no offsets, (350, 175) gives (0.5, 0.25). It returns Vector2.Zero until the display
    /// metrics are known.
    /// </summary>
    private Vector2 MousePositionToVector2(MouseEventArgs e)
    {
        double x, y;
        var pos = e.GetPosition(image);

        transform.X = pos.X - cursorSize;
        transform.Y = pos.Y - cursorSize;

        if (displayWidth <= 0 || displayHeight <= 0)
        {
            return Vector2.Zero;
        }

        var canvasX = pos.X - xOffset;

        var canvasY = pos.Y - yOffset;

        x = canvasX / displayWidth;
        y = canvasY / displayHeight;

        x = Math.Clamp(x, 0, 1);
        y = Math.Clamp(y, 0, 1);

        return new Vector2((float)x, (float)y);
    }

    private void ForceBuild()
    {
        // Running jobs are stopped first so the new build is not queued behind stale work.
        AppContext.ActiveNode.StopAllJobs();
        AppContext.ActiveNode.ForceBuild();

        if (node != null)
        {
            node.IsSuspended = false;
        }
    }

    /// <summary>
    /// The cursor diameter is displayWidth × size × 0.2; a 700-wide display with size 0.5 gives 70,
    /// so cursorSize is 35. The engine brush size is size × 40.96, which is 20.48 here. Only size
    /// changes and layout pass visualUpdate, because hardness and intensity do not affect the
    /// cursor.
    /// </summary>
    private void UpdateBrush(bool visualUpdate = false)
    {
        if (visualUpdate)
        {
            cursor.Width = displayWidth * (sliSize.Value * 0.2);
            cursor.Height = cursor.Width;

            cursorSize = cursor.Width / 2;
        }

        draw?.SetBrush((float)sliHardness.Value, (float)sliIntensity.Value, (float)(sliSize.Value * 40.96));
    }

    /// <summary>
    /// The render size is taken from X alone, so the bitmap is square. Bgra32 uses four bytes per
    /// pixel, so a 1024 render gives a 4096-byte stride. ArgumentNullException is ignored and other
    /// errors are logged. Unlock runs only if Lock succeeded.
    /// </summary>
    private void Redraw()
    {
        var locked = false;

        try
        {
            if (draw.PreviewBuffer == null)
            {
                return;
            }

            var size = draw.GetRenderSize().X;

            if (Bitmap == null || Bitmap.PixelWidth != size)
            {
                Bitmap = new WriteableBitmap(size, size, 96, 96, PixelFormats.Bgra32, null);
                image.Source = Bitmap;
            }

            Bitmap.Lock();
            locked = true;

            var stride = size * 4;

            Bitmap.WritePixels(new Int32Rect(0, 0, size, size), draw.PreviewBuffer, stride, 0);
        }
        catch (ArgumentNullException)
        {
        }
        catch (Exception ex)
        {
            ex.Log("redraw");
        }
        finally
        {
            if (locked)
            {
                Bitmap.Unlock();
            }
        }
    }

    /// <summary>
    /// One byte per Gray8 pixel, reallocated together with Overlay.
    /// </summary>
    private byte[] bytes;

    private void RedrawLite()
    {
        // The stride in WritePixels equals size, because Gray8 uses one byte per pixel.
        var size = draw.GetRenderSize().X;

        // create a write-able bitmap if we don't already have one. Or if node's render res has changed
        if (Overlay == null || Overlay.PixelWidth != size)
        {
            Overlay = new WriteableBitmap(size, size, 96, 96, PixelFormats.Gray8, null);
            imageOverlay.Source = Overlay;
            bytes = new byte[size * size];
        }

        Overlay.Lock();
        try
        {
            DrawingHelper.TransferPixelBufferToByteArray(draw.GetPreview(), bytes);
            Overlay.WritePixels(new Int32Rect(0, 0, size, size), bytes, size, 0);
        }
        finally
        {
            Overlay.Unlock();
        }
    }

    /// <summary>
    /// Area of the image control that shows the square picture. It is used for mapping the pointer
    /// and for sizing the cursor.
    /// </summary>
    private double xOffset;
    private double yOffset;
    private double displayWidth;
    private double displayHeight;

    /// <summary>
    /// Because both image sides are set equal, the ratio is normally 1, so the second branch gives
    /// offsets of 0 and both sizes equal to ActualWidth. Before layout, zero sizes make a display
    /// size 0, which MousePositionToVector2 treats as no display.
    /// </summary>
    private void UpdateDisplayMetrics()
    {
        if (image == null)
        {
            return;
        }

        // Determine display area dimensions and offsets within the control
        if (image.ActualWidth / image.ActualHeight > 1)
        {
            // Image is wider than tall (landscape)
            displayWidth = image.ActualHeight * 1;          // The image height defines the display width
            xOffset = (image.ActualWidth - displayWidth) / 2;  // X offset for horizontal centering
            yOffset = 0;                                       // No offset in Y since the image height fits right
            displayHeight = image.ActualHeight;              // Display height is the image height itself
        }
        else
        {
            // Image is taller than wide (portrait)
            displayHeight = image.ActualWidth / 1;          // The image width defines the display height
            yOffset = (image.ActualHeight - displayHeight) / 2;  // Y offset for vertical centering
            xOffset = 0;                                       // No offset in X since the image width fits right
            displayWidth = image.ActualWidth;                // Display width is the image width itself
        }
    }

    /// <summary>
    /// Clicking the instructions panel dismisses it.
    /// </summary>
    private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        WPF.FadeOutAndCollapse(instructions);
    }

    /// <summary>
    /// The info button toggles the instructions panel between shown and collapsed.
    /// </summary>
    private void BtnInfo_OnClick(object sender, RoutedEventArgs e)
    {
        if (instructions.Visibility == Visibility.Collapsed)
        {
            WPF.FadeInAndShow(instructions);
        }
        else
        {
            WPF.FadeOutAndCollapse(instructions);
        }
    }

    /// <summary>
    /// Hovering over the instructions panel also dismisses it, so it cannot block painting.
    /// </summary>
    private void Instructions_OnMouseEnter(object sender, MouseEventArgs e)
    {
        WPF.FadeOutAndCollapse(instructions);
    }

    /// <summary>
    /// Size is the only slider that also resizes the on-screen cursor.
    /// </summary>
    private void SliSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateBrush(true);
    }

    private void SliHardness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateBrush();
    }

    private void SliIntensity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateBrush();
    }

    /// <summary>
    /// isLite is read at mouse down, on each move and when a build finishes, so changing it
    /// mid-stroke affects the rest of that stroke.
    /// </summary>
    private void BtnLite_Checked(object sender, RoutedEventArgs e)
    {
        isLite = true;
    }

    private void BtnLite_Unchecked(object sender, RoutedEventArgs e)
    {
        isLite = false;
    }
}
