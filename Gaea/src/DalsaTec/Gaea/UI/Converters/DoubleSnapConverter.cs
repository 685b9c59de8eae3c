/*
 * One-way converter that snaps a bound double to the nearest multiple of 0.05, with 0.05 as the
 * floor.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalsaTec.Gaea.UI.Converters;

public class DoubleSnapConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The value must be a boxed double or the cast throws; 0.12 gives 2.4, rounds to 2, yields
        // 0.1, while 0.01 rounds to 0 and is lifted to 0.05.
        var snap = Math.Max(Math.Round((double)value / 0.05) * 0.05, 0.05);
        // Rounding to five places trims float noise such as 0.30000000000000004 left by the
        // multiply.
        return Math.Round(snap, 5, MidpointRounding.AwayFromZero);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}
