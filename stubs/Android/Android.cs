// Stand-in for Android (Mono.Android): only the members the ObvaFen.Droid head calls. Activities
// and services run on the stand-in's main thread (Android.OS.Looper); image work hands on to
// SkiaSharp; the phone's contacts are whatever the driver of the device puts in
// Android.Provider.PhoneContacts.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using SkiaSharp;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Device")]

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class Activity : Context
    {
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        /// <summary>
        /// Android sends the activity OnPause, OnStop and OnDestroy after Finish, but in this stub
        /// Finish runs none of these callbacks: it only sets IsFinishing and queues the
        /// ActivityFinished event on the main thread.
        /// </summary>
        public void Finish()
        {
            IsFinishing = true;
            Looper.Post(() => Looper.Finished(this));
        }

        /// <summary>
        /// What Android does to an activity it starts: create, start, resume.
        /// </summary>
        internal void Launch()
        {
            OnCreate(null, null);
            OnStart();
            OnResume();
        }

        internal void Pause()
        {
            OnPause();
            OnStop();
        }

        internal void Restart()
        {
            OnStart();
            OnResume();
        }
    }

    public class Service : Context
    {
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 1073741824
    }

    public class PendingIntent
    {
        public Intent Intent { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The requestCode and flags are ignored and a new PendingIntent is always returned,
            // unlike Android, which can hand back an existing matching PendingIntent and honours
            // flags such as OneShot.
            return new PendingIntent { Intent = intent };
        }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Notifications on the phone's shade; CancelAll clears them.
        /// </summary>
        public static List<string> Posted { get; } = new List<string>();

        public void CancelAll()
        {
            lock (Posted)
            {
                Posted.Clear();
            }
        }
    }
}

