/*
 * Shows a text readout for a MeasureSurface and lets the user switch its mode. Setting Target
 * moves the MeasurementChanged subscription from the old surface to the new one and syncs the two
 * mode toggles. After that, any measurement change, load, mode toggle or metric toggle runs
 * UpdateStatus. UpdateStatus reads the target's points and sampled heights and writes either a
 * one-point height readout or a two-point distance readout. The metric toggle switches between
 * normalized values and metres scaled by ProjectSession.Terrain, and the close button only raises
 * CloseControl with the hud as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Controls.Measurement
{
    /// <summary>
    /// Interaction logic for MeasureHud.xaml
    /// </summary>
    public partial class MeasureHud : UserControl
    {
        MeasureSurface                      _target;
        public delegate void CloseControlHandler(object sender);

        public MeasureHud()
        {
            InitializeComponent();
            Loaded    += MeasureHud_Loaded;
        }

        public MeasureSurface Target
        {
            get => _target;
            set
            {
                // Returning on the same surface avoids unsubscribing and resubscribing, which
                // would otherwise re-sync the toggles for no change.
                if (_target == value)
                    return;

                // The handler is detached from the previous surface so it no longer rewrites this
                // readout.
                if (_target != null)
                    _target.MeasurementChanged -= Target_MeasurementChanged;

                _target = value;

                if (_target != null)
                {
                    _target.MeasurementChanged += Target_MeasurementChanged;
                    tglHeight.IsChecked = _target.Mode == MeasureMode.Height;
                    tglMeasure.IsChecked = _target.Mode == MeasureMode.Measure;
                }

                UpdateStatus();
            }
        }

        public bool Metric
        {
            // An indeterminate or unset toggle counts as not metric.
            get => tglMetric.IsChecked ?? false;
            set
            {
                tglMetric.IsChecked = value;
                UpdateStatus();
            }
        }

        void MeasureHud_Loaded(object sender, RoutedEventArgs e) => UpdateStatus();

        void Target_MeasurementChanged(object sender, EventArgs e) => UpdateStatus();

        void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // Ignores Checked events raised before load or with no surface, so initial toggle
            // state never writes a mode back to a target.
            if (!IsLoaded || Target == null)
                return;

            // Only tglMeasure is consulted: checked means Measure, anything else means Height.
            Target.Mode = tglMeasure.IsChecked == true ? MeasureMode.Measure : MeasureMode.Height;
            UpdateStatus();
        }

        void TglMetric_Click(object sender, RoutedEventArgs e) => UpdateStatus();

        void UpdateStatus()
        {
            // status can still be null if this runs before InitializeComponent has created the
            // named text block.
            if (status == null) return;

            if (Target == null)
            {
                status.Text = string.Empty;
                return;
            }

            // With no reference map the previous text is left as it is rather than cleared.
            if (Target.Reference is null)
                return;

            var p1 = Target.Point1;
            var fr1 = Target.Height1;

            if (Target.Mode == MeasureMode.Height)
                UpdateHeight(p1, fr1);
            else
            {
                var p2 = Target.Point2;
                var fr2 = Target.Height2;

                UpdateDistance(p1, p2, fr1, fr2);
            }
        }

        void UpdateHeight(Engine.Fx.Float2 p, float normalizedHeight)
        {
            // Both X and Y are scaled by the terrain width, and the height by the terrain height.
            // For example, with width 4000 and height 2000, p.X 0.25 gives "1,000.0" m and a
            // normalized height of 0.5 gives "1,000.0" m.
            if (Metric)
            {
                var w = (float)ProjectSession.Terrain.Width;
                var h = normalizedHeight * ProjectSession.Terrain.Height;

                status.Text =   $"X  {p.X * w:###,###,##0.0} m\n" +
                                $"Y  {p.Y * w:###,###,##0.0} m\n" +
                                $"H  {h:###,###,##0.0} m";
            }
            else
            {
                status.Text =   $"X  {p.X:0.000}\n" +
                                $"Y  {p.Y:0.000}\n" +
                                $"H  {normalizedHeight:0.000}";
            }
        }

        /// <summary>
        /// Works from the two normalized points and their normalized heights. The 2D length ignores
        /// height, while the 3D length adds the height difference as a third axis.
        /// </summary>
        void UpdateDistance(Engine.Fx.Float2 p1, Engine.Fx.Float2 p2, float fr1, float fr2)
        {
            var dx = p2.X - p1.X;
            var dy = p2.Y - p1.Y;
            var l = Math.Sqrt(dx * dx + dy * dy);


            // Example with width 4000: points 0.1 apart in X and level in Y give wl 400 m. With
            // heights 500 m and 800 m, dh is 300, so wlh is 500 m and ΔH is 300 m.
            if (Metric)
            {
                var w = (float)ProjectSession.Terrain.Width;
                var h1 = fr1 * ProjectSession.Terrain.Height;
                var h2 = fr2 * ProjectSession.Terrain.Height;

                var wdx = dx * w;
                var wdy = dy * w;
                var dh = h2 - h1;

                var wl = Math.Sqrt(wdx * wdx + wdy * wdy);
                var wlh = Math.Sqrt(wdx * wdx + wdy * wdy + dh * dh);

                status.Text = $"A   {p1.X * w:###,###,##0.0}, {p1.Y * w:###,###,##0.0}, {h1:###,###,##0.0} m\n" +
                              $"B   {p2.X * w:###,###,##0.0}, {p2.Y * w:###,###,##0.0}, {h2:###,###,##0.0} m\n\n" +
                              $"2D  {wl:###,###,##0.00} m\n" +
                              $"3D  {wlh:###,###,##0.00} m\n" +
                              $"ΔH  {(Math.Abs(h2 - h1)):###,###,##0.00} m";
            }
            else
            {
                // In normalized mode the height difference is mixed directly with the 0 to 1 plane
                // distances, with no scaling.
                var dh  = fr2 - fr1;
                var lh  = Math.Sqrt(dx * dx + dy * dy + dh * dh);

                status.Text = $"A   {p1.X:0.000}, {p1.Y:0.000}, {fr1:0.000}\n" +
                              $"B   {p2.X:0.000}, {p2.Y:0.000}, {fr2:0.000}\n\n" +
                              $"2D  {l:0.000}\n" +
                              $"3D  {lh:0.000}\n" +
                              $"ΔH  {Math.Abs(fr2 - fr1):0.000}";
            }
        }
        

        //
        // Events
        //

        public event CloseControlHandler CloseControl;

        protected virtual void RaiseCloseControl() => CloseControl?.Invoke(this);

        //
        // Event handlers
        //

        void Close_Click(object sender, RoutedEventArgs e) => RaiseCloseControl();
    }
}
