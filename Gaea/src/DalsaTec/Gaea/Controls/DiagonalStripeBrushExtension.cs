/*
 * Supplies XAML with a frozen, repeating two-color stripe brush. ProvideValue turns Angle into the
 * gradient axis and StripeThickness into the repeat length, and builds a new brush on each call.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

[MarkupExtensionReturnType(typeof(Brush))]
public sealed class DiagonalStripeBrushExtension : MarkupExtension
{
    public Color Stripe1 { get; set; } = Colors.Transparent;

    public Color Stripe2 { get; set; } = Colors.Black;

    public double StripeThickness { get; set; } = 4;

    public double Angle { get; set; } = -135;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // One repeat holds one stripe of each color, so the step is twice the thickness; the
        // thickness is floored at 0.1.
        var patternStep = Math.Max(0.1, StripeThickness) * 2;
        var radians = Angle * Math.PI / 180;
        // (-sin, cos) is perpendicular to Angle, so the stripes run along Angle. The default -135
        // with thickness 4 gives an EndPoint of about (5.66, -5.66).
        var stripeDirection = new Vector(-Math.Sin(radians), Math.Cos(radians));

        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            SpreadMethod = GradientSpreadMethod.Repeat,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(stripeDirection.X * patternStep, stripeDirection.Y * patternStep)
        };

        brush.GradientStops.Add(new GradientStop(Stripe1, 0));
        // Two stops share offset 0.5, which gives a hard edge between the colors instead of a
        // blend.
        brush.GradientStops.Add(new GradientStop(Stripe1, 0.5));
        brush.GradientStops.Add(new GradientStop(Stripe2, 0.5));
        brush.GradientStops.Add(new GradientStop(Stripe2, 1));

        brush.Freeze();
        return brush;
    }
}
