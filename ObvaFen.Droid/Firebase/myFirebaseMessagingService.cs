/*
 * Handles incoming Firebase data messages and token refreshes. For a message it initialises
 * Xamarin.Forms, builds a one-shot pending intent that reopens MainActivity on top of the stack,
 * and copies the message data to read body, title and tag. Of these, only the tag is kept: it is
 * written to Preferences as "notificationTag" and set as the shared CommonData instance's
 * FirebaseCallbackToken. A new token is stored in Preferences as "firebaseToken".
 */
using System;
using System.Net.Http;
using Android.App;
using Android.Content;
using Android.Util;

using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using System.Collections.Generic;
using ObvaFen.Services.singltones;

using static Android.Preferences.PreferenceActivity;
using Android.Media;
using Java.Lang;
using Xamarin.Essentials;

namespace ObvaFen.Droid.Firebase
{
    [Service(Name = "obvafen.droid.firebase.myFirebaseMessagingService")]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class myFirebaseMessagingService : global::Firebase.Messaging.FirebaseMessagingService
    {
        static readonly string DocumentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        internal static readonly string CHANNEL_ID = "default";

        const string TAG = "myFirebaseMsgService";

        public override async void OnMessageReceived(global::Firebase.Messaging.RemoteMessage message) 
        {
            // Initialises Xamarin.Forms with this service as the context, so Forms-based code can
            // run while the message is handled.
            Forms.Init(this, null);
            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot);

            base.OnMessageReceived(message);
            
            var notification = new Dictionary<string, string>(message.Data);
            // A missing key and a key with a null value both give "", so data {"title":"Hi"}
            // yields title "Hi" and body "".
            var body = notification.TryGetValue("body", out var bodyValue) ? bodyValue ?? "" : "";
            var title = notification.TryGetValue("title", out var titleValue) ? titleValue ?? "" : "";
            int notificationID = 0;
            var tag = notification.TryGetValue("tag", out var tagValue) ? tagValue ?? "" : "";
            Preferences.Set("notificationTag", tag);

            CommonData.GetInstance().FirebaseCallbackToken = tag;
        }

		public override void OnNewToken(string token)
        {
            base.OnNewToken(token);

            // A null or empty token leaves any previously saved token unchanged.
            if (!string.IsNullOrEmpty(token))
            {
                Preferences.Set("firebaseToken", token);
            }
        }
    }
}
