namespace ObvaFen.Services.singltones
{
    public class CommonData
    {
        private static CommonData _instance;
        public string FirebaseToken;
        public string FirebaseCallbackToken;

        /// <summary>
        /// The second null check runs under MessageManager.objToSync, so two threads arriving
        /// together share one instance.
        /// </summary>
        public static CommonData GetInstance()
        {
            if (_instance == null)
            {
                lock (MessageManager.objToSync)
                {
                    if (_instance == null)
                    {
                        _instance = new CommonData();
                    }
                }
            }
            return _instance;
        }
    }
}
