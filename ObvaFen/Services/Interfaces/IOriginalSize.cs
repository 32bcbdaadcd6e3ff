/*
 * A platform contract that reports the size of the image stored at a path.
 */
using Xamarin.Forms;

namespace ObvaFen.Services.Interfaces
{
    public interface IOriginalSize
    {
        Size GetImageSize(string path);
    }
}
