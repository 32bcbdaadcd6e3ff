using ObvaFen.Models;

namespace ObvaFen.Views
{
    /// <summary>
    /// Set by a page that hosts the dial pad: the pad hands it the number to call, with the local
    /// (forwarding) number and the country it found.
    /// </summary>
    public delegate void CallFromKeyboard(LocalPhonePair Number);
}
