/*
 * Backs the number-entry page: a number model that starts with an empty prefix and number, and a
 * country list loaded on demand. IsWaiting and IsBusy are bindable flags.
 */
using ObvaFen.Models;
using ObvaFen.Services.singltones;
using ObvaFen.Views;
using System;
using System.Collections.ObjectModel;
using ObvaFen.Services.Enums;

namespace ObvaFen.ViewModels
{
    public class NumberEnter : BaseViewModel
    {
        private ObservableCollection<CountryFlagModel> _countryFlags;
        private bool _isWaiting;

        public MyNumberModel Number { get; set; }
        public ObservableCollection<CountryFlagModel> CountryFlags
        {
            get => _countryFlags;
            set
            {
                SetProperty(ref _countryFlags, value);
            }
        }
        public bool IsWaiting
        {
            get => _isWaiting;
            set
            {
                SetProperty(ref _isWaiting, value);
            }

        }
        public NumberEnter()
        {
            Number = new MyNumberModel();
            Number.Prefix = "";
            Number.Number = "";
        }

        public void ShowCountryCodes()
        {
            try
            {
                // IsBusy is true only while the list is fetched; it is reset after success, and
                // after a failure that is logged to the console.
                IsBusy = true;
                CountryFlags = NumbersManager.GetInstance().GetCountriesList();
                    
            }
            catch (Exception eX)
            {
                Console.WriteLine(eX);
                IsBusy = false;
            }
            IsBusy = false;
        }
    }
}
