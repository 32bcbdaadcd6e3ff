using ObvaFen.Models;
using ObvaFen.Services.Interfaces;
using ObvaFen.ViewModels;
using FFImageLoading.Forms;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
	public partial class PhoneBookPage : ContentPage
	{
	}
}
