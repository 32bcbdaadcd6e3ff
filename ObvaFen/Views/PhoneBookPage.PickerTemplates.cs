/*
 * Builds two cell templates for PhoneBookPage, each a factory that makes a fresh ViewCell and
 * binds its views to the bound item's properties by name. One shows a single "Value" text; the
 * other puts an image, a name and a code side by side in one row.
 */
using Xamarin.Forms;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
        private DataTemplate GetValueTemplate()
        {
            // The lambda runs once per cell created, so each row gets its own Label rather than
            // sharing one instance.
            return new DataTemplate(() =>
            {
                var valueLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Start,
                    Margin = new Thickness(10, 5, 10, 5),
                    FontSize = 18,
                    TextColor = Color.Black
                };
                valueLabel.SetBinding(Label.TextProperty, "Value");

                return new ViewCell
                {
                    View = valueLabel
                };
            });
        }

        private DataTemplate GetCountryTemplate()
        {
            return new DataTemplate(() =>
            {
                var cell = new ViewCell();

                StackLayout layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(10)
                };

                Image image = new Image();
                // Bound by path, so the item needs an ImagePath property; the 30 by 15 request
                // gives a 2:1 box.
                image.SetBinding(Image.SourceProperty, "ImagePath");
                image.WidthRequest = 30;
                image.HeightRequest = 15;
                layout.Children.Add(image);

                var nameLabel = new Label()
                {
                    FontSize = 15,
                    TextColor = Color.Black,
                    LineBreakMode = LineBreakMode.WordWrap,
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");
                layout.Children.Add(nameLabel);

                var phoneLabel = new Label()
                {
                    FontSize = 15,
                    TextColor = Color.Black,
                    LineBreakMode = LineBreakMode.NoWrap,
                };
                // The nested path reads StringCode from the item's CountryCode object. NoWrap
                // keeps this code on one line while the name may wrap.
                phoneLabel.SetBinding(Label.TextProperty, "CountryCode.StringCode");
                layout.Children.Add(phoneLabel);

                cell.View = layout;
                return cell;
            });
        }
    }
}
