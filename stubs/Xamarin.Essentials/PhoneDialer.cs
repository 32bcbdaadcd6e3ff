// Stand-in for Xamarin.Essentials' PhoneDialer (the served package throws on this platform):
// only the members ObvaFen calls. It dials nothing; it keeps the numbers it was asked to dial.
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials
{
    public static class PhoneDialer
    {
        /// <summary>Every number the app asked to dial, oldest first. Lock the list to read it
        /// while the app may be adding to it.</summary>
        public static List<string> Dialled { get; } = new List<string>();

        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
                throw new ArgumentNullException(nameof(number));
            lock (Dialled)
                Dialled.Add(number);
        }
    }
}
