/*
 * A platform contract that rescales encoded image bytes to a given width and height.
 */
namespace ObvaFen.Services.Interfaces
{
    public interface IResizePhoto
    {
        byte[] ResizeImage(byte[] imageData, double width, double height);
    }
}
