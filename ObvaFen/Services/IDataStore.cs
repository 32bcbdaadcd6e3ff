/*
 * A generic async store contract: add, update and delete by long id, fetch one item or all of them
 * with an optional forced refresh, and reload the items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObvaFen.Services
{
    public interface IDataStore<T>
    {
        Task<bool> AddItemAsync(T item);
        Task<bool> UpdateItemAsync(T item);
        Task<bool> DeleteItemAsync(long id);
        Task<T> GetItemAsync(long id);
        Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
        Task<bool> RefreshItems();
    }
}
