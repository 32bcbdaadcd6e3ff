// Stand-in for Xamarin.Essentials' Sms and SmsMessage (the served package throws on this
// platform): only the members ObvaFen calls. Nothing is sent; the composed messages are kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class SmsMessage
    {
        public SmsMessage(string body, IEnumerable<string> recipients)
        {
            Body = body;
            Recipients = recipients?.ToList() ?? new List<string>();
        }

        public string Body { get; set; }

        public List<string> Recipients { get; set; }
    }

    public static class Sms
    {
        /// <summary>Every message the app opened the SMS composer with, oldest first. Lock the list
        /// to read it while the app may be adding to it.</summary>
        public static List<SmsMessage> Composed { get; } = new List<SmsMessage>();

        public static Task ComposeAsync(SmsMessage message)
        {
            if (message == null)
                return Task.FromException(new ArgumentNullException(nameof(message)));
            lock (Composed)
                Composed.Add(message);
            return Task.CompletedTask;
        }
    }
}
