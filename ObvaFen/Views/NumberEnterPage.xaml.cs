/*
 * Runs the phone-number entry screen. The user picks a country from a drop-down list, types a
 * number through a country-specific input mask, and submits it. Submitting strips the mask down to
 * digits, validates and stores the number, posts device details, then sends an auth request. The
 * reply comes back through the shared MessageManager callback, which HandleCallBack handles. The
 * page starts behind a splash view and shows the form once country data is loaded and the
 * connection check passes, or goes straight to the main page when an access token is already
 * stored. OnAppearing registers the callback and OnDisappearing removes it, so replies reach the
 * page only while it is shown.
 */
using System;
using Xamarin.Forms;
using ObvaFen.Models;
using static ObvaFen.Services.singltones.ProfileManager;
using ObvaFen.Services;
using System.Threading.Tasks;
using ObvaFen.Services.singltones;
using ObvaFen.Services.Messages;
using Newtonsoft.Json;
using System.Linq;
using ObvaFen.Services.Enums;
using ObvaFen.ViewModels;
using System.Collections.Generic;
using System.Threading;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Plugin.Connectivity;
using FFImageLoading.Forms;

namespace ObvaFen.Views
{
    public partial class NumberEnterPage : ContentPage
    {
        /// <summary>
        /// Also serves as the BindingContext; holds the entered Number, the country list and the
        /// IsWaiting guard that blocks a second submit while an auth request is pending.
        /// </summary>
        NumberEnter _viewModel;
        /// <summary>
        /// False only while the no-connection alert is open; the COUNTRYFLAGS_GET handler checks it
        /// so the splash is not removed from under that alert.
        /// </summary>
        bool _isDialogClosed;

        public NumberEnterPage()
        {
            _isDialogClosed = true;
            InitializeComponent();
            // Starts with the US mask, which a country selection replaces later. It is the only
            // behavior added here, which is why the selection handler can reach it with
            // Behaviors.First().
            NumberField.Behaviors.Add(new ObvaFen.Controls.MaskedBehavior() { Mask = NumbersManager.GetInstance().GetNumberFormat("US",true) });
            NavigationPage.SetHasNavigationBar(this, false);
			

     
			// Tapping the picker text always opens the list; the arrow rotation mirrors its state,
			// 180 when open and 0 when closed.
			TapGestureRecognizer tapCountrySelect = new TapGestureRecognizer();
			tapCountrySelect.Tapped += (s, e) =>
			{
				CountryList.IsVisible = true;
				PickCountryImg.Rotation = 180;
			};
			CountryPicker.GestureRecognizers.Add(tapCountrySelect);


			// The arrow toggles the list instead, flipping the rotation in step with the
			// visibility.
			TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) =>{
                CountryList.IsVisible = !CountryList.IsVisible;
                PickCountryImg.Rotation = PickCountryImg.Rotation == 180 ? 0 : 180;
            };
            PickCountry.GestureRecognizers.Add(tap);

            // A tap anywhere on the root layout, focusing the number field, or tapping the close
            // control all collapse the list and reset the arrow.
            TapGestureRecognizer tapRootLayout = new TapGestureRecognizer();
            tapRootLayout.Tapped += (s, e) =>{                
                CountryList.IsVisible = false;
                PickCountryImg.Rotation = 0;
            };
            RootLayout.GestureRecognizers.Add(tapRootLayout);

            NumberField.Focused += (obj, e) =>{
                CountryList.IsVisible = false;
                PickCountryImg.Rotation = 0;
            };
            

            // The masked number is cleared because digits typed for the old country's format would
            // not fit the new mask; the prefix comes from the newly assigned country.
            ChooseCountryList.ItemSelected += (sender, args) => {

                var countryFlagModel = args.SelectedItem as CountryFlagModel;
                _viewModel.Number.Country = countryFlagModel;
                _viewModel.Number.MaskedNumber = "";
                PrefixField.Text = _viewModel.Number.Prefix;
                FlagImg.Source = countryFlagModel.ImagePath;
                CountryPicker.TextColor = Color.Black;
                PickCountryImg.Rotation = 0;
                CountryPicker.Text = countryFlagModel.Name+" "+ countryFlagModel.CountryCode.StringCode ;
                CountryList.IsVisible = false;
                // If the format lookup or the cast throws, the exception is swallowed and the
                // previous mask stays on the field.
                try
                {
                    ((NumberField.Behaviors.First()) as ObvaFen.Controls.MaskedBehavior).Mask = 
                        NumbersManager.GetInstance().GetNumberFormat(countryFlagModel.CountryCode.ISO, true);
                }
                catch (Exception)
                {

                }

            };

