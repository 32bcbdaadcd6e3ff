/*
 * Builds one row model from a country key and its map of sell type to price, looks that key up in
 * the countries list for a display name and flag, and exposes Height as a notifying value that
 * HideOrShowRates toggles.
 */
using System.Collections.Generic;
using System.Globalization;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;

namespace ObvaFen.Models
{
    /// <summary>
    /// One country of the rates list: its flag, name and price per sell type; the prices take room
    /// only while expanded.
    /// </summary>
    public class RatesView : BaseViewModel
    {
        private const double RateRowHeight = 37;
        private bool _isExpanded;
        private double _height;

        public RatesView(KeyValuePair<string, Dictionary<string, double>> rate)
        {
            CountryName = rate.Key;
            // If the key is unknown or its list is empty, the raw key stays as the name and there
            // is no flag; otherwise the first entry wins.
            if (NumbersManager.GetInstance().GetCountries().TryGetValue(rate.Key, out var countries) && countries.Count > 0)
            {
                CountryName = countries[0].Name;
                FlagPath = countries[0].ImagePath;
            }
            foreach (var price in rate.Value)
            {
                // The invariant culture keeps a dot separator: 2.5 becomes "$2.50" and 0.0125
                // becomes "$0.0125".
                Rates.Add(new Rate { SellType = price.Key, Cost = "$" + price.Value.ToString("0.00##", CultureInfo.InvariantCulture) });
            }
        }

        public string CountryName { get; }
        public string FlagPath { get; }
        public List<Rate> Rates { get; } = new List<Rate>();

        public double Height
        {
            get { return _height; }
            set { SetProperty(ref _height, value); }
        }

        public void HideOrShowRates()
        {
            _isExpanded = !_isExpanded;
            // Starts collapsed at 0; with 3 rates the first call sets 111 and the next returns to
            // 0.
            Height = _isExpanded ? Rates.Count * RateRowHeight : 0;
        }
    }
}
