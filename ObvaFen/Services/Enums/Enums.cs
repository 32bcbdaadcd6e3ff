/*
 * Shared enumerations for requests, content encodings, pages, API messages and local databases;
 * MessageType and DatabaseType keep one string per member in a Description attribute.
 */
using System.ComponentModel;

namespace ObvaFen.Services.Enums
{
    /// <summary>
    /// The HTTP verb of a request.
    /// </summary>
    public enum RequestType
    {
        GET,
        POST
    }

    /// <summary>
    /// NONE is the first member, so it is the default(ContentType) value.
    /// </summary>
    public enum ContentType
    {
        NONE,
        JSON,
        FORM_URL
    }

    /// <summary>
    /// Members are numbered from zero in declaration order, so MAIN_PAGE is 0 and the default, and
    /// inserting a member shifts every member after it.
    /// </summary>
    public enum PageType
    {
        MAIN_PAGE,
        NUMBER_ENTER_PAGE,
        NUMBER_VERIFY_PAGE,
        NEED_CONFIRM_PAGE,
        PHONE_BOOK_PAGE,
        PROFILE,
        DEPOSITS,
        RATES,
        FREECALLING,
        SETTINGS,
        PRIVACY,
        SUPPORT
    }

    /// <summary>
    /// The description is the request path, relative to ConfigManager.UrlAddress.
    /// </summary>
    public enum MessageType
    {
        [Description("api/auth/")]
        AUTH_GET,
        [Description("api/auth/push/")]
        AUTH_GET_ONPUSH,
        /// <summary>
        /// The only path without the api/ prefix.
        /// </summary>
        [Description("token")]
        OAUTH,
        [Description("api/auth/refresh/")]
        REFRESH_TOKEN,
        [Description("api/logout")]
        LOGOUT_GET,
        /// <summary>
        /// Several members share one path, for example PROFILE_GET and PROFILE_POST or the three
        /// address-book members; the member, not the path, tells them apart.
        /// </summary>
        [Description("api/profile")]
        PROFILE_GET,
        [Description("api/profile")]
        PROFILE_POST,
        [Description("api/countries")]
        COUNTRYCODES_GET,
        [Description("api/flags")]
        COUNTRYFLAGS_GET,
        [Description("api/support")]
        GET_SUPPORT_LINK,
        [Description("api/support")]
        SUPPORT_LINK_POST,
        [Description("api/accessnumbers")]
        ACCESSNUMBERS_GET,
        [Description("api/evlavia")]
        EVLAVIA_POST,
        [Description("api/contacttypes")]
        GET_CONTACT_TYPES,
        [Description("api/addressbook")]
        ADDRESSBOOK_GET,
        [Description("api/addressbook")]
        ADDRESSBOOK_POST,
        [Description("api/avatars")]
        AVATARS_POST,
        [Description("api/avatars")]
        AVATARS_GET,
        [Description("api/avatar")]
        AVATAR,
        [Description("api/callhistory")]
        CALLHISTORY_POST,
        [Description("api/addressbook")]
        REFRESH_CONTACTS,
        [Description("api/deposit")]
        DEPOSIT_REF_GET,
        [Description("api/help")]
        HELP_GET_REF,
        [Description("api/balance")]
        GET_BALANCE,
        [Description("api/rates")]
        CALL_RATES_POST,
        /// <summary>
        /// Differs from the CALL_RATES_POST path only by its trailing slash.
        /// </summary>
        [Description("api/rates/")]
        CALL_RATES_GET,
        [Description("api/profile/email")]
        REQUEST_EMAIL_MESSAGE,
        [Description("api/referrals")]
        REF_SMS_CONTACTS
    }

    /// <summary>
    /// The description is the database file name.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Each member names its own file, so each data set lives in a separate database.
        /// </summary>
        [Description("accessnumbers.db3")]
        ACCESSNUMBERS,
        [Description("countrycodes.db3")]
        COUNTRYCODES,
        [Description("phonetypes.db3")]
        PHONETYPES,
        [Description("editedcontacts.db3")]
        EDITEDCONTACTS,
        [Description("allcontacts.db3")]
        ALLCONTACTS,
        [Description("callhistory.db3")]
        CALLHISTORY,
        [Description("editedavatars.db3")]
        EDITEDAVATARS,
        [Description("cachedrates.db3")]
        CACHEDRATES
    }
}
