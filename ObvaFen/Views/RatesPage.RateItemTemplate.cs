#pragma warning disable 1591

using Xamarin.Forms;

namespace ObvaFen.Views {
	
	
	public partial class RatesPage : ContentPage {
		
		private DataTemplate CreateRateItemTemplate() {
			return new DataTemplate(() => {
				var sellTypeLabel = new Label {
					FontSize = 16d,
					HeightRequest = 22d,
					TextColor = Color.Black,
					HorizontalOptions = LayoutOptions.StartAndExpand,
					Margin = new Thickness(30d, 0d, 5d, 5d),
					VerticalOptions = LayoutOptions.Center,
					LineBreakMode = LineBreakMode.HeadTruncation
				};
				sellTypeLabel.SetBinding(Label.TextProperty, new Binding("SellType"));

				var costLabel = new Label {
					FontSize = 16d,
					HeightRequest = 20d,
					Margin = new Thickness(0d, 0d, 20d, 0d),
					TextColor = Color.Black,
					FontAttributes = FontAttributes.Bold,
					MinimumWidthRequest = 40d,
					HorizontalTextAlignment = TextAlignment.Start,
					HorizontalOptions = LayoutOptions.EndAndExpand,
					VerticalOptions = LayoutOptions.Center
				};
				costLabel.SetBinding(Label.TextProperty, new Binding("Cost"));

				var rowLayout = new StackLayout {
					VerticalOptions = LayoutOptions.Start,
					BackgroundColor = Color.Transparent,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Margin = new Thickness(0d, 10d, 0d, 5d),
					Orientation = StackOrientation.Horizontal
				};
				rowLayout.Children.Add(sellTypeLabel);
				rowLayout.Children.Add(costLabel);

				return new ViewCell {
					View = rowLayout
				};
			});
		}
	}
}
#pragma warning restore 1591
