/*
 * Restores a saved session from Preferences into shared singletons, queues the startup server
 * requests through MessageManager, and picks the first root page. The choice depends on whether a
 * token, profile and number were saved, whether the device is online, and whether the profile is
 * blocked. Root pages are wrapped in NavigationPage and cached by PageType, so NavigateFromMenu
 * can reuse or rebuild them. OnStart starts App Center analytics and crash reporting. OnResume
 * re-sends the profile, rates, balance and address book requests, but only while the book flag is
 * set and the device is connected.
 */
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Interfaces;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using ObvaFen.Views;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Syncfusion.Licensing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObvaFen
{
    public partial class App : Application
    {
        /// <summary>
        /// Root pages are created lazily and cached here. Some entries are removed when the flow
        /// moves on, so a later visit to that page type builds a fresh page instead of reusing the
        /// old one.
        /// </summary>
        private Dictionary<PageType, NavigationPage> Pages = new Dictionary<PageType, NavigationPage>();

        /// <summary>
        /// Order matters here: saved values and the token are loaded into the singletons before any
        /// request is queued. MainPage is assigned in every branch before the constructor returns.
        /// </summary>
        public App()
        {
            InitializeComponent();

            // The notification flag is cleared on every launch, whichever branch runs below.
            ConfigManager.GetInstance().IsNotified = false;

            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");

            // Empty-string defaults mean a missing key reads as length 0. The check further down
            // treats any value of one character or fewer as absent.
            var token = Preferences.Get("accessToken", "");
            var profile = Preferences.Get("myProfile", "");
            var localnumber = Preferences.Get("myNumber", "");
            // The defaults are typed as long and double so the matching Preferences.Get overloads
            // are used. A stored time of 0 means never fetched, and then the address book URL gets
            // no time suffix.
            long defaultTime = 0;
            ProfileManager.GetInstance().LastGetAddressBookRequest = Preferences.Get("updateTime", defaultTime);
            ProfileManager.GetInstance().LastCallRatesRequest = Preferences.Get("ratesRequestTime", defaultTime);
            double defaultbalance = 0;
            ProfileManager.GetInstance().Balance = Preferences.Get("balance", defaultbalance);

            // Country codes and flags are fetched only when the country table is null or empty.
            // The flag is set before sending, so while it stays true this block is skipped on a
            // later pass.
            if (NumbersManager.GetInstance().IsMessageSended == false)
            {
                if (NumbersManager.GetInstance().GetCountries() == null || NumbersManager.GetInstance().GetCountries().Count < 1)
                {
                    NumbersManager.GetInstance().IsMessageSended = true;
                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, MessageType.COUNTRYCODES_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.COUNTRYCODES_GET);
                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, MessageType.COUNTRYFLAGS_GET.GetEnumDescription(), Services.Enums.ContentType.NONE, null, MessageType.COUNTRYFLAGS_GET);
                }
            }


            // A session is restored only when all three saved strings are longer than one
            // character. If any one is shorter, the app falls through to the number entry page.
            if (token.Length > 1 && profile.Length > 1 && localnumber.Length > 1)
            {
                // Both objects use the shared serializer settings, so they read back in the same
                // form they were saved in.
                ProfileManager.GetInstance().MyProfileLogic = JsonConvert.DeserializeObject<Services.Messages.ProfileModel>(profile, MessageManager.JsonSerialSettings);
                MessageManager.GetInstance().MyNumber = JsonConvert.DeserializeObject<MyNumberModel>(localnumber, MessageManager.JsonSerialSettings);
                // When the country table holds the saved ISO code, the flag image path is taken
                // from the first entry of that table; otherwise the saved number JSON's path stays.
                if (NumbersManager.GetInstance().GetCountries()?.ContainsKey(MessageManager.GetInstance().MyNumber.Country.ISO) == true)
                {
                    MessageManager.GetInstance().MyNumber.Country.ImagePath = NumbersManager.GetInstance().GetCountries()[MessageManager.GetInstance().MyNumber.Country.ISO][0].ImagePath;
                }

                // The token is set before the first request below so those requests can carry it.
                MessageManager.GetInstance().SetToken(token);

                // When online, the blocked flag of the restored profile chooses between the normal
                // main page and the confirmation page.
                if (CrossConnectivity.Current.IsConnected)
                {
                    if (ProfileManager.GetInstance().MyProfileLogic.blocked == false)
                    {
                        // These two flags are reset before requests go out. The offline branch
                        // sets only IsTokenRefreshed and leaves IsTokenRefreshSended as it was.
                        MessageManager.GetInstance().IsTokenRefreshSended = false;
                        MessageManager.GetInstance().IsTokenRefreshed = true;
                        // send request to get profile
                        MessageManager.GetInstance().SendMessage(RequestType.GET, MessageType.PROFILE_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.PROFILE_GET);
                        // send request to get call rates
                        MessageManager.GetInstance().SendMessage(RequestType.POST, MessageType.CALL_RATES_POST.GetEnumDescription(), ContentType.JSON, new CallRatesRequest() { lastmodified = ProfileManager.GetInstance().LastCallRatesRequest }, MessageType.CALL_RATES_POST);

                        // Send get address book message
                        if (NumbersManager.GetInstance().EditedContacts.Count > 0)
                        {
                            // When contact edits are still pending, they are sent through
                            // SendAddressBookMessage in place of the plain address book fetch.
                            NumbersManager.GetInstance().SendAddressBookMessage();
                        }
                        else
                        {
                            var url = MessageType.ADDRESSBOOK_GET.GetEnumDescription() ?? "";
                            if (ProfileManager.GetInstance().LastGetAddressBookRequest > 0)
                            {
                                // A stored time is appended as a path segment. For example, with
                                // LastGetAddressBookRequest = 1600 the URL gets "/1600" added;
                                // with 0 it stays unchanged.
                                url = $"{url}/{ProfileManager.GetInstance().LastGetAddressBookRequest}";
                            }

                            MessageManager.GetInstance().SendMessage(RequestType.GET, url, ContentType.NONE, null, MessageType.ADDRESSBOOK_GET);
                        }

                        // send request to get balance
                        MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, MessageType.GET_BALANCE.GetEnumDescription(), ContentType.NONE, null, MessageType.GET_BALANCE);

                        if (!Pages.ContainsKey(PageType.MAIN_PAGE))
                        {
                            Pages.Add(PageType.MAIN_PAGE, new NavigationPage(new MainPage()));
                        }

                        // Repeated ContainsKey checks before Add matter because Dictionary.Add
                        // throws on a duplicate key.
                        MainPage = Pages[PageType.MAIN_PAGE];
                    }
                    else
                    {
                        // Blocked profile
                        MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.POST, MessageType.REFRESH_TOKEN.GetEnumDescription() + MessageManager.GetInstance().MyNumber.GetUrlNumber(), Services.Enums.ContentType.FORM_URL, MessageManager.GetInstance().GenerateRefreshTokenMessage(), MessageType.REFRESH_TOKEN);

                        if (!Pages.ContainsKey(PageType.NEED_CONFIRM_PAGE))
                        {
                            // A blocked profile gets the confirmation page after the refresh-token
                            // request is queued. No profile, rates, address book or balance
                            // requests are sent in this case.
                            Pages.Add(PageType.NEED_CONFIRM_PAGE, new NavigationPage(new NeedConfirmPage()));
                        }

                        MainPage = Pages[PageType.NEED_CONFIRM_PAGE];
                    }
                }
                else
                {
                    // The offline branch queues the same four requests without checking the
                    // blocked flag. It is also the only place where permissions are requested.
                    MessageManager.GetInstance().IsTokenRefreshed = true;
                    // send request to get profile
                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, MessageType.PROFILE_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.PROFILE_GET);
                    // send request to get call rates
                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.POST, MessageType.CALL_RATES_POST.GetEnumDescription(), ContentType.JSON, new CallRatesRequest() { lastmodified = ProfileManager.GetInstance().LastCallRatesRequest }, MessageType.CALL_RATES_POST);

                    // Send get address book message
                    if (NumbersManager.GetInstance().EditedContacts.Count > 0)
                    {
                        NumbersManager.GetInstance().SendAddressBookMessage();
                    }
                    else
                    {
                        var url = MessageType.ADDRESSBOOK_GET.GetEnumDescription() ?? "";
                        if (ProfileManager.GetInstance().LastGetAddressBookRequest > 0)
                        {
                            url = $"{url}/{ProfileManager.GetInstance().LastGetAddressBookRequest}";
                        }

                        MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, url, ContentType.NONE, null, MessageType.ADDRESSBOOK_GET);
                    }

                    // send request to get balance
                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, MessageType.GET_BALANCE.GetEnumDescription(), ContentType.NONE, null, MessageType.GET_BALANCE);


                    // Request permissions
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Only permissions not yet granted are collected. The request runs only
                        // when the list is non-empty, so nothing is prompted when contacts,
                        // storage and photos are all granted.
                        var permissions = new List<Plugin.Permissions.Abstractions.Permission>() { };

                        if (await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Contacts) != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        {
                            permissions.Add(Plugin.Permissions.Abstractions.Permission.Contacts);
                        }

                        if (await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Storage) != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        {
                            permissions.Add(Plugin.Permissions.Abstractions.Permission.Storage);
                        }


                        if (await CrossPermissions.Current.CheckPermissionStatusAsync(Plugin.Permissions.Abstractions.Permission.Photos) != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                        {
                            permissions.Add(Plugin.Permissions.Abstractions.Permission.Photos);
                        }

                        if (permissions.Count > 0)
                        {
                            await CrossPermissions.Current.RequestPermissionsAsync(permissions.ToArray());
                        }
                    });

                    // The permission lambda is only posted to the main thread, and the constructor
                    // does not await it. This page assignment therefore happens before those
                    // permission checks finish.
                    if (!Pages.ContainsKey(PageType.MAIN_PAGE))
                    {
                        Pages.Add(PageType.MAIN_PAGE, new NavigationPage(new MainPage()));
                    }

                        MainPage = Pages[PageType.MAIN_PAGE];
                    
                }
            }
            else
            {
                // Without a complete saved session, the app starts at number entry.
                if (!Pages.ContainsKey(PageType.NUMBER_ENTER_PAGE))
                {
                    Pages.Add(PageType.NUMBER_ENTER_PAGE, new NavigationPage(new NumberEnterPage()));
                }

                MainPage = Pages[PageType.NUMBER_ENTER_PAGE];
            }

            // Device and app details are posted on every launch, whichever page was chosen.
            // userphone is an empty string when MyNumber was never restored.
            var infoRequest = new BaseAppInfo()
            {
                osversion = DeviceInfo.Platform.ToString() + " " + DeviceInfo.VersionString,
                vendorinfo = DeviceInfo.Manufacturer + " " + DeviceInfo.Model,
                appversion = DependencyService.Get<IAppVersionProvider>().AppVersion,
                additionaldata = DeviceInfo.Idiom.ToString(),
                userphone = MessageManager.GetInstance().MyNumber?.GetUrlNumber() ?? ""
            };

            // This request goes out in every branch, including first launch with no token.
            MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.POST, MessageType.SUPPORT_LINK_POST.GetEnumDescription(), ContentType.JSON, infoRequest, MessageType.SUPPORT_LINK_POST);
        }

        /// <summary>
        /// App Center starts with the key held by ConfigManager, with both the Analytics and
        /// Crashes services enabled.
        /// </summary>
        protected override void OnStart()
        {
            // Handle when your app starts
            AppCenter.Start(ConfigManager.GetInstance().AppCenterConfig, typeof(Analytics), typeof(Crashes));
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            Console.WriteLine("On sleep");
        }

        /// <summary>
        /// Nothing is sent unless IsBookOpened is true and the device is connected. The profile
        /// request is skipped while IsProfileEdit is true, so an edit in progress is not
        /// overwritten.
        /// </summary>
        protected override void OnResume()
        {
            // Handle when your app resumes. Update balance and profile

            Console.WriteLine("On resume");

            if (MessageManager.GetInstance().IsBookOpened == true)
            {
                if (CrossConnectivity.Current.IsConnected)
                {
                    if (MessageManager.GetInstance().IsProfileEdit == false)
                    {
                        MessageManager.GetInstance().SendMessage(RequestType.GET, MessageType.PROFILE_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.PROFILE_GET);
                    }

                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.POST, MessageType.CALL_RATES_POST.GetEnumDescription(), ContentType.JSON, new CallRatesRequest() { lastmodified = ProfileManager.GetInstance().LastCallRatesRequest }, MessageType.CALL_RATES_POST);
                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, MessageType.GET_BALANCE.GetEnumDescription(), ContentType.NONE, null, MessageType.GET_BALANCE);


                    // This only raises a flag for other code to read; no history request is sent
                    // from here.
                    NumbersManager.GetInstance().IsNeedHistoryRequest = true;

                    //Send get address book message
                    var url = MessageType.ADDRESSBOOK_GET.GetEnumDescription() ?? "";
                    // Unlike the constructor, resume always does the plain fetch and never sends
                    // pending contact edits through SendAddressBookMessage.
                    if (ProfileManager.GetInstance().LastGetAddressBookRequest > 0)
                    {
                        url = $"{url}/{ProfileManager.GetInstance().LastGetAddressBookRequest}";
                    }

                    MessageManager.GetInstance().SendMessage(Services.Enums.RequestType.GET, url, ContentType.NONE, null, MessageType.ADDRESSBOOK_GET);
                }
            }
        }

        /// <summary>
        /// First builds and caches the target page if it is missing, then swaps MainPage only when
        /// the cached page differs from the current one. PHONE_BOOK_PAGE and unlisted types add
        /// nothing, so the lookup returns null and MainPage stays as it is.
        /// </summary>
        public async Task NavigateFromMenu(PageType pageType)
        {
            if (!Pages.ContainsKey(pageType))
            {
                switch (pageType)
                {
                    case PageType.PHONE_BOOK_PAGE:
                        break;

                    case PageType.NUMBER_ENTER_PAGE:
                        // Removing the main page entry is posted to the main thread, so it runs
                        // after this method's current step. A later navigation back to MAIN_PAGE
                        // then builds a new MainPage.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Pages.Remove(PageType.MAIN_PAGE);
                        });

                        // The ContainsKey check above guarantees this Add never meets an existing
                        // key.
                        Pages.Add(pageType, new NavigationPage(new NumberEnterPage()));
                        break;

                    case PageType.NUMBER_VERIFY_PAGE:
                        Pages.Add(pageType, new NavigationPage(new VerifyNumberPage()));
                        break;

                    case PageType.MAIN_PAGE:
                        Pages.Add(pageType, new NavigationPage(new MainPage()));
                        // Once the main page is reached, the number entry and verify entries are
                        // dropped on the main thread. Logging in again then creates those pages
                        // afresh.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Pages.Remove(PageType.NUMBER_ENTER_PAGE);
                            Pages.Remove(PageType.NUMBER_VERIFY_PAGE);
                        });

                        break;

                    case PageType.NEED_CONFIRM_PAGE:
                        Pages.Add(pageType, new NavigationPage(new NeedConfirmPage()));
                        break;

                    default:
                        break;
                }
            }

            // popPage is null when no entry exists for the type, for example PHONE_BOOK_PAGE.
            Pages.TryGetValue(pageType, out var popPage);
            if (popPage != null && popPage != MainPage)
            {
                MainPage = popPage;

                // On Android the returned task completes only after a 100 ms wait following the
                // swap. On other platforms it completes right away.
                if (Device.RuntimePlatform == Device.Android)
                {
                    await Task.Delay(100);
                }
            }
        }
    }
}
