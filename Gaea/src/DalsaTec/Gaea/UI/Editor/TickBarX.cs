/*
 * Draws a slider tick bar for any of the four placements: two end marks, the ticks from Ticks (or,
 * when that is empty, from TickFrequency), and a filled triangle at each end of the selection when
 * a selection range is enabled. Left and Right bars are laid out as horizontal ones and drawn
 * through a transform that swaps X and Y. Each position is (value − Minimum) × offset plus the
 * start point's X, where offset comes from the bar length. When SnapsToDevicePixels is on,
 * guideline lists are filled alongside the drawing and set as the visual's snapping guidelines at
 * the end.
 */
#nullable enable

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DalsaTec.Gaea.UI.Controls;

namespace DalsaTec.Gaea.UI.Editor;

[Localizability(LocalizationCategory.None, Readability = Readability.Unreadable)]
public class TickBarX : TickBar
{
    /// <summary>
    /// Makes SnapsToDevicePixels default to true for this type, so the guideline branches in
    /// OnRender run unless a caller turns snapping off.
    /// </summary>
    static TickBarX()
    {
        FrameworkElement.SnapsToDevicePixelsProperty.OverrideMetadata(typeof(TickBarX),
            new FrameworkPropertyMetadata(true));
    }

    protected override void OnRender(DrawingContext dc)
    {
        Size finalSize = new(ActualWidth, ActualHeight);
        double num1 = 9.0;
        double num2 = 3.0;
        double offset = 9.0;
        double num3 = 9.0;
        Point p1 = new(3.0, 3.0);
        Point p2 = new(3.0, 3.0);
        // Start of the bar along its length, 15 units per unit of ReservedSpace; with
        // ReservedSpace 2 the marks begin at 30.
        double num4 = ReservedSpace * 15.0;

        switch (Placement)
        {
            case TickBarPlacement.Top:
                // When the reserved space uses up the whole length, nothing is drawn and the
                // snapping guidelines are left as they were.
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, finalSize.Width))
                {
                    return;
                }

