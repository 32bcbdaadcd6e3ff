/*
 * Keeps the signed-in user's profile state in one lazily created shared instance. That state is a
 * logic-side profile, a view-side model filled from it, the balance, and the times of the last
 * address book and rate requests. Assigning MyProfileLogic copies its fields into MyProfileView
 * and picks the avatar, so the view reflects a profile only after that setter runs. Logout resets
 * the models, the request times and the referral flag in memory only. Balance,
 * IsPermissionsChecked and the values already written to Preferences stay as they were.
 */
namespace ObvaFen.Services.singltones
{
    using ObvaFen.Models;
    using ObvaFen.Services.Enums;
    using ObvaFen.Services.Interfaces;
    using ObvaFen.Services.Messages;
    using FFImageLoading;
    using Plugin.Permissions;
    using System.Net.Http;


    using Xamarin.Essentials;
    using Xamarin.Forms;

    class ProfileManager
    {
        /// <summary>
        /// Created by the first GetInstance call and then returned to every caller.
        /// </summary>
        static ProfileManager _instance;

        ProfileModel _myProfileLogic;
        MyProfileModel _myProfileView;
        /// <summary>
        /// Kept in memory, and written to Preferences only when set through the property.
        /// </summary>
        long _lastGetAddressBookRequest;
        long _lastCallRatesRequest;
        double _balance;

        public long LastGetAddressBookRequest
        {
            get
            {
                return this._lastGetAddressBookRequest;
            }
            set
            {
                this._lastGetAddressBookRequest = value;
                // Logout assigns the field directly, so this stored "updateTime" value survives a
                // logout.
                Preferences.Set("updateTime", value);
            }
        }

        public long LastCallRatesRequest
        {
            get
            {
                return this._lastCallRatesRequest;
            }
            set
            {
                this._lastCallRatesRequest = value;
                // Stored under "ratesRequestTime"; Logout also leaves this key untouched.
                Preferences.Set("ratesRequestTime", value);
            }
        }

        public bool IsPermissionsChecked { get; set; }

        /// <summary>
        /// Private, so instances come only from GetInstance. The empty view model means
        /// MyProfileView exists before any profile is assigned.
        /// </summary>
        ProfileManager()
        {
            this.MyProfileView = new MyProfileModel();
        }

        public void Logout()
        {
            this.MyProfileView = new MyProfileModel();
            // Setting the field rather than MyProfileLogic skips SetMyProfileView, which would
            // read fields from the null profile.
            this._myProfileLogic = null;
            this._lastGetAddressBookRequest = 0L;
            this._lastCallRatesRequest = 0L;
            this.IsRefRequestSended = false;
        }

        /// <summary>
        /// Needs _myProfileLogic to be non-null, since it reads its fields without a check. The
        /// MyProfileLogic setter calls it right after assigning.
        /// </summary>
        public void SetMyProfileView()
        {
            this.MyProfileView.FirstName = this._myProfileLogic.firstname;
            this.MyProfileView.LastName = this._myProfileLogic.lastname;
            this.MyProfileView.Email = this._myProfileLogic.email;
            this.MyProfileView.Editable = this._myProfileLogic.editable;
            this.MyProfileView.Pin = this._myProfileLogic.pin;
            this.MyProfileView.IsVerified = this._myProfileLogic.isconfirmed;
            this.MyProfileView.CountryCode = this._myProfileLogic.countrycode;
            var path = DependencyService.Get<ImageStrg>().GetImageStrgPath("my.png");
            // A saved "my.png" wins and clears IsDefPhoto; otherwise the default picture is used
            // and IsDefPhoto is raised.
            if (System.IO.File.Exists(path))
            {
                this.MyProfileView.Avatar = path;
                this.MyProfileView.IsDefPhoto = false;
                return;
            }
            this.MyProfileView.Avatar = DependencyService.Get<ImageStrg>().GetImageStrgPath("standart.png");
            this.MyProfileView.IsDefPhoto = true;
        }

        /// <summary>
        /// Double-checked lock on the shared MessageManager.objToSync object. The outer test avoids
        /// locking once the instance exists. The inner test stops two threads that both saw null
        /// from each creating an instance.
        /// </summary>
        public static ProfileManager GetInstance()
        {
            if (_instance == null)
            {
                lock (MessageManager.objToSync)
                {
                    if (_instance == null)
                    {
                        _instance = new ProfileManager();
                    }
                }
            }
            return _instance;
        }

        public ProfileModel MyProfileLogic
        {
            get
            {
                return _myProfileLogic;
            }
            set
            {
                // The field is assigned before SetMyProfileView runs because that method reads
                // from it.
                _myProfileLogic = value;
                SetMyProfileView();
            }
        }

        public MyProfileModel MyProfileView
        {
            get
            {
                return _myProfileView;
            }
            set
            {
                _myProfileView = value;
            }
        }

        public double Balance
        {
            get
            {
                return _balance;
            }
            set
            {
                _balance = value;
            }
        }

        public bool IsRefRequestSended { get; set; }
    }
}
