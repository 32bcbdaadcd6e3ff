/*
 * Presents one row of the call-history list, in one of two forms. Built from a HistoryCallModel,
 * it copies the number, country, date and price into bindable text and picks a day separator. It
 * also links back to the model through the model's ViewModel and OnDeleteContact members. Built
 * from an AddressBookContact, it becomes a contact row whose height follows the contact's own view
 * model. Row height is 145, or 165 when the separator text is shown.
 */
using System;
using Xamarin.Forms;
using ObvaFen.Services.Interfaces;
using ObvaFen.ViewModels;
using ObvaFen.Services.singltones;

namespace ObvaFen.Models
{
    public class HistoryCallViewModel : BaseViewModel
    {
        /// <summary>
        /// Path of standart.png in the platform image storage, resolved once for each instance.
        /// </summary>
        private string _defaultAva = DependencyService.Get<ImageStrg>().GetImageStrgPath("standart.png");
        private DateTime _callDate;
        private string _stringDate;
        private string _targetNumber;
        private string _formattedNumber;
        private CountryFlagModel _country;
        private string _flag;
        private string _countryName;
        private int _minutes;
        private string _price;
        private bool _isExist;
        private string _type;
        private HistoryCallModel _logicModel;
        private bool _isRuntime;
        private bool _isTextSeparatorVisible;
        private string _separatorText;
        private bool _isContactNumber;
        private bool _isFirstContact;
        private double _height;
        private AddressBookContact _contactModel;

        public HistoryCallViewModel()
        {

        }
        public HistoryCallViewModel(HistoryCallModel model)
        {
            _logicModel = model;
            // This sets up a two-way link: the model can reach this row, and the model's
            // OnDeleteContact, set below, calls back into it.
            model.ViewModel = this;
            TargetNumber = model.TargetNumber;
            FormattedNumber = NumbersManager.GetInstance().FormatNumberView(TargetNumber);
            // The country is looked up only when the ISO is known, because the Country setter
            // reads the value it receives. The first CountryFlagModel listed for that ISO is used.
            if(model.CountryToISO!=null)
            {
                Country = NumbersManager.GetInstance().GetCountries()[model.CountryToISO][0];
            }
            CallDateTime = model.CallDateTime;
            // Counts whole days between today's midnight and the call's date. A call yesterday
            // evening gives 1 and "Yesterday", and one three days back gives its month and day. A
            // call dated in the future gives a negative count and also falls to the month-and-day
            // form.
            var difference = DateTime.Today - CallDateTime.Date;
            if (difference.Days == 0)
            {
                SeparatorText = "Today";
            }
            else if (difference.Days == 1)
            {
                SeparatorText = "Yesterday";
            }
            else
            {
                SeparatorText = CallDateTime.ToString("MMMM dd");
            }
            Minutes = model.Minutes;
            IsContactNumber = false;
            // No number format is applied, so a price of 1.2 shows as "$ 1.2".
            Price = string.Format("$ {0}", model.Price);
            IsRuntime = model.IsRuntime;
            // Base row height; a later IsTextSeparatorVisible assignment replaces it with 145 or
            // 165.
            Height = 145;
            model.OnDeleteContact = OnContactDelete;

            // Contact details appear only if the model's constructor matched the number to a live
            // address-book contact.
            if (model.ContactModel != null)
            {
                IsExist = true;
                PhoneType = NumbersManager.GetInstance().GetPhoneType(model.Type);
                ContactModel = model.ContactModel;
            }
        }
        public HistoryCallViewModel(AddressBookContact model)
        {
            // This setter also sets Height to 145, so it must run before Height is copied from the
            // contact's view model below.
            IsTextSeparatorVisible = false;

            IsExist = true;
            ContactModel = model;
            Height = model.ViewModel.Height;
            // This is a plain assignment, so the row replaces any handler already stored there.
            // From then on it follows the contact's height changes through ChangeHeight.
            model.ViewModel.OnHeightChanged = ChangeHeight;
            IsContactNumber = true;
        }

