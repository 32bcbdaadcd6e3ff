using Xamarin.Forms;

namespace ObvaFen.Views.Partial
{
    /// <summary>
    /// The contact list's menu; the phone book sends "PhoebookUpdated" in its name when the list
    /// is pulled to refresh.
    /// </summary>
    public class ContactListMenuView : ContentView
    {
    }
}
