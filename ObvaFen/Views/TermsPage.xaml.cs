/*
 * Runs a dialer-style home page. Header buttons and the search box hand off to the phone book page
 * by setting flags on a shared singleton, while the embedded keypad passes a dialed number back to
 * CallNumberFromKeyboard. That number goes either to an explanatory popup or straight to
 * OpenDialogWindow, depending on a stored preference that a checkbox toggles. iOS opens the system
 * dialer at once, while Android asks for confirmation first; both record a zero-minute runtime
 * call history entry on a background task. The balance text is refreshed on appearing and again
 * whenever a GET_BALANCE message arrives while the page is registered for callbacks.
 */
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.singltones;
using ObvaFen.Services.Enums;
using ObvaFen.ViewModels;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TermsPage : ContentPage
    {
        /// <summary>
        /// True means the how-it-works popup is skipped. It is loaded from the "isNeedShowHowIt"
        /// preference and written back only when the popup is closed.
        /// </summary>
        bool dontShowHowIt;

        /// <summary>
        /// The local number from LocalPhonePair.local; this, not the target, is what the system
        /// dialer receives.
        /// </summary>
        private string _numberToCall;
        /// <summary>
        /// The number the user dialed (LocalPhonePair.phone), kept only for the call history
        /// record.
        /// </summary>
        private string _targetNumber;
        /// <summary>
        /// Destination country of the pending call. It keeps the previous value when a new pair has
        /// no country and is set to null after history is recorded.
        /// </summary>
        private CountryFlagModel _lastCalledCountry;

        /// <summary>
        /// Captured once as the flag binding source, so replacing MyNumber.Country later does not
        /// change which object the flag follows.
        /// </summary>
        private CountryFlagModel _myCountry;

        private KeyboardViewModel _keyboardViewModel;
        private SettingsViewModel _viewModel;

        public TermsPage()
        {
            InitializeComponent();

			_keyboardViewModel = BindingContext as KeyboardViewModel;

			RecentCalls.Clicked += (sender, e) =>{
				// Flags on the CustomizerOfUIElements singleton are set before NavigateFromMenu,
				// so they are already in place when the phone book page is navigated to.
				CustomizerOfUIElements.GetInstance().IsRecentOpen = false;

				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			};

			AllContacts.Clicked += (sender, e) =>{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);


			};

            // Hides the navigation bar, and on iOS keeps the content inside the safe area insets.
            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            // A missing preference reads as false, so the popup is shown until the user checks the
            // box.
            dontShowHowIt = Preferences.Get("isNeedShowHowIt", false);
            ShowAgainCheck.IsChecked = dontShowHowIt;

            MenuButton.Clicked += (sender, e) =>
            {
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).ShowSideMenu();
            };

            _myCountry = MessageManager.GetInstance().MyNumber.Country;
            MyFlag.SetBinding(Image.SourceProperty, new Binding("ImagePath", source: _myCountry));

            AllContacts.Clicked += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };
            RecentCalls.Clicked += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };
            // Focusing the search box does not search here; it only navigates with IsSearchFocused
            // set.
            Search.Focused += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsSearchFocused = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };
            AddContact.Clicked += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };
            KeyboardOpen.Clicked += (sender, e) =>
            {
                // The field is read when the button is clicked, so this uses the view model
                // created below rather than the result of the earlier cast.
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };
            // The keypad calls back with a LocalPhonePair when the user dials.
            Keyboard.CallFromKeyboard = CallNumberFromKeyboard;
            // The keypad bindings and the swipe handler all target this instance, and
            // OnSizeAllocated feeds it the page height.
            _keyboardViewModel = new KeyboardViewModel();
            Keyboard.SetBinding(PhoneKeyboardCustom.DefaultHeightProperty, new Binding("DefaultHeight", source: _keyboardViewModel));
            Keyboard.SetBinding(PhoneKeyboardCustom.IsSlideOpenProperty, new Binding("IsSlide", source: _keyboardViewModel));

            // A downward swipe on the keypad layout runs the same close command as the close
            // button.
            SwipeGestureRecognizer swipeBottomKeyPad = new SwipeGestureRecognizer { Direction = SwipeDirection.Down };
            swipeBottomKeyPad.Swiped += (sender, e) =>
            {
                _keyboardViewModel.CloseTappedCommand.Execute(null);
            };
            Keyboard.GetLayout().GestureRecognizers.Add(swipeBottomKeyPad);

            // The XAML bindings, including the balance text, resolve against this settings view
            // model rather than the keypad one.
            BindingContext = _viewModel = new SettingsViewModel();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            // The search box takes the width left after the menu, add and flag buttons plus a
            // 30-unit margin; for example, 375 - 40 - 40 - 30 - 30 = 235.
            Search.WidthRequest = width - MenuButton.WidthRequest - AddContact.WidthRequest - MyFlag.WidthRequest - 30;
            base.OnSizeAllocated(width, height);

            // The keypad's DefaultHeight binding follows the page height on each layout pass.
            _keyboardViewModel.DefaultHeight = height;
            Keyboard.WidthRequest = width;
        }
        protected override void OnAppearing()
        {
            // Paired with the unregister call in OnDisappearing, so balance messages update this
            // page only while it is shown.
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
            _viewModel.IsContactsChooseOpened = false;
            // The "0.00" format with invariant culture turns 12.5 into "$12.50" whatever the
            // device locale.
            _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            base.OnAppearing();
            // The number display is refreshed only when the keypad is showing.
            if (Keyboard.IsVisible)
            {
                Keyboard.RefreshNumberView();
            }
        }
        protected override void OnDisappearing()
        {
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
            base.OnDisappearing();
        }

        private void HandleCallBack(MessageType type, object message)
        {
            // Messages of any other type are ignored.
            if (type == MessageType.GET_BALANCE)
            {
                _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                // The null-conditional invoke does nothing when no rates listener is set.
                NumbersManager.GetInstance().OnRatesLoadedCallBack?.Invoke();
            }
        }

        public void CallNumberFromKeyboard(LocalPhonePair Number)
        {
            // This bold label is what the popup shows as the number being called.
            Label number = new Label { Text = Number.phone, HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold, FontSize = 15 };
            // A null country leaves the previously stored destination country in place.
            if (Number.country != null)
            {
                _lastCalledCountry = Number.country;
            }
            // The field and UI updates are marshalled to the main thread, so the keypad callback
            // can arrive from any thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                _targetNumber = Number.phone;
                // The keypad is closed before the popup or dialer appears.
                _keyboardViewModel.CloseTappedCommand.Execute(null);
                _numberToCall = Number.local;
                CallPhoto.IsVisible = false;
                CallName.IsVisible = false;

                // The text names the target phone, while the dialer later receives the local
                // number.
                CMobileDiscr.Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to " + Number.phone + ".";
                ShowHowItWorks(number);
            });
        }

        private void ShowHowItWorks(View numberView)
        {
            if (!dontShowHowIt)
            {
                // Clearing first means only the latest number is shown.
                NumberLayout.Children.Clear();
                NumberLayout.Children.Add(numberView);
                howPopup.IsVisible = true;
            }
            else
            {
                // With the popup disabled, the flow goes straight to dialing.
                OpenDialogWindow();
            }
            
        }

        private void CancelHowItWorks(object sender, EventArgs e)
        {
            // The checkbox is persisted only here, so the cancel path and the call path both save
            // it.
            dontShowHowIt = ShowAgainCheck.IsChecked;
            Preferences.Set("isNeedShowHowIt", dontShowHowIt);
            howPopup.IsVisible = false;
        }

        private void CallFromHowItWorks(object sender, EventArgs e)
        {
            // Null arguments are fine because CancelHowItWorks ignores sender and args.
            CancelHowItWorks(null,null);
            OpenDialogWindow();
        }

        private void OpenDialogWindow()
        {
            // Platforms other than iOS and Android match neither case, so nothing is dialed or
            // recorded.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // The history entry is built on a background task with zero minutes and price
                    // and IsRuntime true. CallDateTime is UTC in invariant yyyy-MM-ddTHH:mm:ss
                    // form with no zone suffix.
                    Task.Run(() => { NumbersManager.GetInstance().AddRuntimeCallHistory(
                        new Services.Messages.CallHistoryMessageModel()
                        {
                            CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                            LocalNumber = _numberToCall,
                            TargetNumber = _targetNumber,
                            SellType = "",
                            CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                            CountryToISO = _lastCalledCountry?.ISO,
                            CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            Minutes = 0,
                            Price = 0,
                            IsRuntime = true
                        }
                    ); _lastCalledCountry = null;});
                    try
                    {
                        // PhoneDialer throws ArgumentNullException for null or white space, so an
                        // empty number still fails. Every failure here is only written to the
                        // console.
                        PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException)
                    {
                        Console.WriteLine("ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException)
                    {
                        Console.WriteLine("ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                    break;
                case Device.Android:
                    // Android asks for confirmation in an alert before recording or dialing.
                    OpenAndroidAlert();
                    break;
            }
        }
        private void OpenAndroidAlert()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The alert has an empty title, shows the local number, and returns true only when
                // Call is tapped.
                var answer = await DisplayAlert("", _numberToCall, "Call", "Cancel");
                // On Cancel nothing is recorded and _lastCalledCountry keeps its value for the
                // next attempt.
                if (answer)
                {
                    Task.Run(() => { NumbersManager.GetInstance().AddRuntimeCallHistory(
                        new Services.Messages.CallHistoryMessageModel()
                        {
                            CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                            LocalNumber = _numberToCall,
                            TargetNumber = _targetNumber,
                            SellType = "",
                            CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                            CountryToISO = _lastCalledCountry?.ISO,
                            CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            Minutes = 0,
                            Price = 0,
                            IsRuntime = true
                        }
                    ); _lastCalledCountry = null;});
                    try
                    {
                        PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException)
                    {
                        Console.WriteLine("ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException)
                    {
                        Console.WriteLine("ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            });
        }

        private void BalanceTapped(object sender, EventArgs e)
        {
            // The flag is set before sending and nothing on this page resets it, so later taps
            // send no further deposit requests.
            if (!ProfileManager.GetInstance().IsRefRequestSended)
            {
                ProfileManager.GetInstance().IsRefRequestSended = true;
                // The request path is the description attached to the DEPOSIT_REF_GET enum value,
                // and the same value is passed as the message type.
                MessageManager.GetInstance().SendMessage(RequestType.GET, MessageType.DEPOSIT_REF_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.DEPOSIT_REF_GET);
            };
        }

        private void TermsTapped(object sender, EventArgs e)
        {
            // SystemPreferred lets the platform choose its preferred browser presentation.
            Browser.OpenAsync(new Uri("https://www.vendor.example/service/TermsOfService"), BrowserLaunchMode.SystemPreferred);
        }

        private void PrivacyTapped(object sender, EventArgs e)
        {
            // The privacy policy opens the same way as the terms.
            Browser.OpenAsync(new Uri("https://www.vendor.example/service/PrivacyPolicy"), BrowserLaunchMode.SystemPreferred);
        }
    }
}
