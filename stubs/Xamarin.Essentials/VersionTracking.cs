// Stand-in for Xamarin.Essentials' VersionTracking (the served package throws on this platform):
// only the member ObvaFen calls.
namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        /// <summary>Nothing in the app reads version tracking back, so there is nothing to keep.</summary>
        public static void SetCurrentBuildAsFirstInstallIfUndefined()
        {
        }
    }
}
