using System.ComponentModel;
using System.Windows.Input;
using ObvaFen.CustomRenders;
using ObvaFen.Views;
using Xamarin.Forms;

namespace ObvaFen.ViewModels
{
    /// <summary>
    /// The state of a page's slide-out dial pad. A page binds the pad's DefaultHeightProperty to
    /// DefaultHeight and its IsSlideOpenProperty to IsSlide; the commands open and close it.
    /// Built with the pad, the page's add-contact button and its flag, it works on the pad directly
    /// and hides the button and the flag while the pad is open.
    /// </summary>
    public class KeyboardViewModel : BaseViewModel
    {
        private double _defaultHeight;
        private bool _isSlide;

        private readonly PhoneKeyboardCustom _keyboard;
        private readonly LongClickButton _addContact;
        private readonly Image _flag;

        /// <summary>
        /// The page height: the pad starts moved down by it, off-screen.
        /// </summary>
        public double DefaultHeight
        {
            get => _defaultHeight;
            set
            {
                SetProperty(ref _defaultHeight, value);
            }
        }

        /// <summary>
        /// True while the pad is open.
        /// </summary>
        public bool IsSlide
        {
            get => _isSlide;
            set
            {
                SetProperty(ref _isSlide, value, onChanged: ShowPageButtons);
            }
        }

        public ICommand SlideOpenCommand { get; }

        public ICommand CloseTappedCommand { get; }

        /// <summary>
        /// Run on each key tap of the pad: a pad in use is an open pad.
        /// </summary>
        public ICommand ButtonTappedCommand { get; }

        public KeyboardViewModel()
        {
            SlideOpenCommand = new Command(() => SetSlide(true));
            CloseTappedCommand = new Command(() => SetSlide(false));
            ButtonTappedCommand = new Command(() =>
            {
                if (!IsSlide)
                    SetSlide(true);
            });
        }

        public KeyboardViewModel(PhoneKeyboardCustom keyboard, LongClickButton addContact, Image flag) : this()
        {
            _keyboard = keyboard;
            _addContact = addContact;
            _flag = flag;

            // Follows the pad, whichever view model or binding opens or closes it.
            _keyboard.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
            {
                if (e.PropertyName == PhoneKeyboardCustom.IsSlideOpenProperty.PropertyName)
                    IsSlide = _keyboard.IsSlideOpen;
            };
        }

        private void SetSlide(bool isOpen)
        {
            IsSlide = isOpen;
            // A pad bound to another view model hears of it through the pad itself.
            if (_keyboard != null)
                _keyboard.IsSlideOpen = isOpen;
        }

        private void ShowPageButtons()
        {
            if (_addContact != null)
                _addContact.IsVisible = !_isSlide;
            if (_flag != null)
                _flag.IsVisible = !_isSlide;
        }
    }
}
