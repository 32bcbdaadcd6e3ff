/*
 * Builds the page's whole visual tree in code. An AbsoluteLayout root holds three layers in order:
 * a three-row grid (a 70-unit top bar, the terms and privacy links, a 60-unit bottom bar), the
 * hidden keypad, and the hidden call popup. Tap and click events for the links, the balance button
 * and the popup buttons are wired to page handlers here. The balance label binds to "Balance" on
 * the binding context.
 */
using System.Collections.Generic;
using ObvaFen.CustomRenders;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    public partial class TermsPage : ContentPage
    {
        /// <summary>
        /// Static, so every TermsPage instance shares one value; it stays Unknown until something
        /// assigns it.
        /// </summary>
        public static Plugin.Permissions.Abstractions.PermissionStatus CallPermissionStatus = Plugin.Permissions.Abstractions.PermissionStatus.Unknown;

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
        /// <summary>
        /// Starts hidden and is added after the grid, so it draws above it once shown.
        /// </summary>
        private PhoneKeyboardCustom Keyboard;
        private ContentView howPopup;
        /// <summary>
        /// Left empty when built.
        /// </summary>
        private StackLayout CallPhoto;
        private Label CallName;
        private StackLayout NumberLayout;
        private Label CMobileDiscr;
        /// <summary>
        /// Width is 20 on iOS, 25 on Android and 0 on any other platform.
        /// </summary>
        private CheckBox ShowAgainCheck;
        private Button CancelCall;
        private Button CallBttn;

        /// <summary>
        /// Root children are added grid, keyboard, popup; AbsoluteLayout draws later children on
        /// top, so the hidden popup covers everything once shown.
        /// </summary>
        private void InitializeComponent()
        {
            var green = Color.FromHex("#4DCA70");
            var lightGray = Color.FromHex("#F5F5F5");

            var root = new AbsoluteLayout
            {
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            root.Resources = new ResourceDictionary();
            root.Resources.Add("InverseBoolConvert", new System.ComponentModel.BooleanConverter());

            var grid = new Grid();
            AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            // Top bar
            var topFrame = new Frame
            {
                HasShadow = true,
                Margin = new Thickness(0, 0, 2, 0),
                BackgroundColor = Color.White,
                Padding = new Thickness(0)
            };
            Grid.SetRow(topFrame, 0);

            var topBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            var menuLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start
            };
            MenuButton = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            menuLayout.Children.Add(MenuButton, Constraint.Constant(0), Constraint.Constant(0));
            var menuIcon = new SvgCachedImage
            {
                Source = "side_menu.svg",
                InputTransparent = true,
                WidthRequest = 20,
                HeightRequest = 20,
                Transformations = new List<ITransformation>
                {
                    new TintTransformation { HexColor = "#787878", EnableSolidColor = true }
                }
            };
            menuLayout.Children.Add(menuIcon, Constraint.Constant(10), Constraint.Constant(10));
            topBar.Children.Add(menuLayout);

            SearchBarFrame = new Frame
            {
                Padding = new Thickness(0),
                HasShadow = false,
                CornerRadius = 8f,
                IsClippedToBounds = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Search = new GeneralSearchBar
            {
                TextColor = Color.Black,
                CancelButtonColor = Color.Black,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            SearchBarFrame.Content = Search;
            topBar.Children.Add(SearchBarFrame);

            var addContactLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start
            };
            AddContact = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            addContactLayout.Children.Add(AddContact, Constraint.Constant(0), Constraint.Constant(0));
            var addContactIcon = new SvgCachedImage
            {
                Source = "add_contact.svg",
                WidthRequest = 25,
                InputTransparent = true,
                HeightRequest = 25,
                Transformations = new List<ITransformation>
                {
                    new TintTransformation { HexColor = "#787878", EnableSolidColor = true }
                }
            };
            addContactLayout.Children.Add(addContactIcon, Constraint.Constant(7.5), Constraint.Constant(7.5));
            topBar.Children.Add(addContactLayout);

            MyFlag = new Image
            {
                WidthRequest = 30,
                HeightRequest = 20
            };
            topBar.Children.Add(MyFlag);

            topFrame.Content = topBar;
            grid.Children.Add(topFrame);

            // Terms and privacy links
            var linksLayout = new StackLayout
            {
                BackgroundColor = Color.FromHex("#F3F3F3"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 0, 10, 10)
            };
            Grid.SetRow(linksLayout, 1);

            var termsTitle = new Label
            {
                Margin = new Thickness(0, 30, 0, 20),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Text = "Terms of Service",
                TextColor = Color.Black,
                FontSize = 19
            };
            linksLayout.Children.Add(termsTitle);

            var termsLinkLayout = new StackLayout
            {
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            var termsTap = new TapGestureRecognizer();
            termsTap.Tapped += TermsTapped;
            termsLinkLayout.GestureRecognizers.Add(termsTap);
            termsLinkLayout.Children.Add(new Label
            {
                TextColor = green,
                InputTransparent = true,
                Text = "View on our website."
            });
            linksLayout.Children.Add(termsLinkLayout);

            var privacyTitle = new Label
            {
                Margin = new Thickness(0, 30, 0, 20),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Text = "Privacy Policy",
                TextColor = Color.Black,
                FontSize = 19
            };
            linksLayout.Children.Add(privacyTitle);

            var privacyLinkLayout = new StackLayout
            {
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            var privacyTap = new TapGestureRecognizer();
            privacyTap.Tapped += PrivacyTapped;
            privacyLinkLayout.GestureRecognizers.Add(privacyTap);
            privacyLinkLayout.Children.Add(new Label
            {
                TextColor = green,
                InputTransparent = true,
                Text = "View on our website."
            });
            linksLayout.Children.Add(privacyLinkLayout);

            grid.Children.Add(linksLayout);

            // Bottom bar
            var bottomBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(bottomBar, 2);

            var recentLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(20, 0, 0, 0)
            };
            RecentCalls = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            recentLayout.Children.Add(RecentCalls, Constraint.Constant(0), Constraint.Constant(0));
            var recentIcon = new SvgCachedImage
            {
                Source = "recent_calls.svg",
                InputTransparent = true,
                WidthRequest = 30,
                HeightRequest = 30
            };
            recentLayout.Children.Add(recentIcon, Constraint.Constant(5), Constraint.Constant(5));
            bottomBar.Children.Add(recentLayout);

            var contactsLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(20, 0, 0, 0)
            };
            AllContacts = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            contactsLayout.Children.Add(AllContacts, Constraint.Constant(0), Constraint.Constant(0));
            var contactsIcon = new SvgCachedImage
            {
                Source = "contacts.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            };
            contactsLayout.Children.Add(contactsIcon, Constraint.Constant(5), Constraint.Constant(5));
            bottomBar.Children.Add(contactsLayout);

            var keyboardLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(20, 0, 0, 0)
            };
            KeyboardOpen = new LongClickButton
            {
                WidthRequest = 40,
                HeightRequest = 40,
                BackgroundColor = Color.White,
                CornerRadius = 20
            };
            keyboardLayout.Children.Add(KeyboardOpen, Constraint.Constant(0), Constraint.Constant(0));
            var keyboardIcon = new SvgCachedImage
            {
                Source = "keyboard_button.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            };
            keyboardLayout.Children.Add(keyboardIcon, Constraint.Constant(5), Constraint.Constant(5));
            bottomBar.Children.Add(keyboardLayout);

            var balanceFrame = new Frame
            {
                BackgroundColor = lightGray,
                CornerRadius = 15f,
                HeightRequest = 30,
                HasShadow = false,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            var balanceLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(2)
            };

            var addBalanceLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            var addBalanceButton = new LongClickButton
            {
                WidthRequest = 25,
                HeightRequest = 25,
                BackgroundColor = lightGray,
                CornerRadius = 20
            };
            addBalanceButton.Clicked += BalanceTapped;
            addBalanceLayout.Children.Add(addBalanceButton, Constraint.Constant(0), Constraint.Constant(0));
            var addBalanceIcon = new SvgCachedImage
            {
                Source = "add_circle.svg",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 25,
                HeightRequest = 25,
                Transformations = new List<ITransformation>
                {
                    new TintTransformation { HexColor = "#C8C8C8", EnableSolidColor = true }
                }
            };
            addBalanceLayout.Children.Add(addBalanceIcon, Constraint.Constant(0), Constraint.Constant(0));
            balanceLayout.Children.Add(addBalanceLayout);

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
            balanceLayout.Children.Add(balanceLabel);

            balanceFrame.Content = balanceLayout;
            bottomBar.Children.Add(balanceFrame);

            grid.Children.Add(bottomBar);
            root.Children.Add(grid);

            Keyboard = new PhoneKeyboardCustom
            {
                IsVisible = false
            };
            root.Children.Add(Keyboard);

            // "How it works" popup
            howPopup = new ContentView
            {
                BackgroundColor = Color.FromHex("#C0808080"),
                Padding = new Thickness(10, 0),
                IsVisible = false
            };
            AbsoluteLayout.SetLayoutBounds(howPopup, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(howPopup, AbsoluteLayoutFlags.All);

            var popupFrame = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 10f,
                Padding = new Thickness(20, 20, 20, 20),
                BackgroundColor = Color.White,
                WidthRequest = 300
            };
            var popupScroll = new ScrollView();
            var popupLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            CallPhoto = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 30, 0, 0),
                HeightRequest = 100,
                WidthRequest = 100
            };
            popupLayout.Children.Add(CallPhoto);

            CallName = new Label
            {
                Text = "Name Surname",
                FontSize = 20,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(18, 12, 18, 0)
            };
            popupLayout.Children.Add(CallName);

            NumberLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(20, 25, 20, 0)
            };
            popupLayout.Children.Add(NumberLayout);

            var howTitle = new Label
            {
                Text = "How it works",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 20,
                TextColor = Color.Black,
                Margin = new Thickness(20, 23, 20, 0)
            };
            popupLayout.Children.Add(howTitle);

            CMobileDiscr = new Label
            {
                Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to +1-555-555-0100.",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 15,
                Margin = new Thickness(20, 15, 20, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = Color.FromHex("#787878")
            };
            popupLayout.Children.Add(CMobileDiscr);

            var showAgainLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(13, 20, 25, 0),
                Orientation = StackOrientation.Horizontal
            };
            ShowAgainCheck = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Color = green,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = Device.RuntimePlatform == Device.iOS ? 20 : Device.RuntimePlatform == Device.Android ? 25 : 0
            };
            showAgainLayout.Children.Add(ShowAgainCheck);
            showAgainLayout.Children.Add(new Label
            {
                Text = "Don't show this again",
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#5A5A5A"),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            });
            popupLayout.Children.Add(showAgainLayout);

            var buttonsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(40, 25, 47, 30),
                Orientation = StackOrientation.Horizontal
            };
            CancelCall = new Button
            {
                BorderColor = green,
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Color.White,
                BorderWidth = 1,
                FontSize = 15,
                Text = "Cancel",
                CornerRadius = 20,
                HeightRequest = 42,
                WidthRequest = 100,
                TextColor = green,
                Margin = new Thickness(0, 0, 15, 0)
            };
            CancelCall.Clicked += CancelHowItWorks;
            buttonsLayout.Children.Add(CancelCall);

            CallBttn = new Button
            {
                BackgroundColor = green,
                CornerRadius = 20,
                FontSize = 15,
                WidthRequest = 100,
                HeightRequest = 42,
                Text = "Call",
                TextColor = Color.White
            };
            CallBttn.Clicked += CallFromHowItWorks;
            buttonsLayout.Children.Add(CallBttn);
            popupLayout.Children.Add(buttonsLayout);

            popupScroll.Content = popupLayout;
            popupFrame.Content = popupScroll;
            howPopup.Content = popupFrame;
            root.Children.Add(howPopup);

            Content = root;
        }
    }
}
