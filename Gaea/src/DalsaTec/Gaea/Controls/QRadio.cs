/*
 * A RadioButton that raises a single CheckChanged event whenever it is checked or unchecked, and
 * exposes icon content, size, brush and display mode as dependency properties for its template to
 * bind.
 */
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
    public class QRadio : System.Windows.Controls.RadioButton
    {
        public delegate void CheckChangedHandler(object sender);

        /// <summary>
        /// Passes only the sender, so handlers read IsChecked themselves to learn the new state.
        /// </summary>
        public event CheckChangedHandler CheckChanged;
        protected virtual void RaiseCheckChanged() => CheckChanged?.Invoke(this);
        /// <summary>
        /// The base call runs first, so IsChecked is already updated and the routed Unchecked event
        /// has been raised before CheckChanged fires.
        /// </summary>
        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            RaiseCheckChanged();
        }
        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            RaiseCheckChanged();
        }
        /// <summary>
        /// Defaults to IconAndText.
        /// </summary>
        public static readonly DependencyProperty IconDisplayProperty =
                       DependencyProperty.Register("IconDisplay", typeof(IconStyle), typeof(QRadio), new PropertyMetadata(IconStyle.IconAndText));
        public IconStyle IconDisplay
        {
            get => (IconStyle)GetValue(IconDisplayProperty);
            set => SetValue(IconDisplayProperty, value);
        }

        /// <summary>
        /// The default is written as 16.0 because a registered default must match the property
        /// type, and an int literal would fail registration.
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty =
                      DependencyProperty.Register("IconSize", typeof(System.Double), typeof(QRadio), new PropertyMetadata(16.0));
        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }
        public static readonly DependencyProperty IconProperty =
                 DependencyProperty.Register("Icon", typeof(string), typeof(QRadio), new PropertyMetadata(null));
        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
        public static readonly DependencyProperty IconBrushProperty =
                              DependencyProperty.Register("IconBrush", typeof(System.Windows.Media.Brush), typeof(QRadio), new PropertyMetadata(null));
        public System.Windows.Media.Brush IconBrush
        {
            get => (System.Windows.Media.Brush)GetValue(IconBrushProperty);
            set => SetValue(IconBrushProperty, value);
        }
    }
}
