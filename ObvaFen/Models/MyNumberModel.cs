/*
 * Holds a phone number as a country prefix plus local digits, and raises a change notification for
 * each property it sets. Assigning Country fills Flag, CountryName and Prefix from the country
 * model, and ToString, Equals and GetUrlNumber all work on the joined prefix and number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObvaFen.Models
{
    public class MyNumberModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Compares only the joined prefix-plus-number text, so "+4" with "47700" equals "+44" with
        /// "7700".
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is MyNumberModel && this.ToString().Equals(obj.ToString());
        }
        /// <summary>
        ///sets the backing store value to the given value
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
        [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            // An unchanged value, by the type's default equality, returns false with no
            // notification; the property name comes from CallerMemberName unless it is passed in.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;
            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        private string _prefix;
        private string _number;
        private string _flag = "";
        private string _formattedNumber;
        private string _countryName = "";
        public string Number
        {
            get { return _number; }
            set {
                SetProperty(ref _number, value);
                
            }
        }
        /// <summary>
        /// Shares the Number field, so both getters return the same digits, but a write here
        /// notifies MaskedNumber rather than Number, so bindings on Number are not told of it.
        /// </summary>
        public string MaskedNumber
        {
            get { return _number; }
            set
            {
                SetProperty(ref _number, value);

            }
        }
        public string Prefix
        {
            get { return _prefix; }
            set { SetProperty(ref _prefix, value); }
        }
       
        public string Flag
        {
            get { return _flag; }
            set { SetProperty(ref _flag, value); }
        }
       
        public string FormattedNumber
        {
            get { return _formattedNumber; }
            set
            {
                SetProperty(ref _formattedNumber, value, "FormattedNumber");
            }
        }
        public string CountryName
        {
            get { return _countryName; }
            set { SetProperty(ref _countryName, value); }
        }
        private CountryFlagModel _countryModel = null;
        public CountryFlagModel Country { 
            get => _countryModel;
            set {
                _countryModel = value;
                Flag = _countryModel.ImagePath;
                CountryName = _countryModel.Name;
                // A dialing code of 44 gives Prefix "+44".
                Prefix = $"+{_countryModel.CountryCode.Code}";

            }
        }
        public override string ToString()
        {
            return this.Prefix + this.Number;
        }
        public string GetUrlNumber()
        {
            // A Prefix of "+44" splits into an empty string and "44", so element 1 drops the plus
            // sign.
            return Prefix.Split('+')[1] + this.Number;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
