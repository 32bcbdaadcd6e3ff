/*
 * Plain data holding a short name, long name and value name.
 */
namespace ObvaFen.Models
{
    public class RatesModel
    {
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public string ValueName { get; set; }

    }
}
