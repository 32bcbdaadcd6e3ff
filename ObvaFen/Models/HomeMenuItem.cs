/*
 * Menu entry keyed by a PageType, with a title and image.
 */
using ObvaFen.Services.Enums;

namespace ObvaFen.Models
{
    public class HomeMenuItem
    {
        public PageType Id { get; set; }

        public string Title { get; set; }

        public string Image { get; set; }
    }
}
