// Stand-in for the Syncfusion.Licensing package (not served here): only the member ObvaFen calls.
// It checks nothing and grants nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
