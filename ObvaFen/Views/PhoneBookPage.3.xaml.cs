using ObvaFen.Components;
using ObvaFen.Helpers.SQL;
using ObvaFen.ViewModels;
using Plugin.ContactService;
using Plugin.ContactService.Shared;
using System.Collections.Concurrent;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
    }
}
