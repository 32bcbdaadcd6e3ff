/*
 * Wraps one contact entry for an SMS pick list: the text shown, the number to send to and a
 * checked flag, and lets contacts be sorted by their text.
 */
using ObvaFen.ViewModels;
using System;

namespace ObvaFen.Models
{
    public class ContactSmsModel : BaseViewModel, IComparable
    {
        private string _contactText;
        private bool _isChecked;
        private string _numberToSend;

        public ContactSmsModel(string contactText, string numberToSend)
        {
            ContactText = contactText;
            NumberToSend = numberToSend;
        }

        public string ContactText
        {
            get
            {
                return _contactText;
            }
            set
            {
                SetProperty(ref _contactText, value);
            }
        }

        public string NumberToSend
        {
            get
            {
                return _numberToSend;
            }
            set
            {
                // Unlike the other two setters, this one writes the field directly and does not go
                // through SetProperty.
                _numberToSend = value;
            }
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                SetProperty(ref _isChecked, value);
            }
        }

        public int CompareTo(object obj)
        {
            var model = obj as ContactSmsModel;
            // Ordinal comparison of raw character codes, so "Zed" sorts before "adam" because 'Z'
            // is 90 and 'a' is 97. An argument that is null or not a ContactSmsModel leaves model
            // null, and reading its ContactText throws.
            return string.Compare(this.ContactText, model.ContactText, System.StringComparison.Ordinal);
        }
    }
}
