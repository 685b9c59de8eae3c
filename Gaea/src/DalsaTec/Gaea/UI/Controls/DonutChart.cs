/*
 * Draws a ring chart on a canvas. Each tuple in Data becomes one annular Path whose sweep is
 * proportional to its share of the Item2 total, and whose tooltip shows the value as a duration or
 * a byte size depending on Mode. Setting Data redraws only once the control is initialized.
 * Hovering a slice copies its tooltip into ReferenceTextBlock, so that must be assigned
 * beforehand. Clicks raise events carrying the slice's index in Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Humanizer;
using DalsaTec.Gaea;

namespace DalsaTec.Gaea.UI.Controls
{
    internal class DonutChart : Canvas
    {
        private double _outerRadius = 64;
        private double _innerRadius = 8;
        private TextBlock _referenceTextBlock;
        /// <summary>
        /// Item1 is the slice label and Item2 its magnitude, which sets both the sweep and the
        /// tooltip value.
        /// </summary>
        private List<Tuple<string, double, int>> _data;
        private ChartMode _mode;

        public delegate void ItemSelectedHandler(object sender, int index);
        public delegate void ItemDoubleClickedHandler(object sender, int index);

        internal double OuterRadius
        {
            get => _outerRadius;
            set => _outerRadius = value;
        }

        internal double InnerRadius
        {
            get => _innerRadius;
            set => _innerRadius = value;
        }

        internal TextBlock ReferenceTextBlock
        {
            get => _referenceTextBlock;
            set => _referenceTextBlock = value;
        }

        internal List<Tuple<string, double, int>> Data
        {
            get => _data;
            set
            {
                _data = value;
                // Before initialization the list is only stored, so Render has to be called later.
                if (this.IsInitialized) Render();
            }
        }

        internal ChartMode Mode
        {
            get => _mode;
            set => _mode = value;
        }

        internal void Render()
        {
            double div;
            PathGeometry geometry;
            PathFigure figure;

            Children.Clear();
            double sum = Data.Sum(x => x.Item2);
            // This evaluates to 2, so the first slice starts 2 degrees clockwise from the top.
            double degree = 360 * 0.0055555555555555551;
            var colors = WPF.GetColors("OrdinalColors", Data.Count);
            // Both centre coordinates derive from Width, so Width must be a number. For example, a
            // Width of 640 gives a centre of (64,64), and the default 64 outer radius then touches
            // the left and top edges.
            double cx = Width / 10.0, cy = Width / 10.0;
            var brushBorder = new SolidColorBrush(Color.FromRgb(138, 83, 55));

            int n = 0;
            foreach (var item in Data)
            {
                // Values of 30 and 10 give a sum of 40, so they sweep 270 and 90 degrees.
                div = item.Item2 / sum * 360;

                geometry = new PathGeometry();

                figure = new PathFigure();
                figure.StartPoint = GetPoint(cx, cy, degree, OuterRadius);
                figure.IsClosed = true;

                var segments = figure.Segments;

                var outerArc = new ArcSegment();
                outerArc.Point = GetPoint(cx, cy, degree + div, OuterRadius);
                outerArc.Size = new Size(OuterRadius, OuterRadius);
                outerArc.SweepDirection = SweepDirection.Clockwise;
                // Two endpoints fit both a short and a long arc, so this flag picks the long one.
                // In the 270-degree example it is true.
                outerArc.IsLargeArc = (div > 180);
                segments.Add(outerArc);

                var lineSegment = new LineSegment();
                lineSegment.Point = GetPoint(cx, cy, degree + div, InnerRadius);
                segments.Add(lineSegment);

                // The inner arc runs back counterclockwise to the start angle, and IsClosed adds
                // the closing edge to StartPoint.
                var innerArc = new ArcSegment();
                innerArc.Point = GetPoint(cx, cy, degree, InnerRadius);
                innerArc.Size = new Size(InnerRadius, InnerRadius);
                innerArc.SweepDirection = SweepDirection.Counterclockwise;
                innerArc.IsLargeArc = (div > 180);
                segments.Add(innerArc);

                geometry.Figures.Add(figure);

                var text = Mode == ChartMode.Time ? $"{TimeSpan.FromMilliseconds(item.Item2).Humanize(1, maxUnit: TimeUnit.Millisecond, minUnit: TimeUnit.Millisecond)}" : $"{ ((long)item.Item2).Bytes().Humanize() }";
                var path = new Path();
                // The tuple is kept here so the click handlers can recover its index with IndexOf.
                // Tuple equality compares values, so identical tuples resolve to the first match.
                path.Tag = item;
                path.Data = geometry;
                // The colour list needs at least Data.Count entries.
                path.Fill = colors[n];
                path.Stroke = brushBorder;
                path.StrokeThickness = 9;
                path.ToolTip = $"{item.Item1}{Environment.NewLine}{text}";

                path.MouseEnter += Path_MouseEnter;
                path.MouseLeave += Path_MouseLeave;
                path.MouseUp += Path_MouseUp;
                path.MouseDown += Path_MouseDown;

                Children.Add(path);

                degree = degree + div;
                n++;
            }
        }

        private void Path_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A single click is reported on release. The second press of a double click carries
            // ClickCount 2, so its release does not select again.
            if (e.ClickCount == 1)
            {
                var path = sender as Path;
                var item = path.Tag as Tuple<string, double, int>;
                RaiseItemSelected(Data.IndexOf(item));

                e.Handled = true;
            }
        }

        private void Path_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Double clicks are caught on the press because ClickCount reaches 2 there.
            if (e.ClickCount == 2)
            {
                var path = sender as Path;
                var item = path.Tag as Tuple<string, double, int>;
                RaiseItemDoubleClicked(Data.IndexOf(item));
                e.Handled = true;
            }
        }

        private void Path_MouseLeave(object sender, MouseEventArgs e)
        {
            ReferenceTextBlock.Text = "";
        }

        private void Path_MouseEnter(object sender, MouseEventArgs e)
        {
            ReferenceTextBlock.Text = ((Path)sender).ToolTip.ToString();

            WPF.FadeInAndShow(ReferenceTextBlock, 0.96, 0.36);
        }

        private static Point GetPoint(double centerX, double centerY, double angle, double radius)
        {
            // Subtracting 90 puts angle 0 at the top. Because WPF's y axis points down, larger
            // angles move clockwise. For example, angle 0 maps to (cx, cy - radius).
            double arc = (Math.PI / 180) * (angle - 90);
            var x = centerX + radius * Math.Cos(arc);
            var y = centerY + radius * Math.Sin(arc);
            return new Point(x, y);
        }

        public event ItemSelectedHandler ItemSelected;
        protected virtual void RaiseItemSelected(int index)
        {
            // The handler is copied to a local so a concurrent unsubscribe cannot null it between
            // the check and the call.
            var handler = ItemSelected;
            handler?.Invoke(this, index);
        }

        public event ItemDoubleClickedHandler ItemDoubleClicked;
        protected virtual void RaiseItemDoubleClicked(int index)
        {
            var handler = ItemDoubleClicked;
            handler?.Invoke(this, index);
        }
    }
}
