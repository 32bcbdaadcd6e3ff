/*
 * Holds an address book contact as a SQLite row. The email, number list, view model and call
 * history are marked [Ignore], so they are not table columns; only the string properties
 * SerializedEmail and SerializedNumbers are stored. Contacts sort by full name.
 */
namespace ObvaFen.Models
{
    using SQLite;
    using System.Collections.Generic;
    using System;
    using Services.Interfaces;
    using Services.Messages;

    public class AddressBookContact : DataBaseItemModel, IComparable
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int DBID { get; set; }
        public long LastModified { get; set; }
        public bool IsDeleted { get; set; }
        public string SerializedEmail { get; set; }
        [Ignore]
        public PhoneBookNumberModel Email { get; set; }
        [Ignore]
        public List<NumberModel> NumbersList { get; set; }
        public string SerializedNumbers { get; set; }
        [Ignore]
        public ContactInfo ViewModel { get; set; }
        [Ignore]
        public List<HistoryCallModel> CallsHistory { get; set; }

        /// <summary>
        /// Compares "first last" in lowercase and ordinally, so "anna b" sorts before "anna c". A
        /// null FirstName adds nothing to the string, giving " smith". An argument that is not an
        /// AddressBookContact makes the cast yield null, and reading its names then throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            var contact = obj as AddressBookContact;
            return string.Compare(
                (FirstName + ' ' + LastName).ToLower(), 
                (contact.FirstName + ' ' + contact.LastName).ToLower(), StringComparison.Ordinal);
        }
    }
}
