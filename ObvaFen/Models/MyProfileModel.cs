/*
 * Keeps the user's profile for display, with separate edit buffers for the name and email fields.
 * SaveEdit copies the buffers into the shown fields and into ProfileManager's MyProfileLogic. It
 * then publishes a changed avatar and posts the profile on a background task. CancelEdit reloads
 * everything from MyProfileLogic and reverts the avatar. An avatar change is acted on only after
 * ChangePhotoSource has set the flag that both methods check.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using System.IO;
using Newtonsoft.Json;

namespace ObvaFen.Models
{
    using ObvaFen.Services;
    using ObvaFen.Services.Enums;
    using ObvaFen.Services.Interfaces;
    using ObvaFen.Services.Messages;
    using ObvaFen.Services.singltones;
    using ObvaFen.ViewModels;
    using System;

    public class MyProfileModel : BaseViewModel
    {
        private string _firstName;
        private string _lastName;
        private string _email;
        private string _firstNameEdit;
        private string _lastNameEdit;
        private string _emailEdit;
        private bool _editable;
        private string _pin;
        private string _countryCode;
        private bool _isVerified;
        private string _fullName;
        private string _avatar;
        /// <summary>
        /// ChangePhotoSource and CancelEdit read this; SaveEdit sets it to false once a new avatar
        /// has been sent.
        /// </summary>
        public bool IsDefPhoto;
        /// <summary>
        /// Set by ChangePhotoSource and cleared by whichever of SaveEdit or CancelEdit runs first.
        /// </summary>
        private Boolean _isAvatarChanged;
        /// <summary>
        /// Holds the first photo bytes passed to ChangePhotoSource during an edit; CancelEdit reads
        /// only whether it is null.
        /// </summary>
        private Byte[] _oldPhoto;

        public string FirstName
        {
            get { return _firstName; }
            set
            {
                SetProperty(ref _firstName, value);
                // FullName is rebuilt from both fields on every change. With only the first name
                // set, "Ann" plus a space plus null gives "Ann ".
                FullName = _firstName + " " + _lastName;
            }
        
        }
        public string LastName
        {
            get { return _lastName; }
            set
            {
                SetProperty(ref _lastName, value);
                FullName = _firstName + " " + _lastName;
            }
        
        }

        public string EditFirstName
        {
            get { return _firstNameEdit; }
            set { SetProperty(ref _firstNameEdit, value); }
        }
        public string EditLastName
        {
            get { return _lastNameEdit; }
            set { SetProperty(ref _lastNameEdit, value); }
        }

        public async Task SaveEdit()
        {
            // The bound fields change on the main thread; the upload and the POST go on a
            // worker.
            await Device.InvokeOnMainThreadAsync(() =>
            {
                // Chained assignment: the edit buffer flows into the displayed property and then
                // into the stored profile.
                ProfileManager.GetInstance().MyProfileLogic.firstname = FirstName = EditFirstName;
                ProfileManager.GetInstance().MyProfileLogic.lastname = LastName = EditLastName;
                ProfileManager.GetInstance().MyProfileLogic.email = Email = EditEmail;
                ProfileManager.GetInstance().MyProfileLogic.editable = Editable;
                ProfileManager.GetInstance().MyProfileLogic.pin = Pin;
                ProfileManager.GetInstance().MyProfileLogic.countrycode = CountryCode;
                ProfileManager.GetInstance().MyProfileLogic.isconfirmed = IsVerified;
                // The task is started but not awaited, so SaveEdit completes once the fields are
                // updated, before the avatar upload or the POST finishes.
                Task.Run(() =>
                {
                    if(_isAvatarChanged)
                    {
                        // The flag is cleared first, so a later SaveEdit uploads again only if
                        // ChangePhotoSource runs again.
                        _isAvatarChanged = false;

                        var path = DependencyService.Get<ImageStrg>().GetImageStrgPath("my.png");
                        var temporaryPath = DependencyService.Get<ImageStrg>().GetImageStrgPath("temporarymy.png");
                        // The chosen picture in temporarymy.png is copied over my.png; when it is
                        // missing, my.png is sent as it stands.
                        if(File.Exists(temporaryPath))
                        {
                            var bytes = File.ReadAllBytes(temporaryPath);
                            File.WriteAllBytes(path, bytes);
                        }

                        // Avatar is changed on the main thread because this code runs on a worker.
                        Device.BeginInvokeOnMainThread(() => Avatar = path);
                        IsDefPhoto = false;
                        // The avatar is sent as the Base64 text of my.png inside an
                        // EditedAvatarDBModel with both ids at zero.
                        NumbersManager.GetInstance().SendProfileAvatar(new EditedAvatarDBModel { Avatar64 = Convert.ToBase64String(File.ReadAllBytes(DependencyService.Get<ImageStrg>().GetImageStrgPath("my.png"))), DBID = 0, Id = 0 });
                        _oldPhoto = null;
                    }
                    // The profile POST goes out whether or not the avatar changed, wrapped in a
                    // ProfileWrapModel.
                    MessageManager.GetInstance().SendMessage(
                        RequestType.POST,
                        EnumHelper.GetEnumDescription(MessageType.PROFILE_POST),
                        ContentType.JSON,
                        new ProfileWrapModel { profile = ProfileManager.GetInstance().MyProfileLogic },
                        MessageType.PROFILE_POST);
                });
            });
        }

        public void ChangePhotoSource(string path, byte[] oldPhoto)
        {
            // Only the first earlier photo of an edit is kept, and only while IsDefPhoto is false;
            // later calls leave _oldPhoto as it is.
            if (!IsDefPhoto && oldPhoto!=null)
            {
                if (_oldPhoto == null)
                {
                    _oldPhoto = oldPhoto;
                }
            }
            _isAvatarChanged = true;
            // Points the shown avatar at the new path; SaveEdit later copies from temporarymy.png
            // rather than reading this path.
            Avatar = path;
        }

        /// <summary>
        /// Reloads every field from MyProfileLogic and resets the buffers to match. A changed avatar
        /// falls back to my.png when an earlier photo was recorded, or to the default picture.
        /// </summary>
        public void CancelEdit()
        {
            FirstName = ProfileManager.GetInstance().MyProfileLogic.firstname;
            LastName = ProfileManager.GetInstance().MyProfileLogic.lastname;
            Email = ProfileManager.GetInstance().MyProfileLogic.email;
            Editable = ProfileManager.GetInstance().MyProfileLogic.editable;
            Pin = ProfileManager.GetInstance().MyProfileLogic.pin;
            IsVerified = ProfileManager.GetInstance().MyProfileLogic.isconfirmed;
            CountryCode = ProfileManager.GetInstance().MyProfileLogic.countrycode;

            // The edit buffers are reset to the reloaded values, so the next edit starts from the
            // saved profile.
            EditFirstName = FirstName;
            EditLastName = LastName;
            EditEmail = Email;

            if(_isAvatarChanged)
            {
                _isAvatarChanged = false;

                if(_oldPhoto != null)
                {
                    Avatar = DependencyService.Get<ImageStrg>().GetImageStrgPath("my.png");
                }
                else if (IsDefPhoto)
                {
                    Avatar = DependencyService.Get<ImageStrg>().GetImageStrgPath("standart.png");
                }
                // If neither branch applies, Avatar keeps the path last given to
                // ChangePhotoSource.
                _oldPhoto = null;
            }

        }

        public string Email
        {
            get { return _email; }
            set { SetProperty(ref _email, value); }
        }
        public string EditEmail
        {
            get { return _emailEdit; }
            set { SetProperty(ref _emailEdit, value); }
        }

        public string Avatar
        {
            get
            {
                return _avatar;
            }
            set
            {
                SetProperty(ref _avatar, value);
            }
        }

        public bool Editable
        {
            get { return _editable; }
            set { SetProperty(ref _editable, value); }
        }

        public string Pin
        {
            get { return _pin; }
            set { SetProperty(ref _pin, value); }
        }
        public string CountryCode
        {
            get { return _countryCode; }
            set { SetProperty(ref _countryCode, value); }
        }
        public bool IsVerified
        {
            get { return _isVerified; }
            set { SetProperty(ref _isVerified, value); }
        }
        public string FullName
        {
            get { return _fullName; }
            set { SetProperty(ref _fullName, value); }
        }
    }
}