            TapGestureRecognizer tapCloseCountryList = new TapGestureRecognizer();
            tapCloseCountryList.Tapped += (s, e) => {
                PickCountryImg.Rotation = 0;
                CountryList.IsVisible = false;
            };
            CloseCountryList.GestureRecognizers.Add(tapCloseCountryList);

            // At construction the form is shown only when more than one country is already loaded
            // and no token refresh is pending; otherwise the splash stays until a callback or
            // CheckConnection reveals the form.
            if (NumbersManager.GetInstance().GetCountries() != null && NumbersManager.GetInstance().GetCountries().Count > 1 && !MessageManager.GetInstance().IsTokenRefreshSended)
            {
                SplashView.IsVisible = false;
                Scroll.IsVisible = true;
            }

            // Assigned last, but the handlers above read _viewModel only when they fire, which is
            // after this line.
            BindingContext = _viewModel = new NumberEnter();
        }
        /// <summary>
        /// Runs on the main thread. When offline with no stored token, it shows an alert,
        /// re-checks, and calls itself again while still offline. Once online, it shows the form if
        /// flags are loaded and the view model is not busy. A stored token sends the user to the
        /// main page whether online or not. When online with a token refresh pending, it does
        /// nothing.
        /// </summary>
        private void CheckConnection()
        {
            Device.BeginInvokeOnMainThread(async () => {
                if (!CrossConnectivity.Current.IsConnected)
                {               
                    if(Xamarin.Essentials.Preferences.Get("accessToken", "") == "")
                    {
                        // Lowered around the alert so a COUNTRYFLAGS_GET reply arriving meanwhile
                        // leaves the splash in place.
                        _isDialogClosed = false;
                        await DisplayAlert("No internt connection!", "Please turn on internet and try again", "Try again");
                        _isDialogClosed = true;
                        if (!CrossConnectivity.Current.IsConnected)
                        {                        
                            CheckConnection();
                        }
                        else if (_viewModel.CountryFlags != null && _viewModel.CountryFlags.Count > 0 && !_viewModel.IsBusy)
                        {
                            SplashView.IsVisible = false;
                            Scroll.IsVisible = true;
                        }
                    }
                    else
                    {
                        // The ServerUnable hook is cleared before leaving, so it no longer points
                        // at this page's retry handler.
                        MessageManager.GetInstance().ServerUnable = null;
                        ((App)Application.Current)?.NavigateFromMenu(PageType.MAIN_PAGE);
                    }

                }
                else if (!MessageManager.GetInstance().IsTokenRefreshSended)
                {
                    if(Xamarin.Essentials.Preferences.Get("accessToken", "") == "")
                    {
                        if (_viewModel.CountryFlags != null && _viewModel.CountryFlags.Count > 0 && !_viewModel.IsBusy)
                        {
                            SplashView.IsVisible = false;
                            Scroll.IsVisible = true;
                        }
                    }
                    else
                    {
                        MessageManager.GetInstance().ServerUnable = null;
                        ((App)Application.Current)?.NavigateFromMenu(PageType.MAIN_PAGE);
                    }
                }
            });
        }

