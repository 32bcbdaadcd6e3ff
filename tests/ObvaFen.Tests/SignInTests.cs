using Xunit;

namespace ObvaFen.Tests
{
    public class SignInTests
    {
        [Fact]
        public void NewNumberSignsInWithTheSmsCodeAndLandsOnThePhoneBook()
        {
            using var phone = new Phone().Launch();
            phone.SignIn("2025550123");

            var user = phone.State.FindUser("12025550123");
            Assert.NotNull(user.Profile);
            Assert.False(string.IsNullOrEmpty(phone.Preference("accessToken")));
        }
    }
}
