/*
 * Lets the user pick a sun direction by dragging a thumb over a canvas. The thumb's angle around
 * the canvas centre becomes the azimuth, and its distance from the centre becomes the elevation.
 * MoveSun clamps the thumb, turns its centre into these two angles, stores them in _az and _el,
 * recolours the control and raises SunPositionChanged. MoveControls works the other way, placing
 * the thumb from given angles through AzEl2XY. UpdateColors feeds the stored angles to a Lighting2
 * sky model and paints the thumb, the outline and the ambient fill from its sun and ambient
 * colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Drawing;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace DalsaTec.Gaea.Controls;
using Engine;

public partial class SunControl
{
    public SunControl()
    {
        // Placeholder margin until Loaded, because the thumb's ActualWidth is 0 before layout.
        MoveFactor = 32.0;

        InitializeComponent();

        thumb.DragDelta += Thumb_DragDelta;
        // A click anywhere on the canvas jumps the thumb to that spot.
        canvas.MouseDown += Thumb_MouseDown;
        Loaded += SunControl_Loaded;
        // The viewport's sun and sky model (the renderer's Lighting2) gives the colours for the
        // angles; it always normalizes its colours and has no gamma of its own.
        lighting = new Engine.Processing.Lighting2(new Resolution(32))
                                 {
                                     Exposure = 1.80f,
                                     useShadows = false,
                                     HazeDensity = 0.01f,
                                     FogDensity = 0.05f,
                                     MolecularDensity = 0.0025f
                                 };

        // The context menu item recomputes the colours from the current angles.
        var mnuGet = new MenuItem
                     {
                         Header = "Get position from viewport"
                     };
        mnuGet.Click += MnuGet_Click;
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(mnuGet);
    }

#region Events

    private void MnuGet_Click(object sender, RoutedEventArgs e)
    {
        GetSceneLighting();
    }

    /// <summary>
    /// Current azimuth and elevation in degrees, read by UpdateColors and written by MoveSun and
    /// MoveControls.
    /// </summary>
    public float _az, _el;
    private readonly Engine.Processing.Lighting2 lighting;
    /// <summary>
    /// How many pixels the thumb may travel beyond each canvas edge.
    /// </summary>
    private double MoveFactor;

    // this allows us to sync from another control
    public void GetSceneLighting()
    {
        UpdateColors();
    }

    private void SunControl_Loaded(object sender, RoutedEventArgs e)
    {
        // With the 16 px thumb this is 12, so the thumb may sit up to 12 px outside the canvas on
        // any side.
        MoveFactor = thumb.ActualWidth * 0.75;
        UpdateColors();
    }

    private void Thumb_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A right click is skipped so that opening the context menu does not move the sun.
        if (e.RightButton == MouseButtonState.Pressed) return;
        // Subtracting half the thumb width puts the thumb's centre on the click point.
        MoveSun(e.GetPosition(canvas).X - (thumb.Width / 2), e.GetPosition(canvas).Y - (thumb.Width / 2));
    }

    private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var h = Canvas.GetLeft(thumb) + e.HorizontalChange;
        var v = Canvas.GetTop(thumb) + e.VerticalChange;
        MoveSun(h, v);
        UpdateColors();
    }

    internal void MoveControls(float az, float el)
    {
        var xy = AzEl2XY(az, el);
        _az = az;
        _el = el;
        
        // AzEl2XY gives 0..1 fractions; 1 minus each fraction mirrors both axes before scaling to
        // the canvas. For az 0 and el 0, xy is (0.5, 1), so the thumb centres at the top middle.
        Canvas.SetLeft(thumb, (1.0f - xy.X) * canvas.ActualWidth - (thumb.Width / 2));
        Canvas.SetTop(thumb,  (1.0f - xy.Y) * canvas.ActualHeight - (thumb.Height / 2));
        
        UpdateColors();
    }

    internal void UpdateColors()
    {
        lighting.ComputeSunPosition(_az, _el);
        thumb.Background = Vec3ToColor(lighting.sunColor);
        ambient.Fill = Vec3ToColor(lighting.ambientColor);
        background.Stroke = Vec3ToColor(lighting.sunColor);
    }

    /// <summary>
    /// FromScRgb takes linear scRGB floats, and an alpha of 1 makes the brush opaque.
    /// </summary>
    private static SolidColorBrush Vec3ToColor(System.Numerics.Vector3 v)
    {
        return new SolidColorBrush(
            System.Windows.Media.Color.FromScRgb(
                1.0f,
                v.X,
                v.Y,
                v.Z));
    }

    /// <summary>
    /// The distance argument carries the elevation and the degrees argument carries the azimuth,
    /// both as MoveSun computes them.
    /// </summary>
    public delegate void SunPositionChangedHandler(object sender, float distance, float degrees);

    public event SunPositionChangedHandler SunPositionChanged;

#endregion Events

    private void MoveSun(double h, double v)
    {
        if (h < -MoveFactor) h = -MoveFactor;
        if (v < -MoveFactor) v = -MoveFactor;
        // The thumb's left edge may go from -MoveFactor up to the canvas width minus the thumb
        // width plus MoveFactor.
        if (h > canvas.ActualWidth - thumb.ActualWidth + MoveFactor) h = canvas.ActualWidth - thumb.ActualWidth + MoveFactor;
        if (v > canvas.ActualHeight - thumb.ActualHeight + MoveFactor) v = canvas.ActualHeight - thumb.ActualHeight + MoveFactor;
        Canvas.SetLeft(thumb, h);
        Canvas.SetTop(thumb, v);

        // The thumb centre, offset by half its width on both axes.
        var origin = new Point(Canvas.GetLeft(thumb) + (thumb.ActualWidth / 2.0), Canvas.GetTop(thumb) + (thumb.ActualWidth / 2.0));
        var target = new Point(canvas.ActualWidth / 2.0, canvas.ActualHeight / 2.0);

        var distance = GetDistance(origin, target);
        var degrees = GetAngleDegree(origin, target);
        _az = degrees;
        _el = distance;
        UpdateColors();
        RaiseSunPositionChanged(distance, degrees);
    }

    private static float GetAngleDegree(Point origin, Point target)
    {
        // Atan2 gives (-180, 180]; adding 450 and taking mod 360 maps this to [0, 360) with 0
        // straight up, turning clockwise. Above the centre, atan2 is -90 and 450 - 90 = 360
        // becomes 0; to the right it is 0 and 450 becomes 90.
        return (450.0f + MathF.Atan2((float)(origin.Y - target.Y), (float)(origin.X - target.X)) * 180.0f / MathF.PI) % 360.0f;
    }

    private static float GetDistance(Point p1, Point p2)
    {
        // Each pixel counts as 0.01, and the elevation is (0.5 - d·0.01)·180, floored at 0. At the
        // centre d = 0 gives 90; d = 25 gives 45; d ≥ 50 gives 0.
        return MathF.Max(0.0f, (float)((0.5 - ((p2 - p1).Length * 0.01)) * 2.0 * 90.0));
    }

    public static PointF AzEl2XY(float azimuth, float elevation)
    {
        // Adding 450 (360 + 90) rotates the angle so that az 0 lands at the top after the caller's
        // 1 - y mirror.
        var azimuthR = 450.0f + azimuth;

        // DE2RA
        azimuthR *= 0.017453292f;

        // An elevation of 0 gives radius 0.5, the edge; 45 gives 0.25; 90 gives 0, the centre.
        var radius = 0.5f - (0.5f * elevation / 90.0f);

        // AzEl2Point
        var x = 0.5f + (radius * MathF.Cos(azimuthR));
        var y = 0.5f + (radius * MathF.Sin(azimuthR));
        return new PointF(x, y);
    }

    protected virtual void RaiseSunPositionChanged(float distance, float degrees)
    {
        // The null-conditional call makes raising the event with no subscribers a no-op.
        SunPositionChanged?.Invoke(this, distance, degrees);
    }
}
