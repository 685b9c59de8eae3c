using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// The sun's direction as it was set on a SunDialControl, in degrees.
/// </summary>
public sealed class SunPositionChangedEventArgs : EventArgs
{
    public SunPositionChangedEventArgs(double azimuth, double altitude)
    {
        Azimuth = azimuth;
        Altitude = altitude;
    }

    public double Azimuth { get; }

    public double Altitude { get; }
}

/// <summary>
/// A round dial seen from above: the sun's angle around the centre is its azimuth (0 = north, up,
/// clockwise) and its distance from the rim its altitude (centre = 90 degrees). Dragging moves it.
/// </summary>
public class SunDialControl : FrameworkElement
{
    public static readonly DependencyProperty AzimuthProperty = DependencyProperty.Register(
        nameof(Azimuth), typeof(double), typeof(SunDialControl), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AltitudeProperty = DependencyProperty.Register(
        nameof(Altitude), typeof(double), typeof(SunDialControl), new FrameworkPropertyMetadata(45.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public SunDialControl()
    {
        Width = Height = 96;
    }

    public event EventHandler<SunPositionChangedEventArgs>? PositionChanged;

    public double Azimuth
    {
        get => (double)GetValue(AzimuthProperty);
        set => SetValue(AzimuthProperty, value);
    }

    public double Altitude
    {
        get => (double)GetValue(AltitudeProperty);
        set => SetValue(AltitudeProperty, value);
    }

    private Point Centre => new(ActualWidth / 2, ActualHeight / 2);

    private double Radius => Math.Max(1, Math.Min(ActualWidth, ActualHeight) / 2 - 6);

    protected override void OnRender(DrawingContext dc)
    {
        var rim = new Pen(Brushes.Gray, 1);
        dc.DrawEllipse(Brushes.Transparent, rim, Centre, Radius, Radius);
        dc.DrawEllipse(null, rim, Centre, Radius / 2, Radius / 2);
        double a = Azimuth * Math.PI / 180, r = Radius * (1 - Math.Clamp(Altitude, 0, 90) / 90);
        var sun = new Point(Centre.X + Math.Sin(a) * r, Centre.Y - Math.Cos(a) * r);
        dc.DrawLine(new Pen(Brushes.Orange, 1), Centre, sun);
        dc.DrawEllipse(Brushes.Orange, null, sun, 5, 5);
    }

    private void SetFrom(Point p)
    {
        Vector v = p - Centre;
        double azimuth = (Math.Atan2(v.X, -v.Y) * 180 / Math.PI + 360) % 360;
        double altitude = 90 * (1 - Math.Min(1, v.Length / Radius));
        Azimuth = Math.Round(azimuth, 1);
        Altitude = Math.Round(altitude, 1);
        PositionChanged?.Invoke(this, new SunPositionChangedEventArgs(Azimuth, Altitude));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        CaptureMouse();
        SetFrom(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) SetFrom(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();
}
