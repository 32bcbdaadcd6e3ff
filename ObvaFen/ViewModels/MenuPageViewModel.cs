/*
 * Exposes the user's profile and own number to the menu page. Both are taken from the
 * ProfileManager and MessageManager singletons once, in the constructor.
 */
using ObvaFen.Models;
using ObvaFen.Services.singltones;

namespace ObvaFen.ViewModels
{
    public class MenuPageViewModel : BaseViewModel
    {

        private MyProfileModel _myProfile;
        private MyNumberModel _myNumber;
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

        public MenuPageViewModel()
        {
            // Read once; if a manager later holds a new object, this property keeps the old one
            // until it is assigned again.
            MyProfile = ProfileManager.GetInstance().MyProfileView;
            MyNumber = MessageManager.GetInstance().MyNumber;
        }


    }
}
