// Stand-in for Xamarin.Essentials' Preferences (the served package throws on this platform):
// only the members ObvaFen calls. Values live in a JSON file in the app's data folder.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object Gate = new object();

        /// <summary>The file the values are kept in: in the app's data folder, the same folder
        /// the Android head keeps its SQLite files in. It is read on every call, so a new process
        /// (a restart of the app) finds what an earlier one saved.</summary>
        public static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "preferences.json");

        public static string Get(string key, string defaultValue) => Read(key, defaultValue);
        public static long Get(string key, long defaultValue) => Read(key, defaultValue);
        public static double Get(string key, double defaultValue) => Read(key, defaultValue);
        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue);

        /// <summary>A null string removes the key, so a later Get returns its default.</summary>
        public static void Set(string key, string value) => Write(key, value == null ? null : new JValue(value));
        public static void Set(string key, long value) => Write(key, new JValue(value));
        public static void Set(string key, double value) => Write(key, new JValue(value));
        public static void Set(string key, bool value) => Write(key, new JValue(value));

        static T Read<T>(string key, T defaultValue)
        {
            lock (Gate)
            {
                var token = Load()[key];
                if (token == null || token.Type == JTokenType.Null)
                    return defaultValue;
                try
                {
                    return token.ToObject<T>();
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException
                                          || e is OverflowException || e is JsonException || e is ArgumentException)
                {
                    // The key holds a value of another type.
                    return defaultValue;
                }
            }
        }

        static void Write(string key, JToken value)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            lock (Gate)
            {
                var all = Load();
                if (value == null)
                    all.Remove(key);
                else
                    all[key] = value;

                var path = FilePath;
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                var temp = path + ".tmp";
                File.WriteAllText(temp, all.ToString(Formatting.Indented));
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            }
        }

        static JObject Load()
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new JObject();
            var text = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }
    }
}
