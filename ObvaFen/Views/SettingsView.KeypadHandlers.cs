/*
 * Forwards a button click and a swipe gesture on the settings page to the keyboard view model's
 * slide-open and close-tapped commands, each run with a null parameter.
 */
using ObvaFen.CustomRenders;
using Xamarin.Forms;
using ObvaFen.Services.Enums;
using System;
using FFImageLoading.Transformations;
using ObvaFen.Services.singltones;

namespace ObvaFen.Views
{
    public partial class SettingsView : ContentPage
    {
        private void SlideBttn_OnClicked(object sender, System.EventArgs e)
        {
            _keyboardViewModel.SlideOpenCommand.Execute(null);
        }

        private void CloseSwiped(object sender, SwipedEventArgs e)
        {
            _keyboardViewModel.CloseTappedCommand.Execute(null);
        }
    }
}
