/*
 * Holds the app's in-memory phone data and keeps it in step with the local database and the
 * server. The data covers country dialing codes and flags, address book contacts, pending contact
 * and avatar edits, call rates and call history. The private constructor, reached once through
 * GetInstance, loads every table from DataBaseManager; rates and history finish loading on
 * background tasks. Server replies come in through ParseNumber, ParseAvatar, ParseRatesFromServer
 * and ParseHistoryMessage, and local edits are saved to the database first and then posted through
 * MessageManager. SaveCountryCodes must run before LoadCountriesFlags or SaveCountryFlags, because
 * those read and then clear _codes. The flags must exist before contacts are parsed, because
 * ParseNumber and the constructor index _flagsWithCodes by ISO.
 */
using ObvaFen.Models;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Interfaces;
using ObvaFen.Services.Messages;
using Newtonsoft.Json;
using PhoneNumbers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObvaFen.Services.singltones
{
    /// <summary>
    /// Exposes its live collections directly rather than copies, so callers see and share every
    /// later change made here.
    /// </summary>
    class NumbersManager
    {
        /// <summary>
        /// Set once by GetInstance while it holds the MessageManager.objToSync lock.
        /// </summary>
        private static NumbersManager _instance;
        /// <summary>
        /// Groups country codes by ISO in their input order. LoadCountriesFlags or SaveCountryFlags
        /// empties it again right after reading it, so it is only full in between.
        /// </summary>
        private Dictionary<string, List<CountryCodeModel>> _codes;
        /// <summary>
        /// Maps an ISO to one flag entry per dialing code of that ISO. Lookups such as
        /// _flagsWithCodes[iso] throw KeyNotFoundException for any ISO that has no entry.
        /// </summary>
        private Dictionary<string, List<CountryFlagModel>> _flagsWithCodes;
        /// <summary>
        /// Flattened flag list, built lazily by GetCountriesList and dropped by SaveCountryFlags.
        /// </summary>
        private ObservableCollection<CountryFlagModel> _countryFlags;
        private List<AddressBookContact> _addressBookNumbers;
        /// <summary>
        /// Contact edits waiting to be posted. SendAddressBookMessage sends all of them, and
        /// EditAddressBookContact keeps at most one per GUID.
        /// </summary>
        private List<AddressBookModel> _editedContacts;
        /// <summary>
        /// Filled on a background task started by the constructor, so it can still be empty right
        /// after GetInstance returns.
        /// </summary>
        private List<HistoryCallModel> _history;
        /// <summary>
        /// Each item's Phones list is rebuilt from its SerializedPhones JSON in the constructor.
        /// </summary>
        public List<AccessNumberModel> AccessNumbers { get; set; }
        public CountryFlagModel MyCountry { get; set; }
        public List<AddressBookContact> AddressBookContacts
        {
            get
            {
                return _addressBookNumbers;
            }
        }
        /// <summary>
        /// Assigned only when the PhoneTypes table has a row, and otherwise stays null.
        /// </summary>
        public Dictionary<int, string> PhoneTypes { get; set; }
        /// <summary>
        /// Type 2 is handled before the dictionary lookup because it is the email type, the same
        /// value ParseNumber uses to pick a contact's email. Any other value missing from
        /// PhoneTypes yields "No Type".
        /// </summary>
        public String GetPhoneType(int value)
        {
            if (value == 2)
            {
                return "Email";
            }
            if (PhoneTypes.ContainsKey(value))
            {
                return PhoneTypes[value];
            }

            return "No Type";
        }
        /// <summary>
        /// Once flags are built, LoadCountriesFlags and SaveCountryFlags clear this dictionary, so
        /// it is empty at that point.
        /// </summary>
        public Dictionary<string, List<CountryCodeModel>> GetCodes()
        {
            return _codes;
        }
        public Dictionary<string, List<CountryFlagModel>> GetCountries()
        {
            return _flagsWithCodes;
        }
        public List<AddressBookModel> EditedContacts
        {
            get
            {
                return _editedContacts;
            }
        }
        /// <summary>
        /// Maps "+N" to the ISO of the first country added with code N. A later ISO that shares the
        /// code never replaces it, so with several ISOs on "+1" only the first one seen keeps the
        /// key.
        /// </summary>
        private SortedDictionary<string, string> _sortedCodeIso = new SortedDictionary<string, string>();
        /// <summary>
        /// Keyed by CachedRateModel.Code. The constructor keeps only the last database row for each
        /// Code.
        /// </summary>
        private SortedDictionary<string, CachedRateModel> _cachedRates = new SortedDictionary<string, CachedRateModel>();
        public SortedDictionary<string, CachedRateModel> CachedRates
        {
            get
            {
                return _cachedRates;
            }
        }
        public List<HistoryCallModel> History
        {
            get
            {
                return _history;
            }
        }
        public SortedDictionary<string, string> SortedCodeIso
        {
            get
            {
                return _sortedCodeIso;
            }
        }

        public bool IsAllBookRequested { get; set; }
        /// <summary>
        /// Fixed at 30 items.
        /// </summary>
        public int PageSize { get { return 30; } }
        public List<CachedRateModel> RequestedCodes = new List<CachedRateModel>();
        public bool IsMessageSended;
        public bool IsAddressBookSended;
        public bool IsNeedHistoryRequest = true;
        /// <summary>
        /// Avatars that already have a server DBID and are waiting to be posted.
        /// SendAvatarPostMessage keeps one entry per local Id, and RemoveSendedAvatars removes the
        /// ones listed in LastSendedAvatarMessage.
        /// </summary>
        private List<EditedAvatarDBModel> _editedAvatars = new List<EditedAvatarDBModel>();
        /// <summary>
        /// Avatars for contacts whose DBID is still 0. They wait here until CheckIsGotIdForAvatar
        /// receives that contact's DBID.
        /// </summary>
        private List<EditedAvatarDBModel> _editedAvatarsNoID = new List<EditedAvatarDBModel>();
        public AvatarPostModel LastSendedAvatarMessage;
        /// <summary>
        /// Base64 image passed from CheckIsGotIdForAvatar to the next ParseNumber call. That call
        /// writes it to "&lt;Id&gt;.png" for the contact it saves and then resets this to empty.
        /// </summary>
        private String _newAvatar = "";
        /// <summary>
        /// Assigned late in the constructor, so the parsing helpers only work once construction is
        /// finished.
        /// </summary>
        private PhoneNumberUtil _numberUtil;
        /// <summary>
        /// Country code mapped to a dictionary of rate values. It is written from background tasks
        /// in ParseRatesFromServer and ParseRatesFromDB.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> _rates = new Dictionary<string, Dictionary<string, double>>();
        public Dictionary<string, Dictionary<string, double>> Rates
        {
            get { return _rates; }
        }
        /// <summary>
        /// Invoked on a thread-pool thread after rates are parsed, not on the UI thread.
        /// </summary>
        public Action OnRatesLoadedCallBack;
        public bool IsAllHistoryRequested;
        public bool IsAvatarsSended;
        /// <summary>
        /// Builds the list only while it is empty and flags exist. A call made before the flags
        /// load returns an empty collection, and a later call fills that same instance.
        /// </summary>
        public ObservableCollection<CountryFlagModel> GetCountriesList()
        {
            if (_countryFlags == null)
            {
                _countryFlags = new ObservableCollection<CountryFlagModel>();
            }
            if (_countryFlags.Count == 0 && _flagsWithCodes != null)
            {
                foreach (List<CountryFlagModel> items in _flagsWithCodes.Values)
                {
                    foreach (CountryFlagModel flag in items)
                    {
                        _countryFlags.Add(flag);
                    }
                }
            }
            return _countryFlags;
        }
        /// <summary>
        /// The order of steps matters: codes and flags are loaded before contacts, because each
        /// contact number reads _flagsWithCodes[ISO] to refresh its image path.
        /// </summary>
        private NumbersManager()
        {
            // Starts a background parse, so Rates may still be empty when the constructor returns.
            ParseRatesFromDB(DataBaseManager.GetInstance().CallRates.GetItems());
            _editedAvatars = DataBaseManager.GetInstance().EditedAvatars.GetItems();
            AccessNumbers = DataBaseManager.GetInstance().AccessNumbers.GetItems();
            if (AccessNumbers.Count > 0)
            {
                foreach (AccessNumberModel item in AccessNumbers)
                {
                    item.Phones = JsonConvert.DeserializeObject<List<string>>(item.SerializedPhones, MessageManager.JsonSerialSettings);
                }
            }
            List<CountryCodeModel> codes = DataBaseManager.GetInstance().CountryCodes.GetItems();
            if (codes.Count > 0)
            {
                // SaveCountryCodes fills _codes, and LoadCountriesFlags then turns it into flags
                // and clears it.
                SaveCountryCodes(codes);
                LoadCountriesFlags();
            }
            List<PhoneTypesDBModel> models = DataBaseManager.GetInstance().PhoneTypes.GetItems();

            if (models.Count > 0)
            {
                // Only the first stored row is read, since it holds the whole dictionary
                // serialized as one JSON value.
                PhoneTypes = JsonConvert.DeserializeObject<Dictionary<int, string>>(models[0].SerializedDictionary);
            }
            _addressBookNumbers = DataBaseManager.GetInstance().AllContacts.GetItems();

            if (_addressBookNumbers.Count > 0)
            {
                foreach (AddressBookContact item in _addressBookNumbers)
                {
                    if (item.SerializedEmail != null)
                    {
                        item.Email = JsonConvert.DeserializeObject<PhoneBookNumberModel>(item.SerializedEmail, MessageManager.JsonSerialSettings);
                    }
                    else
                    {
                        // Same empty email placeholder (type 2, empty contact) that ParseNumber
                        // creates, so Email is never null after loading.
                        item.Email = new PhoneBookNumberModel { type = 2, contact = "" };
                    }
                    if (item.SerializedNumbers != null)
                    {
                        item.NumbersList = JsonConvert.DeserializeObject<List<NumberModel>>(item.SerializedNumbers, MessageManager.JsonSerialSettings);
                    }
                    if (item.NumbersList == null)
                    {
                        item.NumbersList = new List<NumberModel>();
                    }

                    foreach (NumberModel model in item.NumbersList)
                    {
                        if (model.CountryModel != null)
                        {
                            // Refreshes the stored path from the current flag entry. Index 0 is
                            // enough because LoadCountriesFlags gives every flag of one ISO the
                            // same "<ISO>.png" path.
                            model.CountryModel.ImagePath = _flagsWithCodes[model.CountryModel.ISO][0].ImagePath;
                        }
                    }
                }
                // Uses the ordering that AddressBookContact defines for itself.
                _addressBookNumbers.Sort();
            }

            _editedContacts = DataBaseManager.GetInstance().EditedContacts.GetItems();

            if (_editedContacts.Count > 0)
            {
                foreach (AddressBookModel item in _editedContacts)
                {
                    // Restores the contact list from its jsonBook copy, the JSON that
                    // EditAddressBookContact stored.
                    item.contact = JsonConvert.DeserializeObject<List<PhoneBookNumberModel>>(item.jsonBook, MessageManager.JsonSerialSettings);
                }
            }
            List<CachedRateModel> rates = DataBaseManager.GetInstance().CachedRates.GetItems();

            if (rates.Count > 0)
            {
                foreach (CachedRateModel item in rates)
                {
                    // Removes duplicate Codes as it goes. With rows A and then B both for Code
                    // "44", A is added first, then deleted from the database when B arrives, and B
                    // replaces it in memory.
                    if (!_cachedRates.ContainsKey(item.Code))
                    {
                        _cachedRates.Add(item.Code, item);
                    }
                    else
                    {
                        DataBaseManager.GetInstance().CachedRates.DeleteItem(_cachedRates[item.Code].Id);
                        _cachedRates[item.Code] = item;
                    }
                }
            }
            _history = new List<HistoryCallModel>();
            _numberUtil = PhoneNumberUtil.GetInstance();

            // History is read off the calling thread. Items are appended one by one and then
            // sorted with HistoryCallModel's own ordering.
            System.Threading.Tasks.Task.Run(() =>
            {
                List<CallHistoryMessageModel> historyCalls = DataBaseManager.GetInstance().CallHistory.GetItems();
                int count = historyCalls.Count;
                for (int i = 0; i < count; i++)
                {
                    History.Add(new HistoryCallModel(historyCalls[i]));
                }
                History.Sort();
            });
        }
        /// <summary>
        /// Contact avatar files are deleted first, while the contact Ids that name them
        /// ("&lt;Id&gt;.png") are still in the list. Country codes, flags and _sortedCodeIso are
        /// kept.
        /// </summary>
        public void Logout()
        {
            foreach (AddressBookContact contact in _addressBookNumbers)
            {
                String filePath = DependencyService.Get<ImageStrg>().GetImageStrgPath(String.Format("{0}.png", contact.Id));
                File.Delete(filePath);
            }
            _cachedRates.Clear();
            _addressBookNumbers.Clear();
            _editedContacts.Clear();
            _history.Clear();
            _editedAvatars.Clear();
            _editedAvatarsNoID.Clear();
            _rates.Clear();
            RequestedCodes.Clear();
            LastSendedAvatarMessage = null;
            IsMessageSended = false;
            IsAddressBookSended = false;
            OnRatesLoadedCallBack = null;
            IsNeedHistoryRequest = true;
            IsAvatarsSended = false;
            IsAllHistoryRequested = false;
            AccessNumbers.Clear();
            // PhoneTypes is null when none were stored.
            PhoneTypes?.Clear();
            IsContactTapped = false;
            // Profile state is reset after this manager's own state, and the profile picture file
            // is removed last.
            ProfileManager.GetInstance().Logout();
            File.Delete(DependencyService.Get<ImageStrg>().GetImageStrgPath("my.png"));
        }

        /// <summary>
        /// Double-checked creation: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both passed the outer test from building two
        /// instances.
        /// </summary>
        public static NumbersManager GetInstance()
        {
            if (_instance == null)
            {
                lock (MessageManager.objToSync)
                {
                    if (_instance == null)
                    {
                        _instance = new NumbersManager();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// Groups codes by ISO while keeping their input order, which SaveCountryFlags depends on
        /// when it pairs flags with codes by position. Calling it again replaces the previous
        /// contents.
        /// </summary>
        public void SaveCountryCodes(List<CountryCodeModel> codes)
        {
            if (_codes == null)
            {
                _codes = new Dictionary<string, List<CountryCodeModel>>();
            }
            else
            {
                _codes.Clear();
            }

            foreach (CountryCodeModel item in codes)
            {
                // Every item gets its display form, such as Code 44 giving "(+44)", including
                // items with Code 0 that are then skipped. ParseNumber later matches numbers
                // against this form.
                item.StringCode = String.Format("(+{0})", item.Code);

                if (item.Code == 0)
                {
                    continue;
                }

                if (_codes.ContainsKey(item.ISO))
                {
                    _codes[item.ISO].Add(item);
                }
                else
                {
                    _codes.Add(item.ISO, new List<CountryCodeModel> { item });
                }
            }
        }

        /// <summary>
        /// Creates a flag entry for each code of an ISO, but only when "&lt;ISO&gt;.png" exists in
        /// image storage. ISOs without that file are left out of _flagsWithCodes altogether.
        /// </summary>
        private void LoadCountriesFlags()
        {
            _flagsWithCodes = new Dictionary<string, List<CountryFlagModel>>();

            foreach (KeyValuePair<string, List<CountryCodeModel>> item in _codes)
            {
                String imagePath = DependencyService.Get<ImageStrg>().GetImageStrgPath(item.Value[0].ISO + ".png");

                if (!File.Exists(imagePath))
                {
                    continue;
                }

                foreach (CountryCodeModel code in item.Value)
                {
                    // Records the first ISO seen for each "+N". Later ISOs with the same code do
                    // not overwrite it.
                    if (!_sortedCodeIso.ContainsKey(String.Format("+{0}", code.Code)))
                    {
                        _sortedCodeIso.Add(string.Format("+{0}", code.Code), item.Key);
                    }
                    CountryFlagModel flag = new CountryFlagModel
                    {
                        ImagePath = imagePath,
                        ISO = item.Key,
                        CountryCode = code,
                        Name = code.Name
                    };

                    if (_flagsWithCodes.ContainsKey(item.Key))
                    {
                        _flagsWithCodes[item.Key].Add(flag);
                    }
                    else
                    {
                        _flagsWithCodes.Add(item.Key, new List<CountryFlagModel>() { flag });
                    }
                }
            }
            // Clearing the codes leaves _flagsWithCodes as the only place the data is kept.
            _codes.Clear();
        }
        /// <summary>
        /// The avatar is stored before anything is sent. A DBID of 0 means the server has not yet
        /// given the contact an id, so the avatar is held back until CheckIsGotIdForAvatar supplies
        /// one.
        /// </summary>
        public void EditContactAvatar(EditedAvatarDBModel avatar)
        {
            DataBaseManager.GetInstance().EditedAvatars.SaveItem(avatar);
            if (avatar.DBID != 0)
            {
                SendAvatarPostMessage(avatar);

            }
            else
            {
                _editedAvatarsNoID.Add(avatar);
            }
        }
        /// <summary>
        /// Sends straight away, without the DBID check that EditContactAvatar makes.
        /// </summary>
        public void SendProfileAvatar(EditedAvatarDBModel avatar)
        {
            DataBaseManager.GetInstance().EditedAvatars.SaveItem(avatar);
            SendAvatarPostMessage(avatar);
        }
        /// <summary>
        /// For every DBID in the last sent message, removes the first pending avatar with that
        /// DBID. The break is needed because the list is changed during its own foreach.
        /// LastSendedAvatarMessage must not be null here.
        /// </summary>
        public void RemoveSendedAvatars()
        {
            foreach (KeyValuePair<long, String> item in LastSendedAvatarMessage.avatars)
            {
                foreach (EditedAvatarDBModel avatar in _editedAvatars)
                {
                    if (avatar.DBID == item.Key)
                    {
                        _editedAvatars.Remove(avatar);
                        break;
                    }
                }

            }
            LastSendedAvatarMessage = null;
        }
        /// <summary>
        /// Matches the parameter GUID against a held avatar's local Id. When it matches, the avatar
        /// gets its DBID and is sent. Its image is also kept in _newAvatar so that ParseNumber can
        /// write it to the contact's file.
        /// </summary>
        public void CheckIsGotIdForAvatar(int GUID, long DBID, int newGUID)
        {
            foreach (EditedAvatarDBModel avatar in _editedAvatarsNoID)
            {

                if (GUID == avatar.Id)
                {
                    avatar.DBID = DBID;
                    _newAvatar = avatar.Avatar64;
                    SendAvatarPostMessage(avatar);
                    _editedAvatarsNoID.Remove(avatar);
                    // Breaking right after Remove stops the foreach from continuing over a list
                    // that has just changed.
                    break;
                }
            }
        }
        /// <summary>
        /// Replaces any pending avatar with the same local Id, so only the newest image per contact
        /// is kept. If an earlier upload is still marked as in progress, it either polls every 10
        /// ms, blocking this thread until IsAvatarsSended turns false, or aborts that message,
        /// depending on IsTokenRefreshed.
        /// </summary>
        private void SendAvatarPostMessage(EditedAvatarDBModel avatar)
        {
            foreach (EditedAvatarDBModel item in _editedAvatars)
            {
                if (item.Id == avatar.Id)
                {
                    _editedAvatars.Remove(item);
                    break;
                }
            }
            _editedAvatars.Add(avatar);
            if (IsAvatarsSended)
            {
                if (LastSendedAvatarMessage != null)
                {
                    if (MessageManager.GetInstance().IsTokenRefreshed)
                    {
                        while (IsAvatarsSended)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    else
                    {
                        MessageManager.GetInstance().AbortSendingMessage(LastSendedAvatarMessage, MessageType.AVATARS_POST);
                    }
                }
            }
            // The message is rebuilt from every pending avatar, not only the new one. Pending
            // avatars that share a DBID collapse into one key, and the later entry wins.
            LastSendedAvatarMessage = new AvatarPostModel { avatars = new Dictionary<long, string>() };
            IsAvatarsSended = true;

            foreach (EditedAvatarDBModel item in _editedAvatars)
            {
                if (!LastSendedAvatarMessage.avatars.ContainsKey(item.DBID))
                {
                    LastSendedAvatarMessage.avatars.Add(item.DBID, item.Avatar64);
                }
                else
                {
                    LastSendedAvatarMessage.avatars[item.DBID] = item.Avatar64;
                }
            }
            MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.AVATARS_POST), ContentType.JSON, LastSendedAvatarMessage, MessageType.AVATARS_POST);
        }
        /// <summary>
        /// Turns the contact back into the server model and stores it as a pending edit. It is
        /// posted right away only when the token is refreshed.
        /// </summary>
        public void EditAddressBookContact(AddressBookContact logicModel)
        {
            AddressBookModel model = new AddressBookModel
            {
                firstname = logicModel.FirstName,
                lastname = logicModel.LastName,
                lastmodified = logicModel.LastModified,
                isdeleted = logicModel.IsDeleted,
                ID = logicModel.DBID,
                GUID = logicModel.Id,
                contact = new List<PhoneBookNumberModel>()
            };

            // The email is included when it has text or already has a server ID, so an emptied
            // email with an ID is still sent.
            if (logicModel.Email.contact.Length > 0 || logicModel.Email.ID > 0)
            {
                model.contact.Add(logicModel.Email);
            }

            // Numbers without a country or a whole number are left out. The part after '+' becomes
            // the contact field, so "+441234" is sent as "441234".
            foreach (NumberModel number in logicModel.NumbersList)
            {
                if (number.CountryModel == null || String.IsNullOrEmpty(number.WholeNumber))
                {
                    continue;
                }
                model.contact.Add(
                    new PhoneBookNumberModel
                    {
                        ID = number.ID,
                        countrycode = number.CountryModel.ISO,
                        contact = number.WholeNumber.Split('+')[1],
                        local = number.AccessNumber,
                        formatted = number.FormattedView,
                        selltype = number.SellType,
                        type = number.PhoneType,
                        isdeleted = number.IsDeleted,
                        isfavourite = number.IsFavorite
                    });
            }
            model.jsonBook = JsonConvert.SerializeObject(model.contact);
            DataBaseManager.GetInstance().EditedContacts.SaveItem(model);
            // Keeps at most one pending edit per GUID: an older edit of the same contact is
            // replaced by this one.
            foreach (AddressBookModel item in _editedContacts)
            {
                if (item.GUID == model.GUID)
                {
                    _editedContacts.Remove(item);
                    break;
                }
            }
            _editedContacts.Add(model);
            if (MessageManager.GetInstance().IsTokenRefreshed)
            {
                SendAddressBookMessage();
            }
        }
        /// <summary>
        /// Posts every pending edit in one message. _editedContacts itself is not cleared here.
        /// </summary>
        public void SendAddressBookMessage()
        {
            AddressBookMessage message = new AddressBookMessage { book = new List<AddressBookModel>() };
            IsAddressBookSended = true;

            foreach (AddressBookModel item in _editedContacts)
            {
                message.book.Add(item);
            }
            MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.ADDRESSBOOK_POST), ContentType.JSON, message, MessageType.ADDRESSBOOK_POST);
        }

        /// <summary>
        /// Pairs each flag with the code at the same position inside its ISO group of _codes, so
        /// SaveCountryCodes must have run with the codes in a matching order. With flags for US,
        /// US, CA: the first US gets _codes["US"][0], the second gets [1], and CA starts again at
        /// [0].
        /// </summary>
        public void SaveCountryFlags(List<CountryFlagModel> codes)
        {
            if (_flagsWithCodes == null)
            {
                _flagsWithCodes = new Dictionary<string, List<CountryFlagModel>>();
            }
            else
            {
                _flagsWithCodes.Clear();
            }
            int index = -1;
            foreach (CountryFlagModel item in codes)
            {
                // The index restarts only when an ISO has no entry yet, so the flags of one ISO
                // must come one after another in the input.
                if (!_flagsWithCodes.ContainsKey(item.ISO))
                {
                    index = -1;
                }
                item.CountryCode = _codes[item.ISO][++index];

                if (item.CountryCode == null)
                {
                    continue;
                }

                if (_flagsWithCodes.ContainsKey(item.ISO))
                {
                    _flagsWithCodes[item.ISO].Add(item);
                }
                else
                {
                    _flagsWithCodes.Add(item.ISO, new List<CountryFlagModel> { item });
                }

                // Same first-one-wins rule for "+N" keys as in LoadCountriesFlags.
                if (!_sortedCodeIso.ContainsKey(String.Format("+{0}", item.CountryCode.Code)))
                {
                    _sortedCodeIso.Add(String.Format("+{0}", item.CountryCode.Code), item.ISO);
                }
            }
            _codes.Clear();
            // A list read while the flags were being saved is partial: the next read builds it anew.
            _countryFlags = null;
        }

        /// <summary>
        /// Everything runs on a background task. The database table is cleared and the new rates
        /// are merged into _rates country by country, with newer data replacing older. The
        /// write-back runs on a second task that nothing waits for, so the callback can fire before
        /// the database rows are saved.
        /// </summary>
        public void ParseRatesFromServer(List<CallRateModel> rates)
        {
            Task.Run(() =>
            {
                DataBaseManager.GetInstance().CallRates.ClearBase();

                foreach (CallRateModel item in rates)
                {
                    if (!_rates.ContainsKey(item.CountryCode))
                    {
                        _rates.Add(item.CountryCode, item.rates);
                    }
                    else
                    {
                        _rates[item.CountryCode] = item.rates;
                    }

                }

                Task.Run(() =>
                {
                    foreach (KeyValuePair<String, Dictionary<String, double>> pair in _rates)
                    {
                        CallRateModel model = new CallRateModel
                        {
                            GetCountryCode = pair.Key,
                            SerializedDictionary = JsonConvert.SerializeObject(pair.Value)
                        };
                        DataBaseManager.GetInstance().CallRates.SaveItem(model);
                    }
                });
                // Stores the request time as whole seconds since the Unix epoch in UTC.
                ProfileManager.GetInstance().LastCallRatesRequest = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;

                if (OnRatesLoadedCallBack != null)
                {
                    OnRatesLoadedCallBack();
                }
            });
        }
        /// <summary>
        /// Restores rates from their stored JSON on a background task and then fires the callback.
        /// </summary>
        public void ParseRatesFromDB(List<CallRateModel> rates)
        {
            Task.Run(() =>
            {
                foreach (CallRateModel item in rates)
                {
                    if (!_rates.ContainsKey(item.CountryCode))
                    {
                        _rates.Add(item.GetCountryCode, JsonConvert.DeserializeObject<Dictionary<string, double>>(item.SerializedDictionary, MessageManager.JsonSerialSettings));
                    }
                    else
                    {
                        _rates[item.CountryCode] = JsonConvert.DeserializeObject<Dictionary<string, double>>(item.SerializedDictionary, MessageManager.JsonSerialSettings);
                    }
                }
                if (OnRatesLoadedCallBack != null)
                {
                    OnRatesLoadedCallBack();
                }
            });
        }
        /// <summary>
        /// Turns one server contact into an AddressBookContact. A type 2 entry becomes the email,
        /// and entries marked deleted are dropped. Numbers are parsed with an empty region, so each
        /// one has to carry its country code after the added '+'.
        /// </summary>
        public void ParseNumber(AddressBookModel addressBookNumberModel)
        {
            AddressBookContact logicModel = new AddressBookContact
            {
                FirstName = addressBookNumberModel.firstname,
                LastName = addressBookNumberModel.lastname,
                DBID = addressBookNumberModel.ID,
                Id = addressBookNumberModel.GUID,
                LastModified = addressBookNumberModel.lastmodified,
                IsDeleted = addressBookNumberModel.isdeleted,
                NumbersList = new List<NumberModel>(),
            };
            bool isContainsFavourite = false;
            foreach (PhoneBookNumberModel item in addressBookNumberModel.contact)
            {
                if (item.type == 2)
                {
                    logicModel.Email = item;
                    logicModel.SerializedEmail = JsonConvert.SerializeObject(item);
                }
                else if (!item.isdeleted)
                {
                    NumberModel model = new NumberModel();
                    model.ID = item.ID;
                    model.WholeNumber = "+" + item.contact;
                    model.AccessNumber = item.local;
                    model.SellType = item.selltype;
                    model.PhoneType = item.type;
                    model.IsFavorite = item.isfavourite;
                    model.IsDeleted = item.isdeleted;
                    if (model.IsFavorite)
                    {
                        isContainsFavourite = true;
                    }
                    PhoneNumber number = _numberUtil.Parse(model.WholeNumber, String.Empty);
                    model.Number = number.NationalNumber.ToString();


                    // For country code 1, the region's leading digits are cut from the front of
                    // the national number. For example, with leading digits "123", the number
                    // "1234567890" becomes "4567890".
                    if (number.CountryCode.Equals(1))
                    {
                        PhoneMetadata metadata = _numberUtil.GetMetadataForRegion(item.countrycode);

                        if (!string.IsNullOrEmpty(metadata.LeadingDigits))
                        {
                            model.Number = model.Number.Substring(metadata.LeadingDigits.Length);
                        }
                    }

                    // When one ISO has several dialing codes, the flag whose StringCode equals
                    // "(+N)" for the parsed code is chosen. When it has one, that flag is used
                    // directly.
                    if (_flagsWithCodes[item.countrycode].Count > 1)
                    {
                        // StringCode has the form "(+N)".
                        String prefix = String.Format("(+{0})", number.CountryCode);
                        foreach (CountryFlagModel countryCode in _flagsWithCodes[item.countrycode])
                        {
                            if (countryCode.CountryCode.StringCode.Equals(prefix))
                            {
                                model.CountryModel = countryCode;
                                break;
                            }
                        }
                    }
                    else if (_flagsWithCodes[item.countrycode].Count == 1)
                    {
                        model.CountryModel = _flagsWithCodes[item.countrycode][0];
                    }


                    // Reads CountryModel without a null check, so a match must have been found
                    // above.
                    model.Prefix = model.CountryModel.CountryCode.StringCode;

                    // The server's formatted text is used when present. Otherwise the number is
                    // formatted in international style.
                    if (item.formatted == null || item.formatted.Length < 1)
                    {
                        model.FormattedView = _numberUtil.Format(number, PhoneNumberFormat.INTERNATIONAL);
                    }
                    else
                    {
                        model.FormattedView = item.formatted;
                    }
                    logicModel.NumbersList.Add(model);
                }
            }

            // When no number is marked favourite, the first one becomes the favourite, so a
            // contact with numbers always has one.
            if (!isContainsFavourite && logicModel.NumbersList.Count > 0)
            {
                logicModel.NumbersList[0].IsFavorite = true;
            }
            if (logicModel.Email == null)
            {
                logicModel.Email = new PhoneBookNumberModel { type = 2, contact = "" };
                logicModel.SerializedEmail = JsonConvert.SerializeObject(logicModel.Email);
            }
            logicModel.SerializedNumbers = JsonConvert.SerializeObject(logicModel.NumbersList);
            // When IsAllBookRequested is false, an existing contact with the same DBID is replaced
            // and keeps its local Id, so its "<Id>.png" avatar stays linked to it. A pending
            // _newAvatar is written for this contact and then cleared. When the full book was
            // requested, the contact is only saved and appended.
            if (!IsAllBookRequested)
            {
                foreach (AddressBookContact contact in _addressBookNumbers)
                {
                    if (contact.DBID == logicModel.DBID)
                    {
                        logicModel.Id = contact.Id;
                        _addressBookNumbers.Remove(contact);
                        break;
                    }
                }
                DataBaseManager.GetInstance().AllContacts.SaveItem(logicModel);
                Console.WriteLine("number to save : " + JsonConvert.SerializeObject(logicModel));

                if (!String.IsNullOrEmpty(_newAvatar))
                {
                    File.WriteAllBytes(DependencyService.Get<ImageStrg>().GetImageStrgPath(String.Format("{0}.png", logicModel.Id)), Convert.FromBase64String(_newAvatar));
                    _newAvatar = "";
                }
                _addressBookNumbers.Add(logicModel);
            }
            else
            {
                DataBaseManager.GetInstance().AllContacts.SaveItem(logicModel);
                _addressBookNumbers.Add(logicModel);
            }
        }
        /// <summary>
        /// Parsing with an empty region needs a leading '+'. On any failure the input is returned
        /// unchanged.
        /// </summary>
        public String FormatNumberView(String number)
        {
            try
            {
                return _numberUtil.Format(_numberUtil.Parse(number, String.Empty), PhoneNumberFormat.INTERNATIONAL);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return number;
        }
        /// <summary>
        /// Formats only input that contains the country code followed by the region's leading
        /// digits. The first occurrence of each is removed, wherever it appears, and the rest goes
        /// through an as-you-type formatter. For code 1 with leading digits "123", "11234567"
        /// becomes "4567", and the result starts "+1123 ". Any other input, or an exception,
        /// returns the joined characters unchanged.
        /// </summary>
        public String FormatNumberViewNew(char[] number, String countryCode)
        {
            String newNumber;
            try
            {
                newNumber = String.Join("", number);
                PhoneMetadata metadata = _numberUtil.GetMetadataForRegion(countryCode);
                Regex countryCodeRegex = new Regex(Regex.Escape(metadata.CountryCode.ToString()));
                Regex leadingDigitsRegex = new Regex(Regex.Escape(metadata.LeadingDigits));
                if (newNumber.Contains(metadata.CountryCode.ToString() + metadata.LeadingDigits))
                {
                    newNumber = leadingDigitsRegex.Replace(countryCodeRegex.Replace(newNumber, "", 1), "", 1);
                    AsYouTypeFormatter formatter = _numberUtil.GetAsYouTypeFormatter(countryCode);
                    foreach (char c in newNumber)
                    {
                        newNumber = formatter.InputDigit(c);
                    }
                    newNumber = String.Format("+{0}{1} {2}", metadata.CountryCode, metadata.LeadingDigits, newNumber);
                    return newNumber.Trim();
                }
                else
                {
                    return String.Join("", number);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return String.Join("", number);
            }

        }
        /// <summary>
        /// Checks the shape only: an optional '+', a first digit from 1 to 9, and 2 to 15 digits in
        /// total. "+14155550100" matches, while "0123" and anything with spaces do not.
        /// </summary>
        public bool IsNumberValidNew(String number)
        {
            var regex = @"^\+{0,1}[1-9]\d{1,14}$";
            var rg = new Regex(regex);
            return rg.IsMatch(number);
        }
        /// <summary>
        /// Uses full libphonenumber validation. Any parse exception is logged and counted as
        /// invalid.
        /// </summary>
        public Boolean IsNumberValid(String number)
        {
            try
            {
                PhoneNumber num = _numberUtil.Parse(number, String.Empty);
                return _numberUtil.IsValidNumber(num);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return false;
        }
        /// <summary>
        /// Builds an input mask from the region's example mobile number. If cutCountryPrefix is
        /// set, the first occurrences of the country code and leading digits are removed.
        /// Characters are then skipped up to the first digit, and every digit becomes X: "+44 1234
        /// 567890" without cutting gives "XX XXXX XXXXXX". Any exception gives "".
        /// </summary>
        public String GetNumberFormat(String countrycode, bool cutCountryPrefix)
        {
            try
            {
                PhoneNumber number = _numberUtil.GetExampleNumberForType(countrycode, PhoneNumberType.MOBILE);
                PhoneMetadata metadata = _numberUtil.GetMetadataForRegion(countrycode);
                string viewNumber = _numberUtil.Format(number, PhoneNumberFormat.INTERNATIONAL);
                if (cutCountryPrefix)
                {
                    Regex countryCodeRegex = new Regex(Regex.Escape(metadata.CountryCode.ToString()));
                    Regex leadingDigitsRegex = new Regex(Regex.Escape(metadata.LeadingDigits));
                    viewNumber = leadingDigitsRegex.Replace(countryCodeRegex.Replace(viewNumber, "", 1), "", 1);
                }

                viewNumber = string.Join("", viewNumber.SkipWhile(c => !char.IsDigit(c)).ToList());
                return Regex.Replace(viewNumber, @"[0-9]", "X");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return "";
        }
        /// <summary>
        /// The loop keeps overwriting model, so the result is the last access number, or null when
        /// the list is empty.
        /// </summary>
        public AccessNumberModel GetAccessNumberToCall()
        {
            AccessNumberModel model = null;
            foreach (AccessNumberModel access in AccessNumbers)
            {
                model = access;
            }
            return model;
        }
        /// <summary>
        /// Each base64 image is decoded and written to a file, and the matching view is pointed at
        /// that file.
        /// </summary>
        public void ParseAvatar(AvatarPostModel model)
        {
            foreach (KeyValuePair<long, String> item in model.avatars)
            {
                // DBID 0 stands for the user's own profile picture, so it skips the contact loop,
                // where a contact not yet synced also has DBID 0.
                if (item.Key == 0)
                {
                    String profileAvatarPath = DependencyService.Get<ImageStrg>().GetImageStrgPath("my.png");
                    File.WriteAllBytes(profileAvatarPath, Convert.FromBase64String(item.Value));
                    ProfileManager.GetInstance().MyProfileView.Avatar = profileAvatarPath;
                    continue;
                }
                // Only the first contact with a matching DBID gets the image.
                foreach (AddressBookContact contact in _addressBookNumbers)
                {
                    if (contact.DBID == item.Key)
                    {
                        String filePath = DependencyService.Get<ImageStrg>().GetImageStrgPath(String.Format("{0}.png", contact.Id));
                        File.WriteAllBytes(filePath, Convert.FromBase64String(item.Value));
                        if (contact.ViewModel != null)
                        {
                            contact.ViewModel.PhotoSource = filePath;
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// First removes runtime entries from the front of the history, in memory and in the
        /// database, until it reaches the first server entry; that entry becomes the anchor.
        /// Incoming calls later than the anchor are added at the front. If every incoming call is
        /// later, a gap may remain, so the local history is wiped and page 0 is requested again
        /// with page size 100.
        /// </summary>
        public void ParseHistoryMessage(List<CallHistoryMessageModel> historyCalls)
        {
            HistoryCallModel firstMatchHistoryModel = null;
            for (int i = 0; i < _history.Count; i++)
            {
                if (!_history[i].IsRuntime)
                {
                    firstMatchHistoryModel = _history[i];
                    i = _history.Count;
                    break;
                }
                else
                {
                    DataBaseManager.GetInstance().CallHistory.DeleteItem(_history[i].Id);
                    // The i-- after RemoveAt makes the next pass check the element that moved into
                    // slot i.
                    _history.RemoveAt(i--);
                }
            }

            if (historyCalls.Count > 0)
            {
                historyCalls.Sort();
                if (_history.Count > 0)
                {
                    if (firstMatchHistoryModel != null)
                    {
                        List<CallHistoryMessageModel> historyToInsert = new List<CallHistoryMessageModel>();

                        // The scan stops at the first call that is not later than the anchor, so
                        // only a leading run of the sorted list is taken.
                        for (int i = 0; i < historyCalls.Count; i++)
                        {
                            HistoryCallModel model = new HistoryCallModel(historyCalls[i]);

                            if (model.CallDateTime.CompareTo(firstMatchHistoryModel.CallDateTime) <= 0)
                            {
                                break;
                            }
                            historyToInsert.Add(historyCalls[i]);
                        }
                        // No incoming call reached the anchor's time, so the history is reloaded
                        // from the start instead of merged.
                        if (historyCalls.Count == historyToInsert.Count)
                        {
                            try
                            {
                                _history.Clear();
                                DataBaseManager.GetInstance().CallHistory.ClearBase();
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.StackTrace);
                            }
                            IsAllHistoryRequested = true;
                            RequestCallHistory callHistory = new RequestCallHistory { pagesize = 100, pagenumber = 0 };
                            MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.CALLHISTORY_POST), ContentType.JSON, callHistory, MessageType.CALLHISTORY_POST);
                        }
                        else
                        {
                            if (historyToInsert.Count > 0)
                            {
                                // Going backwards while inserting at index 0 keeps the new calls
                                // in the same order as historyToInsert.
                                for (int i = historyToInsert.Count - 1; i >= 0; i--)
                                {
                                    _history.Insert(0, new HistoryCallModel(historyToInsert[i]));
                                    DataBaseManager.GetInstance().CallHistory.SaveItem(historyToInsert[i]);
                                }
                                MessageManager.GetInstance().InvokeCallBack(MessageType.CALLHISTORY_POST, null);
                            }
                            IsAllHistoryRequested = false;
                            IsNeedHistoryRequest = false;
                        }
                    }
                    else
                    {
                        IsAllHistoryRequested = true;
                        RequestCallHistory callHistory = new RequestCallHistory { pagesize = 100, pagenumber = 0 };
                        MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.CALLHISTORY_POST), ContentType.JSON, callHistory, MessageType.CALLHISTORY_POST);
                    }
                }
                else
                {
                    // With no local history there is nothing to merge against, so every call is
                    // appended and saved.
                    foreach (CallHistoryMessageModel item in historyCalls)
                    {
                        _history.Add(new HistoryCallModel(item));
                        DataBaseManager.GetInstance().CallHistory.SaveItem(item);
                    }
                    Console.WriteLine("");
                }
            }
            // Runs on every path, including an empty incoming list, so listeners are told the
            // history may have changed.
            MessageManager.GetInstance().InvokeCallBack(MessageType.CALLHISTORY_POST, null);
        }
        /// <summary>
        /// Saves the call on a thread-pool thread and then copies the Id held by runTimeModel into
        /// the model, before putting the model at the front of the history.
        /// </summary>
        public async Task<HistoryCallModel> AddRuntimeCallHistory(CallHistoryMessageModel runTimeModel)
        {
            HistoryCallModel model = new HistoryCallModel(runTimeModel);

            await Task.Run(() =>
            {
                DataBaseManager.GetInstance().CallHistory.SaveItem(runTimeModel);
                model.Id = runTimeModel.Id;
                _history.Insert(0, model);
            });
            return await Task.FromResult(model);
        }

        /// <summary>
        /// Logout sets this back to false.
        /// </summary>
        public bool IsContactTapped { get; set; }
    }
}
