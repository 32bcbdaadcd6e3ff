/*
 * Stores a cached rate row with an ISO string, code, sell type and numeric cost.
 */
namespace ObvaFen.Models
{
    using Services.Interfaces;
    public class CachedRateModel : DataBaseItemModel
    {
        public string ISO { get; set; }
        public string Code { get; set; }
        public string SellType { get; set; }
        public double Cost { get; set; }
    }
}
