/*
 * One-way converter that returns a frozen brush at reduced opacity from a bound SolidColorBrush or
 * Color. The opacity comes from the converter parameter, clamped to 0.2 to 0.9, or defaults to
 * 0.3; any other value leaves the target untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DalsaTec.Gaea.UI.Converters;

public sealed class HalfOpacityBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double opacity;
        // A parameter of 0.05 becomes 0.2 and 1.0 becomes 0.9; null or an unparsable string falls
        // through to 0.3.
        switch (parameter)
        {
            case double d:
                opacity = Math.Clamp(d, 0.2, 0.9);
                break;
            // Parses with the invariant culture, so "0.5" reads the same under any locale.
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var result):
                opacity = Math.Clamp(result, 0.2, 0.9);
                break;
            default:
                opacity = 0.3;
                break;
        }

        if (value is SolidColorBrush brush)
        {
            // Cloning leaves the bound brush unchanged, since it may be frozen or shared, and
            // freezing the copy lets it be shared across threads and skips change tracking.
            var frozen = brush.Clone();
            frozen.Opacity = opacity;
            if (!frozen.IsFrozen)
            {
                frozen.Freeze();
            }

            return frozen;
        }
        else if (value is Color c)
        {
            var cbrush = c.ToBrush();
            cbrush.Opacity = opacity;
            if (!cbrush.IsFrozen)
            {
                cbrush.Freeze();
            }

            return cbrush;
        }
        
        
        
        // Binding.DoNothing keeps the target's current value rather than setting null.
        return Binding.DoNothing;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only.
        return Binding.DoNothing;
    }
}
