using System;

namespace ObvaFen.Services
{
    public static class ContactServices
    {
        /// <summary>
        /// Raised when the stored phone contacts have changed (ContactsSyncPage after a sync), so the
        /// phone book reloads them.
        /// </summary>
        public static event Action RefreshPhoneBookPage;

        public static void OnRefreshPhoneBookPage()
        {
            RefreshPhoneBookPage?.Invoke();
        }
    }
}
