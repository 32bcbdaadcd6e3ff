// Stand-in for Xamarin.Essentials' Launcher and Browser (the served package throws on this
// platform): only the members ObvaFen calls. Nothing is opened; the addresses are kept.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        /// <summary>Every address the app asked Launcher or Browser to open, oldest first, as the
        /// app wrote it. Lock the list to read it while the app may be adding to it.</summary>
        public static List<string> Opened { get; } = new List<string>();

        public static Task OpenAsync(string uri)
        {
            if (uri == null)
                return Task.FromException(new ArgumentNullException(nameof(uri)));
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
                return Task.FromException(new UriFormatException($"Not an absolute address: {uri}"));
            Record(uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri)
        {
            if (uri == null)
                return Task.FromException(new ArgumentNullException(nameof(uri)));
            Record(uri.OriginalString);
            return Task.CompletedTask;
        }

        internal static void Record(string address)
        {
            lock (Opened)
                Opened.Add(address);
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred
    }

    public static class Browser
    {
        /// <summary>Kept in <see cref="Launcher.Opened"/>.</summary>
        public static Task OpenAsync(string uri) => Launcher.OpenAsync(uri);

        /// <summary>Kept in <see cref="Launcher.Opened"/>.</summary>
        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode) => Launcher.OpenAsync(uri);
    }
}
