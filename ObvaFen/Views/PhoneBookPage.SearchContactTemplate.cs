/*
 * Builds in code the list cell for one phone book search result, as a relative layout that
 * positions its pieces by constraints. A top separator line, a row with the flag, a bordered
 * phone-type badge and the bold number, and an availability line below it sit on the left; a
 * drop-down indicator and a round call button with an icon on top sit on the right. Nearly every
 * binding resolves against the row item the cell receives. The exceptions are the separator, bound
 * to the layout, and the call command, taken from the element named "PhoneBook".
 */
using ObvaFen.CustomRenders;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
        /// <summary>
        /// Builds the cell for one search result, bound to the row item's Flag, PhoneTypeString,
        /// FormattedNumber, AvailableText, IsCalculated, IsExpandable, Rotate and IsDeleted.
        /// </summary>
        private object LoadSearchContactTemplate()
        {
            // The ViewCell is returned as object, with the whole row layout as its View.
            var cell = new ViewCell();

            var searchContactsView = new RelativeLayout
            {
                StyleId = "SearchContactsView",
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 5, 0, 5)
            };
            // The converter is looked up in the page's resources first, then in the application's;
            // if neither has the key, the `as` cast gives null and IsDeleted binds to IsVisible
            // with no converter.
            object inverseBoolConverter;
            if (!Resources.TryGetValue("InverseBoolConvert", out inverseBoolConverter))
                Application.Current?.Resources.TryGetValue("InverseBoolConvert", out inverseBoolConverter);
            searchContactsView.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDeleted", converter: inverseBoolConverter as IValueConverter));

            // Setting BindingContext to the layout replaces the row item as the context, so the
            // "Width" binding below reads the layout's own width and the line spans the full row.
            var separator = new BoxView
            {
                HeightRequest = 1,
                Color = new Color(0.8627451062202454, 0.8627451062202454, 0.8627451062202454, 1),
                BindingContext = searchContactsView
            };
            separator.SetBinding(VisualElement.WidthRequestProperty, "Width");
            // Multiplying by zero makes both constraints 0, pinning the separator to the top-left
            // corner.
            searchContactsView.Children.Add(separator,
                Constraint.RelativeToParent(parent => parent.Width * 0),
                Constraint.RelativeToParent(parent => parent.Height * 0));

            var numbersLayout = new StackLayout
            {
                StyleId = "NumbersLayout",
                Orientation = StackOrientation.Horizontal
            };

            var numberFlag = new Image
            {
                StyleId = "NumberFlag",
                WidthRequest = 30,
                HeightRequest = 20
            };
            numberFlag.SetBinding(Image.SourceProperty, "Flag");
            numbersLayout.Children.Add(numberFlag);

            var phoneTypeLabel = new Label
            {
                TextColor = new Color(0.5882353186607361, 0.5882353186607361, 0.5882353186607361, 1),
                FontSize = 11
            };
            phoneTypeLabel.SetBinding(Label.TextProperty, "PhoneTypeString");
            var typeFrame = new Frame
            {
                StyleId = "TypeFrame",
                BorderColor = new Color(0.7058823704719543, 0.7058823704719543, 0.7058823704719543, 1),
                CornerRadius = 4,
                BackgroundColor = Color.White,
                Padding = new Thickness(4),
                HasShadow = false,
                Content = phoneTypeLabel
            };
            numbersLayout.Children.Add(typeFrame);

            var numberLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Fill,
                TextColor = new Color(0.3529411852359772, 0.3529411852359772, 0.3529411852359772, 1)
            };
            numberLabel.SetBinding(Label.TextProperty, "FormattedNumber");
            numbersLayout.Children.Add(numberLabel);

            // Both constraints ignore the parent size and give fixed offsets: 12 from the left, 11
            // from the top.
            searchContactsView.Children.Add(numbersLayout,
                Constraint.RelativeToParent(parent => parent.Width * 0 + 12),
                Constraint.RelativeToParent(parent => parent.Height * 0 + 11));

            var availableText = new Label
            {
                StyleId = "AvailableText",
                FontSize = 12,
                TextColor = new Color(0.5882353186607361, 0.5882353186607361, 0.5882353186607361, 1)
            };
            availableText.SetBinding(Label.TextProperty, "AvailableText");
            availableText.SetBinding(VisualElement.IsVisibleProperty, "IsCalculated");
            // The X constraint always evaluates to 12, whatever numbersLayout's position. Y
            // follows numbersLayout's height: a 24-high row puts this label at 24 + 16 = 40.
            searchContactsView.Children.Add(availableText,
                Constraint.RelativeToView(numbersLayout, (parent, view) => view.X * 0 + 12),
                Constraint.RelativeToView(numbersLayout, (parent, view) => view.Height + 16));

            // Created before the drop-down image because that image's constraints refer to it,
            // though it is only added to the row near the end.
            var searchCallLayout = new RelativeLayout
            {
                StyleId = "SearchCallLayout",
                WidthRequest = 40,
                HeightRequest = 40
            };

            var dropDownImage = new SvgCachedImage
            {
                Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("drop_down.svg"),
                WidthRequest = 15,
                HeightRequest = 15
            };
            dropDownImage.SetBinding(VisualElement.IsVisibleProperty, "IsExpandable");
            dropDownImage.SetBinding(VisualElement.RotationProperty, "Rotate");
            // Placed relative to the call button's box: with the box at x 315, the icon sits at
            // 295. Its top at 11 + 12.5 = 23.5 puts the centre of the 15-high icon at 31, level
            // with the centre of the 40-high box (11 + 20).
            searchContactsView.Children.Add(dropDownImage,
                Constraint.RelativeToView(searchCallLayout, (parent, view) => view.X - 20),
                Constraint.RelativeToView(searchCallLayout, (parent, view) => view.Y + 12.5));

            // A corner radius of half the 40-unit size makes the button a circle.
            var callButton = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            // The command comes from the element named "PhoneBook", not from the row item. The "."
            // parameter passes the row item itself to that command.
            callButton.SetBinding(Button.CommandProperty, new Binding("CallContactCmd", source: this.FindByName<object>("PhoneBook")));
            callButton.SetBinding(Button.CommandParameterProperty, ".");
            searchCallLayout.Children.Add(callButton,
                Constraint.RelativeToParent(parent => parent.Width * 0),
                Constraint.RelativeToParent(parent => parent.Height * 0));

            // InputTransparent lets taps on the icon reach the button underneath. The 4-unit
            // offsets centre the 32-unit icon in the 40-unit box (4 + 32 + 4).
            var callImage = new SvgCachedImage
            {
                Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("call_bttn.svg"),
                InputTransparent = true,
                WidthRequest = 32,
                HeightRequest = 32
            };
            searchCallLayout.Children.Add(callImage,
                Constraint.RelativeToParent(parent => parent.Width * 0 + 4),
                Constraint.RelativeToParent(parent => parent.Height * 0 + 4));

            // Keeps the call box 45 units from the right edge: at a row width of 360 it lands at x
            // 315, leaving 5 units of margin after its 40-unit width.
            searchContactsView.Children.Add(searchCallLayout,
                Constraint.RelativeToParent(parent => parent.Width - 45),
                Constraint.RelativeToParent(parent => parent.Height * 0 + 11));

            cell.View = searchContactsView;
            return cell;
        }
    }
}
