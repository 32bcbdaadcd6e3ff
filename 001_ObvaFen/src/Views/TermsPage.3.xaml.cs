using ObvaFen.Controllers;
using ObvaFen.CustomRenders;
using ObvaFen.Helpers;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using ObvaFen.ServicesImplementation;
using ObvaFen.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	[XamlFilePath ("Views\\TermsPage.xaml")]
	public partial class TermsPage : ContentPage
	{
		public TermsPage()
		{
			InitializeComponent();

			this.MenuButton.Clicked += (sender, e) =>
			{
				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).ShowSideMenu();
			};

			// Read after InitializeComponent so a BindingContext set in the XAML is in place; if
			// it is not a KeyboardViewModel this is null and the swipe handlers throw.
			_keyboardViewModel = BindingContext as KeyboardViewModel;

			RecentCalls.Clicked += (sender, e) =>{
				// IsRecentOpen is set before navigating so the phone book page can read it when it
				// opens: false shows recent calls, true shows all contacts.
				CustomizerOfUIElements.GetInstance().IsRecentOpen = false;

				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			};

			AllContacts.Clicked += (sender, e) =>{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);


			};

			this.Search.Focused += (sender, e) =>{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
				// Search and add set their flag alongside IsRecentOpen = false, so the phone book
				// opens on recent calls with search focused or adding started.
				CustomizerOfUIElements.GetInstance().IsSearchFocused = true;
				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			};
			this.AddContact.Clicked += (sender, e) =>{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
				CustomizerOfUIElements.GetInstance().IsAddClicked = true;
				((Application.Current.MainPage as NavigationPage).RootPage as MainPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);

			};
		}

		/// <summary>
		/// Swipe handler that opens the keypad.
		/// </summary>
		private void sw(object sender, EventArgs e)
		{
			_keyboardViewModel.SlideOpenCommand.Execute(null);
		}

		private void sx(object sender, SwipedEventArgs e)
		{
			_keyboardViewModel.CloseTappedCommand.Execute(null);
		}
	}



}
