/*
 * Maps a draggable thumb on a canvas to a sun direction: the angle of the thumb's center around
 * the canvas center gives the azimuth, and its distance gives the elevation. Clicks and drags go
 * through SetThumbPos, which clamps the thumb, stores _az and _el, recolors the thumb, cross and
 * border from an IShader's sun and ambient colors, and raises SunPositionChanged. UpdatePos works
 * the other way, placing the thumb for given angles without raising the event. The context menu
 * reloads the renderer's saved SunEl and SunAz through GetSceneLighting.
 */
using Gaea.Engine.Core;
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IShader = Gaea.UI.EfectosAgua.IShader;

namespace Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for SunControl.xaml
    /// </summary>
    public partial class SunControl : UserControl
    {
        /// <summary>
        /// Current azimuth and elevation in degrees, written by UpdatePos and SetThumbPos and read
        /// by UpdateRender.
        /// </summary>
        public double _az;
        public double _el;
        private IShader ShaderState;
        /// <summary>
        /// How far the thumb may overhang each canvas edge; 0.01 until load, then a fraction of the
        /// thumb width.
        /// </summary>
        private double _size;
        public SunControl()
        {
            _size = 0.01;
            this.InitializeComponent();
            Thumb.DragDelta += Thumb_DragDelta;
            ACanvas.MouseDown += Thumb_MouseDown;
            this.Loaded += SunControl_Loaded;
            // UpdateRender replaces this initial sun of 315 and 45 with _az and _el on every call.
            ShaderState = new IShader("SunControl") { ReSculpt = true, UseLight = false, SunAz = 315, SunEl = 45, Ambient = 0.097f, Diffuse = 0.903f, Gloss = 1, Specular = 1 };
            MenuItem item = new MenuItem()
            {
                Header = Gaea.Core.Only.Shader_ResetView
            };
            item.Click += MnuGet_Click;
            this.ContextMenu = new ContextMenu()
            {
                Items = { item }
            };
        }
        
        private void MnuGet_Click(object sender, RoutedEventArgs e)
        {
            this.GetSceneLighting();
        }
        public void GetSceneLighting()
        {
            /// <summary>
            /// Obtiene la inicialización de la iluminación para todos los mapas
            /// </summary>
            float sunEl= MapsCalcs.GetSaveValue(TabsHelper.GetRenderer(), "SunEl"),  sunAz = MapsCalcs.GetSaveValue(TabsHelper.GetRenderer(), "SunAz");
            // Listeners get the saved values directly; the thumb is then moved to match.
            this.RaiseSunPositionChanged(sunEl, sunAz);
            this.UpdatePos(sunAz, sunEl);
            this.UpdateRender();
        }
        private void SunControl_Loaded(object sender, RoutedEventArgs e)
        {
            // For example, a 27-wide thumb gives 27 / 6.75 = 4.
            _size = Thumb.ActualWidth * (1.0 / 6.75);
            this.UpdateRender();
        }

        #region thumb
        private void Thumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A right-button press is left to the context menu and does not move the thumb.
            if (e.RightButton == MouseButtonState.Pressed)
                return;
            var p1 = e.GetPosition(this.ACanvas);
            // Half the thumb's Width is subtracted from both coordinates so the thumb centers on
            // the clicked point.
            var X =  p1.X - ( this.Thumb.Width / 2 );
            var p2 = e.GetPosition(this.ACanvas);
            var Y = p2.Y - (this.Thumb.Width / 2);
            this.SetThumbPos(X, Y);
        }
        private void Thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            this.SetThumbPos(Canvas.GetLeft(this.Thumb) + e.HorizontalChange, Canvas.GetTop(this.Thumb) + e.VerticalChange);
            this.UpdateRender();
        }
        #endregion
        #region Public Postioning tools
        /// <summary>
        /// Actualización de la posición del marcador para el Az y El proporcionados
        /// </summary>
        internal void UpdatePos(double Az, double El)
        {
            var pos = SphereMath.GetCartesian(Az, El);
            _az = Az;
            _el = El;
            // The thumb center lands at (0.5 - x, 0.5 - y) of the canvas size, for the x and y
            // returned by SphereMath.GetCartesian.
            Canvas.SetLeft(this.Thumb, (0.5f - pos.X) * this.ACanvas.ActualWidth - this.Thumb.Width / 2);
            Canvas.SetTop(this.Thumb, (0.5f - pos.Y) * this.ACanvas.ActualHeight - this.Thumb.Height / 2);
            this.UpdateRender();
        }
        /// <summary>
        /// Actualizar los cabios en la representación visual del marcador
        /// </summary>
        internal void UpdateRender()
        {
            // The shader must hold the current angles before GetSun and GetAmbient are read for
            // the brushes.
            ShaderState.SetSun((float)_az, (float)_el);

            this.Thumb.Background = new SolidColorBrush(SphereMath.GetColor(ShaderState.GetSun()));
            this.ActualCross.Fill = new SolidColorBrush(SphereMath.GetColor(ShaderState.GetAmbient()));
            this.Border.Stroke = new SolidColorBrush(SphereMath.GetColor(ShaderState.GetSun()));            
        }
        /// <summary>
        /// Actualización de la posición real del marcador.
        /// </summary>
        private void SetThumbPos(double X, double Y)
        {
            //Offset to prevent getting stuck.	
            double TempOffset = _size;

            // With a 200-wide canvas, a 27-wide thumb and _size 4, X is held between -4 and 177.
            if (X < -TempOffset) X = -TempOffset;
            if (Y < -TempOffset) Y = -TempOffset;
            if (X > this.ACanvas.ActualWidth - this.Thumb.ActualWidth + TempOffset) X = this.ACanvas.ActualWidth - this.Thumb.ActualWidth + TempOffset;
            if (Y > this.ACanvas.ActualHeight - this.Thumb.ActualHeight + TempOffset) Y = this.ACanvas.ActualHeight - this.Thumb.ActualHeight + TempOffset;

            Canvas.SetLeft(this.Thumb, X);
            Canvas.SetTop(this.Thumb, Y);

            var MyPoint = new Point(Canvas.GetLeft(this.Thumb) + this.Thumb.ActualWidth / 2, Canvas.GetTop(this.Thumb) + this.Thumb.ActualWidth / 2);
            var Center = new Point(this.ACanvas.ActualWidth / 2, this.ACanvas.ActualHeight / 2);

            //compute elevation based on distance from center
            var el = ComputeElevation(MyPoint, Center);
            var az = ComputeAzimuth(MyPoint, Center);

            //set az and el
            _az = az;
            _el = el;

            this.UpdateRender();

            // Elevation goes first, then azimuth, matching the handler's parameter order.
            this.RaiseSunPositionChanged(_el, _az);


        }
        #endregion
        private static double ComputeAzimuth(Point thumbCenter, Point myCenter)
        {
            // Screen Y grows downward, so a thumb right of center gives 0, below gives 90, left
            // gives 180 and above gives -90; % 360 keeps the sign, so results stay within -180 to
            // 180.
            double azimuth = (0 + System.Math.Atan2(thumbCenter.Y - myCenter.Y, thumbCenter.X - myCenter.X) * 180 / System.Math.PI) % 360;
            return azimuth;
        }
        private static double ComputeElevation(Point thumbCenter, Point myCenter)
        {
            double offset = 0.01;
            double maxDistance = 0.45f;
            var p = myCenter - thumbCenter;
            // Distance is a percentage of the canvas width, so elevation reaches the 0.01 * 90 = 0.9
            // degree floor at the canvas edge (50%).
            var distance = p.Length / (myCenter.X * 2.0) * 100.0;
            // Elevation falls linearly from 0.45 * 90 = 40.5 degrees at the center; at 25%
            // distance it is (0.45 - 0.225) * 90 = 20.25.
            return System.Math.Max(offset, maxDistance - distance * (2.0 * maxDistance / 100.0)) * 90.0;
        }
        private static Vector2 GetCartesian(double a, double d)
        {
            var r = 0.5 + a;
            r *= System.Math.PI / 180.0;
            d = 90.0 - d * (30.0 / 90.0);
            var x = 0.5 + d * System.Math.Cos(r);
            var y = 0.5 + d * System.Math.Sin(r);
            return new Vector2((float)x, (float)y);
        }

        #region IShader Events
        /// <summary>
        /// The distance parameter receives the elevation and degrees the azimuth, both in degrees.
        /// </summary>
        public delegate void SunPositionChangedHandler(object sender, double distance, double degrees);
        public event SunPositionChangedHandler SunPositionChanged;
        /// <summary>
        /// Called after each thumb move and by GetSceneLighting, but not by UpdatePos.
        /// </summary>
        protected virtual void RaiseSunPositionChanged(double distance, double degrees)
        {
            if (this.SunPositionChanged != null)
                this.SunPositionChanged(this, distance, degrees);
        }
        #endregion
    }
}
