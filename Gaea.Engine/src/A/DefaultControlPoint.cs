using Gaea.Core.Types;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace A
{
    /// <summary>
    /// A control point of the curve editor, drawn as a circle on the editor canvas
    /// </summary>
    internal class DefaultControlPoint : UIElement
    {
        /// <summary>
        /// The fill used for drawing the interior
        /// </summary>
        private Brush defaultControlPointFilledBrush;
        /// <summary>
        /// The pen used for drawing the outlines
        /// </summary>
        private Pen defaultControlPointPen;

        /// <summary>
        /// The fill for a "hot" control point
        /// </summary>
        private Brush defaultControlPointFilledFocusedBrush;

        /// <summary>
        /// The pen for drawing a "hot" control point
        /// </summary>
        private Pen defaultControlPointFocusedPen;

        /// <summary>
        /// Brush and pen shown while the pointer is over the point without a button held; built
        /// once in NC.
        /// </summary>
        private Brush defaultControlPointFilledMouseOverBrush;
        private Pen defaultControlPointMouseOverPen;

        /// <summary>
        /// Two states drive ChooseBrush and ChoosePen; with both false, the resting brush and pen
        /// are used.
        /// </summary>
        private Vector controlPointOffset = new Vector(0, 0);
        private bool isMouseDown = false;
        private bool isMouseOver = false;

        private BrushConverter bc = new BrushConverter();

        /// <summary>
        /// Shared by every control point and read in NC and OnRender, so it must be set before
        /// points are created.
        /// </summary>
        internal static float pointRadius;
        internal static float pointActual;

        /// <summary>
        /// Calculate the size of the rectangle we will center around the mouse cursor while dragging the point
        /// </summary>
        private static readonly Size pointSize = new(5, 5);
        /// <summary>
        /// With pointSize 5 x 5, Math.Ceiling(2.5) gives 3, so renderOffset is (-3, -3) and
        /// computeOffset is (3, 3).
        /// </summary>
        private Size actualSize;
        /// <summary>
        /// Compute the rectangle we use for rendering the point
        /// This rectangle is centered around the mouse cursor so the rendering of the point matches with the
        /// mouse cursor
        /// </summary>
        private static readonly Vector renderOffset = new(-Math.Ceiling(pointSize.Width / 2), -Math.Ceiling(pointSize.Height / 2));
        internal static Size FullSize => pointSize;
        internal static Vector RenderOffset => renderOffset;
        private readonly TranslateTransform translate = new(0, 0);
        private float delta = 0;
        private readonly CurvePoint point;

        /// <summary>
        /// Compute the rectangle we use for hit testing
        /// This rectangle is centered around the mouse cursor so the hit test clue area will match with the
        /// mouse cursor
        /// </summary>
        private static readonly Vector computeOffset = new(Math.Ceiling(pointSize.Width / 2), Math.Ceiling(pointSize.Height / 2));
        internal static Vector ComputeOffset => computeOffset;

        /// <summary>
        /// Wraps the translate in a group so more transforms can join it later without replacing
        /// RenderTransform.
        /// </summary>
        public DefaultControlPoint(CurvePoint curvePoint, float scale, float width, float height)
        {
            point = curvePoint;
            Delta = scale;
            ActualAreaSize = new Size(width, height);
            TransformGroup group = new TransformGroup();
            group.Children.Add(Translate);
            RenderTransform = group;
            RenderTransformOrigin = new Point(0.5, 0.5);
            // NC reads Left and Right, which read translate, so it has to run after the translate
            // is in place.
            NC();
            MouseEnter += DefaultControlPoint_MouseEnter;
            MouseLeave += DefaultControlPoint_MouseLeave;
            MouseDown += (s, e) => { isMouseDown = true; InvalidateVisual(); };
            MouseUp += (s, e) => { isMouseDown = false; InvalidateVisual(); };
        }

        /// <summary>
        /// These handlers track the hover state; leaving restores the resting brush and pen set
        /// in NC.
        /// </summary>
        private void DefaultControlPoint_MouseLeave(object sender, MouseEventArgs e)
        {
            defaultControlPointFilledBrush = bc.ConvertFromString("#ff447700") as Brush;
            defaultControlPointPen = new Pen(bc.ConvertFromString("#ff225500") as Brush, pointRadius);
            isMouseOver = false;
            isMouseDown = false;
            InvalidateVisual();
        }

        private void DefaultControlPoint_MouseEnter(object sender, MouseEventArgs e)
        {
            defaultControlPointFilledBrush = bc.ConvertFromString("#ffdad5a0") as Brush;
            defaultControlPointPen = new Pen(bc.ConvertFromString("#ffb0bfa0") as Brush, 4);
            isMouseOver = true;
            InvalidateVisual();
        }

        internal Size ActualAreaSize { get; private set; }

        internal float Delta { get; private set; }

        /// <summary>
        /// Edges of the point box around the translate, using the negative renderOffset; Abs keeps
        /// each result non-negative.
        /// </summary>
        internal double Left => Math.Abs(translate.X - renderOffset.X);

        internal double Right => Math.Abs(translate.X + renderOffset.X);

        internal double Top => Math.Abs(translate.Y - renderOffset.Y);

        internal double Bottom => Math.Abs(translate.Y + renderOffset.Y);

        internal double X => translate.X;

        internal float PointX => point.X;

        /// <summary>
        /// Narrowed to float, while X keeps the double from the translate.
        /// </summary>
        internal float Y => (float)translate.Y;

        /// <summary>
        /// Convert the position to a normalized curve point
        /// </summary>
        private CurvePoint ControlValue { get => ToCurvePoint(new Point(X, Y), ActualAreaSize, Delta); }

        /// <summary>
        /// Expose the normalized curve point
        /// </summary>
        /// <returns></returns>
        internal CurvePoint GetControlValue()
        {
            return ControlValue;
        }

        private TranslateTransform Translate => translate;

        /// <summary>
        /// Map control to location on the plane
        /// </summary>
        /// <param name="position">position to map at</param>
        internal void SetPosition(Point position)
        {
            Translate.X = position.X;
            Translate.Y = position.Y;
        }

        /// <summary>
        /// Copy the translated position back to the curve point
        /// </summary>
        internal void UpdatePointFromPosition()
        {
            CurvePoint value = ControlValue;
            point.X = value.X;
            point.Y = value.Y;
        }

        /// <summary>
        /// Update the point values
        /// </summary>
        /// <param name="scaleFactor">scale factor from canvas size</param>
        /// <param name="area">Actual area size from the parent</param>
        public void UpdateScale(float scaleFactor, Size area)
        {
            // Writes the field, not the Delta property, so Delta keeps the value passed to the
            // constructor.
            delta = scaleFactor;
            ActualAreaSize = area;
        }

        /// <summary>
        /// Update the point location
        /// </summary>
        /// <param name="mousePosition"></param>
        /// <param name="helperX"></param>
        /// <param name="helperY"></param>
        public void SetNewPoint(Point mousePosition, double helperX, double helperY)
        {
            SetPosition(mousePosition);

            // Clamps X to the range from helperX to helperY; helperY is used as the upper bound. Y
            // is not clamped.
            Translate.X = Math.Max(Translate.X, helperX);
            Translate.X = Math.Min(Translate.X, helperY);

            // Copies the clamped position, not the raw mouse position, back into the curve point.
            UpdatePointFromPosition();

            InvalidateVisual();
        }

        /// <summary>
        /// Maps a position inside the area to a normalized curve point.
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="area"></param>
        /// <param name="delta"></param>
        internal static CurvePoint ToCurvePoint(in Point cp, Size area, double delta)
        {
            // X takes off the render offset and divides by width - 1; Y is flipped so the bottom
            // of the area maps to 1. Example: area 101 x 101, point (47, 47), offset -3: X = 50 /
            // 100 = 0.5, Y = (100 - 50) / 100 = 0.5. A width or height of 1 divides by zero.
            return new CurvePoint((float)(((float)cp.X - RenderOffset.X) / (float)(area.Width - 1)), (float)(area.Height - 1 - (cp.Y - RenderOffset.Y)) / (float)(area.Height - 1));
        }

        internal static Size WithPointSize(in Size cp)
        {
            return new Size(cp.Width + FullSize.Width, cp.Height + FullSize.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The centre comes from the stored curve point, not the translate, so the drawing
            // follows only after UpdatePointFromPosition. Y is flipped because the curve's Y grows
            // upwards.
            System.Windows.Point center = new(point.X * ActualAreaSize.Width, (1f - point.Y) * ActualAreaSize.Height);
            center.X = point.X * ActualAreaSize.Width;

            // Points lying exactly on the left or right edge are pushed in by one diameter so the
            // whole circle stays inside the area.
            if(PointX == 1)
            {
                center.X -=pointActual;
            }
            if(PointX == 0)
            {
                center.X +=pointActual;
            }

            // The radius is half of pointActual, so pointActual is the diameter.
            dc.DrawEllipse(ChooseBrush(), ChoosePen(), new(center.X, center.Y), pointActual / 2, pointActual / 2);
        }

        /// <summary>
        /// Create the drawing tools needed to draw the different parts of the control point.
        /// </summary>
        private void NC()
        {
            // Depends on the current translate; at construction it is (0, 0), giving pointActual +
            // 6 on each side.
            actualSize = new Size(pointActual + Left + Right, pointActual + Left + Right);

            defaultControlPointFilledBrush = bc.ConvertFromString("#ff447700") as Brush;
            defaultControlPointPen = new Pen(bc.ConvertFromString("#ff225500") as Brush, pointRadius);

            defaultControlPointFilledFocusedBrush = bc.ConvertFromString("#ff88aa88") as Brush;
            defaultControlPointFocusedPen = new Pen(bc.ConvertFromString("#ff789458") as Brush, pointRadius);

            defaultControlPointFilledMouseOverBrush = bc.ConvertFromString("#ffdad5a0") as Brush;
            defaultControlPointMouseOverPen = new Pen(bc.ConvertFromString("#ffcfbfa0") as Brush, pointRadius);
        }

        /// <summary>
        /// Choose the pen for a given control point.
        /// </summary>
        /// <returns></returns>
        private Pen ChoosePen()
        {
            // Pressing a button counts only while the pointer is also over the point; without
            // hover, the resting pen is used.
            if (isMouseDown && isMouseOver)
            {
                return this.defaultControlPointFocusedPen;
            }
            else if (isMouseOver)
            {
                return this.defaultControlPointMouseOverPen;
            }
            else
            {
                return this.defaultControlPointPen;
            }
        }

        /// <summary>
        /// Choose the brush for a given control point.
        ///
        /// This may change based on whether the user is over it or dragging it.
        /// </summary>
        /// <returns></returns>
        private Brush ChooseBrush()
        {
            if (isMouseDown && isMouseOver)
            {
                return this.defaultControlPointFilledFocusedBrush;
            }
            else if (isMouseOver)
            {
                return this.defaultControlPointFilledMouseOverBrush;
            }
            else
            {
                return this.defaultControlPointFilledBrush;
            }
        }
    }
}
