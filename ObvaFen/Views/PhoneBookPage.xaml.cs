/*
 * Code-behind for the phone book page: it shows the contacts, recent calls and search results held
 * by ContactsViewModel, opens a contact to view or edit, and places calls. A call starts either
 * from a row (CallNumber) or from the dial pad (CallNumberFromKeyboard). A row call online asks
 * the server for a forwarding number through MessageManager callbacks; offline, or when that
 * fails, it builds an access-number dial string. Both routes end in ShowCallTo or ShowHowItWorks
 * and then OpenDialogWindow, which records a runtime history entry and opens the dialer. The steps
 * share _numberToCall, _targetNumber, _lastCalledCountry and the _isCalled guard, and the page
 * reads navigation requests from CustomizerOfUIElements flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using ObvaFen.Components;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Interfaces;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using Plugin.Connectivity;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DevicePlatform = Xamarin.Essentials.DevicePlatform;
using ObvaFen.Helpers.SQL;
using Plugin.ContactService;
using Plugin.ContactService.Shared;
using System.Collections.Concurrent;
using FFImageLoading.Forms;
using System.Runtime.CompilerServices;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhoneBookPage
    {
        /// <summary>
        /// While true, ContactsViewModel leaves FoundedHistory alone so the results on screen are
        /// not overwritten.
        /// </summary>
        public static bool IsSearchOpened { get; set; }

        /// <summary>
        /// The page's binding context, created in the constructor; XAML bindings and this code work
        /// on the same instance.
        /// </summary>
        private ContactsViewModel _viewModel;
        /// <summary>
        /// Created near the end of the constructor, after the handlers that use it are attached;
        /// those handlers only read it when they run.
        /// </summary>
        private KeyboardViewModel _keyboardViewModel;
        /// <summary>
        /// _numberToCall is the exact text handed to the dialer (a forwarding number or an
        /// access-number dial string); _targetNumber is the number the user meant to reach,
        /// recorded in history and used by AccessNumberCall.
        /// </summary>
        private string _numberToCall, _targetNumber;
        /// <summary>
        /// Set only when the chosen number has a country, so a call without one keeps the previous
        /// value; cleared once a history entry has been recorded.
        /// </summary>
        private CountryFlagModel _lastCalledCountry;
        /// <summary>
        /// Kept so that NoApiAccess can abort the same request it sent.
        /// </summary>
        private EvlaViaPostModel _sendedModel;

        /// <summary>
        /// True means the how-it-works popup is skipped and the dialer step opens at once; it is
        /// loaded from and saved to the "isNeedShowHowIt" preference.
        /// </summary>
        private bool dontShowHowIt;
        /// <summary>
        /// Set while a call from a row is being prepared; cleared once it is dialled or cancelled.
        /// </summary>
        private bool _isCalled;

        /// <summary>
        /// Bound by the contact rows (x:Reference PhoneBook): the parameter is the ContactInfo to open.
        /// </summary>
        public ICommand OpenContact { get; }
        /// <summary>
        /// The number rows' call and long-click buttons: the parameter is the NumberItem.
        /// </summary>
        public ICommand CallAction { get; }
        /// <summary>
        /// The call buttons of the opened contact's numbers and of the search rows (NumberItem).
        /// </summary>
        public ICommand CallContactCmd { get; }
        /// <summary>
        /// The call button of a recent call row (HistoryCallViewModel).
        /// </summary>
        public ICommand CallRecentCmd { get; }

        public PhoneBookPage()
        {
            // The same ContactsViewModel instance serves as the binding context and as _viewModel.
            BindingContext = _viewModel = new ContactsViewModel();

            _selectedItems = new ObservableCollection<object>();

            // A null contact is ignored. IsNewNumber is cleared so that Cancel and Save treat the
            // contact as an edit, and its numbers are loaded before the overlay is shown.
            OpenContact = new Command<ContactInfo>(contact =>
            {
                if (contact == null)
                    return;
                _viewModel.OpenedContact = contact;
                _viewModel.IsNewNumber = false;
                contact.LoadAllNumbers();
                ContactView.IsVisible = true;
            });
            // The number rows and the contact and search call buttons share CallNumberItem.
            CallAction = new Command<NumberItem>(CallNumberItem);
            CallContactCmd = new Command<NumberItem>(CallNumberItem);
            // A recent row passes its target number, its country and, if it is linked to a
            // contact, that contact's view model, so the call screen can show the photo and name.
            CallRecentCmd = new Command<HistoryCallViewModel>(recent =>
            {
                if (recent != null)
                    CallNumber(recent.TargetNumber, recent.Country, recent.ContactModel?.ViewModel);
            });

            // The rows of the contacts' numbers and of the search results' numbers are built in
            // code; the XAML names them as resources.
            Resources.Add("PhoneNumberTemplate", CreatePhoneNumberTemplate());
            Resources.Add("SearchContactTemplate", new DataTemplate(LoadSearchContactTemplate));
            // Builds the XAML first, so the component only ever receives a fully built page; named
            // elements are null until this runs.
            InitializeComponent();
            // The component receives this page as its parent only if an instance already exists.
            if(PhoneBookComponent.Instance != null)
            PhoneBookComponent.Instance.ParentPage = this;

            // The stored flag means "don't show the how-it-works popup"; see CancelHowItWorks.
            dontShowHowIt = Preferences.Get("isNeedShowHowIt", false);
            // The checkbox starts from the stored flag, so dismissing the popup without touching
            // it keeps the setting unchanged.
            ShowAgainCheck.IsChecked = dontShowHowIt;

            // These three lists take their templates from methods rather than from XAML.
            RecentList.ItemTemplate = new DataTemplate(LoadRecentDataTemplate);
            CountryPicker.ItemTemplate = GetCountryTemplate();
            TypePicker.ItemTemplate = GetValueTemplate();

            // The view model calls back through these delegates to toggle the empty-list
            // placeholders. Both helpers marshal to the main thread, so they can be called from
            // any thread.
            _viewModel.CheckIfAreAnyContacts = CheckIfAreAnyContacts;
            _viewModel.CheckIfAreAnyCalls = CheckIfAreAnyCalls;

            // Back only hides the contact overlay; nothing is saved.
            BackButton.Clicked += (sender, e) => ContactView.IsVisible = false;
            EditButton.Clicked += (sender, e) => EditOpenedContact();
            // Cancel on a new contact discards it and closes the overlay. On an existing contact
            // it reverts the edits and leaves the overlay open in view mode. In both cases editing
            // is switched off and Back and Edit come back.
            CancelButton.Clicked += (sender, e) =>
            {
                if (_viewModel.IsNewNumber)
                {
                    _viewModel.OpenedContact.CancelCreate();
                    ContactView.IsVisible = false;
                }
                else
                    _viewModel.OpenedContact.CancelEdit();
                _viewModel.IsEnabled = false;
                HideContactButtons(false);
            };
            // A blank number is added, then the edit rows are rebuilt so that the new row appears.
            AddNumberButton.Clicked += (sender, e) =>
            {
                _viewModel.OpenedContact.AddNewNumber(new NumberItem());
                ShowNumbersEditView();
            };

            // The side menu is reached through the NavigationPage at the application root, whose
            // root page is the MainPage.
            MenuButton.Clicked += (sender, e) => ((Application.Current.MainPage as NavigationPage).RootPage as MainPage).ShowSideMenu();
            // The bottom bar sets the same flags as the other pages' buttons do before they come
            // here, and the page opens the state they name.
            AllContacts.Clicked += (sender, e) =>
            {
                // Contacts tab: the recent list is turned off before the state is reopened.
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                OpenRequestedState();
            };
            RecentCalls.Clicked += (sender, e) =>
            {
                // Recent tab: OpenRequestedState shows RecentView when this flag is set and no
                // search is open.
                CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
                OpenRequestedState();
            };
            AddContact.Clicked += (sender, e) =>
            {
                // Add contact: OpenRequestedState consumes IsAddClicked and opens an empty contact
                // in edit mode.
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                OpenRequestedState();
            };

            KeyboardOpen.Clicked += (sender, e) =>
            {
                // The dial pad slides open through its view model's command, not by setting the
                // view directly.
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };
            // Swiping the dial pad down closes it through the same command its close button uses.
            Keyboard.SwipeDown += (sender, e) => _keyboardViewModel.CloseTappedCommand.Execute(null);
            // The dial pad hands a LocalPhonePair it has already resolved to
            // CallNumberFromKeyboard.
            Keyboard.CallFromKeyboard = CallNumberFromKeyboard;
            _keyboardViewModel = new KeyboardViewModel();
            // DefaultHeight and IsSlide drive the dial pad through bindings; OnSizeAllocated keeps
            // DefaultHeight equal to the page height.
            Keyboard.SetBinding(PhoneKeyboardCustom.DefaultHeightProperty, new Binding("DefaultHeight", source: _keyboardViewModel));
            Keyboard.SetBinding(PhoneKeyboardCustom.IsSlideOpenProperty, new Binding("IsSlide", source: _keyboardViewModel));
        }

        /// <summary>
        /// On every layout pass, including a resize or rotation, the dial pad's default height
        /// follows the page height and its width matches the page width.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            _keyboardViewModel.DefaultHeight = height;
            Keyboard.WidthRequest = width;
        }

        /// <summary>
        /// A dial-pad call already carries the number to dial (local), the target (phone) and the
        /// display form (phoneMasked). There is no contact, so the photo and name are hidden.
        /// Unlike CallNumber, it neither checks nor sets _isCalled.
        /// </summary>
        public void CallNumberFromKeyboard(LocalPhonePair Number)
        {
            var number = new Label { Text = Number.phoneMasked, HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold, FontSize = 15 };
            if (Number.country != null)
                _lastCalledCountry = Number.country;
            // The shared fields and the views are updated on the main thread, after the dial pad
            // closes.
            Device.BeginInvokeOnMainThread(() =>
            {
                _targetNumber = Number.phone;
            
                _keyboardViewModel.CloseTappedCommand.Execute(null);
                _numberToCall = Number.local;
                CallPhoto.IsVisible = false;
                CallName.IsVisible = false;
                CMobileDiscr.Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to " + Number.phoneMasked + ".";
                ShowHowItWorks(number);
            });
        }

        /// <summary>
        /// When the user has opted out, the dialer step opens directly. Otherwise the number area
        /// is refilled with the given view and the popup is shown. A null view leaves the previous
        /// content in place.
        /// </summary>
        private void ShowHowItWorks(View numberView)
        {
            if (!dontShowHowIt)
            {
                if (numberView != null)
                {
                    NumberLayout.Children.Clear();
                    NumberLayout.Children.Add(numberView);
                }
                howPopup.IsVisible = true;
            }
            else
            {
                OpenDialogWindow();
            }
        }
    
        /// <summary>
        /// Dismissing stores the checkbox as the opt-out flag and clears _isCalled, so a new call
        /// can start from a row.
        /// </summary>
        private void CancelHowItWorks(object sender, EventArgs e)
        {
            dontShowHowIt = ShowAgainCheck.IsChecked;
            Preferences.Set("isNeedShowHowIt", dontShowHowIt);
            howPopup.IsVisible = false;
            _isCalled = false;
            Console.WriteLine("_iscalled cancel "+ _isCalled);
        }
    
        private void CallFromHowItWorks(object sender, EventArgs e)
        {
            // This reuses the dismiss logic to store the checkbox and hide the popup, then
            // continues to the dialer.
            CancelHowItWorks(null, null);
            OpenDialogWindow();
        }

        /// <summary>
        /// Each platform opens the dialer its own way; on any other platform this does nothing.
        /// </summary>
        private void OpenDialogWindow()
        {
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    // On iOS a runtime history entry is recorded on a background task, with zero
                    // minutes and price and a UTC time in invariant "yyyy-MM-ddTHH:mm:ss" form.
                    // Meanwhile the dialer opens at once. Any exception in the task is swallowed,
                    // and the list is then left unchanged.
                    Task.Run(async () => {
                        try
                        {
                            var history = await NumbersManager.GetInstance().AddRuntimeCallHistory(new CallHistoryMessageModel()
                            {
                                CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                                LocalNumber = _numberToCall,
                                TargetNumber =_targetNumber,
                                SellType = "",
                                CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                                CountryToISO = _lastCalledCountry?.ISO,
                                CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                                Minutes = 0,
                                Price = 0,
                                IsRuntime = true
                            });
                            // Cleared so that a later call with no country of its own does not
                            // reuse this one's.
                            _lastCalledCountry = null;

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // List changes must happen on the main thread; the new entry goes
                                // to the top and is also added to HistoryStore.
                                if (_viewModel.HistoryItems != null)
                                {
                                    var historyItem = new HistoryCallViewModel(history);
                                    _viewModel.HistoryItems.Insert(0, historyItem);
                            
                                    _viewModel.HistoryStore.AddItemAsync(historyItem);
                                
                                    if (_viewModel.HistoryItems.Count > 1)
                                    {
                                        // A day's separator shows only on the newest call of that
                                        // day. When the new call shares the calendar date of the
                                        // previous top row, the separator moves from that row to
                                        // the new one. When the list was empty, or the new call
                                        // starts a new day, the new row gets it.
                                        var testDate = historyItem.CallDateTime.Date - _viewModel.HistoryItems[1].CallDateTime.Date;
                                        // Example: if the previous top call and the new call fall
                                        // on the same date, Days is 0, so the new row takes the
                                        // separator and the old row loses it. If the previous call
                                        // was on the day before, Days is 1 and each row keeps its
                                        // own separator.
                                        if (testDate.Days == 0)
                                        {
                                            historyItem.IsTextSeparatorVisible = true;
                                            _viewModel.HistoryItems[1].IsTextSeparatorVisible = false;
                                        }
                                        else
                                            historyItem.IsTextSeparatorVisible = true;
                                    }
                                    else
                                        historyItem.IsTextSeparatorVisible = true;
                                
                                    // Inserting at index 0 moves every row down by one, so each
                                    // index is passed to the registered resize callback, when
                                    // there is one.
                                    for (var i = 0; i < _viewModel.HistoryItems.Count; i++)
                                    {
                                        if (CustomizerOfUIElements.GetInstance().ReloadSizeRecent != null)
                                            CustomizerOfUIElements.GetInstance().ReloadSizeRecent(i);
                                    }

                                    // Hides the "no calls" placeholder now that the list has an
                                    // entry.
                                    CheckIfAreAnyCalls();
                                }

                                // Offline, the search source is reloaded here as well.
                                if (!CrossConnectivity.Current.IsConnected)
                                    _viewModel.LoadSearchItems.Execute(null);
                            });
                        }
                        catch (Exception)
                        {
                        }
                    });
                    // The guard is released as soon as the dialer is opened, while the history
                    // task may still be running.
                    _isCalled = false;
                    try
                    {
                        // A null number becomes an empty string; the dialer rejects it, and the
                        // ArgumentNullException handler below only logs.
                        PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException anEx)
                    {
                        Console.WriteLine("ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException ex)
                    {
                        Console.WriteLine("ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                    break;
            
                case "Android":
                    // Android asks for confirmation first; see OpenAndroidAlert.
                    OpenAndroidAlert();
                    break;
            }
        }

        /// <summary>
        /// Shows the number to dial in an alert. Call records a runtime history entry in the
        /// background (the same fields and separator rule as on iOS), releases _isCalled and opens
        /// the dialer. Cancel only releases _isCalled and records nothing.
        /// </summary>
        private void OpenAndroidAlert()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var res = await DisplayAlert("", _numberToCall, "Call", "Cancel");
                if (res)
                {
                    Task.Run(async () => {
                        var history = await NumbersManager.GetInstance().AddRuntimeCallHistory(new CallHistoryMessageModel()
                        {
                            CallerID = MessageManager.GetInstance().MyNumber.ToString(),
                            LocalNumber = _numberToCall,
                            TargetNumber = _targetNumber,
                            SellType = "",
                            CountryFromISO = MessageManager.GetInstance().MyNumber.Country.ISO,
                            CountryToISO = _lastCalledCountry?.ISO,
                            CallDateTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                            Minutes = 0,
                            Price = 0,
                            IsRuntime = true
                        });
                        // Reset after the entry is recorded, as on the iOS path.
                        _lastCalledCountry = null;

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var historyItem = new HistoryCallViewModel(history);
                            _viewModel.HistoryItems.Insert(0, historyItem);
                            _viewModel.HistoryStore.AddItemAsync(historyItem);
                            if (_viewModel.HistoryItems.Count > 1)
                            {
                                var testDate = historyItem.CallDateTime.Date - _viewModel.HistoryItems[1].CallDateTime.Date;
                                if (testDate.Days == 0)
                                {
                                    historyItem.IsTextSeparatorVisible = true;
                                    _viewModel.HistoryItems[1].IsTextSeparatorVisible = false;
                                }
                                else
                                    historyItem.IsTextSeparatorVisible = true;
                            }
                            else
                                historyItem.IsTextSeparatorVisible = true;
                            CheckIfAreAnyCalls();
                        });
                    });
                    // Released before the dialer opens, so another row can start a call
                    // afterwards.
                    _isCalled = false;
                    // Offline, the search source is reloaded, as on iOS.
                    if (!CrossConnectivity.Current.IsConnected)
                        _viewModel.LoadSearchItems.Execute(null);
                    try
                    {
                        if (DeviceInfo.Platform == DevicePlatform.iOS)
                            PhoneDialer.Open(_numberToCall ?? "");
                        // The number is URL-encoded and a '#' is appended. For example,
                        // "100,,42*7#" encodes to "100%2C%2C42*7%23", so the URI is
                        // "tel:100%2C%2C42*7%23#".
                        if (DeviceInfo.Platform == DevicePlatform.Android)
                        {
                            var encodedNumber = WebUtility.UrlEncode(_numberToCall);
                            await Launcher.OpenAsync($"tel:{encodedNumber}#");
                        }
                    }
                    catch (ArgumentNullException anEx)
                    {
                        Console.WriteLine("ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException ex)
                    {
                        Console.WriteLine("ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-----------------------------------------------------");
                        Console.WriteLine(ex.Message);
                        Console.WriteLine("-----------------------------------------------------");
                        Console.WriteLine(ex.StackTrace);
                    }
                }
                else
                {
                    _isCalled = false;
                }
            });
        }

        /// <summary>
        /// Deletion reuses the save path. SaveButtonClicked closes the overlay for a deleted
        /// contact. The Delete button is hidden for new contacts, so this path skips the
        /// new-contact checks.
        /// </summary>
        private void DeleteContact(object sender, EventArgs e)
        {
            _viewModel.OpenedContact.IsDeleted = true;
            SaveButtonClicked(null, null);
            DeletePopUpView.IsVisible = false;
        }

        private void ShowDeleteContactPopUp(object sender, EventArgs e)
        {
            // One handler both opens and dismisses the confirmation.
            DeletePopUpView.IsVisible = !DeletePopUpView.IsVisible;
        }

    
        /// <summary>
        /// The NumbersManager flag is set here and not cleared in this method, so further taps do
        /// nothing until it is reset. The item is either a ContactInfo or a NumberItem, in which
        /// case its contact is expanded.
        /// </summary>
        private void NumberTapped(object sender, ItemTappedEventArgs args)
        {
            if (args.Item == null) return;
            if (!NumbersManager.GetInstance().IsContactTapped)
            {
                NumbersManager.GetInstance().IsContactTapped = true;
                Search.Unfocus();
                var selectedItem = args.Item as ContactInfo;
                if (selectedItem == null)
                    selectedItem = (args.Item as NumberItem).ContactViewModel;
                _viewModel.HideOrShowMoreNumbers(selectedItem);
            }
        }

        /// <summary>
        /// A history row flagged as a contact number is expanded directly. Otherwise the tapped
        /// NumberItem's contact is expanded. When there is nothing to expand, the flag is released
        /// so the next tap still works.
        /// </summary>
        private void SearchItemTapped(object sender, ItemTappedEventArgs args)
        {
            if (args.Item == null) return;
            if (!NumbersManager.GetInstance().IsContactTapped)
            {
                NumbersManager.GetInstance().IsContactTapped = true;
                Search.Unfocus();
                var historyItem = args.Item as HistoryCallViewModel;
                if (historyItem?.IsContactNumber == true)
                {
                    _viewModel.HideOrShowMoreNumbersSearch(historyItem);
                }
                else
                {
                    var contact = (args.Item as NumberItem)?.ContactViewModel;
                    if (contact != null)
                        _viewModel.HideOrShowMoreNumbersSearch(contact);
                    else
                        NumbersManager.GetInstance().IsContactTapped = false;
                }
            }
        }

        /// <summary>
        /// While editing, Back and Edit are hidden, so the user leaves only through Save or Cancel.
        /// </summary>
        private void HideContactButtons(bool hide)
        {
            BackButton.IsVisible = !hide;
            EditButton.IsVisible = !hide;
        }
        
        /// <summary>
        /// Picks a photo from the library, resizes it and makes it the opened contact's photo.
        /// </summary>
        private async void AddPhoto(object sender, EventArgs e)
        {
            await CrossMedia.Current.Initialize();
            PickMediaOptions options = new PickMediaOptions();
            // Android and iOS ask for a small photo, capped at 150 and quality 90; iOS also turns
            // off rotation and metadata. Other platforms use the default options.
            switch (Device.RuntimePlatform)
            {
                case "Android":
                    options = new PickMediaOptions()
                    {
                        PhotoSize = PhotoSize.Small, MaxWidthHeight = 150,
                        CompressionQuality = 90
                    };
                    break;
                case "iOS":
                    options = new PickMediaOptions()
                    {
                        PhotoSize = PhotoSize.Small, MaxWidthHeight = 150,
                        CompressionQuality = 90,
                        RotateImage = false,
                        SaveMetaData = false
                    };
                    break;
            }

            MediaFile selected = null;
            try
            {
                // A failing pick is logged and treated as if nothing was picked.
                selected = await CrossMedia.Current.PickPhotoAsync(options);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            
            if (selected != null)
            {
                // The original size is read from the file's path before the media file is
                // disposed.
                Size size = DependencyService.Get<IOriginalSize>().GetImageSize(selected.Path);
                byte[] bytes;
                using (var memoryStream = new MemoryStream())
                {
                    using (var stream = selected.GetStream())
                    {
                        stream.CopyTo(memoryStream);
                    }
                    selected.Dispose();
                    bytes = memoryStream.ToArray();
                }
                if (bytes != null)
                {
                    // An empty image leaves the photo unchanged.
                    if (bytes.Length > 0)
                    {
                        // take size of pic to resize it
                        var resizedPic = DependencyService.Get<IResizePhoto>().ResizeImage(bytes, size.Width, size.Height);
                        // to delete previous! vvv
                        _viewModel.OpenedContact.ChangePhotoSource("",null);
                        // Every picked photo goes to the same temporary.png. The file's previous
                        // bytes are read before it is overwritten, so they can be passed to
                        // ChangePhotoSource along with the path.
                        string path = DependencyService.Get<ImageStrg>().GetImageStrgPath("temporary.png");
                        byte[] temp = null;
                        if (File.Exists(path))
                        {
                            temp = File.ReadAllBytes(path);
                        }
                        // to delete previous! ^^^
                        File.WriteAllBytes(path, resizedPic);
                        _viewModel.OpenedContact.ChangePhotoSource(path, temp);
                    }
                }
            }
        }

        private void BalanceTapped(object sender, EventArgs e)
        {
            // The flag is set before the request is sent and is not cleared here, so repeated taps
            // send nothing more until it is reset.
            if (!ProfileManager.GetInstance().IsRefRequestSended)
            {
                ProfileManager.GetInstance().IsRefRequestSended = true;
                MessageManager.GetInstance().SendMessage(RequestType.GET,
                    EnumHelper.GetEnumDescription(MessageType.DEPOSIT_REF_GET),
                    ContentType.NONE, null, MessageType.DEPOSIT_REF_GET);
            }
        }
    
        /// <summary>
        /// A search shows the calls and contacts whose name or number holds the text, in place of
        /// the lists; clearing the box brings the lists back.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Null text counts as empty, and surrounding spaces are ignored, so text made only of
            // spaces closes the search.
            var text = e.NewTextValue?.Trim() ?? "";
            // The search source is loaded whenever the search was closed before this change, so
            // the first keystroke loads it.
            if (!IsSearchOpened)
                _viewModel.LoadSearchItems.Execute(null);
            // Empty text closes the search. OpenRequestedState then reads the flag, which is now
            // false, and brings back whichever list the flags select.
            IsSearchOpened = text.Length > 0;
            SearchList.IsVisible = IsSearchOpened;
            if (!IsSearchOpened)
            {
                OpenRequestedState();
                return;
            }
            ContentLISTView.IsVisible = ContactsTab.IsVisible = RecentView.IsVisible = false;
            _viewModel.FoundedHistory.Clear();
            // A call matches on a case-insensitive contact name (typing "ann" finds "Joanne"), on
            // its target number, or on any non-deleted number of its contact. Number matches are
            // plain substrings: typing "55" finds a call to "555 0100".
            foreach (var item in _viewModel.LogicSearchCollection)
            {
                var contact = item.ContactModel?.ViewModel;
                if ((contact?.Name ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || (item.TargetNumber ?? "").Contains(text)
                    || contact != null && contact._numbers.Any(number => !number.IsDeleted && number.ToString().Contains(text)))
                    _viewModel.FoundedHistory.Add(item);
            }
        }

        private void SaveButtonClicked(object sender, EventArgs e)
        {
            var contact = _viewModel.OpenedContact;
            // A new contact is checked before anything is stored or sent.
            if (_viewModel.IsNewNumber)
            {
                // Deleted numbers are not checked. All() holds on an empty list, so a new contact
                // with a name and no numbers passes.
                var numbers = contact._numbers.Where(number => !number.IsDeleted).ToList();
                var isNameEntered = !string.IsNullOrWhiteSpace(contact.FirstName) || !string.IsNullOrWhiteSpace(contact.LastName);
                var isCountrySelected = numbers.All(number => number.Country != null);
                var isNumbersValid = numbers.All(number => NumbersManager.GetInstance().IsNumberValidNew(number.ToString()));
                // Any failed check shows the errors and returns: nothing is saved and the editor
                // stays open.
                if (!isNameEntered || !isCountrySelected || !isNumbersValid)
                {
                    ShowNewContactErrors(isNameEntered, isCountrySelected, isNumbersValid);
                    return;
                }
            }
            // DeleteContact comes here too, with the contact already marked deleted.
            contact.SaveThisContact();
            // Offline no answer comes to take the "Saving" overlay away; the contact is sent later.
            if (!CrossConnectivity.Current.IsConnected)
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            // After saving, editing is switched off. A deleted or new contact closes the overlay;
            // an edited one stays open in view mode.
            _viewModel.IsEnabled = false;
            HideContactButtons(false);
            if (contact.IsDeleted || _viewModel.IsNewNumber)
                ContactView.IsVisible = false;
            RefreshContactList();
        }

        /// <summary>
        /// Listeners are installed so that tapping a number's flag or type opens the matching
        /// picker for that number through NumberToEdit. Delete is offered only for existing
        /// contacts.
        /// </summary>
        private void EditOpenedContact()
        {
            _viewModel.OpenedContact.EditFlagListener = number =>
            {
                _viewModel.NumberToEdit = number;
                CountryPicker.IsVisible = true;
            };
            _viewModel.OpenedContact.EditTypeListener = number =>
            {
                _viewModel.NumberToEdit = number;
                TypePicker.IsVisible = true;
            };
            ShowNumbersEditView();
            DeleteButton.IsVisible = !_viewModel.IsNewNumber;
            _viewModel.IsEnabled = true;
            HideContactButtons(true);
        }

        private void ShowNumbersEditView()
        {
            // The rows are rebuilt from scratch, so they always match the contact's current
            // numbers.
            NumbersEditLayout.Children.Clear();
            foreach (var view in _viewModel.OpenedContact.GetNumbersEditView())
                NumbersEditLayout.Children.Add(view);
        }

        private void CountryPickerTapped(object sender, ItemTappedEventArgs e)
        {
            // The picker writes into whichever number last opened it; an item that is not a
            // CountryFlagModel clears the country.
            _viewModel.NumberToEdit.Country = e.Item as CountryFlagModel;
            CountryPicker.IsVisible = false;
        }

        private void TypePickerTapped(object sender, ItemTappedEventArgs e)
        {
            // The type list's items are int/string pairs; only the int key is stored as the phone
            // type.
            _viewModel.NumberToEdit.PhoneType = ((KeyValuePair<int, string>)e.Item).Key;
            TypePicker.IsVisible = false;
        }

        /// <summary>
        /// Opens what the bottom bar, or another page before coming here, asked for through
        /// CustomizerOfUIElements: the recent calls or the contacts, a new contact, the search box.
        /// </summary>
        private void OpenRequestedState()
        {
            var customizer = CustomizerOfUIElements.GetInstance();
            // An open search hides both lists; otherwise exactly one of the contacts or recent
            // views is shown.
            ContentLISTView.IsVisible = ContactsTab.IsVisible = !customizer.IsRecentOpen && !IsSearchOpened;
            RecentView.IsVisible = customizer.IsRecentOpen && !IsSearchOpened;
            // Both requests are one-shot: each flag is cleared once acted on, so reopening the
            // page does not repeat it.
            if (customizer.IsAddClicked)
            {
                customizer.IsAddClicked = false;
                _viewModel.OpenedContact = new ContactInfo();
                _viewModel.IsNewNumber = true;
                EditOpenedContact();
                ContactView.IsVisible = true;
            }
            if (customizer.IsSearchFocused)
            {
                customizer.IsSearchFocused = false;
                Search.Focus();
            }
        }

        private void CheckIfAreAnyCalls()
        {
            // Safe to call from background work, such as the history tasks, because the check runs
            // on the main thread.
            Device.BeginInvokeOnMainThread(() => NoCalls.IsVisible = _viewModel.HistoryItems.Count == 0);
        }

        private void CheckIfAreAnyContacts()
        {
            Device.BeginInvokeOnMainThread(() => NoContacts.IsVisible = _viewModel.ContactItems.Count == 0);
        }

        private void CallNumberItem(NumberItem number)
        {
            // A null number is ignored; the number's text form is what gets dialled and recorded.
            if (number != null)
                CallNumber(number.ToString(), number.Country, number.ContactViewModel);
        }

        /// <summary>
        /// Calls a number from a row the way the dial pad does: online the forwarding number comes
        /// from EVLAVIA_POST, offline (or when the server cannot be reached) it is the access number
        /// followed by the digits, the own number and the PIN.
        /// </summary>
        private void CallNumber(string phone, CountryFlagModel country, ContactInfo contact)
        {
            // While a call is being prepared, further taps are ignored, and an empty number does
            // nothing. The guard is released by the dismiss, cancel or dial steps, or when no
            // access number exists.
            if (_isCalled || string.IsNullOrEmpty(phone))
                return;
            _isCalled = true;
            _targetNumber = phone;
            if (country != null)
                _lastCalledCountry = country;
            CallPhoto.Source = contact?.PhotoSource;
            CallPhoto.IsVisible = contact != null;
            CallName.Text = contact?.Name;
            CallName.IsVisible = contact != null;

            // Online, the callback and the ServerUnable handler are registered before sending.
            // Each of them unregisters both, so only one outcome is handled. The request carries
            // the own number and this single phone.
            if (CrossConnectivity.Current.IsConnected)
            {
                MessageManager.GetInstance().RegisterCallBack(HandleCallCallBack);
                MessageManager.GetInstance().ServerUnable += NoApiAccess;
                _sendedModel = new EvlaViaPostModel()
                {
                    clientregioncode = MessageManager.GetInstance().MyNumber.GetUrlNumber(),
                    phones = new List<string> { phone }
                };
                Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Getting access number");
                MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.EVLAVIA_POST),
                                                        ContentType.JSON, _sendedModel,
                                                        MessageType.EVLAVIA_POST);
            }
            else
                AccessNumberCall();
        }

        private void HandleCallCallBack(MessageType type, object message)
        {
            // The callback can receive other message types, so only the EVLAVIA_POST reply is
            // handled.
            if (type != MessageType.EVLAVIA_POST)
                return;
            MessageManager.GetInstance().UnregisterCallBack(HandleCallCallBack);
            MessageManager.GetInstance().ServerUnable -= NoApiAccess;
            var localPhone = message as LocalPhonePair;
            // A reply with a non-empty phone supplies the forwarding number and its masked form;
            // anything else falls back to the access-number call.
            if (localPhone != null && !string.IsNullOrEmpty(localPhone.phone))
                Device.BeginInvokeOnMainThread(() => ShowCallTo(localPhone.local, localPhone.phoneMasked));
            else
                Device.BeginInvokeOnMainThread(AccessNumberCall);
        }

        /// <summary>
        /// When the server is unreachable, the handlers are dropped, the pending request is
        /// aborted, the loading overlay is hidden and the access-number route is used.
        /// </summary>
        private void NoApiAccess()
        {
            MessageManager.GetInstance().UnregisterCallBack(HandleCallCallBack);
            MessageManager.GetInstance().ServerUnable -= NoApiAccess;
            MessageManager.GetInstance().AbortSendingMessage(_sendedModel, MessageType.EVLAVIA_POST);
            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            Device.BeginInvokeOnMainThread(AccessNumberCall);
        }

        private void AccessNumberCall()
        {
            // With no access number there is no way to place the call, so the guard is released
            // and nothing is shown.
            var accessNumber = NumbersManager.GetInstance().GetAccessNumberToCall();
            if (accessNumber == null)
            {
                _isCalled = false;
                return;
            }
            // The dial string is access number, ",,", the target's digits, "*", the last 10 digits
            // of the own number, the PIN and "#". Example: access "100", target "+44 20" giving
            // "4420", own number "123456789012" giving "3456789012", PIN "77" yields
            // "100,,4420*345678901277#".
            var digits = new string(_targetNumber.Where(c => char.IsDigit(c)).ToArray());
            var myNumber = MessageManager.GetInstance().MyNumber.GetUrlNumber();
            if (myNumber.Length > 10)
                myNumber = myNumber.Substring(myNumber.Length - 10);
            ShowCallTo(accessNumber.Phones[0] + ",," + digits + "*" + myNumber + ProfileManager.GetInstance().MyProfileLogic.pin + "#",
                NumbersManager.GetInstance().FormatNumberView(_targetNumber));
        }

        private void ShowCallTo(string local, string phoneMasked)
        {
            // This stores what the dialer will receive. The text and the popup show only the
            // masked target.
            _numberToCall = local;
            CMobileDiscr.Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, you will see the forwarding number. Tap Call and we will connect you to " + phoneMasked + ".";
            ShowHowItWorks(new Label { Text = phoneMasked, HorizontalOptions = LayoutOptions.Center, FontAttributes = FontAttributes.Bold, FontSize = 15 });
        }
    }
}
