using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
    }
}
