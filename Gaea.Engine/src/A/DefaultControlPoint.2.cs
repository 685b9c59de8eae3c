/*
 * A WPF element that draws one draggable control point of a curve and converts between its curve
 * value and its on-screen offset. UpdatePosition maps the value read through YOQ.J(this) onto the
 * usable area and writes the result through HPQ.J(this). MoveTo does the reverse: it clamps a
 * pointer position and writes the converted value back into the point. A drag runs BeginDrag, then
 * any number of MoveTo calls, then EndDrag. The isDragging and isHovered flags decide which cached
 * brush and pen OnRender uses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Gaea.Core.Types;
using Size = System.Windows.Size;

namespace A{
internal class DefaultControlPoint : UIElement{
        private static readonly Size fullSize = new Size(5, 5);

        /// <summary>
        /// Math.Ceiling(2.5) is 3, so this offset is (-3, -3), and ComputeOffset is its positive
        /// counterpart.
        /// </summary>
        private static readonly Vector renderOffset = new Vector(-Math.Ceiling(2.5), -Math.Ceiling(2.5));

        private static readonly Vector computeOffset = new Vector(Math.Ceiling(2.5), Math.Ceiling(2.5));

        private Brush draggingBrush;

        private Pen draggingPen;

        private Brush normalBrush;

        private Pen normalPen;

        private Brush hoverBrush;

        private Pen hoverPen;

        private bool isDragging;

        private bool isHovered;

        internal static float LowerLimit;

        internal static float UpperLimit;

        /// <summary>
        /// Distance from the element's origin to the spot where the pointer grabbed it. MoveTo
        /// subtracts it so the point keeps its position relative to the cursor when a drag starts.
        /// </summary>
        private Vector dragOffset = new Vector(0, 0);
        
        private BrushConverter brushConverter = new BrushConverter();

        private Size actualAreaSize;

        private float delta;

        private readonly CurvePoint controlValue;
        private readonly TranslateTransform translate = new TranslateTransform(0, 0);

        /// <summary>
        /// Makes the same EPQ.J and DPQ.J calls as Resize, then installs a TransformGroup holding
        /// HPQ.J(this) before UpdatePosition places the point; the mouse handlers are attached
        /// last.
        /// </summary>
        public DefaultControlPoint(CurvePoint point, float delta, float width, float height){
            controlValue = point;
            EPQ.J(this, delta);
            DPQ.J(this, new Size(width, height));
            var group = new TransformGroup();
            group.Children.Add(HPQ.J(this));
            RenderTransform = group;
            RenderTransformOrigin = new Point(0.5, 0.5);
            UpdatePosition();

            MouseEnter += DefaultControlPoint_MouseEnter;
            MouseLeave += DefaultControlPoint_MouseLeave;
        }

        internal static Size FullSize => fullSize;

        internal static Vector RenderOffset => renderOffset;

        internal static Vector ComputeOffset => computeOffset;

        private void DefaultControlPoint_MouseLeave(object sender, MouseEventArgs e){
            isHovered = false;
            InvalidateVisual();
        }

        private void DefaultControlPoint_MouseEnter(object sender, MouseEventArgs e){
            // Hover is not raised during a drag, so the drag appearance stays; MouseLeave clears
            // hover whether or not a drag is running.
            if (!isDragging)
                isHovered = true;
            InvalidateVisual();
        }


        internal Size ActualAreaSize{
            get { return actualAreaSize; }
            private set { actualAreaSize = value; }
        }

        internal float Delta{
            get { return delta; }
            private set { delta = value; }
        }

        /// <summary>
        /// Lowest allowed Y for MoveTo: the area height less 3.
        /// </summary>
        internal double MaxY => CPQ.J(this).Height - Math.Ceiling(2.5);

        /// <summary>
        /// Width left after subtracting XPQ.J().Width and one more pixel, the same rule
        /// GetInnerSize and ToCurvePoint use.
        /// </summary>
        internal double UsableWidth => CPQ.J(this).Width - XPQ.J().Width - 1;

        internal double UsableHeight => CPQ.J(this).Height - XPQ.J().Height - 1;

        internal double TranslateX => HPQ.J(this).X;

        internal double TranslateY => HPQ.J(this).Y;

        internal float Y => NOQ.W(YOQ.J(this));

        internal float X => ZOQ.W(YOQ.J(this));

        private CurvePoint ControlValue => controlValue;

        private TranslateTransform Translate => translate;

        internal CurvePoint GetControlValue(){
            return YOQ.J(this);
        }

        /// <summary>
        /// Clears hover so the drag brush shows while the pointer is over the point; EndDrag does
        /// not restore hover, which waits for the next MouseEnter.
        /// </summary>
        internal void BeginDrag(Point offset){
            dragOffset.X = offset.X;
            dragOffset.Y = offset.Y;
            isDragging = true;
            isHovered = false;
        }

        internal void EndDrag(){
            // Zeroing the offset means a MoveTo outside a drag uses the raw position.
            dragOffset.X = 0;
            dragOffset.Y = 0;
            isDragging = false;
        }

        public void Resize(float delta, Size areaSize){
            EPQ.J(this, delta);
            DPQ.J(this, areaSize);
            UpdatePosition();
        }

        /// <summary>
        /// Removes the grab offset, then clamps X to the caller's [minX, maxX] and Y between
        /// GOQ.J().Y and MaxY. The clamped translation is converted back with ToCurvePoint and
        /// written into the point through QOQ.W and JOQ.W, so the stored value follows the drawn
        /// position.
        /// </summary>
        public void MoveTo(Point position, double minX, double maxX){
            HPQ.J(this).X = MathUtil.Clamp(position.X - dragOffset.X, minX, maxX);
            HPQ.J(this).Y = MathUtil.Clamp(position.Y - dragOffset.Y, GOQ.J().Y, MaxY);

            var translated = new Point(HPQ.J(this).X, HPQ.J(this).Y);
            var controlValue = ToCurvePoint(translated, CPQ.J(this), WOQ.J(this));
            QOQ.W(YOQ.J(this), NOQ.W(controlValue));
            JOQ.W(YOQ.J(this), ZOQ.W(controlValue));
            InvalidateVisual();
        }

        /// <summary>
        /// Inverse of UpdatePosition: the position is clamped into the area, shifted by GOQ.J() and
        /// divided by the inner size. Y is flipped because screen Y grows downward, then multiplied
        /// by scale. Example: with GOQ.J() at the origin, an inner size of 100 by 100 and scale 2,
        /// position (25, 25) gives x 0.25 and y (1 - 0.25) * 2 = 1.5.
        /// </summary>
        internal static CurvePoint ToCurvePoint(in Point position, Size areaSize, double scale){
            var x = position.X;
            var y = position.Y;
            var offsetX = MathUtil.Clamp(x, GOQ.J().X, areaSize.Width) - GOQ.J().X;
            var offsetY = MathUtil.Clamp(y, GOQ.J().Y, areaSize.Height) - GOQ.J().Y;
            var xValue = (float) (offsetX / (areaSize.Width - XPQ.J().Width - 1));
            var yValue = (float) ((1 - offsetY / (areaSize.Height - XPQ.J().Height - 1)) * scale);
            // Arguments go in as the y value first, then the x value.
            return ROQ.J(yValue, xValue);
        }

        internal static Size GetInnerSize(in Size size){
            var outerWidth = size.Width;
            var outerHeight = size.Height;
            var width = outerWidth - XPQ.J().Width - 1;
            var height = outerHeight - XPQ.J().Height - 1;
            return new Size(width, height);
        }

        /// <summary>
        /// The ellipse is centered half of XPQ.J().Height past POQ.J() on both axes. XPQ.J().Height
        /// is passed as the horizontal radius and XPQ.J().Width as the vertical one.
        /// </summary>
        protected override void OnRender(DrawingContext dc){
            var center = new Point(POQ.J().X + XPQ.J().Height / 2, POQ.J().Y + XPQ.J().Height / 2);
            dc.DrawEllipse(GetBrush(), GetPen(), center, XPQ.J().Height, XPQ.J().Width);
        }

        /// <summary>
        /// Mirrors ToCurvePoint. Example: x 0.25 and y 1.5, with WOQ.J(this) of 2 and a usable size
        /// of 100, give x 25 and y 100 - 0.75 * 100 = 25; each is then clamped to the area and
        /// shifted by GOQ.J().
        /// </summary>
        private void UpdatePosition(){
            var x = ZOQ.W(YOQ.J(this)) * UsableWidth;
            var y = UsableHeight - NOQ.W(YOQ.J(this)) / WOQ.J(this) * UsableHeight;
            var translateX = MathUtil.Clamp(x, 0, CPQ.J(this).Width) + GOQ.J().X;
            var translateY = MathUtil.Clamp(y, 0, CPQ.J(this).Height) + GOQ.J().Y;
            HPQ.J(this).X = translateX;
            HPQ.J(this).Y = translateY;
            InvalidateVisual();
        }

        /// <summary>
        /// All three pens are built and frozen on the first call, and frozen objects cannot be
        /// changed afterwards. Dragging takes precedence over hover, and hover over normal.
        /// </summary>
        private Pen GetPen(){
            if (draggingPen == null){
                // A dash array of {1} makes each dash and each gap one pen thickness long.
                draggingPen = new Pen(Brushes.Aqua, 1)
                 {
                     DashStyle = new DashStyle(new double[] {1}, 0)
                 };
                draggingPen.Freeze();
            }
            if (normalPen == null){
                normalPen = new Pen(brushConverter.ConvertFromString("#8801eede") as SolidColorBrush, 1);
                normalPen.Freeze();
            }
            if (hoverPen == null){
                hoverPen = new Pen(brushConverter.ConvertFromString("#cc01eede") as SolidColorBrush, 1);
                hoverPen.Freeze();
            }
            if (!isDragging)
                return !isHovered ? normalPen : hoverPen;
            return draggingPen;
        }

        /// <summary>
        /// Uses the same lazy creation, freezing and precedence as GetPen, with one fill per state.
        /// </summary>
        private Brush GetBrush(){
            if (draggingBrush == null){
                draggingBrush = brushConverter.ConvertFromString("#6601eede") as SolidColorBrush;
                draggingBrush.Freeze();
            }
            if (normalBrush == null){
                normalBrush = brushConverter.ConvertFromString("#8801eede") as SolidColorBrush;
                normalBrush.Freeze();
            }
            if (hoverBrush == null){
                hoverBrush = brushConverter.ConvertFromString("#cc01eede") as SolidColorBrush;
                hoverBrush.Freeze();
            }
            if (!isDragging)
                return !isHovered ? normalBrush : hoverBrush;
            return draggingBrush;
        }
    }
}
