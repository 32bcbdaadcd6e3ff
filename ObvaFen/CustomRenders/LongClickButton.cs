using System.Windows.Input;
using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    /// <summary>
    /// A round button under an input-transparent icon; BackGroundClickCommand runs on each click.
    /// </summary>
    public class LongClickButton : Button
    {
        public ICommand BackGroundClickCommand { get; set; }

        public LongClickButton()
        {
            Clicked += (sender, e) => BackGroundClickCommand?.Execute(null);
        }
    }
}
