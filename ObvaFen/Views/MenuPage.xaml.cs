/*
 * Side-menu page that lists the app's sections and reacts when one is tapped. Deposits and Support
 * do not open pages: if the device is online and the shared ProfileManager flag is clear, each
 * sets the flag and sends a link request through MessageManager. HandleCallBack then opens the
 * returned address in the browser. Every other item is passed to MainPage for navigation, so
 * OnAppearing must have stored RootPage before such a tap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http.Headers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Models;
using ObvaFen.ViewModels;
using ObvaFen.Services;
using ObvaFen.Services.singltones;
using Enums = ObvaFen.Services.Enums;
using Plugin.Connectivity;
using Xamarin.Essentials;

namespace ObvaFen.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(true)]
    public partial class MenuPage : ContentPage {
        /// <summary>
        /// Found in OnAppearing and used only to navigate to the non-link menu items.
        /// </summary>
        MainPage RootPage;
        List<HomeMenuItem> MenuItems;
        /// <summary>
        /// Also serves as the page's BindingContext.
        /// </summary>
        private MenuPageViewModel _viewModel;

        public MenuPage() {
            InitializeComponent();
            _viewModel = new MenuPageViewModel();
            BindingContext = _viewModel;
            // Replies to the link requests sent from this menu are delivered to HandleCallBack.
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);

        //Menu items that is displayed under Images on the side menu
            MenuItems = new List<HomeMenuItem>
            {
                new HomeMenuItem {Id = Enums.PageType.PROFILE, Title="Profile", Image="profile_icon.svg" },
                new HomeMenuItem {Id = Enums.PageType.DEPOSITS, Title="Deposits", Image="deposit_icon.svg" },
                new HomeMenuItem {Id = Enums.PageType.RATES, Title="Rates", Image="rates_icon.svg" },
                new HomeMenuItem {Id = Enums.PageType.FREECALLING, Title="Free Calling", Image="freecalling_icon.svg" },
                new HomeMenuItem {Id = Enums.PageType.SETTINGS, Title="Settings", Image="settings_icon.svg"  },
                new HomeMenuItem {Id = Enums.PageType.PRIVACY, Title="Privacy/Legal", Image="privacy_icon.svg" },
                new HomeMenuItem {Id = Enums.PageType.SUPPORT, Title="Support", Image="support_icon.svg" },
            };

        //Displays menu items
            ListViewMenu.ItemsSource = MenuItems;

        //Handles ItemSelected event
            ListViewMenu.ItemSelected += async (sender, e) => {
                // Setting SelectedItem to null below raises ItemSelected again with a null item,
                // which ends here.
                if (e.SelectedItem == null)
                    return;

                if (((HomeMenuItem)e.SelectedItem).Id == Enums.PageType.DEPOSITS) {
                    if (CrossConnectivity.Current.IsConnected) {
                        // This page sets the flag but never clears it, so while it stays true,
                        // taps on Deposits or Support send nothing.
                        if (!ProfileManager.GetInstance().IsRefRequestSended) {
                            ProfileManager.GetInstance().IsRefRequestSended = true;
                            // The server's reply does not come back here. It arrives through
                            // HandleCallBack as DEPOSIT_REF_GET.
                            MessageManager.GetInstance().SendMessage(Enums.RequestType.GET,EnumHelper.GetEnumDescription(Enums.MessageType.DEPOSIT_REF_GET),Enums.ContentType.NONE,null,Enums.MessageType.DEPOSIT_REF_GET);
                            // Clearing the selection lets the same item be tapped again.
                            ListViewMenu.SelectedItem = null;
                        }
                    }
                    else
                    {
                        // The alert is shown on the app's main page rather than on this menu.
                        await Application.Current.MainPage.DisplayAlert("Oops. Something went wrong.", "Please check your internet connection", "Ok");
                        ListViewMenu.SelectedItem = null;
                    }
                }
                else if (((HomeMenuItem)e.SelectedItem).Id == Enums.PageType.SUPPORT)
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        if (!ProfileManager.GetInstance().IsRefRequestSended)
                        {
                            ProfileManager.GetInstance().IsRefRequestSended = true;

                            // Unlike the deposit GET, which has no body, this is a POST with a new
                            // SupportModel as its JSON body.
                            MessageManager.GetInstance().SendMessage(Enums.RequestType.POST, EnumHelper.GetEnumDescription(Enums.MessageType.HELP_GET_REF), Enums.ContentType.JSON, new Models.SupportModel(),Enums.MessageType.HELP_GET_REF);
                            ListViewMenu.SelectedItem = null;
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Oops. Something went wrong.", "Please check your internet connection", "Ok");
                        ListViewMenu.SelectedItem = null;
                    }
                }
                else
                {
                    // Passes the item's PageType to MainPage, so Profile, Rates, Free Calling,
                    // Settings and Privacy/Legal all route through NavigateFromMenu.
                    await RootPage.NavigateFromMenu(((HomeMenuItem)e.SelectedItem).Id);
                    ListViewMenu.SelectedItem = null;
                }

            };
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            // Assumes the main page is a NavigationPage whose root is a MainPage; the lookup is
            // repeated each time the menu appears.
            RootPage = ((Application.Current.MainPage as NavigationPage).RootPage as MainPage);
        }

    //Handles call backs
        private void HandleCallBack(Enums.MessageType type, object message) {
            // For both link replies, message is used as a URL string.
            switch (type) {
                case Enums.MessageType.DEPOSIT_REF_GET:
                    // The browser launch is queued on the UI thread, so this callback can run on
                    // any thread.
                    Device.BeginInvokeOnMainThread(() => {
                        Browser.OpenAsync(new Uri(message as string), Xamarin.Essentials.BrowserLaunchMode.SystemPreferred);
                    });
                    break;
                case Enums.MessageType.HELP_GET_REF:
                    {
                        // The try covers only the call that queues the work; the Uri is built
                        // later, when the queued action runs.
                        try
                        {
                            Device.BeginInvokeOnMainThread(() => {
                                Browser.OpenAsync(new Uri(message as string), Xamarin.Essentials.BrowserLaunchMode.SystemPreferred);
                            });
                        }
                        catch (System.Exception)
                        {
                           
                        }
                    }
                    break;
                // Other message types delivered to this callback are ignored.
                default:
                break;
            }
        }
    }
}
