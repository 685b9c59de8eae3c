/*
 * Maps a hue angle in degrees to a solid brush for WPF bindings by walking the colour wheel in six
 * equal segments, each holding one channel at 255, one at 0 and ramping the third. Any conversion
 * error is logged with Serilog and rethrown, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Serilog;

namespace Gaea.UI.Controls.ColorSlim
{
    /// <inheritdoc />
    /// <summary>
    /// A converter that converts 0 to 360 to a HUE color based brush
    /// </summary>
    public class HueConverter : IValueConverter
    {
        #region Public Methods and Operators

        /// <inheritdoc />
        /// <summary>
        /// Called to convert the values.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="targetType">
        /// The target type.
        /// </param>
        /// <param name="parameter">
        /// The parameter.
        /// </param>
        /// <param name="culture">
        /// The culture.
        /// </param>
        /// <returns>
        /// The <see cref="object"/>.
        /// </returns>
        /// <exception cref="Exception">Exception</exception>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Declared outside the try so the catch can log however far the computation got.
            double range = 0;
            byte r = 0, g = 0, b = 0;
            try
            {
                // The boxed value must be a double, since unboxing any other type throws before a
                // colour is built. Degrees become a percentage, so 360 maps to 100 and each sixth
                // of the wheel spans about 16.6667.
                range = ((double)value / 360) * 100;
                if (range <= 16.6667)
                {
                    r = 255;
                    g = (byte)((range / 16.6667) * 255);
                    b = 0;
                }
                else if (range <= 33.3333)
                {
                    // Example: 90 degrees gives range 25, so r = (33.3333 - 25) / 16.6667 * 255 ≈
                    // 127.5, truncated to 127, giving rgb 127, 255, 0.
                    r = (byte)(((33.3333 - range) / 16.6667) * 255);
                    g = 255;
                    b = 0;
                }

                else if (range <= 50.0000)
                {
                    r = 0;
                    g = 255;
                    b = (byte)(((range - 33.3333) / 16.6667) * 255);
                }

                else if (range <= 66.6667)
                {
                    r = 0;
                    g = (byte)(((66.6667 - range) / 16.6667) * 255);
                    b = 255;
                }

                else if (range <= 83.3333)
                {
                    r = (byte)(((range - 66.6667) / 16.6667) * 255);
                    g = 0;
                    b = 255;
                }
                else
                {
                    r = 255;
                    g = 0;
                    // Blue falls from 255 towards 0 as the range nears 100, closing the wheel back
                    // at pure red.
                    b = (byte)(((100.0 - range) / 16.6667) * 255);
                }
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }
            catch (Exception ex)
            {
                // Logs the input and the partial state, then rethrows so the caller still receives
                // the original exception.
                Log.Error(ex, "{Converter}.Convert({Value}, {TargetType}, {Parameter}, {Culture}): range {Range}, rgb {R} {G} {B}", this, value, targetType, parameter, culture, range, r, g, b);
                throw;
            }

        }

        /// <inheritdoc />
        /// <exception cref="Exception">Exception</exception>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Every call reaches this throw, so the catch logs each call and rethrows the
                // NotImplementedException.
                throw new NotImplementedException();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{Converter}.ConvertBack({Value}, {TargetType}, {Parameter}, {Culture})", this, value, targetType, parameter, culture);
                throw;
            }
        }

        #endregion
    }
}
