using ObvaFen.Components;
using ObvaFen.Helpers.SQL;
using ObvaFen.Model;
using ObvaFen.ViewModels;
using Plugin.ContactService;
using Plugin.ContactService.Shared;
using System.Collections.Concurrent;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObvaFen.Model.apiSendSmsExecObj;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneBookPage : ContentPage
    {
        public PhoneBookPage()
        {
            // Builds the XAML first, so the component only ever receives a fully built page.
            InitializeComponent();
            // Skipped when no shared component exists yet; each new page replaces the previous
            // ParentPage link.
            if(PhoneBookComponent.Instance != null)
            PhoneBookComponent.Instance.ParentPage = this;
        }
    }
}
