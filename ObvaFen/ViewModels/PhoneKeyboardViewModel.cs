/*
 * Holds bindable dial-pad state: the selected country and the minutes-available text, both raising
 * change notifications through SetProperty.
 */
using ObvaFen.Models;

namespace ObvaFen.ViewModels
{
    public class PhoneKeyboardViewModel : BaseViewModel
    {
        private CountryFlagModel _country;
        private string _minutesAvailable;

        /// <summary>
        /// A plain field, so unlike the properties, assigning it notifies no binding.
        /// </summary>
        public string LastSentNumber;

        public string MinutesAvailable
        {
            get => _minutesAvailable;
            set
            {
                SetProperty(ref _minutesAvailable, value);
            }
        }
        public CountryFlagModel Country
        {
            get => _country;
            set
            {
                SetProperty(ref _country, value);
            }
        }

        public PhoneKeyboardViewModel()
        {
            
        }
    }
}
