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

            var requests = phone.State.RequestLog().Select(r => r.Method + " " + r.Path).ToList();
            Assert.Contains("GET /api/countries", requests);
            Assert.Contains("GET /api/flags", requests);
            Assert.Contains("POST /api/support", requests);
        }
    }
}
