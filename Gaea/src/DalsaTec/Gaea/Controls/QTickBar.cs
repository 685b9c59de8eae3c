/*
 * A TickBar that draws its own ticks: two full-length end ticks, interior ticks at three quarters
 * of that length taken from Ticks or from TickFrequency, and optional triangles at SelectionStart
 * and SelectionEnd. Positions are scaled as if one unit above Minimum spans the whole usable
 * length. Left and Right bars are computed as horizontal ones and drawn through an axis-swapping
 * transform. When SnapsToDevicePixels is on, each drawn position is also recorded as a snapping
 * guideline.
 */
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
    /// Snapping defaults to on for this type, which enables the guideline collection in OnRender.
    /// </summary>
    static QTickBar()
    {
        SnapsToDevicePixelsProperty.OverrideMetadata(
            typeof(QTickBar), 
            new FrameworkPropertyMetadata(true));
    }

    protected override void OnRender(DrawingContext dc)
    {
        Size actualSize = new(ActualWidth, ActualHeight);
        // The bar length stands for one unit, so tickBarScale is pixels per unit. Example: a
        // usable width of 200 maps the value Minimum + 0.25 to 50 px past the start.
        double tickFrequency = 1f;
        double endTickLength = 0.0;
        double tickBarScale = 1.0;
        double directionSign = 1.0;
        Point startPoint = new(0.0, 0.0);
        Point endPoint = new(0.0, 0.0);
        double halfReservedSpace = ReservedSpace * 0.5;
        switch (Placement)
        {
            case TickBarPlacement.Top:
                // If ReservedSpace leaves no usable length, nothing is drawn.
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Width))
                    return;
                
                actualSize.Width -= ReservedSpace;
                // The baseline sits on the bottom edge and the negative length draws the ticks
                // upward.
                endTickLength = -actualSize.Height;
                startPoint = new Point(halfReservedSpace, actualSize.Height);
                endPoint = new Point(halfReservedSpace + actualSize.Width, actualSize.Height);
                tickBarScale = actualSize.Width / tickFrequency;
                directionSign = 1.0;
                break;
            case TickBarPlacement.Bottom:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Width))
                    return;
                
                actualSize.Width -= ReservedSpace;
                endTickLength = actualSize.Height;
                startPoint = new Point(halfReservedSpace, 0.0);
                endPoint = new Point(halfReservedSpace + actualSize.Width, 0.0);
                tickBarScale = actualSize.Width / tickFrequency;
                directionSign = 1.0;
                break;
            case TickBarPlacement.Left:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Height))
                    return;
                
                actualSize.Height -= ReservedSpace;
                endTickLength = -actualSize.Width;
                // Vertical points are given with X along the bar; the transform pushed below turns
                // them onto Y.
                startPoint = new Point(actualSize.Height + halfReservedSpace, actualSize.Width);
                endPoint = new Point(halfReservedSpace, actualSize.Width);
                // The scale is negative because values grow from bottom to top. startPoint.X is
                // the bottom end, which the transform turns into Y.
                tickBarScale = actualSize.Height / tickFrequency * -1.0;
                directionSign = -1.0;
                break;
            case TickBarPlacement.Right:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, actualSize.Height))
                    return;
                
                actualSize.Height -= ReservedSpace;
                endTickLength = actualSize.Width;
                startPoint = new Point(actualSize.Height + halfReservedSpace, 0.0);
                endPoint = new Point(halfReservedSpace, 0.0);
                tickBarScale = actualSize.Height / tickFrequency * -1.0;
                directionSign = -1.0;
                break;
        }

        double interiorTickLength = endTickLength * 0.75;
        // Reversing swaps the ends and flips the scale, so values run from the opposite end and
        // the selection triangles point the other way.
        if (IsDirectionReversed)
        {
            directionSign = -directionSign;
            tickBarScale *= -1.0;
            Point swappedPoint = endPoint;
            endPoint = startPoint;
            startPoint = swappedPoint;
        }

        // Ticks are drawn with the Fill brush at a width of 1.
        Pen pen = new(Fill, 1.0)
        {
            EndLineCap = PenLineCap.Round,
            StartLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // Left and Right bars are drawn as horizontal ones with X and Y swapped.
        bool vertical = Placement is TickBarPlacement.Left or TickBarPlacement.Right;
        if (vertical)
            dc.PushTransform(new MatrixTransform(0.0, 1.0, 1.0, 0.0, 0.0, 0.0));
        bool snapsToDevicePixels = SnapsToDevicePixels;
        DoubleCollection? xGuidelines = snapsToDevicePixels ? new DoubleCollection() : null;
        DoubleCollection? yGuidelines = snapsToDevicePixels ? new DoubleCollection() : null;
        // Clamps the step to at least (Maximum - Minimum) / length. With a range of 100 across 50
        // px, a step below 2 becomes 2.
        double tickStep = TickFrequency;
        if (tickStep > 0.0)
        {
            double minStep = (Maximum - Minimum) / (vertical ? actualSize.Height : actualSize.Width);
            if (tickStep < minStep)
            {
                tickStep = minStep;
            }
        }

        // The end ticks span the full length at both ends of the usable range.
        dc.DrawLine(pen, startPoint, new Point(startPoint.X, startPoint.Y + endTickLength));
        dc.DrawLine(pen, new Point(endPoint.X, startPoint.Y), new Point(endPoint.X, startPoint.Y + endTickLength));
        if (snapsToDevicePixels)
        {
            // The 0.5 shift on X guidelines aligns the centre of the 1 px pen with a pixel
            // boundary.
            xGuidelines!.Add(startPoint.X - 0.5);
            yGuidelines!.Add(startPoint.Y);
            xGuidelines.Add(endPoint.X - 0.5);
            yGuidelines.Add(endPoint.Y + endTickLength);
            yGuidelines.Add(endPoint.Y + interiorTickLength);
        }

        DoubleCollection? ticks = Ticks;
        if (ticks is { Count: > 0 })
            for (int i = 0; i < ticks.Count; i++)
            {
                // Values at or near Minimum or Maximum are skipped, because the end ticks already
                // mark those points.
                if (DoubleUtil.LessThanOrClose(ticks[i], Minimum) || DoubleUtil.GreaterThanOrClose(ticks[i], Maximum))
                    continue;
                
                double tickX = (ticks[i] - Minimum) * tickBarScale + startPoint.X;
                dc.DrawLine(pen, new Point(tickX, startPoint.Y), new Point(tickX, startPoint.Y + interiorTickLength));
                if (snapsToDevicePixels)
                    xGuidelines!.Add(tickX - 0.5);
            }
        else if (tickStep > 0.0)
        {
            // Generated ticks stop below one unit, which is the far end already marked by its own
            // end tick.
            for (double tickValue = tickStep; tickValue < tickFrequency; tickValue += tickStep)
            {
                double tickX = tickValue * tickBarScale + startPoint.X;
                dc.DrawLine(pen, new Point(tickX, startPoint.Y), new Point(tickX, startPoint.Y + interiorTickLength));
                if (snapsToDevicePixels)
                    xGuidelines!.Add(tickX - 0.5);
            }
        }

        if (IsSelectionRangeEnabled)
        {
            // The start triangle has its tip on the baseline at SelectionStart and its base at the
            // interior tick length, and it extends along directionSign toward the inside of the
            // selection.
            double selectionX = (SelectionStart - Minimum) * tickBarScale + startPoint.X;
            Point tipPoint = startPoint;
            tipPoint.X = selectionX;
            Point baseStart = new(selectionX, startPoint.Y + interiorTickLength);
            Point baseEnd = new(selectionX + Math.Abs(interiorTickLength) * directionSign, startPoint.Y + interiorTickLength);
            PathSegment[] segments1 = new PathSegment[]
            {
                new LineSegment(baseEnd, isStroked: true),
                new LineSegment(tipPoint, isStroked: true)
            };
            PathGeometry geometry = new([new PathFigure(baseStart, segments1, closed: true)]);
            dc.DrawGeometry(Fill, pen, geometry);
            selectionX = (SelectionEnd - Minimum) * tickBarScale + startPoint.X;
            tipPoint = startPoint;
            tipPoint.X = selectionX;
            baseStart = new Point(selectionX, startPoint.Y + interiorTickLength);
            // The end triangle extends the other way, so the two triangles face each other across
            // the selection.
            baseEnd = new Point(selectionX - Math.Abs(interiorTickLength) * directionSign, startPoint.Y + interiorTickLength);
            PathSegment[] segments2 = new PathSegment[]
            {
                new LineSegment(baseEnd, isStroked: true),
                new LineSegment(tipPoint, isStroked: true)
            };
            geometry = new PathGeometry([new PathFigure(baseStart, segments2, closed: true)]);
            dc.DrawGeometry(Fill, pen, geometry);
        }

        if (vertical)
        {
            // After the transform is removed, what was collected as X positions lies on the Y
            // axis, so the two guideline collections are swapped.
            dc.Pop();
            (xGuidelines, yGuidelines) = (yGuidelines, xGuidelines);
        }

        if (!snapsToDevicePixels)
            return;
        
        // The control's far edges are added as guidelines too before both sets are applied.
        xGuidelines!.Add(ActualWidth);
        yGuidelines!.Add(ActualHeight);
        VisualXSnappingGuidelines = xGuidelines;
        VisualYSnappingGuidelines = yGuidelines;
    }

}
