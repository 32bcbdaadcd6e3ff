/*
 * Firebase messaging service listening for the instance-ID event; when Firebase issues a new
 * registration token, the token is handed to SendRegistrationToServer.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Util;

using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;

namespace ObvaFen.Droid.Firebase
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class myFirebaseIIDService : global::Firebase.Messaging.FirebaseMessagingService
    {
        const string TAG = "myFirebaseIIDService";

        // The override must return void, so Firebase does not wait for the awaited call to
        // complete.
        public override async void OnNewToken(string token)
        {
            base.OnNewToken(token);
            await SendRegistrationToServer(token);
        }

        public async Task SendRegistrationToServer(string token)
        {
        }
    }
}
