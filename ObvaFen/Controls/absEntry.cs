using Xamarin.Forms;

namespace ObvaFen.Controls
{
    /// <summary>
    /// The dial pad's number field; the Android head styles it with its own renderer.
    /// </summary>
    public class absEntry : Entry
    {
    }
}
