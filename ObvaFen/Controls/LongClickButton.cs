/*
 * The tap path is wired once in the constructor through a gesture recognizer, while the long-press
 * path has no recognizer here and waits for an outside caller of SendLongClicked. Both paths read
 * the bindable properties at the moment of the gesture, so a rebinding takes effect on the next
 * press without rewiring anything.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace ObvaFen.Controls
{
    /// <summary>
    /// A tappable frame around CenterElement: a tap runs Command with CommandParameter, a long
    /// click runs LongClickCommand while CommandLongClickEnabled.
    /// </summary>
    public class LongClickButton : ContentView
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(LongClickButton));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(LongClickButton));

        public static readonly BindableProperty LongClickCommandProperty =
            BindableProperty.Create(nameof(LongClickCommand), typeof(ICommand), typeof(LongClickButton));

        /// <summary>
        /// Defaults to false, so long presses are ignored until this is set explicitly.
        /// </summary>
        public static readonly BindableProperty CommandLongClickEnabledProperty =
            BindableProperty.Create(nameof(CommandLongClickEnabled), typeof(bool), typeof(LongClickButton), false);

        public LongClickButton()
        {
            var tap = new TapGestureRecognizer();
            // Command and CommandParameter are read when the tap fires, not captured here, and a
            // null Command makes the tap do nothing.
            tap.Tapped += (sender, e) => Command?.Execute(CommandParameter);
            GestureRecognizers.Add(tap);
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public ICommand LongClickCommand
        {
            get { return (ICommand)GetValue(LongClickCommandProperty); }
            set { SetValue(LongClickCommandProperty, value); }
        }

        public bool CommandLongClickEnabled
        {
            get { return (bool)GetValue(CommandLongClickEnabledProperty); }
            set { SetValue(CommandLongClickEnabledProperty, value); }
        }

        /// <summary>
        /// Not bindable: it is just another name for Content, so setting it replaces whatever the
        /// button shows.
        /// </summary>
        public View CenterElement
        {
            get { return Content; }
            set { Content = value; }
        }

        /// <summary>
        /// Called by the platform when the finger is held down.
        /// </summary>
        public void SendLongClicked()
        {
            // With the flag off, or with LongClickCommand null, nothing runs.
            if (CommandLongClickEnabled)
            {
                LongClickCommand?.Execute(CommandParameter);
            }
        }
    }
}
