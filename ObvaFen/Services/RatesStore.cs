/*
 * Serves RatesView rows built from the rate entries held by the NumbersManager singleton, through
 * the IDataStore interface. The constructor fills the list once, keeping only rates whose key is a
 * known country. GetItemsAsync returns the same list object on every call, and rebuilds it first
 * when asked to.
 */
using ObvaFen.Models;
using ObvaFen.Services.singltones;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObvaFen.Services
{
    public class RatesStore : IDataStore<RatesView>
    {
        List<RatesView> _items;
        public RatesStore()
        {
            _items = new List<RatesView>();

            foreach (var rate in NumbersManager.GetInstance().Rates)
            {
                // A rate whose key is not a key of GetCountries() gets no row here.
                if (NumbersManager.GetInstance().GetCountries().ContainsKey(rate.Key))
                {
                    _items.Add(new RatesView(rate));
                }
            }
        }

        public List<RatesView> Items { get => _items;}

        public async Task<bool> AddItemAsync(RatesView item)
        {
            _items.Add(item);

            return await Task.FromResult(true);
        }

        public Task<bool> UpdateItemAsync(RatesView item)
        {
            throw new NotImplementedException();
        }

        public async Task<bool> RefreshItems()
        {
            // Clears and refills the same list instance, so a caller still holding the list from
            // GetItemsAsync sees the new rows; each entry in Rates becomes one row.
            _items.Clear();
            foreach (var rate in NumbersManager.GetInstance().Rates)
            {
                _items.Add(new RatesView(rate));
            }
            return await Task.FromResult(true);
        }

        public Task<bool> DeleteItemAsync(long id)
        {
            throw new NotImplementedException();
        }

        public Task<RatesView> GetItemAsync(long id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// forceRefresh rebuilds the list from NumbersManager first, taking rates that arrived after
        /// the store was created.
        /// </summary>
        public async Task<IEnumerable<RatesView>> GetItemsAsync(bool forceRefresh = false)
        {
            if (forceRefresh)
                await RefreshItems();
            return await Task.FromResult(_items);
        }
    }
}
