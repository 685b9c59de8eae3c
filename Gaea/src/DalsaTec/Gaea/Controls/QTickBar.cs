using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Draws tick marks in a <see cref="Slider"/>.
/// </summary>
[Localizability(LocalizationCategory.None, Readability = Readability.Unreadable)]
public class QTickBar : TickBar
{
    /// <summary>
    /// Snapping defaults to true, so OnRender sets pixel guidelines unless it is turned off.
    /// </summary>
    static QTickBar()
    {
        SnapsToDevicePixelsProperty.OverrideMetadata(
            typeof(QTickBar), 
            new FrameworkPropertyMetadata(true));
    }

    /// <summary>
    /// Reworked TickBar render. tickFrequency is fixed at 1, so tickBarScale maps a 0 to 1 range
    /// onto the usable length, and Ticks must be given as normalized positions.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        Size actualSize = new(ActualWidth, ActualHeight);
        double tickFrequency = 1f;
        double codeNeedsThis = 0.0;
        double tickBarScale = 1.0;
        double num = 1.0;
        Point point1 = new(0.0, 0.0);
        Point point2 = new(0.0, 0.0);
        // Half the reserved space insets each end, keeping the ticks aligned with the thumb
        // centre.
        double num2 = ReservedSpace * 0.5;
        switch (Placement)
        {
            case TickBarPlacement.Top:
                // No space is left once ReservedSpace covers the bar, so nothing is drawn.
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Width))
                    return;
                
                actualSize.Width -= ReservedSpace;
                codeNeedsThis = -actualSize.Height;
                point1 = new Point(num2, actualSize.Height);
                point2 = new Point(num2 + actualSize.Width, actualSize.Height);
                tickBarScale = actualSize.Width / tickFrequency;
                num = 1.0;
                break;
            case TickBarPlacement.Bottom:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Width))
                    return;
                
                actualSize.Width -= ReservedSpace;
                codeNeedsThis = actualSize.Height;
                point1 = new Point(num2, 0.0);
                point2 = new Point(num2 + actualSize.Width, 0.0);
                tickBarScale = actualSize.Width / tickFrequency;
                num = 1.0;
                break;
            case TickBarPlacement.Left:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Height))
                    return;
                
                actualSize.Height -= ReservedSpace;
                codeNeedsThis = -actualSize.Width;
                point1 = new Point(actualSize.Width, actualSize.Height + num2);
                point2 = new Point(actualSize.Width, num2);
                // Vertical bars run from bottom to top, so both the scale and the direction sign
                // are negative.
                tickBarScale = actualSize.Height / tickFrequency * -1.0;
                num = -1.0;
                break;
            case TickBarPlacement.Right:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Height))
                    return;
                
                actualSize.Height -= ReservedSpace;
                codeNeedsThis = actualSize.Width;
                point1 = new Point(0.0, actualSize.Height + num2);
                point2 = new Point(0.0, num2);
                tickBarScale = actualSize.Height / tickFrequency * -1.0;
                num = -1.0;
                break;
        }

        // Interior ticks are three quarters of the end ticks' length.
        double num3 = codeNeedsThis * 0.75;
        if (IsDirectionReversed)
        {
            num = -num;
            tickBarScale *= -1.0;
            Point point3 = point2;
            point2 = point1;
            point1 = point3;
        }

        Pen pen = new(Fill, 1.0)
        {
            EndLineCap = PenLineCap.Round,
            StartLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        bool snapsToDevicePixels = SnapsToDevicePixels;
        DoubleCollection? doubleCollection = snapsToDevicePixels ? new DoubleCollection() : null;
        DoubleCollection? doubleCollection2 = snapsToDevicePixels ? new DoubleCollection() : null;
        // Clamps the step to at least (Maximum - Minimum) / width. With a range of 100 across 50
        // px, a step below 2 becomes 2.
        double minPixelsBetweenTicks = TickFrequency;
        if (minPixelsBetweenTicks > 0.0)
        {
            double num5 = (Maximum - Minimum) / actualSize.Width;
            if (minPixelsBetweenTicks < num5)
            {
                minPixelsBetweenTicks = num5;
            }
        }

        // The two end ticks are always drawn at full length, whatever Ticks holds.
        dc.DrawLine(pen, point1, new Point(point1.X, point1.Y + codeNeedsThis));
        dc.DrawLine(pen, new Point(point2.X, point1.Y), new Point(point2.X, point1.Y + codeNeedsThis));
        if (snapsToDevicePixels)
        {
            doubleCollection!.Add(point1.X - 0.5);
            doubleCollection2!.Add(point1.Y);
            doubleCollection.Add(point2.X - 0.5);
            doubleCollection2.Add(point2.Y + codeNeedsThis);
            doubleCollection2.Add(point2.Y + num3);
        }

        DoubleCollection? ticks = Ticks;
        if (ticks is { Count: > 0 })
            for (int i = 0; i < ticks.Count; i++)
            {
                // Ticks at or beyond Minimum and Maximum are skipped because the end ticks already
                // cover them.
                if (DoubleUtil.LessThanOrClose(ticks[i], Minimum) || DoubleUtil.GreaterThanOrClose(ticks[i], Maximum))
                    continue;
                
                double num8 = (ticks[i] - Minimum) * tickBarScale + point1.X;
                dc.DrawLine(pen, new Point(num8, point1.Y), new Point(num8, point1.Y + num3));
                if (snapsToDevicePixels)
                    doubleCollection!.Add(num8 - 0.5);
            }
        else if (minPixelsBetweenTicks > 0.0)
        {
            // Steps run only within (0, 1), so the fallback ticks work only when the step is a
            // fraction of the normalized range.
            for (double num9 = minPixelsBetweenTicks; num9 < tickFrequency; num9 += minPixelsBetweenTicks)
            {
                double num10 = num9 * tickBarScale + point1.X;
                dc.DrawLine(pen, new Point(num10, point1.Y), new Point(num10, point1.Y + num3));
                if (snapsToDevicePixels)
                    doubleCollection!.Add(num10 - 0.5);
            }
        }

        // Each selection end gets a right triangle with its point on the bar line, pointing inward
        // toward the other end.
        if (IsSelectionRangeEnabled)
        {
            double num11 = (SelectionStart - Minimum) * tickBarScale + point1.X;
            Point point4 = point1;
            point4.X = num11;
            Point point5 = point4;
            Point point6 = new(num11, point1.Y + num3);
            Point point7 = new(num11 + Math.Abs(num3) * num, point1.Y + num3);
            PathSegment[] segments1 = new PathSegment[]
            {
                new LineSegment(point7, isStroked: true),
                new LineSegment(point5, isStroked: true)
            };
            PathGeometry geometry = new([new PathFigure(point6, segments1, closed: true)]);
            dc.DrawGeometry(Fill, pen, geometry);
            num11 = (SelectionEnd - Minimum) * tickBarScale + point1.X;
            point4 = point1;
            point4.X = num11;
            point5 = point4;
            point6 = new Point(num11, point1.Y + num3);
            point7 = new Point(num11 - Math.Abs(num3) * num, point1.Y + num3);
            PathSegment[] segments2 = new PathSegment[]
            {
                new LineSegment(point7, isStroked: true),
                new LineSegment(point5, isStroked: true)
            };
            geometry = new PathGeometry([new PathFigure(point6, segments2, closed: true)]);
            dc.DrawGeometry(Fill, pen, geometry);
        }

        if (!snapsToDevicePixels)
            return;
        
        // Closing guidelines at the full actual size bound the snapping to the whole control,
        // including the reserved space.
        doubleCollection!.Add(ActualWidth);
        doubleCollection2!.Add(ActualHeight);
        VisualXSnappingGuidelines = doubleCollection;
        VisualYSnappingGuidelines = doubleCollection2;
    }

}
