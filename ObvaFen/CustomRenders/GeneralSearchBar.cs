using Xamarin.Forms;

namespace ObvaFen.CustomRenders
{
    public class GeneralSearchBar : SearchBar
    {
        /// <summary>
        /// Names of the item fields a search matches.
        /// </summary>
        public string[] Fields { get; private set; } = new string[0];

        public void SetFields(params string[] fields)
        {
            Fields = fields;
        }

        /// <summary>
        /// Runs the bar's search with the given text, as the search key does.
        /// </summary>
        public void search(string text)
        {
            if (SearchCommand?.CanExecute(text) == true)
            {
                SearchCommand.Execute(text);
            }
        }
    }
}
