using Xamarin.Forms;

namespace ObvaFen.Services.singltones
{
    /// <summary>
    /// Turns percentages of the screen into sizes, from the screen size that Xamarin.Forms gives:
    /// the main page once it is laid out, otherwise the device's scaled screen size.
    /// </summary>
    public class SizeCustomizManager
    {
        private static SizeCustomizManager instance;

        private SizeCustomizManager()
        {

        }

        public static SizeCustomizManager GetInstance()
        {
            if (instance == null)
            {
                lock (MessageManager.objToSync)
                {
                    if (instance == null)
                    {
                        instance = new SizeCustomizManager();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// The given percentage of the screen height; 10 on a 640 high screen gives 64.
        /// </summary>
        public double PercentageToHeight(double percentage)
        {
            var page = Application.Current?.MainPage;
            double height = page != null && page.Height > 0 ? page.Height : Device.Info.ScaledScreenSize.Height;
            return height * percentage / 100;
        }
    }
}
