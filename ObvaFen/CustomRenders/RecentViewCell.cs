using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    /// <summary>
    /// The cell of a recent call row (PhoneBookPage.LoadRecentDataTemplate).
    /// </summary>
    public class RecentViewCell : ViewCell
    {
    }
}
