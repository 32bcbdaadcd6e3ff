using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ObvaFen.Models;
using ObvaFen.Services.Interfaces;
using Xamarin.Forms;

namespace ObvaFen.Views
{
    /// <summary>
    /// The phone book's section for the phone's own contacts (the page's phoneContactsView): the
    /// search row, the invite panel and the contact list (List).
    /// </summary>
    public class PhoneContactsView : ContentView
    {
        public PhoneContactsView()
        {
            List = new PhoneContactsList();
            ShowSearch = new PhoneContactsSearch();
            stackLayoutInvite = new StackLayout { IsVisible = false };
            Content = new StackLayout { Children = { ShowSearch, stackLayoutInvite, List } };
        }

        public PhoneContactsList List { get; }

        /// <summary>
        /// Set once the phone's contacts have been read.
        /// </summary>
        public bool Loaded { get; set; }

        public StackLayout stackLayoutInvite { get; }

        public PhoneContactsSearch ShowSearch { get; }
    }

    /// <summary>
    /// Reads the phone's contacts (IPhoneContactService) and lists them in ContactsList.
    /// </summary>
    public class PhoneContactsList : ContentView
    {
        private PhoneBookItemModel[] _contacts = new PhoneBookItemModel[0];

        public PhoneContactsList()
        {
            ContactsList = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, "Name");
                    cell.SetBinding(TextCell.DetailProperty, "DisplayNumber");
                    return cell;
                })
            };
            Content = ContactsList;
        }

        public ListView ContactsList { get; }

        /// <summary>
        /// Reads the phone's contacts that have a number, showing the progress on progressBar;
        /// false when the phone gives none back.
        /// </summary>
        public async Task<bool> LoadPhoneBook(ProgressBar progressBar)
        {
            var service = DependencyService.Get<IPhoneContactService>();
            if (service == null)
                return false;
            var contacts = await service.GetContactListAsync();
            if (contacts == null)
                return false;

            var items = new List<PhoneBookItemModel>();
            for (int i = 0; i < contacts.Count; i++)
            {
                var contact = contacts[i];
                if (contact.Number != null)
                    items.Add(new PhoneBookItemModel { Name = contact.Name, Number = contact.Number, DisplayNumber = contact.Number });
                if (progressBar != null)
                    progressBar.Progress = (i + 1) / (double)contacts.Count;
            }
            _contacts = items.ToArray();
            ContactsList.ItemsSource = new ObservableCollection<PhoneBookItemModel>(_contacts);
            return true;
        }

        /// <summary>
        /// The contacts read by the last LoadPhoneBook.
        /// </summary>
        public PhoneBookItemModel[] GetContacts()
        {
            return _contacts;
        }
    }

    /// <summary>
    /// The search row above the phone's contacts, shown while ShowInRow is true.
    /// </summary>
    public class PhoneContactsSearch : ContentView
    {
        public PhoneContactsSearch()
        {
            Content = new SearchBar { Placeholder = "Search" };
            IsVisible = false;
        }

        public bool ShowInRow
        {
            get { return IsVisible; }
            set { IsVisible = value; }
        }
    }
}