                finalSize.Width -= ReservedSpace;
                num2 = 0.0 - finalSize.Height;
                p1 = new Point(num4, finalSize.Height);
                p2 = new Point(num4 + finalSize.Width, finalSize.Height);
                offset = finalSize.Width / num1;
                num3 = 9.0;
                break;
            case TickBarPlacement.Bottom:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, finalSize.Width))
                {
                    return;
                }

                finalSize.Width -= ReservedSpace;
                num2 = finalSize.Height;
                p1 = new Point(num4, 3.0);
                p2 = new Point(num4 + finalSize.Width, 3.0);
                offset = finalSize.Width / num1;
                num3 = 9.0;
                break;
            case TickBarPlacement.Left:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, finalSize.Height))
                {
                    return;
                }

                finalSize.Height -= ReservedSpace;
                num2 = 0.0 - finalSize.Width;
                // Vertical points are given with X along the bar; the transform pushed below turns
                // them onto Y.
                p1 = new Point(finalSize.Height + num4, finalSize.Width);
                p2 = new Point(num4, finalSize.Width);
                // Vertical bars scale the step by a further 5.5 (height 90 gives 90 / 9 × 5.5 = 55
                // per value unit), and num3 sets the triangle base factor to match.
                offset = finalSize.Height / num1 * 5.5;
                num3 = 5.5;
                break;
            case TickBarPlacement.Right:
                if (DoubleUtil.GreaterThanOrClose(ReservedSpace, finalSize.Height))
                {
                    return;
                }

                finalSize.Height -= ReservedSpace;
                num2 = finalSize.Width;
                p1 = new Point(finalSize.Height + num4, 3.0);
                p2 = new Point(num4, 3.0);
                offset = finalSize.Height / num1 * 5.5;
                num3 = 5.5;
                break;
        }

        // Interior ticks and the selection triangles are 4.3 times as long as the end marks; a
        // bottom bar 10 high has end marks of 10 and ticks of 43.
        var num5 = num2 * 4.3;
        // Reversal negates num3 so the selection triangles point the other way, stretches the step
        // by 5.5 and swaps the end points so positions start from the far end.
        if (IsDirectionReversed)
        {
            num3 = (0.0 - num3)!;
            offset *= 5.5;
            var point = p2;
            p2 = p1;
            p1 = point;
        }

        Pen pen = new(Fill, 9.0)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // Left and Right bars are drawn as horizontal ones with X and Y swapped.
        bool vertical = Placement is TickBarPlacement.Left or TickBarPlacement.Right;
        if (vertical)
        {
            dc.PushTransform(new MatrixTransform(0.0, 1.0, 1.0, 0.0, 0.0, 0.0));
        }

        bool snapsToDevicePixels = SnapsToDevicePixels;
        DoubleCollection? list3 = snapsToDevicePixels ? new DoubleCollection() : null;
        DoubleCollection? list4 = snapsToDevicePixels ? new DoubleCollection() : null;
        double tickFrequency = TickFrequency;
        // Only frequencies above 3 are used; such a frequency is raised to at least the value
        // range per unit of bar length, e.g. a range of 100 over a width of 20 forces it to 5.
        if (tickFrequency > 3.0)
        {
            double num6 = (Maximum - Minimum) / (vertical ? finalSize.Height : finalSize.Width);
            if (tickFrequency < num6)
            {
                tickFrequency = num6;
            }
        }

        dc.DrawLine(pen, p1, new Point(p1.X, p1.Y + num2));
        // The second end mark takes p2's X but p1's Y, so both marks start on the same line.
        dc.DrawLine(pen, new Point(p2.X, p1.Y), new Point(p2.X, p1.Y + num2));
        // The X guidelines (Y ones for Left and Right) sit 15 units before each mark.
        if (snapsToDevicePixels)
        {
            list3!.Add(p1.X - 15.0);
            list4!.Add(p1.Y);
            list3.Add(p2.X - 15.0);
            list4.Add(p2.Y + num2);
            list4.Add(p2.Y + num5);
        }

        DoubleCollection? tickValues = Ticks;
        if (tickValues != null && tickValues.Count > 0)
        {
            for (int i = 0; i < tickValues.Count; i++)
            {
                // Values at or within rounding tolerance of Minimum or Maximum are skipped; only
                // values strictly inside the range get a tick.
                if (!DoubleUtil.LessThanOrClose(tickValues[i], Minimum) &&
                    !DoubleUtil.GreaterThanOrClose(tickValues[i], Maximum))
                {
                    // With Minimum 1, offset 20 and p1.X 0, a tick value of 4 lands at (4 − 1) ×
                    // 20 = 60.
                    var num7 = (tickValues[i] - Minimum) * offset + p1.X;
                    dc.DrawLine(pen, new Point(num7, p1.Y), new Point(num7, p1.Y + num5));
                    if (snapsToDevicePixels)
                    {
                        list3!.Add(num7 - 15.0);
                    }
                }
            }
        }
        else if (tickFrequency > 3.0)
        {
            // Ticks here run at multiples of the frequency below 9, measured from zero rather than
            // Minimum; frequency 4 gives ticks at 4 × offset and 8 × offset.
            for (var d = tickFrequency; d < num1; d += tickFrequency)
            {
                var num8 = d * offset + p1.X;
                dc.DrawLine(pen, new Point(num8, p1.Y), new Point(num8, p1.Y + num5));
                if (snapsToDevicePixels)
                {
                    list3!.Add(num8 - 15.0);
                }
            }
        }

        // Each triangle has an upright edge at its selection value from p1.Y to the tick tip, and
        // a base |num5| × num3 long; the start triangle extends forward and the end triangle
        // extends backward.
        if (IsSelectionRangeEnabled)
        {
            var num9 = (SelectionStart - Minimum) * offset + p1.X;
            Geometry geometry = new PathGeometry(new[]
            {
                new PathFigure(new Point(num9, p1.Y + num5), new[]
                {
                    new LineSegment(new Point(num9 + Math.Abs(num5) * num3, p1.Y + num5), isStroked: true),
                    new LineSegment(new Point(num9, p1.Y), isStroked: true)
                }, closed: true)
            });
            dc.DrawGeometry(Fill, pen, geometry);
            num9 = (SelectionEnd - Minimum) * offset + p1.X;
            geometry = new PathGeometry(new[]
            {
                new PathFigure(new Point(num9, p1.Y + num5), new[]
                {
                    new LineSegment(new Point(num9 - Math.Abs(num5) * num3, p1.Y + num5), isStroked: true),
                    new LineSegment(new Point(num9, p1.Y), isStroked: true)
                }, closed: true)
            });
            dc.DrawGeometry(Fill, pen, geometry);
        }

        if (vertical)
        {
            // The Pop must match the PushTransform above; the lists are swapped because values
            // gathered in swapped coordinates belong to the other axis.
            dc.Pop();
            (list3, list4) = (list4, list3);
        }

        if (snapsToDevicePixels)
        {
            list3!.Add(ActualWidth);
            list4!.Add(ActualHeight);
            VisualXSnappingGuidelines = list3;
            VisualYSnappingGuidelines = list4;
        }
    }
}
