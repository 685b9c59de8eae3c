using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Parallel diagonal lines across the element, drawn with its Stroke.
/// </summary>
public class DiagonalStripePattern : Shape
{
    public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
        nameof(Spacing), typeof(double), typeof(DiagonalStripePattern),
        new FrameworkPropertyMetadata(8.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public DiagonalStripePattern()
    {
        StrokeThickness = 2;
        IsHitTestVisible = false;
        ClipToBounds = true;
    }

    public double Spacing
    {
        get => (double)GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Geometry DefiningGeometry
    {
        get
        {
            double w = RenderSize.Width, h = RenderSize.Height, step = Math.Max(1, Spacing);
            var lines = new StreamGeometry();
            using (var ctx = lines.Open())
            {
                // Each line rises at 45 degrees; starting points run along the bottom edge and beyond.
                for (double x = -h; x < w; x += step)
                {
                    ctx.BeginFigure(new Point(x, h), false, false);
                    ctx.LineTo(new Point(x + h, 0), true, false);
                }
            }
            lines.Freeze();
            return lines;
        }
    }
}
