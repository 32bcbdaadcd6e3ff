/*
 * Pairs a country's flag image, as Base64 text or a path, with its ISO, name and CountryCodeModel.
 */
namespace ObvaFen.Models
{
    public class CountryFlagModel
    {
        public string Base64EncodedFlag { get; set; }
        public string ImagePath { get; set; }
        public string ISO { get; set; }
        public string Name { get; set; }

        public CountryCodeModel CountryCode { get; set; }
    }
}
