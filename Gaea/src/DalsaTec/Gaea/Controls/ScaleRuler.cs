using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// A ruler along one edge of the 2D view, from 0 to ScaleMaximum over its length when the view is
/// at its fit zoom (FitZoom 1); major marks every tenth, minor marks between, labels at the major
/// marks.
/// </summary>
public class ScaleRuler : Control
{
    public Orientation Orientation { get; set; } = Orientation.Horizontal;
    public bool FlipVerticalRuler { get; set; }
    public bool ShowBackGround { get; set; }
    public bool ShowMarkers { get; set; } = true;
    public bool ShowText { get; set; } = true;
    public bool ShowMinorMarkers { get; set; }
    public double ScaleMaximum { get; set; } = 1;

    private double fitZoom = 1;

    /// <summary>Zoom at which the content fits the view; the ruler's span shrinks as it grows.</summary>
    public double FitZoom
    {
        get => fitZoom;
        set { fitZoom = value <= 0 ? 1 : value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        bool vertical = Orientation == Orientation.Vertical;
        double length = vertical ? ActualHeight : ActualWidth, breadth = vertical ? ActualWidth : ActualHeight;
        if (length <= 0) return;
        if (ShowBackGround) dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), null, new Rect(RenderSize));
        var pen = new Pen(Foreground ?? Brushes.White, 1);
        double span = ScaleMaximum / FitZoom;
        int steps = ShowMinorMarkers ? 50 : 10;
        for (int i = 0; i <= steps; i++)
        {
            bool major = !ShowMinorMarkers || i % 5 == 0;
            double along = length * i / steps;
            if (vertical && FlipVerticalRuler) along = length - along;
            double size = major ? breadth : breadth / 2;
            if (ShowMarkers)
            {
                if (vertical) dc.DrawLine(pen, new Point(0, along), new Point(size, along));
                else dc.DrawLine(pen, new Point(along, 0), new Point(along, size));
            }
            if (ShowText && major && i > 0 && i < steps)
            {
                var text = new FormattedText((span * i / steps).ToString("0.##", CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, pen.Brush,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, vertical ? new Point(1, along + 1) : new Point(along + 1, breadth - text.Height));
            }
        }
    }
}
