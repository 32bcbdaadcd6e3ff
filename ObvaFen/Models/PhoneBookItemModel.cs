using ObvaFen.Services.Interfaces;

namespace ObvaFen.Models
{
    /// <summary>
    /// One contact from the phone's own address book, as stored by App.DB. Number is the number as
    /// the phone holds it; DisplayNumber is the one shown and dialled, given the country's dialling
    /// code by ContactsSyncPage when it has no "+".
    /// </summary>
    public class PhoneBookItemModel : DataBaseItemModel
    {
        public string Name { get; set; }

        public string Number { get; set; }

        public string DisplayNumber { get; set; }
    }
}
