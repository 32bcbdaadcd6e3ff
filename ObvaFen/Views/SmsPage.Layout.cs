/*
 * Builds the invite page without XAML, using the same header, bottom bar, hidden dial pad and
 * popup as the other pages. The middle grid row holds two layouts that both bind IsVisible to
 * IsContactsChooseOpened, the invite layout through the BooleanConverter. One shows the invite
 * text with Send invite (ChooseContactsToSend); the other shows the contact list with Cancel and
 * Send SMS. The list takes its items from ContactsItems and builds each row with
 * CreateContactCell.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using ObvaFen.Services;
using ObvaFen.ViewModels;
using PhoneNumbers;
using ObvaFen.Models;
using Xamarin.Essentials;
using System.Linq;
using ObvaFen.CustomRenders;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    public partial class SmsPage : ContentPage 
    {
        /// <summary>
        /// Controls are built in code instead of XAML, so these fields are assigned only by
        /// InitializeComponent; they stay null until the constructor has called it.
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
        private ContentView howPopup;
        private StackLayout CallPhoto;
        private Label CallName;
        private StackLayout NumberLayout;
        private Label CMobileDiscr;
        private CheckBox ShowAgainCheck;
        private Button CancelCall;
        private Button CallBttn;
        /// <summary>
        /// Uses the RecycleElement caching strategy, so row views are reused across items.
        /// Everything a row shows must therefore come from bindings, not from state set on the
        /// view.
        /// </summary>
        private ListView ContactsList;

        /// <summary>
        /// Children added later to the AbsoluteLayout draw on top, so the keyboard and the popup
        /// overlay the grid.
        /// </summary>
        private void InitializeComponent()
        {
            var accentColor = Color.FromHex("#4DCA70");
            var lightGray = Color.FromHex("#F3F3F3");
            var inverseBoolConverter = new BooleanConverter();

            var pageLayout = new AbsoluteLayout
            {
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Resources = new ResourceDictionary()
            };
            pageLayout.Resources.Add("InverseBoolConvert", inverseBoolConverter);

            var mainGrid = new Grid();
            AbsoluteLayout.SetLayoutBounds(mainGrid, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainGrid, AbsoluteLayoutFlags.All);
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70) });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

            // Header
            var headerFrame = new Frame
            {
                HasShadow = true,
                Margin = new Thickness(0, 0, 2, 0),
                BackgroundColor = Color.White,
                Padding = new Thickness(0)
            };
            Grid.SetRow(headerFrame, 0);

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

            SearchBarFrame = new Frame
            {
                Padding = new Thickness(0),
                HasShadow = false,
                CornerRadius = 8,
                IsClippedToBounds = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Search = new GeneralSearchBar
            {
                CancelButtonColor = Color.Black,
                BackgroundColor = Color.White,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Search.TextChanged += OnTextChanged;
            SearchBarFrame.Content = Search;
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

            MyFlag = new Image
            {
                WidthRequest = 30,
                HeightRequest = 20
            };
            headerLayout.Children.Add(MyFlag);

            headerFrame.Content = headerLayout;
            mainGrid.Children.Add(headerFrame);

            // Invite info
            var inviteLayout = new StackLayout
            {
                BackgroundColor = lightGray,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            inviteLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsContactsChooseOpened", converter: inverseBoolConverter));
            Grid.SetRow(inviteLayout, 1);

            inviteLayout.Children.Add(new Label
            {
                Text = "Invite a friend and get up to $60 in bonuses.",
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(20, 30, 20, 18),
                LineBreakMode = LineBreakMode.WordWrap,
                TextColor = Color.Black,
                FontSize = 19
            });

            inviteLayout.Children.Add(new Label
            {
                Text = "Get a bonus when they accept your invite and add funds.",
                TextColor = Color.FromHex("#787878"),
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(20, 0, 20, 18)
            });

            var bonusRulesLayout = new StackLayout
            {
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Start
            };
            var termsTap = new TapGestureRecognizer();
            termsTap.Tapped += TermsTapped;
            bonusRulesLayout.GestureRecognizers.Add(termsTap);
            bonusRulesLayout.Children.Add(new Label
            {
                Text = "Bonus Rules",
                TextColor = accentColor,
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(20, 0, 20, 33)
            });
            inviteLayout.Children.Add(bonusRulesLayout);

            var sendInviteButton = new Button
            {
                BackgroundColor = accentColor,
                CornerRadius = 20,
                FontSize = 15,
                WidthRequest = 157,
                HeightRequest = 40,
                Text = "Send invite",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(5, 0, 5, 11),
                TextColor = Color.White
            };
            sendInviteButton.Clicked += ChooseContactsToSend;
            inviteLayout.Children.Add(sendInviteButton);

            inviteLayout.Children.Add(new Label
            {
                Text = "* SMS charges may apply",
                TextColor = Color.FromHex("#5A5A5A"),
                FontSize = 13,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            });
            mainGrid.Children.Add(inviteLayout);

            // Contact choice
            var contactsLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = lightGray,
                Padding = new Thickness(0, 0, 0, 20)
            };
            contactsLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsContactsChooseOpened"));
            Grid.SetRow(contactsLayout, 1);
            var hideKeyboardTap = new TapGestureRecognizer();
            hideKeyboardTap.Tapped += HideKeyboard;
            contactsLayout.GestureRecognizers.Add(hideKeyboardTap);

            ContactsList = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HasUnevenRows = true,
                BackgroundColor = lightGray,
                SelectionMode = ListViewSelectionMode.None,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            ContactsList.SetBinding(ListView.ItemsSourceProperty, new Binding("ContactsItems"));
            ContactsList.ItemTapped += ContactTapped;
            ContactsList.ItemTemplate = new DataTemplate(CreateContactCell);
            contactsLayout.Children.Add(ContactsList);

            var smsButtonsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness(5)
            };
            var cancelSmsButton = new Button
            {
                BorderColor = accentColor,
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Color.White,
                BorderWidth = 1,
                FontSize = 15,
                Text = "Cancel",
                CornerRadius = 20,
                HeightRequest = 42,
                WidthRequest = 100,
                TextColor = accentColor,
                Margin = new Thickness(0, 0, 15, 0)
            };
            cancelSmsButton.Clicked += CancelSendSms;
            smsButtonsLayout.Children.Add(cancelSmsButton);

            var sendSmsButton = new Button
            {
                BackgroundColor = accentColor,
                CornerRadius = 20,
                FontSize = 15,
                WidthRequest = 100,
                HeightRequest = 42,
                Text = "Send SMS",
                TextColor = Color.White
            };
            sendSmsButton.Clicked += SendSMS;
            smsButtonsLayout.Children.Add(sendSmsButton);
            contactsLayout.Children.Add(smsButtonsLayout);
            mainGrid.Children.Add(contactsLayout);

            // Bottom bar
            var bottomLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(bottomLayout, 2);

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
            recentCallsLayout.Children.Add(new SvgCachedImage
            {
                Source = "recent_calls.svg",
                InputTransparent = true,
                WidthRequest = 30,
                HeightRequest = 30
            }, Constraint.Constant(5), Constraint.Constant(5));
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
            allContactsLayout.Children.Add(new SvgCachedImage
            {
                Source = "contacts.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            }, Constraint.Constant(5), Constraint.Constant(5));
            bottomLayout.Children.Add(allContactsLayout);

            var keyboardOpenLayout = new RelativeLayout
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
            keyboardOpenLayout.Children.Add(KeyboardOpen, Constraint.Constant(0), Constraint.Constant(0));
            keyboardOpenLayout.Children.Add(new SvgCachedImage
            {
                Source = "keyboard_button.svg",
                WidthRequest = 30,
                InputTransparent = true,
                HeightRequest = 30
            }, Constraint.Constant(5), Constraint.Constant(5));
            bottomLayout.Children.Add(keyboardOpenLayout);

            var balanceFrame = new Frame
            {
                BackgroundColor = Color.FromHex("#F5F5F5"),
                CornerRadius = 15,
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
                BackgroundColor = Color.FromHex("#F5F5F5"),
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
                HeightRequest = 25
            };
            addBalanceIcon.Transformations.Add(new TintTransformation { HexColor = "#C8C8C8", EnableSolidColor = true });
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
            balanceLabel.SetBinding(Label.TextProperty, new Binding("Balance"));
            balanceLayout.Children.Add(balanceLabel);
            balanceFrame.Content = balanceLayout;
            bottomLayout.Children.Add(balanceFrame);

            mainGrid.Children.Add(bottomLayout);
            pageLayout.Children.Add(mainGrid);

            Keyboard = new PhoneKeyboardCustom
            {
                IsVisible = false
            };
            pageLayout.Children.Add(Keyboard);

            // How it works popup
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
                CornerRadius = 10,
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

            popupLayout.Children.Add(new Label
            {
                Text = "How it works",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                FontSize = 20,
                TextColor = Color.Black,
                Margin = new Thickness(20, 23, 20, 0)
            });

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
            var checkWidth = new OnPlatform<double>();
            checkWidth.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = 20d });
            checkWidth.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = 25d });
            ShowAgainCheck = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Color = accentColor,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = checkWidth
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

            var callButtonsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(40, 25, 47, 30),
                Orientation = StackOrientation.Horizontal
            };
            CancelCall = new Button
            {
                BorderColor = accentColor,
                HorizontalOptions = LayoutOptions.Start,
                BackgroundColor = Color.White,
                BorderWidth = 1,
                FontSize = 15,
                Text = "Cancel",
                CornerRadius = 20,
                HeightRequest = 42,
                WidthRequest = 100,
                TextColor = accentColor,
                Margin = new Thickness(0, 0, 15, 0)
            };
            CancelCall.Clicked += CancelHowItWorks;
            callButtonsLayout.Children.Add(CancelCall);

            CallBttn = new Button
            {
                BackgroundColor = accentColor,
                CornerRadius = 20,
                FontSize = 15,
                WidthRequest = 100,
                HeightRequest = 42,
                Text = "Call",
                TextColor = Color.White
            };
            CallBttn.Clicked += CallFromHowItWorks;
            callButtonsLayout.Children.Add(CallBttn);
            popupLayout.Children.Add(callButtonsLayout);

            popupScroll.Content = popupLayout;
            popupFrame.Content = popupScroll;
            howPopup.Content = popupFrame;
            pageLayout.Children.Add(howPopup);

            Content = pageLayout;
        }

        /// <summary>
        /// One row of the contact choice list: a check box bound two-way to IsChecked, so a tap on
        /// the row (ContactTapped) and a tap on the box change the same value, and the contact's
        /// text beside it.
        /// </summary>
        private object CreateContactCell()
        {
            var rowLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(12)
            };

            var box = new CheckBox
            {
                WidthRequest = 25,
                HeightRequest = 25,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(10, 0, 10, 0)
            };
            // Two-way, so ticking the box writes straight back to the item's IsChecked. This is
            // the value the send step can read.
            box.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked", BindingMode.TwoWay));
            rowLayout.Children.Add(box);

            var contactLabel = new Label
            {
                FontSize = 13,
                TextColor = Color.Black,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.WordWrap
            };
            // The label holds no text of its own. A recycled row shows whatever ContactText the
            // current item holds.
            contactLabel.SetBinding(Label.TextProperty, new Binding("ContactText"));
            rowLayout.Children.Add(contactLabel);

            // The list's DataTemplate needs a cell, so the row layout becomes the View of this
            // cell rather than being returned directly.
            return new CustomViewCellRenderer { View = rowLayout };
        }
    }
}
