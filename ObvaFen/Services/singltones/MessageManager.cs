/*
 * Queues outgoing HTTP requests and sends them one at a time on a background thread, resending
 * each until its reply has an accepted status. SendMessage appends to a shared buffer and wakes
 * the thread. The thread sends the head message through HttpUtil, then blocks on a
 * ManualResetEvent until GetMessage parses the reply and stores its status. Logout, CancelSending
 * and AbortSendingMessage end a wait by setting the code to 200 and opening the event. The lazily
 * created singleton's objToSync lock also guards the other singletons.
 */
using ObvaFen.Models;
using ObvaFen.Services.Enums;
using ObvaFen.Services.Messages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading;
using Xamarin.Essentials;

namespace ObvaFen.Services.singltones
{
    public class MessageManager
    {
        /// <summary>
        /// Lock object that CommonData, CustomizerOfUIElements, DataBaseManager and this class use
        /// to guard their lazy creation.
        /// </summary>
        public static object objToSync = new object();
        private static MessageManager instance;
        /// <summary>
        /// Gate between the sending thread and the rest of the code: it is reset before each send
        /// and opened by GetMessage, SendMessage, ResetSendingThread, Logout, CancelSending or an
        /// abort, each of which lets the waiting thread go on.
        /// </summary>
        private static ManualResetEvent _resetEvent = new ManualResetEvent(false);
        private CallBack _callBack;
        private Parser _parser;
        private List<BufferedMessageModel> _messageBuffer;
        private Thread _sendingThread;
        private bool _isRunning;
        /// <summary>
        /// Status of the last reply, written by GetMessage and read by the sending loop; -1 before
        /// each request means no reply yet, and 200 is forced to stop resends.
        /// </summary>
        private int _responseCode;
        internal const int ResendPause = 5000;
        /// <summary>
        /// True from a send until its reply arrives; SendMessage reads it so it does not open the
        /// gate while the loop waits on a reply.
        /// </summary>
        private bool _isMsgSended;
        public Models.MyNumberModel MyNumber { get; set; }
        public bool isUserExist;
        private HttpUtil _httpUtil;
        /// <summary>
        /// True only while Logout runs, so GetMessage drops replies that arrive during it.
        /// </summary>
        private bool _isLogout;
        public bool IsMessageSended { get => _isMsgSended; set => _isMsgSended = value; }
        public bool IsTokenRefreshSended { get; set; }
        public bool IsTokenRefreshed { get; set; }

        public bool IsBookOpened { get; set; }
        public bool IsProfileEdit { get; set; }
        public bool IsBookRequested { get; set; }

        public Action ServerUnable;

        /// <summary>
        /// Null members are left out when serialising, and unknown members are ignored when these
        /// settings are used for reading.
        /// </summary>
        public static readonly JsonSerializerSettings JsonSerialSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Creating the instance also starts the sending thread, so the first GetInstance call sets
        /// the loop running.
        /// </summary>
        private MessageManager()
        {
            _httpUtil = new HttpUtil();
            _messageBuffer = new List<BufferedMessageModel>();
            StartSendingThread();
            _parser = new Parser();
        }

        /// <summary>
        /// The order matters. _isLogout goes up first, so a late reply is not parsed. The buffer is
        /// emptied and the code set to 200 before the gate opens, so a waiting send counts as
        /// accepted and its removal finds nothing. Then the HttpUtil is cancelled and replaced with
        /// a new one.
        /// </summary>
        public void Logout()
        {
            _isLogout = true;
            _callBack = null;
            lock (_messageBuffer)
            {
                _messageBuffer.Clear();
            }
            _responseCode = 200;
            _resetEvent.Set();
            _httpUtil.CancelSending();
            IsTokenRefreshSended = false;
            IsTokenRefreshed = false;
            IsBookOpened = false;
            NumbersManager.GetInstance().Logout();
            _httpUtil = new HttpUtil();
            _isLogout = false;
        }

        /// <summary>
        /// Same as Logout but without the session flags and the NumbersManager reset: it drops
        /// callbacks and queued messages and releases a waiting send as accepted.
        /// </summary>
        public void CancelSending()
        {
            _callBack = null;
            lock (_messageBuffer)
            {
                _messageBuffer.Clear();
            }
            _responseCode = 200;
            _resetEvent.Set();
            _httpUtil.CancelSending();
            _httpUtil = new HttpUtil();
        }

        public static MessageManager GetInstance()
        {
            if (instance == null)
            {
                lock (objToSync)
                {
                    if (instance == null)
                    {
                        instance = new MessageManager();
                    }
                }
            }
            return instance;
        }

