/*
 * Lazily creates one shared ConfigManager whose private constructor fills the support,
 * terms-of-service, API and App Center settings for the SystemType it picks. In each case the API
 * address is taken from the OBVAFEN_API_URL environment variable, falling back to that case's
 * default. Creation uses the same lock as the other singletons, so the first GetInstance call can
 * come from any thread. The remaining flags and token start as false or null.
 */
using System;

namespace ObvaFen.Services.singltones
{
    public class ConfigManager
    {
        private static ConfigManager _instance;

        public string SupportURL { get; set; }
        public string UrlAddress { get; set; }
        /// <summary>
        /// The internal setter lets code in this assembly replace the terms address after
        /// construction, while outside code can only read it.
        /// </summary>
        public string TermsOfServiceURL { get; internal set; }
        public string AppCenterConfig { get; set; }


        /// <summary>
        /// Only the constructor's switch reads _type, so it decides which branch fills the
        /// settings.
        /// </summary>
        private SystemType _type;
        public bool IsNotified { get; internal set; }
        internal bool isLoading;
        internal bool isRefreshButtonPressed;
        public string FirebaseToken { get; set; }

        /// <summary>
        /// Double-checked creation under MessageManager.objToSync, the lock shared by all these
        /// singletons.
        /// </summary>
        public static ConfigManager GetInstance()
        {
            if(_instance == null)
            {
                lock(MessageManager.objToSync)
                {
                    if(_instance == null)
                    {
                        _instance = new ConfigManager();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// The switch reads _type, which is set on the line above, so only the Prod case runs
        /// unless that assignment is changed.
        /// </summary>
        private ConfigManager()
        {
            _type = SystemType.Prod;
            // Each case sets its own addresses; a case that skips AppCenterConfig leaves it null.
            switch(_type)
            {
                case SystemType.Prod:
                    SupportURL = "https://m.voiceapp.example/dashboard/#SupportRequestSimple";
                    TermsOfServiceURL = "https://voiceapp.example/service/TermsOfService";
                    // When the variable is set, its value is used as it is, with no check of its
                    // form.
                    UrlAddress = Environment.GetEnvironmentVariable("OBVAFEN_API_URL") ?? "https://api.voiceapp.example/";
                    AppCenterConfig = "android=<android-app-secret>;ios=<ios-app-secret>;";

                    break;
                case SystemType.Test:
                    UrlAddress = Environment.GetEnvironmentVariable("OBVAFEN_API_URL") ?? "https://203.0.113.10:7015/";
                    SupportURL = "https://m.voiceapp.example/dashboard/#SupportRequestSimple";
                    TermsOfServiceURL = "https://voiceapp.example/service/TermsOfService";
                    break;
                case SystemType.Prerelease:
                     UrlAddress = Environment.GetEnvironmentVariable("OBVAFEN_API_URL") ?? "https://203.0.113.11:7015/"; ;
                    SupportURL = "https://m.voiceapp.example/dashboard/#SupportRequestSimple";
                    TermsOfServiceURL = "https://voiceapp.example/service/TermsOfService";
                    AppCenterConfig = "android=<prerelease-android-app-secret>;ios=<prerelease-ios-app-secret>;";
                    break;
            }
        }
    }
}
