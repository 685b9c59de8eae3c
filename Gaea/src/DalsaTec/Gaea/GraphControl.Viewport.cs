using System;
using System.Windows;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea
{
    public partial class GraphControl : System.Windows.Controls.Control
    {
        /// <summary>
        /// Gets or sets whether rendering containers optimization is enabled, thus decreading node textures detail when zoom out.
        /// </summary>
        public static bool EnableRenderingContainersOptimizations { get; set; }

        /// <summary>
        /// Gets or sets the minimum amount of nodes required to enable rendering containers optimiztions.
        /// </summary>
        public static uint OptimizeRenderingMinimumContainers { get; set; }

        /// <summary>
        /// Gets or sets the minimum percentage of zooming out to apply rendering containers optimizations.
        /// </summary>
        public static double OptimizeRenderingZoomOutPercent { get; set; }

        /// <summary>
        /// Returns the transform containing the current zoom and location
        /// </summary>
        public Transform ViewportTransform => (Transform)GetValue(ViewportTransformProperty);

        /// <summary>
        /// Returns the percentage of extra margin expected for FitGraphToScreen method.
        /// </summary>
        public static double FitToScreenExtentMargin { get; set; }

        /// <summary>
        /// Gets or sets the zooming percentage in the viewport.
        /// </summary>
        public double ViewportZoom { get; set; }

        /// <summary>
        /// Gets or sets the minumum value of the ViewportZoom property.
        /// </summary>
        public double MinViewportZoom { get; set; }

        /// <summary>
        /// Gets or sets the maximum value of the ViewportZoom prorperty.
        /// </summary>
        public double MaxViewportZoom { get; set; } = 10;

        /// <summary>
        /// Gets or sets the location within the canvas of the ViewportZoom.
        /// </summary>
        public Point ViewportLocation { get; set; }

        /// <summary>
        /// Gets the size of the viewport in canvas space.
        /// </summary>
        public System.Windows.Size ViewportSize
        {
            get { return (System.Windows.Size)GetValue(ViewportSizeProperty); }
            set { SetValue(ViewportSizeProperty, value); }
        }

        /// <summary>
        /// Gets or sets how close to the edge of the viewport the drag connector must be to start automatically panning.
        /// </summary>
        public double AutoPanEdgeDistance
        {
            get { return (double)GetValue(AutoPanEdgeDistanceProperty); }
            set { SetValue(AutoPanEdgeDistanceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the number of pixels the viewport should check for panning every tick.
        /// </summary>
        public double AutoPanSpeed
        {
            get { return (double)GetValue(AutoPanSpeedProperty); }
            set { SetValue(AutoPanSpeedProperty, value); }
        }

        /// <summary>
        /// Returns whether the viewport is in a zoomed out state where minimal visuals are desirable
        /// </summary>
        public bool IsZoomedOut
        {
            get { return (bool)GetValue(IsZoomedOutProperty); }
            set { SetValue(IsZoomedOutProperty, value); }
        }

        public delegate void ZoomedOut();
        public static event ZoomedOut OnZoomedOutChanged;


        public static void ZoomedOutPropertyChanged(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            OnZoomedOutChanged?.Invoke();
        }

        /// <summary>
        /// Gets or sets the tick rate of the timer that controls AutoPanning.
        /// </summary>
        public static double AutoPanningTickRate { get; set; }

        /// <summary>
        /// Zoomed out below half size, the graph's bitmaps scale at low quality, which keeps panning
        /// a large graph smooth; closer in they scale at high quality.
        /// </summary>
        private void ApplyRenderingOptimizations() =>
            RenderOptions.SetBitmapScalingMode(this, this.ViewportZoom < 0.5 ? BitmapScalingMode.LowQuality : BitmapScalingMode.HighQuality);

        /// <summary>
        /// Scale is applied before translation, so the offset is the canvas location multiplied by
        /// zoom. For example, location (100, 50) at zoom 2 translates by (-200, -100).
        /// </summary>
        internal void ApplyTransform()
        {
            // Apply the current viewport location and zoom to the transform group
            this.ScaleTransform.ScaleX = this.ViewportZoom;
            this.ScaleTransform.ScaleY = this.ViewportZoom;

            this.TranslateTransform.X = -this.ViewportLocation.X * this.ViewportZoom;
            this.TranslateTransform.Y = -this.ViewportLocation.Y * this.ViewportZoom;

            // Calulcate the size of the viewport and set it
            this.ViewportSize = new System.Windows.Size(
                this.ActualWidth / this.ViewportZoom,
                this.ActualHeight / this.ViewportZoom
                );

            // Rendering optimizations depend on the zoom, so they run after the zoom is applied.
            this.ApplyRenderingOptimizations();

            // let outside binds know about the change in viewport location and zoom percentage
            this.SetGraphLocationAndZoom();
        }


        /// <summary>
        /// An event fired every time the viewport is updated.
        /// </summary>
        public event RoutedEventHandler ViewportUpdated
        {
            add { AddHandler(ViewportUpdatedEvent, value); }
            remove { RemoveHandler(ViewportUpdatedEvent, value); }
        }

        internal void OnViewportUpdated()
        {
            RaiseEvent(new RoutedEventArgs(ViewportUpdatedEvent, this));
        }

        private void Graph_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // One wheel notch has a delta of 120 and scales zoom by 2^(1/3), about 1.26. Three
            // notches double the zoom, and -120 gives about 0.794.
            double zoomPercent = Math.Pow(2, e.Delta / 3.0 / 120.0);
            this.ZoomAtPosition(zoomPercent, e.GetPosition(this.Viewport));

            e.Handled = true;
            // Every connection is marked as affected so that all of them are redrawn at the new
            // zoom.
            AffectedConnections.Clear();
            AffectedConnections.AddRange(Connections);
            this.Refresh();
        }

        /// <summary>
        /// zooms in/out and focuses on the given position
        /// </summary>
        /// <param name="zoom">The zoom ammount</param>
        /// <param name="location">The location to zoom on</param>
        public void ZoomAtPosition(double zoom, Point location)
        {
            // A step that would go below MinViewportZoom or above MaxViewportZoom is ignored
            // entirely, not clamped.
            if (this.ViewportZoom * zoom < this.MinViewportZoom)
                return;
            if (this.ViewportZoom * zoom > this.MaxViewportZoom)
                return;

            double oldViewportZoom = this.ViewportZoom;
            this.ViewportZoom = this.ViewportZoom * zoom;

            // When the zoom barely changes, the location is left alone.
            if (Math.Abs(oldViewportZoom - this.ViewportZoom) > 0.001)   // If we at the edge of a zoomlevel we should probably not update the position either!!!
            {
                // The effective ratio is recomputed from the stored zoom.
                zoom = this.ViewportZoom / oldViewportZoom;

                Vector difference = location - this.ViewportLocation;

                // These lines move the location so the canvas point under the cursor stays on the
                // same screen pixel. For example, location 0, point 100 and zoom 2 give a delta of
                // 100, and the location moves by 100 / 2 = 50.
                Vector delta = difference * zoom - difference;

                this.ViewportLocation += delta / zoom;
            }

            // Update the transforms
            this.ApplyTransform();
        }

        /// <summary>
        /// Centers the viewport on the given position
        /// </summary>
        public void BringIntoView(Point point)
        {
            // Subtracts half the viewport's canvas size so that the point lands at the center. For
            // example, a size of 800x600 centers point (1000, 1000) with location (600, 700).
            Point newLocation = point - (Vector)this.ViewportSize / 2;

            this.ViewportLocation = newLocation;

            // Update the transforms
            this.ApplyTransform();
        }
    }
}
