/*
 * Base for every stored model: an auto-incremented integer primary key in column "id", left out of
 * JSON.
 */
namespace ObvaFen.Services.Interfaces
{
    using Newtonsoft.Json;
    using SQLite;
    public class DataBaseItemModel
    {
        [PrimaryKey]
        [AutoIncrement]
        [Column("id")]
        [JsonIgnore]
        public int Id { get; set; }
    }
}
