using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;

using Xamarin.Essentials;
using Plugin.Connectivity;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.Media;
using Plugin.ContactService;
using Plugin.ContactService.Shared;

using Application = Xamarin.Forms.Application;
using ObvaFen.Services;

using FFImageLoading.Forms;
using ObvaFen.Services.Enums;

namespace ObvaFen.Views
{
    public partial class ProfilePage : ContentPage
    {
    }
}
