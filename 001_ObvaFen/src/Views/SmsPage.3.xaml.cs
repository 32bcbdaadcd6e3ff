using ObvaFen.Constans;
using ObvaFen.CustomRenders;
using ObvaFen.Models._4ArchClasses;
using ObvaFen.Models._4ArchClasses.Storages;
using ObvaFen.Models.SimpleModels;
using ObvaFen.Services.NetworkTasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SmsPage 
    {        
        public SmsPage ()
        {
            // Builds the XAML tree; every event handler the markup names must exist on this class,
            // or compiled XAML fails to build.
            InitializeComponent ();
        }
    }
}
