/*
 * Builds the list-row template for a contact's phone numbers, as a factory that creates fresh
 * views for each cell. Each row is a RelativeLayout holding a separator line, a horizontal
 * flag/type/number strip, an availability line and a round call button with an expand arrow to its
 * left. Most bindings resolve against the row's item. The call command comes from the page's
 * PhoneBook object and receives the item itself as its parameter.
 */
using System.Collections.Generic;
using ObvaFen.CustomRenders;
using FFImageLoading.Svg.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
	public partial class PhoneBookPage : ContentPage
	{
		private DataTemplate CreatePhoneNumberTemplate()
		{
			// The lambda runs once per realized cell, so no view instance is shared between rows.
			return new DataTemplate(() =>
			{
				var grid = new RelativeLayout
				{
					VerticalOptions = LayoutOptions.Start,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					Margin = new Thickness(0, 5, 0, 5)
				};

				// Page resources are checked first and the application resources second, so a
				// page-level converter takes precedence.
				var inverseBoolConverter = (IValueConverter)(Resources.TryGetValue("InverseBoolConvert", out var resource)
					? resource
					: Application.Current.Resources["InverseBoolConvert"]);
				// A row whose item has IsDeleted true is hidden rather than removed from the list.
				grid.SetBinding(IsVisibleProperty, new Binding("IsDeleted", converter: inverseBoolConverter));

				// The separator's BindingContext is the grid rather than the item, so its Width
				// binding below tracks the row's actual laid-out width.
				var rowSpace = new BoxView
				{
					HeightRequest = 1,
					Color = Color.FromRgb(220, 220, 220),
					BindingContext = grid,

				};


				rowSpace.SetBinding(WidthRequestProperty, new Binding("Width"));

				// The `* 0` factors pin the separator to the row's top-left corner regardless of
				// parent size.
				RelativeLayout.SetXConstraint(rowSpace, Constraint.RelativeToParent(parent => parent.Width * 0));

				RelativeLayout.SetYConstraint(rowSpace, Constraint.RelativeToParent(parent => parent.Height * 0));

				((ICollection<View>)grid.Children).Add(rowSpace);

				var numberWithTypeStack = new StackLayout
				{
					Orientation = StackOrientation.Horizontal
				};

				// The strip sits 12 in from the left and 11 down from the top.
				RelativeLayout.SetXConstraint(numberWithTypeStack, Constraint.RelativeToParent(parent => parent.Width * 0 + 12));

				RelativeLayout.SetYConstraint(numberWithTypeStack, Constraint.RelativeToParent(parent => parent.Height * 0 + 11));

				var numberFlag = new Image
				{
					WidthRequest = 30,
					HeightRequest = 20
				};
				numberFlag.SetBinding(Image.SourceProperty, "Flag");
				numberWithTypeStack.Children.Add(numberFlag);

				var typeFrame = new Frame
				{
					BorderColor = Color.FromRgb(180, 180, 180),
					CornerRadius = 4,
					Padding = 4,
					BackgroundColor = Color.White,
					HasShadow = false
				};
				typeFrame.Content = new Label
				{
					TextColor = Color.FromRgb(150, 150, 150),
					FontSize = 11
				};
				typeFrame.Content.SetBinding(Label.TextProperty, "PhoneTypeString");
				numberWithTypeStack.Children.Add(typeFrame);

				var numberLabel = new Label
				{
					HorizontalOptions = LayoutOptions.Fill,
					TextColor = Color.FromRgb(90, 90, 90),
					FontSize = 12,
					FontAttributes = FontAttributes.Bold,
					VerticalOptions = LayoutOptions.CenterAndExpand
				};
				numberLabel.SetBinding(Label.TextProperty, "FormattedNumber");
				numberWithTypeStack.Children.Add(numberLabel);

				((ICollection<View>)grid.Children).Add(numberWithTypeStack);

				var availableText = new Label
				{
					TextColor = Color.FromRgb(150, 150, 150),
					FontSize = 12
				};
				availableText.SetBinding(Label.TextProperty, "AvailableText");
				// The availability text shows only once the item reports IsCalculated.
				availableText.SetBinding(Label.IsVisibleProperty, "IsCalculated");

				RelativeLayout.SetXConstraint(availableText, Constraint.RelativeToView(numberWithTypeStack, (parent, view) => view.X * 0 + 12));

				// Y is the strip's height plus 16, not its Y; a 24-high strip puts this text at
				// 40. X is always 12, matching the strip.
				RelativeLayout.SetYConstraint(availableText, Constraint.RelativeToView(numberWithTypeStack, (parent, view) => view.Height * 1 + 16));

				((ICollection<View>)grid.Children).Add(availableText);

				var callLayout = new RelativeLayout
				{
					WidthRequest = 40,
					HeightRequest = 40
				};

				var expand = new SvgCachedImage
				{
					Source = "drop_down.svg",
					WidthRequest = 15,
					HeightRequest = 15
				};

				expand.SetBinding(Image.IsVisibleProperty, "IsExpandable");
				expand.SetBinding(Image.RotationProperty, "Rotate");

				// The arrow is placed relative to callLayout, so it moves with the button. Its Y
				// offset of 12.5 plus half its 15 height gives 20, which vertically centers it on
				// the 40-high button.
				RelativeLayout.SetXConstraint(expand, Constraint.RelativeToView(callLayout, (parent, view) => view.X * 1 - 20));

				RelativeLayout.SetYConstraint(expand, Constraint.RelativeToView(callLayout, (parent, view) => view.Y * 1 + 12.5));
				((ICollection<View>)grid.Children).Add(expand);

				// With a row width of 360, the call area's X is 315, leaving 5 on the right; the
				// arrow then sits at X 295.
				RelativeLayout.SetXConstraint(callLayout, Constraint.RelativeToParent(parent => parent.Width * 1 - 45));

				RelativeLayout.SetYConstraint(callLayout, Constraint.RelativeToParent(parent => parent.Height * 0 + 11));
				
				// CornerRadius 20 on a 40×40 button makes it a circle.
				var callButton = new LongClickButton
				{
					WidthRequest = 40,
					HeightRequest = 40,
					BackgroundColor = Color.White,
					CornerRadius = 20
				};

				callButton.SetBinding(Button.CommandProperty, new Binding("CallContactCmd", source: PhoneBook));
				// "." passes the whole row item as the command parameter.
				callButton.SetBinding(Button.CommandParameterProperty, ".");

				RelativeLayout.SetXConstraint(callButton, Constraint.RelativeToParent(parent => parent.Width * 0 + 0));

				RelativeLayout.SetYConstraint(callButton, Constraint.RelativeToParent(parent => parent.Height * 0 + 0));

				((ICollection<View>)callLayout.Children).Add(callButton);

				// InputTransparent lets taps reach the button beneath. The 32-pixel icon at offset
				// 4 is centered in the 40-pixel button (4 + 32 + 4).
				var callImage = new SvgCachedImage
				{
					Source = "call_bttn.svg",
					InputTransparent = true,
					WidthRequest = 32,
					HeightRequest = 32
				};

				RelativeLayout.SetXConstraint(callImage, Constraint.RelativeToParent(parent => parent.Width * 0 + 4));

				RelativeLayout.SetYConstraint(callImage, Constraint.RelativeToParent(parent => parent.Height * 0 + 4));
				((ICollection<View>)callLayout.Children).Add(callImage);

				((ICollection<View>)grid.Children).Add(callLayout);

				var viewCell = new ViewCell
				{
					View = grid
				};

				return viewCell;
			});
		}
	}
}