        private void StartSendingThread()
        {
            _sendingThread = new Thread(new ThreadStart(() =>
            {
                while (_isRunning)
                {
                    Console.WriteLine("Checking message buffer");
                    // Count is read here without the lock; PauseThread checks it again after
                    // closing the gate.
                    if (_messageBuffer.Count < 1)
                    {
                        PauseThread();
                    }
                    else
                    {
                        // -1 means no reply. If the gate opens without one, for example through
                        // ResetSendingThread, the check fails, and since -1 is not above zero the
                        // request is sent again at once with no pause.
                        _responseCode = -1;

                        BufferedMessageModel message;
                        lock (_messageBuffer)
                        {
                            // The head is only read, not removed; it stays in the buffer while it
                            // is retried, which lets AbortSendingMessage find it at index 0.
                            message = _messageBuffer[0];
                        }

                        if (message.RequestType == RequestType.GET)
                        {
                            bool isSendingSuccess = true;

                            do
                            {
                                isSendingSuccess = true;
                                _isMsgSended = true;
                                // Closed before sending, so a reply that comes back at once
                                // still wakes the wait below.
                                _resetEvent.Reset();

                                SendGetRequest(message.Path, message.MessageType);

                                _resetEvent.WaitOne();
                                // Any code outside the accepted set sends the same request again,
                                // with no limit; a server error waits ResendPause first.
                                if(!CheckResponseStatus(_responseCode))
                                {
                                    isSendingSuccess = false;
                                    if (_responseCode > 0)
                                    {
                                        Thread.Sleep(ResendPause);
                                    }
                                }
                            } while (!isSendingSuccess);
                        }
                        else if (message.RequestType == RequestType.POST)
                        {
                            bool isSendingSuccess = true;

                            do
                            {
                                isSendingSuccess = true;
                                _isMsgSended = true;
                                _resetEvent.Reset();

                                SendPostMessage(message.Path, message.ContentType, message.Message,
                                    message.MessageType);

                                _resetEvent.WaitOne();
                                if(!CheckResponseStatus(_responseCode))
                                {
                                    isSendingSuccess = false;
                                    if (_responseCode > 0)
                                    {
                                        Thread.Sleep(ResendPause);
                                    }
                                }
                            } while (!isSendingSuccess);
                        }

                        // Logout or CancelSending may already have emptied the buffer, and new
                        // messages may have come since, so the sent one is removed by value.
                        lock (_messageBuffer)
                        {
                            _messageBuffer.Remove(message);
                        }
                    }

                    // Short yield between passes of the loop.
                    Thread.Sleep(1);
                }
                Console.WriteLine(_sendingThread.Name + " killed");
            }));

            _sendingThread.Name = "Sending Thread";
            // Set before Start so the loop's first check of _isRunning passes.
            _isRunning = true;
            _sendingThread.Start();
        }

        /// <summary>
        /// Parks the idle thread until the gate opens. Resetting first and then checking again
        /// means a message queued between the caller's Count check and the Reset is still found, so
        /// the thread does not sleep with work waiting.
        /// </summary>
        private void PauseThread()
        {
            _resetEvent.Reset();
            // A message added before the gate closed has already tried to open it.
            if (_messageBuffer.Count < 1)
                _resetEvent.WaitOne();
        }

        /// <summary>
        /// Applies to the current HttpUtil object, which Logout and CancelSending replace with a
        /// new one.
        /// </summary>
        public void SetToken(string token)
        {
            _httpUtil.SetTokenHeader(token);
        }

        public void SendMessage(RequestType requestType, string path, ContentType contentType,
            object message, MessageType messageType)
        {
            Console.WriteLine(string.Format("Sending reqest type {0} to {1}", messageType, path));

            lock (_messageBuffer)
            {
                _messageBuffer.Add(new BufferedMessageModel(requestType, path,
                    messageType, contentType, message));
            }

            // WaitOne(0, false) tests the gate without blocking. The gate opens only if it is
            // closed and no request awaits a reply, so a message queued mid-send cannot end the
            // reply wait early; the loop reaches it after the current head is removed.
            if(!_resetEvent.WaitOne(0,false) && !_isMsgSended)
            {
                _resetEvent.Set();
            }
        }

        private void SendGetRequest(string path, MessageType type)
        {
            _httpUtil.SendGetRequest(path,type);
        }

        private void SendPostMessage(string path, ContentType contentType, object message,
            MessageType messageType)
        {
            if (contentType == ContentType.FORM_URL)
            {
                // The cast uses as, so a body that is not a Dictionary<string, string> reaches
                // SendPostUrl as null.
                _httpUtil.SendPostUrl(path, message as Dictionary<string, string>, messageType);
            }
            else if (contentType == ContentType.JSON)
            {
                // Serialised with JsonSerialSettings, so null properties are left out of the body.
                _httpUtil.SendPostJson(path, JsonConvert.SerializeObject(message, JsonSerialSettings),
                    messageType);
            }
        }

