/*
 * Wraps an embedded color picker bound to a PColor DataContext. The context's color is copied into
 * the picker once on load, and edits are written back after a pause: each picker change restarts a
 * 200 ms one-shot timer, whose handler sets PColor.Color and raises ColorChanged on the UI thread.
 * Context-menu Paste and Reset work by writing R, G and B into the picker's text boxes.
 */
using Gaea.Engine.Core;
using Gaea.Engine.Core.Parameters;
using Gaea.UI.Controls.ColorSlim;
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;

namespace Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for SlimPicker.xaml
    /// </summary>
    public partial class SlimPicker : UserControl
    {
        /// <summary>
        /// Guards SlimPicker_Loaded, because WPF can raise Loaded more than once and the handlers
        /// attached there must be added only once.
        /// </summary>
        private bool _isLoaded;

        private Timer _colorChangeTimer;

        private string _propertyName;
        public string PropertyName { get => _propertyName; set => _propertyName = value; }

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
            "Color",
            typeof(Color),
            typeof(SlimPicker),
            new PropertyMetadata(Color.FromArgb(0, 0, 0, 0)));
        public SlimPicker()
        {
            _colorChangeTimer = new Timer(200) { AutoReset = false };
            _propertyName = "Color";
            InitializeComponent();
            // Shows "Color" until load, when it becomes the PColor's Name or an empty string.
            TxtTitle.Text = this.PropertyName;
            this.Loaded += SlimPicker_Loaded;
            BtnPlus.Click += Plus_Click;
            BtnMinus.Click += Minus_Click;
        }

        /// <summary>
        /// Grows the picker by 1.65 over 500 ms, starting from its ActualHeight when the queued
        /// action runs.
        /// </summary>
        private void Plus_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                picker.BeginAnimation(HeightProperty, new DoubleAnimation(picker.ActualHeight, picker.ActualHeight + 1.65, new Duration(new TimeSpan(0, 0, 0, 0, 500))));
            }));
        }

        private void Minus_Click(object sender, RoutedEventArgs e)
        {
            // Shrinks by 1.65 but not below 1.65: at height 3.0 the target is 1.65, and at 1.65 or
            // less the click returns without animating.
            double top = Math.Max(picker.ActualHeight - 1.65, 1.65);
            if (picker.ActualHeight <= top)
            {
                return;
            }

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                picker.BeginAnimation(HeightProperty, new DoubleAnimation(picker.ActualHeight, top, new Duration(new TimeSpan(0, 0, 0, 0, 500))));
            }));
        }

        private void SlimPicker_Loaded(object sender, RoutedEventArgs e)
        {
            if (this._isLoaded)
            {
                return;
            }

            var color = this.DataContext is PColor pColor ? pColor.Color : Color.FromArgb(0, 0, 0, 0);
            this.picker.Background = new SolidColorBrush(color);
            this.picker.SelectedColor = color;
            TxtTitle.Text = this.DataContext is PColor pColor1 ? pColor1.Name : "";
            // Subscribed only after the initial SelectedColor is set, so a change raised by that
            // assignment does not reach SelectColor.
            this._colorChangeTimer.Elapsed += Timer_Elapsed;
            this.picker.ColorChanged += SelectColor;
            this._isLoaded = true;

            //ContextMenu events
            MiCopy.Click += MiCopy_Click;
            MiPaste.Click += MiPaste_Click;
            MiReset.Click += MiReset_Click;

        }

        /// <summary>
        /// Only R, G and B of the default color are written; alpha is not.
        /// </summary>
        private void MiReset_Click(object sender, RoutedEventArgs e)
        {
            var color = this.DataContext is PColor pColor ? pColor.DefaultColor : Color.FromArgb(0, 0, 0, 0);
            this.picker.txtR.Text = color.R.ToString();
            this.picker.txtG.Text = color.G.ToString();
            this.picker.txtB.Text = color.B.ToString();
        }

        private void MiPaste_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A string such as "#FF8000" gives R 255, G 128, B 0; text that does not parse
                // throws, and the empty catch leaves the picker untouched.
                var color = ((Color)ColorConverter.ConvertFromString(Clipboard.GetText()));
                this.picker.txtR.Text = color.R.ToString();
                this.picker.txtG.Text = color.G.ToString();
                this.picker.txtB.Text = color.B.ToString();
            }
            catch (Exception)
            {
            }
        }

        private void MiCopy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(this.picker.TxtResult.Text);
        }

        public event ColorPicker.ColorChangedHandler ColorChanged;
        protected virtual void RaiseColorChanged()
        {
            this.ColorChanged?.Invoke(this);
        }


        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so reading the picker and updating PColor are
            // queued to the Dispatcher.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                var pColor = (this.DataContext as PColor);
                if (pColor == null)
                    return;
                pColor.Color = this.picker.GetRGB;
                this.RaiseColorChanged();
            }));

        }

        private void SelectColor(object C)
        {
            // Stop then Start restarts the countdown, so the write-back happens 200 ms after the
            // last change only.
            this._colorChangeTimer.Stop();
            this._colorChangeTimer.Start();
        }

        public delegate void ColorChangedHandler(object sender);
    }
}
