/*
 * Binding converter that treats a string value as a key into the application's resources and
 * returns the matching resource, or null when the value is not a string or the key is absent.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalsaTec.Gaea.UI.Utilities;

public class StringToResourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string text)
        {
            object result = null;
            if (Application.Current.Resources.Contains(text))
            {
                result = Application.Current.Resources[text];
            }

            return result;
        }

        return null;
    }

    /// <summary>
    /// Conversion only works one way, so bindings that use it must not write back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
