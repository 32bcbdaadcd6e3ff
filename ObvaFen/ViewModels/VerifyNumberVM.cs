/*
 * Carries one bindable IsClicked flag, false at start, that raises a change notification through
 * SetProperty when set.
 */
using ObvaFen.Models;
using ObvaFen.Services.singltones;
using Xamarin.Forms;

namespace ObvaFen.ViewModels
{
    public class VerifyNumberVM : BaseViewModel
    {
        private bool _isClicked = false;
        public bool IsClicked
        {
            get => _isClicked;
            set
            {
                SetProperty(ref _isClicked, value);
            }
        }
        public VerifyNumberVM()
        {
            
        }
    }
}
