/*
 * One-way converter that shows an enum value as title-cased words through Humanizer; converting
 * back always yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Humanizer;

namespace DalsaTec.Gaea.UI.Converters;

public class EnumToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-enum value makes the as-cast null, so the ToString call throws.
        return (value as Enum).ToString().Humanize(Humanizer.LetterCasing.Title);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return null;
    }
}
