/*
 * Drives the app through a scripted phone and its in-process server to check the dial pad and
 * calls through the forwarding number. Each test launches the phone, signs in and sends text
 * commands with Do, which answers "ok" or a value. It then reads the screen with Show, the printed
 * log with Printed, and the server's request log and user records through State. Steps that finish
 * later are polled: WaitFor waits for text on screen, Printed counts log lines, and
 * WaitUntilPadGone waits for the pad to close. The server is reached over HTTP, so going offline,
 * stopping the server or holding State.Sync each change what the app gets back.
 */
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ObvaFen.Server;
using Xunit;

namespace ObvaFen.Tests
{
    /// <summary>
    /// The dial pad and calls through the forwarding number, signed in as +1 202-555-0123 (a new
    /// user: balance $5.00, US access numbers +12025550143 and +13125550187).
    /// </summary>
    public class DialPadTests
    {
        /// <summary>
        /// The signed-in user's digits as the server keys them, used with FindUser; Substring(1)
        /// drops the leading country digit 1 where the dial string needs the bare national number.
        /// </summary>
        const string Me = "12025550123";

        [Fact]
        public void TypingNormalisesTheNumberFindsTheCountryAndShowsTheMinutesLeft()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));

            // Two taps of 4 make "+44", so the pad adds the plus itself and at two digits already
            // knows the country.
            Assert.Equal("ok", phone.Do("click 4"));
            Assert.Equal("ok", phone.Do("click 4"));
            // "+44" asks for the code's rate; the first is mobile, $0.05: 5.00 / 0.05.
            phone.WaitFor("100 min available.");
            Assert.Contains("United Kingdom", phone.Show());
            // After "+44" the digits 2, 0 and 7 make "+44207", whose rate is the landline one:
            // 5.00 / 0.02 = 250 minutes.
            foreach (var key in "207")
            {
                Assert.Equal("ok", phone.Do($"click {key}"));
            }
            // A London landline, $0.02.
            phone.WaitFor("250 min available.");
            // Delete drops the last digit and leaves "+4420"; the first word of each screen line
            // is checked so the number field's own text is matched exactly.
            Assert.Equal("ok", phone.Do("click Delete"));
            Assert.Contains("+4420", phone.Show().Split('\n').Select(line => line.Split(' ')[0]));
            Assert.Equal("ok", phone.Do("click 7"));
            // "+44207" again comes from the cached rate, without asking the server.
            phone.WaitFor("250 min available.");
            // Exactly one request for this prefix proves that typing 7 again after Delete did not
            // ask the server a second time.
            Assert.Single(phone.State.RequestLog(), r => r.Path == "/api/rates/44207");

            // Typed or pasted with spaces, dashes and the US exit code.
            Assert.Equal("ok", phone.Do("type NumberField 011 44-7700 900123"));
            // The exit code is kept in the field, but the rate request carries only the digits
            // after it, so 447700900123 is a UK mobile at $0.05, which is 100 minutes.
            phone.WaitFor("100 min available.");
            var screen = phone.Show();
            Assert.Contains("+011447700900123", screen.Split('\n').Select(line => line.Split(' ')[0]));
            Assert.Contains("United Kingdom", screen);
            Assert.Contains(phone.State.RequestLog(), r => r.Path == "/api/rates/447700900123");

            // Pasted without its "+", the number still finds its country.
            Assert.Equal("ok", phone.Do("type NumberField 4930123456"));
            phone.WaitFor("Germany");
        }

        /// <summary>
        /// A call first asks the server for a forwarding number, which the server stores as the
        /// last History entry with TargetNumber and LocalNumber, and the popup explains it. Once
        /// the popup is switched off, Call goes straight to the system's confirmation alert for
        /// LocalNumber.
        /// </summary>
        [Fact]
        public void CallExplainsTheForwardingNumberAndDialsItOnceConfirmed()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("type NumberField +442071838750"));
            phone.WaitFor("250 min available.");

            Assert.Equal("ok", phone.Do("click Call"));
            phone.WaitFor("How it works");
            var popup = phone.Show();
            Assert.Contains("+44 20 7183 8750", popup);
            Assert.Contains("Tap Call and we will connect you to +44 20 7183 8750.", popup);
            // The server stores the call before the user confirms it, so its LocalNumber is known
            // here and the later alert and tel: lines are built from it.
            var call = phone.State.FindUser(Me).History.Last();
            Assert.Equal("+442071838750", call.TargetNumber);
            Assert.Equal("ok", phone.Do("click Cancel"));
            Assert.DoesNotContain("How it works", phone.Show());
            // Cancel on the popup also closes the pad, so it has to be opened again before the
            // next call.
            WaitUntilPadGone(phone);

            // Again, this time not to be explained again; Android asks before dialling.
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("click Call"));
            phone.WaitFor("How it works");
            // Ticking the check box before Call stops the popup from coming back for later calls.
            Assert.Equal("ok", phone.Do("click ShowAgainCheck"));
            Assert.Equal("ok", phone.Do("click Call"));
            // The alert shows the forwarding number and is printed as "alert: title | message |
            // buttons" with an empty title.
            Printed(phone, $"alert:  | {call.LocalNumber} | Call / Cancel");
            Assert.Equal("ok", phone.Do("alert cancel"));
            // The stored preference reads "True" after the tick, and the next call skips the
            // popup.
            Assert.Equal("True", phone.Preference("isNeedShowHowIt"));
            WaitUntilPadGone(phone);

            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("click Call"));
            // Printed counts every alert line since launch, so this second call needs a total of
            // 2.
            Printed(phone, $"alert:  | {call.LocalNumber} | Call / Cancel", 2);
            Assert.DoesNotContain("How it works", phone.Show());
            Assert.Equal("ok", phone.Do("alert ok"));
            // The dial link is the URL-encoded forwarding number followed by a bare "#".
            Printed(phone, "opened: tel:" + WebUtility.UrlEncode(call.LocalNumber) + "#");
            // Neither Cancel dialled.
            Assert.Single(phone.Printed().Split('\n'), line => line.StartsWith("opened: "));

            // The call is in the recent calls, and calling it again takes the same way.
            Assert.Equal("ok", phone.Do("click RecentCalls"));
            phone.WaitFor("Unsaved Contact");
            Assert.Contains("+44 20 7183 8750", phone.Show());
            int asked = phone.State.RequestLog().Count(r => r.Path == "/api/evlavia");
            // Calling from the recent list asks /api/evlavia once more and gets a new History
            // entry for the same target, so each call gets its own forwarding number.
            Assert.Equal("ok", phone.Do("rowclick RecentList 0 call_bttn.svg"));
            Printed(phone, $"alert:  | {call.LocalNumber} | Call / Cancel", 3);
            Assert.Equal(asked + 1, phone.State.RequestLog().Count(r => r.Path == "/api/evlavia"));
            Assert.Equal("+442071838750", phone.State.FindUser(Me).History.Last().TargetNumber);
            Assert.Equal("ok", phone.Do("alert ok"));
            Printed(phone, "opened: tel:" + WebUtility.UrlEncode(call.LocalNumber) + "#", 2);
        }

        /// <summary>
        /// When the server can't be reached, either because the phone is offline or the server is
        /// stopped, the app builds the dial string itself from a local access number and opens tel:
        /// with it. Once a server listens on the same address again, requests go out as before.
        /// </summary>
        [Fact]
        public async Task OfflineOrWithoutTheServerTheCallDialsTheAccessNumberWithDestinationOwnNumberAndPin()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            // The offline dial string is the first US access number, two commas, the destination
            // digits without "+", "*", the user's number without its leading 1, the PIN, and "#".
            var dial = "+12025550143,,442071838750*" + Me.Substring(1) + phone.State.FindUser(Me).Profile.pin + "#";
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("type NumberField +442071838750"));
            phone.WaitFor("250 min available.");
            // A call the server answers, not made; the next ones go straight to the confirmation.
            Assert.Equal("ok", phone.Do("click Call"));
            phone.WaitFor("How it works");
            Assert.Equal("ok", phone.Do("click ShowAgainCheck"));
            Assert.Equal("ok", phone.Do("click Cancel"));
            WaitUntilPadGone(phone);
            int asked = phone.State.RequestLog().Count(r => r.Path == "/api/evlavia");

            Assert.Equal("ok", phone.Do("offline"));
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("click Call"));
            Printed(phone, $"alert:  | {dial} | Call / Cancel");
            Assert.Equal("ok", phone.Do("alert ok"));
            Printed(phone, "opened: tel:" + WebUtility.UrlEncode(dial) + "#");
            // An unchanged request count shows that the offline call never asked for a forwarding
            // number.
            Assert.Equal(asked, phone.State.RequestLog().Count(r => r.Path == "/api/evlavia"));
            WaitUntilPadGone(phone);

            Assert.Equal("ok", phone.Do("online"));
            // The address is saved before stopping, so a new host can be started on it later.
            var url = phone.Server.BaseUrl();
            await phone.Server.StopAsync();
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("click Call"));
            Printed(phone, $"alert:  | {dial} | Call / Cancel", 2);
            Assert.Equal("ok", phone.Do("alert ok"));
            Printed(phone, "opened: tel:" + WebUtility.UrlEncode(dial) + "#", 2);
            // Asked once, and the wait for the forwarding number ends.
            Assert.Equal(2, phone.Printed().Split('\n').Count(line => line.StartsWith("alert:  | ")));
            // The last "loading:" line shows the loading indicator was reset after the failed
            // request instead of being left running.
            Assert.Equal("loading: -", phone.Printed().Split('\n').Last(line => line.StartsWith("loading: ")));

            // Once a server answers there again, the next request goes out.
            WaitUntilPadGone(phone);
            var back = ServerHost.Start(url, output: line => { });
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("type NumberField +49309876543"));
            // The rate request for the newly typed number must reach the restarted host, so a
            // failed request does not leave the app's queue stuck.
            bool Asked() => back.StateOf().RequestLog().Any(r => r.Path == "/api/rates/49309876543");
            for (int i = 0; i < 100 && !Asked(); i++)
            {
                Thread.Sleep(100);
            }
            // The host is stopped before the assertion, so it does not keep running if the
            // assertion fails.
            await back.StopAsync();
            Assert.True(Asked());
        }

        [Fact]
        public void OfflineWithoutAnAccessNumberTheCallButtonStillWorksOnceOnline()
        {
            // The access numbers are cleared before Launch, under State.Sync, so the app never
            // receives any.
            using var phone = new Phone();
            lock (phone.State.Sync)
            {
                phone.State.Data.Countries.ForEach(country => country.AccessNumbers.Clear());
            }
            phone.Launch().SignIn();
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("type NumberField +442071838750"));
            Assert.Equal("ok", phone.Do("offline"));
            // With no access number, an offline Call has nothing to dial, and the test only needs
            // the button to keep working afterwards.
            Assert.Equal("ok", phone.Do("click Call"));
            Assert.Equal("ok", phone.Do("online"));
            Assert.Equal("ok", phone.Do("click Call"));
            // Up to about 10 s (100 × 100 ms) is allowed for the online Call to reach
            // /api/evlavia.
            for (int i = 0; i < 100 && !phone.State.RequestLog().Any(r => r.Path == "/api/evlavia"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(phone.State.RequestLog(), r => r.Path == "/api/evlavia");
        }

        [Fact]
        public void ARequestThatFailedOfflineIsSentAgainOnceThePhoneIsOnlineAndTheQueueGoesOn()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            Assert.Equal("ok", phone.Do("offline"));
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("type NumberField +33 6 11 22 33 44"));
            // The rate's request, or one of the sign-in's still queued ahead of it, fails.
            Printed(phone, "Connection refused (127.0.0.1:9)");
            Assert.Equal("ok", phone.Do("swipe Keyboard down"));
            WaitUntilPadGone(phone);

            Assert.Equal("ok", phone.Do("online"));
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("type NumberField +49 30 9876543"));
            // A Berlin landline, $0.02, asked after the French number's rate.
            phone.WaitFor("250 min available.");
            Assert.Equal("ok", phone.Do("click Call"));
            phone.WaitFor("How it works");
            // Only one request ever went out for the French number's digits, so the one that
            // failed offline was sent once more and not repeated.
            Assert.Single(phone.State.RequestLog(), r => r.Path == "/api/rates/33611223344");
        }

        [Fact]
        public void AContactsNumberInThePhoneBookCallsTheSameWay()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            // A contact added to the book elsewhere; the next start fetches it.
            lock (phone.State.Sync)
            {
                // The contact is written straight into the server's phone book, dated after the
                // server's current time, and the app only picks it up on its next start.
                phone.State.FindUser(Me).Book.Add(new BookContact
                {
                    ID = phone.State.NextContactId(), firstname = "Alice", lastname = "Moss", lastmodified = ServerState.Now() + 60,
                    contact = { new BookPhone { ID = phone.State.NextPhoneId(), countrycode = "GB", contact = "447700900123", type = 0, isfavourite = true } }
                });
            }
            phone.Quit();
            // This waits up to 30 for the relaunch to show the fetched contact.
            phone.Launch().WaitFor("Alice Moss", 30);

            Assert.Equal("ok", phone.Do("rowclick ContentLISTView 0 call_bttn.svg"));
            phone.WaitFor("How it works");
            var popup = phone.Show();
            // Only the lines from "How it works" onward are searched, so the contact's name must
            // appear in the popup and not just in the list behind it.
            Assert.Contains("Alice Moss", popup.Split('\n').Skip(popup.Split('\n').ToList().IndexOf("How it works")));
            Assert.Contains("Tap Call and we will connect you to +44 7700 900123.", popup);
            var call = phone.State.FindUser(Me).History.Last();
            Assert.Equal("+447700900123", call.TargetNumber);
            Assert.Equal("ok", phone.Do("click Call"));
            Printed(phone, $"alert:  | {call.LocalNumber} | Call / Cancel");
            Assert.Equal("ok", phone.Do("alert ok"));
            Printed(phone, "opened: tel:" + WebUtility.UrlEncode(call.LocalNumber) + "#");
        }

        [Fact]
        public void EveryPageWithThePadSwipesItAwayOpensItAgainAndCallsThroughTheForwardingNumber()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            // Free Calling asks for the contacts.
            Assert.Equal("ok", phone.Do("grant"));
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("ok", phone.Do("swipe Keyboard down"));
            WaitUntilPadGone(phone);

            int calls = 0;
            // Each pair is the menu row tapped and the page name that must appear after it.
            foreach (var (row, page) in new[] { (0, "ProfilePage"), (2, "RatesPage"), (3, "SmsPage"), (4, "SettingsView"), (5, "TermsPage") })
            {
                Assert.Equal("ok", phone.Do("menu"));
                Assert.Equal("ok", phone.Do($"row ListViewMenu {row}"));
                phone.WaitFor(page);
                Assert.Equal("ok", phone.Do("click KeyboardOpen"));
                Assert.Equal("ok", phone.Do("swipe Keyboard down"));
                WaitUntilPadGone(phone);

                Assert.Equal("ok", phone.Do("click KeyboardOpen"));
                Assert.Equal("ok", phone.Do("type NumberField +442071838750"));
                Assert.Equal("ok", phone.Do("click Call"));
                phone.WaitFor("How it works");
                // The popup replaces the pad, so the pad's closing is waited out before the
                // popup's Call is tapped.
                WaitUntilPadGone(phone);
                Assert.Equal("ok", phone.Do("click Call"));
                var local = phone.State.FindUser(Me).History.Last().LocalNumber;
                // The counter is the total number of alerts since launch, which goes up by one for
                // each page.
                Printed(phone, $"alert:  | {local} | Call / Cancel", ++calls);
                Assert.Equal("ok", phone.Do("alert ok"));
                Printed(phone, "dialled: " + local, calls);
            }
        }

        /// <summary>
        /// The pad is sized from the page. Portrait 360 x 640 turns into 640 x 360.
        /// </summary>
        [Fact]
        public void ThePadTakesThePageHeightAndFollowsItWhenThePhoneTurns()
        {
            using var phone = new Phone().Launch();
            phone.SignIn();
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Equal("360 x 640", phone.Do("size Keyboard"));

            // At the new size the pad closes, sliding away for 550 ms; opened again, it takes the
            // new height.
            Assert.Equal("ok", phone.Do("turn"));
            WaitUntilPadGone(phone);
            // Waiting 600 ms covers the 550 ms slide, so the new pad is not built while the old
            // one is still sliding away.
            Thread.Sleep(600);
            Assert.Equal("ok", phone.Do("click KeyboardOpen"));
            Assert.Contains("min available.", phone.Show());
            Assert.Equal("640 x 360", phone.Do("size Keyboard"));
        }

        /// <summary>
        /// Waits until the phone has printed the line so many times, before or after a command's
        /// answer.
        /// </summary>
        static void Printed(Phone phone, string line, int times = 1)
        {
            // Lines are compared whole, so a line that only contains the text does not count.
            int Count() => phone.Printed().Split('\n').Count(printed => printed == line);
            // Polls for up to about 10 s. `times` is the total since launch, not a count of new
            // lines.
            for (int i = 0; i < 100 && Count() < times; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Count() >= times, $"never printed \"{line}\" {times} time(s):\n" + phone.Printed());
        }

        /// <summary>
        /// The pad slides away for 550 ms before it is gone.
        /// </summary>
        static void WaitUntilPadGone(Phone phone)
        {
            // "min available." only appears on the pad, so its absence shows the pad has gone.
            // Polling stops after about 5 s.
            for (int i = 0; i < 50 && phone.Show().Contains("min available."); i++)
            {
                Thread.Sleep(100);
            }
            Assert.DoesNotContain("min available.", phone.Show());
        }
    }
}
