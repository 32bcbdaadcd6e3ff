using ObvaFen.Services.singltones;

namespace ObvaFen.Services
{
    public static class CountryCodes
    {
        /// <summary>
        /// The dialling code of the user's own country ("+" and digits), or "" before sign-in.
        /// </summary>
        public static string DIAL_CODE
        {
            get
            {
                var code = MessageManager.GetInstance().MyNumber?.Country?.CountryCode?.Code;
                return code == null ? "" : "+" + code;
            }
        }
    }
}
