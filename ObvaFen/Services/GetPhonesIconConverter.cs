using System;
using System.Globalization;
using Xamarin.Forms;

namespace ObvaFen.Services
{
    /// <summary>
    /// XAML key GetPhonesIcon. Gives the icon of a row's call button: the call icon for a row with
    /// a phone, none for a row without one.
    /// </summary>
    public class GetPhonesIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(value?.ToString()))
            {
                return null;
            }

            return ImageSource.FromFile("call_bttn.svg");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
