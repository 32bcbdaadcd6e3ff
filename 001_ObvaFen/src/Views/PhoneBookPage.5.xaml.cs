using ObvaFen.Attributes;
using ObvaFen.BindingModels;
using ObvaFen.Models;
using ObvaFen.Resources;
using ObvaFen.Services.Extensions;
using ObvaFen.Services.Interfaces;
using ObvaFen.Services.Navigation;
using ObvaFen.Utilities;
using ObvaFen.ViewModels;
using FFImageLoading.Forms;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PhoneBookPage : ContentPage
	{
	}
}
