/*
 * Code-behind for a Xamarin.Forms page whose constructor only loads its XAML layout.
 */
using System.ComponentModel;

using Xamarin.Forms;

using ObvaFen.ViewModels;

namespace ObvaFen.Views
{
    [DesignTimeVisible(true)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
