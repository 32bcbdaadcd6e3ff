/*
 * Launcher activity shown with the splash theme; on each resume it starts a background task that
 * waits half a second, opens MainActivity and finishes the splash.
 */
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;


namespace ObvaFen.Droid
{
    /// <summary>
    /// NoHistory keeps the splash activity out of the back stack, so Back from MainActivity does
    /// not return to it.
    /// </summary>
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : Activity
    {
        //INITIAL OVERRIDE METHODS ON CREATE
        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState);
        }
        protected override void OnResume()
        {
            base.OnResume();
            // The delay runs on a separate task so the UI thread stays free while the splash is
            // shown.
            Task startupWork = new Task(() => { SimulateStartup(); });
            startupWork.Start();
        }
        private void SimulateStartup()
        {
            Task.Delay(500).Wait();     // Simulate a bit of startup work
            StartActivity(typeof(MainActivity));
            this.Finish();
        }
    }
}
