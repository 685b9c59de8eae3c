/*
 * Formats a boxed float as thousands with one decimal and a "k" suffix; any other input gives
 * null, and converting back yields zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalsaTec.Gaea.UI.Converters;

public class MillisecondsToShortStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is float)
        {
            float floatValue = (float)value;
            // Divides by 1000 and appends "k": 7200 shows as "7.2k".
            float result = floatValue / 1000;
            // The 0.0 format rounds to one decimal, so 999 shows as "1.0k".
            return $"{result:0.0}k";
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return 0;
    }
}
