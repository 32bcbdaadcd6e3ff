/*
 * Plain data contracts exchanged with the server as JSON through Newtonsoft, some of which also
 * serve as SQLite-net rows. Request shapes such as CallRatesRequest, RequestCallHistory,
 * EvlaViaPostModel and AvatarPostModel go out, and wrapper types come back carrying a list or
 * value beside a result string. AddressBookModel and CallRateModel use Ignore and JsonIgnore to
 * split what is stored locally from what travels over the wire. CallHistoryMessageModel adds a
 * formatted number through the NumbersManager singleton and an ordering by call time.
 */
namespace ObvaFen.Services.Messages
{
    using ObvaFen.Models;
    using ObvaFen.Services.Interfaces;
    using ObvaFen.Services.singltones;
    using Newtonsoft.Json;
    using SQLite;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Member names are the JSON keys as written, so renaming any member here changes the wire
    /// format.
    /// </summary>
    [Serializable]
    public class AccessNumbersGetWrapModel
    {
        public List<AccessNumberModel> direct { get; set; }
        public string result { get; set; }
    }

    [Serializable]
    public class AddressBookMessage
    {
        public List<AddressBookModel> book { get; set; }
    }

    [Serializable]
    public class AddressBookModel
    {
        /// <summary>
        /// ID travels in JSON and is stored as an ordinary column, while GUID is the table key, so
        /// two rows may share an ID.
        /// </summary>
        public int ID { get; set; }
        public string displayname { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        /// <summary>
        /// Not stored by SQLite; only the plain columns and jsonBook persist.
        /// </summary>
        [Ignore]
        public List<string> names { get; set; }
        public long lastmodified { get; set; }
        public bool isdeleted { get; set; }
        /// <summary>
        /// Local-only column kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public string jsonBook { get; set; }
        /// <summary>
        /// The database key is GUID rather than ID, and it is excluded from JSON.
        /// </summary>
        [JsonIgnore, PrimaryKey]
        public int GUID { get; set; }
        /// <summary>
        /// SQLite-net skips these nested numbers, so they exist only in JSON unless copied
        /// elsewhere.
        /// </summary>
        [Ignore]
        public List<PhoneBookNumberModel> contact { get; set; }
    }

    /// <summary>
    /// Newtonsoft reads public fields as well as properties, so these snake_case names are the
    /// expected JSON keys.
    /// </summary>
    [Serializable]
    class AuthModel
    {
        public string access_token;
        public string refresh_token;
        public string error;
        public string error_description;
    }

    public class AvatarPostModel
    {
        /// <summary>
        /// Newtonsoft writes dictionary keys as object property names, so a key of 42 goes out as
        /// "42".
        /// </summary>
        public Dictionary<long, string> avatars;
    }

    [Serializable]
    public class BalanceMessage
    {
        public double balance;
        public string result;
    }

    [Serializable]
    public class CallHistoryMessageModel : DataBaseItemModel, IComparable
    {
        public string CallerID { get; set; }
        public string LocalNumber { get; set; }
        public string TargetNumber { get; set; }
        /// <summary>
        /// Computed on each read from TargetNumber.
        /// </summary>
        public string FormattedNumber => NumbersManager.GetInstance().FormatNumberView(TargetNumber);
        public string SellType { get; set; }
        public string CountryFromISO { get; set; }
        public string CountryToISO { get; set; }
        /// <summary>
        /// Kept as text and parsed only in CompareTo, using the current culture's date format.
        /// </summary>
        public string CallDateTime { get; set; }
        public Int32 Minutes { get; set; }
        public Double Price { get; set; }
        public Double Balance { get; set; }
        /// <summary>
        /// Kept out of JSON only; it is a property without Ignore, so SQLite-net would still map it
        /// as a column.
        /// </summary>
        [JsonIgnore]
        public bool IsRuntime { get; set; }
        /// <summary>
        /// Compares obj against this, so sorting puts the newest call first. Both CallDateTime
        /// values must parse with DateTime.Parse; a null obj yields a null string and Parse throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Worked case: if a is later than b, a.CompareTo(b) is Compare(b's time, a's time),
            // which gives -1, so a sorts ahead of b.
            return DateTime.Compare(DateTime.Parse((obj as CallHistoryMessageModel)?.CallDateTime), DateTime.Parse(this.CallDateTime));
        }
    }

