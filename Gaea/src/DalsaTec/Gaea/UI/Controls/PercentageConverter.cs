/*
 * Scales a bound double by a factor passed as a string parameter; conversion back is not
 * supported.
 */
#region

using System;
using System.Globalization;
using System.Windows.Data;

#endregion

namespace DalsaTec.Gaea.UI.Controls
{
    public class PercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value of 200 with the parameter "0.5" gives 100.
            var perc = double.Parse((string)parameter);
            return (double)value * perc;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
