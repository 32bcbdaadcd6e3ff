/*
 * Wraps a single ActivityIndicator and forwards two bindable properties to it: ShowStartAnimation
 * drives its IsRunning and Color drives its colour.
 */
using Xamarin.Forms;

namespace ObvaFen.Controls
{
    /// <summary>
    /// A spinner that runs from the start when ShowStartAnimation is set.
    /// </summary>
    public class ActivityIndicatorView : ContentView
    {
        /// <summary>
        /// The changed callback fires only when the value actually changes, so the default false is
        /// never pushed, and the inner indicator keeps its own starting state until the first real
        /// change.
        /// </summary>
        public static readonly BindableProperty ShowStartAnimationProperty =
            BindableProperty.Create(nameof(ShowStartAnimation), typeof(bool), typeof(ActivityIndicatorView), false,
                propertyChanged: (bindable, oldValue, newValue) => ((ActivityIndicatorView)bindable)._indicator.IsRunning = (bool)newValue);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(ActivityIndicatorView), Color.Default,
                propertyChanged: (bindable, oldValue, newValue) => ((ActivityIndicatorView)bindable)._indicator.Color = (Color)newValue);

        /// <summary>
        /// Created by a field initializer, so it exists before any property callback can reach it.
        /// </summary>
        private readonly ActivityIndicator _indicator = new ActivityIndicator();

        public ActivityIndicatorView()
        {
            Content = _indicator;
        }

        public bool ShowStartAnimation
        {
            get { return (bool)GetValue(ShowStartAnimationProperty); }
            set { SetValue(ShowStartAnimationProperty, value); }
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }
    }
}