        /// <summary>
        /// Parsing finishes before the code is stored and the gate opens, so the loop sends nothing
        /// further until this reply has been handled. During Logout the reply is dropped entirely.
        /// </summary>
        public void GetMessage(string responseString, MessageType type, int responseCode)
        {
            if (!_isLogout)
            {
                _parser.Parse(responseString, type, responseCode);
                _responseCode = responseCode;
                _isMsgSended = false;
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// Opens the gate without a reply: a waiting send keeps code -1 and is sent again at once,
        /// while an idle thread checks the buffer again.
        /// </summary>
        public void ResetSendingThread()
        {
            _resetEvent.Set();
        }

        /// <summary>
        /// For EVLAVIA_POST it ends retries only when the model is the message at the head of the
        /// buffer, and always returns false. For ADDRESSBOOK_POST it removes the first matching
        /// entry and returns true whenever the buffer was not empty.
        /// </summary>
        public bool AbortSendingMessage(object message, MessageType type)
        {
            try {
                switch (type)
                {
                    case MessageType.EVLAVIA_POST:
                        if(message != null)
                        {
                            EvlaViaPostModel model = message as EvlaViaPostModel;
                            if (model != null)
                            {
                                lock (_messageBuffer)
                                {
                                    if (_messageBuffer.Count > 0)
                                    {
                                        if (_messageBuffer[0].Message.Equals(model))
                                        {
                                            // 200 is in the accepted set, so the retry loop ends
                                            // and removes this head message.
                                            _responseCode = 200;
                                            // As a reply would, so the next message wakes the loop.
                                            _isMsgSended = false;
                                            _resetEvent.Set();
                                        }
                                    }
                                }
                            }
                        }
                        return false;

                    case MessageType.ADDRESSBOOK_POST:
                        AddressBookMessage addressBookMessage = message as AddressBookMessage;
                        lock (_messageBuffer)
                        {
                            if (_messageBuffer.Count > 0)
                            {
                                foreach (BufferedMessageModel mess in _messageBuffer)
                                {
                                    if ((mess.MessageType == type)&&
                                        (mess.Message.Equals(addressBookMessage)))
                                    {
                                        // The break straight after Remove stops the enumeration
                                        // before it moves over the changed list.
                                        _messageBuffer.Remove(mess);
                                        break;
                                    }
                                }

                                return true;
                            }
                        }
                        return false;
                }
            } catch(Exception exc)
            {
                // Errors, such as a buffered entry with a null Message reaching Equals, are
                // written to the console, and the method returns false.
                Console.WriteLine(exc.Message);
            }

            return false;
            
        }

        /// <summary>
        /// Accepted here means stop resending. This covers 200, 201 and 205 plus the listed 4xx
        /// codes. For example, 404 ends the retries, while 403 or 500 fails and is resent after
        /// ResendPause.
        /// </summary>
        private bool CheckResponseStatus(int status)
        {
            return ((status == 200) || (status == 201) || (status == 205) || (status == 400) || (status == 401)
                || (status == 402) || (status == 426) || (status == 429) || (status == 451) || (status == 424)
                || (status == 404) || (status == 417) || (status == 422) || (status == 410) || (status == 423));
        }

        public void RegisterCallBack(CallBack callBack)
        {
            // Delegates combine, so several listeners can register; Logout and CancelSending drop
            // all of them by setting the field to null.
            _callBack += callBack;
        }

        public void UnregisterCallBack(CallBack callBack)
        {
            _callBack -= callBack;
        }

        public void InvokeCallBack(MessageType type, object message)
        {
            // Does nothing when no callback is registered.
            _callBack?.Invoke(type, message);
        }

        /// <summary>
        /// Form fields for a password-grant token request, with the code as the password and the
        /// parser's user id as the username.
        /// </summary>
        public Dictionary<string, string> GenerateOauthMssg(string code)
        {
            return new Dictionary<string, string> {
                { "grant_type", "password" },
                { "password", code },
                { "username",_parser.UserId().ToString()}
            };
        }

        public Dictionary<string,string> GenerateRefreshTokenMessage()
        {
            Dictionary<string, string> message = new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" }
            };

            // If no refreshToken preference is stored, the default value is sent in its place.
            var token = Preferences.Get("refreshToken", "");
            message.Add("refresh_token", token);

            return message;
        }
    }
}
