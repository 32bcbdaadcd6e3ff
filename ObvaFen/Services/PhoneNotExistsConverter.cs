using System;
using System.Globalization;
using Xamarin.Forms;

namespace ObvaFen.Services
{
    /// <summary>
    /// XAML key PhoneNotExistsConvert. Turns a row's phone into the visibility of its call button:
    /// a row whose phone does not exist (null or blank) shows no button, since there is nothing to
    /// call.
    /// </summary>
    public class PhoneNotExistsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !string.IsNullOrWhiteSpace(value?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
