using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneKeyboardCustom : ContentView
    {
        /// <summary>
        /// Binds two-way by default, so a screen bound to DefaultHeight gets the value back without
        /// setting a binding mode; DefaultHeightChanged runs on every change.
        /// </summary>
        public static readonly BindableProperty DefaultHeightProperty = BindableProperty.Create(nameof(DefaultHeight), typeof(double), typeof(PhoneKeyboardCustom),
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: DefaultHeightChanged);

        /// <summary>
        /// Two-way by default so other screens can both open or close the keypad and see its
        /// current state; SlideOpenClose runs on every change.
        /// </summary>
        public static readonly BindableProperty IsSlideOpenProperty = BindableProperty.Create(nameof(IsSlideOpen), typeof(bool), typeof(PhoneKeyboardCustom),
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: SlideOpenClose);

        /// <summary>
        /// Run after each key of the pad is tapped, with the key's text as parameter.
        /// </summary>
        public ICommand TappedCommand { get; set; }

        /// <summary>
        /// Run when the pad is swiped down, to close it.
        /// </summary>
        public ICommand CloseCommand { get; set; }

        /// <summary>
        /// Raised when the pad is swiped down.
        /// </summary>
        public event EventHandler SwipeDown;

        private void KeyTapped(object sender, EventArgs e)
        {
            TappedCommand?.Execute((sender as Button)?.Text);
        }

        private void PadSwipedDown(object sender, SwipedEventArgs e)
        {
            SwipeDown?.Invoke(this, EventArgs.Empty);
            CloseCommand?.Execute(null);
        }
    }
}
