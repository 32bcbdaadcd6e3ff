/*
 * Plain pair of a sell type and its cost as text.
 */
namespace ObvaFen.Models
{
    public class Rate
    {
        public string SellType { get; set; }
        public string Cost { get; set; }
    }
}
