/*
 * Converter between a float millisecond count and a humanized duration string, and from a TimeSpan
 * back to float milliseconds.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Humanizer;

namespace DalsaTec.Gaea.UI.Converters;

public class MillisecondsToTimeSpanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed float is handled; a double or int returns null.
        if (value is float)
        {
            float floatValue = (float)value;
            TimeSpan timeSpan = TimeSpan.FromMilliseconds(floatValue);

            // Precision 1 keeps only the largest nonzero unit, within milliseconds to minutes, so
            // 90000 ms reads as one minute, in digits.
            return timeSpan.Humanize(precision: 1, culture: null,
                minUnit: Humanizer.TimeUnit.Millisecond, maxUnit: Humanizer.TimeUnit.Minute,
                toWords: false);
        }
        
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The string made by Convert is not a TimeSpan, so sending it back returns null.
        if (value is TimeSpan)
        {
            TimeSpan timeSpan = (TimeSpan)value;
            return (float)timeSpan.TotalMilliseconds;
        }
        return null;
    }
}
