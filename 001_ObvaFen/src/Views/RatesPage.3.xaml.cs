using System.Linq;
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ObvaFen.Services.Enums;

namespace ObvaFen.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RatesPage : ContentPage
	{
        KeyboardViewModel _keyboardViewModel;
        public RatesPage()
        {
	        // Pages pushed above this one show an empty back-button title.
	        NavigationPage.SetBackButtonTitle(this, "");

            InitializeComponent();

            Search.SetFields("Code", "Name");
			// This must follow InitializeComponent, because Keyboard, AddContact and MyFlag are
			// only created there.
			_keyboardViewModel = new KeyboardViewModel(Keyboard, AddContact, MyFlag);

			Keyboard.TappedCommand = _keyboardViewModel.ButtonTappedCommand;
			Keyboard.CloseCommand = new Command(() => _keyboardViewModel.CloseTappedCommand.Execute(null));

			SerachBarFrame.Scale = KeyboardCustomiz.GetInstance().GetScale();
			// Only the top padding changes, to 10 percent of the height; the other sides keep
			// their XAML values.
			NumberLayout.Padding = new Thickness(NumberLayout.Padding.Left, SizeCustomizManager.GetInstance().PercentageToHeight(10), NumberLayout.Padding.Right, NumberLayout.Padding.Bottom);
			// Swiping up on the search bar opens the dial pad, and the swipe down at 44 on the pad
			// closes it.
			SwipeGestureRecognizer swipeGestureUp = new SwipeGestureRecognizer { Direction = SwipeDirection.Up };
			swipeGestureUp.Swiped += (sender, e) => _keyboardViewModel.SlideOpenCommand.Execute(null);
			SerachBarFrame.GestureRecognizers.Add(swipeGestureUp);

			Search.TextChanged += (object sender, TextChangedEventArgs e) => {
				// Repeated characters are dropped before searching, keeping the first occurrence
				// of each in order, so typing "4412" searches "412".
				Search.search(string.Join("", e.NewTextValue.Distinct().ToList()));
			};
			KeyboardOpen.BackGroundClickCommand = new Command(()=> _keyboardViewModel.SlideOpenCommand.Execute(null));

            SwipeGestureRecognizer swipeGestureDown = new SwipeGestureRecognizer { Direction = SwipeDirection.Down };
            swipeGestureDown.Swiped += (sender, e) => _keyboardViewModel.CloseTappedCommand.Execute(null);
            Keyboard.GestureRecognizers.Add(swipeGestureDown);

            // This assumes MainPage is a NavigationPage whose root is a MainPage; otherwise the
            // cast yields null and the call throws.
            MenuButton.BackGroundClickCommand = new Command(() => (((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).ShowSideMenu());

            RecentCalls.BackGroundClickCommand = new Command(() =>
            {
	            // The flag is set before NavigateFromMenu so it is already in place when the phone
	            // book page is reached.
	            CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
				(((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            });
			AllContacts.BackGroundClickCommand = new Command(() =>
			{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
				(((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			});
			AddContact.BackGroundClickCommand = new Command(() =>
			{
				CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
				CustomizerOfUIElements.GetInstance().IsAddClicked = true;
				(((Application.Current.MainPage as NavigationPage).RootPage as MainPage)).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
			});


		}
	}
}
