/*
 * Decodes image bytes into a bitmap, scales it to the requested size and re-encodes it as JPEG at
 * quality 100, disposing both bitmaps and the stream afterwards.
 */
using System.IO;
using Android.Graphics;
using ObvaFen.Droid;
using ObvaFen.Services.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(ResizePhoto_Android))]
namespace ObvaFen.Droid
{
	public class ResizePhoto_Android : IResizePhoto
	{
		public byte[] ResizeImage(byte[] imageData, double width, double height)
		{
			// The sizes are truncated to int, so 120.9 becomes 120, and the aspect ratio is not
			// kept: the image is stretched to exactly that box, without filtering.
			using (var original = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length))
			using (var resized = Bitmap.CreateScaledBitmap(original, (int)width, (int)height, false))
			using (var stream = new MemoryStream())
			{
				resized.Compress(Bitmap.CompressFormat.Jpeg, 100, stream);
				return stream.ToArray();
			}
		}
	}
}
