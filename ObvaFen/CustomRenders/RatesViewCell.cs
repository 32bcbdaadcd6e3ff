/*
 * A ViewCell subclass with no members, so it behaves exactly as ViewCell does.
 */
using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    public class RatesViewCell : ViewCell
    {
    }
}
