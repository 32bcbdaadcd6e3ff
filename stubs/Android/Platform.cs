// Stand-in for Xamarin.Forms.Platform.Android: what a platform gives Xamarin.Forms (main thread,
// timers, ticker, sizes, dependency and renderer registration), the activity that loads the app,
// and the screen: the pages shown are marked platform-enabled, laid out to a phone-sized screen
// and sent Appearing/Disappearing; alerts and action sheets wait for the driver's answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static Context Context { get; private set; }
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            lock (typeof(Forms))
            {
                if (IsInitialized)
                {
                    return;
                }
                Looper.Prepare();
                Device.PlatformServices = new AndroidPlatformServices();
                Device.Info = new PhoneDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                Ticker.SetDefault(new LooperTicker());
                DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
                DependencyService.Register<IDeserializer, NoPropertiesDeserializer>();
                Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
                IsInitialized = true;
            }
        }

        private class AndroidPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !Looper.IsMainThread;
            /// <summary>
            /// The theme is always Light in this stub, whereas Android reports the system's light
            /// or dark setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => Looper.Post(action);
            public Ticker CreateTicker() => new LooperTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                {
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
                }
            }

            /// <summary>
            /// The size is fixed per NamedSize; targetElementType and useOldSizes are ignored,
            /// unlike the Android platform, where the result depends on them.
            /// </summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small:
                    case NamedSize.Caption: return 12;
                    case NamedSize.Medium:
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Large: return 20;
                    case NamedSize.Header: return 18;
                    case NamedSize.Title: return 22;
                    default: return 14;
                }
            }

            /// <summary>
            /// No name is looked up: every name gives Color.Default, unlike Android, which resolves
            /// named system colours.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                using (var client = new HttpClient())
                {
                    return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
                }
            }

            /// <summary>
            /// Isolated storage is not available in this stub, and asking for it throws
            /// NotSupportedException instead of returning a store as Android does.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            /// <summary>
            /// The URI is only written to the console; Android would start an activity to open it.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("open: " + uri);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Looper.Post(() =>
                {
                    if (callback())
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        timer.Dispose();
                    }
                }), null, interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication()
            {
            }

            /// <summary>
            /// Text takes about half its font size in width a character and one and a third in
            /// height a line; other views take 40 by 40.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as InputView)?.Placeholder;
                double fontSize = (view as IFontElement)?.FontSize ?? 14;
                if (text == null)
                {
                    return new SizeRequest(new Size(Math.Min(40, widthConstraint), Math.Min(40, heightConstraint)));
                }
                double width = Math.Max(1, text.Length) * fontSize * 0.5;
                double lines = double.IsInfinity(widthConstraint) ? 1 : Math.Ceiling(width / Math.Max(1, widthConstraint));
                return new SizeRequest(new Size(Math.Min(width, widthConstraint), lines * fontSize * 1.33));
            }
        }

        private class PhoneDeviceInfo : DeviceInfo
        {
            /// <summary>
            /// The screen size comes from Platform's fixed ScreenWidth and ScreenHeight with a
            /// fixed scaling factor of 3, rather than from the display metrics that Android reads.
            /// </summary>
            public override Size PixelScreenSize => new Size(Platform.Android.Platform.ScreenWidth * 3, Platform.Android.Platform.ScreenHeight * 3);
            public override Size ScaledScreenSize => new Size(Platform.Android.Platform.ScreenWidth, Platform.Android.Platform.ScreenHeight);
            public override double ScalingFactor => 3;
        }

        private class LooperTicker : Ticker
        {
            private Timer _timer;

            protected override void EnableTimer()
            {
                _timer = new Timer(_ => Looper.Post(() => SendSignals()), null, 0, 16);
            }

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>
        /// Application.Properties are not kept: the app stores its settings in Preferences.
        /// </summary>
        private class NoPropertiesDeserializer : IDeserializer
        {
            public Task<IDictionary<string, object>> DeserializePropertiesAsync() => Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
            public Task SerializePropertiesAsync(IDictionary<string, object> properties) => Task.CompletedTask;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class EntryRenderer : IRegisterable
    {
        public EntryRenderer(Context context)
        {
        }

        public Entry Element { get; private set; }
        public EditText Control { get; private set; }

        internal void SetElement(Entry element)
        {
            var old = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<Entry>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            if (Control == null && e.NewElement != null)
            {
                Control = new EditText();
            }
        }
    }

    public class FormsAppCompatActivity : Activity
    {
        private Application _application;
        private bool _started;

        protected void LoadApplication(Application application)
        {
            _application = application;
            Platform.Show(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (_started)
            {
                _application?.SendResume();
            }
            else
            {
                _started = true;
                _application?.SendStart();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            _application?.SendSleep();
        }
    }

    /// <summary>
    /// The phone's screen.
    /// </summary>
    public static class Platform
    {
        public static double ScreenWidth { get; private set; } = 360;
        public static double ScreenHeight { get; private set; } = 640;

        private static readonly ConditionalWeakTable<Element, EntryRenderer> _renderers = new ConditionalWeakTable<Element, EntryRenderer>();
        private static readonly List<Page> _shown = new List<Page>();

        public static Application Application { get; private set; }

        /// <summary>
        /// Alerts and action sheets waiting for the driver's answer, oldest first.
        /// </summary>
        public static List<object> Dialogs { get; } = new List<object>();

        /// <summary>
        /// The pages on screen, outermost first; the last is the one the user sees.
        /// </summary>
        public static IReadOnlyList<Page> Shown
        {
            get
            {
                lock (_shown)
                {
                    return _shown.ToList();
                }
            }
        }

        public static EntryRenderer GetRenderer(Element element)
        {
            return _renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }

        internal static void Show(Application application)
        {
            Application = application;
            MessagingCenter.Subscribe<Page, AlertArguments>(application, Page.AlertSignalName, (page, args) => AddDialog(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(application, Page.ActionSheetSignalName, (page, args) => AddDialog(args));
            application.DescendantAdded += (sender, e) => Enable(e.Element);
            // A new main page gets its native views at once, as on Android, so an alert it shows
            // straight away is delivered even if another page replaces it before it is drawn.
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage) && application.MainPage != null)
                {
                    Enable(application.MainPage);
                }
            };
            Looper.Idle += Follow;
            Follow();
        }

        private static void AddDialog(object dialog)
        {
            lock (Dialogs)
            {
                Dialogs.Add(dialog);
            }
        }

        private static void Enable(Element element)
        {
            if (element is VisualElement visual)
            {
                if (!visual.IsPlatformEnabled)
                {
                    // The view takes the focus it is asked for, as a native view would.
                    visual.FocusChangeRequested += (sender, e) =>
                    {
                        ((IVisualElementController)visual).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, e.Focus);
                        e.Result = true;
                    };
                }
                visual.IsPlatformEnabled = true;
            }
            if (element is Entry entry && !_renderers.TryGetValue(entry, out _))
            {
                var type = Registrar.Registered.GetHandlerTypeForObject(entry);
                if (type != null && typeof(EntryRenderer).IsAssignableFrom(type))
                {
                    var renderer = (EntryRenderer)Activator.CreateInstance(type, Forms.Context);
                    _renderers.Add(entry, renderer);
                    renderer.SetElement(entry);
                }
            }
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                Enable(child);
            }
        }

        /// <summary>
        /// After each piece of main-thread work: pages that came on screen are enabled, laid out
        /// and appear, pages that left disappear.
        /// </summary>
        private static void Follow()
        {
            var now = new List<Page>();
            Collect(Application?.MainPage, now);
            List<Page> gone, come;
            lock (_shown)
            {
                gone = _shown.Where(page => !now.Contains(page)).ToList();
                come = now.Where(page => !_shown.Contains(page)).ToList();
                _shown.Clear();
                _shown.AddRange(now);
            }
            foreach (var page in come)
            {
                Enable(page);
            }
            foreach (var page in gone)
            {
                page.SendDisappearing();
            }
            foreach (var page in come)
            {
                LayOut(page);
            }
            foreach (var page in now)
            {
                page.SendAppearing();
            }
        }

        /// <summary>
        /// The phone turns: the screen's sides swap and the pages on it are laid out again.
        /// </summary>
        public static void Turn()
        {
            (ScreenWidth, ScreenHeight) = (ScreenHeight, ScreenWidth);
            foreach (var page in Shown)
            {
                LayOut(page);
            }
        }

        private static void LayOut(Page page)
        {
            var screen = new Rectangle(0, 0, ScreenWidth, ScreenHeight);
            if (page is FlyoutPage flyout)
            {
                ((IFlyoutPageController)flyout).FlyoutBounds = new Rectangle(0, 0, ScreenWidth * 0.8, ScreenHeight);
                ((IFlyoutPageController)flyout).DetailBounds = screen;
            }
            page.Layout(page.Parent is FlyoutPage parent && parent.Flyout == page ? ((IFlyoutPageController)parent).FlyoutBounds : screen);
            page.ForceLayout();
        }

        private static void Collect(Page page, List<Page> pages)
        {
            if (page == null)
            {
                return;
            }
            pages.Add(page);
            if (page is FlyoutPage flyout)
            {
                Collect(flyout.Detail, pages);
                if (flyout.IsPresented)
                {
                    Collect(flyout.Flyout, pages);
                }
            }
            else if (page is IPageContainer<Page> container)
            {
                Collect(container.CurrentPage, pages);
            }
        }
    }
}
