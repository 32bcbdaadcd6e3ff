/*
 * An Entry subclass with no members, so it behaves like a plain Entry.
 */
using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    public class GeneralEntry : Entry
    {
    }
}
