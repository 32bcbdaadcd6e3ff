using Xamarin.Essentials;

namespace ObvaFen.Services
{
    /// <summary>
    /// The phone book's stored settings for the phone's own contacts.
    /// </summary>
    public static class AppSettingsService
    {
        private const string ContactSettingsKey = "contactSettings";
        private const string ContactSettingsRunOnceKey = "contactSettingsRunOnce";
        private const string ContactsWithoutPrefixKey = "contactsWithoutPrefix";

        // Set by this run of the app, so a load cut off when the app was killed blocks no later
        // run.
        private static bool _isContactSettingsSetHere;

        /// <summary>
        /// True while the phone's contacts are being loaded or synchronized. Clearing it after a
        /// load or sync that set it records that one has run to the end.
        /// </summary>
        public static void SetContactSettings(bool value)
        {
            if (!value && GetContactSettings())
                Preferences.Set(ContactSettingsRunOnceKey, true);
            Preferences.Set(ContactSettingsKey, value);
            _isContactSettingsSetHere = value;
        }

        public static bool GetContactSettings()
        {
            return _isContactSettingsSetHere && Preferences.Get(ContactSettingsKey, false);
        }

        /// <summary>
        /// Whether a load or sync of the phone's contacts has run to the end at least once.
        /// </summary>
        public static bool ContactSettingsWasRunOnce()
        {
            return Preferences.Get(ContactSettingsRunOnceKey, false);
        }

        /// <summary>
        /// Whether the stored phone contacts hold numbers without an international prefix.
        /// </summary>
        public static void SetContactsWithoutPrefixState(bool value)
        {
            Preferences.Set(ContactsWithoutPrefixKey, value);
        }
    }
}
