/*
 * Runs a slide-in dial pad. Digit buttons append to NumberField, and each text change is
 * normalised to a leading "+" and digits. That value is used to look up the country and the
 * minutes the profile balance buys, either from NumbersManager caches or through a CALL_RATES_GET
 * request. Pressing Call either posts the number to ask the server for an access number, or, when
 * offline or when ServerUnable fires, builds a dial string locally in AccessNumberCall; both paths
 * can end by handing a LocalPhonePair to CallFromKeyboard. Server replies reach HandleCallBack
 * only while the pad is visible, because OnPropertyChanged registers and unregisters it as
 * IsVisible flips. Two static handlers with bindable-property-changed signatures park the view
 * below its place and slide it in or out.
 */
using ObvaFen.CustomRenders;
using ObvaFen.Models;
using ObvaFen.Services;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using ObvaFen.ViewModels;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace ObvaFen.Views
{
    public partial class PhoneKeyboardCustom : ContentView
    {
        /// <summary>
        /// Receives the number to dial. HandleCallBack raises it with the server's LocalPhonePair,
        /// and AccessNumberCall raises it with a locally built dial string; it is skipped when
        /// null.
        /// </summary>
        public CallFromKeyboard CallFromKeyboard { get; set; }
        /// <summary>
        /// In-flight guard for Call. It is set when an attempt starts and cleared in
        /// HandleCallBack's EVLAVIA_POST case or at the end of AccessNumberCall, so taps while
        /// waiting start nothing.
        /// </summary>
        private bool _isButtonClicked;
        /// <summary>
        /// When set, the next Zero click appends nothing and clears the flag.
        /// </summary>
        private bool _isLongButtonClicked;
        private bool _isCalculated;
        /// <summary>
        /// When set, the next TextChanged pass returns at once and clears the flag, so exactly one
        /// text update skips the lookup.
        /// </summary>
        private bool needSkipRescan;
        private PhoneKeyboardViewModel _viewModel;
        /// <summary>
        /// Kept so NoApiAccess can abort the same pending EVLAVIA_POST request.
        /// </summary>
        private EvlaViaPostModel _sendedModel;

        /// <summary>
        /// Set whenever TextChanged rewrites the text itself. It forces the prefix scan on a later
        /// pass with more than four digits and is cleared only after that scan runs.
        /// </summary>
        private bool _isEdited;

        int _gridColumn;

        /// <summary>
        /// Raises a change notification only when the value differs; the notification passes
        /// through the override below, which acts only on IsVisible.
        /// </summary>
        public int GridColumn
        {
            get
            {
                return this._gridColumn;
            }
            set
            {
                if (value != this._gridColumn)
                {
                    this._gridColumn = value;
                    OnPropertyChanged();
                }
            }
        }


        public PhoneKeyboardCustom()
        {
            InitializeComponent();
            // Starting hidden raises an IsVisible change, so OnPropertyChanged unregisters the
            // callback and RefreshNumberView touches NumberField; that is why InitializeComponent
            // runs before this line.
            IsVisible = false;
            SetButtonCommands();

            // The view model is created after that change, so the IsVisible path must not use
            // _viewModel during construction.
            BindingContext = _viewModel = new PhoneKeyboardViewModel();
            _viewModel.MinutesAvailable = "0 min available.";
        }

        void SetButtonCommands()
        {
            Zero.Clicked += (s, args) =>
            {
                if (!_isLongButtonClicked)
                    NumberField.Text += "0";
                _isLongButtonClicked = false;
            };
            One.Clicked += (s, args) => NumberField.Text += "1";
            Two.Clicked += (s, args) => NumberField.Text += "2";
            Three.Clicked += (s, args) => NumberField.Text += "3";
            Four.Clicked += (s, args) => NumberField.Text += "4";
            Five.Clicked += (s, args) => NumberField.Text += "5";
            Six.Clicked += (s, args) => NumberField.Text += "6";
            Seven.Clicked += (s, args) => NumberField.Text += "7";
            Eight.Clicked += (s, args) => NumberField.Text += "8";
            Nine.Clicked += (s, args) => NumberField.Text += "9";
            // Removes the last character and does nothing on null or empty text. The change still
            // goes through TextChanged and its lookup.
            deleteNumber.Clicked += (s, args) =>
            {
                if (NumberField.Text != null && NumberField.Text.Length > 0)
                    NumberField.Text = NumberField.Text.Remove(NumberField.Text.Length - 1);
            };
            Call.Clicked += (object sender, EventArgs e) =>
            {
                // Needs no attempt already running and more than four characters of text.
                // Characters are counted, not digits, so "+" and separators count toward the four.
                if (!this._isButtonClicked && NumberField.Text != null && NumberField.Text.Length > 4)
                {
                    this._isButtonClicked = true;
                    // Without a connection the server is skipped and the dial string is built
                    // locally at once.
                    if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                    {
                        // Keeps only digits behind a single "+", then drops a leading
                        // international "011". For example, "011 44 20 7123" becomes
                        // "+01144207123" and then "+44207123".
                        string callableNumber = "+" + new string(NumberField.Text.Where(c => char.IsDigit(c)).ToArray());
                        if (callableNumber.Contains("011"))
                        {
                            // Only an "011" at index 1 counts; one further in, such as inside the
                            // subscriber digits, is left alone.
                            if (callableNumber.IndexOf("011") == 1 && callableNumber.Length > 4)
                                callableNumber = callableNumber.Remove(1, 3);
                        }

                        // Removed again by NoApiAccess after it runs, or once the service answers.
                        MessageManager.GetInstance().ServerUnable += NoApiAccess;

                        // The request carries the caller's own number from MyNumber and a
                        // one-element list holding the cleaned destination.
                        _sendedModel = new EvlaViaPostModel()
                        {
                            clientregioncode = MessageManager.GetInstance().MyNumber.GetUrlNumber(),
                            phones = new System.Collections.Generic.List<string> { callableNumber }
                        };

                        // The loading dialog stays up while the POST is pending; NoApiAccess hides
                        // it when the server is unreachable.
                        Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Getting access number");
                        MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.EVLAVIA_POST),
                                                                ContentType.JSON, _sendedModel,
                                                                MessageType.EVLAVIA_POST);


                    }
                    else
                        AccessNumberCall();
                }
            };


            NumberField.TextChanged += (object sender, TextChangedEventArgs args) =>
            {
                if (needSkipRescan)
                {
                    needSkipRescan = false;
                    return;
                }

                // Strips dashes, parentheses and spaces. Assigning the cleaned text raises
                // TextChanged again, and that second pass, now free of separators, reaches the
                // lookup branch.
                Regex rgx = new Regex(@"[-() ]");
                if (rgx.IsMatch(args.NewTextValue))
                {
                    var cleanVal = rgx.Replace(args.NewTextValue, "").Trim();
                    (sender as Entry).Text = cleanVal.Contains("+") ? cleanVal : "+" + cleanVal;
                    _isEdited = true;
                    (sender as Entry).Unfocus();
                }
                else if (!string.IsNullOrEmpty(args.NewTextValue) && !args.NewTextValue.Contains("+"))
                {
                    (sender as Entry).Text = "+" + args.NewTextValue;
                    // The pass after adding the "+" is a one-character change: it still scans.
                    _isEdited = true;
                }
                else
                {
                    // From here the text holds a "+" or is empty. The digits are rebuilt with one
                    // leading "+", and a leading "011" is dropped as on Call.
                    var callableNumber = "+" + new string(args.NewTextValue.Where(c => char.IsDigit(c)).ToArray());

                    if (!string.IsNullOrEmpty(callableNumber) && callableNumber.Contains("011"))
                    {
                        if (callableNumber.IndexOf("011") == 1 && callableNumber.Length > 4)
                            callableNumber = callableNumber.Remove(1, 3);
                    }

                    if (string.IsNullOrEmpty(callableNumber))
                    {
                        _viewModel.Country = null;
                        _viewModel.MinutesAvailable = "0 min available.";
                    }
                    else
                    {
                        // Text that is only "+" clears the country and resets the minutes, so
                        // deleting down to the sign empties the display.
                        if (args.NewTextValue == "+")
                        {
                            _viewModel.Country = null;
                            _viewModel.MinutesAvailable = "0 min available.";
                        }
                        else if (NumbersManager.GetInstance().CachedRates.ContainsKey(callableNumber))
                        {
                            // An exact cached rate gives minutes at once as balance divided by
                            // cost, truncated; for example, 10 / 0.3 = 33.3 shows "33 min
                            // available.". The country is the first one listed for the rate's ISO.
                            var rateItem = NumbersManager.GetInstance().CachedRates[callableNumber];
                            int amount = (int)(ProfileManager.GetInstance().Balance / rateItem.Cost);

                            if (rateItem.ISO != null)
                                _viewModel.Country = NumbersManager.GetInstance().GetCountries()[rateItem.ISO][0];

                            _viewModel.MinutesAvailable = string.Format("{0} min available.", amount);
                            _viewModel.LastSentNumber = callableNumber;
                        }
                        else if (NumbersManager.GetInstance().SortedCodeIso.ContainsKey(callableNumber))
                        {
                            // The digits exactly match a known country code, so the country is set
                            // and a rate for that code is requested. The reply arrives in
                            // HandleCallBack.
                            _viewModel.Country = NumbersManager.GetInstance().GetCountries()[NumbersManager.GetInstance().SortedCodeIso[callableNumber]][0];

                            // Parses the digits after "+" as an integer for the request path, e.g.
                            // "+44" gives 44.
                            var subscribedCode = 0;
                            if (callableNumber.Contains("+"))
                                subscribedCode = Int32.Parse(callableNumber.Split('+')[1]);
                            else
                                subscribedCode = Int32.Parse(callableNumber);

                            // Each request is also logged in RequestedCodes with the current
                            // country and the "+"-prefixed code.
                            NumbersManager.GetInstance().RequestedCodes.Add(new CachedRateModel { ISO = _viewModel.Country?.ISO, Code = callableNumber });

                            MessageManager.GetInstance().SendMessage(
                                RequestType.GET,
                                string.Format("{0}{1}", EnumHelper.GetEnumDescription(MessageType.CALL_RATES_GET), subscribedCode),
                                ContentType.NONE,
                                null,
                                MessageType.CALL_RATES_GET);
                        }
                        else if (callableNumber.Length > 5)
                        {
                            // The prefix scan runs only after the code itself rewrote the text, on
                            // the first text, or when more than one character arrived at once, as
                            // in a paste. Ordinary one-digit typing just re-requests the rate.
                            if (_isEdited ||
                                string.IsNullOrEmpty(args.OldTextValue) || args.NewTextValue.Length - args.OldTextValue.Length > 1)
                            {
                                var prefix = callableNumber;
                                // The length check above guarantees at least six characters. The
                                // scan shortens the prefix one character at a time down to two,
                                // and the first country code or cached rate found wins. For
                                // example, "+4420712" tries "+44207", "+4420" and "+442", then
                                // stops at "+44".
                                prefix = prefix.Substring(0, 6);
                                int length = prefix.Length;
                                while (length > 1)
                                {
                                    if (NumbersManager.GetInstance().SortedCodeIso.ContainsKey(prefix))
                                    {
                                        _viewModel.Country = NumbersManager.GetInstance().GetCountries()[NumbersManager.GetInstance().SortedCodeIso[prefix]][0];
                                        break;
                                    }
                                    // A cached rate on a prefix also sets the minutes, computed
                                    // the same way as for an exact match.
                                    if (NumbersManager.GetInstance().CachedRates.ContainsKey(prefix))
                                    {
                                        var prefixRate = NumbersManager.GetInstance().CachedRates[prefix];
                                        if (prefixRate.ISO != null)
                                            _viewModel.Country = NumbersManager.GetInstance().GetCountries()[prefixRate.ISO][0];

                                        int amount = (int)(ProfileManager.GetInstance().Balance / prefixRate.Cost);

                                        _viewModel.MinutesAvailable = string.Format("{0} min available.", amount);
                                        _viewModel.LastSentNumber = callableNumber;
                                        break;
                                    }

                                    prefix = prefix.Substring(0, --length);
                                }

                                // After the scan the full digit string is requested, whether or
                                // not a prefix matched.
                                var code = "";
                                if (callableNumber.Contains("+"))
                                    code = callableNumber.Split('+')[1];
                                else
                                    code = callableNumber;

                                NumbersManager.GetInstance().RequestedCodes.Add(new CachedRateModel { ISO = _viewModel.Country?.ISO, Code = callableNumber });

                                MessageManager.GetInstance().SendMessage(
                                RequestType.GET,
                                EnumHelper.GetEnumDescription(MessageType.CALL_RATES_GET) + code,
                                ContentType.NONE,
                                null,
                                MessageType.CALL_RATES_GET);
                                // Cleared only here, so a rewrite keeps forcing the scan until a
                                // pass with more than four digits runs it.
                                _isEdited = false;
                            }
                            else
                            {
                                // One-character edits skip the scan and keep the country already
                                // shown, but still request the rate for the whole number.
                                string code = "";
                                if (callableNumber.Contains("+"))
                                    code = callableNumber.Split('+')[1];
                                else
                                    code = callableNumber;

                                NumbersManager.GetInstance().RequestedCodes.Add(new CachedRateModel { ISO = _viewModel.Country?.ISO, Code = callableNumber });

                                MessageManager.GetInstance().SendMessage(
                                RequestType.GET,
                                EnumHelper.GetEnumDescription(MessageType.CALL_RATES_GET) + code,
                                ContentType.NONE,
                                null,
                                MessageType.CALL_RATES_GET);
                            }

                        }
                    }
                }
            };
        }

        public void RefreshNumberView()
        {
            // Hides then shows the entry in one step, leaving it visible either way; this runs on
            // every IsVisible change of the pad.
            NumberField.IsVisible = false;
            NumberField.IsVisible = true;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(IsVisible))
            {
                // Callbacks are registered only while the pad is showing, so server replies that
                // arrive while it is hidden never reach HandleCallBack.
                if (IsVisible)
                    MessageManager.GetInstance().RegisterCallBack(new CallBack(HandleCallBack));
                else
                    MessageManager.GetInstance().UnregisterCallBack(new CallBack(HandleCallBack));

                RefreshNumberView();
            }
        }

        public double DefaultHeight
        {
            get { return (double)GetValue(DefaultHeightProperty); }
            set
            {
                SetValue(DefaultHeightProperty, value);
                // Also applies the new value to HeightRequest directly.
                HeightRequest = DefaultHeight;
            }
        }

        public bool IsSlideOpen
        {
            get { return (bool)GetValue(IsSlideOpenProperty); }
            set
            {
                SetValue(IsSlideOpenProperty, value);
            }
        }

        void HandleCallBack(MessageType type, object message)
        {
            switch (type)
            {
                case MessageType.EVLAVIA_POST:

                    var localPhone = message as LocalPhonePair;

                    // The server's answer is used only with a non-empty phone and a country
                    // already resolved by TextChanged; otherwise the local dial string is built
                    // instead, on the main thread.
                    if (localPhone != null && !string.IsNullOrEmpty(localPhone.phone) && _viewModel.Country != null)
                    {
                        localPhone.country = _viewModel.Country;
                        Device.BeginInvokeOnMainThread(() => this.CallFromKeyboard?.Invoke(localPhone));
                    }
                    else
                        Device.BeginInvokeOnMainThread(AccessNumberCall);

                    // Ends the attempt in either case and drops the ServerUnable handler, so a
                    // later outage does not rerun the fallback for this call.
                    this._isButtonClicked = false;
                    MessageManager.GetInstance().ServerUnable -= NoApiAccess;
                    break;
                case MessageType.CALL_RATES_GET:

                    // The reply is read as a cost, and minutes are the truncated quotient; for
                    // example, balance 5 and cost 0.12 give 41.
                    var count = (int)(ProfileManager.GetInstance().Balance / (double)message);
                    _viewModel.MinutesAvailable = string.Format("{0} min available.", count);

                    break;
                default:
                    break;
            }
        }

        void AccessNumberCall()
        {
            // With no access number, nothing is dialled and only the guard is reset.
            var localPhone = NumbersManager.GetInstance().GetAccessNumberToCall();
            if (localPhone != null)
            {
                // Destination digits are cleaned as on Call, then the "+" is dropped.
                string destinationDigits = "+" + new string(NumberField.Text.Where(c => char.IsDigit(c)).ToArray());
                if (destinationDigits.Contains("011") && destinationDigits.IndexOf("011") == 1 && destinationDigits.Length > 4)
                    destinationDigits = destinationDigits.Remove(1, 3);

                if (destinationDigits.Contains("+"))
                    destinationDigits = destinationDigits.Split('+')[1];

                var myNumber = MessageManager.GetInstance().MyNumber.GetUrlNumber();
                // The caller's own number is cut to its last ten characters, e.g. "442071234567"
                // becomes "2071234567".
                if (myNumber.Length > 10)
                    myNumber = myNumber.Substring(myNumber.Length - 10);

                if (CallFromKeyboard != null)
                {
                    // The dial string is the first access number, two commas, the destination,
                    // "*", the own number, the PIN and "#". For example, "+15550100", "44207123",
                    // "2125550123" and PIN "1234" give "+15550100,,44207123*21255501231234#".
                    var simNumber = localPhone.Phones[0] + ",," + destinationDigits + "*" + myNumber + ProfileManager.GetInstance().MyProfileLogic.pin + "#";

                    var localPair = new LocalPhonePair();
                    localPair.local = simNumber;
                    // The phone field keeps every typed digit, "011" included, unlike the dial
                    // string.
                    localPair.phone = "+" + new string(NumberField.Text.Where(c => char.IsDigit(c)).ToArray());
                    localPair.country = _viewModel.Country;
                    CallFromKeyboard?.Invoke(localPair);
                }
            }

            this._isButtonClicked = false;
        }

        void NoApiAccess()
        {
            // Runs on ServerUnable: it aborts the pending POST, hides the loading dialog, falls
            // back to the local dial string and then unsubscribes itself.
            MessageManager.GetInstance().AbortSendingMessage(_sendedModel, MessageType.EVLAVIA_POST);
            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            AccessNumberCall();
            MessageManager.GetInstance().ServerUnable -= NoApiAccess;
        }

        public RelativeLayout GetLayout()
        {
            return this.Layout;
        }

        /// <summary>
        /// A new default height closes the pad and moves it down by that amount, so it starts
        /// off-screen.
        /// </summary>
        static void DefaultHeightChanged(BindableObject bindableObj, object oldValue, object newValue)
        {
            (bindableObj as PhoneKeyboardCustom).IsVisible = false;
            (bindableObj as PhoneKeyboardCustom).TranslationY = (double)newValue;
            (bindableObj as PhoneKeyboardCustom).HeightRequest = (double)newValue;
            (bindableObj as PhoneKeyboardCustom).IsSlideOpen = false;
        }

        static async void SlideOpenClose(BindableObject bindableObj, object oldValue, object newValue)
        {
            // Opening shows the view before animating it to Y 0 over 550 ms. Closing first
            // animates it down by the main page height and hides it only after the animation
            // finishes.
            if ((bool)newValue)
            {
                (bindableObj as PhoneKeyboardCustom).IsVisible = true;
                await (bindableObj as PhoneKeyboardCustom).TranslateTo(0, 0, 550, Easing.SinInOut);
                newValue = false;


            }
            else
            {
                await (bindableObj as PhoneKeyboardCustom).TranslateTo(0, Application.Current.MainPage.Height, 550, Easing.SinInOut);
                (bindableObj as PhoneKeyboardCustom).IsVisible = false;
                newValue = true;
            }
        }

        private void BalanceTapped(object sender, EventArgs e)
        {
            // Sends DEPOSIT_REF_GET at most once while ProfileManager's shared flag stays set;
            // this method never clears the flag.
            if (!ProfileManager.GetInstance().IsRefRequestSended)
            {
                ProfileManager.GetInstance().IsRefRequestSended = true;
                MessageManager.GetInstance().SendMessage(
                    RequestType.GET,
                    EnumHelper.GetEnumDescription(MessageType.DEPOSIT_REF_GET),
                    ContentType.NONE,
                    null,
                    MessageType.DEPOSIT_REF_GET);
            }
        }
    }
}
