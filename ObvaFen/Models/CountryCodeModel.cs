/*
 * Stored row for one country: its ISO code, name, and a numeric code with a string form.
 */
using ObvaFen.Services.Interfaces;

namespace ObvaFen.Models
{
    public class CountryCodeModel : DataBaseItemModel
    {
        public string ISO { get; set; }
        public string Name { get; set; }
        public int Code { get; set; }
        public string StringCode { get; set; }
    }
}
