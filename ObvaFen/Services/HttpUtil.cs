using ObvaFen.Services.Enums;
using ObvaFen.Services.singltones;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaFen.Services
{
    /// <summary>
    /// Sends MessageManager's requests to ConfigManager.UrlAddress + path in the background and
    /// hands every reply, with its status, to MessageManager.GetMessage; a server that cannot be
    /// reached raises MessageManager.ServerUnable instead, and the request is sent again unless a
    /// handler deals with it.
    /// </summary>
    public class HttpUtil
    {
        private static readonly HttpClient _client = new HttpClient();
        // Static, so the token outlives the HttpUtil that CancelSending replaces.
        private static string _token = "";
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public void SetTokenHeader(string token)
        {
            _token = token ?? "";
        }

        /// <summary>
        /// Replies to requests already sent are dropped.
        /// </summary>
        public void CancelSending()
        {
            _cancellation.Cancel();
        }

        public void SendGetRequest(string path, MessageType type)
        {
            Send(new HttpRequestMessage(HttpMethod.Get, Url(path)), type);
        }

        public void SendPostUrl(string path, Dictionary<string, string> form, MessageType type)
        {
            Send(new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new FormUrlEncodedContent(form) }, type);
        }

        public void SendPostJson(string path, string json, MessageType type)
        {
            Send(new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new StringContent(json, Encoding.UTF8, "application/json") }, type);
        }

        private static string Url(string path)
        {
            return ConfigManager.GetInstance().UrlAddress + path;
        }

        private void Send(HttpRequestMessage request, MessageType type)
        {
            if (_token.Length > 0)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            }
            var cancellation = _cancellation.Token;
            Task.Run(async () =>
            {
                string body;
                int status;
                try
                {
                    var response = await _client.SendAsync(request, cancellation);
                    body = await response.Content.ReadAsStringAsync();
                    status = (int)response.StatusCode;
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc.Message);
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                    var messageManager = MessageManager.GetInstance();
                    var serverUnable = messageManager.ServerUnable;
                    serverUnable?.Invoke();
                    // Number entry's "Try again" sends the request again itself, and the pad and
                    // the phone book drop their own call request. Any other request is sent again
                    // once the phone is connected, after a pause, so a server that is down is not
                    // hammered.
                    if (messageManager.ServerUnable != null || serverUnable != null && type == MessageType.EVLAVIA_POST)
                    {
                        return;
                    }
                    do
                    {
                        await Task.Delay(MessageManager.ResendPause);
                    } while (!CrossConnectivity.Current.IsConnected);
                    if (!cancellation.IsCancellationRequested)
                    {
                        messageManager.ResetSendingThread();
                    }
                    return;
                }
                if (!cancellation.IsCancellationRequested)
                {
                    MessageManager.GetInstance().GetMessage(body, type, status);
                }
            });
        }
    }
}
