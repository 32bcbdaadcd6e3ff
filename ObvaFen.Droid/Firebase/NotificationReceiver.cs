/*
 * Broadcast receiver, not exported to other apps, that handles the com.xamarin.example.TEST action
 * by reading its "action" extra and then clearing notifications through the system
 * NotificationManager.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using ObvaFen.Droid.Firebase;
using System;
using Xamarin.Essentials;


namespace ObvaFen.Droid.Firebase
{
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { "com.xamarin.example.TEST" })]
    public class NotificationReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
			var action = intent.GetStringExtra("action");
            if (action.Equals("actionName"))
            {

            }
            else if (action.Equals("cancelAction"))
            {

            }

            // CancelAll removes every notification this app has posted, not only the one tied to
            // this intent.
            NotificationManager notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            notificationManager.CancelAll();
        }
    }

}
