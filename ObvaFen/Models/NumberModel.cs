/*
 * Plain data for one phone number of a contact. HistoryCallModel matches calls on WholeNumber,
 * skips entries whose IsDeleted is true, and copies PhoneType into a call's Type.
 */
namespace ObvaFen.Models
{
    public class NumberModel
    {
        public int ID { get; set; }
        public string Prefix { get; set; }
        public string Number { get; set; }
        public string WholeNumber { get; set; }
        public string AccessNumber { get; set; }
        public string FormattedView { get; set; }
        public string SellType { get; set; }
        public int PhoneType { get; set; }
        public bool IsDeleted { get; set; }
        public CountryFlagModel CountryModel { get; set; }
        public bool IsFavorite { get; set; }
    }
}
