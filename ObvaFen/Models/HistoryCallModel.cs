/*
 * Holds one call-history entry as a storable row, built from a CallHistoryMessageModel. While it
 * is built, it searches NumbersManager's address book for a live contact number equal to the
 * target number. On the first match it links the contact, records the phone type and adds itself
 * to that contact's CallsHistory. A HistoryCallViewModel attaches itself through ViewModel and
 * OnDeleteContact, and CompareTo puts the newest calls first.
 */
using ObvaFen.Services.Interfaces;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObvaFen.Models
{
    public class HistoryCallModel : DataBaseItemModel, IComparable
    {
        private DateTime _callDate;
        private string _targetNumber;
        private string _countryToISO;
        private int _minutes;
        private double _price;
        private int _type;
        private bool _isRuntime;
        /// <summary>
        /// HistoryCallViewModel assigns this so that a deleted contact can be unlinked from both
        /// models.
        /// </summary>
        public Action OnDeleteContact;
        private HistoryCallViewModel _viewModel;

        public string TargetNumber
        {
            get
            {
                return _targetNumber;
            }
            set
            {
                _targetNumber = value;
            }
        }

        public HistoryCallViewModel ViewModel
        {
            get
            {
                return _viewModel;
            }
            set
            {
                _viewModel = value;
            }
        }

        public string FormattedNumber { get; set; }

        /// <summary>
        /// Ignore keeps the linked contact out of the stored row; the contact search below fills
        /// it.
        /// </summary>
        [Ignore]
        public AddressBookContact ContactModel { get; set; }

        public string CountryToISO
        {
            get
            {
                return _countryToISO;
            }
            set
            {
                _countryToISO = value;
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
                _minutes = value;
            }
        }

        public double Price
        {
            get
            {
                return _price;
            }
            set
            {
                _price = value;
            }
        }

        public int Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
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
                _isRuntime = value;
            }
        }

        public HistoryCallModel()
        {

        }
        public HistoryCallModel(CallHistoryMessageModel messageModel)
        {
            TargetNumber = messageModel.TargetNumber;
            FormattedNumber = NumbersManager.GetInstance().FormatNumberView(TargetNumber);
            CountryToISO = messageModel.CountryToISO;
            // The message's date text gets seven zero fractional digits and a Z to fit the
            // round-trip "o" pattern. The result is written straight to _callDate, and a failed
            // parse leaves it at DateTime.MinValue.
            DateTime.TryParseExact(messageModel.CallDateTime + ".0000000Z", "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out _callDate);
            Minutes = messageModel.Minutes;
            // Rounds to two decimals; for example, 0.4567 becomes 0.46.
            Price = Math.Round(messageModel.Price, 2);
            IsRuntime = messageModel.IsRuntime;

            var isFound = false;
            foreach (var contact in NumbersManager.GetInstance().AddressBookContacts)
            {
                // This is reached only at the start of the next contact after a match. Every field
                // is already set by then, so returning just ends the search.
                if (isFound)
                {
                    return;
                }
                foreach (var number in contact.NumbersList)
                {
                    // Exact string equality, so the stored WholeNumber and the message's number
                    // must match character for character.
                    if (number.WholeNumber.Equals(TargetNumber))
                    {
                        // A deleted contact or number ends the scan of this contact only; the
                        // search goes on with the next contact.
                        if (contact.IsDeleted)
                        {
                            break;
                        }
                        if (number.IsDeleted)
                        {
                            break;
                        }
                        ContactModel = contact;
                        Type = number.PhoneType;
                        // The list is created on first use so that the Add below never meets a
                        // null list.
                        if(contact.CallsHistory == null)
                        {
                            contact.CallsHistory = new List<HistoryCallModel>();
                        }
                        contact.CallsHistory.Add(this);
                        isFound = true;
                        break;
                    }
                }
            }
        }
        public int CompareTo(object obj)
        {
            var model = obj as HistoryCallModel;
            // The arguments are swapped so that later calls sort first. For this at 10:00 and obj
            // at 9:00, Compare(9:00, 10:00) is negative, so this comes before obj.
            return DateTime.Compare(model.CallDateTime, CallDateTime);
        }
    }
}
