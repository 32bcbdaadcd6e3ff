/*
 * End-to-end tests of the phone book screen, each run against a fresh Phone that exposes a server
 * state, a scripted app driven by text commands, and its printed output. Each test seeds the
 * server user and address book under the state's Sync lock, then launches and signs in, drives the
 * screen with Do commands, and checks both the rendered screen and the server objects. Because
 * saves reach the server asynchronously, server-side checks go through Until, which polls under
 * the same lock, while printed alerts and clipboard lines go through Saw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ObvaFen.Server;
using Xunit;

namespace ObvaFen.Tests
{
    /// <summary>
    /// The phone book, the home screen after sign-in: the server's contacts and calls, search and
    /// the contact editor.
    /// </summary>
    public class PhoneBookTests
    {
        /// <summary>
        /// Number of the signed-in user: the key for NewUser and the profile, and, with a leading
        /// "+", the CallerID of every seeded call record.
        /// </summary>
        private const string Me = "12025550123";

        /// <summary>
        /// The server knows the user, with this address book, before the app signs in.
        /// </summary>
        private static User Account(Phone phone, params (string first, string last, string[] numbers)[] book)
        {
            // The user and its book are built under Sync so that no other reader of the state sees
            // a half-filled account; callers must invoke this before Launch so sign-in finds the
            // user.
            lock (phone.State.Sync)
            {
                var user = phone.State.NewUser(Me);
                user.Profile = phone.State.NewProfile(new ProfileData { firstname = "Sam" }, Me);
                foreach (var (first, last, numbers) in book)
                {
                    user.Book.Add(Contact(phone, first, last, numbers));
                }
                return user;
            }
        }

        private static BookContact Contact(Phone phone, string first, string last, params string[] numbers)
        {
            // Each contact takes a fresh ID from the state and a lastmodified of
            // ServerState.Now(), the value the refresh test later bumps.
            var contact = new BookContact { ID = phone.State.NextContactId(), firstname = first, lastname = last, lastmodified = ServerState.Now() };
            foreach (var number in numbers)
            {
                // CountryOf splits the full number into its country and national part; both feed
                // the sell type and the formatted text stored with the number.
                var country = phone.State.CountryOf(number, out var national);
                // Only the first number of a contact is the favourite, because Count is still 0
                // when it is added; the Ann tuple therefore gets 447700900123 as favourite and
                // 12025550199 as a hidden second number.
                contact.contact.Add(new BookPhone
                {
                    ID = phone.State.NextPhoneId(), contact = number, countrycode = country.ISO, type = 0,
                    isfavourite = contact.contact.Count == 0, selltype = ServerState.SellTypeOf(country, national),
                    formatted = ServerState.Format(country, number, national),
                });
            }
            return contact;
        }

        private static readonly (string, string, string[]) Ann = ("Ann", "Lee", new[] { "447700900123", "12025550199" });
        private static readonly (string, string, string[]) Bob = ("Bob", "Roe", new[] { "33612345678" });
        private static readonly (string, string, string[]) Cy = ("Cy", "Cole", new[] { "4930123456", "4915123456789", "33140000001" });

        /// <summary>
        /// Image placeholder lines are dropped so that screen assertions and line counts see only
        /// text.
        /// </summary>
        private static List<string> Screen(Phone phone) => phone.Show().Split('\n').Where(line => !line.StartsWith("[image ")).ToList();

        private static void Ok(Phone phone, string command) => Assert.Equal("ok", phone.Do(command));

        /// <summary>
        /// Returns null until the contact with that first name exists, which lets Until wait for a
        /// save; SingleOrDefault throws if two stored contacts share the name.
        /// </summary>
        private static BookContact Stored(Phone phone, User user, string first)
        {
            lock (phone.State.Sync)
                return user.Book.SingleOrDefault(c => c.firstname == first);
        }

        /// <summary>
        /// Waits until the server's state satisfies the condition.
        /// </summary>
        private static void Until(Phone phone, Func<bool> condition, string what)
        {
            // The condition is evaluated inside the Sync lock, so it can read server objects the
            // app's requests are changing; it is retried every 100 ms for up to 20 seconds, then
            // the failure message carries everything the phone printed.
            for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(100))
            {
                lock (phone.State.Sync)
                {
                    if (condition())
                        return;
                }
            }
            throw new Xunit.Sdk.XunitException("the server never saw " + what + "; the phone printed:\n" + phone.Printed());
        }

        /// <summary>
        /// Waits until the phone has printed the line, whenever it came.
        /// </summary>
        private static void Saw(Phone phone, string line)
        {
            // Printed is searched as a whole for the line, so a line printed before this call also
            // counts; the deadline is checked only after a failed search, every 100 ms.
            for (var until = DateTime.UtcNow.AddSeconds(20); !phone.Printed().Contains(line); Thread.Sleep(100))
            {
                if (DateTime.UtcNow > until)
                    throw new Xunit.Sdk.XunitException("the phone never printed " + line + "; it printed:\n" + phone.Printed());
            }
        }

        /// <summary>
        /// Counts address-book POSTs in the request log, so a test can show that a rejected or
        /// cancelled form sent nothing.
        /// </summary>
        private static int BookPosts(Phone phone) => phone.State.RequestLog().Count(r => r.Method == "POST" && r.Path == "/api/addressbook");

        [Fact]
        public void ListsTheServersContactsShowsAllNumbersOfOneAtATimeAndOpensAContact()
        {
            using var phone = new Phone();
            Account(phone, Ann, Bob, Cy);
            // Germany has a second dialling code, so its numbers choose their flag by code.
            lock (phone.State.Sync)
                phone.State.Data.Countries.Single(c => c.ISO == "DE").Codes.Add(999);
            phone.Launch().SignIn();
            phone.WaitFor("250 min. avaliable.");

            // Each contact with its favourite number, its type and the minutes the balance ($5) buys.
            var screen = Screen(phone);
            // Every contact fills four screen lines (name, type, favourite number, minutes), so
            // the first twelve lines cover all three seeded contacts in order.
            Assert.Equal(new[] { "Ann Lee", "Mobile", "+44 7700900123", "100 min. avaliable.", "Bob Roe", "Mobile", "+33 612345678", "71 min. avaliable.",
                "Cy Cole", "Mobile", "+49 30123456", "250 min. avaliable." }, screen.Take(12));
            Assert.DoesNotContain("+1 2025550199", screen);

            // Tapping a row toggles the display of all its numbers: the first tap reveals the
            // second number of contact 0, the second tap hides it again, and opening row 2 after
            // re-opening row 0 collapses row 0, so at most one contact is expanded.
            Ok(phone, "row ContentLISTView 0");
            Assert.Contains("+1 2025550199", Screen(phone));
            Ok(phone, "row ContentLISTView 0");
            Assert.DoesNotContain("+1 2025550199", Screen(phone));
            Ok(phone, "row ContentLISTView 0");
            Ok(phone, "row ContentLISTView 2");
            screen = Screen(phone);
            Assert.Contains("+49 15123456789", screen);
            Assert.DoesNotContain("+1 2025550199", screen);

            Ok(phone, "rowclick ContentLISTView 0 OpenContactButton");
            screen = Screen(phone);
            Assert.Contains("Back", screen);
            Assert.Contains("Edit", screen);
            // On the opened contact page the name appears twice, so a count of 2 tells this page
            // apart from the list.
            Assert.Equal(2, screen.Count(line => line == "Ann Lee"));
            Assert.Contains("+1 2025550199", screen);

            // A tap on one of the contact's numbers copies it.
            Ok(phone, "row PhoneBookList 0");
            // The copied value is the "+" form of the full number, not the spaced text shown.
            Saw(phone, "clipboard: +12025550199");
            Assert.Contains("Copied to clipboard", Screen(phone));

            Ok(phone, "click Back");
            Assert.DoesNotContain("Edit", Screen(phone));
        }

        [Fact]
        public void AddContactNamesTheFirstMissingFieldThenStoresAndSendsIt()
        {
            using var phone = new Phone();
            var user = Account(phone, Bob);
            phone.Launch().SignIn();
            phone.WaitFor("Bob Roe");

            Ok(phone, "click AddContact");
            // The form validates in a fixed order, name then country then number, and reports only
            // the first failure; each alert has to be dismissed before the next command.
            Ok(phone, "click Save");
            Saw(phone, "alert: Error | Please enter Name");
            Ok(phone, "alert ok");
            Ok(phone, "type FirstNameEntry Carl");
            Ok(phone, "type LastNameEntry Cox");
            Ok(phone, "click Save");
            Saw(phone, "alert: Error | Please select Country");
            Ok(phone, "alert ok");
            Ok(phone, "click Choose country");
            Ok(phone, "row CountryPicker 0");
            Ok(phone, "type Phone number 20255x0147");
            Ok(phone, "click Save");
            Saw(phone, "alert: Error | Please check the number you entered");
            Ok(phone, "alert ok");
            // No address-book POST went out, so every failed validation stopped before reaching
            // the server.
            Assert.Equal(0, BookPosts(phone));

            // The number field is addressed here by the text it currently holds.
            Ok(phone, "type 20255x0147 2025550147");
            Ok(phone, "click Choose phonetype");
            // Row 2 of the type picker is stored as type 3 on the server, as the assertion below
            // checks.
            Ok(phone, "row TypePicker 2");
            Ok(phone, "click Save");
            // The save completes asynchronously, so the test waits for the server copy before
            // reading it.
            Until(phone, () => Stored(phone, user, "Carl") != null, "the new contact");
            var carl = Stored(phone, user, "Carl");
            Assert.Equal("Cox", carl.lastname);
            var number = Assert.Single(carl.contact);
            Assert.Equal(("12025550147", "US", 3, true), (number.contact, number.countrycode, number.type, number.isfavourite));

            // The list holds the server's copy (its minutes come from the server's sell type), so an
            // edit changes that contact rather than adding another.
            phone.WaitFor("500 min. avaliable.");
            Ok(phone, "rowclick ContentLISTView 1 OpenContactButton");
            Ok(phone, "click EditButton");
            Ok(phone, "type LastNameEntry Cole");
            Ok(phone, "click Save");
            // carl is the same server object fetched earlier; it changing in place while the book
            // still holds two contacts proves the edit updated it rather than adding a copy.
            Until(phone, () => carl.lastname == "Cole", "the edit");
            Assert.Equal(2, user.Book.Count);

            // A new contact's first number deleted before the save: the other is its favourite.
            Ok(phone, "click Back");
            Ok(phone, "click AddContact");
            Ok(phone, "type FirstNameEntry Dee");
            Ok(phone, "click Choose country");
            Ok(phone, "row CountryPicker 0");
            Ok(phone, "type Phone number 2025550148");
            Ok(phone, "click AddNumberButton");
            Ok(phone, "click Choose country");
            Ok(phone, "row CountryPicker 0");
            Ok(phone, "type Phone number 2025550149");
            // With the first number deleted, the favourite flag moves to the remaining number,
            // which is why 2025550149 is stored as favourite.
            Ok(phone, "click Delete number");
            Ok(phone, "click Save");
            Until(phone, () => Stored(phone, user, "Dee") != null, "the second new contact");
            number = Assert.Single(Stored(phone, user, "Dee").contact);
            Assert.Equal(("12025550149", true), (number.contact, number.isfavourite));
        }

        [Fact]
        public void ContactAddedOfflineIsStoredAndSentOnceOnlineAgain()
        {
            using var phone = new Phone();
            var user = Account(phone);
            phone.Launch().SignIn();

            // While offline the contact shows in the local list, yet after a second the server
            // book is still empty.
            Ok(phone, "offline");
            Ok(phone, "click AddContact");
            Ok(phone, "type FirstNameEntry Carl");
            Ok(phone, "click Choose country");
            Ok(phone, "row CountryPicker 0");
            Ok(phone, "type Phone number 2025550147");
            Ok(phone, "click Save");
            phone.WaitFor("Carl");
            Thread.Sleep(1000);
            lock (phone.State.Sync)
                Assert.Empty(user.Book);
            // The "Saving" overlay does not wait for an answer that cannot come.
            Assert.NotEqual("loading: Saving", phone.Printed().Split('\n').LastOrDefault(line => line.StartsWith("loading:")));

            // Relaunching without SignIn reaches the phone book directly, and the pending contact
            // is sent then; the page wait is allowed 30 seconds.
            phone.Quit();
            phone.Launch();
            phone.WaitFor("PhoneBookPage", 30);
            Until(phone, () => user.Book.Count == 1 && user.Book[0].contact.Single().contact == "12025550147", "the contact added offline");
            phone.WaitFor("500 min. avaliable.");
        }

        [Fact]
        public void EditSavesCancelRestoresAPhotoIsSentAndARejectedEditReturnsToTheServersVersion()
        {
            using var phone = new Phone();
            var user = Account(phone, Ann, Cy);
            // A 300 by 200 PNG is written into the phone's data folder for the photo command to
            // offer.
            var picture = Path.Combine(phone.Data, "picked.png");
            File.WriteAllBytes(picture, Png.Blank(300, 200));
            phone.Launch().SignIn();
            phone.WaitFor("Ann Lee");
            var ann = Stored(phone, user, "Ann");

            Ok(phone, "rowclick ContentLISTView 0 OpenContactButton");
            Ok(phone, "click EditButton");
            Ok(phone, "type FirstNameEntry Anna");
            // Cancel discards the typed name: the page still shows the old name twice and no POST
            // was made.
            Ok(phone, "click CancelButton");
            Assert.Equal(2, Screen(phone).Count(line => line == "Ann Lee"));
            Assert.Equal(0, BookPosts(phone));

            Ok(phone, "click EditButton");
            Ok(phone, "type FirstNameEntry Anna");
            // The second number is replaced by addressing its field through its current national
            // text.
            Ok(phone, "type 2025550199 2025550188");
            Ok(phone, $"photo {picture}");
            Ok(phone, "click ContactPhoto");
            Ok(phone, "click Save");
            // Avatars are keyed by contact ID, so the photo counts as sent only once the entry for
            // this contact exists.
            Until(phone, () => ann.firstname == "Anna" && user.Avatars.ContainsKey(ann.ID), "the edit and the photo");
            Assert.Contains("12025550188", ann.contact.Select(n => n.contact));
            Assert.DoesNotContain("12025550199", ann.contact.Select(n => n.contact));
            // The picked photo went through the resizer, which writes JPEG.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, Convert.FromBase64String(user.Avatars[ann.ID]).Take(2));
            phone.WaitFor("Anna Lee");

            // The favourite number deleted: one of the others, and only one, becomes the favourite.
            Ok(phone, "click Back");
            Ok(phone, "rowclick ContentLISTView 1 OpenContactButton");
            Ok(phone, "click EditButton");
            // Deleting the favourite must leave the two remaining numbers with exactly one
            // favourite between them.
            Ok(phone, "click Delete number");
            Ok(phone, "click Save");
            var cy = Stored(phone, user, "Cy");
            Until(phone, () => cy.contact.Count == 2, "the deleted number");
            Assert.Single(cy.contact, n => n.isfavourite);

            // The server refuses a contact without a name: its text shows and its version comes back.
            Ok(phone, "click Back");
            Ok(phone, "rowclick ContentLISTView 0 OpenContactButton");
            Ok(phone, "click EditButton");
            // Typing with no text clears the field, leaving a contact with neither name, which the
            // server refuses.
            Ok(phone, "type FirstNameEntry");
            Ok(phone, "type LastNameEntry");
            Ok(phone, "click Save");
            Saw(phone, "alert: Oops. Something went wrong. | A contact needs a name.");
            Ok(phone, "alert ok");
            // After the refusal the list shows the server's version again, and the server object
            // keeps "Anna".
            phone.WaitFor("Anna Lee");
            Assert.Equal("Anna", ann.firstname);
        }

        [Fact]
        public void DeleteAsksFirstThenTheContactLeavesTheListAndTheServer()
        {
            using var phone = new Phone();
            var user = Account(phone, Ann, Bob);
            phone.Launch().SignIn();
            phone.WaitFor("Bob Roe");

            Ok(phone, "rowclick ContentLISTView 1 OpenContactButton");
            Ok(phone, "click EditButton");
            Ok(phone, "click Delete contact");
            Assert.Contains("Delete this contact?", Screen(phone));
            Ok(phone, "click Delete");
            // Deletion is a flag on the server: the record stays in the book with isdeleted set,
            // so Stored still finds it.
            Until(phone, () => Stored(phone, user, "Bob").isdeleted, "the deletion");
            Assert.False(Stored(phone, user, "Ann").isdeleted);
            var screen = Screen(phone);
            Assert.Contains("Ann Lee", screen);
            Assert.DoesNotContain("Bob Roe", screen);
        }

        [Fact]
        public void RecentCallsShowTheServersHistoryByDay()
        {
            using var phone = new Phone();
            var user = Account(phone, Ann, Bob);
            // Appends a call record dated daysAgo days before now, formatted without a time zone;
            // it must run under Sync, as the block below does.
            void Call(string target, string from, string to, int daysAgo, int minutes, decimal price) => user.History.Add(new CallRecord
            {
                CallerID = "+" + Me, LocalNumber = "+12025550143", TargetNumber = target, SellType = "Mobile", CountryFromISO = from, CountryToISO = to,
                CallDateTime = DateTime.UtcNow.AddDays(-daysAgo).ToString("yyyy-MM-ddTHH:mm:ss"), Minutes = minutes, Price = price,
            });
            lock (phone.State.Sync)
            {
                // Calls 3 days, 1 day and 0 days back land in the "Today", "Yesterday" and dated
                // groups; the number 4930123456 belongs to no contact in this book, so it shows as
                // "Unsaved Contact".
                Call("+4930123456", "US", "DE", 3, 4, 0.08m);
                Call("+447700900123", "US", "GB", 1, 3, 0.15m);
                Call("+33612345678", "US", "FR", 0, 2, 0.14m);
            }
            phone.Launch().SignIn();
            phone.WaitFor("Ann Lee");

            Ok(phone, "click RecentCalls");
            phone.WaitFor("Today");
            var screen = Screen(phone);
            // Keeps only the lines between the "Recent calls" and "Contacts" headings and drops
            // any line containing a colon, so the check covers names, numbers, minutes and prices.
            var calls = screen.SkipWhile(line => line != "Recent calls").Skip(1).TakeWhile(line => line != "Contacts")
                .Where(line => !line.Contains(":")).ToList();
            Assert.Equal(new[] { "Today", "Bob Roe", "Mobile", "+33 6 12 34 56 78", "2", "min.", "$ 0.14",
                "Yesterday", "Ann Lee", "Mobile", "+44 7700 900123", "3", "min.", "$ 0.15",
                DateTime.Today.AddDays(-3).ToString("MMMM dd"), "Unsaved Contact", "+49 30 123456", "4", "min.", "$ 0.08" }, calls);
            // The minutes line of the contact list is absent while the calls view is showing.
            Assert.DoesNotContain("100 min. avaliable.", screen);

            Ok(phone, "click AllContacts");
            screen = Screen(phone);
            Assert.Contains("100 min. avaliable.", screen);
            Assert.DoesNotContain("Today", screen);

            // An edited contact keeps its calls.
            Ok(phone, "rowclick ContentLISTView 1 OpenContactButton");
            Ok(phone, "click EditButton");
            Ok(phone, "type LastNameEntry Rowe");
            Ok(phone, "click Save");
            Until(phone, () => Stored(phone, user, "Bob").lastname == "Rowe", "the edit");
            Ok(phone, "click Back");
            Ok(phone, "click RecentCalls");
            screen = Screen(phone);
            // After Bob's last name changes, his call still resolves to him, so only the unmatched
            // call shows as "Unsaved Contact".
            Assert.Single(screen, line => line == "Unsaved Contact");
        }

        [Fact]
        public void SearchFiltersContactsAndCallsOpensAResultAndClearingRestoresTheLists()
        {
            using var phone = new Phone();
            var user = Account(phone, Ann, Bob);
            lock (phone.State.Sync)
            {
                user.History.Add(new CallRecord { CallerID = "+" + Me, TargetNumber = "+447700900123", SellType = "Mobile", CountryFromISO = "US", CountryToISO = "GB",
                    CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"), Minutes = 3, Price = 0.15m });
                user.History.Add(new CallRecord { CallerID = "+" + Me, TargetNumber = "+4930123456", SellType = "Landline", CountryFromISO = "US", CountryToISO = "DE",
                    CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"), Minutes = 4, Price = 0.08m });
            }
            phone.Launch().SignIn();
            phone.WaitFor("Bob Roe");

            // A call to a number that is no contact opens nothing, and the next tap still works.
            Ok(phone, "type Search 4930");
            var screen = Screen(phone);
            Assert.Contains("Unsaved Contact", screen);
            Assert.DoesNotContain("Ann Lee", screen);
            Assert.DoesNotContain("Bob Roe", screen);
            Ok(phone, "row SearchList 0");

            Ok(phone, "type Search ann");
            screen = Screen(phone);
            // The search "ann" matches the name regardless of case and lists it twice: once as a
            // contact and once for the recorded call to that contact's number.
            Assert.Equal(2, screen.Count(line => line == "Ann Lee"));
            Assert.DoesNotContain("Bob Roe", screen);
            Assert.Contains("+44 7700 900123", screen);
            Assert.DoesNotContain("+1 2025550199", screen);

            // Tapping the contact result expands it, revealing the hidden second number.
            Ok(phone, "row SearchList 1");
            Assert.Contains("+1 2025550199", Screen(phone));

            // Digits match inside a contact's full number: "336" finds 33612345678.
            Ok(phone, "type Search 336");
            screen = Screen(phone);
            Assert.Contains("Bob Roe", screen);
            Assert.DoesNotContain("Ann Lee", screen);

            // An empty search restores both lists, including the "Phone contacts" section.
            Ok(phone, "type Search");
            screen = Screen(phone);
            Assert.Contains("Ann Lee", screen);
            Assert.Contains("Bob Roe", screen);
            Assert.Contains("Phone contacts", screen);
        }

        [Fact]
        public void PhoneContactsLoadOnlyWithThePermission()
        {
            using var phone = new Phone();
            Account(phone, Ann);
            phone.Launch();
            // Access is denied before sign-in, so the device contact added next must not appear.
            Ok(phone, "deny");
            Ok(phone, "contact Zoe Zed +447700900999");
            phone.SignIn();
            Saw(phone, "alert: Contact is required: Please, give the application permission to access the contacts list.");
            phone.WaitFor("Ann Lee");
            Assert.DoesNotContain("Zoe Zed", Screen(phone));

            // The page asks again when it appears again (back from the Profile page).
            Ok(phone, "grant");
            // Going to the Profile page and coming back makes the page ask for access again, now
            // granted.
            Ok(phone, "click MenuButton");
            Ok(phone, "row ListViewMenu 0");
            phone.WaitFor("ProfilePage");
            Ok(phone, "click AllContacts");
            phone.WaitFor("Zoe Zed");
            // The contacts are stored, then the busy flag is cleared.
            for (var until = DateTime.UtcNow.AddSeconds(10); phone.Preference("contactSettings") != "False" && DateTime.UtcNow < until; Thread.Sleep(100)) { }
            Assert.Equal("False", phone.Preference("contactSettings"));
            Assert.Equal("True", phone.Preference("contactSettingsRunOnce"));
        }

        [Fact]
        public void PullingTheListDownLoadsTheServersChanges()
        {
            using var phone = new Phone();
            var user = Account(phone, Ann);
            phone.Launch().SignIn();
            phone.WaitFor("Ann Lee");

            lock (phone.State.Sync)
            {
                var dan = Contact(phone, "Dan", "Day", "4930123456");
                // Bumped by one so the new contact's change time is later than the value Now()
                // gave, even if the clock has not advanced since the app's last load.
                dan.lastmodified++;
                user.Book.Add(dan);
            }
            // The pull gesture alone triggers the download; nothing else tells the app about the
            // new contact.
            Ok(phone, "refresh ContentLISTView");
            phone.WaitFor("Dan Day");
        }

        [Fact]
        public void BottomBarAndOtherPagesOpenTheStateTheyName()
        {
            using var phone = new Phone();
            Account(phone, Ann);
            phone.Launch().SignIn();
            phone.WaitFor("Ann Lee");

            Ok(phone, "click AddContact");
            // The "[First name]" field marks the add-contact form; Cancel removes it again.
            Assert.Contains("[First name]", Screen(phone));
            Ok(phone, "click CancelButton");
            Assert.DoesNotContain("[First name]", Screen(phone));

            // From the Profile page (side menu): recent calls, a new contact, the search box.
            Ok(phone, "click MenuButton");
            Ok(phone, "row ListViewMenu 0");
            phone.WaitFor("ProfilePage");
            Ok(phone, "click RecentCalls");
            phone.WaitFor("PhoneBookPage");
            // Opening recent calls from the Profile page shows the empty calls view, not the
            // contacts.
            Assert.Contains("No recent calls", Screen(phone));
            Assert.DoesNotContain("Ann Lee", Screen(phone));

            Ok(phone, "click MenuButton");
            Ok(phone, "row ListViewMenu 0");
            phone.WaitFor("ProfilePage");
            Ok(phone, "click AddContact");
            phone.WaitFor("PhoneBookPage");
            Assert.Contains("[First name]", Screen(phone));
            Ok(phone, "click CancelButton");

            Ok(phone, "click MenuButton");
            Ok(phone, "row ListViewMenu 0");
            phone.WaitFor("ProfilePage");
            // Focusing Search on the Profile page returns to the phone book with the search box
            // focused and the contact list still shown.
            Ok(phone, "focus Search");
            phone.WaitFor("PhoneBookPage");
            var screen = Screen(phone);
            Assert.Contains("[Search] (focused)", screen);
            Assert.Contains("Ann Lee", screen);
        }
    }
}
