/*
 * Hosts the shared Forms App on Android: the base activity is created first, then Forms is
 * initialized, then App is loaded.
 */
using Android.App;
using Android.OS;

namespace ObvaFen.Droid
{
    [Activity(Theme = "@style/MainTheme")]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Forms must be initialized before the App is constructed, since App builds Forms
            // pages.
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
