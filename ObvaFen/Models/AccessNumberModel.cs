/*
 * Stores an access entry as a SQLite row; Phones is marked [Ignore], so only the string properties
 * become columns.
 */
namespace ObvaFen.Models
{
    using System.Collections.Generic;
    using ObvaFen.Services.Interfaces;
    using SQLite;
    public class AccessNumberModel: DataBaseItemModel
    {
        [Ignore]
        public List<string> Phones { get; set; }
        public string SerializedPhones { get; set; }
        public string ISO { get; set; }
        public string Name { get; set; }
    }
}
