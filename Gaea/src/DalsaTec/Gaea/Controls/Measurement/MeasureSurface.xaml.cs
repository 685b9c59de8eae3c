/*
 * Interactive surface that holds one or two measurement points in normalized 0 to 1 coordinates of
 * the control's size, drawn as draggable thumbs joined by a line. Clicks move a point, and thumb
 * drags move the dragged one, while a size change re-places the thumbs from the stored normalized
 * values. Height1 and Height2 sample the Reference map at those points each time they are read.
 * Every change raises MeasurementChanged, so a listener can re-read points and heights. Point
 * resets are deferred through _resetPointsPending until the control has a non-zero size, because
 * every placement method returns early at zero size.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls.Measurement
{
    /// <summary>
    /// Interaction logic for MeasureSurface.xaml
    /// </summary>
    public partial class MeasureSurface : UserControl
    {
        Float2      _point1     = new Float2(0.5f, 0.5f);
        Float2      _point2     = new Float2(0.6f, 0.5f);
        Thumb       _dragThumb;
        Vector      _dragOffset;
        /// <summary>
        /// Starts true so the first sized layout places the default points. It stays true until
        /// ResetPointsForMode actually runs with a non-zero size.
        /// </summary>
        bool        _resetPointsPending = true;
        Map         _reference;
        MeasureMode _mode;

        public MeasureSurface() {
            InitializeComponent();
            Loaded          += MeasureSurface_Loaded;
            SizeChanged     += MeasureSurface_SizeChanged;
        }

        public event EventHandler MeasurementChanged;
        public Map Reference { get => _reference; set {
            if (_reference == value)
                return;

            _reference = value;
            RaiseMeasurementChanged();
        } }
        public MeasureMode Mode
        {
            get => _mode;
            set
            {
                if (_mode == value)
                    return;

                _mode = value;
                // Before load, the flag stays set and the Loaded handler or the next sized
                // SizeChanged performs the reset.
                _resetPointsPending = true;

                if (IsLoaded)
                    ResetPointsForMode();

                UpdateMode();
                RaiseMeasurementChanged();
            }
        }
        public Float2 Point1
        {
            get => _point1;
            set
            {
                // Public setters clamp each coordinate to 0 to 1. Points from mouse input are
                // already clamped by ToNormalized.
                _point1 = ClampPoint(value);
                PositionThumb(thumb1, _point1);
                UpdateLine();
                RaiseMeasurementChanged();
            }
        }
        public Float2 Point2
        {
            get => _point2;
            set
            {
                _point2 = ClampPoint(value);
                PositionThumb(thumb2, _point2);
                UpdateLine();
                RaiseMeasurementChanged();
            }
        }
        /// <summary>
        /// Computed on each read, so the value follows the current point and Reference without
        /// caching.
        /// </summary>
        public float  Height1  => SampleReference(_point1);
        public float  Height2  => SampleReference(_point2);

        //
        // Event handlers
        //

        void MeasureSurface_Loaded(object sender, RoutedEventArgs e)
        {
            _resetPointsPending = true;
            ResetPointsForMode();
            UpdateMode();
            UpdateLine();
            RaiseMeasurementChanged();
        }

        void MeasureSurface_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // A pending reset replaces re-placement, since ResetPointsForMode positions both
            // thumbs, redraws the line and raises the event itself.
            if (_resetPointsPending)
            {
                ResetPointsForMode();
                return;
            }

            PositionThumb(thumb1, _point1);
            PositionThumb(thumb2, _point2);
            UpdateLine();
            RaiseMeasurementChanged();
        }

        void ResetPointsForMode()
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // Height mode only re-centres the first point and leaves the hidden second point where
            // it was.
            if (Mode == MeasureMode.Height)
            {
                _point1 = new Float2(0.5f, 0.5f);
            }
            else
            {
                _point1 = new Float2(0.4f, 0.5f);
                _point2 = new Float2(0.6f, 0.5f);
            }

            PositionThumb(thumb1, _point1);
            PositionThumb(thumb2, _point2);
            _resetPointsPending = false;
            UpdateLine();
            RaiseMeasurementChanged();
        }

        void UpdateMode()
        {
            var enableSecond    = Mode == MeasureMode.Measure;

            thumb2.Visibility   = enableSecond ? Visibility.Visible : Visibility.Collapsed;
            line.Visibility     = enableSecond ? Visibility.Visible : Visibility.Collapsed;
            UpdateLine();
        }

        void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // Presses that start on a thumb are left to the thumb's drag handlers.
            if (e.OriginalSource is Thumb)
                return;

            var location    = e.GetPosition(surface);
            var normalized  = ToNormalized(location);

            if (Mode == MeasureMode.Height)
            {
                _point1 = normalized;
                PositionThumb(thumb1, _point1);
            }
            else
            {
                var p1 = ToSurfacePoint(_point1);
                var p2 = ToSurfacePoint(_point2);
                var d1 = DistanceSquared(location, p1);
                var d2 = DistanceSquared(location, p2);

                // The nearer point moves, with ties going to point 1. Example on a 500 wide
                // surface: points at 200 and 300, a click at 260 gives d1 3600 and d2 1600, so
                // point 2 moves.
                if (d1 <= d2)
                {
                    _point1 = normalized;
                    PositionThumb(thumb1, _point1);
                }
                else
                {
                    _point2 = normalized;
                    PositionThumb(thumb2, _point2);
                }
            }

            UpdateLine();
            RaiseMeasurementChanged();
            // Marking the event handled stops it from routing further up the tree.
            e.Handled = true;
        }

        void Thumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            if (!(sender is Thumb thumb))
                return;

            _dragThumb      = thumb;
            var mouse       = Mouse.GetPosition(surface);
            var point       = ReferenceEquals(thumb, thumb1) ? _point1 : _point2;
            var thumbCenter = ToSurfacePoint(point);
            // The offset from cursor to thumb centre is kept so the thumb does not jump to centre
            // under the cursor when a drag starts off-centre.
            _dragOffset     = thumbCenter - mouse;
        }

        void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (_dragThumb == null)
                return;

            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // The current mouse position plus the stored offset is used instead of the drag
            // event's change values.
            var mouse       = Mouse.GetPosition(surface);
            var adjusted    = new Point(mouse.X + _dragOffset.X, mouse.Y + _dragOffset.Y);
            var normalized  = ToNormalized(adjusted);

            if (ReferenceEquals(_dragThumb, thumb1))
            {
                _point1 = normalized;
                PositionThumb(thumb1, _point1);
            }
            else
            {
                _point2 = normalized;
                PositionThumb(thumb2, _point2);
            }

            UpdateLine();
            RaiseMeasurementChanged();
        }

        void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _dragThumb  = null;
            _dragOffset = new Vector();
        }

        //
        // Methods
        //

        Float2 ToNormalized(Point point)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return new Float2(0, 0);

            // Divides by this control's actual size and clamps. For example, (250, 100) on a 500
            // by 400 control gives (0.5, 0.25).
            return new Float2(Math.Clamp((float)(point.X / ActualWidth), 0, 1), Math.Clamp((float)(point.Y / ActualHeight), 0, 1));
        }

        Point ToSurfacePoint(Float2 point) => new Point(point.X * ActualWidth, point.Y * ActualHeight);

        void PositionThumb(Thumb thumb, Float2 position)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            var point = ToSurfacePoint(position);
            SetThumbCenter(thumb, point.X, point.Y);
        }

        void UpdateLine()
        {
            if (!IsLoaded)
                return;

            if (ActualWidth <= 0 || ActualHeight <= 0)
                return;

            var p1    = ToSurfacePoint(_point1);
            var p2    = ToSurfacePoint(_point2);

            line.X1    = p1.X;
            line.Y1    = p1.Y;
            line.X2    = p2.X;
            line.Y2    = p2.Y;
        }

        static void SetThumbCenter(Thumb thumb, double x, double y)
        {
            // Before the first layout ActualWidth is 0, so the declared Width is used. Example: a
            // 12 wide thumb centred at x 250 gets Left 244.
            double thumbWidth  = thumb.ActualWidth  > 0 ? thumb.ActualWidth  : thumb.Width;
            double thumbHeight = thumb.ActualHeight > 0 ? thumb.ActualHeight : thumb.Height;

            Canvas.SetLeft(thumb, x - thumbWidth * 0.5);
            Canvas.SetTop(thumb,  y - thumbHeight * 0.5);
        }

        static Float2 ClampPoint(Float2 point) => new(Math.Clamp(point.X, 0, 1), Math.Clamp(point.Y, 0, 1));

        static double DistanceSquared(Point a, Point b)
        {
            var x = a.X - b.X;
            var y = a.Y - b.Y;
            return x * x + y * y;
        }

        //
        // Methods
        //

        public float SampleReference(Float2 position)
        {
            try
            {
                if (Reference == null)
                    return 0f;

                var resX    = Reference.Resolution.X;
                var resY    = Reference.Resolution.Y;

                if (resX <= 0 || resY <= 0)
                    return 0f;

                // Truncation can reach the resolution itself at position 1.0, for example 1.0 *
                // 1024 = 1024, which is clamped to index 1023.
                var x = Math.Clamp((int)(position.X * resX), 0, resX - 1);
                var y = Math.Clamp((int)(position.Y * resY), 0, resY - 1);

                return Reference[x, y];
            }
            catch (NullReferenceException)
            {
                return 0f;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Sample Reference");
                return 0f;
            }
        }

        void RaiseMeasurementChanged() => MeasurementChanged?.Invoke(this, EventArgs.Empty);

        public void Refresh()
        {
            // Layout work only runs once loaded, but listeners are notified either way.
            if (IsLoaded)
            {
                PositionThumb(thumb1, _point1);
                PositionThumb(thumb2, _point2);
                UpdateMode();
                UpdateLine();
            }

            RaiseMeasurementChanged();
        }
    }
}
