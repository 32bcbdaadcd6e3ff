/*
 * Checks the side menu by driving the scripted phone after signing in a different number per test.
 * It covers the header showing the user, menu items opening and reusing their pages, the Deposits,
 * Support and plus links or the offline alert in their place, the balance following the server
 * across a restart, and the terms links. Results are read from the screen, the printed log and the
 * server's state.
 */
using System.Linq;
using Xunit;

namespace ObvaFen.Tests
{
    public class MenuTests
    {
        [Fact]
        public void SideMenuHeaderShowsTheSignedInUser()
        {
            using var phone = new Phone().Launch().SignIn("2025550100");
            Assert.Equal("ok", phone.Do("menu"));
            phone.WaitFor("MenuPage");
            var header = phone.Show();
            // The header must show the signed-in user's first name, last name, email, the warning
            // mark and the formatted number.
            foreach (var text in new[] { "Ada", "Lovelace", "ada@example.com", "⚠", "+1 202-555-0100" })
            {
                Assert.Contains(text, header);
            }
        }

        [Fact]
        public void EachMenuItemOpensItsPageEachPagesMenuButtonTheMenuAndReopeningReusesIt()
        {
            using var phone = new Phone().Launch().SignIn("2025550128");
            // The phone book opens the menu from its toolbar; every other page from its own button.
            var openMenu = "menu";
            // Menu item labels paired with the page each one must open.
            foreach (var (item, page) in new[] { ("Profile", "ProfilePage"), ("Rates", "RatesPage"), ("Free Calling", "SmsPage"), ("Settings", "SettingsView"), ("Privacy/Legal", "TermsPage") })
            {
                Assert.Equal("ok", phone.Do(openMenu));
                // Only the first round starts from the phone book, which takes the "menu" command;
                // every later page has its own MenuButton.
                openMenu = "click MenuButton";
                phone.WaitFor("MenuPage");
                Assert.Equal("ok", phone.Do("click " + item));
                phone.WaitFor(page);
                if (page == "RatesPage")
                {
                    // The search text typed here is checked again at the end, to show that
                    // reopening Rates brings back the same page.
                    Assert.Equal("ok", phone.Do("type Search Germ"));
                }
            }
            // Nothing printed "crash:" while going through the pages.
            Assert.DoesNotContain("crash:", phone.Printed());

            Assert.Equal("ok", phone.Do(openMenu));
            phone.WaitFor("MenuPage");
            Assert.Equal("ok", phone.Do("click Rates"));
            phone.WaitFor("RatesPage");
            Assert.Contains("Germ", phone.Show());
        }

        [Fact]
        public void DepositsAndSupportOpenTheirLinksOrSayWhenOffline()
        {
            using var phone = new Phone().Launch().SignIn("2025550129");
            // Deposits is tapped twice to show that its link opens again on a second tap; Expect
            // matches the start of the opened address.
            foreach (var (item, link) in new[] { ("Deposits", "opened: https://pay."), ("Deposits", "opened: https://pay."), ("Support", "opened: https://help.") })
            {
                Assert.Equal("ok", phone.Do("menu"));
                Assert.Equal("ok", phone.Do("click " + item));
                phone.Expect(link);
            }

            Assert.Equal("ok", phone.Do("offline"));
            // Offline, each of the two taps gets the connection alert, and it has to be dismissed
            // before the next tap.
            for (int tap = 0; tap < 2; tap++)
            {
                Assert.Equal("ok", phone.Do("menu"));
                Assert.Equal("ok", phone.Do("click Deposits"));
                phone.Expect("alert: Oops. Something went wrong. | Please check your internet connection");
                Assert.Equal("ok", phone.Do("alert ok"));
            }
        }

        [Fact]
        public void BalanceFollowsTheServerAndPlusOpensTheDepositLinkOnce()
        {
            using var phone = new Phone().Launch().SignIn("2025550130");
            Assert.Equal("ok", phone.Do("menu"));
            Assert.Equal("ok", phone.Do("click Rates"));
            phone.WaitFor("$5.00");

            // Adding 2.50 to the starting 5.00 on the server gives 7.50, which the app shows only
            // after the relaunch.
            phone.State.Credit("12025550130", 2.5m);
            phone.Quit();
            phone.Launch().WaitFor("PhoneBookPage");
            Assert.Equal("ok", phone.Do("menu"));
            Assert.Equal("ok", phone.Do("click Rates"));
            phone.WaitFor("$7.50");

            Assert.Equal("ok", phone.Do("click add_circle.svg"));
            phone.Expect("opened: https://pay.");
            // The 2 s pause gives a second opening time to happen, so the single "opened:" line
            // shows one tap opened the link once.
            System.Threading.Thread.Sleep(2000);
            Assert.Single(phone.Printed().Split('\n'), line => line.StartsWith("opened:"));
        }

        [Fact]
        public void PrivacyLegalLinksOpenTheTermsAndThePrivacyPolicy()
        {
            using var phone = new Phone().Launch().SignIn("2025550131");
            Assert.Equal("ok", phone.Do("menu"));
            Assert.Equal("ok", phone.Do("click Privacy/Legal"));
            phone.WaitFor("TermsPage");
            Assert.Equal("ok", phone.Do("click View on our website."));
            phone.Expect("opened: https://www.vendor.example/service/TermsOfService");
            // The "#2" suffix picks the second element with the same label, which holds the
            // privacy policy link.
            Assert.Equal("ok", phone.Do("click View on our website.#2"));
            phone.Expect("opened: https://www.vendor.example/service/PrivacyPolicy");
        }
    }
}
