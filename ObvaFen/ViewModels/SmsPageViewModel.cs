/*
 * Holds the SMS page state: AllContacts, a plain list, and ContactsItems, an observable
 * collection, both created empty in the constructor. A balance string and a contact-chooser flag
 * notify bindings.
 */
using ObvaFen.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ObvaFen.ViewModels
{
    public class SmsPageViewModel : BaseViewModel
    {
        public ObservableCollection<ContactSmsModel> ContactsItems { get; set; }
        /// <summary>
        /// A List, so adding to it updates no view; only ContactsItems raises collection change
        /// events.
        /// </summary>
        public List<ContactSmsModel> AllContacts { get; set; }
        private string _balance;
        private bool _isContactsChooseOpened = false;

        public SmsPageViewModel()
        {
            ContactsItems = new ObservableCollection<ContactSmsModel>();
            AllContacts = new List<ContactSmsModel>();
        }
        public bool IsContactsChooseOpened
        {
            get => _isContactsChooseOpened;
            set
            {
                SetProperty(ref _isContactsChooseOpened, value);
            }
        }
        public string Balance
        {
            get => _balance;
            set
            {
                SetProperty(ref _balance, value);
            }
        }

        
    }
}
