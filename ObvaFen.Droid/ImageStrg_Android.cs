/*
 * Android ImageStrg implementation registered with the Xamarin.Forms DependencyService; it
 * resolves an image file name to a path in the app's personal folder.
 */
using System;
using System.IO;

using Environment = System.Environment;
using ObvaFen.Services.Interfaces;
using ObvaFen.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(ImageStrg_Android))]
namespace ObvaFen.Droid
{
	public class ImageStrg_Android : ImageStrg
	{
		public ImageStrg_Android()
		{
		}

		public string GetImageStrgPath(string filename)
		{
			string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			return Path.Combine(path, filename);
		}
	}
}
