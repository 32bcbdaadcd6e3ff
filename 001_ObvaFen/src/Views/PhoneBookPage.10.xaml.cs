using System.Runtime.CompilerServices;
using ObvaFen.Interface;
using ObvaFen.Model;
using ObvaFen.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneBookPage : ContentPage
    {
    }
}
