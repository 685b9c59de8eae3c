using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls.ZoomPanel;

/// <summary>
/// Shows its content scaled and moved: the wheel zooms about the cursor, a middle- or
/// right-button drag pans, Fit scales the content to fit the panel and centres it.
/// </summary>
public class ZoomPanel : ContentControl
{
    private readonly ScaleTransform scale = new();
    private readonly TranslateTransform offset = new();
    private MouseHandlingMode mouseMode = MouseHandlingMode.None;
    private Point lastMouse;

    public ZoomPanel()
    {
        ClipToBounds = true;
        Background = Brushes.Transparent;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        VerticalContentAlignment = VerticalAlignment.Top;
        SizeChanged += (_, _) => { if (InitialPosition == ZoomPanelInitialPosition.FitScreen) Fit(); };
        scale.Changed += (_, _) => inverse.ScaleX = inverse.ScaleY = 1 / scale.ScaleX;
    }

    /// <summary>The reverse of the zoom, given to the FixedSize elements.</summary>
    private readonly ScaleTransform inverse = new();

    /// <summary>An element marked FixedSize keeps its size on screen whatever the zoom (gizmos, handles).</summary>
    public static readonly DependencyProperty FixedSizeProperty = DependencyProperty.RegisterAttached(
        "FixedSize", typeof(bool), typeof(ZoomPanel), new PropertyMetadata(false, OnFixedSizeChanged));

    public static bool GetFixedSize(DependencyObject element) => (bool)element.GetValue(FixedSizeProperty);

    public static void SetFixedSize(DependencyObject element, bool value) => element.SetValue(FixedSizeProperty, value);

    private static void OnFixedSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        element.Loaded -= ApplyFixedSize;
        element.RenderTransform = Transform.Identity;
        if (!(bool)e.NewValue) return;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.Loaded += ApplyFixedSize;
        if (element.IsLoaded) ApplyFixedSize(element, null);
    }

    /// <summary>Gives the element the reverse zoom of the ZoomPanel it sits in.</summary>
    private static void ApplyFixedSize(object sender, RoutedEventArgs e)
    {
        DependencyObject parent = (DependencyObject)sender;
        while (parent is not null and not ZoomPanel) parent = VisualTreeHelper.GetParent(parent);
        if (parent is ZoomPanel panel) ((UIElement)sender).RenderTransform = panel.inverse;
    }

    public ZoomPanelInitialPosition InitialPosition { get; set; } = ZoomPanelInitialPosition.FitScreen;

    public MinimumZoomType MinimumZoomType { get; set; } = MinimumZoomType.FitScreen;

    /// <summary>Current scale of the content (1 = 100 %).</summary>
    public double ViewportZoom => scale.ScaleX;

    /// <summary>The scale at which the whole content fits the panel.</summary>
    public double FitZoomValue
    {
        get
        {
            if (Content is not FrameworkElement c || c.ActualWidth <= 0 || c.ActualHeight <= 0) return 1;
            return Math.Min(ActualWidth / c.ActualWidth, ActualHeight / c.ActualHeight);
        }
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (oldContent is UIElement old) old.RenderTransform = Transform.Identity;
        if (newContent is UIElement element) element.RenderTransform = new TransformGroup { Children = { scale, offset } };
    }

    /// <summary>Scales the content to fit and centres it.</summary>
    public void Fit() => ZoomTo(FitZoomValue);

    /// <summary>Sets the zoom to a percentage (100 = actual size), centred.</summary>
    public void ZoomPercent(double percent) => ZoomTo(percent / 100.0);

    private void ZoomTo(double zoom)
    {
        scale.ScaleX = scale.ScaleY = zoom;
        if (Content is FrameworkElement c)
        {
            offset.X = (ActualWidth - c.ActualWidth * zoom) / 2;
            offset.Y = (ActualHeight - c.ActualHeight * zoom) / 2;
        }
    }

    private double MinimumZoom => MinimumZoomType switch
    {
        MinimumZoomType.FitScreen => Math.Min(1, FitZoomValue),
        MinimumZoomType.FillScreen => FitZoomValue,
        _ => 0.05
    };

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        Point p = e.GetPosition(this);
        double zoom = Math.Clamp(scale.ScaleX * (e.Delta > 0 ? 1.1 : 1 / 1.1), MinimumZoom, 64);
        double factor = zoom / scale.ScaleX;
        // The point under the cursor stays where it is.
        offset.X = p.X - (p.X - offset.X) * factor;
        offset.Y = p.Y - (p.Y - offset.Y) * factor;
        scale.ScaleX = scale.ScaleY = zoom;
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.ChangedButton is not (MouseButton.Middle or MouseButton.Right)) return;
        mouseMode = MouseHandlingMode.DragPanning;
        lastMouse = e.GetPosition(this);
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (mouseMode != MouseHandlingMode.DragPanning) return;
        Point p = e.GetPosition(this);
        offset.X += p.X - lastMouse.X;
        offset.Y += p.Y - lastMouse.Y;
        lastMouse = p;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (mouseMode == MouseHandlingMode.None) return;
        mouseMode = MouseHandlingMode.None;
        ReleaseMouseCapture();
    }
}
