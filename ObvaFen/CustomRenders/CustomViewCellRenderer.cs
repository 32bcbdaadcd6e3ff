/*
 * A ViewCell subclass that adds nothing, so it behaves exactly like ViewCell.
 */
using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    public class CustomViewCellRenderer : ViewCell
    {
    }
}
