using System;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    /// <summary>
    /// Second sign-in step: the code sent by SMS is posted as OAUTH. A token loads the profile
    /// (PROFILE_GET for a known number, PROFILE_POST for a new one) and the main page opens once
    /// GET_CONTACT_TYPES, the last step of both, arrives.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VerifyNumberPage : ContentPage
    {
        VerifyNumberVM _viewModel;

        public VerifyNumberPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);

            BindingContext = _viewModel = new VerifyNumberVM();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            RedLabel.WidthRequest = width;
            RedLabel.HeightRequest = width / 1.994680851;
            TopLayout.WidthRequest = width;
            TopLayout.HeightRequest = width / 1.994680851;
        }

        protected override void OnAppearing()
        {
            RegisterCallBackHandler();

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            UnregisterCallBackHandler();

            base.OnDisappearing();
        }

        public void RegisterCallBackHandler()
        {
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
        }

        public void UnregisterCallBackHandler()
        {
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
        }

        private void HandleCallBack(MessageType type, object message)
        {
            switch (type)
            {
                case MessageType.OAUTH:
                    if (message is bool && (bool)message)
                    {
                        // The page stays busy (IsClicked) until GET_CONTACT_TYPES. A known number
                        // (AUTH_GET answered 200) fetches its profile; a new one (205) creates it,
                        // and the PROFILE_POST reply loads its starting data.
                        if (MessageManager.GetInstance().isUserExist)
                        {
                            MessageManager.GetInstance().SendMessage(RequestType.GET, MessageType.PROFILE_GET.GetEnumDescription(), ContentType.NONE, null, MessageType.PROFILE_GET);
                        }
                        else
                        {
                            MessageManager.GetInstance().SendMessage(RequestType.POST, MessageType.PROFILE_POST.GetEnumDescription(), ContentType.JSON,
                                new ProfileWrapModel { profile = new ProfileModel { countrycode = MessageManager.GetInstance().MyNumber.Country?.ISO } }, MessageType.PROFILE_POST);
                        }
                    }
                    else
                    {
                        // No token: the code was wrong or expired; the Parser has shown the
                        // server's text. The user can type it again.
                        Device.BeginInvokeOnMainThread(() => _viewModel.IsClicked = false);
                    }
                    break;

                case MessageType.GET_CONTACT_TYPES:
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        _viewModel.IsClicked = false;
                        await (Application.Current as App)?.NavigateFromMenu(PageType.MAIN_PAGE);
                    });
                    break;
            }
        }

        private async void OnSubmitClicked(object sender, EventArgs e)
        {
            var code = CodeField.Text?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                await DisplayAlert("Oops. Something went wrong.", "Enter the code from the SMS", "Ok");
                return;
            }

            // IsClicked keeps the button disabled until the OAUTH reply comes back.
            if (!_viewModel.IsClicked)
            {
                _viewModel.IsClicked = true;
                MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.OAUTH), ContentType.FORM_URL, MessageManager.GetInstance().GenerateOauthMssg(code), MessageType.OAUTH);
            }
        }

        private async void ChangeNumber_Tapped(object sender, EventArgs e)
        {
            _viewModel.IsClicked = false;
            CodeField.Text = "";
            await (Application.Current as App)?.NavigateFromMenu(PageType.NUMBER_ENTER_PAGE);
        }
    }
}
