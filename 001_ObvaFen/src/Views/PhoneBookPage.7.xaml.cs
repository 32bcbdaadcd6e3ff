using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneBookPage : ContentPage
    {
        public PhoneBookPage()
        {
            // Builds the markup layout; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
