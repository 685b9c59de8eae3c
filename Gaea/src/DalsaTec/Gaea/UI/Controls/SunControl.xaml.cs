/*
 * Places a sun marker on a canvas and converts between its position and an azimuth/elevation pair.
 * Dragging or clicking the marker clamps it inside the canvas, turns its offset from the centre
 * into degrees, recolours the control and raises SunPositionChanged. MoveControls and
 * GetSceneLighting work the other way, placing the marker from given angles. _az and _el hold the
 * current angles and drive every colour update.
 */
#pragma warning disable CS0067
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using C = System.Drawing.Color;
using System.Drawing;
using System.Numerics;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.UI.Controls
{
    public partial class SunControl : UserControl
    {
        public delegate void SunPositionChangedHandler(object sender, float distance, float degrees);

        public float _az;

        public float _el;

        /// <summary>
        /// Half the thumb width once the control has loaded, with 10 used before then; MoveSun uses
        /// it as the clamp margin.
        /// </summary>
        private double MoveFactor;

        //
        // Summary:
        //     Raises the <see cref="E:SunPositionChanged" /> event.
        protected virtual void RaiseSunPositionChanged(float distance, float degrees)
        {
            this.SunPositionChanged?.Invoke(this, distance, degrees);
        }

        public SunControl()
        {
            MoveFactor = 10.0;
            InitializeComponent();
            thumb.DragDelta += Thumb_DragDelta;
            canvas.MouseDown += Thumb_MouseDown;
            Loaded += SunControl_Loaded;
            lighting = new Resolution(32)
            {
                LightEnabled = true,
                LocalIntensity = 0.5f,
                Sheer = 0.5f,
                Shiny = false,
                Strength = 1.5f,
                OuterRange = 0.8f,
                Range = 0.6f
            };
            MenuItem item = new MenuItem
            {
                Header = "Get from Scene"
            };
            item.Click += MnuGet_Click;
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(item);
        }

        private void MnuGet_Click(object sender, RoutedEventArgs e)
        {
            GetSceneLighting();
        }

        public void GetSceneLighting()
        {
            float distance = 0f;
            // Reads the sun's azimuth and elevation from the scene's sky, moves the marker to
            // match, then notifies listeners.
            float degrees = O.ViewportArea.sky.SunAzimuth;
            distance = O.ViewportArea.sky.SunElevation;
            MoveControls(degrees, distance);
            UpdateColors();
            RaiseSunPositionChanged(distance, degrees);
        }

        private void SunControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Thumb size is only known after layout, so the clamp margin is reset here.
            MoveFactor = thumb.ActualWidth * 0.5;
            UpdateColors();
        }

        private void Thumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                return;
            }

            Point pos = e.GetPosition(canvas);
            // Subtracting half the thumb size centres the thumb on the click point.
            double value = pos.X - thumb.Width / 2.0;
            pos = e.GetPosition(canvas);
            MoveSun(value, pos.Y - (thumb.Width / 2.0));
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Drag deltas are added to the thumb's current canvas position.
            MoveSun(Canvas.GetLeft(thumb) + e.HorizontalChange, Canvas.GetTop(thumb) + e.VerticalChange);
            UpdateColors();
        }

        internal void MoveControls(float az, float el)
        {
            PointF pointF = AzEl2XY(az, el);
            // X and Y are mirrored with 1 - value. For example, az 0 and el 0 give (0.5, 0), which
            // puts the thumb centre at the bottom middle of the canvas.
            Canvas.SetLeft(thumb, ((1f - pointF.X) * canvas.ActualWidth) - (thumb.Width / 2.0));
            _az = az;
            Canvas.SetTop(thumb, ((1f - pointF.Y) * canvas.ActualHeight) - (thumb.Height / 2.0));
            _el = el;
            UpdateColors();
        }

        internal void UpdateColors()
        {
            // GetThumbColor must run first, because ThumbColor and AmbientColor are read after it.
            lighting.GetThumbColor(_az, _el);
            thumb.Background = Vec3ToColor(lighting.ThumbColor);
            background.Fill = Vec3ToColor(lighting.ThumbColor);
            ambient.Fill = Vec3ToColor(lighting.AmbientColor);
        }

        private static SolidColorBrush Vec3ToColor(Vector3 v)
        {
            // The values are linear scRGB floats, and alpha is fixed at fully opaque.
            return new(Color.FromScRgb(1f, v.X, v.Y, v.Z));
        }

        private void MoveSun(double h, double v)
        {
            // Clamps the thumb's top-left so that its centre stays within the canvas bounds.
            if (h < (0.0 - MoveFactor))
            {
                h = 0.0 - MoveFactor;
            }

            if (v < (0.0 - MoveFactor))
            {
                v = 0.0 - MoveFactor;
            }

            if (h > (canvas.ActualWidth - MoveFactor))
            {
                h = canvas.ActualWidth - MoveFactor;
            }

            if (v > canvas.ActualHeight - MoveFactor)
            {
                v = canvas.ActualHeight - MoveFactor;
            }

            Canvas.SetLeft(thumb, h);
            Canvas.SetTop(thumb, v);
            float num = 0f;
            float num2 = 0f;
            // The angles are measured from the thumb centre to the canvas centre.
            Point origin = new(Canvas.GetLeft(thumb) + (thumb.ActualWidth / 2.0), Canvas.GetTop(thumb) + (thumb.ActualWidth / 2.0));
            Point target = new(canvas.ActualWidth / 2.0, canvas.ActualHeight / 2.0);
            num = GetDistance(origin, target);
            num2 = GetAngleDegree(origin, target);
            _az = num2;
            _el = num;
            UpdateColors();
            RaiseSunPositionChanged(num, num2);
        }

        private static float GetAngleDegree(Point origin, Point target)
        {
            // Adding 270 keeps the sum in [90, 450], so the result after % lies in [0, 360). A
            // thumb to the right of centre gives 270, and one directly above gives 180.
            return (270.0f + (MathF.Atan2((float)(origin.Y - target.Y), (float)(origin.X - target.X)) * 180.0f / MathF.PI)) % 360.0f;
        }

        private static float GetDistance(Point p1, Point p2)
        {
            System.Windows.Vector vector = p2 - p1;
            // Elevation falls 1.8 degrees per pixel from the centre and is clamped at 0. A
            // distance of 0 gives 90, 25 gives 45, and 50 or more gives 0.
            return Math.Max(0f, (float)((0.5 - (vector.Length * 0.01)) * 2.0 * 90.0));
        }

        public static PointF AzEl2XY(float azimuth, float elevation)
        {
            float num = 0f;
            float num2 = 270.0f + azimuth;
            // Converts degrees to radians.
            num2 *= 0.017453293f;
            // The radius from the centre in normalised units: elevation 90 gives 0, at the centre,
            // and elevation 0 gives 0.5, at the edge.
            num = 0.5f - (0.5f * elevation / 90.0f);
            float x = 0.5f + (num * (float)Math.Cos(num2));
            float y = 0.5f + (num * (float)Math.Sin(num2));
            return new(x, y);
        }

        public event SunPositionChangedHandler SunPositionChanged;
    }
}
