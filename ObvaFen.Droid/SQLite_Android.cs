using System;
using System.IO;

using Environment = System.Environment;
using ObvaFen.Services.Interfaces;
using ObvaFen.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(SQLite_Android))]
namespace ObvaFen.Droid
{
	public class SQLite_Android : ISQLite
	{
		public SQLite_Android()
		{
		}

		/// <summary>
		/// Android ISQLite implementation, registered with DependencyService, placing the named
		/// database file in the app's personal folder.
		/// </summary>
		public string GetDatabasePath(string filename)
		{
			string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			return Path.Combine(path, filename);
		}
	}
}
