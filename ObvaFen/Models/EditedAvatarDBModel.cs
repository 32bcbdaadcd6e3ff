/*
 * Stored avatar as Base64 text, keyed by DBID; SaveEdit sends one with zero ids.
 */
using ObvaFen.Services.Interfaces;

namespace ObvaFen.Models
{
    public class EditedAvatarDBModel : DataBaseItemModel
    {
        public long DBID { get; set; }
        public string Avatar64 { get; set; }
    }
}
