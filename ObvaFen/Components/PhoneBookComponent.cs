using ObvaFen.Views;

namespace ObvaFen.Components
{
    /// <summary>
    /// The shared phone book component: the last one created is Instance, and each new
    /// PhoneBookPage links itself to it as ParentPage.
    /// </summary>
    public class PhoneBookComponent
    {
        public static PhoneBookComponent Instance { get; private set; }

        public PhoneBookComponent()
        {
            Instance = this;
        }

        public PhoneBookPage ParentPage { get; set; }
    }
}
