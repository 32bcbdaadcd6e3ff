using Android.Graphics;
using ObvaFen.Droid;
using ObvaFen.Services.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(OriginalSize_Android))]
namespace ObvaFen.Droid
{
	/// <summary>
	/// Reads only the image's bounds, without decoding its pixels.
	/// </summary>
	public class OriginalSize_Android : IOriginalSize
	{
		public Size GetImageSize(string path)
		{
			var options = new BitmapFactory.Options { InJustDecodeBounds = true };
			BitmapFactory.DecodeFile(path, options);
			return new Size(options.OutWidth, options.OutHeight);
		}
	}
}
