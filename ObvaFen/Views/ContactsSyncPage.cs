/*
 * Builds a small page in code with a prefilled code entry and a button. Pressing the button runs
 * the prefix update on the app database and then pops back. Each step is awaited in turn, so every
 * later step starts only after the one before it has finished.
 */
using System;
using ObvaFen.Services;
using Xamarin.Forms;

namespace ObvaFen.Views
{
    /// <summary>
    /// Gives the stored phone contacts without an international prefix the dialling code entered
    /// here, tells the phone book to reload them and goes back.
    /// </summary>
    public class ContactsSyncPage : ContentPage
    {
        private readonly InstanceType _instanceType;
        private readonly Entry _dialCode;

        public ContactsSyncPage(InstanceType instanceType, string dialCode)
        {
            _instanceType = instanceType;
            Title = "Synchronization";
            _dialCode = new Entry { Text = dialCode, Placeholder = "Country code", Keyboard = Keyboard.Telephone };
            var syncButton = new Button { Text = "Synchronize" };
            syncButton.Clicked += SyncClicked;
            Content = new StackLayout
            {
                Padding = new Thickness(20),
                Children =
                {
                    new Label { Text = "Numbers without a country code get this code:" },
                    _dialCode,
                    syncButton
                }
            };
        }

        private async void SyncClicked(object sender, EventArgs e)
        {
            // Null text counts as empty and surrounding spaces are trimmed; "44" becomes "+44"
            // while "+44" stays as typed.
            var code = (_dialCode.Text ?? "").Trim();
            if (!code.StartsWith("+"))
                code = "+" + code;
            // The contact setting is true only while AddPrefixAsync runs and is set back to false
            // once it completes.
            AppSettingsService.SetContactSettings(true);
            await App.DB.AddPrefixAsync(code);
            AppSettingsService.SetContactSettings(false);
            // Raised after the awaited update, so the reloaded phone book sees the new prefixes.
            ContactServices.OnRefreshPhoneBookPage();
            await Navigation.PopAsync();
        }
    }
}
