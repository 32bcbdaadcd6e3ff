using Xamarin.Forms;

namespace ObvaFen.Views
{
    public partial class RatesPage : ContentPage
    {
        /// <summary>
        /// The rates list's row: the country cell of CreateRatesCellTemplate, listing its rates with
        /// root's CreateRateItemTemplate. root must be set before the first row is made.
        /// </summary>
        public class RateCellTemplate
        {
            public RatesPage root;

            private DataTemplate _cellTemplate;

            public object LoadDataTemplate()
            {
                if (_cellTemplate == null)
                    _cellTemplate = CreateRatesCellTemplate(root.CreateRateItemTemplate());
                return _cellTemplate.CreateContent();
            }
        }
    }
}
