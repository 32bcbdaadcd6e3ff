using ObvaFen.Helpers.SQL;

namespace ObvaFen
{
    public partial class App
    {
        private static PhoneContactsDatabase _db;

        /// <summary>
        /// The phone's own contacts as the phone book stored them; opened on first use.
        /// </summary>
        public static PhoneContactsDatabase DB
        {
            get
            {
                if (_db == null)
                    _db = new PhoneContactsDatabase();
                return _db;
            }
        }
    }
}
