/*
 * Turns the NumbersManager singleton's call History into HistoryCallViewModel items and marks the
 * entries that should show a day separator, so a list can group calls by date. The constructor and
 * RefreshItems run the same pass in History order, comparing each item only with the one added
 * just before it, so the two copies of that test must stay alike. AddItemAsync inserts at the
 * front, while update, delete and single-item lookup throw NotSupportedException. EnumHelper
 * separately maps an enum value to its Description attribute text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.singltones;

namespace ObvaFen.Services
{
    public static class EnumHelper
    {
        /// <summary>
        /// Finds the enum member's field by the value's name and returns the first
        /// DescriptionAttribute text, or the name itself when the member has none.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            var fi = value.GetType().GetField(value.ToString());

            var attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

            if (attributes != null && attributes.Any())
            {
                return attributes.First().Description;
            }

            return value.ToString();
        }
    }

    public class HistoryStore : IDataStore<HistoryCallViewModel>
    {
        /// <summary>
        /// Order matters: each item's separator flag is set from the item above it, and
        /// AddItemAsync leaves the flag of the inserted item as it is.
        /// </summary>
        List<HistoryCallViewModel> _items;

        public HistoryStore()
        {
            _items = new List<HistoryCallViewModel>();
            var _list = NumbersManager.GetInstance().History;
            for (int i =0;i<_list.Count;i++)
            {
                var item = new HistoryCallViewModel(_list[i]);
                // The first item always gets a separator, since nothing above it can be compared.
                if (_items.Count > 0)
                {
                    // Compares with the previous, newer entry: a full day or more apart, or an
                    // earlier date, starts a new day. For example, 23:50 on December 31 versus
                    // 00:10 on January 1 is under a day apart but still gets a separator.
                    if ( (_items[_items.Count - 1].CallDateTime - item.CallDateTime).Days >= 1 || (_items[_items.Count-1].CallDateTime.Date - item.CallDateTime.Date).Days >= 1)
                        item.IsTextSeparatorVisible = true;
                }
                else
                    item.IsTextSeparatorVisible = true;
                _items.Add(item);
            }

        }

        public async Task<bool> AddItemAsync(HistoryCallViewModel item)
        {
            _items.Insert(0,item);
            return await Task.FromResult(true);
        }

        public async Task<bool> UpdateItemAsync(HistoryCallViewModel item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the source before clearing, then recomputes every separator flag from the current
        /// History.
        /// </summary>
        public async Task<bool> RefreshItems()
        {
            var _list = NumbersManager.GetInstance().History;
            _items.Clear();
            for (int i = 0; i < _list.Count; i++)
            {
                var item = new HistoryCallViewModel(_list[i]);
                if (_items.Count > 0)
                {
                    if ((_items[_items.Count - 1].CallDateTime - item.CallDateTime).Days >= 1 || (_items[_items.Count - 1].CallDateTime.Date - item.CallDateTime.Date).Days >= 1)
                        item.IsTextSeparatorVisible = true;
                }
                else
                    item.IsTextSeparatorVisible = true;
                _items.Add(item);
            }

            return await Task.FromResult(true);
        }

        public async Task<bool> DeleteItemAsync(long id)
        {
            throw new NotSupportedException();
        }

        public async Task<HistoryCallViewModel> GetItemAsync(long id)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the live list rather than a copy, so a caller sees later adds and refreshes.
        /// </summary>
        public async Task<IEnumerable<HistoryCallViewModel>> GetItemsAsync(bool forceRefresh = false)
        {
            return await Task.FromResult(_items);
        }
    }
}
