/*
 * A contract for reading the app's version string; AppVersion_Android supplies it on Android.
 */
namespace ObvaFen.Services.Interfaces
{
    public interface IAppVersionProvider
    {
        string AppVersion { get; }
    }
}
