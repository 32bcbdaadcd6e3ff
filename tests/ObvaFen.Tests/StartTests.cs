/*
 * Checks first launch, a start after the country table is deleted, push, token and broadcast
 * handling, and the dial pad's number-field styling. Each test uses a new simulated Phone and
 * reads its printed lines, preferences and server request log.
 */
using System.Linq;
using Xunit;

namespace ObvaFen.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstLaunchShowsNumberEntryAndFetchesTheCountries()
        {
            using var phone = new Phone().Launch();
            phone.Expect("started SplashActivity");
            phone.WaitFor("NumberEnterPage");
            phone.WaitFor("Choose country");

            // The support request follows the flags; give it a moment to land.
            for (int wait = 0; wait < 100 && !phone.State.RequestLog().Any(r => r.Path == "/api/support"); wait++)
            {
                System.Threading.Thread.Sleep(100);
            }
            // The three requests are matched by exact method and path after the polling loop
            // above.
            var requests = phone.State.RequestLog().Select(r => r.Method + " " + r.Path).ToList();
            Assert.Contains("GET /api/countries", requests);
            Assert.Contains("GET /api/flags", requests);
            Assert.Contains("POST /api/support", requests);
        }

        [Fact]
        public void ASavedSessionStartsWhenTheCountryTableIsGone()
        {
            using var phone = new Phone().Launch().SignIn("2025550127");
            phone.Quit();
            // Deleting the country-code database between runs shows that a saved session still
            // opens the phone book without it.
            System.IO.File.Delete(System.IO.Path.Combine(phone.Data, "Documents", "countrycodes.db3"));

            phone.Launch();
            phone.WaitFor("PhoneBookPage");
        }

        [Fact]
        public void PushMessagesTokensAndBroadcastsReachTheHeadsServices()
        {
            using var phone = new Phone().Launch();
            phone.WaitFor("NumberEnterPage");

            // A push stores its tag and the token command stores the token as preferences, read
            // back directly.
            Assert.Equal("ok", phone.Do("push tag=sign-in-42 title=ObvaFen body=Confirm"));
            Assert.Equal("sign-in-42", phone.Preference("notificationTag"));
            Assert.Equal("ok", phone.Do("token fcm-token-1"));
            Assert.Equal("fcm-token-1", phone.Preference("firebaseToken"));

            Assert.Equal("ok", phone.Do("notify Incoming"));
            phone.Expect("notifications: 1");
            // The broadcast carrying cancelAction clears the notification shown just before, so
            // the count goes from 1 to 0.
            Assert.Equal("ok", phone.Do("broadcast com.xamarin.example.TEST action=cancelAction"));
            phone.Expect("notifications: 0");
        }

        [Fact]
        public void TheDialPadsNumberFieldIsStyledByTheHeadsRenderer()
        {
            using var phone = new Phone().Launch().SignIn("2025550126");
            Assert.Equal("ok", phone.Do("click Keypad"));
            phone.WaitFor("min available");

            // The page dump reports the number field's native styling, which must be centered text
            // with the given background value.
            Assert.Contains("(native: Center, background 00000000)", phone.Show());
        }
    }
}
