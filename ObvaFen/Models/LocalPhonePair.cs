/*
 * Pairs a phone number with a local value for JSON. phoneMasked is formatted again through
 * NumbersManager on each read, and country is left out of serialization.
 */
using ObvaFen.Services.singltones;
using Newtonsoft.Json;

namespace ObvaFen.Models
{
    public class LocalPhonePair
    {
        public string phone { get; set; }
        public string phoneMasked
        { 
            get
            {
                return NumbersManager.GetInstance().FormatNumberView(phone);
            }
        }
        public string local { get; set; }

        [JsonIgnore]
        public CountryFlagModel country { get; set; }
    }
}