    public class CallRateModel : DataBaseItemModel
    {
        /// <summary>
        /// As a public field this goes to JSON; GetCountryCode is the JsonIgnored property view of
        /// the same value, so it is not written twice.
        /// </summary>
        public string CountryCode;
        /// <summary>
        /// Public field with JsonIgnore; SerializedDictionary exposes it as a property, since
        /// SQLite-net maps only properties.
        /// </summary>
        [JsonIgnore]
        public string _serializedDic;
        /// <summary>
        /// A public field, so SQLite-net does not store it; it travels only in JSON.
        /// </summary>
        public Dictionary<string, double> rates;
        [JsonIgnore]
        public string GetCountryCode
        {
            get
            {
                return this.CountryCode;
            }
            set
            {
                CountryCode = value;
            }
        }
        [JsonIgnore]
        public string SerializedDictionary
        {
            get
            {
                return _serializedDic;
            }
            set
            {
                _serializedDic = value;
            }
        }
    }

    public class CallRatesMessage
    {
        public List<CallRateModel> rates;
        public string result;
    }

    public class CallRatesRequest
    {
        /// <summary>
        /// Sent with the rates request; zero after Logout.
        /// </summary>
        public long lastmodified;
    }

    [Serializable]
    class EvlaViaPostModel
    {
        /// <summary>
        /// Outbound list of phone strings with a region code; the reply arrives as EvlaViaResponse
        /// with LocalPhonePair entries.
        /// </summary>
        public List<string> phones { get; set; }
        public string clientregioncode { get; set; }
    }

    [Serializable]
    class EvlaViaResponse
    {
        public List<LocalPhonePair> phones { get; set; }
        public string result { get; set; }
    }

    [Serializable]
    class CodesModel
    {
        public List<CountryCodeModel> countries { get; set; }
    }

    [Serializable]
    public class CountryFlagsWrapModel
    {
        public List<CountryFlagModel> flags { get; set; }
    }

    [Serializable]
    public class DefaultAvatarModel
    {
        public string avatar;
    }

    public class HistoryMessage
    {
        /// <summary>
        /// Reply to RequestCallHistory; its items can then be sorted with
        /// CallHistoryMessageModel.CompareTo.
        /// </summary>
        public List<CallHistoryMessageModel> history { get; set; }
        public string result { get; set; }
    }

    [Serializable]
    class LoginModel
    {
        public int id;
        public bool success;
        public string result;
        public bool isPush;
    }

    [Serializable]
    public class PhoneBookNumberModel
    {
        public int ID;
        public string countrycode;
        public string contact;
        public string local;
        public string formatted;
        public string selltype;
        public int type;
        public bool isdeleted;
        public bool isfavourite;
        public string name;
    }

    [Serializable]
    public class ProfileModel
    {
        /// <summary>
        /// ProfileManager.SetMyProfileView copies most of these into the view model; referralnumber
        /// and blocked are not among the copied values.
        /// </summary>
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string email { get; set; }
        public bool editable { get; set; }
        public string pin { get; set; }
        public string countrycode { get; set; }
        public bool isconfirmed { get; set; }
        public string referralnumber { get; set; }
        public bool blocked { get; set; }
    }

    [Serializable]
    class ProfileWrapModel
    {
        public ProfileModel profile { get; set; }
        public string result { get; set; }
        public bool success { get; set; }
    }

    public class RateModel
    {
        public string selltype;
        public double price;
    }

    [Serializable]
    public class RatesGetModel
    {
        public List<RateModel> rates;
        public string result;
    }

    public class RequestCallHistory
    {
        /// <summary>
        /// Both default to zero when the caller leaves them unset.
        /// </summary>
        public int pagesize { get; set; }

        public int pagenumber { get; set; }

    }

    [Serializable]
    public class SupportLinkWrapModel
    {
        /// <summary>
        /// success is a string here, whereas ProfileWrapModel declares success as bool.
        /// </summary>
        public string success { get; set; }
        public string result { get; set; }
    }


    [Serializable]
    public class TypesMessage
    {
        /// <summary>
        /// JSON object keys are text, so each key must parse as an int when deserialized into this
        /// dictionary.
        /// </summary>
        public Dictionary<int, string> types;
        public string result;
    }

    public class SmsReferralMessage
    {
        /// <summary>
        /// Unlike most members here this is PascalCase, so it is written to JSON as "Referrals".
        /// </summary>
        public List<string> Referrals { get; set; }
    }
}
