/*
 * Turns a SolidColorBrush or Color into a new frozen solid brush whose opacity comes from the
 * converter parameter. Any other input leaves the binding target unchanged, and conversion runs
 * one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls
{
    public sealed class HalfOpacityBrushConverter : IValueConverter
    {
        /// <summary>
        /// A parameter of 1.5 clamps to 1 and "-2" to 0. A non-numeric string or any other
        /// parameter type falls back to 0.33.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Opacity factor (default 0.33). Accept double or string parameter (e.g. "0.3333").
            double opacity = parameter switch
            {
                double d => Math.Clamp(d, 0, 1),
                string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) => Math.Clamp(p, 0, 1),
                _ => 0.33f
            };

            // Return a NEW instance so the original resource brush stays untouched
            if (value is SolidColorBrush scb)
            {
                var clone = scb.CloneCurrentValue();
                clone.Opacity = opacity;
                // A frozen brush is read-only and can be shared across threads.
                if (clone.CanFreeze) clone.Freeze();
                return clone;
            }

            if (value is Color c)
            {
                var result = new SolidColorBrush(c) { Opacity = opacity };
                if (result.CanFreeze) result.Freeze();
                return result;
            }

            // Leaves the target's current value in place instead of clearing it.
            return Binding.DoNothing;
        }

        /// <summary>
        /// Two-way bindings never write back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
