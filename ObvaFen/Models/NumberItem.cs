/*
 * Wraps a NumberModel for data binding. Constructing from a model copies its fields into notifying
 * properties, and SaveNumber writes them back, rebuilding the whole and formatted number through
 * the NumbersManager singleton. Each instance subscribes CalculateTime to that manager's
 * rates-loaded callback, so the available-minutes text is recomputed from the profile balance
 * whenever rates load, until a deleted item is saved.
 */
using ObvaFen.Services.singltones;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
namespace ObvaFen.Models
{
    public class NumberItem : INotifyPropertyChanged
    {
        private string _prefix;
        private string _mask;
        private string _number;
        private string _formattedNumber;
        private string _phoneTypeString;
        private bool _isDeleted;
        private bool _isFavourite;
        private bool _isCalculated;
        private bool _isExpandable;
        private string _availableText;
        private double _rotate;
        private string _flag = "";
        private string _countryName = "";

        /// <summary>
        /// Starts with an empty NumberModel and no country, so any CalculateTime run leaves
        /// IsCalculated false until Country is set and CalculateTime runs again.
        /// </summary>
        public NumberItem()
        {
            _logicModel = new NumberModel();
            NumbersManager.GetInstance().OnRatesLoadedCallBack += CalculateTime;
        }
        /// <summary>
        /// Country is assigned after Prefix, so a non-null country replaces the copied prefix with
        /// one built from its code; CalculateTime runs after Country because it needs the country's
        /// ISO key.
        /// </summary>
        public NumberItem(NumberModel numberModel)
        {
            _logicModel = numberModel;
            Prefix = numberModel.Prefix;
            Number = numberModel.Number;
            FormattedNumber = numberModel.FormattedView;
            PhoneType = numberModel.PhoneType;
            IsFavourite = numberModel.IsFavorite;
            Country = numberModel.CountryModel;
            CalculateTime();
            NumbersManager.GetInstance().OnRatesLoadedCallBack += CalculateTime;
        }
        /// <summary>
        /// Unlike MyNumberModel, the phone type must also match, so the same joined number with two
        /// phone types gives two unequal items.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is NumberItem && this.ToString().Equals(obj.ToString()) && PhoneType == (obj as NumberItem).PhoneType;
        }
        public void SaveNumber()
        {
            _logicModel.Prefix = Prefix;
            _logicModel.Number = Number;
            _logicModel.WholeNumber = Prefix + Number;
            // The chained assignment also updates the bound FormattedNumber with the manager's
            // formatting of the whole number.
            _logicModel.FormattedView = FormattedNumber = NumbersManager.GetInstance().FormatNumberView(_logicModel.WholeNumber);
            _logicModel.PhoneType = PhoneType;
            _logicModel.CountryModel = Country;
            _logicModel.IsFavorite = IsFavourite;
            _logicModel.IsDeleted = IsDeleted;
            // Unsubscribing stops rate loads from recalculating a deleted item and drops the
            // manager's reference to it through the callback.
            if (IsDeleted)
            {
                NumbersManager.GetInstance().OnRatesLoadedCallBack -= CalculateTime;
            }
        }

        public void CalculateTime()
        {
            // Every lookup must succeed. Otherwise IsCalculated is false and AvailableText keeps
            // its previous value.
            if(_countryModel != null && _countryModel.ISO != null && _logicModel != null && _logicModel.SellType != null && NumbersManager.GetInstance().Rates.ContainsKey(_countryModel.ISO) && NumbersManager.GetInstance().Rates[_countryModel.ISO].ContainsKey(_logicModel.SellType))
            {
                // The cast truncates: a balance of 10 at a rate of 0.3 gives 33.33, shown as 33
                // minutes.
                var minutes = (int)(ProfileManager.GetInstance().Balance / NumbersManager.GetInstance().Rates[_countryModel.ISO][_logicModel.SellType]);
                AvailableText = $"{minutes} min. avaliable.";
                IsCalculated = true;
            }
            else
            {
                IsCalculated = false;
            }
        }

        protected bool SetProperty<T>(ref T backingStore, T value,
        [CallerMemberName] string propertyName = "", Action onChanged = null)
        {
            // Returns false without notifying when the value equals the stored one; otherwise
            // stores it, runs onChanged, then raises PropertyChanged for the calling property.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public string Number
        {
            get { return _number; }
            set { SetProperty(ref _number, value); }
        }

        public string Prefix
        {
            get { return _prefix; }
            set { SetProperty(ref _prefix, value); }
        }
        public bool IsFavourite
        {
            get { return _isFavourite; }
            set { SetProperty(ref _isFavourite, value); }
        }
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { SetProperty(ref _isDeleted, value); }
        }
        public string Flag
        {
            get { return _flag; }
            set { SetProperty(ref _flag, value); }
        }
        public string Mask
        {
            get { return _mask; }
            set { SetProperty(ref _mask, value); }
        }
        public bool IsCalculated
        {
            get { return _isCalculated; }
            set { SetProperty(ref _isCalculated, value); }
        }
        public string AvailableText
        {
            get { return _availableText; }
            set { SetProperty(ref _availableText, value); }
        }
        public bool IsExpandable
        {
            get { return _isExpandable; }
            set { SetProperty(ref _isExpandable, value); }
        }
        public string FormattedNumber
        {
            get { return _formattedNumber; }
            set
            {
                SetProperty(ref _formattedNumber, value);
            }
        }
        public string CountryName
        {
            get { return _countryName; }
            set { SetProperty(ref _countryName, value); }
        }
        private CountryFlagModel _countryModel = null;
        public CountryFlagModel Country
        {
            get => _countryModel;
            set
            {
                // A null country is ignored, keeping the previous country, flag, name and prefix.
                if (value != null)
                {
                    _countryModel = value;
                    Flag = _countryModel.ImagePath;
                    CountryName = _countryModel.Name;
                    Prefix = $"+{_countryModel.CountryCode.Code}";
                }
            }
        }
        /// <summary>
        /// The default constructor never runs the setter, so PhoneTypeString stays null until
        /// PhoneType is assigned.
        /// </summary>
        private int _phoneType = 1;
        public int PhoneType {
            get => _phoneType;
            // PhoneTypeString is looked up again on every assignment, even when SetProperty finds
            // the value unchanged.
            set { SetProperty(ref _phoneType, value); PhoneTypeString = NumbersManager.GetInstance().GetPhoneType(value); }
        }
        public double Rotate
        {
            get => _rotate;
            set { SetProperty(ref _rotate, value); }
        }
        /// <summary>
        /// Left out of JSON; it is rebuilt from PhoneType whenever that property is set.
        /// </summary>
        [JsonIgnore]
        public string PhoneTypeString
        {
            get { return _phoneTypeString; }
            set { SetProperty(ref _phoneTypeString, value); }
        }
        public override string ToString()
        {
            return this.Prefix + this.Number;
        }
        public string GetUrlNumber()
        {
            // A Prefix of "+7" yields "7" followed by Number.
            return Prefix.Split('+')[1] + this.Number;
        }
        /// <summary>
        /// The underlying model that SaveNumber writes to; LogicModel exposes it read-only.
        /// </summary>
        private NumberModel _logicModel;
        public NumberModel LogicModel
        {
            get => _logicModel;
        }
        public ContactInfo ContactViewModel { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