        private void ChangeHeight(double height)
        {
            Height = height;
        }

        public string FormattedNumber
        {
            get
            {
                return _formattedNumber;
            }
            set
            {
                SetProperty(ref _formattedNumber, value);
            }
        }
        public string TargetNumber
        {
            get
            {
                return _targetNumber;
            }
            set
            {
                SetProperty(ref _targetNumber, value);
            }
        }

        public CountryFlagModel Country
        {
            get
            {
                return _country;
            }
            set
            {
                _country = value;
                // Flag and CountryName are derived here, so one assignment fills both bindings,
                // while _country itself is not set through SetProperty.
                Flag = _country.ImagePath;
                CountryName = _country.Name;
            }
        }

        public bool IsContactNumber
        {
            get
            {
                return _isContactNumber;
            }
            set
            {
                SetProperty(ref _isContactNumber, value);
            }
        }

        public bool IsFirstContact
        {
            get
            {
                return _isFirstContact;
            }
            set
            {
                SetProperty(ref _isFirstContact, value);
            }
        }

        /// <summary>
        /// Called through the model's OnDeleteContact. It hides the contact details and clears the
        /// contact on both this row and its logic model.
        /// </summary>
        private void OnContactDelete()
        {
            IsExist = false;
            ContactModel = null;
            _logicModel.ContactModel = null;
        }

        public string Flag
        {
            get
            {
                return _flag;
            }
            set
            {
                SetProperty(ref _flag, value);
            }
        }
        public string CountryName
        {
            get
            {
                return _countryName;
            }
            set
            {
                SetProperty(ref _countryName, value);
            }
        }
        public bool IsRuntime
        {
            get
            {
                return _isRuntime;
            }
            set
            {
                SetProperty(ref _isRuntime, value);
            }
        }
        public DateTime CallDateTime
        {
            get
            {
                return _callDate;
            }
            set
            {
                _callDate = value;
                // Setting the date also refreshes StringDate with the month name, day, hour,
                // minutes and AM/PM marker, formatted in the current culture.
                StringDate = value.ToString("MMMM dd, h:mm tt");
            }
        }

        public string StringDate
        {
            get
            {
                return _stringDate;
            }
            set
            {
                SetProperty(ref _stringDate, value);
            }
        }

        public string SeparatorText
        {
            get
            {
                return _separatorText;
            }
            set
            {
                SetProperty(ref _separatorText, value);
            }
        }

        public int Minutes
        {
            get
            {
                return _minutes;
            }
            set
            {
                SetProperty(ref _minutes, value);
            }
        }
        public string Price
        {
            get
            {
                return _price;
            }
            set
            {
                SetProperty(ref _price, value);
            }
        }

        public string DefaultAva
        {
            get
            {
                return _defaultAva;
            }
        }

        public bool IsExist
        {
            get
            {
                return _isExist;
            }
            set
            {
                SetProperty(ref _isExist, value);
            }
        }

        public bool IsTextSeparatorVisible
        {
            get
            {
                return _isTextSeparatorVisible;
            }
            set
            {
                SetProperty(ref _isTextSeparatorVisible, value);

                var separatorHeight = 0;
                // 20 extra units leave room for the separator text: shown gives 165, hidden gives
                // 145.
                if(value)
                {
                    separatorHeight = 20;
                }
                Height = 145 + separatorHeight;
            }
        }

        public string PhoneType
        {
            get
            {
                return _type;
            }
            set
            {
                SetProperty(ref _type, value);
            }
        }

        public double Height
        {
            get
            {
                return _height;
            }
            set
            {
                SetProperty(ref _height, value);
            }
        }

        public AddressBookContact ContactModel
        {
            get
            {
                return _contactModel;
            }
            set
            {
                SetProperty(ref _contactModel, value);
            }
        }

    }
}
