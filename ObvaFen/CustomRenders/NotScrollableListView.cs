using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    /// <summary>
    /// A list sized by its HeightRequest inside a scrolling parent.
    /// </summary>
    public class NotScrollableListView : ListView
    {
    }
}
