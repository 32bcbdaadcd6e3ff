// Stand-in for the Microsoft.AppCenter, Microsoft.AppCenter.Analytics and
// Microsoft.AppCenter.Crashes packages (not served here): only the members ObvaFen calls.
// Nothing is reported anywhere.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>Accepts any secret, null included, and starts nothing.</summary>
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
    }
}
