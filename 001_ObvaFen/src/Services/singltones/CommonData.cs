namespace ObvaFen.Services.singltones
{
    public class CommonData
    {
        private static CommonData _instance;
        public string FirebaseToken;
        public string FirebaseCallbackToken;

        /// <summary>
        /// Both null checks run with no lock, so two threads arriving together can each create an
        /// instance.
        /// </summary>
        public static CommonData GetInstance()
        {
            if (_instance == null)
            {
                if (_instance == null)
                {
                    _instance = new CommonData();
                }
            }
            return _instance;
        }
    }
}
