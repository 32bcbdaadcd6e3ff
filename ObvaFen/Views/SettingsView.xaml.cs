/*
 * Settings-style hub page that shows the user's balance and country flag, sends navigation
 * requests to the phone book page, and hosts a sliding dial keyboard. Dialing starts when the
 * keyboard invokes CallNumberFromKeyboard, which stores the numbers and either shows an
 * explanatory popup or goes straight to OpenDialogWindow, depending on a persisted checkbox. On
 * iOS the dialer opens at once; on Android the user confirms in an alert first. Before the dialer
 * opens, a runtime call-history entry is queued on a background task. Message callbacks are
 * registered only between OnAppearing and OnDisappearing, so balance updates reach the page only
 * while it is visible.
 */
using System;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using ObvaFen.Services.Messages;
using ObvaFen.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using System.Globalization;
using System.Threading.Tasks;
using PhoneNumbers;

namespace ObvaFen.Views
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsView : ContentPage
    {
        /// <summary>
        /// When true, calls skip the popup and go straight to the dialer; loaded from preferences
        /// in the constructor and rewritten whenever the popup closes.
        /// </summary>
        private bool dontShowHowIt = false;

        /// <summary>
        /// Forwarding number passed to the dialer, taken from LocalPhonePair.local.
        /// </summary>
        private string _numberToCall;
        /// <summary>
        /// Number the user actually wants to reach, recorded as TargetNumber in call history.
        /// </summary>
        private string _targetNumber;

        /// <summary>
        /// Country of the last dialed number; it keeps its previous value when a new pair has no
        /// country, and the history task clears it after use.
        /// </summary>
        private CountryFlagModel _lastCalledCountry;

        private CountryFlagModel _myCountry;

        private KeyboardViewModel _keyboardViewModel;
        private SettingsViewModel _viewModel;

        public SettingsView()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);

            // Restores the checkbox state so the user's popup choice survives app restarts.
            dontShowHowIt = Preferences.Get("isNeedShowHowIt", false);
            ShowAgainCheck.IsChecked = dontShowHowIt;

            // Relies on the main page being a NavigationPage whose root page is MainPage.
            this.MenuButton.Clicked += delegate
            {
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).ShowSideMenu();
            };

            _myCountry = MessageManager.GetInstance().MyNumber.Country;
            // The binding uses _myCountry as its source, so the flag image follows ImagePath
            // changes on that object.
            MyFlag.SetBinding(Image.SourceProperty, new Binding("ImagePath", source: _myCountry));

            // Each phone-book entry point sets flags on the shared CustomizerOfUIElements
            // singleton before navigating, so the phone book page knows whether to open recents,
            // focus search or start adding a contact.
            AllContacts.Clicked += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            RecentCalls.Clicked += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            this.Search.Focused += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsSearchFocused = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            AddContact.Clicked += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            // The handler reads _keyboardViewModel when clicked, so assigning it a few lines later
            // is fine: no click can arrive before the constructor finishes.
            KeyboardOpen.Clicked += delegate
            {
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };

            // This callback is the only entry into the dialing flow from the keyboard.
            Keyboard.CallFromKeyboard = CallNumberFromKeyboard;

            _keyboardViewModel = new KeyboardViewModel();
            Keyboard.SetBinding(PhoneKeyboardCustom.DefaultHeightProperty, new Binding("DefaultHeight", source: _keyboardViewModel));
            Keyboard.SetBinding(PhoneKeyboardCustom.IsSlideOpenProperty, new Binding("IsSlide", source: _keyboardViewModel));

            // Swiping down on the keyboard layout closes it through the same command used after a
            // number is chosen.
            var swipeGesture = new SwipeGestureRecognizer();
            swipeGesture.Direction = SwipeDirection.Down;
            swipeGesture.Swiped += (sender, e) =>
            {
                _keyboardViewModel.CloseTappedCommand.Execute(null);
            };
            Keyboard.GetLayout().GestureRecognizers.Add(swipeGesture);

            BindingContext = _viewModel = new SettingsViewModel();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Search takes the width left after the three fixed-width controls and 30 units of
            // spacing; for example, width 400 with widths of 40, 40 and 30 leaves 400-40-40-30-30
            // = 260.
            Search.WidthRequest = width
                                - MenuButton.WidthRequest
                                - AddContact.WidthRequest
                                - MyFlag.WidthRequest
                                - 30;
            base.OnSizeAllocated(width, height);

            // DefaultHeight is bound to the keyboard, so the keyboard's height tracks the page
            // height.
            _keyboardViewModel.DefaultHeight = height;
            Keyboard.WidthRequest = width;
        }

        protected override void OnAppearing()
        {
            // Paired with UnregisterCallBack in OnDisappearing, so HandleCallBack runs only while
            // the page is shown.
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);

            _viewModel.IsContactsChooseOpened = false;
            // Invariant culture with "0.00" makes a balance of 12.5 show as "$12.50" with a dot,
            // whatever the device locale.
            _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);
            base.OnAppearing();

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

        private void HandleCallBack(MessageType type, Object message)
        {
            // Only GET_BALANCE is handled; every other message type is ignored. The rates callback
            // is invoked only if one is set.
            if (type == MessageType.GET_BALANCE)
            {
                _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);
                NumbersManager.GetInstance().OnRatesLoadedCallBack?.Invoke();
            }
        }

        public void CallNumberFromKeyboard(LocalPhonePair Number)
        {
            // This label is the view later placed inside the popup's NumberLayout.
            Label number = new Label()
            {
                Text = Number.phone,
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };

            if (Number.country != null)
            {
                _lastCalledCountry = Number.country;
            }

            // The rest touches UI elements, so it is marshalled onto the main thread.
            Device.BeginInvokeOnMainThread(
            () =>
            {
                _targetNumber = Number.phone;
                _keyboardViewModel.CloseTappedCommand.Execute(null);
                _numberToCall = Number.local;

                CallPhoto.IsVisible = false;
                CallName.IsVisible = false;

                // The explanatory text embeds the target number, not the forwarding number.
                CMobileDiscr.Text = "ObvaFen uses forwarding numbers to connect calls. " +
                                            $"On the next screen, you will see the forwarding number. Tap Call and we will connect you to {Number.phone}.";
                ShowHowItWorks(number);
            }
            );
        }

        private void ShowHowItWorks(View numberView)
        {
            // After the popup is shown, the method returns; the dialer opens only if the user then
            // taps Call, which runs CallFromHowItWorks.
            if (dontShowHowIt == false)
            {
                NumberLayout.Children.Clear();
                NumberLayout.Children.Add(numberView);
                howPopup.IsVisible = true;
                return;
            }

            OpenDialogWindow();
        }

        private void CancelHowItWorks(object sender, EventArgs e)
        {
            // The checkbox is saved whichever button closed the popup.
            dontShowHowIt = ShowAgainCheck.IsChecked;
            Preferences.Set("isNeedShowHowIt", dontShowHowIt);
            howPopup.IsVisible = false;
        }

        private void CallFromHowItWorks(object sender, EventArgs e)
        {
            // Passing nulls is fine because CancelHowItWorks ignores its arguments.
            CancelHowItWorks(null, null);
            OpenDialogWindow();
        }

        private void OpenDialogWindow()
        {
            // Only iOS and Android are handled; on any other platform nothing happens.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // The history entry is written on a background task with zero minutes and
                    // price, IsRuntime set, and a UTC timestamp such as "2000-01-31T13:05:00". It
                    // runs concurrently with the dialer call below.
                    Task.Run(
                        () =>
                        {
                            NumbersManager.GetInstance().AddRuntimeCallHistory(new CallHistoryMessageModel() 
                            {
                                CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                                LocalNumber = _numberToCall,
                                TargetNumber = _targetNumber,
                                SellType = "",
                                CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                                CountryToISO = _lastCalledCountry?.ISO,
                                CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                                Minutes = 0,
                                Price = 0.00d,
                                IsRuntime = true
                            }
                            );

                            _lastCalledCountry = null;
                        }
                    );

                     try
                     {
                        // Dialer exceptions are written to the console only; the user sees no
                        // error.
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
                    // Android asks for confirmation before recording history and dialing.
                    OpenAndroidAlert();
                    break;

            }
        }

        private void OpenAndroidAlert()
        {
            Device.BeginInvokeOnMainThread(async () =>
           {
               // The alert shows the forwarding number, and only "Call" proceeds; "Cancel" records
               // nothing.
               var answer = await DisplayAlert("", _numberToCall, "Call", "Cancel");
               if (answer == true)
               {
                    Task.Run(
                        () =>
                        {
                            NumbersManager.GetInstance().AddRuntimeCallHistory(new CallHistoryMessageModel()
                            {
                                CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                                LocalNumber = _numberToCall,
                                TargetNumber = _targetNumber,
                                SellType = "",
                                CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                                CountryToISO = _lastCalledCountry?.ISO,
                                CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                                Minutes = 0,
                                Price = 0.00d,
                                IsRuntime = true
                            }
                            );

                            _lastCalledCountry = null;
                        }
                    );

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
           }
           );
        }

        /// <summary>
        /// Runs off the UI thread. It resets stored tokens, profile, number, timestamps and balance
        /// to empty or zero values, clears the local databases, resets the token-refresh flags, and
        /// then sends the logout request.
        /// </summary>
        private void Logout(object sender, EventArgs e)
        {
            Task.Run(
                () =>
                {
                    Preferences.Set("accessToken", "");
                    Preferences.Set("refreshToken", "");
                    Preferences.Set("myProfile", "");
                    Preferences.Set("myNumber", "");
                    Preferences.Set("updateTime", (long)0);
                    Preferences.Set("ratesRequestTime", (long)0);
                    Preferences.Set("balance", (double)0);

                    DataBaseManager.GetInstance().ClearBases();

                    // These two flags are reset so that the token-refresh state starts over after
                    // logout.
                    MessageManager.GetInstance().IsTokenRefreshSended = false;
                    MessageManager.GetInstance().IsTokenRefreshed = true;

                    MessageManager.GetInstance().SendMessage(
                        RequestType.GET,
                        MessageType.LOGOUT_GET.GetEnumDescription(),
                        ContentType.NONE,
                        null,
                        MessageType.LOGOUT_GET
                    );
                }
            );
        }

        private void BalanceTapped(object sender, EventArgs e)
        {
            // The flag blocks repeated taps from sending duplicate deposit-reference requests. It
            // is set before sending and is not cleared here.
            if (ProfileManager.GetInstance().IsRefRequestSended == false)
            {
                ProfileManager.GetInstance().IsRefRequestSended = true;
                MessageManager.GetInstance().SendMessage(
                                RequestType.GET,
                                MessageType.DEPOSIT_REF_GET.GetEnumDescription(),
                                ContentType.NONE,
                                null,
                                MessageType.DEPOSIT_REF_GET
                            );
            }
        }
    }
}
