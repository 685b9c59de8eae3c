/*
 * A ToggleButton that raises a single CheckChanged event on every state change (checked, unchecked
 * or indeterminate) and exposes icon content, size, brush and display mode as dependency
 * properties for its template.
 */
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
    public class QToggle : System.Windows.Controls.Primitives.ToggleButton
    {
        public delegate void CheckChangedHandler(object sender);

        /// <summary>
        /// Passes only the sender. Handlers read IsChecked, which can be true, false or null.
        /// </summary>
        public event CheckChangedHandler CheckChanged;
        protected virtual void RaiseCheckChanged() => CheckChanged?.Invoke(this);
        /// <summary>
        /// The base call runs first, so IsChecked already holds the new state when CheckChanged
        /// fires.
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
        /// The third state also raises CheckChanged, with IsChecked then null.
        /// </summary>
        protected override void OnIndeterminate(RoutedEventArgs e)
        {
            base.OnIndeterminate(e);
            RaiseCheckChanged();
        }
        /// <summary>
        /// Defaults to IconAndText.
        /// </summary>
        public static readonly DependencyProperty IconDisplayProperty =
                       DependencyProperty.Register("IconDisplay", typeof(IconStyle), typeof(QToggle), new PropertyMetadata(IconStyle.IconAndText));
        public IconStyle IconDisplay
        {
            get => (IconStyle)GetValue(IconDisplayProperty);
            set => SetValue(IconDisplayProperty, value);
        }

        /// <summary>
        /// The default is written as 16.0 because a registered default must match the double
        /// property type.
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty =
                      DependencyProperty.Register("IconSize", typeof(System.Double), typeof(QToggle), new PropertyMetadata(16.0));
        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }
        public static readonly DependencyProperty IconProperty =
                 DependencyProperty.Register("Icon", typeof(string), typeof(QToggle), new PropertyMetadata(null));
        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
        public static readonly DependencyProperty IconBrushProperty =
                              DependencyProperty.Register("IconBrush", typeof(System.Windows.Media.Brush), typeof(QToggle), new PropertyMetadata(null));
        public System.Windows.Media.Brush IconBrush
        {
            get => (System.Windows.Media.Brush)GetValue(IconBrushProperty);
            set => SetValue(IconBrushProperty, value);
        }
    }
}
