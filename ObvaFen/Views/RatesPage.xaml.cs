/*
 * Drives a rates screen that lists per-country rates, filters them by typed text, shows the user's
 * balance and places calls from a slide-up dial pad. The constructor wires gestures, buttons and
 * bindings between the page, a KeyboardViewModel and a RatesViewModel, and several buttons hand
 * off to the phone book through the root MainPage. A number dialed on the pad reaches
 * CallNumberFromKeyboard, which stores it in page fields and then either shows an explanation
 * popup or goes straight to OpenDialogWindow, depending on a saved preference. Dialing records a
 * runtime call-history entry on a background task and opens the platform dialer, after a
 * confirmation alert on Android. The message callback is registered only between OnAppearing and
 * OnDisappearing and keeps the balance text current.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RatesPage : ContentPage
    {
        /// <summary>
        /// True means the explanation popup is skipped; it mirrors the stored "isNeedShowHowIt"
        /// preference and the ShowAgainCheck box.
        /// </summary>
        private bool dontShowHowIt;
        /// <summary>
        /// The call state is split across fields: CallNumberFromKeyboard fills them, and
        /// OpenDialogWindow and OpenAndroidAlert read them later, so a new pad call overwrites any
        /// pending values.
        /// </summary>
        private string _numberToCall;
        private string _targetNumber;
        /// <summary>
        /// Holds the destination country until the history entry is built, then the background task
        /// resets it to null.
        /// </summary>
        private CountryFlagModel _lastCalledCountry;
        private CountryFlagModel _myCountry;

        private KeyboardViewModel _keyboardViewModel;
        RatesViewModel _viewModel;
        public RatesPage()
        {
	        NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();

            Search.SetFields("Code", "Name");
			// This first instance gets the keyboard and the two header views, and the pad's
			// TappedCommand below is taken from it.
			_keyboardViewModel = new KeyboardViewModel(Keyboard, AddContact, MyFlag);

			Keyboard.TappedCommand = _keyboardViewModel.ButtonTappedCommand;
			Keyboard.CloseCommand = new Command(() => _keyboardViewModel.CloseTappedCommand.Execute(null));

			SearchBarFrame.Scale = KeyboardCustomiz.GetInstance().GetScale();
			// Only the top padding changes, to PercentageToHeight(10); the other three sides keep
			// their values from the XAML.
			NumberLayout.Padding = new Thickness(NumberLayout.Padding.Left, SizeCustomizManager.GetInstance().PercentageToHeight(10), NumberLayout.Padding.Right, NumberLayout.Padding.Bottom);
			// Swiping up on the search bar opens the dial pad, and a swipe down on the pad
			// (Keyboard.CloseCommand above) closes it.
			SwipeGestureRecognizer swipeGestureUp = new SwipeGestureRecognizer { Direction = SwipeDirection.Up };
			swipeGestureUp.Swiped += (sender, e) => _keyboardViewModel.SlideOpenCommand.Execute(null);
			SearchBarFrame.GestureRecognizers.Add(swipeGestureUp);

			Search.TextChanged += (object sender, TextChangedEventArgs e) => {
				Search.search(e.NewTextValue);
			};
			KeyboardOpen.BackGroundClickCommand = new Command(()=> _keyboardViewModel.SlideOpenCommand.Execute(null));

            SwipeGestureRecognizer swipeGestureDown = new SwipeGestureRecognizer { Direction = SwipeDirection.Down };
            swipeGestureDown.Swiped += (sender, e) => _keyboardViewModel.CloseTappedCommand.Execute(null);
            Keyboard.GestureRecognizers.Add(swipeGestureDown);

            // These handlers require the app's MainPage to be a NavigationPage whose RootPage is a
            // MainPage, because the as casts give null otherwise.
            MenuButton.BackGroundClickCommand = new Command(() => (((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).ShowSideMenu());

            RecentCalls.BackGroundClickCommand = new Command(() =>
            {
	            // IsRecentOpen and IsAddClicked are shared singleton flags that the phone book
	            // page gets after NavigateFromMenu, so they must be set before navigating.
	            CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
				(((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            });
			AllContacts.BackGroundClickCommand = new Command(() =>
			{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
				(((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			});
			AddContact.BackGroundClickCommand = new Command(() =>
			{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
				CustomizerOfUIElements.GetInstance().IsAddClicked = true;
				(((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			});

            NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<iOS>(), true);

            // The default of false means the popup is shown until the user checks the box and
            // closes it.
            dontShowHowIt = Preferences.Get("isNeedShowHowIt", false);
            ShowAgainCheck.IsChecked = dontShowHowIt;

            MenuButton.Clicked += delegate
            {
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).ShowSideMenu();
            };
            // The flag image is bound to this country object, so changes to its ImagePath are
            // shown without resetting the source.
            _myCountry = MessageManager.GetInstance().MyNumber.Country;
            MyFlag.SetBinding(Image.SourceProperty, new Binding("ImagePath", converter: null, converterParameter: null,
                stringFormat: null, source: _myCountry));
            AllContacts.Clicked += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                (((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType
                    .PHONE_BOOK_PAGE);
            };
            RecentCalls.Clicked += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
                (((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType
                    .PHONE_BOOK_PAGE);
            };
            AddContact.Clicked += delegate
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                (((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType
                    .PHONE_BOOK_PAGE);
            };
            KeyboardOpen.Clicked += delegate
            {
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };
            Keyboard.CallFromKeyboard = CallNumberFromKeyboard;
            // The lambdas wired above read this field when they run, so from here on they reach
            // this second instance, while Keyboard.TappedCommand keeps the command taken from the
            // first.
            _keyboardViewModel = new KeyboardViewModel();
            // OnSizeAllocated writes the page height into DefaultHeight, and this binding passes
            // it on to the keyboard control.
            Keyboard.SetBinding(PhoneKeyboardCustom.DefaultHeightProperty,
                new Binding("DefaultHeight", source: _keyboardViewModel));
            Keyboard.SetBinding(PhoneKeyboardCustom.IsSlideOpenProperty,
                new Binding("IsSlide", source: _keyboardViewModel));

            SwipeGestureRecognizer swipeGestureRecognizerIt = new SwipeGestureRecognizer
            {
                Direction = SwipeDirection.Down
            };
            swipeGestureRecognizerIt.Swiped += ((sender, e) =>
            {
                _keyboardViewModel.CloseTappedCommand.Execute(null);
            });
            // This third down-swipe recognizer sits on the keyboard's inner layout, so a swipe
            // there also closes the pad.
            Keyboard.GetLayout().GestureRecognizers.Add(swipeGestureRecognizerIt);

            // The view model is assigned last, after all controls are wired, and OnAppearing
            // relies on it being set.
            BindingContext = _viewModel = new RatesViewModel();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // The search bar fills the row left by the three header controls and a 30-unit margin.
            // For example, a width of 400 with three 40-wide controls gives 400 - 120 - 30 = 250.
            Search.WidthRequest = width - MenuButton.WidthRequest - AddContact.WidthRequest - MyFlag.WidthRequest - 30;
            base.OnSizeAllocated(width, height);
            _keyboardViewModel.DefaultHeight = height;
            Keyboard.WidthRequest = width;
        }

        protected override void OnAppearing()
        {
            // Registration is paired with the unregister in OnDisappearing, so balance messages
            // update this page only while it is on screen.
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);

            // The invariant "0.00" format always gives two decimals with a dot, so a balance of
            // 12.5 shows as "$12.50" whatever the device locale.
            _viewModel.Balance = "$" +
                                 ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);

            base.OnAppearing();

            // Rates load only on the first appearance or when the list is empty, so coming back to
            // the page keeps the loaded list.
            if (_viewModel.RatesItems.Count == 0)
            {
                _viewModel.LoadRates.Execute(null);
            }

            if (Keyboard.IsVisible)
            {
                Keyboard.RefreshNumberView();
            }
        }

        protected override void OnDisappearing()
        {
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
            // Clearing the text resets the search, so the page reopens with an empty query.
            Search.Text = "";
            Search.Unfocus();
            base.OnDisappearing();
        }

        private void HandleCallBack(MessageType type, object message)
        {
            // Every message type except GET_BALANCE is ignored here.
            if (type == MessageType.GET_BALANCE)
            {
                _viewModel.Balance = "$" +
                                     ProfileManager.GetInstance().Balance.ToString("0.00",
                                         CultureInfo.InvariantCulture);
                // The null-conditional call does nothing when no rates-loaded callback is set.
                NumbersManager.GetInstance().OnRatesLoadedCallBack?.Invoke();
            }
        }


        public void CallNumberFromKeyboard(LocalPhonePair Number)
        {
            
            // The label is built now but is placed in NumberLayout only if the explanation popup
            // is shown.
            Label number = new Label()
            {
                Text = Number.phone,
                HorizontalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = 15
            };

            // A null country leaves the field unchanged, which is null after any call already
            // logged.
            if (Number.country != null)
            {
                _lastCalledCountry = Number.country;
            }

            // The field writes and UI changes run on the main thread, so a call from another
            // thread still updates the popup safely in order.
            Device.BeginInvokeOnMainThread(() =>
            {
                _targetNumber = Number.phone;
                // The pad is closed before the popup or dialer appears.
                _keyboardViewModel.CloseTappedCommand.Execute(null);
                _numberToCall = Number.local;
                CallPhoto.IsVisible = false;
                CallName.IsVisible = false;
                CMobileDiscr.Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to " + Number.phone + ".";
                ShowHowItWorks(number);
            });
        }

        private void ShowHowItWorks(View numberView)
        {
            if (!dontShowHowIt)
            {
                // NumberLayout shows only the number being called, so its old children are removed
                // first.
                NumberLayout.Children.Clear();
                NumberLayout.Children.Add(numberView);
                howPopup.IsVisible = true;
            }
            else
            {
                OpenDialogWindow();
            }
        }

        private void CancelHowItWorks(object sender, EventArgs e)
        {
            // Closing the popup saves the checkbox, so a checked box skips the popup on every
            // later call, across app restarts.
            dontShowHowIt = ShowAgainCheck.IsChecked;
            Preferences.Set("isNeedShowHowIt", dontShowHowIt);
            howPopup.IsVisible = false;
        }

        private void CallFromHowItWorks(object sender, EventArgs e)
        {
            // Null arguments are fine because CancelHowItWorks ignores them. Its preference save
            // runs before the dialer opens.
            CancelHowItWorks(null, null);
            OpenDialogWindow();
        }

        private void OpenDialogWindow()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // The history task runs at the same time as the dialer below, so opening the
                    // dialer does not wait for the history entry.
                    Task.Run(() =>
                    {
                        NumbersManager.GetInstance()
                            .AddRuntimeCallHistory(new CallHistoryMessageModel()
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
                            });
                        // This reset runs after the entry has already read the destination ISO, so
                        // that entry keeps its country.
                        _lastCalledCountry = null;
                    });
                    // Make a phone call
                    try
                    {
                        // The ?? turns a null number into an empty string. Any failure is only
                        // written to the console, and the page state stays as it was.
                        PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException)
                    {
                        Console.WriteLine($"ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException)
                    {
                        Console.WriteLine($"ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                    break;
                case Device.Android:
                    // Android shows its own confirmation alert before it logs the call or dials.
                    OpenAndroidAlert();
                    break;
                // UWP does nothing: the call is neither logged nor dialed.
                case Device.UWP:
                    break;
            }
        }

        private void OpenAndroidAlert()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The alert shows the forwarding number. Cancel returns false and skips both the
                // history entry and the dialer.
                if (await DisplayAlert("", _numberToCall, "Call", "Cancel"))
                {
                    Task.Run(() =>
                    {
                        NumbersManager.GetInstance()
                            .AddRuntimeCallHistory(new CallHistoryMessageModel()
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
                            });
                        _lastCalledCountry = null;
                    });
                    try
                    {
                        PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException)
                    {
                        Console.WriteLine($"ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException)
                    {
                        Console.WriteLine($"ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            });
        }

        private void RateTapped(object sender, ItemTappedEventArgs args)
        {
            if (args.Item == null) return;
            Search.Unfocus();
            // The as cast gives null when the tapped item is not a RatesView, and that null is
            // passed to the view model as it is.
            _viewModel.HideOrShowRates(args.Item as RatesView);
        }


        private void BalanceTapped(object sender, EventArgs e)
        {
            // The flag allows only one DEPOSIT_REF_GET request, and nothing here sets it back to
            // false, so later taps send nothing.
            if (!ProfileManager.GetInstance().IsRefRequestSended)
            {
                ProfileManager.GetInstance().IsRefRequestSended = true;
                MessageManager.GetInstance().SendMessage(RequestType.GET,
                    EnumHelper.GetEnumDescription(MessageType.DEPOSIT_REF_GET), ContentType.NONE, null,
                    MessageType.DEPOSIT_REF_GET);
            }
        }


        private void OnTextChanged(object sender, EventArgs e)
        {
            var text = (sender as SearchBar).Text;
            if (text != null)
            {
                if (text.Length > 0)
                {
                        // Text that holds the old text narrows the current list in place, because
                        // every remaining entry already matched the old text; any other change can
                        // bring entries back, so that branch rebuilds from the full store instead.
                        if ((e as TextChangedEventArgs).OldTextValue == null || (e as TextChangedEventArgs).NewTextValue.ToLower().Contains((e as TextChangedEventArgs).OldTextValue.ToLower()))
                        {
                            // RemoveAt(id--) keeps the index on the entry that moved into the gap.
                            // For example, with [A, B, C], removing B at index 1 sets id to 0, and
                            // the loop step moves it back to 1, which is now C.
                            for (int id = 0; id < _viewModel.RatesItems.Count; id++)
                            {
                                if (!_viewModel.RatesItems[id].CountryName.ToLower().Contains(Search.Text.ToLower()))
                                {
                                _viewModel.RatesItems.RemoveAt(id--);
                                }
                            }
                            
                    }
                        else
                        {
                        // Deleting text can bring back rows that were removed, so the list is
                        // rebuilt from RatesStore, sorted by country name, keeping only names that
                        // contain the text.
                        this._viewModel.RatesItems.Clear();
                        foreach (RatesView country in _viewModel.RatesStore.Items.OrderBy(x => x.CountryName))
                            {
                                if (country.CountryName.ToLower().Contains(Search.Text.ToLower()))
                                {
                                    _viewModel.RatesItems.Add(country);
                                }
                            }
                    }
                   
                }
                else
                {
                    // An empty query restores every stored rate in name order, and the ?. skips
                    // the list work when RatesItems is null.
                    _viewModel.RatesItems?.Clear();
                    foreach (RatesView country in _viewModel.RatesStore.Items.OrderBy(x => x.CountryName))
                    {
                        _viewModel.RatesItems?.Add(country);
                    }
                }
            }
            else
            {
                _viewModel.RatesItems?.Clear();
                foreach (RatesView country in _viewModel.RatesStore.Items.OrderBy(x => x.CountryName))
                {
                    _viewModel.RatesItems?.Add(country);
                }
            }
        }
    }
}
