/*
 * A binding converter that negates a bool in both directions.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ObvaFen.Services
{
    /// <summary>
    /// Inverts a bool both ways.
    /// </summary>
    public class BooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a bool true, including null or a non-bool value, converts to
            // true; true converts to false.
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}
