/*
 * Page helpers that clear the search and reload, re-run the contact commands after a half-second
 * pause, and tell the user why a new contact was rejected.
 */
using System;
using System.Threading.Tasks;
using ObvaFen.CustomRenders;
using ObvaFen.Services;
using ObvaFen.ViewModels;
using PhoneNumbers;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Xamarin.Forms.Shapes;
using ObvaFen.Models;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
        private async void ClearSearchAndReload()
        {
            Search.Text = "";
            // Reuses the page's appearing logic so the list reloads with the now-empty search
            // text.
            OnAppearing();
        }

        private async void RefreshContactList()
        {
            await Task.Delay(500);
            // Refresh is issued before load, and the empty-list check runs only after both
            // commands have been started.
            _viewModel.RefreshContactsCommand.Execute(null);
            _viewModel.LoadContactsCommand.Execute(null);
            CheckIfAreAnyContacts();
        }

        private async void ShowNewContactErrors(bool isNameEntered, bool isCountrySelected, bool isNumbersValid)
        {
            // Only the first failed check raises an alert, tested in the order name, country,
            // numbers; if all three are true, nothing is shown.
            if (!isNameEntered)
            {
                await DisplayAlert("Error", "Please enter Name", "Ok");
            }
            else if (!isCountrySelected)
            {
                await DisplayAlert("Error", "Please select Country", "Ok");
            }
            else if (!isNumbersValid)
            {
                await DisplayAlert("Error", "Please check the number you entered or select country. Phone number could not be longer than 15 digits.", "Ok");
            }
        }
    }
}
