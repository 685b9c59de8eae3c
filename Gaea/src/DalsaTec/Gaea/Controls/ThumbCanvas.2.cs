/*
 * Edits a color gradient as a row of draggable stops (ColorThumb) placed below the canvas, and
 * paints the resulting gradient as the canvas background. Stops whose positions lie in [0, 1] are
 * sorted into _gradientData and turned into three monotonic splines, one per red, green and blue
 * channel. These are sampled into a 256 by 1 bitmap that is stretched across the canvas. Every
 * edit goes through RequestRedraw, which merges any number of requests into one Render-priority
 * dispatcher pass and raises Updated once if any request asked for it. Stops can be dragged
 * slightly past either end; such a stop is removed on release when more than two remain, and
 * otherwise snaps back to the edge. PopulateThumbs loads stops from Float4 values using W as the
 * position, and GetColors returns the in-range stops' ToFloat4 values sorted by W.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace DalsaTec.Gaea.Controls
{
    internal sealed class ThumbCanvas : Canvas
    {
        public delegate void SelectionChangedHandler(object sender, ColorThumb thumb);
        public delegate void UpdatedHandler(object sender);

        private const double ThumbSize = 10.0;
        /// <summary>
        /// A drag can take a stop 5% past either end of the strip. Outside [0, 1] the stop is left
        /// out of the gradient and tagged for deletion.
        /// </summary>
        private const double MinimumPosition = -0.05;
        private const double MaximumPosition = 1.05;
        private const int GradientResolution = 256;
        private const int GradientChannels = 3;
        /// <summary>
        /// One row of Rgb24 pixels: 256 samples times 3 bytes gives 768.
        /// </summary>
        private const int GradientStride = GradientResolution * GradientChannels;

        private readonly List<ColorThumb> _thumbs;
        /// <summary>
        /// A scratch list of in-range stops sorted by W, rebuilt on every render. The click-to-add
        /// check reads its count as of the last render.
        /// </summary>
        private readonly List<Float4> _gradientData;
        private readonly List<Polyline1DIrregular> _gradient;
        /// <summary>
        /// A reused pixel buffer for WritePixels, so rendering allocates no arrays.
        /// </summary>
        private readonly byte[] _gradientPixels;
        private readonly Rectangle _currentPosition;
        private ColorThumb _selectedThumb;
        private WriteableBitmap _bitmap;
        /// <summary>
        /// _redrawPending means a render is already queued. _updatedPending records that at least
        /// one request since the last render wants Updated raised.
        /// </summary>
        private bool _redrawPending;
        private bool _updatedPending;

        public ThumbCanvas()
        {
            _thumbs = [];
            _gradientData = [];
            _gradient =
            [
                new(PolylineInterpolationMethod.Monotonic),
                new(PolylineInterpolationMethod.Monotonic),
                new(PolylineInterpolationMethod.Monotonic)
            ];
            _gradientPixels = new byte[GradientStride];
            // Transparent rather than null so the empty canvas still receives mouse clicks.
            // EnsureRenderResources later replaces it with the gradient brush.
            Background = Brushes.Transparent;
            _currentPosition = CreatePositionIndicator();
            Children.Add(_currentPosition);
            Loaded += ThumbCanvas_Loaded;
            SizeChanged += ThumbCanvas_SizeChanged;
        }
        public event UpdatedHandler Updated;
        public event SelectionChangedHandler SelectionChanged;

        private void ThumbCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureRenderResources();
            // Thumb positions are pixel offsets derived from ActualWidth, which is only known
            // after layout. Size changes reposition the thumbs, while the gradient bitmap simply
            // stretches.
            UpdateAllThumbPositions();
            RequestRedraw();
        }

        private void ThumbCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateAllThumbPositions();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Only clicks on the bare canvas add a stop, because a click on a thumb has another
            // OriginalSource. With fewer than two stops at the last render, there are no built
            // splines to sample.
            if (!Equals(e.OriginalSource, this) || ActualWidth <= 0.0 || _gradientData.Count < 2)
            {
                base.OnMouseLeftButtonUp(e);
                return;
            }

            // For example, a click at x = 50 on a 200-wide canvas adds a stop at 0.25, colored
            // with the gradient's current value there.
            var position = Math.Clamp(e.GetPosition(this).X / ActualWidth, 0.0, 1.0);
            var thumb = AddThumb(SampleGradient(position), position);
            SelectThumb(thumb);
            RequestRedraw(raiseUpdated: true);
            base.OnMouseLeftButtonUp(e);
        }

        public void Clear()
        {
            foreach (var thumb in _thumbs)
                DetachThumbEvents(thumb);

            // Children.Clear also removes the position indicator, so it is added back afterwards.
            // No redraw is requested, so the bitmap keeps the previous gradient until the next
            // render.
            Children.Clear();
            _thumbs.Clear();
            _gradientData.Clear();
            _selectedThumb = null;
            _currentPosition.Height = ActualHeight;
            _currentPosition.Visibility = Visibility.Collapsed;
            Children.Add(_currentPosition);
        }

        private static Rectangle CreatePositionIndicator()
        {
            return new Rectangle
            {
                Stroke = Brushes.Black,
                StrokeThickness = 1.0,
                Width = 1.0,
                Opacity = 0.5,
                IsHitTestVisible = false
            };
        }

        private ColorThumb AddThumb(Gaea.Engine.Color color, double position)
        {
            // The new thumb is not selected here; callers select it when needed.
            var thumb = new ColorThumb
            {
                Position = position,
                ColorFx = color,
                Height = ThumbSize,
                Width = ThumbSize,
                Background = CreateBrush(color.ToWPFColor())
            };

            thumb.DragDelta += Ct_DragDelta;
            thumb.PreviewMouseLeftButtonDown += Ct_PreviewMouseLeftButtonDown;
            thumb.PreviewMouseLeftButtonUp += Ct_PreviewMouseLeftButtonUp;
            thumb.PreviewKeyUp += Ct_PreviewKeyUp;
            _thumbs.Add(thumb);
            Children.Add(thumb);
            UpdateThumbPosition(thumb);
            return thumb;
        }

        private static SolidColorBrush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Clear and RemoveThumb call this so that removed thumbs no longer reach this canvas's
        /// handlers.
        /// </summary>
        private void DetachThumbEvents(ColorThumb thumb)
        {
            thumb.DragDelta -= Ct_DragDelta;
            thumb.PreviewMouseLeftButtonDown -= Ct_PreviewMouseLeftButtonDown;
            thumb.PreviewMouseLeftButtonUp -= Ct_PreviewMouseLeftButtonUp;
            thumb.PreviewKeyUp -= Ct_PreviewKeyUp;
        }

        private void Ct_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (sender is not ColorThumb thumb)
                return;

            // Repeated key events are swallowed without moving or deleting anything.
            if (e.IsRepeat)
            {
                e.Handled = true;
                return;
            }

            switch (e.Key)
            {
                case Key.Left:
                    // Arrow keys nudge the stop by 1% of the width and, unlike a drag, never take
                    // it outside [0, 1].
                    thumb.Position = Math.Clamp(thumb.Position - 0.01, 0.0, 1.0);
                    UpdateThumbPosition(thumb);
                    RequestRedraw(raiseUpdated: true);
                    e.Handled = true;
                    return;
                case Key.Right:
                    thumb.Position = Math.Clamp(thumb.Position + 0.01, 0.0, 1.0);
                    UpdateThumbPosition(thumb);
                    RequestRedraw(raiseUpdated: true);
                    e.Handled = true;
                    return;
                case Key.Delete:
                    // At least two stops are always kept, so Delete does nothing when only two
                    // remain.
                    if (_thumbs.Count > 2)
                        RemoveThumb(thumb);
                    e.Handled = true;
                    return;
            }
        }

        private void Ct_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ColorThumb thumb)
                return;

            var position = thumb.Position;
            // Releasing a stop inside [0, 1] is an ordinary drag end; only a stop left outside
            // that range needs handling.
            if (position is >= 0.0 and <= 1.0)
                return;

            if (_thumbs.Count > 2)
            {
                RemoveThumb(thumb);
                return;
            }

            // With only two stops, the stop snaps back to the nearest end instead of being
            // removed. For example, 1.03 becomes 1.0.
            thumb.Position = Math.Clamp(thumb.Position, 0.0, 1.0);
            UpdateThumbPosition(thumb);
            RequestRedraw(raiseUpdated: true);
        }

        private void RemoveThumb(ColorThumb thumb)
        {
            DetachThumbEvents(thumb);
            _thumbs.Remove(thumb);
            Children.Remove(thumb);

            if (ReferenceEquals(_selectedThumb, thumb))
                _selectedThumb = null;

            // If the removed thumb was selected, this hides the indicator.
            UpdatePositionVisual();
            RequestRedraw(raiseUpdated: true);
        }

        private void Ct_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ColorThumb thumb)
                SelectThumb(thumb);
        }

        private void Ct_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is not ColorThumb thumb || ActualWidth <= 0.0)
                return;

            if (!ReferenceEquals(_selectedThumb, thumb))
                SelectThumb(thumb);

            // Converts the pixel drag into a fraction of the width. For example, 20 px on a
            // 200-wide canvas moves the stop by 0.1.
            thumb.Position += e.HorizontalChange / ActualWidth;
            thumb.Position = Math.Clamp(thumb.Position, MinimumPosition, MaximumPosition);
            UpdateThumbPosition(thumb);
            var position = thumb.Position;
            // The gradient is redrawn even outside [0, 1], showing it without this stop, but
            // Updated is requested only while the stop is in range.
            RequestRedraw(raiseUpdated: position is >= 0.0 and <= 1.0);
        }

        private void UpdateAllThumbPositions()
        {
            foreach (var thumb in _thumbs)
                UpdateThumbPosition(thumb);

            UpdatePositionVisual();
        }

        private void UpdateThumbPosition(ColorThumb thumb)
        {
            thumb.Position = Math.Clamp(thumb.Position, MinimumPosition, MaximumPosition);
            // Centers the 10-unit thumb horizontally on its position and places it 5 units below
            // the bottom edge. For example, position 0.25 at width 200 gives x = 45.
            WPF.SetCanvasPosition(thumb, -(ThumbSize / 2.0) + (thumb.Position * ActualWidth), ActualHeight + (ThumbSize / 2.0));
            // Out-of-range stops are tagged "Delete"; stops in range get an empty tag.
            thumb.Tag = thumb.Position > 1.0 || thumb.Position < 0.0 ? "Delete" : string.Empty;

            if (ReferenceEquals(_selectedThumb, thumb))
                UpdatePositionVisual();
        }

        private void SelectThumb(ColorThumb thumb)
        {
            // Selecting the thumb that is already selected raises no SelectionChanged.
            if (ReferenceEquals(_selectedThumb, thumb))
                return;

            if (_selectedThumb != null)
                _selectedThumb.IsSelected = false;

            _selectedThumb = thumb;
            _selectedThumb.IsSelected = true;
            SelectionChanged?.Invoke(this, thumb);
            // Keyboard focus on the thumb routes the arrow and Delete keys to Ct_PreviewKeyUp.
            Keyboard.Focus(thumb);
            UpdatePositionVisual();
        }

        private void UpdatePositionVisual()
        {
            if (_selectedThumb == null || _selectedThumb.Position > 1.0 || _selectedThumb.Position < 0.0)
            {
                _currentPosition.Visibility = Visibility.Collapsed;
                return;
            }

            _currentPosition.Visibility = Visibility.Visible;
            _currentPosition.Height = ActualHeight;
            // Shifts the line by half of its 1-unit width so it is centered on the stop.
            WPF.SetCanvasPosition(_currentPosition, (_selectedThumb.Position * ActualWidth) - 0.5, 0.0);

            // The line's gray is the inverse of the stop's channel average. For example, an
            // average of 0.8 gives 0.2, a dark line over a light color.
            var shade = 1f - ((_selectedThumb.ColorFx.R + _selectedThumb.ColorFx.G + _selectedThumb.ColorFx.B) / 3.0f);
            _currentPosition.Stroke = CreateBrush(Color.FromScRgb(1.0f, shade, shade, shade));
        }

        public List<Float4> GetColors()
        {
            // Throws when called from a thread other than the one that owns the canvas.
            VerifyAccess();
            var results = new List<Float4>(_thumbs.Count);

            foreach (var thumb in _thumbs)
            {
                var position = thumb.Position;
                // Uses the same in-range filter and W ordering as RebuildGradientData, but reads
                // the thumbs directly, so the result includes edits not yet rendered.
                if (position is >= 0.0 and <= 1.0)
                    results.Add(thumb.ToFloat4());
            }

            results.Sort((a, b) => a.W.CompareTo(b.W));
            return results;
        }

        public void UpdateSelectedColor(Color color)
        {
            if (_selectedThumb == null)
                return;

            _selectedThumb.ColorFx = color.ToColor();
            _selectedThumb.Background = CreateBrush(color);
            UpdatePositionVisual();
            RequestRedraw(raiseUpdated: true);
        }

        internal void Redraw()
        {
            RequestRedraw();
        }

        private void RequestRedraw(bool raiseUpdated = false)
        {
            // The flag is ORed in so a later request without Updated cannot cancel an earlier one
            // that asked for it. For example, a drag step and a color change before one render
            // give one render and one Updated.
            _updatedPending |= raiseUpdated;

            if (_redrawPending)
                return;

            _redrawPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(RenderGradient));
        }

        private void RenderGradient()
        {
            // Cleared first so that requests made during this pass, including from Updated
            // handlers, queue a new render.
            _redrawPending = false;
            RebuildGradientData();

            // With fewer than two in-range stops, the splines and bitmap are left as they were,
            // but a pending Updated is still raised.
            if (_gradientData.Count >= 2)
            {
                EnsureRenderResources();
                RebuildSplines();
                RenderGradientPixels();
                _bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, GradientResolution, 1), _gradientPixels, GradientStride, 0);
            }

            if (_updatedPending)
            {
                _updatedPending = false;
                Updated?.Invoke(this);
            }
        }

        private void RebuildGradientData()
        {
            _gradientData.Clear();

            foreach (var thumb in _thumbs)
            {
                var position = thumb.Position;
                if (position is >= 0.0 and <= 1.0)
                    _gradientData.Add(thumb.ToFloat4());
            }

            _gradientData.Sort((a, b) => a.W.CompareTo(b.W));
        }

        private void RebuildSplines()
        {
            // X, Y and Z feed the first, second and third splines, which become the R, G and B
            // bytes of each Rgb24 pixel.
            _gradient[0].RebuildFromUnsortedData(_gradientData, item => item.W, item => item.X);
            _gradient[1].RebuildFromUnsortedData(_gradientData, item => item.W, item => item.Y);
            _gradient[2].RebuildFromUnsortedData(_gradientData, item => item.W, item => item.Z);
        }

        private void RenderGradientPixels()
        {
            for (var sample = 0; sample < GradientResolution; sample++)
            {
                // The samples include both ends: sample 0 maps to 0.0 and sample 255 to 1.0.
                var interp = sample / (float)(GradientResolution - 1);
                var pixelIndex = sample * GradientChannels;
                _gradientPixels[pixelIndex] = ToByte(_gradient[0].Interpolate(interp));
                _gradientPixels[pixelIndex + 1] = ToByte(_gradient[1].Interpolate(interp));
                _gradientPixels[pixelIndex + 2] = ToByte(_gradient[2].Interpolate(interp));
            }
        }

        private Gaea.Engine.Color SampleGradient(double position)
        {
            var interp = (float)Math.Clamp(position, 0.0, 1.0);
            return new Gaea.Engine.Color(
                _gradient[0].Interpolate(interp),
                _gradient[1].Interpolate(interp),
                _gradient[2].Interpolate(interp));
        }

        private static byte ToByte(float value)
        {
            // Clamps, scales, then rounds half up by adding 0.5 before truncating. For example,
            // 0.5 gives 127.5 + 0.5 = 128.
            return (byte)(Math.Clamp(value, 0.0f, 1.0f) * 255f + 0.5f);
        }

        private void EnsureRenderResources()
        {
            // The bitmap is created once and reused; its 256-pixel image is stretched to fill the
            // canvas.
            if (_bitmap != null)
                return;

            _bitmap = new WriteableBitmap(GradientResolution, 1, 96, 96, PixelFormats.Rgb24, null);
            var brush = new ImageBrush(_bitmap) { Stretch = Stretch.Fill };
            Background = brush;
        }

        public void PopulateThumbs(IEnumerable<Float4> thumbs)
        {
            ArgumentNullException.ThrowIfNull(thumbs);
            VerifyAccess();
            Clear();
            _gradientData.Clear();
            _gradientData.AddRange(thumbs);
            _gradientData.Sort((a, b) => a.W.CompareTo(b.W));

            foreach (var thumb in _gradientData)
                AddThumb(new Gaea.Engine.Color(thumb), thumb.W);

            // No stop is selected after loading, so this hides the indicator. The redraw does not
            // request Updated, so loading stops is not reported as an edit.
            UpdatePositionVisual();
            RequestRedraw();
        }
    }
}
