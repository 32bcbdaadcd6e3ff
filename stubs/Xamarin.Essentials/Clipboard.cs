// Stand-in for Xamarin.Essentials' Clipboard (the served package throws on this platform):
// only the member ObvaFen calls. It holds the text in memory.
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Clipboard
    {
        /// <summary>The text last put on the clipboard; null until something is.</summary>
        public static string Text { get; private set; }

        public static Task SetTextAsync(string text)
        {
            Text = text;
            return Task.CompletedTask;
        }
    }
}
