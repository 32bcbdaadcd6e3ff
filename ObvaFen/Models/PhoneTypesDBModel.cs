/*
 * Stores a dictionary serialized into one string column.
 */
using ObvaFen.Services.Interfaces;

namespace ObvaFen.Models
{
    public class PhoneTypesDBModel : DataBaseItemModel
    {
        public string SerializedDictionary { get; set; }
    }
}
