/*
 * Runs the phone book page's lifecycle. Each time the page appears, it marks the book open, hooks
 * the view model's server callback and shows the balance. It then refreshes the list, history and
 * calls, loads device contacts into the database and offers a sync when stored contacts lack a
 * prefix. Loading is guarded by a busy flag kept in AppSettingsService: a load started while the
 * flag is set is turned away with an alert, and a finally block clears the flag. The
 * ContactServices refresh event and the callback are hooked on appearing and released on
 * disappearing. A recent-call cell is also built in code with its own name scope.
 */
using Acr.UserDialogs;
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace ObvaFen.Views
{
    public partial class PhoneBookPage : ContentPage
    {
        /// <summary>
        /// Null when the binding context is not a ContactsViewModel, so callers must check before
        /// use.
        /// </summary>
        public ContactsViewModel Model => BindingContext as ContactsViewModel;
        public ObservableCollection<object> _selectedItems;
        /// <summary>
        /// Loading runs in this order: permission, then the busy flag, then device contacts into
        /// the database. The caller awaits it so that the database is filled before SyncContacts
        /// reads from it.
        /// </summary>
        public async Task LoadContacts()
        {
            var permissions = new PermissionsService();
            // Without contacts permission the flag is cleared and the user is asked; refused, the
            // method returns and nothing loads on this pass; the next OnAppearing asks again.
            if (!await permissions.CheckPermission(Plugin.Permissions.Abstractions.Permission.Contacts))
            {
                // The busy flag is reset before asking, so a flag left set cannot block the load
                // once permission is granted.
                AppSettingsService.SetContactSettings(false);
                if (!await permissions.RequestPermissions(Plugin.Permissions.Abstractions.Permission.Contacts, "Contact is required", "Grant Permission", "Please, give the application permission to access the contacts list. Otherwise, contact services will not work properly."))
                    return;
            }
            else
            {
                // With permission already granted, the flag is cleared when
                // ContactSettingsWasRunOnce reports false, so the busy check below does not stop
                // that load.
                if (!AppSettingsService.ContactSettingsWasRunOnce())
                    AppSettingsService.SetContactSettings(false);
            }

            // The flag set means another load or sync holds it. This caller alerts and returns
            // before the try block, so the finally does not clear a flag it does not own.
            if (AppSettingsService.GetContactSettings())
            {
                await UserDialogs.Instance.AlertAsync("It's contacts loading or sync now. Please, wait.", "Please, wait");
                return;
            }
            else
                AppSettingsService.SetContactSettings(true);
            
            try
            {
                UserDialogs.Instance.ShowLoading("Load phone book...");
                // Loaded is set only when LoadPhoneBook reports success, but the contacts are read
                // and stored below in either case.
                if (await phoneContactsView.List.LoadPhoneBook(screenProgressBar))
                    phoneContactsView.Loaded = true;

                // Whatever the list holds is written to the database, even an empty array.
                // SyncContacts later reads these rows back.
                var contacts = phoneContactsView.List.GetContacts();
                await App.DB.AddPhoneContactsAsync(contacts);
                // One number containing "+" is enough. For example, three contacts with one "+44…"
                // number turn the without-prefix state off; with none, the state is left as it
                // was.
                if (contacts.Length > 0 && contacts.Any(c => c.DisplayNumber.Contains("+")))
                {
                    AppSettingsService.SetContactsWithoutPrefixState(false);
                }
            }
            finally
            {
                // Clears the busy flag and the overlay, also when a step above throws.
                AppSettingsService.SetContactSettings(false);
                UserDialogs.Instance.HideLoading();
            }
            // Reached only when the load finished without an exception and without an early
            // return.
            VersionTracking.SetCurrentBuildAsFirstInstallIfUndefined();
        }

        /// <summary>
        /// async void, so OnAppearing does not wait for it. The dialog and navigation may happen
        /// after the rest of OnAppearing has run.
        /// </summary>
        public async void SyncContacts()
        {
            var contactsWithoutPrefix = await App.DB.GetPhoneContactsWithoutPrefixAsync();
            // Nothing happens unless the database holds at least one contact without a prefix.
            if (contactsWithoutPrefix.Count > 0)
            {
                // The list is rebound from the database before the dialog, so it shows the stored
                // rows while the user reads the alert.
                phoneContactsView.List.ContactsList.ItemsSource = new ObservableCollection<PhoneBookItemModel>(await App.DB.GetPhoneContactsAsync());
                string dialogTitle = "Synchronization allows to increase app speed";
                string dialogDesc = "For correct work 'PhoneBook Cent' need permission 'CALL_PHONE'. Please allow permission on next screen.";
                await UserDialogs.Instance.AlertAsync(dialogDesc, dialogTitle);
                // Navigation goes through the application's main page rather than this page,
                // passing InstanceType.NEW and the dial code from CountryCodes.
                await App.Current.MainPage.Navigation.PushAsync(new ContactsSyncPage(InstanceType.NEW, CountryCodes.DIAL_CODE));
            }
        }
        protected async override void OnAppearing()
        {
            // The book is open: App.OnResume refreshes the data from now on.
            Services.singltones.MessageManager.GetInstance().IsBookOpened = true;
            base.OnAppearing();
            // The server's contacts and calls come through the callback while the page is shown;
            // what came while it was not is loaded here.
            _viewModel.RegisterCallBack();
            // Formats with two decimals and the invariant culture, so a balance of 3.5 shows as
            // "$3.50" whatever the device locale.
            _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);
            RefreshContactList();
            _viewModel.RefreshHistoryCommand.Execute(null);
            CheckIfAreAnyCalls();
            OpenRequestedState();
            // Awaited so the contacts are in the database before SyncContacts queries it.
            await LoadContacts();
            SyncContacts();
            // Subscribed last and removed in OnDisappearing. Each appearance adds one handler and
            // each disappearance removes one.
            ContactServices.RefreshPhoneBookPage += ContactServices_RefreshPhoneBookPage;
        }

        /// <summary>
        /// Handles the ContactServices refresh event. It reloads the device list, rebinds it from
        /// the database and turns the without-prefix state off without checking any numbers.
        /// </summary>
        private async void ContactServices_RefreshPhoneBookPage()
        {
            if (await phoneContactsView.List.LoadPhoneBook(screenProgressBar))
                phoneContactsView.Loaded = true;
            // A new collection replaces the item source, so the list shows the database rows
            // rather than the loaded device list.
            phoneContactsView.List.ContactsList.ItemsSource = new ObservableCollection<PhoneBookItemModel>(await App.DB.GetPhoneContactsAsync());
            AppSettingsService.SetContactsWithoutPrefixState(false);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Paired with RegisterCallBack in OnAppearing, so the callback is not left attached
            // while the page is hidden.
            _viewModel.UnregisterCallBack();
            ContactServices.RefreshPhoneBookPage -= ContactServices_RefreshPhoneBookPage;
        }

        protected override bool OnBackButtonPressed()
        {
            // While the invite panel is open, back closes it and resets the search row. Returning
            // true consumes the press, so the page stays.
            if(phoneContactsView.stackLayoutInvite.IsVisible)
            {
                phoneContactsView.stackLayoutInvite.IsVisible = false;
                phoneContactsView.ShowSearch.ShowInRow = false;
                return true;
            }
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Builds the recent-call list cell in code. A row shows either the saved contact or an
        /// "Unsaved Contact" block, chosen by IsExist. Below it come the number with flag, type,
        /// date, minutes, price and a call button.
        /// </summary>
        private object LoadRecentDataTemplate()
        {
            object converter;
            // The page's resources are searched first, then the application's. If neither holds
            // the converter, it stays null and the bindings that pass it get no converter.
            if (!Resources.TryGetValue("InverseBoolConvert", out converter))
                Application.Current.Resources.TryGetValue("InverseBoolConvert", out converter);
            var inverseBoolConverter = converter as IValueConverter;
            // The commands of the open and call buttons bind to this element rather than to the
            // row item, so they reach the commands named OpenContact and CallRecentCmd on it.
            var phoneBook = FindByName("PhoneBook");

            var cell = new RecentViewCell();
            // Each cell gets its own name scope, so lookups of names such as "RecentView" inside
            // one cell find that cell's elements and not another row's.
            INameScope nameScope = new NameScope();
            NameScope.SetNameScope(cell, nameScope);
            void RegisterName(string name, Element element)
            {
                nameScope.RegisterName(name, element);
                // A StyleId already set is kept; otherwise the registered name also becomes the
                // StyleId.
                if (element.StyleId == null)
                    element.StyleId = name;
            }

            var cellLayout = new StackLayout
            {
                Margin = new Thickness(10),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromHex("#F3F3F3")
            };
            // The row height follows the item's Height property, so each item decides how tall its
            // cell is.
            cellLayout.SetBinding(VisualElement.HeightRequestProperty, "Height");

            var separatorLabel = new Label
            {
                TextColor = Color.FromHex("#969696"),
                FontSize = 13,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            separatorLabel.SetBinding(Label.TextProperty, "SeparatorText");
            separatorLabel.SetBinding(VisualElement.IsVisibleProperty, "IsTextSeparatorVisible");
            cellLayout.Children.Add(separatorLabel);

            var cardFrame = new Frame
            {
                CornerRadius = 20,
                BackgroundColor = Color.White,
                Padding = new Thickness(0),
                HasShadow = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var cardLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0, 10, 0, 22)
            };

            var contactLayout = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(12, 0, 12, 0)
            };
            // This block and the unsaved block below bind IsVisible to IsExist, one directly and
            // one through the inverse converter, so only one shows per row.
            contactLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsExist", BindingMode.TwoWay));

            var contactImage = new ImageCircle { WidthRequest = 50, HeightRequest = 50, Aspect = Aspect.AspectFill };
            contactImage.SetBinding(Image.SourceProperty, new Binding("ContactModel.ViewModel.PhotoSource", BindingMode.TwoWay));
            RegisterName("ContactImg", contactImage);
            contactLayout.Children.Add(contactImage, Constraint.Constant(0), Constraint.Constant(0));

            var nameLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 18,
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold
            };
            nameLabel.SetBinding(Label.TextProperty, "ContactModel.ViewModel.Name");
            // The name starts 15 past the 50-wide image, at 27% of its height (13.5 for 50). Its
            // width is the parent's width minus 110, which leaves room for the open button.
            contactLayout.Children.Add(nameLabel,
                Constraint.RelativeToView(contactImage, (parent, view) => view.Width + 15),
                Constraint.RelativeToView(contactImage, (parent, view) => view.Height * 0.27),
                Constraint.RelativeToParent(parent => parent.Width - 110));

            var openContactLayout = new RelativeLayout();
            var openContactButton = new LongClickButton { WidthRequest = 35, HeightRequest = 35, BackgroundColor = Color.White, CornerRadius = 20 };
            // The command comes from the PhoneBook element, and the parameter is the row's
            // ContactModel.ViewModel.
            openContactButton.SetBinding(Button.CommandProperty, new Binding("OpenContact", source: phoneBook));
            openContactButton.SetBinding(Button.CommandParameterProperty, "ContactModel.ViewModel");
            openContactLayout.Children.Add(openContactButton, Constraint.Constant(0), Constraint.Constant(0));
            var openContactIcon = new SvgCachedImage
            {
                Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("open_contact.svg"),
                InputTransparent = true,
                WidthRequest = 25,
                HeightRequest = 25
            };
            openContactIcon.Transformations.Add(new TintTransformation { HexColor = "#6d6d6d", EnableSolidColor = true });
            openContactLayout.Children.Add(openContactIcon, Constraint.Constant(5), Constraint.Constant(5));
            // Placed 35 from the right edge, matching the button's 35 width.
            contactLayout.Children.Add(openContactLayout,
                Constraint.RelativeToParent(parent => parent.Width - 35),
                Constraint.Constant(0));
            cardLayout.Children.Add(contactLayout);

            var unsavedLayout = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(12, 0, 12, 0)
            };
            unsavedLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsExist", BindingMode.TwoWay, inverseBoolConverter));

            var unsavedImage = new ImageCircle { WidthRequest = 50, HeightRequest = 50, Aspect = Aspect.AspectFill };
            // Unsaved rows show the item's DefaultAva instead of a contact photo.
            unsavedImage.SetBinding(Image.SourceProperty, "DefaultAva");
            RegisterName("ContactImgRec", unsavedImage);
            unsavedLayout.Children.Add(unsavedImage, Constraint.Constant(0), Constraint.Constant(0));

            var unsavedLabel = new Label
            {
                Text = "Unsaved Contact",
                LineBreakMode = LineBreakMode.TailTruncation,
                FontSize = 18,
                TextColor = Color.Black,
                FontAttributes = FontAttributes.Bold
            };
            unsavedLayout.Children.Add(unsavedLabel,
                Constraint.RelativeToView(unsavedImage, (parent, view) => view.Width + 15),
                Constraint.RelativeToView(unsavedImage, (parent, view) => view.Height * 0.27));
            cardLayout.Children.Add(unsavedLayout);

            var recentLayout = new RelativeLayout
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start
            };
            RegisterName("RecentView", recentLayout);

            // A 1-high line spanning the full width of the recent block separates it from the
            // contact row above.
            var separator = new BoxView { HeightRequest = 1, Color = Color.FromHex("#DCDCDC") };
            recentLayout.Children.Add(separator,
                Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent(parent => parent.Width));

            var numbersLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            RegisterName("NumbersLayout", numbersLayout);

            var numberFlag = new Image { WidthRequest = 30, HeightRequest = 20 };
            numberFlag.SetBinding(Image.SourceProperty, "Flag");
            RegisterName("NumberFlag", numberFlag);
            numbersLayout.Children.Add(numberFlag);

            var typeFrame = new Frame
            {
                BorderColor = Color.FromHex("#B4B4B4"),
                CornerRadius = 4,
                Padding = new Thickness(4),
                BackgroundColor = Color.White,
                HasShadow = false
            };
            // The phone type is shown only for saved contacts; unsaved rows hide the frame.
            typeFrame.SetBinding(VisualElement.IsVisibleProperty, "IsExist");
            RegisterName("TypeFrame", typeFrame);
            var typeLabel = new Label { TextColor = Color.FromHex("#969696"), FontSize = 11 };
            typeLabel.SetBinding(Label.TextProperty, "PhoneType");
            typeFrame.Content = typeLabel;
            numbersLayout.Children.Add(typeFrame);

            var numberLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.Fill,
                TextColor = Color.FromHex("#5A5A5A")
            };
            numberLabel.SetBinding(Label.TextProperty, "FormattedNumber");
            numbersLayout.Children.Add(numberLabel);
            // Numbers sit 12 in and 11 down. The details row below is positioned from this
            // layout's height.
            recentLayout.Children.Add(numbersLayout, Constraint.Constant(12), Constraint.Constant(11));

            var detailsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal
            };

            var dateLabel = new Label { FontSize = 11, TextColor = Color.Black, Margin = new Thickness(0, 0, 10, 0) };
            dateLabel.SetBinding(Label.TextProperty, "StringDate");
            detailsLayout.Children.Add(dateLabel);

            var minutesLabel = new Label { TextColor = Color.Black, FontSize = 11 };
            minutesLabel.SetBinding(Label.TextProperty, "Minutes");
            // Minutes, the "min." unit and the price are all hidden while IsRuntime is true.
            minutesLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRuntime", converter: inverseBoolConverter));
            detailsLayout.Children.Add(minutesLabel);

            var minutesUnitLabel = new Label { Text = "min.", FontSize = 11, TextColor = Color.Black, Margin = new Thickness(0, 0, 10, 0) };
            minutesUnitLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRuntime", converter: inverseBoolConverter));
            detailsLayout.Children.Add(minutesUnitLabel);

            var priceLabel = new Label { FontSize = 11, TextColor = Color.Black, Margin = new Thickness(0, 0, 10, 0) };
            priceLabel.SetBinding(Label.TextProperty, "Price");
            priceLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRuntime", converter: inverseBoolConverter));
            detailsLayout.Children.Add(priceLabel);

            recentLayout.Children.Add(detailsLayout,
                Constraint.Constant(12),
                Constraint.RelativeToView(numbersLayout, (parent, view) => view.Height + 16));

            var callLayout = new RelativeLayout();
            var callButton = new LongClickButton { WidthRequest = 40, HeightRequest = 40, BackgroundColor = Color.White, CornerRadius = 20 };
            callButton.SetBinding(Button.CommandProperty, new Binding("CallRecentCmd", source: phoneBook));
            // "." passes the row item itself to CallRecentCmd.
            callButton.SetBinding(Button.CommandParameterProperty, ".");
            callLayout.Children.Add(callButton, Constraint.Constant(0), Constraint.Constant(0));
            var callIcon = new SvgCachedImage
            {
                Source = (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("call_bttn.svg"),
                InputTransparent = true,
                WidthRequest = 32,
                HeightRequest = 32
            };
            callLayout.Children.Add(callIcon, Constraint.Constant(4), Constraint.Constant(4));
            // The call button sits 45 from the right edge, 40 wide plus a 5 gap, and aligns with
            // the number row at 11.
            recentLayout.Children.Add(callLayout,
                Constraint.RelativeToParent(parent => parent.Width - 45),
                Constraint.Constant(11));
            cardLayout.Children.Add(recentLayout);

            cardFrame.Content = cardLayout;
            cellLayout.Children.Add(cardFrame);
            cell.View = cellLayout;
            return cell;
        }
    }
}
