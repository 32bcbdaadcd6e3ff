using ObvaFen.Controls;
using ObvaFen.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Services;
using Xamarin.Essentials;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
        private void ContactListView_Refreshing (object sender, EventArgs e)
        {
            MessagingCenter.Send<Views.Partial.ContactListMenuView> (new Views.Partial.ContactListMenuView (), "PhoebookUpdated");
            // The server's changes since the last fetch come back through the ADDRESSBOOK_GET
            // callback, which reloads the list.
            var address = EnumHelper.GetEnumDescription (MessageType.ADDRESSBOOK_GET);
            if (ProfileManager.GetInstance ().LastGetAddressBookRequest > 0)
                address = $"{address}/{ProfileManager.GetInstance ().LastGetAddressBookRequest}";
            MessageManager.GetInstance ().SendMessage (RequestType.GET, address, ContentType.NONE, null, MessageType.ADDRESSBOOK_GET);
            ContentLISTView.EndRefresh ();
        }

        private async void CopyNumberTapped (object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
                return;
            string phoneNumber = e.Item.ToString ();
            await Clipboard.SetTextAsync (phoneNumber);
            ToggleMessage ();
        }

        private async void ToggleMessage ()
        {
            InfoMsg.IsVisible = true;
            InfoMsg.Opacity = 1;
            // Opacity is reset first so a repeat tap restarts the two-second fade from fully
            // visible.
            // Hiding after the fade keeps the faded label from covering the top of the list. A
            // fade cut short by a repeat tap returns true and leaves the label to the new one.
            if (!await InfoMsg.FadeTo (0, 2000))
                InfoMsg.IsVisible = false;
        }
    }
}
