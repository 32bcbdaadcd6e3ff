/*
 * Takes each server reply (its JSON body, the MessageType of the request and the HTTP status code)
 * and turns it into changes to the app's shared singletons, stored preferences, local databases
 * and UI. Status codes are screened first. A 404 or 418 that arrives before any profile is loaded
 * shows a one-time outage alert. A 401 or 451 starts a background wipe of the session. A 423 or
 * 400 runs handling for the rejected type and stops. A 451 shows the server's message. Replies
 * that get past these screens go through a switch that deserializes the body, stores the data and
 * invokes the MessageManager callback for the type, often sending follow-up requests whose replies
 * come back through this same method.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ObvaFen.Models;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Interfaces;
using ObvaFen.Services.Messages;
using ObvaFen.Services.singltones;
using ObvaFen.Views;
using Acr.UserDialogs;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObvaFen.Services
{
    /// <summary>
    /// Apart from its two fields, it reads and writes state only through the GetInstance
    /// singletons, Xamarin.Essentials Preferences and the current Forms Application.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Id taken from the last AUTH_GET or AUTH_GET_ONPUSH reply whose success flag was set. It
        /// stays 0 until such a reply arrives and is read back through UserId.
        /// </summary>
        private int _userId;
        /// <summary>
        /// True from the moment the generic 400 alert is queued until the user closes it; while it
        /// is set, further 400 replies show no alert and get no callback from that block.
        /// </summary>
        private bool _isModalOpened;

        /// <summary>
        /// The order of the steps matters: the status screens run before the switch and several of
        /// them return, so a switch case sees 200, 205, 401, 422 and other codes, plus 404 or 418
        /// once a profile exists or the outage alert was already shown, and 451 only for
        /// AUTH_GET_ONPUSH. Only the switch sits inside the try; exceptions in the screens above it
        /// are not caught here.
        /// </summary>
        public void Parse(string message, MessageType messageType, int responseCode)
        {
            // 404 and 418 are handled here only before a profile is loaded; otherwise they fall
            // through to the later screens and the switch like any other code.
            if (responseCode == 404 || responseCode == 418)
            {
                if (ProfileManager.GetInstance().MyProfileLogic==null&& !ConfigManager.GetInstance().IsNotified)
                {
                    // IsNotified is set before the alert is queued, so only the first such reply
                    // shows it; later ones skip this block and go on to the switch.
                    ConfigManager.GetInstance().IsNotified = true;
                    // The alert is posted to the UI thread and not awaited, so the send state
                    // below is reset at once, without waiting for the user.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => { Xamarin.Forms.Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", "Mobile application service is temporary unavailable. Use mobile website instead.", "Ok"); });
                    // Marks the message as not sent and reports false to the waiting callback;
                    // CancelSending runs after that callback, then Parse leaves.
                    MessageManager.GetInstance().IsMessageSended = false;
                    MessageManager.GetInstance().InvokeCallBack(messageType, false);
                    MessageManager.GetInstance().CancelSending();
                    return;
                }
            } 
            // 401 and 451 clear the session for every type except LOGOUT_GET. There is no return
            // in this block, so the same reply still goes on to the 451 screen or to the switch.
            if (responseCode == 401 || responseCode == 451)
            {
                if (messageType != MessageType.LOGOUT_GET)
                {
                    // A profile check started from the refresh button gets a notice instead of the
                    // logout below: the spinner is hidden, false is reported and Parse stops.
                    if (ConfigManager.GetInstance().isRefreshButtonPressed && messageType == MessageType.PROFILE_GET)
                    {
                        UserDialogs.Instance.HideLoading();
                        UserDialogs.Instance.Alert("The account status hasn't been changed yet.");
                        MessageManager.GetInstance().InvokeCallBack(messageType, false);
                        return;
                    }
                    // The wipe runs on a pool thread and is not awaited, so Parse carries on at
                    // once, and the later screens or the switch may run before or during it.
                    Task.Run(
                        () =>
                        {
                            // Describes the device, the app version and the failing reply (code,
                            // type and raw body) for the support request; the phone falls back to
                            // an empty string when no number is known.
                            var support = new BaseAppInfo
                            {
                                osversion = DeviceInfo.Platform + " " + DeviceInfo.VersionString,
                                vendorinfo = DeviceInfo.Manufacturer + " " + DeviceInfo.Model,
                                appversion =
                                    DependencyService.Get<IAppVersionProvider>(DependencyFetchTarget.GlobalInstance).AppVersion,
                                additionaldata = string.Format("responseCode: {0} messageType {1} message {2}",responseCode , messageType, message),
                                userphone = (MessageManager.GetInstance().MyNumber?.GetUrlNumber()) ?? ""
                            };
                            // Sent before the tokens and the number are cleared below; its reply
                            // is stored as the support URL by the SUPPORT_LINK_POST case if its
                            // code is below 400.
                            MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.SUPPORT_LINK_POST),
                                ContentType.JSON,
                                support, MessageType.SUPPORT_LINK_POST);
                            // Blanks the stored tokens, profile and number, so the next start
                            // finds no saved session.
                            Preferences.Set("accessToken", "");
                            Preferences.Set("refreshToken", "");
                            Preferences.Set("myProfile", "");
                            Preferences.Set("myNumber", "");
                            // The typed zero locals pick the long and double overloads of
                            // Preferences.Set, so each key keeps the numeric type it is read back
                            // with.
                            long zero = 0;
                            Preferences.Set("updateTime", zero);
                            Preferences.Set("ratesRequestTime", zero);

                            double zeroD = 0;
                            Preferences.Set("balance", zeroD);
                            // настроек нету,токен не получен - принудительный логаут
                            if (ProfileManager.GetInstance().MyProfileLogic != null)
                            {
                                // настройки есть надо слать запрос на сервак чтобы прожать токен
                                MessageManager.GetInstance().Logout();
                            }
                            // Local databases and the in-memory token are cleared last, after the
                            // optional server logout has been started.
                            DataBaseManager.GetInstance().ClearBases();
                            MessageManager.GetInstance().SetToken("");
                        });
                }
            }
            // 423 and 400 are treated as rejections. Each type below reacts in its own way, and
            // this block always returns, so these codes reach the switch only for EVLAVIA_POST,
            // whose case hides the spinner, shows the reply and hands back an empty pair.
            if ((responseCode == 423 || responseCode == 400) && messageType != MessageType.EVLAVIA_POST)
            {
                // Login and token requests keep their send state here; every other rejected type
                // stops further sending.
                if (messageType != MessageType.AUTH_GET && messageType != MessageType.AUTH_GET_ONPUSH && messageType != MessageType.REFRESH_TOKEN && messageType != MessageType.OAUTH)
                    MessageManager.GetInstance().CancelSending();
                if (messageType == MessageType.PROFILE_POST)
                {
                    // The rejected profile is kept but marked blocked, stored in memory and in
                    // preferences, so a later REFRESH_TOKEN rejection can see the blocked flag and
                    // stay silent.
                    var wrapModel = JsonConvert.DeserializeObject<ProfileWrapModel>(message, MessageManager.JsonSerialSettings);
                    if (wrapModel.profile != null)
                    {
                        wrapModel.profile.blocked = true;
                        ProfileManager.GetInstance().MyProfileLogic = wrapModel.profile;
                        Preferences.Set("myProfile", JsonConvert.SerializeObject(wrapModel.profile, MessageManager.JsonSerialSettings));
                    }
                    // Resets the refresh-sent flag, as every REFRESH_TOKEN outcome also does, so
                    // it is not left set after this rejection.
                    MessageManager.GetInstance().IsTokenRefreshSended = false;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Shows the server's result text and then moves to the confirmation page;
                        // both steps run on the UI thread after Parse has moved on.
                        Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.",wrapModel.result ,"Ok");
                        
                        ((App) Application.Current).NavigateFromMenu(PageType.NEED_CONFIRM_PAGE);
                    });
                }
                if (messageType == MessageType.PROFILE_GET)
                {
                    // CancelSending already ran above for this type. On the UI thread the spinner
                    // is hidden and MainPage is replaced outright with a new confirmation page,
                    // rather than navigated to through the menu.
                    MessageManager.GetInstance().CancelSending();
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        UserDialogs.Instance.HideLoading();
                        Application.Current.MainPage = new NeedConfirmPage();
                    });
                }

                if (messageType == MessageType.REFRESH_TOKEN)
                {
                    MessageManager.GetInstance().IsTokenRefreshSended = false;
                    // The body is parsed as an AuthModel only to get its error text for the alert.
                    var refreshModel = JsonConvert.DeserializeObject<AuthModel>(message, MessageManager.JsonSerialSettings);
                    // With a blocked profile the failure is reported without an alert and Parse
                    // returns, so the generic 400 alert below is skipped as well.
                    if (ProfileManager.GetInstance().MyProfileLogic?.blocked == true)
                    {
                        MessageManager.GetInstance().InvokeCallBack(messageType, false);
                        return;
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", refreshModel.error,
                            "Ok");
                    });
                    // The false callback is invoked right away; it does not wait for the queued
                    // alert.
                    MessageManager.GetInstance().InvokeCallBack(messageType, false);
                }

                if (messageType == MessageType.CALL_RATES_POST)
                {
                    MessageManager.GetInstance().IsTokenRefreshSended = false;
                    // Same pattern as the PROFILE_POST rejection: show the result text, move to
                    // the confirmation page and report false.
                    var callRates = JsonConvert.DeserializeObject<CallRatesMessage>(message, MessageManager.JsonSerialSettings);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", callRates.result,
                            "Ok");
                        
                        ((App) Application.Current).NavigateFromMenu(PageType.NEED_CONFIRM_PAGE);
                    });
                    MessageManager.GetInstance().InvokeCallBack(messageType, false);
                }

                // если 400 в ответе пришла , и эта модалка еще не показывается модалка , и месседж тип попадает в разрешенные группы - показываем клиенту 
                if (responseCode == 400 && messageType != MessageType.EVLAVIA_POST && messageType != MessageType.CALL_RATES_GET && !_isModalOpened)
                {
                    // Set before the main thread runs, and kept across the awaited alert, so
                    // another 400 arriving in that time shows no dialog.
                    _isModalOpened = true;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // A body that is not a LoginModel leaves model null: the exception is only
                        // logged, the alert is skipped and the false callback still runs.
                        LoginModel model = null;
                        try
                        {
                            model = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);
                        }
                        catch (JsonException exc)
                        {
                            Console.WriteLine(exc.Message);
                        }

                        if (!string.IsNullOrEmpty(model?.result))
                        {
                            await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", model.result, "Ok");
                        }

                        // The callback and the flag reset come after the awaited alert, so the
                        // caller hears back only once the user closes it.
                        MessageManager.GetInstance().InvokeCallBack(messageType, false);
                        _isModalOpened = false;
                    });
                }

                // AUTH_GET is exempt from CancelSending above; here the spinner is hidden and
                // failure reported.
                if (messageType == MessageType.AUTH_GET)
                {
                    Device.BeginInvokeOnMainThread(
                        async () => { UserDialogs.Instance.HideLoading(); });
                    MessageManager.GetInstance().InvokeCallBack(messageType, false);
                }
                // Every 423 or 400 that entered this block ends Parse here, so none of them
                // reaches the switch.
                return;
            }
            // Only 451 replies get here, and for them the background wipe in the 401/451 block has
            // already been started.
            if (responseCode == 451)
            {
                // The condition holds for every type except AUTH_GET_ONPUSH, which instead falls
                // through to its switch case and is parsed as a normal login reply.
                if (messageType == MessageType.AUTH_GET || messageType != MessageType.AUTH_GET_ONPUSH)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Parsing happens on the UI thread, and the false callback follows the
                        // awaited alert.
                        var model = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);
                        if (!string.IsNullOrEmpty(model.result))
                        {
                            await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", model.result, "Ok");
                        }

                        MessageManager.GetInstance().InvokeCallBack(messageType, false);
                    });
                    return;
                }
            }
            // An exception in any case, such as a body that does not fit the expected model, is
            // logged and the spinner hidden; the rest of that case, including its callback, is
            // skipped.
            try
            {
                switch (messageType)
                {
                    // 200 means the account exists and 205 that it does not; any other code leaves
                    // isUserExist as it was. That flag later decides which requests OAUTH and
                    // PROFILE_POST send next.
                    case MessageType.AUTH_GET:
                        Console.WriteLine("AUTH GET STARTED");
                        if (responseCode == 200)
                        {
                            MessageManager.GetInstance().isUserExist = true;
                        }
                        else if (responseCode == 205)
                        {
                            MessageManager.GetInstance().isUserExist = false;
                        }
                        var checkLogin = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);
                        // Only a successful reply changes the id returned by UserId.
                        if (checkLogin.success)
                        {
                            _userId = checkLogin.id;
                        }
                        Console.WriteLine("AUTH GET SENDING CALLBACK");
                        // The whole model goes to the callback, whatever its success flag says.
                        MessageManager.GetInstance().InvokeCallBack(messageType, checkLogin);
                        break;
                    // Handled the same way as AUTH_GET. This type also arrives here on 451, since
                    // the 451 screen lets it through.
                    case MessageType.AUTH_GET_ONPUSH:
                        Console.WriteLine("AUTH GET STARTED");
                        if (responseCode == 200)
                        {
                            MessageManager.GetInstance().isUserExist = true;
                        }
                        else if (responseCode == 205)
                        {
                            MessageManager.GetInstance().isUserExist = false;
                        }

                        var checkLoginOnPush = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);
                        if (checkLoginOnPush.success)
                        {
                            _userId = checkLoginOnPush.id;
                        }

                        Console.WriteLine("AUTH GET SENDING CALLBACK");
                        MessageManager.GetInstance().InvokeCallBack(messageType, checkLoginOnPush);
                        break;
                    case MessageType.OAUTH:
                        var authModel = JsonConvert.DeserializeObject<AuthModel>(message, MessageManager.JsonSerialSettings);
                        // An access token counts only if it is non-null and longer than one
                        // character; anything else reports false and changes nothing.
                        if (authModel.access_token != null && authModel.access_token.Length > 1)
                        {
                            // Both tokens are persisted and the live token set before the callback
                            // runs and before the follow-up requests below are sent.
                            Preferences.Set("accessToken", authModel.access_token);
                            Preferences.Set("refreshToken", authModel.refresh_token);
                            MessageManager.GetInstance().SetToken(authModel.access_token);

                            MessageManager.GetInstance().InvokeCallBack(messageType, true);

                            // A fresh login starts with no cached contacts: both contact tables
                            // and both in-memory lists are emptied.
                            DataBaseManager.GetInstance().AllContacts.ClearBase();
                            DataBaseManager.GetInstance().EditedContacts.ClearBase();
                            //new account 
                            NumbersManager.GetInstance().AddressBookContacts.Clear();
                            NumbersManager.GetInstance().EditedContacts.Clear();

                            // Marks the coming ADDRESSBOOK_GET as a full fetch. Its reply then
                            // asks for avatars and a full call history, and resets this flag.
                            NumbersManager.GetInstance().IsAllBookRequested = true;
                            // Only an account that AUTH_GET or AUTH_GET_ONPUSH answered with 200
                            // loads its data here; a new account gets its first requests from the
                            // PROFILE_POST case instead.
                            if (MessageManager.GetInstance().isUserExist)
                            {
                                MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.CALL_RATES_POST),
                                    ContentType.JSON,
                                    new CallRatesRequest { lastmodified = ProfileManager.GetInstance().LastCallRatesRequest }, MessageType.CALL_RATES_POST);
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.AVATARS_GET), ContentType.NONE, null, MessageType.AVATARS_GET);
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.AVATAR), ContentType.NONE, null, MessageType.AVATAR);
                                // Requested without a time suffix, so the server returns the whole
                                // book.
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.ADDRESSBOOK_GET), ContentType.NONE, null,
                                    MessageType.ADDRESSBOOK_GET);
                                MessageManager.GetInstance().SendMessage(RequestType.GET,EnumHelper.GetEnumDescription(MessageType.GET_BALANCE),ContentType.NONE,null,MessageType.GET_BALANCE);
                            }
                            // Set only on success; a refused login leaves it unchanged.
                            MessageManager.GetInstance().IsTokenRefreshed = true;
                        }
                        else
                        {
                            MessageManager.GetInstance().InvokeCallBack(messageType, false);
                        }

                        break;
                    case MessageType.REFRESH_TOKEN:
                        var refModel = JsonConvert.DeserializeObject<AuthModel>(message, MessageManager.JsonSerialSettings);
                        // Success mirrors the OAUTH token handling, then loads rates, contacts and
                        // the balance.
                        if (refModel.access_token != null && refModel.access_token.Length > 1)
                        {
                            Preferences.Set("accessToken", refModel.access_token);
                            Preferences.Set("refreshToken", refModel.refresh_token);
                            MessageManager.GetInstance().SetToken(refModel.access_token);
                            MessageManager.GetInstance().InvokeCallBack(messageType, true);
                            MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.CALL_RATES_POST), ContentType.JSON,
                                new CallRatesRequest { lastmodified= ProfileManager.GetInstance().LastCallRatesRequest }, MessageType.CALL_RATES_POST);
                            //если есть локально измененные конектсы шлем их первыми 
                            if (NumbersManager.GetInstance().EditedContacts.Count > 0)
                            {
                                // The post's reply, handled in the ADDRESSBOOK_POST case, asks for
                                // the book itself, so no GET is sent in this branch.
                                NumbersManager.GetInstance().SendAddressBookMessage();
                            }
                            else
                            {
                                var address = EnumHelper.GetEnumDescription(MessageType.ADDRESSBOOK_GET) ?? "";
                                // With a previous fetch time the GET asks only for changes since
                                // then: a stored value of 1234 gives the description followed by
                                // "/1234". A value of 0 asks for the whole book.
                                if (ProfileManager.GetInstance().LastGetAddressBookRequest > 0)
                                {
                                    address =
                                        $"{address}/{ProfileManager.GetInstance().LastGetAddressBookRequest}";
                                }

                                MessageManager.GetInstance().SendMessage(RequestType.GET, address, ContentType.NONE, null, MessageType.ADDRESSBOOK_GET);
                            }
                            MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.GET_BALANCE), ContentType.NONE, null,
                                    MessageType.GET_BALANCE);
                        }
                        else
                        {
                            // A refused refresh ends the session on a pool thread: server logout,
                            // wiped preferences and databases, an empty token, then a LOGOUT_GET
                            // whose reply also goes to number entry, which is shown directly here
                            // as well.
                            Task.Run(
                                        () =>
                                        {
                                            // настройки есть надо слать запрос на серва чтобы прожать токен
                                            MessageManager.GetInstance().Logout();
                                            Preferences.Set("accessToken", "");
                                            Preferences.Set("refreshToken", "");
                                            Preferences.Set("myProfile", "");
                                            Preferences.Set("myNumber", "");
                                            long zero = 0;
                                            Preferences.Set("updateTime", zero);
                                            Preferences.Set("ratesRequestTime", zero);

                                            double zeroD = 0;
                                            Preferences.Set("balance", zeroD);
                                            DataBaseManager.GetInstance().ClearBases();
                                            MessageManager.GetInstance().SetToken("");
                                            MessageManager.GetInstance().IsTokenRefreshSended = false;
                                            MessageManager.GetInstance().IsTokenRefreshed = true; //если не прожали токен прожимаем сами себе отправляя логаут
                                            MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.LOGOUT_GET), ContentType.NONE,
                                                null, MessageType.LOGOUT_GET);
                                            Device.BeginInvokeOnMainThread(() => ((App) Application.Current).NavigateFromMenu(PageType.NUMBER_ENTER_PAGE));
                                        });
                        }
                        // Both flags are reset on either outcome, right after the failure task is
                        // queued, so they may change before that task runs.
                        MessageManager.GetInstance().IsTokenRefreshSended = false;
                        MessageManager.GetInstance().IsTokenRefreshed = true;

                        break;
                    case MessageType.LOGOUT_GET:
                        // The server's logout answer clears the session locally and returns to
                        // number entry on the UI thread.
                        MessageManager.GetInstance().Logout();
                        MessageManager.GetInstance().SetToken("");
                        Device.BeginInvokeOnMainThread(() => ((App) Application.Current).NavigateFromMenu(PageType.NUMBER_ENTER_PAGE));
                        break;
                    case MessageType.PROFILE_POST:
                        var wrapModel = JsonConvert.DeserializeObject<ProfileWrapModel>(message, MessageManager.JsonSerialSettings);
                        Console.WriteLine("MY PROFILE POST DONE : " + message);
                        // When the reply has no profile, nothing happens, not even the callback.
                        if (wrapModel.profile != null)
                        {
                            // An accepted profile is unblocked, undoing the mark set by a 423 or
                            // 400 rejection.
                            wrapModel.profile.blocked = false;
                            ProfileManager.GetInstance().MyProfileLogic = wrapModel.profile;
                            Preferences.Set("myProfile", JsonConvert.SerializeObject(wrapModel.profile, MessageManager.JsonSerialSettings));
                            // A new account (the login check gave 205) confirmed here with 205
                            // gets its full first load: rates, access numbers, contact types,
                            // address book and balance.
                            if (!MessageManager.GetInstance().isUserExist && responseCode == 205)
                            {
                                MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.CALL_RATES_POST),
                                    ContentType.JSON,
                                    new CallRatesRequest { lastmodified= ProfileManager.GetInstance().LastCallRatesRequest }, MessageType.CALL_RATES_POST);
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.ACCESSNUMBERS_GET), ContentType.NONE, null,
                                    MessageType.ACCESSNUMBERS_GET);
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.GET_CONTACT_TYPES), ContentType.NONE, null,
                                    MessageType.GET_CONTACT_TYPES);
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.ADDRESSBOOK_GET), ContentType.NONE, null,
                                    MessageType.ADDRESSBOOK_GET);
                                MessageManager.GetInstance().SendMessage(RequestType.GET,EnumHelper.GetEnumDescription(MessageType.GET_BALANCE),ContentType.NONE,null,MessageType.GET_BALANCE);
                            }
                            else if (MessageManager.GetInstance().isUserExist && responseCode == 205 || responseCode == 200)
                            {
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.GET_CONTACT_TYPES), ContentType.NONE, null,
                                    MessageType.GET_CONTACT_TYPES);
                            }

                            bool result = false;
                            // Only 200 and 205 count as success. Other codes that reach this case,
                            // such as 401, show the server's result and report false.
                            if (responseCode != 200 && responseCode != 205)
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", wrapModel.result, "Ok");
                                });
                            }
                            else
                            {
                                result = true;
                            }

                            MessageManager.GetInstance().InvokeCallBack(messageType, result);
                        }

                        break;
                    case MessageType.PROFILE_GET:
                        var myProfile = JsonConvert.DeserializeObject<ProfileWrapModel>(message, MessageManager.JsonSerialSettings);
                        // The profile is kept in memory and preferences, and application
                        // properties are saved on a pool thread without waiting.
                        if (myProfile.profile != null)
                        {
                            ProfileManager.GetInstance().MyProfileLogic = myProfile.profile;
                            Preferences.Set("myProfile", JsonConvert.SerializeObject(myProfile.profile, MessageManager.JsonSerialSettings));
                            Task.Run(async () => { await Application.Current.SavePropertiesAsync(); });
                            //если например многопоточно пришло несколько гет юзер повторно номера не грузим
                            if (NumbersManager.GetInstance().AccessNumbers == null ||
                                NumbersManager.GetInstance().AccessNumbers.Count == 0)
                            {
                                MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.ACCESSNUMBERS_GET), ContentType.NONE,
                                    null, MessageType.ACCESSNUMBERS_GET);
                            }

                            // Contact types are requested on every profile reply, unlike access
                            // numbers.
                            MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.GET_CONTACT_TYPES), ContentType.NONE, null,
                                MessageType.GET_CONTACT_TYPES);
                        }

                        break;
                    case MessageType.COUNTRYCODES_GET:
                        var codes = JsonConvert.DeserializeObject<CodesModel>(message, MessageManager.JsonSerialSettings);
                        // Country codes replace the stored table only when the list is present;
                        // the in-memory copy is then updated and the callback gets true. A missing
                        // list leaves everything as it was, the callback included.
                        if (codes != null && codes.countries != null)
                        {
                            DataBaseManager.GetInstance().CountryCodes.ClearBase();
                            foreach (var code in codes.countries)
                            {
                                DataBaseManager.GetInstance().CountryCodes.SaveItem(code);
                            }

                            NumbersManager.GetInstance().SaveCountryCodes(codes.countries);
                            MessageManager.GetInstance().InvokeCallBack(messageType, true); //уведомляем виджет если пришли свежие коды необходимо перроисоватьее
                        }

                        break;
                    case MessageType.GET_SUPPORT_LINK:
                        // Codes of 400 and above leave SupportURL unchanged. The body is a bare
                        // JSON string.
                        if (responseCode < 400)
                        {
                            var url = JsonConvert.DeserializeObject<string>(message, MessageManager.JsonSerialSettings);
                            ConfigManager.GetInstance().SupportURL = url;
                        }

                        break;
                    case MessageType.SUPPORT_LINK_POST:
                        if (responseCode < 400)
                        {
                            // Here the link comes in the result field of a wrapper object.
                            var supportLink = JsonConvert.DeserializeObject<SupportLinkWrapModel>(message, MessageManager.JsonSerialSettings);
                            ConfigManager.GetInstance().SupportURL = supportLink.result;
                        }

                        break;
                    case MessageType.ACCESSNUMBERS_GET:
                        //с таким запросом все немного иначе
                        var accessNumbersGetModel = JsonConvert.DeserializeObject<AccessNumbersGetWrapModel>(message, MessageManager.JsonSerialSettings);
                        // The table is cleared and refilled from direct; a null direct list keeps
                        // the old numbers both on disk and in memory.
                        if (accessNumbersGetModel != null && accessNumbersGetModel.direct != null)
                        {
                            DataBaseManager.GetInstance().AccessNumbers.ClearBase();
                            foreach (var code in accessNumbersGetModel.direct)
                            {
                                //serialize and deserealize because of nuget bug on serialize ignore property
                                code.SerializedPhones = JsonConvert.SerializeObject(code.Phones);
                                DataBaseManager.GetInstance().AccessNumbers.SaveItem(code);
                            }

                            // The in-memory list is set to the same objects that were just saved.
                            NumbersManager.GetInstance().AccessNumbers = accessNumbersGetModel.direct;
                        }

                        break;
                    case MessageType.EVLAVIA_POST:
                        // The spinner is hidden before parsing, so it also goes away when parsing
                        // fails.
                        UserDialogs.Instance.HideLoading();
                        var evlaViaResponse = JsonConvert.DeserializeObject<EvlaViaResponse>(message, MessageManager.JsonSerialSettings);
                        if (evlaViaResponse != null)
                        {
                            // The first phone goes to the callback whenever one is present, even
                            // on an error code.
                            if (evlaViaResponse.phones?.Count > 0)
                            {
                                MessageManager.GetInstance().InvokeCallBack(messageType, evlaViaResponse.phones[0]);
                            }
                        }

                        // Any code other than 200 or 205 shows the result and then sends an empty
                        // LocalPhonePair, so an error reply that also carried phones triggers two
                        // callbacks.
                        if (responseCode != 200 && responseCode != 205)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", evlaViaResponse.result,
                                    "Ok");
                                MessageManager.GetInstance().InvokeCallBack(messageType, new LocalPhonePair());
                            });
                        }

                        break;
                    case MessageType.COUNTRYFLAGS_GET:
                        var countryModel = JsonConvert.DeserializeObject<CountryFlagsWrapModel>(message, MessageManager.JsonSerialSettings);
                        if (countryModel != null && countryModel.flags != null)
                        {
                            foreach (var flag in countryModel.flags)
                            {
                                
                                // Each flag that has image data is written as its ISO code plus
                                // ".png" under the image storage path. The path then replaces the
                                // Base64 text, so only file paths are saved. Flags without data
                                // are saved as received.
                                if (flag.Base64EncodedFlag != null)
                                {
                                    string imagePath=DependencyService.Get<ImageStrg>(DependencyFetchTarget.GlobalInstance).GetImageStrgPath(flag.ISO + ".png");
                                    // WriteAllBytes overwrites any existing file of the same name.
                                    System.IO.File.WriteAllBytes(imagePath, Convert.FromBase64String(flag.Base64EncodedFlag));
                                    flag.ImagePath = imagePath;
                                    flag.Base64EncodedFlag = null;
                                }
                            }

                            NumbersManager.GetInstance().SaveCountryFlags(countryModel.flags);

                            MessageManager.GetInstance().InvokeCallBack(messageType, null);
                        }

                        break;
                    case MessageType.GET_CONTACT_TYPES:
                        var typesMsg = JsonConvert.DeserializeObject<TypesMessage>(message, MessageManager.JsonSerialSettings);
                        // The table is cleared only when the body parses; the callback below
                        // reports true either way.
                        if (typesMsg != null)
                        {
                            DataBaseManager.GetInstance().PhoneTypes.ClearBase();
                            //3 тип номера юзером не виден
                            typesMsg.types.Remove(2);
                            NumbersManager.GetInstance().PhoneTypes = typesMsg.types;
                            // All types are stored as a single row that holds the serialized
                            // collection.
                            DataBaseManager.GetInstance().PhoneTypes.SaveItem(new PhoneTypesDBModel() { SerializedDictionary= JsonConvert.SerializeObject(typesMsg.types) });
                        }

                      MessageManager.GetInstance().InvokeCallBack(messageType, true);
                        break;
                    case MessageType.ADDRESSBOOK_GET:
                        //чистим бд только при первом гете адреснойкнижки время которой равно 0
                        if (responseCode == 200)
                        {
                            // A stored time of 0 means there was no earlier fetch, so this 200 is
                            // a full book and replaces both contact tables.
                            if (ProfileManager.GetInstance().LastGetAddressBookRequest == 0)
                            {
                                DataBaseManager.GetInstance().AllContacts.ClearBase();
                                DataBaseManager.GetInstance().EditedContacts.ClearBase();
                            }

                            // Records the fetch time as whole seconds since the Unix epoch; a
                            // value of 1000.9 seconds becomes 1000 after the cast. The next
                            // incremental GET appends this value.
                            ProfileManager.GetInstance().LastGetAddressBookRequest = (long) (DateTime.UtcNow -
                                (new DateTime(1970, 1, 1))).TotalSeconds;
                        }

                        //BOOKS
                        var addressBookMessage = JsonConvert.DeserializeObject<AddressBookMessage>(message, MessageManager.JsonSerialSettings);
                        // A reply without a book, or an empty one, skips the merge and the
                        // callback, but the follow-up requests and flag resets below still run.
                        if (addressBookMessage?.book?.Count > 0)
                        {
                            //проходим все контакты которые слали на сервер и проверяем по полученной из сервера книге
                            if (NumbersManager.GetInstance().IsAddressBookSended)
                            {
                                // Each server entry is matched to at most one pending edit; once a
                                // match is handled, the loop over the edits is left.
                                var editedContacts = NumbersManager.GetInstance().EditedContacts;
                                foreach (var book in addressBookMessage.book)
                                {
                                    foreach (var editBook in editedContacts)
                                    {
                                        var isContactFinded = false;
                                        //если id нету ищем только по списку номеров 
                                        if (editBook.ID == 0)
                                        {
                                            foreach (var phones in editBook.contact)
                                            {
                                                foreach (var serverPhones in book.contact)
                                                {
                                                    // The first pair of equal phones is enough to count
                                                    // as a match.
                                                    if (serverPhones.ToString().Equals(phones.ToString()))
                                                    {
                                                        isContactFinded = true;
                                                        break;
                                                    }
                                                }

                                                if (isContactFinded)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            foreach (var phones in editBook.contact)
                                            {
                                                foreach (var serverPhones in book.contact)
                                                {
                                                    if (serverPhones.ID == phones.ID)
                                                    {
                                                        isContactFinded = true;
                                                        break;
                                                    }
                                                }

                                                if (isContactFinded)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        //если контакт удалось найти заменяем его
                                        //ищем в списках в модели 
                                        if (isContactFinded)
                                        {
                                            foreach (var addressBookContact in NumbersManager.GetInstance().AddressBookContacts)
                                            {
                                                // The local contact with the edit's GUID is looked
                                                // up, and its edit row is deleted. If that contact
                                                // has no DBID, it is removed from the contact table
                                                // and the list; the server entry itself is handled
                                                // by ParseNumber below.
                                                if (addressBookContact.Id == editBook.GUID)
                                                {
                                                    DataBaseManager.GetInstance().EditedContacts.DeleteItem(addressBookContact.Id);
                                                    if (addressBookContact.DBID == 0)
                                                    {
                                                        // очищаем массив если добавлен новый контакт 
                                                        DataBaseManager.GetInstance().AllContacts.DeleteItem(addressBookContact.Id);
                                                        // Each Remove is followed at once by a break, so the
                                                        // loop over that collection does not go on after it
                                                        // changes.
                                                        NumbersManager.GetInstance().AddressBookContacts.Remove(addressBookContact);
                                                    }

                                                    // The edit is also dropped from the list that the
                                                    // outer loop is walking; the break at the end of
                                                    // this branch leaves that loop before it moves on.
                                                    NumbersManager.GetInstance().EditedContacts.Remove(editBook);
                                                    break;
                                                }
                                            }

                                            // Passes the local GUID together with the server's ID
                                            // and GUID, even when no local contact had that GUID.
                                            NumbersManager.GetInstance().CheckIsGotIdForAvatar(editBook.GUID, book.ID, book.GUID);
                                            break;
                                        }
                                    }
                                }

                                // Cleared after the pass, so later fetches do no matching until
                                // the next post.
                                NumbersManager.GetInstance().IsAddressBookSended = false;
                            }

                            //1.1добавляем все новые контакты  2.1обновляем все старые контакты 
                            foreach (var book in addressBookMessage.book)
                            {
                                // Live entries go to ParseNumber. A deleted entry removes the
                                // first local contact whose DBID equals the server ID, from both
                                // the list and the table.
                                if (!book.isdeleted)
                                {
                                    NumbersManager.GetInstance().ParseNumber(book);
                                }
                                //фильтруем по принудительному удалению адресной книги. Т.е. проверяем в удаленных контактах свои контакты
                                else
                                {
                                    foreach (var addressBookContact in NumbersManager.GetInstance().AddressBookContacts)
                                    {
                                        if (addressBookContact.DBID == book.ID)
                                        {
                                            NumbersManager.GetInstance().AddressBookContacts.Remove(addressBookContact);
                                            DataBaseManager.GetInstance().AllContacts.DeleteItem(addressBookContact.Id);
                                            break;
                                        }
                                    }
                                }

                                // The list is sorted again after every entry, not once at the end.
                                NumbersManager.GetInstance().AddressBookContacts.Sort();
                            }

                            // The callback fires only when the book had entries.
                            MessageManager.GetInstance().InvokeCallBack(messageType, null);
                        }

                        // Avatars are requested only after a full fetch, which OAUTH sets up.
                        if (NumbersManager.GetInstance().IsAllBookRequested)
                        {
                            MessageManager.GetInstance().SendMessage(RequestType.GET, EnumHelper.GetEnumDescription(MessageType.AVATARS_GET), ContentType.NONE, null,
                                MessageType.AVATARS_GET);
                        }

                        if (NumbersManager.GetInstance().IsNeedHistoryRequest)
                        {
                            // A full fetch clears the stored history, sets IsAllHistoryRequested
                            // and asks for 100 calls; an incremental one asks for 20. Both ask for
                            // page 0.
                            int count = 0;
                            //если был запрос на все контакты необходимо подгрузить историю за все времен , иначе запрашиваем по 20 звонков
                            if (NumbersManager.GetInstance().IsAllBookRequested)
                            {
                                try
                                {
                                    // A failure to clear the history is logged and does not stop
                                    // the request.
                                    DataBaseManager.GetInstance().CallHistory.ClearBase();
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e.StackTrace);
                                }

                                NumbersManager.GetInstance().IsAllHistoryRequested = true;
                                count = 100;
                            }
                            else
                            {
                                count = 20;
                            }

                            MessageManager.GetInstance().SendMessage(RequestType.POST, EnumHelper.GetEnumDescription(MessageType.CALLHISTORY_POST),
                                ContentType.JSON,
                                new RequestCallHistory {pagesize = count, pagenumber = 0}, MessageType.CALLHISTORY_POST);
                        }

                        // Both flags are reset on every reply, which lets ADDRESSBOOK_POST send
                        // its next GET.
                        NumbersManager.GetInstance().IsAllBookRequested = false;
                        MessageManager.GetInstance().IsBookRequested = false;
                        break;
                    case MessageType.ADDRESSBOOK_POST:
                        var checkStatus = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);
                        //  если что-то пошло не так - лочим на новую отправку запроса 
                        if (!checkStatus.success)
                        {
                            NumbersManager.GetInstance().IsAddressBookSended = false;
                        }
                        // The server stores all of a post or nothing: the rejected edits are
                        // dropped, and the whole book is fetched below to put its version back.
                        if (responseCode == 422)
                        {
                            NumbersManager.GetInstance().EditedContacts.Clear();
                            DataBaseManager.GetInstance().EditedContacts.ClearBase();
                        }

                        // IsBookRequested keeps a second GET from being sent while one is
                        // outstanding; the ADDRESSBOOK_GET case clears it.
                        if (!MessageManager.GetInstance().IsBookRequested)
                        {
                            MessageManager.GetInstance().IsBookRequested = true;
                            //по умолчанию запрашиваем все адресную книгу, если был запрос на изменние адресной кники , передаем дополнительный параметр
                            var address = EnumHelper.GetEnumDescription(MessageType.ADDRESSBOOK_GET) ?? "";
                            // After a 422 the time suffix is left off, so the whole book is
                            // requested; otherwise an earlier fetch time limits the reply to
                            // changes.
                            if (ProfileManager.GetInstance().LastGetAddressBookRequest > 0 && responseCode != 422)
                            {
                                address =
                                    $"{address}/{ProfileManager.GetInstance().LastGetAddressBookRequest}";
                            }
                            MessageManager.GetInstance().SendMessage(RequestType.GET, address, ContentType.NONE, null,
                                MessageType.ADDRESSBOOK_GET);
                        }

                        // The server's reason for a 422 is shown only when the server sent one.
                        if (responseCode == 422 && !string.IsNullOrEmpty(checkStatus.result))
                        {
                            //ошибка редактиования контакта
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                UserDialogs.Instance.HideLoading();
                                await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", checkStatus.result, "Ok");
                            });
                        }

                        break;
                    case MessageType.AVATARS_POST:
                        // Sent avatars are removed only on 200, but the sending flag below is
                        // cleared on any code, so another post can start.
                        if (responseCode == 200)
                        {
                            NumbersManager.GetInstance().RemoveSendedAvatars();
                        }

                        NumbersManager.GetInstance().IsAvatarsSended = false;
                        break;
                    case MessageType.AVATARS_GET:
                        if (responseCode == 200)
                        {
                            AvatarPostModel avatarPostModel = JsonConvert.DeserializeObject<AvatarPostModel>(message, MessageManager.JsonSerialSettings);
                            NumbersManager.GetInstance().ParseAvatar(avatarPostModel);
                        }

                        break;
                    case MessageType.AVATAR:
                        var avatarModel = JsonConvert.DeserializeObject<DefaultAvatarModel>(message, MessageManager.JsonSerialSettings);

                        // The default avatar overwrites the file "standart.png" in image storage
                        // with the decoded Base64 data.
                        System.IO.File.WriteAllBytes(DependencyService.Get<ImageStrg>(DependencyFetchTarget.GlobalInstance).GetImageStrgPath("standart.png"), Convert.FromBase64String(avatarModel.avatar));

                        break;
                    case MessageType.CALLHISTORY_POST:
                        var callHistoryMessage = JsonConvert.DeserializeObject<HistoryMessage>(message, MessageManager.JsonSerialSettings);
                        if (callHistoryMessage.history != null)
                        {
                            NumbersManager.GetInstance().ParseHistoryMessage(callHistoryMessage.history); //так как в кэше не было запроса на обновление - обновляем все вручную
                        }

                        // The callback runs even when the reply carries no history.
                        MessageManager.GetInstance().InvokeCallBack(messageType, null);
                        break;
                    case MessageType.REFRESH_CONTACTS:
                        MessageManager.GetInstance().InvokeCallBack(messageType, null);
                        break;
                    case MessageType.DEPOSIT_REF_GET:
                        LoginModel refMsgModel = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);

                        // The result is passed on only when the reply succeeded and result is not
                        // empty; IsRefRequestSended is reset either way.
                        if (refMsgModel.success && refMsgModel.result.Length > 0)
                        {
                            MessageManager.GetInstance().InvokeCallBack(messageType, refMsgModel.result);
                        }

                        ProfileManager.GetInstance().IsRefRequestSended = false;
                        break;
                    case MessageType.HELP_GET_REF:
                        // Unlike DEPOSIT_REF_GET, failures here are caught locally and shown as an
                        // alert, and in that case IsRefRequestSended stays as it was.
                        try
                        {
                            LoginModel helpRefModel = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);

                            if (helpRefModel.success && helpRefModel.result.Length > 0)
                            {
                                MessageManager.GetInstance().InvokeCallBack(messageType, helpRefModel.result);
                            }

                            ProfileManager.GetInstance().IsRefRequestSended = false;
                        }
                        catch
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Application.Current?.MainPage.DisplayAlert("Oops. Something went wrong.", "Failed to get support link. Please try again", "Ok");
                            });
                        }

                        break;
                    case MessageType.GET_BALANCE:
                        var balance = JsonConvert.DeserializeObject<BalanceMessage>(message, MessageManager.JsonSerialSettings);
                        // The balance is kept in preferences and in ProfileManager, and then
                        // listeners are told.
                        Preferences.Set("balance",balance.balance);
                        ProfileManager.GetInstance().Balance = balance.balance;

                        MessageManager.GetInstance().InvokeCallBack(messageType, null);
                        break;
                    case MessageType.CALL_RATES_POST:
                        var rates = JsonConvert.DeserializeObject<CallRatesMessage>(message, MessageManager.JsonSerialSettings);
                        // Rates are parsed only when the list is not empty; this case invokes no
                        // callback.
                        if (rates.rates.Count > 0)
                        {
                            NumbersManager.GetInstance().ParseRatesFromServer(rates.rates);
                        }

                        break;
                    case MessageType.REQUEST_EMAIL_MESSAGE:
                        LoginModel emailMessageModel = JsonConvert.DeserializeObject<LoginModel>(message, MessageManager.JsonSerialSettings);
                        // Shows the result under an empty title; no callback follows.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Application.Current?.MainPage.DisplayAlert("", emailMessageModel.result, "Ok");
                        });
                        break;
                    case MessageType.CALL_RATES_GET:
                        var ratesModel = JsonConvert.DeserializeObject<RatesGetModel>(message, MessageManager.JsonSerialSettings);
                        if (ratesModel.rates.Count > 0)
                        {
                            // The first rate's price goes to the callback.
                            MessageManager.GetInstance().InvokeCallBack(messageType, ratesModel.rates[0].price);
                            if (NumbersManager.GetInstance().RequestedCodes.Count > 0)
                            {
                                // The reply is paired with the oldest entry in RequestedCodes, so
                                // it relies on replies arriving in the order the codes were
                                // queued. That entry takes the sell type and cost, is saved,
                                // leaves the queue and goes into CachedRates, replacing any entry
                                // with the same code.
                                var rate = NumbersManager.GetInstance().RequestedCodes[0];
                                rate.SellType = ratesModel.rates[0].selltype;
                                rate.Cost = ratesModel.rates[0].price;
                                DataBaseManager.GetInstance().CachedRates.SaveItem(rate);
                                NumbersManager.GetInstance().RequestedCodes.Remove(rate);
                                if (NumbersManager.GetInstance().CachedRates.ContainsKey(rate.Code))
                                {
                                    NumbersManager.GetInstance().CachedRates[rate.Code] = rate;
                                }
                                else
                                {
                                    NumbersManager.GetInstance().CachedRates.Add(rate.Code, rate);
                                }
                            }
                        }

                        break;
                    default:
                        // Types with no case of their own are only logged.
                        Console.WriteLine($"Parse got message type {messageType} . And contains this string {message} .");
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                // Hides the spinner so that a failed case does not leave the loading overlay on
                // screen.
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Returns the id from the last successful login check, or 0 if there has been none.
        /// </summary>
        public int UserId()
        {
            return _userId;
        }
    }
}
