/*
 * Builds the rates page entirely in code: an AbsoluteLayout root holds a three-row grid with a
 * 70-unit header (menu, search, add contact, flag), a star-sized rates list and a 60-unit bottom
 * bar (recent calls, contacts, keypad, balance), and then a hidden keypad and a hidden dimmed
 * popup above it. The list binds to RatesItems and the balance label binds to Balance on the
 * BindingContext.
 */
using ObvaFen.CustomRenders;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;

namespace ObvaFen.Views
{
    public partial class RatesPage : ContentPage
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
        private ListView RatesScroll;
        private LongClickButton RecentCalls;
        private LongClickButton AllContacts;
        private LongClickButton KeyboardOpen;
        private PhoneKeyboardCustom Keyboard;
        /// <summary>
        /// Hidden when built; it spans the whole root through its proportional rectangle, so when
        /// shown it dims and covers the page.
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
        /// Builds the page in code; popup and keypad are added after mainGrid so they draw on top.
        /// </summary>
        private void InitializeComponent()
        {
            Color green = Color.FromHex("#4DCA70");
            Color lightGray = Color.FromHex("#F5F5F5");

            var root = new AbsoluteLayout
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Resources = new ResourceDictionary
                {
                    { "InverseBoolConvert", new ObvaFen.Services.BooleanConverter() }
                }
            };

            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            // Header: menu, search, add contact, flag
            var headerLayout = new StackLayout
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
                HeightRequest = 20
            };
            menuIcon.Transformations.Add(new TintTransformation { HexColor = "#787878", EnableSolidColor = true });
            menuLayout.Children.Add(menuIcon, Constraint.Constant(10), Constraint.Constant(10));
            headerLayout.Children.Add(menuLayout);

            Search = new GeneralSearchBar
            {
                TextColor = Color.Black,
                CancelButtonColor = Color.Black,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Search.TextChanged += OnTextChanged;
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
            headerLayout.Children.Add(SearchBarFrame);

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
                HeightRequest = 25
            };
            addContactIcon.Transformations.Add(new TintTransformation { HexColor = "#787878", EnableSolidColor = true });
            addContactLayout.Children.Add(addContactIcon, Constraint.Constant(7.5), Constraint.Constant(7.5));
            headerLayout.Children.Add(addContactLayout);

            MyFlag = new Image { WidthRequest = 30, HeightRequest = 20 };
            headerLayout.Children.Add(MyFlag);

            var headerFrame = new Frame
            {
                HasShadow = true,
                Margin = new Thickness(0, 0, 2, 0),
                BackgroundColor = Color.White,
                Padding = 0,
                Content = headerLayout
            };
            mainGrid.Children.Add(headerFrame, 0, 0);

            // Rates list
            RatesScroll = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                Margin = new Thickness(0, 5, 0, 0),
                HasUnevenRows = true,
                BackgroundColor = Color.FromHex("#F3F3F3"),
                SelectionMode = ListViewSelectionMode.None,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            RatesScroll.SetBinding(ListView.ItemsSourceProperty, "RatesItems");
            RatesScroll.ItemTapped += RateTapped;
            var rateTemplate = new RateCellTemplate();
            rateTemplate.root = this;
            RatesScroll.ItemTemplate = new DataTemplate(rateTemplate.LoadDataTemplate);
            mainGrid.Children.Add(RatesScroll, 0, 1);

            // Bottom bar
            var bottomLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var recentCallsLayout = new RelativeLayout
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
            recentCallsLayout.Children.Add(RecentCalls, Constraint.Constant(0), Constraint.Constant(0));
            var recentCallsIcon = new SvgCachedImage
            {
                Source = "recent_calls.svg",
                InputTransparent = true,
                WidthRequest = 30,
                HeightRequest = 30
            };
            recentCallsLayout.Children.Add(recentCallsIcon, Constraint.Constant(5), Constraint.Constant(5));
            bottomLayout.Children.Add(recentCallsLayout);

            var allContactsLayout = new RelativeLayout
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
            allContactsLayout.Children.Add(AllContacts, Constraint.Constant(0), Constraint.Constant(0));
            var contactsIcon = new SvgCachedImage
            {
                Source = "contacts.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            };
            allContactsLayout.Children.Add(contactsIcon, Constraint.Constant(5), Constraint.Constant(5));
            bottomLayout.Children.Add(allContactsLayout);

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
            bottomLayout.Children.Add(keyboardLayout);

            var balanceLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(2)
            };
            var balanceButtonLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            var balanceButton = new LongClickButton
            {
                WidthRequest = 25,
                HeightRequest = 25,
                BackgroundColor = lightGray,
                CornerRadius = 20
            };
            balanceButton.Clicked += BalanceTapped;
            balanceButtonLayout.Children.Add(balanceButton, Constraint.Constant(0), Constraint.Constant(0));
            var addBalanceIcon = new SvgCachedImage
            {
                Source = "add_circle.svg",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 25,
                HeightRequest = 25
            };
            addBalanceIcon.Transformations.Add(new TintTransformation { HexColor = "#C8C8C8", EnableSolidColor = true });
            balanceButtonLayout.Children.Add(addBalanceIcon, Constraint.Constant(0), Constraint.Constant(0));
            balanceLayout.Children.Add(balanceButtonLayout);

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

            var balanceFrame = new Frame
            {
                BackgroundColor = lightGray,
                CornerRadius = 15,
                HeightRequest = 30,
                HasShadow = false,
                Padding = 0,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                Content = balanceLayout
            };
            bottomLayout.Children.Add(balanceFrame);

            mainGrid.Children.Add(bottomLayout, 0, 2);

            root.Children.Add(mainGrid, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            Keyboard = new PhoneKeyboardCustom { IsVisible = false };
            root.Children.Add(Keyboard);

            // "How it works" popup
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

            var howItWorksLabel = new Label
            {
                Text = "How it works",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 20,
                TextColor = Color.Black,
                Margin = new Thickness(20, 23, 20, 0)
            };
            popupLayout.Children.Add(howItWorksLabel);

            CMobileDiscr = new Label
            {
                Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to +1-555-010-0199.",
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
            showAgainLayout.Children.Add(showAgainLabel);
            popupLayout.Children.Add(showAgainLayout);

            var popupButtons = new StackLayout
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
            popupButtons.Children.Add(CancelCall);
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
            popupButtons.Children.Add(CallBttn);
            popupLayout.Children.Add(popupButtons);

            var popupFrame = new Frame
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 10,
                Padding = new Thickness(20),
                BackgroundColor = Color.White,
                WidthRequest = 300,
                Content = new ScrollView { Content = popupLayout }
            };

            howPopup = new ContentView
            {
                BackgroundColor = Color.FromHex("#C0808080"),
                Padding = new Thickness(10, 0),
                IsVisible = false,
                Content = popupFrame
            };
            root.Children.Add(howPopup, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);

            Content = root;
        }
    }
}
