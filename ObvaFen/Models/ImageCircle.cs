/*
 * Subclass of Xamarin.Forms Image that adds no members of its own.
 */
using Xamarin.Forms;

namespace ObvaFen.Models
{
    public class ImageCircle : Image
    {
        public ImageCircle()
        {

        }
    }

}
