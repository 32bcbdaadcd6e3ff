/*
 * A platform contract that turns an image file name into a storage path.
 */
namespace ObvaFen.Services.Interfaces
{
    public interface ImageStrg
    {
        string GetImageStrgPath(string filename);
    }
}
