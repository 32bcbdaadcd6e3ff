using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObvaFen.Models;

namespace ObvaFen.Helpers.SQL
{
    /// <summary>
    /// The phone's own contacts as the phone book stored them (App.DB), in their own SQLite file.
    /// </summary>
    public class PhoneContactsDatabase
    {
        private readonly BaseRepository<PhoneBookItemModel> _contacts = new BaseRepository<PhoneBookItemModel>("phonecontacts.db3");

        /// <summary>
        /// Stores the contacts not stored yet (same name and number); stored ones keep their
        /// DisplayNumber.
        /// </summary>
        public Task AddPhoneContactsAsync(IEnumerable<PhoneBookItemModel> contacts)
        {
            return Task.Run(() =>
            {
                var stored = _contacts.GetItems();
                foreach (var contact in contacts)
                {
                    if (!stored.Any(s => s.Name == contact.Name && s.Number == contact.Number))
                    {
                        _contacts.SaveItem(contact);
                        stored.Add(contact);
                    }
                }
            });
        }

        public Task<List<PhoneBookItemModel>> GetPhoneContactsAsync()
        {
            return Task.Run(() => _contacts.GetItems());
        }

        /// <summary>
        /// The stored contacts whose DisplayNumber has no "+".
        /// </summary>
        public Task<List<PhoneBookItemModel>> GetPhoneContactsWithoutPrefixAsync()
        {
            return Task.Run(() => _contacts.GetItems().Where(c => c.DisplayNumber == null || !c.DisplayNumber.Contains("+")).ToList());
        }

        /// <summary>
        /// Gives every contact without a "+" the dialling code: its digits, leading zeros dropped,
        /// after the code.
        /// </summary>
        public Task AddPrefixAsync(string dialCode)
        {
            return Task.Run(() =>
            {
                foreach (var contact in _contacts.GetItems().Where(c => c.DisplayNumber == null || !c.DisplayNumber.Contains("+")))
                {
                    var digits = new string((contact.DisplayNumber ?? contact.Number ?? "").Where(char.IsDigit).ToArray()).TrimStart('0');
                    contact.DisplayNumber = dialCode + digits;
                    _contacts.SaveItem(contact);
                }
            });
        }
    }
}
