/*
 * Bindable state for the settings page: a balance string and a flag for whether the contact
 * chooser is open, which starts false. Both notify bindings through SetProperty.
 */
namespace ObvaFen.ViewModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private string _balance;
        private bool _isContactsChooseOpened = false;

        public bool IsContactsChooseOpened
        {
            get => _isContactsChooseOpened;
            set
            {
                SetProperty(ref _isContactsChooseOpened, value);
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


        public SettingsViewModel()
        {

        }
    }
}
