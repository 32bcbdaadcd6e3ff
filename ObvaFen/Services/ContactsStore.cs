/*
 * Keeps an in-memory list of ContactInfo built from the address-book contacts held by the
 * NumbersManager singleton, skipping any flagged IsDeleted. The constructor and RefreshItems fill
 * the list the same way. Add, update and delete change only this local list, so the next refresh
 * discards those changes. Every method finishes synchronously and returns an already completed
 * task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ObvaFen.Models;
using ObvaFen.Services.singltones;

namespace ObvaFen.Services
{
    public class ContactsStore : IDataStore<ContactInfo>
    {
        /// <summary>
        /// Shared by all methods and handed out as-is through Items and GetItemsAsync, so callers
        /// see and can change the live list.
        /// </summary>
        List<ContactInfo> _items;

        public ContactsStore()
        {
            _items = new List<ContactInfo>();
            var _list = NumbersManager.GetInstance().AddressBookContacts;
            foreach (var item in _list)
            if (!item.IsDeleted)
                    _items.Add(new ContactInfo(item));
        }

        public async Task<bool> AddItemAsync(ContactInfo item)
        {
            _items.Add(item);

            return await Task.FromResult(true);
        }

        public List<ContactInfo> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Removes the first item with the same Id and appends the new one, so an updated contact
        /// moves to the end; if no Id matches, nothing is removed and the item is simply added.
        /// </summary>
        public async Task<bool> UpdateItemAsync(ContactInfo item)
        {
            var _item = _items.Where((ContactInfo arg) => arg.Id == item.Id).FirstOrDefault();
            _items.Remove(_item);
            _items.Add(item);

            return await Task.FromResult(true);
        }

        public async Task<bool> DeleteItemAsync(long id)
        {
            var _item = _items.Where((ContactInfo arg) => arg.Id == id).FirstOrDefault();
            _items.Remove(_item);

            return await Task.FromResult(true);
        }

        public async Task<ContactInfo> GetItemAsync(long id)
        {
            return await Task.FromResult(_items.FirstOrDefault(s => s.Id == id));
        }

        public async Task<IEnumerable<ContactInfo>> GetItemsAsync(bool forceRefresh = false)
        {
            return await Task.FromResult(_items);
        }

        /// <summary>
        /// Clears and rebuilds from the current source, so any local edits are lost.
        /// </summary>
        public async Task<bool> RefreshItems()
        {
            _items.Clear();
            var _list = NumbersManager.GetInstance().AddressBookContacts;
            for (int x = 0; x < _list.Count; x++)
                if (!_list[x].IsDeleted )
                    _items.Add(new ContactInfo(_list[x]));

            return await Task.FromResult(true);
        }
    }
}
