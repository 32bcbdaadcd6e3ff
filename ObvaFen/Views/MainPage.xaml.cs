/*
 * Swaps the detail area of a master-detail shell between menu destinations, caching one
 * NavigationPage per PageType so each page is built once and reused. The constructor seeds the
 * cache with the XAML detail page as the phone book entry. NavigateFromMenu builds missing pages
 * lazily, switches the detail and closes the side menu, which ShowSideMenu opens.
 */
using ObvaFen.Services.Enums;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{

    [DesignTimeVisible(true)]
    public partial class MainPage : MasterDetailPage
    {
        //[{PageType.PHONE_BOOK_PAGE:NavigationPage}]
        Dictionary<PageType, NavigationPage> Pages = new Dictionary<PageType, NavigationPage>();

        public MainPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            MasterBehavior = MasterBehavior.SplitOnPortrait;
            // The XAML Detail must be a NavigationPage or this cast throws; registering it keeps
            // the phone book page from being built a second time.
            Pages.Add(PageType.PHONE_BOOK_PAGE, (NavigationPage)Detail);
        }

        public async Task NavigateFromMenu(PageType pageType)
        {
            if (!Pages.ContainsKey(pageType))
            {
                switch (pageType)
                {
                    case PageType.PHONE_BOOK_PAGE:
                        Pages.Add(pageType, new NavigationPage(new PhoneBookPage()));
                        break;
                    case PageType.PROFILE:
                        Pages.Add(pageType, new NavigationPage(new ProfilePage()));
                        break;
                    case PageType.RATES:
                        Pages.Add(pageType, new NavigationPage(new RatesPage()));
                        break;
                    case PageType.FREECALLING:
                        Pages.Add(pageType, new NavigationPage(new SmsPage()));
                        break;
                    case PageType.SETTINGS:
                        Pages.Add(pageType, new NavigationPage(new SettingsView()));
                        break;
                    case PageType.PRIVACY:
                        Pages.Add(pageType, new NavigationPage(new TermsPage()));
                        break;
                    // Any PageType not listed falls back to AboutPage, cached under that type.
                    default:
                        Pages.Add(pageType, new NavigationPage(new AboutPage()));
                        break;
                }
            }

            var newPage = Pages[pageType];

            // Skipping reassignment when the page is already shown leaves its navigation stack as
            // it is.
            if (newPage != null && Detail != newPage)
            {
                Detail = newPage;

                // On Android only, a 100 ms wait comes between the swap and closing the menu.
                if (Device.RuntimePlatform == Device.Android)
                    await Task.Delay(100);
            }

            // The menu closes even when the page did not change.
            IsPresented = false;
        }

        public void ShowSideMenu()
        {
            IsPresented = true;
        }
    }
}
