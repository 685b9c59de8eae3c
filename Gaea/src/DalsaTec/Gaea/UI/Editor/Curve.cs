/*
 * Draws a yellow polyline on a Spline1DCanvas through the control-point thumbs it owns. Adding or
 * removing a thumb changes both the thumbs list and the canvas children, then calls Update. Update
 * refits the spline to the thumbs' positions and resamples it into the polyline.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DalsaTec.Gaea.Engine.Processing.Spline;

namespace DalsaTec.Gaea.UI.Editor
{
    internal class Curve
    {
        private Spline1DCanvas canvas;
        private SolidColorBrush brush;

        private Polyline polyline;

        private Point size;

        private Spline1DIrregular spline = new();
        /// <summary>
        /// This collection is the polyline's Points, so clearing and refilling it in Update changes
        /// the drawn line directly.
        /// </summary>
        private PointCollection polylinePoints = new(20);
        private List<Vector2> curvePoints = new(20);

        public LinkedList<ControlPointThumb> thumbs = new();

        public Curve(Spline1DCanvas splineCanvas)
        {
            canvas = splineCanvas;

            brush = new SolidColorBrush(Color.FromRgb(186, 186, 0));

            polyline = new Polyline()
            {
                Stroke = brush,
                StrokeThickness = 2,
                Points = polylinePoints,
            };

            canvas.Children.Add(polyline);

            Update();
        }

        public ControlPointThumb AddControlPoint(Point position, bool terminal = false)
        {
            var cpt = new ControlPointThumb
            {
                Position = position,
                Terminal = terminal
            };

            thumbs.AddLast(cpt);
            canvas.Children.Add(cpt);
            Update();

            return cpt;
        }

        public void RemoveControlPoint(ref ControlPointThumb controlPoint)
        {
            thumbs.Remove(controlPoint);
            canvas.Children.Remove(controlPoint);
            Update();
        }

        public void Update()
        {
            polylinePoints.Clear();

            // With fewer than two thumbs, as in the constructor's call, the line is left empty.
            if (thumbs.Count < 2)
            {
                return;
            }

            // Positions are normalized to 0..1 with Y flipped, so the canvas top is 1; on a 200 by
            // 100 canvas a thumb at (50, 25) becomes (0.25, 0.75).
            spline.RebuildFromUnsortedData(thumbs, item => (float)(item.Position.X / canvas.ActualWidth),
                item => 1.0f - (float)(item.Position.Y / canvas.ActualHeight));

            // Takes one sample per pixel column: a width of 200 gives a step of 0.005, so v runs
            // from 0 to about 0.995, and each sample is mapped back to canvas pixels.
            for (var v = 0.0f; v < 1.0f; v += 1.0f / (float)canvas.ActualWidth)
            {
                polylinePoints.Add(new Point(canvas.ActualWidth * v, canvas.ActualHeight * (1.0f - spline.GetPosition(v))));
            }
        }

        public Point Size
        {
            get => size;
            set => size = value;
        }
    }
}
