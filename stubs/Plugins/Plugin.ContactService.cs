// Stand-in for the Plugin.ContactService package (not served here): a phone contact as the app's
// IPhoneContactService hands it over; the other namespace is only named by `using` lines.
namespace Plugin.ContactService
{
    internal static class NamespaceHolder
    {
    }
}

namespace Plugin.ContactService.Shared
{
    public class Contact
    {
        public string Name { get; set; }
        public string Number { get; set; }
    }
}
