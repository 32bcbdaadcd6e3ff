using ObvaFen.CustomRenders;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    public partial class SmsPage 
    {        
    }
}
