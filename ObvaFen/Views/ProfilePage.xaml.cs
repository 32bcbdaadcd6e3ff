/*
 * Runs the profile screen: it shows the user's profile and balance, lets the user edit the profile
 * and pick an avatar photo, and starts calls from a slide-up keypad. The constructor wires the
 * buttons and the keypad, and OnAppearing and OnDisappearing register and unregister
 * HandleCallBack with MessageManager so that profile and balance replies update ProfileViewModel
 * while the page is shown. A keypad call goes through CallNumberFromKeyboard, which stores the
 * numbers in fields, then ShowHowItWorks, then OpenDialogWindow, where the call is logged and the
 * dialer opens. The flag in Preferences decides whether the explanation popup appears before the
 * dialer.
 */
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Services.Enums;
using ObvaFen.Services;
using ObvaFen.Services.Interfaces;
using Plugin.Media;
using System.IO;
using System.Threading.Tasks;
using System.Globalization;
using ObvaFen.Models;
using System.Timers;
using Plugin.Connectivity;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.ContactService;
using Plugin.ContactService.Shared;
using Application = Xamarin.Forms.Application;
using FFImageLoading.Forms;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ContentPage
    {
        /// <summary>
        /// Bound as the page's BindingContext at the end of the constructor; the edit, save,
        /// balance and callback code all change it.
        /// </summary>
        private ProfileViewModel _viewModel;
        private CountryFlagModel _myCountry;
        /// <summary>
        /// Drives the keypad's slide state and height through bindings; closing and opening the
        /// keypad go through its commands.
        /// </summary>
        private KeyboardViewModel _keyboardViewModel;
        /// <summary>
        /// _numberToCall is the local forwarding number passed to the dialer and stored as
        /// LocalNumber; _targetNumber is the number the user entered, stored as TargetNumber.
        /// </summary>
        private string _numberToCall, _targetNumber;
        /// <summary>
        /// Country of the most recent keypad call; it is written to the history entry as
        /// CountryToISO and then reset to null.
        /// </summary>
        private CountryFlagModel _lastCalledCountry;

        /// <summary>
        /// When true, the how-it-works popup is skipped and the dialer opens right away; its value
        /// comes from the preference and from ShowAgainCheck.
        /// </summary>
        private bool dontShowHowIt;

        public ProfilePage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);

            // Reads the saved choice, false if it was never set, and mirrors it in the checkbox so
            // the popup and the stored value agree.
            dontShowHowIt = Preferences.Get("isNeedShowHowIt", false);
            ShowAgainCheck.IsChecked = dontShowHowIt;

            MenuButton.Clicked += (sender, e) =>
            {
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).ShowSideMenu();
            };

            _myCountry = MessageManager.GetInstance().MyNumber.Country;
            // Binds the flag image to ImagePath on the user's own country object rather than on
            // the page's BindingContext.
            MyFlag.SetBinding(Image.SourceProperty, new Binding("ImagePath", BindingMode.Default, null, null, null, _myCountry));

            EditButton.Clicked += (sender, e) =>
            {
                // Copies the saved values into the edit fields so the form opens filled in;
                // CancelEdit and SaveEdit work from these copies.
                _viewModel.MyProfile.EditFirstName = _viewModel.MyProfile.FirstName;
                _viewModel.MyProfile.EditLastName = _viewModel.MyProfile.LastName;
                _viewModel.MyProfile.EditEmail = _viewModel.MyProfile.Email;
                _viewModel.IsEdit = true;
            };

            AllContacts.Clicked += (sender, e) =>
            {
                // These handlers set flags on the shared CustomizerOfUIElements instance before
                // navigating, so the flags are in place when the phone book page opens.
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(Services.Enums.PageType.PHONE_BOOK_PAGE);
            };

            RecentCalls.Clicked += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(Services.Enums.PageType.PHONE_BOOK_PAGE);
            };
            Search.Focused += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsSearchFocused = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(Services.Enums.PageType.PHONE_BOOK_PAGE);
            };

            AddContact.Clicked += (sender, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(Services.Enums.PageType.PHONE_BOOK_PAGE);
            };
            KeyboardOpen.Clicked += (sender, e) =>
            {
                // The lambda reads _keyboardViewModel when the button is clicked, so assigning the
                // field a few lines later still works.
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };
            // The keypad calls this page's method when the user dials, which starts the call flow.
            Keyboard.CallFromKeyboard = CallNumberFromKeyboard;
            _keyboardViewModel = new KeyboardViewModel();
            Keyboard.SetBinding(PhoneKeyboardCustom.DefaultHeightProperty, new Binding("DefaultHeight", source: _keyboardViewModel));
            Keyboard.SetBinding(PhoneKeyboardCustom.IsSlideOpenProperty, new Binding("IsSlide", source: _keyboardViewModel));

            // A downward swipe on the keypad layout runs the same close command as the close
            // button.
            var swipeGesture = new SwipeGestureRecognizer{ Direction = SwipeDirection.Down};
            swipeGesture.Swiped += (sender, e) => _keyboardViewModel.CloseTappedCommand.Execute(null);
            Keyboard.GetLayout().GestureRecognizers.Add(swipeGesture);

            BindingContext = _viewModel = new ProfileViewModel();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Fits the search box into the space left by the three header controls and a 30-unit
            // margin; for example, a width of 400 with requests of 40, 40 and 30 gives 260.
            Search.WidthRequest = width - MenuButton.WidthRequest - AddContact.WidthRequest - MyFlag.WidthRequest - 30;
            base.OnSizeAllocated(width, height);
            // The page height becomes the keypad's default height, presumably the travel of its
            // slide animation, and the keypad spans the full page width.
            _keyboardViewModel.DefaultHeight = height;
            Keyboard.WidthRequest = width;
        }

        protected override void OnAppearing()
        {
            // Registered here and removed in OnDisappearing, so callbacks update this page only
            // while it is on screen.
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
            // Formats the cached balance with a dot separator and two decimals, so 12.5 shows as
            // "$12.50" in every locale.
            _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);
            base.OnAppearing();
            // The number shown on a keypad that is still open is refreshed when the page comes
            // back.
            if (Keyboard.IsVisible)
            {
                Keyboard.RefreshNumberView();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // In edit mode, Back discards the edits and returns true, which consumes the press and
            // keeps the page open.
            if (_viewModel.IsEdit)
            {
                CancelBttn(null, null);
                return true;
            }
            else
                return base.OnBackButtonPressed();
        }

        protected override void OnDisappearing()
        {
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
            base.OnDisappearing();
        }

        public void CallNumberFromKeyboard(LocalPhonePair Number)
        {
            // Builds the label shown inside the popup; it is only added to the layout when the
            // popup is displayed.
            var number = new Label { Text = Number.phone, HorizontalOptions = LayoutOptions.Center, FontAttributes = Xamarin.Forms.FontAttributes.Bold, FontSize = 15 };

            // A null country keeps the previous value, so the history entry can carry the country
            // of an earlier call.
            if (Number.country != null)
            {
                _lastCalledCountry = Number.country;
            }

            // The keypad callback may come from a non-UI thread, so field updates, keypad closing
            // and popup changes run on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                _targetNumber = Number.phone;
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
            // If the popup is skipped, OpenDialogWindow runs at once; otherwise the dialer waits
            // for the popup's call button.
            if (dontShowHowIt == false)
            {
                // Clearing first keeps only the current number in the popup.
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

            // Saves the checkbox state whenever the popup closes, so a checked box skips the popup
            // on later calls and after restarts.
            dontShowHowIt = ShowAgainCheck.IsChecked;
            Preferences.Set("isNeedShowHowIt", dontShowHowIt);

            howPopup.IsVisible = false;
        }

        /// <summary>
        /// Blocks repeat requests while a resend is pending; it is reset in the background about 30
        /// seconds after sending.
        /// </summary>
        bool _isSended = false;
        private void ResendEmailMssg(object sender, EventArgs e)
        {
            if (!_isSended)
            {
                _isSended = true;

                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.REQUEST_EMAIL_MESSAGE), ContentType.NONE, null, MessageType.REQUEST_EMAIL_MESSAGE);
                Task.Run(() =>
                {
                    // Thirty one-second waits on a pool thread give the cooldown before another
                    // email request can be sent.
                    for (int i = 30; i > 0; i--)
                    {
                        Task.Delay(1000).Wait();
                    }

                    _isSended = false;
                });
            }
        }

        private void CallFromHowItWorks(object sender, EventArgs e)
        {
            // Closing through CancelHowItWorks saves the checkbox choice before the dialer opens.
            CancelHowItWorks(null, null);
            OpenDialogWindow();
        }
        private void OpenDialogWindow()
        {
            // Android asks for confirmation first; iOS logs the call and opens the dialer at once;
            // other platforms do nothing.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    OpenAndroidAlert();
                    break;
                case Device.iOS:
                    Task.Run(() =>
                    {
                        // Adds a runtime entry with zero minutes and price on a pool thread so the
                        // dialer is not delayed, then clears the last country.
                        NumbersManager.GetInstance().AddRuntimeCallHistory(new Services.Messages.CallHistoryMessageModel()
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
                        // A null number becomes an empty string; the dialer rejects null or blank
                        // numbers with ArgumentNullException, which is only logged below.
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
            }
        }

        private void OpenAndroidAlert()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The alert shows the forwarding number; the call is logged and dialed only if the
                // user taps Call.
                if (await DisplayAlert("", _numberToCall, "Call", "Cancel"))
                {
                    Task.Run(() =>
                    {
                        NumbersManager.GetInstance().AddRuntimeCallHistory(new Services.Messages.CallHistoryMessageModel()
                        {
                            CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                            LocalNumber = _numberToCall,
                            TargetNumber = _targetNumber,
                            SellType = "",
                            CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                            CountryToISO = _lastCalledCountry?.ISO,
                            CallDateTime = DateTime.UtcNow.ToString(@"yyyy-MM-ddTHH:mm:ss"),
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

        /// <summary>
        /// Leaves edit mode only after SaveEdit finishes.
        /// </summary>
        private async void SaveButtonClicked(object sender, EventArgs e)
        {
            await _viewModel.MyProfile.SaveEdit();
            _viewModel.IsEdit = false;
        }

        private void CancelBttn(object sender, EventArgs e)
        {
            // Drops the pending edit values before leaving edit mode; the back button also uses
            // this handler.
            _viewModel.MyProfile.CancelEdit();
            _viewModel.IsEdit = false;
        }

        private void HandleCallBack(MessageType type, object message)
        {
            // Only profile and balance replies are handled; other message types are ignored.
            switch (type)
            {
                case MessageType.PROFILE_GET:
                    // Replaces the whole profile object with the manager's current view model.
                    _viewModel.MyProfile = ProfileManager.GetInstance().MyProfileView;
                    break;
                case MessageType.GET_BALANCE:
                    _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);

                    // Invoked only when a callback has been set, after the balance text is
                    // updated.
                    NumbersManager.GetInstance().OnRatesLoadedCallBack?.Invoke();
                    break;
            }
        }

        private async void AddPhoto(object sender, EventArgs e)
        {
            // This flag is on while the photo picker is open and is cleared when the method ends.
            MessageManager.GetInstance().IsProfileEdit = true;
            await CrossMedia.Current.Initialize();
            var mediaOptions = new Plugin.Media.Abstractions.PickMediaOptions();
            // Both platforms request a small image at most 150 pixels on a side with quality 90;
            // iOS also turns off rotation and metadata; other platforms keep the default options.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    mediaOptions = new Plugin.Media.Abstractions.PickMediaOptions()
                    {
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Small,
                        MaxWidthHeight = 150,
                        CompressionQuality = 90
                    };
                    break;
                case Device.iOS:
                    mediaOptions = new Plugin.Media.Abstractions.PickMediaOptions()
                    {
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Small,
                        MaxWidthHeight = 150,
                        CompressionQuality = 90,
                        RotateImage = false,
                        SaveMetaData = false
                    };
                    break;
            }
            Plugin.Media.Abstractions.MediaFile selected = null;
            try
            {
                // Any picker failure is logged and leaves selected null, so the method skips to
                // clearing the flag.
                selected = await CrossMedia.Current.PickPhotoAsync(mediaOptions);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex);
            }
            if (selected != null)
            {
                // The size is read from the file path before the stream is consumed and the media
                // file is disposed.
                var size = DependencyService.Get<IOriginalSize>().GetImageSize(selected.Path);
                byte[] result;
                using (var memoryStream = new MemoryStream())
                {
                    using (var stream = selected.GetStream())
                    {
                        stream.CopyTo(memoryStream);
                    }
                    // The picked file is released as soon as its bytes are in memory.
                    selected.Dispose();
                    result = memoryStream.ToArray();
                }

                if (result != null && result.Length != 0)
                {
                    // The bytes are resized to the dimensions measured above.
                    var compressedImage = DependencyService.Get<IResizePhoto>().ResizeImage(result, size.Width, size.Height);
                    // Clearing Avatar first lets the profile switch to the local file given to
                    // ChangePhotoSource.
                    _viewModel.MyProfile.Avatar = "";

                    var path = DependencyService.Get<ImageStrg>().GetImageStrgPath("temporarymy.png");
                    byte[] oldImg = null;
                    // Any earlier temporary avatar is read before being overwritten, so
                    // ChangePhotoSource gets both the new path and the old bytes.
                    if (File.Exists(path))
                    {
                        oldImg = File.ReadAllBytes(path);

                    }

                    File.WriteAllBytes(path, compressedImage);
                    _viewModel.MyProfile.ChangePhotoSource(path, oldImg);
                }
            }
            MessageManager.GetInstance().IsProfileEdit = false;
        }
        private void BalanceTapped(object sender, EventArgs e)
        {
            // The shared flag is set before the request is sent, so repeated taps send only one
            // DEPOSIT_REF_GET until something clears it.
            if (ProfileManager.GetInstance().IsRefRequestSended == false)
            {

                ProfileManager.GetInstance().IsRefRequestSended = true;

                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.DEPOSIT_REF_GET), ContentType.NONE, null, MessageType.DEPOSIT_REF_GET);
            }
        }
    }
}
