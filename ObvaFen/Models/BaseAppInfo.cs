/*
 * Carries the user phone, vendor, extra data, app version and OS version as plain string
 * properties.
 */
namespace ObvaFen.Models
{
    public class BaseAppInfo
    {
        public string userphone { get; set; }
        public string vendorinfo { get; set; }
        public string additionaldata { get; set; }
        public string appversion { get; set; }
        public string osversion { get; set; }
    }
}
