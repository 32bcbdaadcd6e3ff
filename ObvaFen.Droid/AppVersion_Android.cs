/*
 * Reports the Android assembly's version to shared code through the Xamarin.Forms
 * DependencyService.
 */
using ObvaFen.Droid;
using ObvaFen.Services.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(AppVersion_Android))]
namespace ObvaFen.Droid
{
	public class AppVersion_Android : IAppVersionProvider
	{
		public string AppVersion => typeof(AppVersion_Android).Assembly.GetName().Version.ToString(3);
	}
}