        protected override void OnAppearing()
        {
            // Registered first: flags that arrive meanwhile either come through the callback or
            // are already in the list.
            RegisterCallBackHandler();
            _viewModel.ShowCountryCodes();
            // Hands MessageManager this page's retry handler; every path that navigates away sets
            // it back to null.
            MessageManager.GetInstance().ServerUnable = ResendMessageFromDialog;
            base.OnAppearing();
            // Waits 300 ms on a background thread before checking; CheckConnection marshals its
            // own work to the main thread.
            Task.Run(() => {
                Thread.Sleep(300);
                CheckConnection();
            });
        }
        /// <summary>
        /// With no token refresh pending, it shows the unavailable alert when there is no profile
        /// logic, and otherwise just waits one second. It then calls itself again while offline, or
        /// resets MessageManager's sending thread once online. With a refresh pending, it clears
        /// the hook and goes to the main page.
        /// </summary>
        private void ResendMessageFromDialog()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!MessageManager.GetInstance().IsTokenRefreshSended)
                {
                    if (ProfileManager.GetInstance().MyProfileLogic == null)
                    {
                        await DisplayAlert("We are unable to access Welsalix servers. ", "Mobile application service is temporary unavailable. Use mobile website instead.", "Try again");
                    }
                    else
                    {
                        // With no alert to wait on, the next check comes a second later.
                        await Task.Delay(1000);
                    }

                    if (!CrossConnectivity.Current.IsConnected)
                    {
                        ResendMessageFromDialog();
                    }
                    else
                    {
                        MessageManager.GetInstance().ResetSendingThread();
                    }
                }
                else
                {
                    MessageManager.GetInstance().ServerUnable = null;
                    Device.BeginInvokeOnMainThread( async () =>{
                        await ((App)Application.Current)?.NavigateFromMenu(PageType.MAIN_PAGE);
                    });
                    
                }
            });
        

        }

        protected override void OnDisappearing()
        {
            UnregisterCallBackHandler();
            base.OnDisappearing();
        }
        /// <summary>
        /// Both the red label and the top layout keep a fixed width-to-height ratio; for example,
        /// width 375 gives a height of about 188.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            RedLabel.WidthRequest = width;
            RedLabel.HeightRequest = width / 1.994680851;
            TopLayout.WidthRequest = width;
            TopLayout.HeightRequest = width / 1.994680851;
        }

        /// <summary>
        /// Receives every MessageManager reply while registered; UI changes are queued onto the
        /// main thread because a reply may arrive on another thread.
        /// </summary>
        void HandleCallBack(MessageType type, object message)
        {
            switch (type)
            {
                case MessageType.AUTH_GET:
                    Console.WriteLine("AUTH GET GET CALLBACK NUMBER ENTER VIEW");
                    LoginModel res = message as LoginModel;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (res != null)
                        {
                            Console.WriteLine("OPENNING PAGE");
                            // A positive id moves on to verification. Otherwise it shows
                            // res.result as a loading message and polls once a second until the
                            // Firebase callback token is set, then re-sends the request as
                            // AUTH_GET_ONPUSH for the same number.
                            if(res.id > 0)
                            {
                                ((App)Application.Current).NavigateFromMenu(PageType.NUMBER_VERIFY_PAGE);
                                _viewModel.IsWaiting = false;
                            }
                            else
                            {
                                UserDialogs.Instance.ShowLoading(res.result);
                                Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                                    if (String.IsNullOrEmpty(CommonData.GetInstance().FirebaseCallbackToken))
                                        return true;
                                    MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.AUTH_GET_ONPUSH) + _viewModel.Number.GetUrlNumber(), ContentType.NONE, null, MessageType.AUTH_GET_ONPUSH);
                                    UserDialogs.Instance.HideLoading();
                                    return false;
                                });
                            }                          

                            MessageManager.GetInstance().ServerUnable = null;
                            Console.WriteLine("END CALLBACK");
                        }
                    });
                    // Reset right away, before the queued block runs and whatever the payload, so
                    // the submit button works again.
                    _viewModel.IsWaiting = false;
                    break;

                // Navigates only when id is positive; otherwise it only clears the hook and leaves
                // the user on this page.
                case MessageType.AUTH_GET_ONPUSH:
                    Console.WriteLine("AUTH GET GET CALLBACK NUMBER ENTER VIEW");
                    LoginModel resPush = message as LoginModel;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (resPush != null)
                        {
                            Console.WriteLine("OPENNING PAGE");
                            if (resPush.id > 0)
                            {
                                ((App)Application.Current).NavigateFromMenu(PageType.NUMBER_VERIFY_PAGE);
                            }
                            MessageManager.GetInstance().ServerUnable = null;
                            Console.WriteLine("END CALLBACK");
                        }
                    });
                    break;
                // Collects whichever of the Phone, Contacts and Speech permissions are not yet
                // granted and requests them in one call. Failures are only logged, and the page
                // moves to the main page either way.
                case MessageType.CALLHISTORY_POST:
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            List<Permission> permissions = new List<Permission>() { };

                            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Phone) != PermissionStatus.Granted)
                            {
                                permissions.Add(Permission.Phone);
                            }
                            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Contacts) != PermissionStatus.Granted)
                            {
                                permissions.Add(Permission.Contacts);
                            }
                            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Speech) != PermissionStatus.Granted)
                            {
                                permissions.Add(Permission.Speech);
                            }

                            if (permissions.Count > 0)
                            {
                                await CrossPermissions.Current.RequestPermissionsAsync(permissions.ToArray());
                            }
                        }
                        catch (Exception s)
                        {
                            Console.WriteLine(s.StackTrace);
                        }
                        MessageManager.GetInstance().ServerUnable = null;
                        await ((App)Application.Current)?.NavigateFromMenu(PageType.MAIN_PAGE);
                    });
                    break;
                case MessageType.COUNTRYCODES_GET:
                    // The payload is a bool: false shows the form, true leaves the splash up.
                    if (!(bool)message)
                        Device.BeginInvokeOnMainThread(() => {
                            SplashView.IsVisible = false;
                            Scroll.IsVisible = true;
                        });
                    break;
                // ACCESSNUMBERS_GET and EVLAVIA_POST replies are deliberately ignored on this
                // page.
                case MessageType.ACCESSNUMBERS_GET:
                    break;
                case MessageType.EVLAVIA_POST:
                    break;
                case MessageType.COUNTRYFLAGS_GET:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Refreshes the list first so the form appears already filled, and shows
                        // it only when no connection alert is open.
                        _viewModel.ShowCountryCodes();
                        if (_isDialogClosed)
                        {
                            SplashView.IsVisible = false;
                            Scroll.IsVisible = true;
                        }
                    });
                    break;
                case MessageType.REFRESH_TOKEN:
                    if (!(bool)message)
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SplashView.IsVisible = false;
                            Scroll.IsVisible = true;
                        });
                    break;
                default:
                    break;
            }
        }
        public void RegisterCallBackHandler()
        {
            // Register and unregister pass the same method group, so the delegates compare equal
            // and removal matches the earlier add.
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
        }
        public void UnregisterCallBackHandler()
        {
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
        }
        /// <summary>
        /// Strips the mask down to digits, so "(555) 123-4567" becomes "5551234567". It proceeds
        /// only when a country is chosen, some digits exist, the full number is under 16
        /// characters, no request is pending, and the validator accepts it.
        /// </summary>
        async void OnNumberEntered(object sender, EventArgs eventArgs)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                _viewModel.Number.Number = new string(_viewModel.Number.MaskedNumber.Where(c => char.IsDigit(c)).ToArray());
                if ( _viewModel.Number.Country != null && _viewModel.Number.Number.Length > 0 && _viewModel.Number.ToString().Length < 16 && !_viewModel.IsWaiting && NumbersManager.GetInstance().IsNumberValidNew(_viewModel.Number.ToString()))
                {
                    // Set before any request goes out; the AUTH_GET reply clears it, which blocks
                    // repeated taps in between.
                    _viewModel.IsWaiting = true;
                    _viewModel.Number.FormattedNumber = NumbersManager.GetInstance().FormatNumberView(_viewModel.Number.ToString());
                    MessageManager.GetInstance().MyNumber = _viewModel.Number;
                    // Saved as JSON under "myNumber" and shared through MessageManager.MyNumber
                    // for later pages.
                    Xamarin.Essentials.Preferences.Set("myNumber", JsonConvert.SerializeObject(_viewModel.Number));

                    BaseAppInfo appInfo = new BaseAppInfo();
                    appInfo.osversion = DeviceInfo.Platform + " " + DeviceInfo.VersionString;
                    appInfo.vendorinfo = DeviceInfo.Manufacturer + " " + DeviceInfo.Model;
                    appInfo.appversion = DependencyService.Get<ObvaFen.Services.Interfaces.IAppVersionProvider>().AppVersion;
                    appInfo.additionaldata = DeviceInfo.Idiom.ToString();
                    appInfo.userphone = _viewModel.Number.GetUrlNumber();
                    // The support-link post carries platform, device, app version and the number;
                    // the auth request is then sent on a background task, and its reply arrives in
                    // HandleCallBack.
                    MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.SUPPORT_LINK_POST), ContentType.JSON, appInfo, MessageType.SUPPORT_LINK_POST);
                    Task.Run(() =>
                    {
                        MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.AUTH_GET) + _viewModel.Number.GetUrlNumber(), ContentType.NONE, null, MessageType.AUTH_GET);
                    });
                }
                else
                {
                    await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", "Invalid phone number", "Ok");
                }

            }
            else
            {
                // When offline, the handler alerts and then runs itself again once the alert is
                // dismissed, repeating for as long as there is no connection.
                await DisplayAlert("No internt connection!", "Please turn on internet and try again", "Try again");
                OnNumberEntered(sender, eventArgs);
            }
        }
       
        /// <summary>
        /// Opens the configured support address with the device's default handler.
        /// </summary>
        async void ContactSupport_Tapped(object sender, EventArgs e)
        {
            await Launcher.OpenAsync(new Uri(ConfigManager.GetInstance().SupportURL));
        }

        /// <summary>
        /// Opens the configured terms-of-service address in the same way.
        /// </summary>
        async void TermsOfService_Tapped(object sender, EventArgs e)
        {
			await Launcher.OpenAsync(new Uri(ConfigManager.GetInstance().TermsOfServiceURL));
		}
	}

}
