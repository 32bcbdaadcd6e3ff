/*
 * Drives a simulated phone through sign-in, log-out, restart and lost-session flows. Each test
 * checks the phone's screen, printed lines, stored preferences, local SQLite tables and the
 * request log of the test server it carries in State. Each test starts a new Phone and sends it
 * text commands through Do, which answers "ok" when a command is accepted. It waits on screens
 * with WaitFor or on printed lines with Saw. Server data is changed directly through State to set
 * up known, blocked or closed accounts. Fixed sleeps before single-count checks give the app time
 * to send any extra request that would break them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ObvaFen.Server;
using SQLite;
using Xunit;

namespace ObvaFen.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Waits until the phone has printed a line containing the text; the number of such lines.
        /// </summary>
        private static int Saw(Phone phone, string text, int seconds = 20)
        {
            int count = 0;
            // The lambda assigns count on every poll, so when SpinUntil returns, count holds the
            // number of matching lines from the last read, or 0 after a timeout. The assert then
            // fails with the whole printed output attached.
            SpinWait.SpinUntil(() => (count = phone.Printed().Split('\n').Count(line => line.Contains(text))) > 0, seconds * 1000);
            Assert.True(count > 0, $"never saw \"{text}\"; the phone printed:\n" + phone.Printed());
            return count;
        }

        /// <summary>
        /// Flattens the server log to exact "METHOD path" strings, so a path with extra segments
        /// only matches when written out in full.
        /// </summary>
        private static string[] Requests(Phone phone) => phone.State.RequestLog().Select(r => r.Method + " " + r.Path).ToArray();

        private static int Rows(Phone phone, string database, string table)
        {
            // Opens the app's database under the phone's Documents folder read-only, so counting
            // rows cannot change what the app sees. The table name goes into the query text
            // unchanged.
            using var db = new SQLiteConnection(Path.Combine(phone.Data, "Documents", database), SQLiteOpenFlags.ReadOnly);
            return db.ExecuteScalar<int>($"select count(*) from {table}");
        }

        /// <summary>
        /// A number the server already knows, with a profile.
        /// </summary>
        private static void Known(Phone phone, string digits)
        {
            // Holding State.Sync creates the user and attaches its profile as one step on the
            // shared server state.
            lock (phone.State.Sync)
            {
                // The user is keyed by the full digits including the country code, the same form
                // the app later puts in its auth path.
                phone.State.NewUser(digits).Profile = phone.State.NewProfile(new ProfileData { firstname = "Kim" }, digits);
            }
        }

        [Fact]
        public void NumberEntryFollowsTheCountryAndSendsOnlyAValidNumber()
        {
            using var phone = new Phone().Launch();
            phone.WaitFor("Choose country");
            // The country names only appear once the picker is opened.
            Assert.DoesNotContain("United Kingdom", phone.Show());
            Assert.Equal("ok", phone.Do("click CountryPicker"));
            Assert.Contains("United Kingdom\n(+44)", phone.Show());

            // Picking a row replaces the list with the chosen country and its code, so the other
            // countries are no longer shown.
            Assert.Equal("ok", phone.Do("row ChooseCountryList 2"));
            var shown = phone.Show();
            Assert.Contains("United Kingdom (+44)", shown);
            Assert.Contains("\n+44", shown);
            Assert.DoesNotContain("Germany", shown);
            // Next with an empty number field raises an invalid-number alert and sends no auth
            // request, as checked just below.
            Assert.Equal("ok", phone.Do("click Next"));
            Saw(phone, "alert: Oops. Something went wrong. | Invalid phone number");
            Assert.Equal("ok", phone.Do("alert ok"));
            Assert.Equal("ok", phone.Do("type NumberField 7700900123"));
            // The typed digits are displayed grouped: 7700900123 shows as "7700 900123".
            Assert.Contains("7700 900123", phone.Show());
            Assert.DoesNotContain(Requests(phone), r => r.Contains("/api/auth"));

            // Both links only print the address they open. The support one carries a ticket query
            // parameter.
            Assert.Equal("ok", phone.Do("click Terms of Service"));
            Saw(phone, "opened: https://voiceapp.example/service/TermsOfService");
            Assert.Equal("ok", phone.Do("click Contact Support"));
            Saw(phone, "opened: https://support.obvafen.test/ticket?ticket=");

            // Now a valid number goes out. The auth path joins code 44 and the digits into
            // 447700900123, while the saved myNumber preference keeps the digits without the code.
            Assert.Equal("ok", phone.Do("click Next"));
            phone.WaitFor("VerifyNumberPage");
            Assert.Contains("GET /api/auth/447700900123", Requests(phone));
            Assert.Contains("\"Number\":\"7700900123\"", phone.Preference("myNumber"));

            Assert.Equal("ok", phone.Do("click Change phone number"));
            phone.WaitFor("NumberEnterPage");
        }

        [Fact]
        public void NewNumberRetriesAWrongCodeThenLandsOnThePhoneBook()
        {
            using var phone = new Phone().Launch();
            phone.AtNumberEntry();
            Assert.Equal("ok", phone.Do("row ChooseCountryList 0"));
            Assert.Equal("ok", phone.Do("type NumberField 2025550123"));
            Assert.Equal("ok", phone.Do("click Next"));
            phone.WaitFor("VerifyNumberPage");
            // LastCode reads the code the server issued for the full number, so the test can type
            // it later.
            var code = phone.State.LastCode("12025550123");

            // Picking 1111 when the issued code is 0000, and 0000 otherwise, guarantees a wrong
            // code whatever was issued.
            Assert.Equal("ok", phone.Do("type CodeField " + (code == "0000" ? "1111" : "0000")));
            Assert.Equal("ok", phone.Do("click Submit"));
            Saw(phone, "alert: Oops. Something went wrong. | The code is wrong. Check the SMS and try again.");
            Assert.Equal("ok", phone.Do("alert ok"));
            // The pause gives a second alert time to appear. Exactly one alert line may exist, and
            // no access token may be stored yet.
            Thread.Sleep(1000);
            Assert.Single(phone.Printed().Split('\n'), line => line.StartsWith("alert: "));
            // ?? "" turns a missing preference into an empty string so Assert.Empty works either
            // way.
            Assert.Empty(phone.Preference("accessToken") ?? "");

            Assert.Equal("ok", phone.Do("type CodeField " + code));
            Assert.Equal("ok", phone.Do("click Submit"));
            phone.WaitFor("PhoneBookPage", 30);
            Assert.False(string.IsNullOrEmpty(phone.Preference("accessToken")));
            Assert.False(string.IsNullOrEmpty(phone.Preference("refreshToken")));
            Assert.NotNull(phone.State.FindUser("12025550123").Profile);
            // Only the call-history request is waited for. Then each of the five listed requests
            // must be in the log.
            SpinWait.SpinUntil(() => Requests(phone).Contains("POST /api/callhistory"), 20000);
            foreach (var request in new[] { "POST /api/profile", "POST /api/rates", "GET /api/addressbook", "GET /api/balance", "POST /api/callhistory" })
            {
                Assert.Contains(request, Requests(phone));
            }
        }

        [Fact]
        public void KnownNumberFetchesItsProfileAndLogOutClearsTheSession()
        {
            using var phone = new Phone();
            // Known runs before Launch, so the server already holds this number and profile. The
            // app then fetches the profile and must not create one.
            Known(phone, "447700900123");
            phone.Launch().SignIn("7700900123", 2, "44");
            Assert.Contains("GET /api/profile", Requests(phone));
            Assert.DoesNotContain("POST /api/profile", Requests(phone));
            // Sign-in fills the phone-types and call-rate tables. Log-out must empty both, as
            // checked further down.
            Assert.True(Rows(phone, "phonetypes.db3", "PhoneTypesDBModel") > 0);
            Assert.True(Rows(phone, "callhistory.db3", "CallRateModel") > 0);

            Assert.Equal("ok", phone.Do("menu"));
            // Menu row 4 leads to the page with the Log out button.
            Assert.Equal("ok", phone.Do("row ListViewMenu 4"));
            phone.WaitFor("Log out");
            Assert.Equal("ok", phone.Do("click Log out"));
            phone.WaitFor("NumberEnterPage");
            Assert.Contains("GET /api/logout", Requests(phone));
            // After log-out each session preference must read back as an empty string.
            foreach (var key in new[] { "accessToken", "refreshToken", "myProfile", "myNumber" })
            {
                Assert.Equal("", phone.Preference(key));
            }
            Assert.Equal(0, Rows(phone, "phonetypes.db3", "PhoneTypesDBModel"));
            Assert.Equal(0, Rows(phone, "callhistory.db3", "CallRateModel"));
            phone.WaitFor("Choose country");
        }

        [Fact]
        public void PushSignInWaitsForThePushThenGoesOn()
        {
            using var phone = new Phone().Launch();
            phone.AtNumberEntry();
            Assert.Equal("ok", phone.Do("row ChooseCountryList 2"));
            Assert.Equal("ok", phone.Do("type NumberField 7700900111"));
            Assert.Equal("ok", phone.Do("click Next"));
            // This number goes through push confirmation. The app shows a loading message and
            // stays on number entry, and the server issues no code before the push.
            Saw(phone, "loading: We are confirming your number with a push message. Please wait.");
            Thread.Sleep(2000);
            Assert.Contains("Enter your phone number", phone.Show());
            Assert.Null(phone.State.LastCode("447700900111"));

            // The push tag is "confirm-" followed by the full number. After it arrives the app
            // calls the push auth path and moves to the code page.
            Assert.Equal("ok", phone.Do("push tag=confirm-447700900111 title=ObvaFen"));
            phone.WaitFor("VerifyNumberPage");
            Assert.Contains("GET /api/auth/push/447700900111", Requests(phone));
            Assert.Equal("ok", phone.Do("type CodeField " + phone.State.LastCode("447700900111")));
            Assert.Equal("ok", phone.Do("click Submit"));
            phone.WaitFor("PhoneBookPage", 30);
            Assert.Contains("Pat", phone.Preference("myProfile"));
        }

        [Fact]
        public void BlockedAccountWaitsOnNeedConfirmUntilTheServerUnblocksIt()
        {
            using var phone = new Phone().Launch();
            phone.AtNumberEntry();
            Assert.Equal("ok", phone.Do("row ChooseCountryList 3"));
            Assert.Equal("ok", phone.Do("type NumberField 15112345678"));
            Assert.Equal("ok", phone.Do("click Next"));
            phone.WaitFor("VerifyNumberPage");
            Assert.Equal("ok", phone.Do("type CodeField " + phone.State.LastCode("4915112345678")));
            Assert.Equal("ok", phone.Do("click Submit"));
            // The server answers this valid code with a blocked account, so the app stops on
            // NeedConfirmPage. Two seconds later it must have fetched the profile exactly once.
            phone.WaitFor("NeedConfirmPage", 30);
            Thread.Sleep(2000);
            Assert.Single(Requests(phone), r => r == "GET /api/profile");

            Assert.Equal("ok", phone.Do("click Contact Support"));
            Saw(phone, "opened: https://support.obvafen.test/ticket?ticket=");

            // Checking while still blocked sends one refresh and shows the blocked alert. The
            // sleep gives any repeat refresh time to show up.
            Assert.Equal("ok", phone.Do("click Check verification status"));
            Saw(phone, "alert: Oops. Something went wrong. | The account +4915112345678 is blocked.");
            Thread.Sleep(2000);
            Assert.Single(Requests(phone), r => r == "POST /api/auth/refresh/4915112345678");
            Assert.Equal("ok", phone.Do("alert ok"));

            // The old token is kept so the test can show that the refresh after Unblock replaced
            // it.
            var token = phone.Preference("accessToken");
            phone.State.Unblock("4915112345678");
            Assert.Equal("ok", phone.Do("click Check verification status"));
            phone.WaitFor("PhoneBookPage", 30);
            Assert.Contains("POST /api/auth/refresh/4915112345678", Requests(phone));
            Assert.NotEqual(token, phone.Preference("accessToken"));
            Assert.Contains("\"firstname\":\"Bea\"", phone.Preference("myProfile"));
        }

        [Fact]
        public void RestartOpensThePhoneBookAndAnOfflineStartAsksForPermissions()
        {
            using var phone = new Phone().Launch().SignIn();
            // Quit ends the app but keeps the phone's data and the server log. The count taken
            // here separates the restart's requests from earlier ones.
            phone.Quit();
            int before = phone.State.RequestLog().Length;

            phone.Launch();
            phone.WaitFor("PhoneBookPage", 30);
            Assert.DoesNotContain("screen: NumberEnterPage", phone.Printed());
            SpinWait.SpinUntil(() => phone.State.RequestLog().Skip(before).Any(r => r.Path == "/api/balance"), 20000);
            // Each path is cut to its first two segments. For example, "/api/profile/x" splits
            // into "", "api", "profile", "x" and is rejoined as "/api/profile".
            var restart = phone.State.RequestLog().Skip(before).Select(r => r.Method + " " + r.Path.Split('/').Take(3).Aggregate((a, b) => a + "/" + b)).ToArray();
            Assert.Contains("GET /api/profile", restart);
            Assert.Contains("POST /api/rates", restart);
            Assert.Contains("GET /api/addressbook", restart);
            Assert.Contains("GET /api/balance", restart);
            // A restart with network shows no Storage prompt. The offline start below must show
            // both Storage and Photos prompts.
            Assert.DoesNotContain("permission: Storage", phone.Printed());
            phone.Quit();

            phone.Launch();
            Assert.Equal("ok", phone.Do("offline"));
            phone.WaitFor("PhoneBookPage", 30);
            Saw(phone, "permission: Storage");
            Saw(phone, "permission: Photos");
        }

        [Fact]
        public void ANumberBlockedBeforeItsCodeStaysOnNeedConfirmAfterARestart()
        {
            using var phone = new Phone().Launch();
            phone.AtNumberEntry();
            Assert.Equal("ok", phone.Do("row ChooseCountryList 4"));
            Assert.Equal("ok", phone.Do("type NumberField 612345678"));
            Assert.Equal("ok", phone.Do("click Next"));
            phone.WaitFor("VerifyNumberPage");
            // The account is blocked between sending the code and submitting it, so even the
            // correct code ends in the blocked alert.
            phone.State.Block("33612345678");
            Assert.Equal("ok", phone.Do("type CodeField " + phone.State.LastCode("33612345678")));
            Assert.Equal("ok", phone.Do("click Submit"));
            Saw(phone, "alert: Oops. Something went wrong. | The account +33612345678 is blocked.");
            phone.WaitFor("NeedConfirmPage", 30);
            Thread.Sleep(2000);
            // The app creates the profile once and stores it with blocked set to true. The last
            // loading line must be absent or "-", so no loading message is left up.
            Assert.Single(Requests(phone), r => r == "POST /api/profile");
            Assert.Contains("\"blocked\":true", phone.Preference("myProfile"));
            var loading = phone.Printed().Split('\n').LastOrDefault(line => line.StartsWith("loading: "));
            Assert.True(loading == null || loading == "loading: -", loading);
            phone.Quit();

            phone.Launch();
            phone.WaitFor("NeedConfirmPage", 30);
            // After a restart the app sends exactly one refresh for the blocked number. The sleep
            // catches any repeat.
            SpinWait.SpinUntil(() => Requests(phone).Contains("POST /api/auth/refresh/33612345678"), 20000);
            Thread.Sleep(2000);
            Assert.Single(Requests(phone), r => r == "POST /api/auth/refresh/33612345678");
        }

        [Fact]
        public void A401WipesTheSessionAndTheNextLaunchAsksForTheNumber()
        {
            using var phone = new Phone().Launch().SignIn();
            // CloseSession ends the server session behind the stored access token, so the app's
            // next call with it is refused.
            lock (phone.State.Sync)
            {
                phone.State.CloseSession(phone.Preference("accessToken"));
            }
            // Sleep then resume makes the app call the server again. The refusal must clear the
            // token and the profile.
            Assert.Equal("ok", phone.Do("sleep"));
            Assert.Equal("ok", phone.Do("resume"));
            Assert.True(SpinWait.SpinUntil(() => phone.Preference("accessToken") == "" && phone.Preference("myProfile") == "", 20000), phone.Printed());
            phone.Quit();

            phone.Launch();
            phone.WaitFor("NumberEnterPage");
            phone.WaitFor("Choose country");
        }

        [Fact]
        public void ResumeRefreshesOnceTheBookHasBeenOpened()
        {
            using var phone = new Phone().Launch().SignIn();
            // The pause lets sign-in traffic settle, so the count taken afterwards isolates the
            // resume. Waiting for four new requests matches the four paths checked.
            Thread.Sleep(2000);
            int before = phone.State.RequestLog().Length;
            Assert.Equal("ok", phone.Do("sleep"));
            Assert.Equal("ok", phone.Do("resume"));
            SpinWait.SpinUntil(() => phone.State.RequestLog().Skip(before).Count() >= 4, 20000);
            var resumed = phone.State.RequestLog().Skip(before).Select(r => r.Method + " " + r.Path.Split('/').Take(3).Aggregate((a, b) => a + "/" + b)).ToArray();
            Assert.Contains("GET /api/profile", resumed);
            Assert.Contains("POST /api/rates", resumed);
            Assert.Contains("GET /api/balance", resumed);
            Assert.Contains("GET /api/addressbook", resumed);
        }
    }
}
