/*
 * A centred label whose text follows the bindable Caption property through its change callback.
 */
using Xamarin.Forms;

namespace ObvaFen.Views
{
    /// <summary>
    /// A caption line shown under the loading spinner.
    /// </summary>
    public class CustomViewBase : ContentView
    {
        /// <summary>
        /// The callback fires only on a change, so the label starts with its own empty text rather
        /// than receiving the default.
        /// </summary>
        public static readonly BindableProperty CaptionProperty =
            BindableProperty.Create(nameof(Caption), typeof(string), typeof(CustomViewBase), "",
                propertyChanged: (bindable, oldValue, newValue) => ((CustomViewBase)bindable)._label.Text = (string)newValue);

        private readonly Label _label = new Label { HorizontalTextAlignment = TextAlignment.Center };

        public CustomViewBase()
        {
            Content = _label;
        }

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }
    }
}