namespace Android.Content
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 67108864
    }

    public class Context
    {
        public const string NotificationService = "notification";

        public object GetSystemService(string name)
        {
            // Only the notification service exists in this stub, and a new manager comes back on
            // each call; every other name gives null, whereas Android returns a system service for
            // many names.
            return name == NotificationService ? new Android.App.NotificationManager() : null;
        }

        /// <summary>
        /// Starts the activity on the main thread, as Android does, from any thread.
        /// </summary>
        public void StartActivity(Type type)
        {
            // A new activity instance is always created and launched, and the activity already on
            // screen is neither paused nor stopped, unlike Android.
            Looper.Post(() => Looper.Started((Android.App.Activity)Activator.CreateInstance(type)));
        }
    }

    public class Intent
    {
        private readonly Dictionary<string, string> _extras = new Dictionary<string, string>();

        public Intent()
        {
        }

        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return _extras.TryGetValue(name, out var value) ? value : null;
        }
    }

    public abstract class BroadcastReceiver : Context
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.Content.PM
{
    public enum ConfigChanges
    {
        ScreenSize = 1024
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public class PersistableBundle
    {
    }

    /// <summary>
    /// The main (UI) thread: one queue of work, with a synchronization context so that awaits
    /// started on it come back to it.
    /// </summary>
    public static class Looper
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> _queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        private static System.Threading.Thread _thread;

        /// <summary>
        /// Raised on the main thread after each piece of work, so the platform can follow the
        /// screen.
        /// </summary>
        public static event Action Idle;
        public static event Action<Android.App.Activity> ActivityStarted;
        public static event Action<Android.App.Activity> ActivityFinished;
        public static event Action<Exception> Crashed;

        public static bool IsMainThread => System.Threading.Thread.CurrentThread == _thread;

        /// <summary>
        /// Unlike Android's Looper.Prepare, which prepares the calling thread and throws when that
        /// thread already has a looper, this starts one background thread to act as main thread and
        /// simply returns on later calls.
        /// </summary>
        public static void Prepare()
        {
            lock (_queue)
            {
                if (_thread != null)
                {
                    return;
                }
                _thread = new System.Threading.Thread(Loop) { Name = "main", IsBackground = true };
                _thread.Start();
            }
        }

        public static void Post(Action action)
        {
            Prepare();
            _queue.Add(action);
        }

        private static void Loop()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(new MainContext());
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    if (_queue.Count == 0)
                    {
                        Idle?.Invoke();
                    }
                }
                catch (Exception exc)
                {
                    // An exception here is logged and reported through Crashed, and the loop keeps
                    // running, whereas an uncaught exception on Android's main thread ends the
                    // process.
                    Console.WriteLine("main thread: " + exc);
                    Crashed?.Invoke(exc);
                }
            }
        }

        internal static void Started(Android.App.Activity activity)
        {
            activity.Launch();
            ActivityStarted?.Invoke(activity);
        }

        internal static void Finished(Android.App.Activity activity)
        {
            ActivityFinished?.Invoke(activity);
        }

        private class MainContext : System.Threading.SynchronizationContext
        {
            public override void Post(System.Threading.SendOrPostCallback d, object state)
            {
                Looper.Post(() => d(state));
            }

            public override void Send(System.Threading.SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                var done = new System.Threading.ManualResetEventSlim();
                Looper.Post(() => { try { d(state); } finally { done.Set(); } });
                done.Wait();
            }
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public static Color Transparent => new Color(0);

        public int ToArgb()
        {
            return _argb;
        }
    }

    /// <summary>
    /// A decoded image; the pixels are SkiaSharp's.
    /// </summary>
    public class Bitmap : IDisposable
    {
        public enum CompressFormat
        {
            Jpeg,
            Png
        }

        internal SKBitmap Skia { get; }

        internal Bitmap(SKBitmap skia)
        {
            Skia = skia;
        }

        public int Width => Skia.Width;
        public int Height => Skia.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            return new Bitmap(src.Skia.Resize(new SKImageInfo(dstWidth, dstHeight), new SKSamplingOptions(filter ? SKFilterMode.Linear : SKFilterMode.Nearest)));
        }

        public bool Compress(CompressFormat format, int quality, System.IO.Stream stream)
        {
            using (var image = SKImage.FromBitmap(Skia))
            using (var data = image.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
            {
                data.SaveTo(stream);
            }
            // This always returns true, whereas Android's Compress returns whether the bitmap was
            // written.
            return true;
        }

        public void Dispose()
        {
            Skia.Dispose();
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            var skia = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            return skia == null ? null : new Bitmap(skia);
        }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (opts != null && opts.InJustDecodeBounds)
            {
                using (var codec = SKCodec.Create(pathName))
                {
                    opts.OutWidth = codec?.Info.Width ?? -1;
                    opts.OutHeight = codec?.Info.Height ?? -1;
                }
                return null;
            }
            var skia = SKBitmap.Decode(pathName);
            return skia == null ? null : new Bitmap(skia);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }

    public class GradientDrawable : Drawable
    {
        public int Color { get; private set; }

        public void SetColor(int argb)
        {
            Color = argb;
        }
    }
}

namespace Android.Views
{
    public enum TextAlignment
    {
        Inherit = 0,
        Gravity = 1,
        TextStart = 2,
        TextEnd = 3,
        Center = 4
    }

    public class View
    {
        public TextAlignment TextAlignment { get; set; }
        public Android.Graphics.Drawables.Drawable Background { get; private set; }

        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable)
        {
            Background = drawable;
        }
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
    }

    public class EditText : TextView
    {
    }
}

namespace Android.Preferences
{
    public class PreferenceActivity : Android.App.Activity
    {
    }
}

namespace Android.Provider
{
    /// <summary>
    /// The phone's own address book, filled by whoever drives the device.
    /// </summary>
    public static class PhoneContacts
    {
        public static List<KeyValuePair<string, string>> NamesAndNumbers { get; } = new List<KeyValuePair<string, string>>();
    }
}

namespace Android.Media
{
    public enum Stream
    {
        Notification = 5
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            Console.WriteLine(tag + ": " + msg);
            // Android returns the number of bytes written; this stub always returns 0.
            return 0;
        }
    }
}

namespace Java.Lang
{
    public class Object
    {
    }
}
