/*
 * Builds the settings page without XAML. A three-row grid holds a 70-unit top bar, a filling
 * middle row with only the Log out button (wired to Logout), and a 60-unit bottom bar whose
 * balance label binds to Balance. The hidden dial pad and popup are stacked over the grid, and
 * every named control is registered in the page's name scope.
 */
using System.Collections.Generic;
using ObvaFen.CustomRenders;
using ObvaFen.Services;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ObvaFen.Views
{
    public partial class SettingsView : ContentPage
    {
        /// <summary>
        /// These fields are set only inside InitializeComponent, so they are null until the
        /// constructor has run it.
        /// </summary>
        private LongClickButton MenuButton;
        private Frame SearchBarFrame;
        private GeneralSearchBar Search;
        private LongClickButton AddContact;
        private Image MyFlag;
        private LongClickButton RecentCalls;
        private LongClickButton AllContacts;
        private LongClickButton KeyboardOpen;
        private PhoneKeyboardCustom Keyboard;
        /// <summary>
        /// Starts hidden and covers the whole page with a translucent backdrop. Its Cancel and Call
        /// buttons run CancelHowItWorks and CallFromHowItWorks.
        /// </summary>
        private ContentView howPopup;
        private StackLayout CallPhoto;
        private Label CallName;
        private StackLayout NumberLayout;
        private Label CMobileDiscr;
        private CheckBox ShowAgainCheck;
        private Button CancelCall;
        private Button CallBttn;

        /// <summary>
        /// Builds the page in code: grid, hidden dial pad and popup stacked in one absolute layout,
        /// popup last so it draws on top.
        /// </summary>
        private void InitializeComponent()
        {
            Constraint FromParent(double constant) => Constraint.RelativeToParent(parent => constant);

            var resources = new ResourceDictionary
            {
                { "InverseBoolConvert", new BooleanConverter() }
            };

            // Top bar
            MenuButton = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            var menuIcon = new SvgCachedImage
            {
                Source = "side_menu.svg",
                InputTransparent = true,
                WidthRequest = 20,
                HeightRequest = 20
            };
            menuIcon.Transformations.Add(new TintTransformation { HexColor = "#787878", EnableSolidColor = true });
            var menuLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start
            };
            menuLayout.Children.Add(MenuButton, FromParent(0), FromParent(0));
            menuLayout.Children.Add(menuIcon, FromParent(10), FromParent(10));

            Search = new GeneralSearchBar
            {
                CancelButtonColor = Color.Black,
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            SearchBarFrame = new Frame
            {
                Padding = 0,
                HasShadow = false,
                CornerRadius = 8,
                IsClippedToBounds = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = Search
            };

            AddContact = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            var addContactIcon = new SvgCachedImage
            {
                Source = "add_contact.svg",
                WidthRequest = 25,
                InputTransparent = true,
                HeightRequest = 25
            };
            addContactIcon.Transformations.Add(new TintTransformation { HexColor = "#787878", EnableSolidColor = true });
            var addContactLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start
            };
            addContactLayout.Children.Add(AddContact, FromParent(0), FromParent(0));
            addContactLayout.Children.Add(addContactIcon, FromParent(7.5), FromParent(7.5));

            MyFlag = new Image
            {
                WidthRequest = 30,
                HeightRequest = 20
            };

            var topBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { menuLayout, SearchBarFrame, addContactLayout, MyFlag }
            };
            var topFrame = new Frame
            {
                HasShadow = true,
                Margin = new Thickness(0, 0, 2, 0),
                BackgroundColor = Color.White,
                Padding = 0,
                Content = topBar
            };
            Grid.SetRow(topFrame, 0);

            // Content
            var logoutButton = new Button
            {
                BackgroundColor = Color.Red,
                CornerRadius = 20,
                FontSize = 17,
                Padding = 0,
                WidthRequest = 157,
                HeightRequest = 40,
                Text = "Log out",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.White
            };
            logoutButton.Clicked += Logout;
            var contentLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex("#F3F3F3"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 10, 10, 10),
                Children = { logoutButton }
            };
            Grid.SetRow(contentLayout, 1);

            // Bottom bar
            RecentCalls = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            var recentCallsIcon = new SvgCachedImage
            {
                Source = "recent_calls.svg",
                InputTransparent = true,
                WidthRequest = 30,
                HeightRequest = 30
            };
            var recentCallsLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(20, 0, 0, 0)
            };
            recentCallsLayout.Children.Add(RecentCalls, FromParent(0), FromParent(0));
            recentCallsLayout.Children.Add(recentCallsIcon, FromParent(5), FromParent(5));

            AllContacts = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            var contactsIcon = new SvgCachedImage
            {
                Source = "contacts.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            };
            var contactsLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(20, 0, 0, 0)
            };
            contactsLayout.Children.Add(AllContacts, FromParent(0), FromParent(0));
            contactsLayout.Children.Add(contactsIcon, FromParent(5), FromParent(5));

            KeyboardOpen = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            var keyboardIcon = new SvgCachedImage
            {
                Source = "keyboard_button.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            };
            var keyboardLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(20, 0, 0, 0)
            };
            keyboardLayout.Children.Add(KeyboardOpen, FromParent(0), FromParent(0));
            keyboardLayout.Children.Add(keyboardIcon, FromParent(5), FromParent(5));

            var balanceButton = new LongClickButton
            {
                WidthRequest = 25,
                HeightRequest = 25,
                BackgroundColor = Color.FromHex("#F5F5F5"),
                CornerRadius = 20
            };
            balanceButton.Clicked += BalanceTapped;
            var addCircleIcon = new SvgCachedImage
            {
                Source = "add_circle.svg",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 25,
                HeightRequest = 25
            };
            addCircleIcon.Transformations.Add(new TintTransformation { HexColor = "#C8C8C8", EnableSolidColor = true });
            var balanceButtonLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            balanceButtonLayout.Children.Add(balanceButton, FromParent(0), FromParent(0));
            balanceButtonLayout.Children.Add(addCircleIcon, FromParent(0), FromParent(0));

            var balanceLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                InputTransparent = true,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                TextColor = Color.FromHex("#969696"),
                FontSize = 17
            };
            balanceLabel.SetBinding(Label.TextProperty, "Balance");

            var balanceLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(2),
                Children = { balanceButtonLayout, balanceLabel }
            };
            var balanceFrame = new Frame
            {
                BackgroundColor = Color.FromHex("#F5F5F5"),
                CornerRadius = 15,
                HeightRequest = 30,
                HasShadow = false,
                Padding = 0,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Content = balanceLayout
            };

            var bottomBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { recentCallsLayout, contactsLayout, keyboardLayout, balanceFrame }
            };
            Grid.SetRow(bottomBar, 2);

            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(70) },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = new GridLength(60) }
                },
                Children = { topFrame, contentLayout, bottomBar }
            };
            AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);

            // Dial pad
            this.Keyboard = new PhoneKeyboardCustom
            {
                IsVisible = false
            };

            // "How it works" popup
            CallPhoto = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 30, 0, 0),
                HeightRequest = 100,
                WidthRequest = 100
            };
            CallName = new Label
            {
                Text = "Name Surname",
                FontSize = 20,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(18, 12, 18, 0)
            };
            NumberLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(20, 25, 20, 0)
            };
            var howItWorksLabel = new Label
            {
                Text = "How it works",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 20,
                TextColor = Color.Black,
                Margin = new Thickness(20, 23, 20, 0)
            };
            CMobileDiscr = new Label
            {
                Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to +1-555-010-0100.",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 15,
                Margin = new Thickness(20, 15, 20, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = Color.FromHex("#787878")
            };

            var checkWidth = new OnPlatform<double>
            {
                Platforms =
                {
                    new On { Platform = new List<string> { "iOS" }, Value = "20" },
                    new On { Platform = new List<string> { "Android" }, Value = "25" }
                }
            };
            ShowAgainCheck = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Color = Color.FromHex("#4DCA70"),
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = checkWidth
            };
            var showAgainLabel = new Label
            {
                Text = "Don't show this again",
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#5A5A5A"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };
            var showAgainLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(13, 20, 25, 0),
                Orientation = StackOrientation.Horizontal,
                Children = { ShowAgainCheck, showAgainLabel }
            };

            CancelCall = new Button
            {
                BorderColor = Color.FromHex("#4DCA70"),
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Color.White,
                BorderWidth = 1,
                FontSize = 15,
                Text = "Cancel",
                CornerRadius = 20,
                HeightRequest = 42,
                WidthRequest = 100,
                TextColor = Color.FromHex("#4DCA70"),
                Margin = new Thickness(0, 0, 15, 0)
            };
            CancelCall.Clicked += CancelHowItWorks;
            CallBttn = new Button
            {
                BackgroundColor = Color.FromHex("#4DCA70"),
                CornerRadius = 20,
                FontSize = 15,
                WidthRequest = 100,
                HeightRequest = 42,
                Text = "Call",
                TextColor = Color.White
            };
            CallBttn.Clicked += CallFromHowItWorks;
            var buttonsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(40, 25, 47, 30),
                Orientation = StackOrientation.Horizontal,
                Children = { CancelCall, CallBttn }
            };

            var popupContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { CallPhoto, CallName, NumberLayout, howItWorksLabel, CMobileDiscr, showAgainLayout, buttonsLayout }
            };
            var popupFrame = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 10,
                Padding = new Thickness(20, 20, 20, 20),
                BackgroundColor = Color.White,
                WidthRequest = 300,
                Content = new ScrollView { Content = popupContent }
            };
            howPopup = new ContentView
            {
                BackgroundColor = Color.FromHex("#C0808080"),
                Padding = new Thickness(10, 0),
                IsVisible = false,
                Content = popupFrame
            };
            AbsoluteLayout.SetLayoutBounds(howPopup, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(howPopup, AbsoluteLayoutFlags.All);

            var rootLayout = new AbsoluteLayout
            {
                Resources = resources,
                Padding = 0,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { grid, this.Keyboard, howPopup }
            };

            INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);

            void RegisterName(string name, Element element)
            {
                nameScope.RegisterName(name, element);
                if (element.StyleId == null)
                {
                    element.StyleId = name;
                }
            }

            RegisterName("MenuButton", MenuButton);
            RegisterName("SearchBarFrame", SearchBarFrame);
            RegisterName("Search", Search);
            RegisterName("AddContact", AddContact);
            RegisterName("MyFlag", MyFlag);
            RegisterName("RecentCalls", RecentCalls);
            RegisterName("AllContacts", AllContacts);
            RegisterName("KeyboardOpen", KeyboardOpen);
            RegisterName("Keyboard", this.Keyboard);
            RegisterName("howPopup", howPopup);
            RegisterName("CallPhoto", CallPhoto);
            RegisterName("CallName", CallName);
            RegisterName("NumberLayout", NumberLayout);
            RegisterName("CMobileDiscr", CMobileDiscr);
            RegisterName("ShowAgainCheck", ShowAgainCheck);
            RegisterName("CancelCall", CancelCall);
            RegisterName("CallBttn", CallBttn);

            Content = rootLayout;
        }
    }
}
