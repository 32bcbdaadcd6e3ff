/*
 * Owns one repository per stored data set and hands them out through a lazily created singleton.
 * Each repository is opened with the description text of a DatabaseType value. Callers reach a
 * table through the instance, for example DataBaseManager.GetInstance().CallHistory. The fields
 * are readonly, so the repositories are built once in the private constructor and never replaced.
 * ClearBases empties most of them in one call.
 */
using ObvaFen.Models;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Messages;
using Xamarin.Essentials;

namespace ObvaFen.Services.singltones
{
    public class DataBaseManager
    {
        private static DataBaseManager _instance;
 
        public readonly BaseRepository<AccessNumberModel> AccessNumbers;
        public readonly BaseRepository<CountryCodeModel> CountryCodes;
        public readonly BaseRepository<PhoneTypesDBModel> PhoneTypes;
        public readonly ContactsRepository<AddressBookModel> EditedContacts;
        public readonly BaseRepository<AddressBookContact> AllContacts;
        public readonly BaseRepository<CallHistoryMessageModel> CallHistory;
        public readonly BaseRepository<CallRateModel> CallRates;
        public readonly BaseRepository<EditedAvatarDBModel> EditedAvatars;
        public readonly BaseRepository<CachedRateModel> CachedRates;
        
        private DataBaseManager()
        {  
            // The first GetInstance call builds all nine repositories at once, each named by
            // EnumHelper.GetEnumDescription of its enum value.
            AccessNumbers = new BaseRepository<AccessNumberModel>(EnumHelper.GetEnumDescription(DatabaseType.ACCESSNUMBERS));
            CountryCodes = new BaseRepository<CountryCodeModel>(EnumHelper.GetEnumDescription(DatabaseType.COUNTRYCODES));
            PhoneTypes = new BaseRepository<PhoneTypesDBModel>(EnumHelper.GetEnumDescription(DatabaseType.PHONETYPES));
            EditedContacts = new ContactsRepository<AddressBookModel>(EnumHelper.GetEnumDescription(DatabaseType.EDITEDCONTACTS));
            AllContacts = new BaseRepository<AddressBookContact>(EnumHelper.GetEnumDescription(DatabaseType.ALLCONTACTS));
            CallHistory = new BaseRepository<CallHistoryMessageModel>(EnumHelper.GetEnumDescription(DatabaseType.CALLHISTORY));
            CallRates = new BaseRepository<CallRateModel>(EnumHelper.GetEnumDescription(DatabaseType.CALLHISTORY));
            EditedAvatars = new BaseRepository<EditedAvatarDBModel>(EnumHelper.GetEnumDescription(DatabaseType.EDITEDAVATARS));
            CachedRates = new BaseRepository<CachedRateModel>(EnumHelper.GetEnumDescription(DatabaseType.CACHEDRATES));
        }

        /// <summary>
        /// Clears seven of the nine repositories; AccessNumbers and CountryCodes keep their
        /// contents.
        /// </summary>
        public void ClearBases()
        {
            PhoneTypes.ClearBase();
            EditedContacts.ClearBase();
            AllContacts.ClearBase();
            CallHistory.ClearBase();
            CallRates.ClearBase();
            EditedAvatars.ClearBase();
            CachedRates.ClearBase();
        }

        public static DataBaseManager GetInstance()
        {
            if (_instance == null)
            {
                // Locks on MessageManager.objToSync, the same object the other singletons here
                // lock on, so their creations run one at a time; the inner check stops a thread
                // that waited for the lock from building a second instance.
                lock (MessageManager.objToSync)
                {
                    if (_instance == null)
                    {
                        _instance = new DataBaseManager();
                    }
                }
            }
            return _instance;
        }
    }
}
