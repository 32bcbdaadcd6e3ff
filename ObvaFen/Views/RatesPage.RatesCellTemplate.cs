/*
 * Builds the item template for the rates list. Each cell is a RatesViewCell wrapping a
 * RelativeLayout with a flag image, a country name label and a nested rates list, all bound to the
 * cell's item. The nested list draws each rate with the template passed in, and its height comes
 * from the item's Height rather than from its rows.
 */
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
	public partial class RatesPage : ContentPage
	{
	    /// <summary>
	    /// Static, so one value is shared by every RatesPage instance.
	    /// </summary>
	    public static bool fromServiceChange { get; set; }
        private RatesStore apiService;
        private Error currentError;

		public static int SKU { get; set; }
	    public static int rid { get; set; }

        private static DataTemplate CreateRatesCellTemplate(DataTemplate rateTemplate)
        {
            return new DataTemplate(() =>
            {
                var cell = new RatesViewCell();
                // A new scope is made inside the factory for each cell, so the "Flag" and
                // "RatesView" names in one cell never clash with those in another.
                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(cell, nameScope);

                var layout = new RelativeLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(12)
                };

                var flag = new Image
                {
                    WidthRequest = 30,
                    HeightRequest = 20,
                    StyleId = "Flag"
                };
                nameScope.RegisterName("Flag", flag);
                flag.SetBinding(Image.SourceProperty, "FlagPath");
                // The flag has a fixed offset of 20,15, and the label and nested list are placed
                // relative to it.
                layout.Children.Add(flag,
                    Constraint.RelativeToParent(parent => 20),
                    Constraint.RelativeToParent(parent => 15));

                var countryName = new Label
                {
                    HeightRequest = 25,
                    FontSize = 16,
                    TextColor = Color.Black,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                countryName.SetBinding(Label.TextProperty, "CountryName");
                // The text starts 40 units right of the flag's X. With the flag at x=20 and 30
                // wide, the text begins at x=60, leaving a 10-unit gap.
                layout.Children.Add(countryName,
                    Constraint.RelativeToView(flag, (parent, view) => view.X + 40),
                    Constraint.RelativeToParent(parent => 18));

                var ratesView = new NotScrollableListView
                {
                    HasUnevenRows = true,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Never,
                    BackgroundColor = Color.FromRgb(243, 243, 243),
                    HorizontalOptions = LayoutOptions.Start,
                    SelectionMode = ListViewSelectionMode.None,
                    SeparatorVisibility = SeparatorVisibility.None,
                    ItemTemplate = rateTemplate,
                    StyleId = "RatesView"
                };
                nameScope.RegisterName("RatesView", ratesView);
                ratesView.SetBinding(ListView.ItemsSourceProperty, "Rates");
                // The nested list does not scroll, so each item must supply a Height big enough
                // for all of its rows.
                ratesView.SetBinding(VisualElement.HeightRequestProperty, "Height");
                // The list goes at the flag's Y + 30. With the flag at y=15 and 20 high, that is
                // y=45, 10 units below the flag. It spans the full parent width from x=0.
                layout.Children.Add(ratesView,
                    Constraint.RelativeToParent(parent => 0),
                    Constraint.RelativeToView(flag, (parent, view) => view.Y + 30),
                    Constraint.RelativeToParent(parent => parent.Width));

                cell.View = layout;
                return cell;
            });
        }

    }
}
