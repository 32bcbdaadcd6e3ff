// Stand-in for the Acr.UserDialogs package (not served here): only the members ObvaFen calls.
// Nothing is drawn; the loading text and the alerts are kept where a host or a test can read them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        readonly object gate = new object();
        string loadingText;

        /// <summary>The text of the loading overlay on screen; null while none is shown.</summary>
        public string LoadingText
        {
            get { lock (gate) return loadingText; }
        }

        /// <summary>Every alert shown, oldest first. Lock the list to read it while the app may be
        /// adding to it.</summary>
        public List<ShownAlert> Alerts { get; } = new List<ShownAlert>();

        public void ShowLoading(string title)
        {
            lock (gate)
                loadingText = title ?? string.Empty;
        }

        public void HideLoading()
        {
            lock (gate)
                loadingText = null;
        }

        /// <summary>Shows an alert; disposing the result takes it away, which changes nothing here.</summary>
        public IDisposable Alert(string message, string title = null)
        {
            Record(message, title);
            return new Dismissal();
        }

        /// <summary>Completes at once, as if the user had tapped OK.</summary>
        public Task AlertAsync(string message, string title = null)
        {
            Record(message, title);
            return Task.CompletedTask;
        }

        void Record(string message, string title)
        {
            lock (Alerts)
                Alerts.Add(new ShownAlert(title, message));
        }

        sealed class Dismissal : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    /// <summary>One alert as it was shown.</summary>
    public class ShownAlert
    {
        public ShownAlert(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; }

        public string Message { get; }

        public override string ToString() => string.IsNullOrEmpty(Title) ? Message : Title + ": " + Message;
    }
}
