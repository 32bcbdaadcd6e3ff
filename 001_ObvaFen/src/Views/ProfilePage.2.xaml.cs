using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Resources;
using ObvaFen.Services.PopUps;
using ObvaFen.Services.singltones;
using ObvaFen.Services.Settings;
using ObvaFen.Services.Utils;
using ObvaFen.ViewModels;

using Xamarin.Essentials;
using Plugin.Connectivity;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Media;
using Plugin.ContactService;
using Plugin.ContactService.Shared;
using ObvaFen.Services.Constants;

using Application = Xamarin.Forms.Application;
using UserDialogCustom = ObvaFen.Services.popups.bases.UserDialogCustom;
using ObvaFen.Services.Loggers;
using ObvaFen.Services.DialersServices;
using ObvaFen.Services.Constants.Contacts;
using ObvaFen.Services.dbService;
using ObvaFen.Services;

using ObvaFen.Services.PopUps.PopUpResults;
using FFImageLoading.Forms;
using ObvaFen.Services.popups.popups.ListPopup;
using ObvaFen.Converters;
using ObvaFen.Services.Enums;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ContentPage
    {
        /// <summary>
        /// Wires every control on the profile screen; all handlers assume the app's main page is a
        /// NavigationPage whose root is MainPage, and the casts throw otherwise.
        /// </summary>
        public ProfilePage()
        {
            InitializeComponent();        

            MenuButton.Clicked += (s, e) => { ((MainPage)((NavigationPage)Application.Current.MainPage).RootPage).ShowSideMenu(); };

            // All four links open the same phone book page; the flags set on
            // CustomizerOfUIElements beforehand tell it which view to show, so they must be set
            // before NavigateFromMenu.
            AllContacts.Clicked += (s, e) => { CustomizerOfUIElements.GetInstance().IsRecentOpen = false; ((MainPage)((NavigationPage)Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE); };
            RecentCalls.Clicked += (s, e) => { CustomizerOfUIElements.GetInstance().IsRecentOpen = true; ((MainPage)((NavigationPage)Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE); };

            // Focusing the search box leaves this page for the phone book with search focused
            // there.
            Search.Focused += (s, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsSearchFocused = true;
                ((MainPage)((NavigationPage)Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            AddContact.Clicked += (s, e) =>
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                ((MainPage)((NavigationPage)Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            // Must run after InitializeComponent, since the view model is the BindingContext set
            // by the XAML; it is cast, not created, so a missing or different context makes this
            // null or throw.
            _viewModel = (ProfileViewModel)this.BindingContext;

            // Copies the saved values into the edit fields before switching to edit mode, so
            // editing starts from the current profile.
            EditButton.Clicked += (s, e) =>
            {
                _viewModel.MyProfile.EditFirstName = _viewModel.MyProfile.FirstName;
                _viewModel.MyProfile.EditLastName = _viewModel.MyProfile.LastName;
                _viewModel.MyProfile.EditEmail = _viewModel.MyProfile.Email;
                _viewModel.IsEdit = true;
            };


            // The keypad has its own view model, taken from the Keyboard control's BindingContext.
            _keyboardViewModel = (KeyboardViewModel)Keyboard.BindingContext;

            Keyboard.SwipeDown += (s, e) =>
            {
                _keyboardViewModel.CloseTappedCommand.Execute(null);
            };

            KeyboardOpen.Clicked += (s, e) =>
            {
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };
        }
    }
}
