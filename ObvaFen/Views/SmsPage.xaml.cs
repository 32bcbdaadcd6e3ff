/*
 * Shows the phone's address book so the user can tick contacts and send them a referral SMS, and
 * hosts a dial pad whose number is called through a forwarding number. Each appearance registers a
 * balance callback with MessageManager, checks the contacts permission, reloads AllContacts and
 * copies it into ContactsItems, the list the screen shows and the search bar narrows;
 * OnDisappearing unregisters the callback. A keypad call stores the forwarding and target numbers,
 * then shows an explanatory popup or dials at once, depending on a saved preference. Dialing
 * records a runtime call-history entry on a background task and opens the system dialer, on
 * Android after a confirmation alert.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ObvaFen.Services.Interfaces;
using ObvaFen.Models;
using ObvaFen.Views;
using PhoneNumbers;
using System.Globalization;
using ObvaFen.Services.Messages;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using Newtonsoft.Json;
using ObvaFen.CustomRenders;
using Xamarin.Essentials;
using System.Threading.Tasks;
using FFImageLoading;
using Plugin.Permissions;
using ObvaFen.Controls;
using Plugin.Permissions.Abstractions;
using Acr.UserDialogs;

namespace ObvaFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SmsPage : ContentPage
    {
        /// <summary>
        /// Mirrors the "isNeedShowHowIt" preference; when true, ShowHowItWorks skips the popup and
        /// dials straight away.
        /// </summary>
        private bool dontShowHowIt = false;
        /// <summary>
        /// Forwarding number handed to the dialer, taken from LocalPhonePair.local.
        /// </summary>
        private string _numberToCall;
		/// <summary>
		/// Number the user typed; it goes into the popup text and the call-history entry.
		/// </summary>
		private string _targetNumber;
		/// <summary>
		/// Country of the last keypad call that had one; the background history task sets it back
		/// to null after recording.
		/// </summary>
		private CountryFlagModel _lastCalledCountry;
        private CountryFlagModel _myCountry;
        private KeyboardViewModel _keyboardViewModel;
        private SmsPageViewModel _viewModel;
        /// <summary>
        /// Stops SendSMS from running twice while the compose sheet is awaited.
        /// </summary>
        private bool _isTapped;
        /// <summary>
        /// OnAppearing is async void, so a second appearance can arrive during its awaits; this
        /// flag makes that second run return at once.
        /// </summary>
        private bool _isAppearing;

        public SmsPage()
        {
            InitializeComponent();
            _viewModel = new SmsPageViewModel();
			NavigationPage.SetHasNavigationBar(this, false);
            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(On<Xamarin.Forms.PlatformConfiguration.iOS>(), true);
            // Defaults to false, so the popup is shown until the user saves the checkbox.
            dontShowHowIt = Preferences.Get("isNeedShowHowIt", false);

            ShowAgainCheck.IsChecked = dontShowHowIt;

            MenuButton.Clicked += delegate
            {

                ((MainPage)((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage).ShowSideMenu();

            };
            // The country is read once here; the flag image is bound to its ImagePath.
            _myCountry = MessageManager.GetInstance().MyNumber.Country;
            MyFlag.SetBinding(Image.SourceProperty, new Binding("ImagePath", source: _myCountry));
            AllContacts.Clicked += delegate (object sender, EventArgs e) 
            {
                // The contact buttons all navigate to PHONE_BOOK_PAGE and differ only in the
                // shared flags they set first.
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                ((MainPage)((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            RecentCalls.Clicked += delegate (object sender, EventArgs e) 
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = true;
                ((MainPage)((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };

            AddContact.Clicked += delegate (object sender, EventArgs e) 
            {
                CustomizerOfUIElements.GetInstance().IsRecentOpen = false;
                CustomizerOfUIElements.GetInstance().IsAddClicked = true;
                ((MainPage)((NavigationPage)Xamarin.Forms.Application.Current.MainPage).RootPage).NavigateFromMenu(PageType.PHONE_BOOK_PAGE);
            };
            // The handler reads _keyboardViewModel only when clicked, so it does not matter that
            // the field is assigned a few lines further down.
            KeyboardOpen.Clicked += delegate 
            {
                _keyboardViewModel.SlideOpenCommand.Execute(null);
            };

            // The keypad reports the chosen number through this delegate.
            Keyboard.CallFromKeyboard = CallNumberFromKeyboard;
            _keyboardViewModel = new KeyboardViewModel();

            // DefaultHeight is fed by OnSizeAllocated, so the keypad's height follows the page's
            // through this binding.
            Keyboard.SetBinding(PhoneKeyboardCustom.DefaultHeightProperty,
                                new Binding(nameof(_keyboardViewModel.DefaultHeight), source: _keyboardViewModel));
            Keyboard.SetBinding(PhoneKeyboardCustom.IsSlideOpenProperty,
                                new Binding(nameof(_keyboardViewModel.IsSlide), source: _keyboardViewModel));

            // A downward swipe on the keypad layout runs the same close command as a completed
            // keypad call.
            var swipeGestureRecognizer2 = new SwipeGestureRecognizer
            {
                Direction = SwipeDirection.Down,
            };
            swipeGestureRecognizer2.Swiped += (sender, e) =>
            {
                _keyboardViewModel.CloseTappedCommand.Execute(null);

            };
            Keyboard.GetLayout().GestureRecognizers.Add(swipeGestureRecognizer2);

            BindingContext = _viewModel;
		}

        
        protected override void OnSizeAllocated(double width, double height)
        {
            // The search bar takes what the header buttons leave, minus 30 of spacing: width 400
            // with buttons of 40, 40 and 30 gives 400 - 40 - 40 - 30 - 30 = 260.
            Search.WidthRequest = (width - MenuButton.WidthRequest - AddContact.WidthRequest - MyFlag.WidthRequest - 30);
            base.OnSizeAllocated(width, height);
            _keyboardViewModel.DefaultHeight = height;
            Keyboard.WidthRequest = width;
        }

        protected override async void OnAppearing()
        {
            // Ends a nested run; the guard is reset at the end.
            if (_isAppearing)
            {
                return;
            }
            _isAppearing = true;
            MessageManager.GetInstance().RegisterCallBack(HandleCallBack);
            var permissions = new List<Permission>();

            // A request is made only when access is not yet granted.
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Contacts) !=
                                PermissionStatus.Granted)
            {
                permissions.Add(Permission.Contacts);
                await CrossPermissions.Current.RequestPermissionsAsync(permissions.ToArray());
            }
            permissions = new List<Permission>();

            // The status is read again after the request, so a refusal in the dialog ends up in
            // the alert branch.
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Contacts) != 
                                PermissionStatus.Granted)
            {
                // In this branch the contact lists are not rebuilt and keep what an earlier visit
                // loaded.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Xamarin.Forms.Application.Current?.MainPage.DisplayAlert("Oops.", "Provide address book access for the ObvaFen app. Questions? Ask support.", "Ok");
                });
            }
            else
            {
			    UserDialogs.Instance.ShowLoading("Loading your contact list");
			    var contacts = await DependencyService.Get<IPhoneContactService>().GetContactListAsync();
			    Console.WriteLine((string.Format("Contacts {0}", contacts?.Count)));

			    // Each visit reads the phone's contacts again, so the lists start empty.
			    _viewModel.AllContacts.Clear();
			    if (contacts != null)
			    {
				    foreach (var item in contacts)
				    {
					    // Entries without a number are dropped; a null, empty or all-space name
					    // leaves the bare number as the display text.
					    if (item.Number != null)
					    {
						    string number = "";
						    number = item.Number;
						    if (item.Name != null && item.Name.Trim() != "")
						    {
							    // For name "Ann" and number "+1555" the first argument is "Ann", a
							    // space, a newline and "+1555"; the second is the bare number used
							    // for sending.
							    _viewModel.AllContacts.Add(new ContactSmsModel(item.Name + " " + Environment.NewLine + number, number));
						    }
						    else
						    {
							    _viewModel.AllContacts.Add(new ContactSmsModel(number, number));
						    }
					    }
				    }

                }
			    _viewModel.AllContacts.Sort();

			    // ContactsItems feeds the list view, so it is refilled on the main thread from the
			    // sorted full list.
			    Device.BeginInvokeOnMainThread(() =>
			    {
				    _viewModel.ContactsItems?.Clear();
				    foreach (var item in _viewModel.AllContacts)
				    {
					    _viewModel.ContactsItems?.Add(item);
				    }
			    });
			    UserDialogs.Instance.HideLoading();
            }

			_viewModel.IsContactsChooseOpened = false;
            // Invariant culture keeps a dot separator: a balance of 12.5 shows as "$12.50".
            _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);
            base.OnAppearing();
            // The keypad's number view is refreshed only while the keypad is shown.
            if (Keyboard.IsVisible)
            {
                Keyboard.RefreshNumberView();
            }
            _isAppearing = false;
        }

        /// <summary>
        /// Only GET_BALANCE is handled: the balance text is rebuilt as in OnAppearing and the rates
        /// callback runs if one is set.
        /// </summary>
        void HandleCallBack(MessageType type, object message)
        {
            if (type == MessageType.GET_BALANCE)
            {
                _viewModel.Balance = "$" + ProfileManager.GetInstance().Balance.ToString("0.00", CultureInfo.InvariantCulture);
                NumbersManager.GetInstance().OnRatesLoadedCallBack?.Invoke();
            }
        }

		public void CallNumberFromKeyboard(LocalPhonePair Number)
		{
            // Bold label with the typed number, later placed into the popup by ShowHowItWorks.
            var number = new Label() { Text = Number.phone, HorizontalOptions = LayoutOptions.Center};

            number.FontAttributes = FontAttributes.Bold;
            number.FontSize = 15;
            // A null country leaves the previously kept one in place.
            if (Number.country != null)
            {
                _lastCalledCountry = Number.country;
            }
            // The fields are assigned inside the dispatched delegate, so they hold the new numbers
            // only once it has run, just before the popup or the dial step.
            Device.BeginInvokeOnMainThread(() =>
            {
                _targetNumber = Number.phone;
                _keyboardViewModel.CloseTappedCommand.Execute(null);
                _numberToCall = Number.local;
                // Photo and name are hidden because a keypad call has only a number.
                CallPhoto.IsVisible = false;
                CallName.IsVisible = false;
                CMobileDiscr.Text = "ObvaFen uses forwarding numbers to connect calls. On the next screen, " +
                      "you will see the forwarding number. Tap " + "Call" + " and we will connect you to " + Number.phone + ".";
                ShowHowItWorks(number);
            });
		}

        /// <summary>
        /// With the preference off, the number label replaces NumberLayout's content and the popup
        /// is shown; otherwise the popup is skipped and dialing starts.
        /// </summary>
        void ShowHowItWorks(View numberView)
        {
            if (!dontShowHowIt)
            {
                NumberLayout.Children.Clear();
                NumberLayout.Children.Add(numberView);
                howPopup.IsVisible = true;
            }
            else
            {
                OpenDialogWindow();
            }
        }

        void CancelHowItWorks(object sender, EventArgs e)
        {
            // The checkbox state is saved each time the popup closes, so the choice holds across
            // launches.
            dontShowHowIt = ShowAgainCheck.IsChecked;
            Preferences.Set("isNeedShowHowIt", dontShowHowIt);
            howPopup.IsVisible = false;
        }

        void CallFromHowItWorks(object sender, EventArgs e)
        {
            // Saves the checkbox and hides the popup before dialing.
            CancelHowItWorks(null, null);
            OpenDialogWindow();
        }
        void OpenDialogWindow()
        {
            // iOS dials without a confirmation; Android asks first; any other platform does
            // nothing.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
					// The history entry is written off the UI thread, in parallel with opening the
					// dialer; Minutes and Price are 0 and CallDateTime is UTC to the second with
					// no zone suffix.
					Task.Run(delegate
					{
						NumbersManager.GetInstance().AddRuntimeCallHistory(new CallHistoryMessageModel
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
						_lastCalledCountry = null;
					});
					try
                    {
                        // A null number is passed as an empty string, which the dialer rejects
                        // with ArgumentNullException, caught below.
                        PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException)
                    {
                        Console.WriteLine("ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException)
                    {
                        Console.WriteLine("ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                    break;
                case Device.Android:
                    OpenAndroidAlert();
                    break;
            }
        }
        void OpenAndroidAlert()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The alert has no title and shows the forwarding number; history is recorded and
                // the dialer opened only when "Call" is chosen.
                if (await DisplayAlert("", _numberToCall, "Call", "Cancel"))
                {
					Task.Run(delegate
					{
						NumbersManager.GetInstance().AddRuntimeCallHistory(new CallHistoryMessageModel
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
						_lastCalledCountry = null;
					});
					try
                    {
						PhoneDialer.Open(_numberToCall ?? "");
                    }
                    catch (ArgumentNullException)
                    {
                        Console.WriteLine("ERROR: Number was null or white space.");
                    }
                    catch (FeatureNotSupportedException)
                    {
                        Console.WriteLine("ERROR: Phone Dialer is not supported on this device.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                }
            });
        }
        void ChooseContactsToSend(object sender, EventArgs e)
        {
            // Opens the panel where contacts are ticked for the referral SMS.
            _viewModel.IsContactsChooseOpened = true;
        }
        void CancelSendSms(object sender, EventArgs e)
        {
            // The boxes are unchecked on the UI thread after the panel has closed.
            Device.BeginInvokeOnMainThread(delegate
            {
                foreach (var item in _viewModel.ContactsItems)
                {
                    item.IsChecked = false;
                }
            });
            
            _viewModel.IsContactsChooseOpened = false;
        }
        async void SendSMS(object sender, EventArgs e)
        {
            try
            {
                // A tap during a pending send is ignored; the flag is cleared once the send
                // finishes.
                if (!_isTapped)
                {
                    _isTapped = true;
                    List<ContactSmsModel> choosedContacts = new List<ContactSmsModel>();
                    foreach (var item in _viewModel.ContactsItems)
                    {
                        if (item.IsChecked)
                        {
                            choosedContacts.Add(item);
                        }
                    }
                    // With nothing ticked, nothing is sent and the panel stays open.
                    if (choosedContacts.Count > 0)
                    {
                        List<string> numbers = new List<string>();
                        foreach (var item in choosedContacts)
                        {
                            numbers.Add(item.NumberToSend);

                        }

                        try
                        {
                            // The body carries the user's referral number twice, once in the link
                            // and once as a code, and is addressed to all ticked numbers.
                            var message = new SmsMessage("I use ObvaFen whenever I want to call abroad. Join me! Together, we will get up to $60 to enjoy the best rates and ABSOLUTELY EXCELLENT AUDIO QUALITY!" +
                                                            " Sign up with my referral link http://calling-service.example/"+ ProfileManager.GetInstance().MyProfileLogic.referralnumber+ " or use code " + ProfileManager.GetInstance().MyProfileLogic.referralnumber, numbers);
                            // The server is told about the same numbers before the compose sheet
                            // opens, so this request is made even if composing fails or is
                            // cancelled.
                            MessageManager.GetInstance().SendMessage(RequestType.POST,
                                                                     MessageType.REF_SMS_CONTACTS.GetEnumDescription(), ContentType.JSON,
                                                                        new SmsReferralMessage { Referrals = numbers }, MessageType.REF_SMS_CONTACTS);
                            await Sms.ComposeAsync(message);
                        }
                        catch (FeatureNotSupportedException fbsEx)
                        {
                            Console.WriteLine("SMS NOT SUPPORTED");
                            Console.WriteLine(fbsEx.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("SMS EXCEPTION");
                            Console.WriteLine(ex.StackTrace);
                        }

                        // Ticks are cleared and the panel closed whatever the compose outcome.
                        foreach (var item in choosedContacts)
                        {
                            item.IsChecked = false;
                        }
                        _viewModel.IsContactsChooseOpened = false;
                    }
                    _isTapped = false;
                }
            }
            catch (Exception) { }
        }

        protected override void OnDisappearing()
        {
            // Pairs with the registration in OnAppearing.
            MessageManager.GetInstance().UnregisterCallBack(HandleCallBack);
            // The query is emptied so the next visit starts unfiltered.
            Search.Text = "";
            Search.Unfocus();
            base.OnDisappearing();
        }

        void ContactTapped(object sender, ItemTappedEventArgs e)
        {
            ContactSmsModel model = e.Item as ContactSmsModel;
            // SendSMS collects the contacts whose IsChecked is set here.
            model.IsChecked = !model.IsChecked;
            Search.Unfocus();
        }
        void BalanceTapped(object sender, EventArgs e)
        {
            // The shared ProfileManager flag lets the DEPOSIT_REF_GET request go out once; nothing
            // here resets it.
            if (!ProfileManager.GetInstance().IsRefRequestSended)
            {
                ProfileManager.GetInstance().IsRefRequestSended = true;

                MessageManager.GetInstance().SendMessage(RequestType.GET, MessageType.DEPOSIT_REF_GET.GetEnumDescription(), ContentType.NONE,
                     null, MessageType.DEPOSIT_REF_GET);
            }
        }
        void OnTextChanged(object sender, EventArgs e)
        {
            var text = (sender as SearchBar).Text;
            if (text != null)
            {
                if (text.Length > 0)
                {
                    // When the query still holds the old one, every match must already be in the
                    // shown list, so the shown list is narrowed in place instead of rescanning the
                    // whole address book.
                    if ((e as TextChangedEventArgs).OldTextValue == null || (e as TextChangedEventArgs).NewTextValue.ToLower().Contains((e as TextChangedEventArgs).OldTextValue.ToLower()))
                    {
                        // Typing "an" then "ann" narrows in place; deleting back from "ann" to
                        // "an" takes the rebuild branch below.
                        for (int i = 0; i < _viewModel.ContactsItems.Count; i++)
                        {
                            var item = _viewModel.ContactsItems[i];
                            // Display text is matched case-insensitively, the number as a plain
                            // substring with case kept.
                            bool inContact = item.ContactText.ToLower().Contains(Search.Text.ToLower());
                            if (!inContact)
                            {
                                inContact = item.NumberToSend.Contains(Search.Text);
                            }
                            if (!inContact)
                            {
                                // The index steps back after removal so the item that moves into
                                // slot i is checked too.
                                _viewModel.ContactsItems.RemoveAt(i--);
                            }
                        }
                    }
                    else
                    {
                        _viewModel.ContactsItems.Clear();
                        foreach (var item in _viewModel.AllContacts)
                        {
                            bool inContact = item.ContactText.ToLower().Contains(Search.Text.ToLower());
                            if (!inContact)
                            {
                                inContact = item.NumberToSend.Contains(Search.Text);
                            }

                            if (inContact)
                            {
                                _viewModel.ContactsItems.Add(item);
                            }
                        }
                    }
                }
                else
                {
                    // An empty or null query restores every contact.
                    _viewModel.ContactsItems?.Clear();
                    foreach (var item in _viewModel.AllContacts)
                    {
                        _viewModel.ContactsItems?.Add(item);
                    }
                }
            }
            else
            {
                _viewModel.ContactsItems?.Clear();
                foreach (var item in _viewModel.AllContacts)
                {
                    _viewModel.ContactsItems?.Add(item);
                }
            }
        }
        void TermsTapped(object sender, EventArgs e)
        {
            // Opens the terms page in the system browser without awaiting it.
            Browser.OpenAsync("https://www.calling-service.example/FreeCalling");
        }

        void HideKeyboard(object sender, EventArgs args)
        {
            // Unfocusing the search bar dismisses the soft keyboard.
            Search.Unfocus();
        }
    }
}
