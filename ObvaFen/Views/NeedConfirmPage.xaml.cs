/*
 * Shows a confirmation page whose verify button starts a token refresh and chains the replies
 * through a callback registered with the shared MessageManager. The callback is registered in
 * OnAppearing and removed in OnDisappearing, so replies are handled only while the page is
 * showing. A REFRESH_TOKEN reply triggers a profile request; a GET_CONTACT_TYPES reply hides the
 * loading dialog and opens the main page. The shared isRefreshButtonPressed flag is set when a
 * refresh starts and cleared when the profile reply arrives.
 */
using System;
using ObvaFen.Services.singltones;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using Acr.UserDialogs;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NeedConfirmPage : ContentPage
    {
        public NeedConfirmPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        private async void ContactSupport_Tapped(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Launcher.OpenAsync(new Uri(ConfigManager.GetInstance().SupportURL));
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            this.RedLabel.WidthRequest = width;
            // Height follows width at a fixed ratio, so a width of 375 gives a height of about
            // 188.
            this.RedLabel.HeightRequest = width/1.994680851;

            this.TopLayout.WidthRequest = width;
            this.TopLayout.HeightRequest = width / 1.994680851;
        }

        public void RegisterCallBackHandler()
        {
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
        }

        public void UnregisterCallBackHandler()
        {
            // The same method group is passed as at registration, so this removes the handler
            // added in OnAppearing.
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
        }

        private void HandleCallBack(MessageType type, object message)
        {
            switch (type)
            {
                case MessageType.REFRESH_TOKEN:
                    {
                        // The loading dialog stays up through the chained profile request and is
                        // hidden only by the GET_CONTACT_TYPES case.
                        UserDialogs.Instance.ShowLoading("Loading user data");
                        ConfigManager.GetInstance().isRefreshButtonPressed = true;
                        MessageManager.GetInstance().SendMessage(RequestType.GET, MessageType.PROFILE_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.PROFILE_GET);
                    }
                    break;

                case MessageType.GET_CONTACT_TYPES:
                    {
                        UserDialogs.Instance.HideLoading();

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // Navigation runs on the UI thread, and the null-conditional skips it
                            // when the current application is not App.
                            await (Application.Current as App)?.NavigateFromMenu(PageType.MAIN_PAGE);
                        });
                    }
                    break;

                case MessageType.PROFILE_GET:
                    {
                        // The loading dialog is left open here.
                        ConfigManager.GetInstance().isRefreshButtonPressed = false;
                        break;
                    }
            }
        }

        protected override void OnDisappearing()
        {
            UnregisterCallBackHandler();

            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            RegisterCallBackHandler();

            base.OnAppearing();
        }

        private void VerifyButtonClicked(object sender, EventArgs e)
        {
            ConfigManager.GetInstance().isRefreshButtonPressed = true;
            UserDialogs.Instance.ShowLoading("Loading user data");
            // The request URL is the REFRESH_TOKEN description followed by the user's number, and
            // its reply comes back to HandleCallBack as REFRESH_TOKEN.
            MessageManager.GetInstance().SendMessage(RequestType.POST, MessageType.REFRESH_TOKEN.GetEnumDescription() + MessageManager.GetInstance().MyNumber.GetUrlNumber(), ContentType.FORM_URL, MessageManager.GetInstance().GenerateRefreshTokenMessage(), MessageType.REFRESH_TOKEN);
        }
    }
}
