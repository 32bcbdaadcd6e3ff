using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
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

        public double DefaultHeight { get; set; }

        public bool IsSlideOpen { get; set; }
    }
}
