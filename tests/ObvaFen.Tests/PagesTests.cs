/*
 * Checks the Rates, Profile and Free Calling pages by opening them from the side menu after
 * signing in. The helpers poll because results arrive later: Served waits for the server's request
 * log, and PrintedLine waits for the phone's output. The server's user record (FindUser) holds the
 * expected PIN, profile, avatars, referrals and sent emails, so each check can compare the screen
 * with it. Some tests quit and relaunch, or hold State.Sync, to control when the server's changes
 * reach the app.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ObvaFen.Server;
using Xunit;

namespace ObvaFen.Tests
{
    /// <summary>
    /// The side menu's Rates, Profile and Free Calling pages, reached after a sign-in as a user does.
    /// </summary>
    public class PagesTests
    {
        /// <summary>
        /// The same user in two forms: Number is what sign-in takes, and Digits, with the country
        /// digit, is how the server keys the user.
        /// </summary>
        const string Number = "2025550123", Digits = "12025550123";

        /// <summary>Opens the side menu and taps its item (0 Profile, 2 Rates, 3 Free Calling).</summary>
        static void Open(Phone phone, int item, string page)
        {
            Assert.Equal("ok", phone.Do("menu"));
            phone.WaitFor("MenuPage");
            Assert.Equal("ok", phone.Do($"row ListViewMenu {item}"));
            phone.WaitFor(page);
        }

        /// <summary>Waits until the server has answered a request (method and path) count times.</summary>
        static void Served(Phone phone, string request, int count = 1)
        {
            // Polls for up to about 30 s (300 × 100 ms); the count includes requests made since
            // the server started, sign-in ones too.
            for (int i = 0; i < 300 && Count(phone, request) < count; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Count(phone, request) >= count, request + " was not answered");
        }

        /// <summary>The first line this launch printed that starts with prefix, once it is there.</summary>
        static string PrintedLine(Phone phone, string prefix)
        {
            // Polls for up to about 20 s and returns the first matching line, so earlier lines
            // with the same prefix win.
            for (int i = 0; i < 200; i++)
            {
                var line = phone.Printed().Split('\n').FirstOrDefault(l => l.StartsWith(prefix));
                if (line != null)
                {
                    return line;
                }
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("the phone never printed " + prefix + ":\n" + phone.Printed());
        }

        /// <summary>
        /// Requests are matched as "METHOD path" exactly, so a path with a query or suffix does not
        /// count.
        /// </summary>
        static int Count(Phone phone, string request) => phone.State.RequestLog().Count(r => r.Method + " " + r.Path == request);

        static string[] Lines(Phone phone) => phone.Show().Split('\n');

        /// <summary>The tick shown just before the row whose text starts with name.</summary>
        static string TickOf(string[] lines, string name) => lines[Array.FindIndex(lines, line => line.StartsWith(name)) - 1];

        [Fact]
        public void RatesListsTheCountriesSortedOpensOneAtATimeAndSearches()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            // The last of the sign-in requests: the balance, which reloads an open rates list, is in by then.
            Served(phone, "POST /api/callhistory");
            Open(phone, 2, "RatesPage");
            phone.WaitFor("United States");

            var shown = phone.Show();
            var names = new[] { "Canada", "France", "Germany", "Israel", "Ukraine", "United Kingdom", "United States" };
            var lines = shown.Split('\n');
            // Countries are listed in alphabetical order, and only names that are whole lines are
            // kept.
            Assert.Equal(names, lines.Where(names.Contains).ToArray());
            // Each country's flag is the image line just above its name, loaded from the app's
            // Documents folder.
            Assert.Equal("[image " + Path.Combine(phone.Data, "Documents", "FR.png") + "]", lines[Array.IndexOf(lines, "France") - 1]);
            Assert.DoesNotContain("$0.07", shown);

            // Row 1 in the sorted list is France; tapping it expands its Mobile and Landline rates
            // under the name.
            Assert.Equal("ok", phone.Do("row RatesScroll 1"));
            lines = Lines(phone);
            Assert.Equal(new[] { "France", "Mobile", "$0.07", "Landline", "$0.02" }, lines.SkipWhile(l => l != "France").Take(5).ToArray());

            // Row 5 is United Kingdom; opening it closes France, so only one country is expanded
            // at a time.
            Assert.Equal("ok", phone.Do("row RatesScroll 5"));
            shown = phone.Show();
            Assert.DoesNotContain("$0.07", shown);
            Assert.Contains("United Kingdom\nMobile\n$0.05\nLandline\n$0.02", shown);

            Assert.Equal("ok", phone.Do("row RatesScroll 5"));
            Assert.DoesNotContain("Mobile", phone.Show());

            // The search matches anywhere in the name: "an" is in Canada, France and Germany only,
            // "ang" is in none, and "a" is in every name except United Kingdom.
            Assert.Equal("ok", phone.Do("type Search an"));
            Assert.Equal(new[] { "Canada", "France", "Germany" }, Lines(phone).Where(names.Contains).ToArray());
            Assert.Equal("ok", phone.Do("type Search ang"));
            Assert.Empty(Lines(phone).Where(names.Contains));
            Assert.Equal("ok", phone.Do("type Search a"));
            Assert.Equal(new[] { "Canada", "France", "Germany", "Israel", "Ukraine", "United States" }, Lines(phone).Where(names.Contains).ToArray());
        }

        [Fact]
        public void RatesArrivingAfterTheRatesPageWasBuiltReachItsList()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            phone.Quit();
            // The GB mobile rate is changed on the server while the app is closed, so only the
            // relaunch can learn of it.
            Assert.True(phone.State.SetRate("GB", "Mobile", 0.08m));
            int rates = Count(phone, "POST /api/rates");

            // The restarted app shows its stored rates while the server holds its answers.
            lock (phone.State.Sync)
            {
                phone.Launch();
                phone.WaitFor("PhoneBookPage");
                Open(phone, 2, "RatesPage");
                phone.WaitFor("United States");
                Assert.Equal("ok", phone.Do("row RatesScroll 5"));
                Assert.Contains("United Kingdom\nMobile\n$0.05", phone.Show());
            }

            // The list reloads as the rates (and then the balance) come in, closing the country:
            // the user opens it again.
            Served(phone, "POST /api/rates", rates + 1);
            for (int i = 0; i < 50 && !phone.Show().Contains("United Kingdom\nMobile\n$0.08"); i++)
            {
                if (!phone.Show().Contains("United Kingdom\nMobile"))
                {
                    Assert.Equal("ok", phone.Do("row RatesScroll 5"));
                }
                Thread.Sleep(200);
            }
            Assert.Contains("United Kingdom\nMobile\n$0.08", phone.Show());
        }

        [Fact]
        public void ProfileShowsTheUserAndSavesOrCancelsEdits()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            Open(phone, 0, "ProfilePage");

            var user = phone.State.FindUser(Digits);
            var lines = Lines(phone);
            // The PIN shown must be the one the server holds for the user.
            Assert.Contains("PIN: " + user.Profile.pin, lines);
            Assert.Contains("+1 202-555-0123", lines);
            Assert.Contains("[image " + Path.Combine(phone.Data, "Documents", "US.png") + "]", lines);
            Assert.Contains("Your email is not verified.", lines);
            Assert.Contains("$5.00", lines);

            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("type EditFirstName Ann"));
            Assert.Equal("ok", phone.Do("type EditLastName Lee"));
            Assert.Equal("ok", phone.Do("type EditEmail ann@example.com"));
            Assert.Equal("ok", phone.Do("click Save"));
            phone.WaitFor("Ann Lee");
            // This is the second POST /api/profile overall, the one Save sends.
            Served(phone, "POST /api/profile", 2);
            Assert.Equal(("Ann", "Lee", "ann@example.com"), (user.Profile.firstname, user.Profile.lastname, user.Profile.email));
            Assert.Contains("ann@example.com", Lines(phone));

            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("type EditFirstName Bob"));
            Assert.Equal("ok", phone.Do("type EditEmail bob@example.com"));
            // Cancel throws away the edits and the page keeps the saved values.
            Assert.Equal("ok", phone.Do("click Cancel"));
            lines = Lines(phone);
            Assert.Contains("Ann Lee", lines);
            Assert.Contains("ann@example.com", lines);

            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("type EditLastName Stone"));
            // Leaving with back also drops the unsaved last name.
            Assert.Equal("ok", phone.Do("back"));
            Assert.Contains("Ann Lee", Lines(phone));

            Assert.Equal("ok", phone.Do("menu"));
            phone.WaitFor("MenuPage");
            var menu = Lines(phone);
            Assert.Equal(new[] { "Ann", "Lee", "ann@example.com" }, menu.SkipWhile(l => l != "Ann").Take(3).ToArray());
            // Cancel and back sent nothing, so the server has seen only the two profile posts.
            Assert.Equal(2, Count(phone, "POST /api/profile"));
        }

        [Fact]
        public void ResendEmailAsksTheServerOnceAndShowsItsAnswer()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            Open(phone, 0, "ProfilePage");
            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("type EditEmail ann@example.com"));
            Assert.Equal("ok", phone.Do("click Save"));
            Served(phone, "POST /api/profile", 2);

            Assert.Equal("ok", phone.Do("click Resend verification email"));
            // The confirmation alert names the saved address.
            Assert.Equal("alert:  | We have sent a confirmation link to ann@example.com. |  / Ok", PrintedLine(phone, "alert:  |"));
            Assert.Equal("ok", phone.Do("alert ok"));
            Assert.Equal("ok", phone.Do("click Resend verification email"));
            // The pause gives the second tap time to send a request, so the single GET and single
            // sent email show that it did not send one.
            Thread.Sleep(1000);
            Assert.Equal(1, Count(phone, "GET /api/profile/email"));
            Assert.Equal(new[] { "ann@example.com" }, phone.State.FindUser(Digits).EmailsSent);
        }

        [Fact]
        public void AConfirmedEmailShowsAsVerifiedAfterTheNextStart()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            phone.Quit();
            // The email is confirmed on the server while the app is closed, so only the next start
            // can show it.
            Assert.True(phone.State.ConfirmEmail(Digits));

            phone.Launch();
            phone.WaitFor("PhoneBookPage");
            // This is the second rates request overall, sent by the relaunch; by then its profile
            // data has come in.
            Served(phone, "POST /api/rates", 2);
            Open(phone, 0, "ProfilePage");
            var lines = Lines(phone);
            Assert.Contains("PIN: " + phone.State.FindUser(Digits).Profile.pin, lines);
            Assert.DoesNotContain("Your email is not verified.", lines);
        }

        [Fact]
        public void APickedPhotoIsShownSavedWithTheProfileOrCancelled()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            Open(phone, 0, "ProfilePage");
            var documents = Path.Combine(phone.Data, "Documents");
            var photo = Path.Combine(phone.Data, "picked.png");
            // The picture file is written to the app's data folder and handed to the page with the
            // "photo" command.
            File.WriteAllBytes(photo, Png.Blank(40, 30, 200, 30, 30));

            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("photo " + photo));
            Assert.Equal("ok", phone.Do("click MyPhoto"));
            Assert.Contains("[image " + Path.Combine(documents, "temporarymy.png") + "]", Lines(phone));
            var resized = File.ReadAllBytes(Path.Combine(documents, "temporarymy.png"));
            // The first two bytes FF D8 are the JPEG start marker, so the picked picture was
            // re-encoded before it was shown.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, resized.Take(2));
            Assert.Equal("ok", phone.Do("click Cancel"));
            // Cancel brings back the default picture.
            Assert.Contains("[image " + Path.Combine(documents, "standart.png") + "]", Lines(phone));

            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("photo " + photo));
            Assert.Equal("ok", phone.Do("click MyPhoto"));
            Assert.Equal("ok", phone.Do("click Save"));
            Served(phone, "POST /api/avatars");
            // The server stores the saved picture as Base64 of the bytes in my.png.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(documents, "my.png"))), phone.State.FindUser(Digits).Avatars[0]);
            Assert.Contains("[image " + Path.Combine(documents, "my.png") + "]", Lines(phone));

            File.WriteAllBytes(photo, Png.Blank(20, 20, 0, 0, 200));
            Assert.Equal("ok", phone.Do("click Edit"));
            Assert.Equal("ok", phone.Do("photo " + photo));
            Assert.Equal("ok", phone.Do("click MyPhoto"));
            Assert.Contains("[image " + Path.Combine(documents, "temporarymy.png") + "]", Lines(phone));
            Assert.Equal("ok", phone.Do("click Cancel"));
            Assert.Contains("[image " + Path.Combine(documents, "my.png") + "]", Lines(phone));
            // A second picture that is picked and then cancelled is not uploaded and does not
            // replace my.png.
            Assert.Equal(1, Count(phone, "POST /api/avatars"));
        }

        [Fact]
        public void FreeCallingListsThePhonesContactsOnceAndSearchesThem()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            Assert.Equal("ok", phone.Do("grant"));
            Assert.Equal("ok", phone.Do("contact Zoe Ray +14165550111"));
            Assert.Equal("ok", phone.Do("contact Adam Smith +442071234567"));
            Open(phone, 3, "SmsPage");
            // Leaving the page and coming back checks that the phone's contacts are listed once
            // and not added again.
            Open(phone, 2, "RatesPage");
            Open(phone, 3, "SmsPage");
            Assert.Equal("ok", phone.Do("click Send invite"));
            phone.WaitFor("Zoe Ray");

            string[] Listed() => Lines(phone).Where(l => l == "Adam Smith" || l == "Zoe Ray").ToArray();
            // Contacts are sorted by name, so Adam Smith comes before Zoe Ray.
            Assert.Equal(new[] { "Adam Smith", "Zoe Ray" }, Listed());

            // The search matches anywhere in the name ("a" is in "Ray") and also in the number:
            // "+1" matches only the 1-prefixed number, and a wider search brings everyone back.
            Assert.Equal("ok", phone.Do("type Search a"));
            Assert.Equal(new[] { "Adam Smith", "Zoe Ray" }, Listed());
            Assert.Equal("ok", phone.Do("type Search ad"));
            Assert.Equal(new[] { "Adam Smith" }, Listed());
            Assert.Equal("ok", phone.Do("type Search a"));
            Assert.Equal(new[] { "Adam Smith", "Zoe Ray" }, Listed());
            Assert.Equal("ok", phone.Do("type Search +1"));
            Assert.Equal(new[] { "Zoe Ray" }, Listed());
            Assert.Equal("ok", phone.Do("type Search +"));
            Assert.Equal(new[] { "Adam Smith", "Zoe Ray" }, Listed());
        }

        [Fact]
        public void FreeCallingTicksContactsAndInvitesTheTickedOnesBySms()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            Assert.Equal("ok", phone.Do("grant"));
            Assert.Equal("ok", phone.Do("contact Zoe Ray +14165550111"));
            Assert.Equal("ok", phone.Do("contact Adam Smith +442071234567"));
            Open(phone, 3, "SmsPage");
            Assert.Equal("ok", phone.Do("click Send invite"));
            phone.WaitFor("Zoe Ray");

            // Rows follow the sorted order: 0 is Adam Smith and 1 is Zoe Ray.
            Assert.Equal("ok", phone.Do("row ContactsList 0"));
            Assert.Equal("ok", phone.Do("row ContactsList 1"));
            var lines = Lines(phone);
            Assert.Equal("[x]", TickOf(lines, "Adam Smith"));
            Assert.Equal("[x]", TickOf(lines, "Zoe Ray"));
            // Cancel clears the ticks, so reopening the list shows every contact unticked.
            Assert.Equal("ok", phone.Do("click Cancel"));
            Assert.Equal("ok", phone.Do("click Send invite"));
            phone.WaitFor("Send SMS");
            // The pause lets the list finish building before its ticks are read.
            Thread.Sleep(500);
            lines = Lines(phone);
            Assert.Equal("[ ]", TickOf(lines, "Adam Smith"));
            Assert.Equal("[ ]", TickOf(lines, "Zoe Ray"));

            Assert.Equal("ok", phone.Do("row ContactsList 1"));
            Assert.Equal("ok", phone.Do("click Send SMS"));
            var code = phone.State.FindUser(Digits).Profile.referralnumber;
            var sms = PrintedLine(phone, "sms:");
            // The SMS line is "sms: number | text", and the text carries the user's referral code
            // in the link and again on its own.
            Assert.StartsWith("sms: +14165550111 | ", sms);
            Assert.Contains("referral link http://calling-service.example/" + code + " or use code " + code, sms);
            // The server records the invited number as a referral once the SMS is sent.
            Served(phone, "POST /api/referrals");
            Assert.Equal(new[] { "+14165550111" }, phone.State.FindUser(Digits).Referrals);

            phone.WaitFor("Bonus Rules");
            Assert.Equal("ok", phone.Do("click Bonus Rules"));
            Assert.Equal("opened: https://www.calling-service.example/FreeCalling", PrintedLine(phone, "opened:"));
        }

        [Fact]
        public void FreeCallingWithoutTheContactsPermissionSaysSo()
        {
            using var phone = new Phone().Launch();
            phone.SignIn(Number);
            Assert.Equal("ok", phone.Do("deny"));
            Assert.Equal("ok", phone.Do("contact Zoe Ray +14165550111"));
            Open(phone, 3, "SmsPage");
            // Opening the page without the permission prints an alert with an empty title.
            Assert.Equal("alert: Oops. | Provide address book access for the ObvaFen app. Questions? Ask support. |  / Ok", PrintedLine(phone, "alert: Oops."));
            Assert.Equal("ok", phone.Do("alert ok"));
            Assert.Equal("ok", phone.Do("click Send invite"));
            phone.WaitFor("Send SMS");
            // Without the permission no contact is listed, even though one exists on the phone.
            Assert.DoesNotContain(Lines(phone), l => l.StartsWith("Zoe Ray"));
        }
    }
}
