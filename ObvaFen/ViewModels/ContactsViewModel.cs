/*
 * Drives the contacts and call history pages. Contacts and history are pulled from their stores
 * into observable collections, then merged into one search list whose shown part is
 * FoundedHistory. The load and refresh methods share the inherited IsBusy flag, so while one runs,
 * any other started meanwhile returns at once and does nothing. MessageManager callbacks, hooked
 * up by RegisterCallBack, start these commands when the address book or call history changes.
 * Tapping a row goes through the expand/collapse methods, which keep at most one contact expanded
 * per list and make the bound list redraw the changed rows.
 */
using Acr.UserDialogs;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using ObvaFen.Views;
using SQLite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObvaFen.ViewModels
{
    public  class ContactsViewModel : BaseViewModel
    {
        #region params
        public IDataStore<ContactInfo> ContactsStore;
        public IDataStore<HistoryCallViewModel> HistoryStore;
        /// <summary>
        /// _lastExpandedInfo is the one contact currently expanded in ContactItems, or null when
        /// none is; _lastExpandedSearch does the same for FoundedHistory.
        /// </summary>
        private ContactInfo _lastExpandedInfo = null;
        private HistoryCallViewModel _lastExpandedSearch = null;
        private ContactInfo _openedContact;
        private bool _isNewNumber = false;
        private bool _isEnabled = false;
        private string _balance;
        /// <summary>
        /// Hooks the page can set; HandleCallBack invokes them after an address book or call
        /// history update, and a null hook is skipped.
        /// </summary>
        public Action CheckIfAreAnyContacts = null;
        public Action CheckIfAreAnyCalls = null;
        private ObservableCollection<HistoryCallViewModel> _foundedHistory;

        private ObservableCollection<ContactInfo> _contactItems;

        /// <summary>
        /// Invoked by ExecuteLoadItemsCommand with the freshly loaded instance of the opened
        /// contact.
        /// </summary>
        public Action<ContactInfo> UpdateOpenedContact = null;

        public ContactInfo OpenedContact
        {
            get => _openedContact;
            set
            {
                SetProperty(ref _openedContact, value);
            }
        }
        public bool IsNewNumber
        {
            get => _isNewNumber;
            set
            {
                SetProperty(ref _isNewNumber, value);
            }
        }
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                SetProperty(ref _isEnabled, value);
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

        public ObservableCollection<ContactInfo> ContactItems
        {
            get => _contactItems;
            set
            {
                SetProperty(ref _contactItems, value);
            }
        }

        public ObservableCollection<HistoryCallViewModel> HistoryItems { get; set; }
        public ObservableCollection<CountryFlagModel> CountryFlags { get; set; }

        public ObservableCollection<HistoryCallViewModel> FoundedHistory
        {
            get => _foundedHistory;
            set
            {
                SetProperty(ref _foundedHistory, value);
            }
        }

        /// <summary>
        /// Full search source: history entries followed by contacts, rebuilt by
        /// LoadAllItemsToSearch; FoundedHistory holds what the list shows.
        /// </summary>
        public List<HistoryCallViewModel> LogicSearchCollection { get; set; }
        public ObservableCollection<KeyValuePair<int, string>> PhoneTypes { get; set; }

        public Command LoadContactsCommand { get; set; }
        public Command ReLoadContactsCommand { get; set; }
        public Command RefreshContactsCommand { get; set; }
        public Command LoadSearchItems { get; set; }
        public Command LoadHistoryCommand { get; set; }
        public Command RefreshHistoryCommand { get; set; }
        public NumberItem NumberToEdit { get; set; }


        #endregion

        public ContactsViewModel()
        {
            // Command runs each async lambda without awaiting it, so Execute returns as soon as
            // the method reaches its first unfinished await.
            LoadContactsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ReLoadContactsCommand = new Command(async () => await ExecuteReLoadItemsCommand());
            RefreshContactsCommand = new Command(async () => await RefreshItemsCommand());
            LoadHistoryCommand = new Command(async () => await LoadHistory());
            // Only the history refresh is posted to the main thread; the other commands run on
            // whatever thread calls Execute.
            RefreshHistoryCommand = new Command(() => Device.BeginInvokeOnMainThread(async () => await RefreshHistory()));
            LoadSearchItems = new Command(async () => await LoadAllItemsToSearch());
            ContactsStore = new ContactsStore();
            LogicSearchCollection = new List<HistoryCallViewModel>();
            HistoryStore = new HistoryStore();
            ContactItems = new ObservableCollection<ContactInfo>();
            HistoryItems = new ObservableCollection<HistoryCallViewModel>();
            FoundedHistory = new ObservableCollection<HistoryCallViewModel>();
            CountryFlags = NumbersManager.GetInstance().GetCountriesList();

            //Filling PhoneTypes
            PhoneTypes = new ObservableCollection<KeyValuePair<int, string>>();

            // If NumbersManager has no phone types, PhoneTypes stays an empty collection rather
            // than null.
            var types = NumbersManager.GetInstance().PhoneTypes;

            if (types != null)
                foreach (var item in types)
                {
                    PhoneTypes.Add(item);
                }
        }

        /// <summary>
        /// Отменяем слежение за приходящими сообщени для НомерКонтроллера
        /// </summary>
        public void UnregisterCallBack()
        {
            // Passes the same method as RegisterCallBack, so the manager can match it: delegates
            // for the same method on the same instance compare equal.
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
        }

        /// <summary>
        /// Кладем хэндлер НомерКонтроллера в менежр сообщений
        /// </summary>
        public void RegisterCallBack()
        {
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
        }

        /// <summary>
        /// Централизованно загружаем данные
        /// </summary>
        /// <returns>Выполнение функции</returns>
        private async Task ExecuteLoadItemsCommand()
        {
            if (IsBusy)
                return;
            IsBusy = true;
            try
            {
                // The old collection is emptied, then replaced by a new one built from the store;
                // SetProperty raises the change so bindings move to the new instance.
                ContactItems.Clear();
                var items = await ContactsStore.GetItemsAsync(true);
                ContactItems = new ObservableCollection<ContactInfo>(items);

                // The opened contact is matched by Id. The fresh instance replaces it, gets its
                // numbers loaded and is passed to UpdateOpenedContact.
                foreach (var contact in items)
                {
                    if (contact.Id == OpenedContact?.Id)
                    {
                        OpenedContact = contact;
                        OpenedContact.LoadAllNumbers();
                        UpdateOpenedContact?.Invoke(OpenedContact);
                    }
                }
            }
            catch (Exception e)
            {
               
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Перезагружает даннные для контакт листа
        /// </summary>
        /// <returns>Выполнение функции</returns>
        private async Task ExecuteReLoadItemsCommand()
        {
            if (IsBusy)
                return;
            IsBusy = true;

            try
            {
                // Unlike ExecuteLoadItemsCommand, this refills the same ContactItems instance item
                // by item, so bindings keep their collection and see one add per contact.
                ContactItems.Clear();
                var items = await ContactsStore.GetItemsAsync(true);
                foreach(var item in items)
                {
                    ContactItems.Add(item);
                }
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Обновялем данные для ListView
        /// </summary>
        /// <returns>таск</returns>
        private async Task RefreshItemsCommand()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // Refreshes the store only; ContactItems is not touched until a load command runs.
                await ContactsStore.RefreshItems();
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Загружает данные для истории
        /// </summary>
        /// <returns>функция</returns>
        private async Task LoadHistory()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // Cleared before the await, so if the store throws, the list stays empty.
                HistoryItems.Clear();
                foreach (var item in await HistoryStore.GetItemsAsync(true))
                {
                    HistoryItems.Add(item);
                }
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Обновляем главную страницу.
        /// </summary>
        /// <returns>Таск</returns>
        private async Task RefreshHistory()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            try
            {
                // HistoryItems is cleared before the store refresh and the cast to List, so an
                // exception in either leaves it empty until a later run succeeds.
                HistoryItems.Clear();
                await HistoryStore.RefreshItems();
                var list = (List<HistoryCallViewModel>)await HistoryStore.GetItemsAsync(true);
                for (int i = 0; i < list.Count; i++)
                {
                    HistoryItems.Add(list[i]);
                }
            }
            catch (Exception e)
            {
                
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Builds the search list from the current HistoryItems and ContactItems, not from the
        /// stores, with a loading dialog shown meanwhile; unlike the commands above, it does not
        /// check IsBusy.
        /// </summary>
        private async Task LoadAllItemsToSearch()
        {
            UserDialogs.Instance.ShowLoading("Refresh contact list");
            LogicSearchCollection.Clear();
            for (int i = 0; i < HistoryItems.Count; i++)
            {
                LogicSearchCollection.Add(HistoryItems[i]);
            }
            // Marks the first contact that follows the history entries. Example: 3 history entries
            // and 2 contacts give 5 items, and the item at index 3 gets IsFirstContact.
            bool first = true;
            for (int i = 0; i < ContactItems.Count; i++)
            {
                var item = new HistoryCallViewModel(ContactItems[i].LogicModel);
                if (first)
                {
                    first = false;
                    item.IsFirstContact = true;
                }
                LogicSearchCollection.Add(item);
            }
            // FoundedHistory is replaced with the full list only while the search is closed; an
            // open search keeps its current results.
            if (!PhoneBookPage.IsSearchOpened)
            {
                FoundedHistory.Clear();
                foreach (var item in LogicSearchCollection)
                {
                    FoundedHistory.Add(item);
                }
            }
            UserDialogs.Instance.HideLoading();
            // Already complete; all the work is done synchronously before this point.
            await Task.FromResult(true);
        }

        /// <summary>
        /// Прячем или показываем дополнительные номера
        /// </summary>
        /// <param name="contactInfo">кликнутый контакт</param>
        public void HideOrShowMoreNumbers(ContactInfo contactInfo)
        {
            // Accordion rule: tapping the expanded contact collapses it and clears the marker, and
            // tapping another collapses the previous one first. Example: tapping A and then B
            // leaves only B expanded, and tapping B again leaves none.
            if (_lastExpandedInfo == contactInfo)
            {
                contactInfo.ShowOrHideItems();
                UpdateContactView(_lastExpandedInfo);
                _lastExpandedInfo = null;
            }
            else
            {
                if (_lastExpandedInfo != null)
                {
                    _lastExpandedInfo.ShowOrHideItems();
                    UpdateContactView(_lastExpandedInfo);
                }
                contactInfo.ShowOrHideItems();
                UpdateContactView(contactInfo);
                _lastExpandedInfo = contactInfo;
            }
            // On iOS the row height is reloaded separately. The index is read on a background
            // task, and after a 10 ms pause ReloadSize is invoked on the main thread with it, even
            // when it is -1 because the contact is not in the list.
            if (Device.RuntimePlatform == Device.iOS)
            {
                Task.Run(async () =>
                {
                    var index = ContactItems.IndexOf(contactInfo);
                    await Task.Delay(10);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        CustomizerOfUIElements.GetInstance().ReloadSize?.Invoke(index);
                    });
                });
            }
            // Reset after whichever branch ran.
            NumbersManager.GetInstance().IsContactTapped = false;
        }

        public void HideOrShowMoreNumbersSearch(ContactInfo contactInfo)
        {
            // Finds the search row that wraps this exact contact instance (reference comparison);
            // if no row wraps it, nothing is toggled.
            var item = FoundedHistory.FirstOrDefault(x => x.ContactModel?.ViewModel == contactInfo);
            if (item != null)
                HideOrShowMoreNumbersSearch(item);
        }

        /// <summary>
        /// Removing and reinserting the same object at its index makes the ObservableCollection
        /// raise remove and add events, so the bound list redraws that row; a contact no longer in
        /// the list is ignored.
        /// </summary>
        private void UpdateContactView(ContactInfo contactInfo)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var index = ContactItems.IndexOf(contactInfo);
                if (index >= 0)
                {
                    ContactItems.RemoveAt(index);
                    ContactItems.Insert(index, contactInfo);
                }
            });
        }

        /// <summary>
        /// Прячем или показываем дополнительные номера
        /// </summary>
        /// <param name="contactInfo">кликнутый контакт</param>
        public void HideOrShowMoreNumbersSearch(HistoryCallViewModel contactInfo)
        {

            // Same accordion rule as HideOrShowMoreNumbers, applied to FoundedHistory; expansion
            // state lives on the wrapped contact's ViewModel, so contactInfo.ContactModel is
            // expected to be set.
            if (_lastExpandedSearch == contactInfo)
            {
                contactInfo.ContactModel.ViewModel.ShowOrHideItems();
                UpdateContactViewSearch(_lastExpandedSearch);
                _lastExpandedSearch = null;
            }
            else
            {
                if (_lastExpandedSearch != null)
                {
                    _lastExpandedSearch.ContactModel.ViewModel.ShowOrHideItems();
                    UpdateContactViewSearch(_lastExpandedSearch);
                }

                contactInfo.ContactModel.ViewModel.ShowOrHideItems();
                UpdateContactViewSearch(contactInfo);
                _lastExpandedSearch = contactInfo;
            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                Task.Run(async () =>
                {
                    var index = FoundedHistory.IndexOf(contactInfo);
                    await Task.Delay(10);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        CustomizerOfUIElements.GetInstance().ReloadSizeSearch?.Invoke(index);
                    });
                });
            }

            NumbersManager.GetInstance().IsContactTapped = false;
        }

        /// <summary>
        /// Same remove-and-reinsert redraw as UpdateContactView, applied to FoundedHistory.
        /// </summary>
        private void UpdateContactViewSearch(HistoryCallViewModel contactInfo)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var index = FoundedHistory.IndexOf(contactInfo);
                if (index >= 0)
                {
                    FoundedHistory.RemoveAt(index);
                    FoundedHistory.Insert(index, contactInfo);
                }
            });
            
        }

        /// <summary>
        /// Обработка обратного вызова от контроллера по смене страницы
        /// </summary>
        /// <param name="type">Тип события</param>
        /// <param name="message">Пришедшие данные</param>
        private void HandleCallBack(MessageType type, object message)
        {
            switch (type)
            {
                // If a loading dialog was flagged through ConfigManager, it is hidden here and the
                // flag is reset, so it is hidden only once.
                case MessageType.ADDRESSBOOK_GET:
                    if (ConfigManager.GetInstance().isLoading)
                    {
                        ConfigManager.GetInstance().isLoading = false;
                        UserDialogs.Instance.HideLoading();
                        Task.Run(() => { Task.Delay(100); });
                    }
                    // Store refresh first, then the load into ContactItems; both go through the
                    // shared IsBusy guard. The list is bound to ContactItems, so this runs on the
                    // main thread, as RefreshHistoryCommand does.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        RefreshContactsCommand.Execute(null);
                        LoadContactsCommand.Execute(null);

                        CheckIfAreAnyContacts?.Invoke();

                        Console.WriteLine("CallBack handled");
                        // The search list is rebuilt only when there is more than one contact; a
                        // count of 0 or 1 skips it.
                        if (ContactItems.Count > 1)
                            LoadSearchItems.Execute(null);
                    });
                    break;
                // Refreshes the store on the calling thread without reloading ContactItems.
                case MessageType.REFRESH_CONTACTS:
                    RefreshContactsCommand.Execute(null);
                    break;
                case MessageType.CALLHISTORY_POST:
                    RefreshHistoryCommand.Execute(null);

                    // Posted after the refresh that the command posts, so the checks see the new
                    // history.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CheckIfAreAnyCalls?.Invoke();

                        Console.WriteLine("CallBack handled");
                        if (HistoryItems.Count > 1)
                            LoadSearchItems.Execute(null);
                    });
                    break;
                // Address book posts and any other message types are ignored.
                case MessageType.ADDRESSBOOK_POST:
                    break;
                default:
                    break;
            }
        }
    }
}
