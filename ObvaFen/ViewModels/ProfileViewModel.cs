/*
 * Backs the profile page with the user's profile and number, read from the ProfileManager and
 * MessageManager singletons when the page is built. It also has an edit flag that starts false and
 * a balance string that starts null; every property notifies bindings through SetProperty.
 */
using ObvaFen.Models;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using ObvaFen.Views;
using System.Net.Http;
using Xamarin.Forms;

namespace ObvaFen.ViewModels
{
    public class ProfileViewModel : BaseViewModel
    {
        private MyProfileModel _myProfile;
        private MyNumberModel _myNumber;
        private bool _isEdit = false;
        private string _balance;

        public MyProfileModel MyProfile
        {
            get => _myProfile;
            set
            {
                SetProperty(ref _myProfile, value);
            }
        }
        public MyNumberModel MyNumber
        {
            get => _myNumber;
            set
            {
                SetProperty(ref _myNumber, value);
            }
        }
        public bool IsEdit
        {
            get => _isEdit;
            set
            {
                SetProperty(ref _isEdit, value);
            }
        }

        public string Balance
        {
            get => _balance;
            set
            {
                SetProperty(ref _balance, value);
            }
        }


        /// <summary>
        /// Nothing here sets Balance or IsEdit; they keep their initial values until assigned from
        /// outside.
        /// </summary>
        public ProfileViewModel()
        {
            MyProfile = ProfileManager.GetInstance().MyProfileView;
            MyNumber = MessageManager.GetInstance().MyNumber;
        }

    }
}
