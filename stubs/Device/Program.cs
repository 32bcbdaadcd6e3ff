// Stand-in for the phone (there is no Android here): starts the activity that the head marks
// MainLauncher, runs the main thread, prints what the phone shows (the page on screen, alerts, the
// loading text, what was dialled, opened, texted or copied) and takes the driver's actions as a
// finger would, one command a line on standard input; "help" lists them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Acr.UserDialogs;
using Android.App;
using Android.Content;
using Android.OS;
using Plugin.Connectivity;
using Plugin.Media;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Platform = Xamarin.Forms.Platform.Android.Platform;

static class Program
{
    const string Help = @"type NAME TEXT      set the text of the entry, editor or search box NAME
click NAME|TEXT     click the button, or tap the view, named NAME or showing TEXT (TEXT#2: the second)
focus NAME|TEXT     tap into the field
longclick NAME|TEXT hold a finger on it
row LIST INDEX      tap row INDEX of the list named LIST
rowclick LIST INDEX NAME|TEXT  click NAME|TEXT inside that row;  refresh LIST  pull the list down to refresh it
alert ok|cancel     answer the oldest alert;  choose TEXT  answer the oldest action sheet
show                print the texts on screen;  wait TEXT [SECONDS]  until the screen shows TEXT
push KEY=VALUE...   deliver a push message;  token TOKEN  a new push token
broadcast ACTION KEY=VALUE...  send a broadcast;  notify TEXT  post a notification
swipe NAME up|down  swipe a finger across NAME
grant|deny          answer permission prompts;  photo PATH  the photo the next pick returns
contact NAME NUMBER add to the phone's own contacts;  online|offline
menu                open the side menu (the drawer toggle, or a swipe from the edge)
back                press the phone's Back button
size NAME           print how wide and high NAME stands on screen;  turn  turn the phone
sleep|resume        send the app to the background and back;  quit";

    static readonly object Out = new object();
    static Activity _top;
    static string _screen, _loading;
    static int _dialogs, _dialled, _opened, _sms, _userAlerts, _notifications, _permissions;
    static string _clipboard;

    static int Main(string[] args)
    {
        string data = args.Length > 1 && args[0] == "--data" ? args[1] : Environment.GetEnvironmentVariable("OBVAFEN_DATA") ?? "phone-data";
        data = Path.GetFullPath(data);
        // The app's private folder: Environment.SpecialFolder.Personal under this home.
        Directory.CreateDirectory(Path.Combine(data, "Documents"));
        Environment.SetEnvironmentVariable("HOME", data);
        // While the phone is offline its requests reach no server.
        System.Net.Http.HttpClient.DefaultProxy = new PhoneNetwork();

        var head = Assembly.Load("ObvaFen.Android");
        var launcher = head.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        Looper.ActivityStarted += activity => _top = activity;
        Looper.Crashed += exc => Print("crash: " + exc.Message);
        Looper.Idle += Report;
        new Context().StartActivity(launcher);
        Print("started " + launcher.Name + " with data in " + data);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "quit")
            {
                break;
            }
            if (line.Length == 0)
            {
                continue;
            }
            try
            {
                string answer = Command(head, line);
                OnMain(() => { Report(); return 0; });
                Print("> " + (answer ?? "ok"));
            }
            catch (Exception exc)
            {
                Print("> error: " + (exc.InnerException ?? exc).Message);
            }
        }
        Print("bye");
        // The app's own threads end with its process, as on a phone.
        Environment.Exit(0);
        return 0;
    }

    static void Print(string text)
    {
        lock (Out)
        {
            Console.WriteLine(text);
        }
    }

    static T OnMain<T>(Func<T> work)
    {
        T result = default(T);
        Exception error = null;
        var done = new ManualResetEventSlim();
        Looper.Post(() =>
        {
            try { result = work(); }
            catch (Exception exc) { error = exc; }
            finally { done.Set(); }
        });
        if (!done.Wait(TimeSpan.FromSeconds(30)))
        {
            throw new TimeoutException("the main thread is busy");
        }
        if (error != null)
        {
            throw error;
        }
        return result;
    }

    static string Command(Assembly head, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest(int from) => string.Join(" ", words.Skip(from));
        switch (words[0])
        {
            case "help":
                Print(Help);
                return null;
            case "type":
                return OnMain(() =>
                {
                    // A name of several words (an empty field's placeholder) takes the words it needs.
                    int named = 2;
                    var view = Find(words[1]) as InputView;
                    for (; view == null && named < words.Length - 1; named++)
                    {
                        view = Find(string.Join(" ", words.Skip(1).Take(named))) as InputView;
                    }
                    view = view ?? throw new ArgumentException("no " + words[1] + " on screen");
                    view.GetType().GetProperty("Text").SetValue(view, rest(named));
                    return (string)null;
                });
            case "click":
                return OnMain(() => Click(Find(rest(1)) ?? throw new ArgumentException("no " + rest(1) + " on screen"), rest(1)));
            case "focus":
                return OnMain(() =>
                {
                    var view = Find(rest(1)) as VisualElement ?? throw new ArgumentException("no " + rest(1) + " on screen");
                    return view.Focus() ? null : "error: " + rest(1) + " takes no focus";
                });
            case "longclick":
                return OnMain(() =>
                {
                    var button = Find(rest(1)) as ObvaFen.Controls.LongClickButton ?? throw new ArgumentException("no long-click button " + rest(1));
                    button.SendLongClicked();
                    return (string)null;
                });
            case "swipe":
                return OnMain(() =>
                {
                    var view = Find(words[1]) ?? throw new ArgumentException("no " + words[1] + " on screen");
                    var direction = (SwipeDirection)Enum.Parse(typeof(SwipeDirection), words[2], true);
                    // The finger crosses the view and the views inside it: each that listens for
                    // that swipe gets it.
                    var swipes = Descendants(view).OfType<View>().Where(Shows)
                        .SelectMany(v => v.GestureRecognizers.OfType<SwipeGestureRecognizer>().Where(r => (r.Direction & direction) != 0).Select(r => (v, r))).ToList();
                    if (swipes.Count == 0)
                    {
                        throw new ArgumentException("nothing there takes that swipe");
                    }
                    foreach (var (swiped, recognizer) in swipes)
                    {
                        recognizer.SendSwiped(swiped, direction);
                    }
                    return (string)null;
                });
            case "row":
            case "rowclick":
                return OnMain(() =>
                {
                    var list = Find(words[1]) as ListView ?? throw new ArgumentException("no list " + words[1]);
                    int index = int.Parse(words[2]);
                    // Unlike a phone, which taps the cell it already shows, this builds a new cell
                    // from the item and the template on every call, so whatever state a shown row
                    // holds is not in the cell that is tapped or clicked.
                    var cell = RowCell(list, index);
                    if (words[0] == "row")
                    {
                        list.NotifyRowTapped(index, cell);
                        return (string)null;
                    }
                    return Click(FindIn(cell, rest(3)) ?? FindFurther(cell, rest(3)) ?? throw new ArgumentException("no " + rest(3) + " in that row"));
                });
            case "refresh":
                return OnMain(() =>
                {
                    var list = Find(words[1]) as ListView ?? throw new ArgumentException("no list " + words[1]);
                    if (!list.IsPullToRefreshEnabled)
                    {
                        throw new ArgumentException(words[1] + " does not refresh when pulled");
                    }
                    ((IListViewController)list).SendRefreshing();
                    return (string)null;
                });
            case "alert":
            case "choose":
                return OnMain(() =>
                {
                    object dialog;
                    lock (Platform.Dialogs)
                    {
                        dialog = Platform.Dialogs.FirstOrDefault() ?? throw new InvalidOperationException("no alert on screen");
                        Platform.Dialogs.RemoveAt(0);
                        _dialogs--;
                    }
                    if (dialog is AlertArguments alert)
                    {
                        alert.SetResult(words[1] == "ok" || words[1] == alert.Accept);
                    }
                    else
                    {
                        ((ActionSheetArguments)dialog).SetResult(rest(1));
                    }
                    return (string)null;
                });
            case "show":
                Print(OnMain(() => string.Join(Environment.NewLine, Descendants(Top()).Where(Shows).Select(Shown)
                    .Where(text => !string.IsNullOrEmpty(text)).Select(text => "  " + text))));
                return null;
            case "wait":
                double seconds = words.Length > 2 && double.TryParse(words[^1], out var s) ? s : 20;
                string wanted = words.Length > 2 && double.TryParse(words[^1], out _) ? string.Join(" ", words.Skip(1).Take(words.Length - 2)) : rest(1);
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < until)
                {
                    if (OnMain(() => _screen == wanted || Texts(Top()).Any(text => text.Contains(wanted))))
                    {
                        return null;
                    }
                    Thread.Sleep(100);
                }
                return "timeout";
            case "push":
            case "token":
                var serviceType = head.GetTypes().First(t => typeof(Firebase.Messaging.FirebaseMessagingService).IsAssignableFrom(t)
                    && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")));
                var service = (Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(serviceType);
                if (words[0] == "token")
                {
                    service.OnNewToken(rest(1));
                }
                else
                {
                    service.OnMessageReceived(new Firebase.Messaging.RemoteMessage(words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "")));
                }
                return null;
            case "broadcast":
                var receiverType = head.GetTypes().First(t => typeof(BroadcastReceiver).IsAssignableFrom(t)
                    && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(words[1])));
                var intent = new Intent();
                foreach (var extra in words.Skip(2).Select(w => w.Split('=', 2)))
                {
                    intent.PutExtra(extra[0], extra.Length > 1 ? extra[1] : "");
                }
                var receiver = (BroadcastReceiver)Activator.CreateInstance(receiverType);
                // Android runs a receiver's OnReceive on the main thread, but here it runs on the
                // command thread, outside OnMain, and no screen report follows until the next
                // command.
                receiver.OnReceive(receiver, intent);
                return null;
            case "notify":
                lock (NotificationManager.Posted)
                {
                    NotificationManager.Posted.Add(rest(1));
                }
                return null;
            case "grant":
            case "deny":
                var status = words[0] == "grant" ? PermissionStatus.Granted : PermissionStatus.Denied;
                CrossPermissions.Current.Answer = permission => status;
                return null;
            case "photo":
                string path = rest(1);
                CrossMedia.Current.PickPhoto = () => { CrossMedia.Current.PickPhoto = null; return path; };
                return null;
            case "contact":
                Android.Provider.PhoneContacts.NamesAndNumbers.Add(new KeyValuePair<string, string>(string.Join(" ", words.Skip(1).Take(words.Length - 2)), words[^1]));
                return null;
            case "menu":
                return OnMain(() =>
                {
                    var flyout = Platform.Shown.OfType<FlyoutPage>().LastOrDefault() ?? throw new InvalidOperationException("no side menu on screen");
                    flyout.IsPresented = true;
                    return (string)null;
                });
            case "back":
                return OnMain(() =>
                {
                    // Unlike a phone running Xamarin.Forms on Android, a Back press that no page
                    // handles does not close or background the activity here, because the result
                    // of SendBackButtonPressed is ignored.
                    Platform.Application.MainPage.SendBackButtonPressed();
                    return (string)null;
                });
            case "online":
            case "offline":
                CrossConnectivity.Current.IsConnected = words[0] == "online";
                return null;
            case "size":
                return OnMain(() =>
                {
                    var view = Find(rest(1)) as VisualElement ?? throw new ArgumentException("no " + rest(1) + " on screen");
                    return $"{view.Width} x {view.Height}";
                });
            case "turn":
                return OnMain(() =>
                {
                    Platform.Turn();
                    return (string)null;
                });
            case "sleep":
            case "resume":
                return OnMain(() =>
                {
                    if (words[0] == "sleep") _top.Pause(); else _top.Restart();
                    return (string)null;
                });
            default:
                throw new ArgumentException("unknown command; try help");
        }
    }

    static Page Top() => Platform.Shown.LastOrDefault();

    /// <summary>
    /// Everything inside a view, the rows of its lists included.
    /// </summary>
    static IEnumerable<Element> Descendants(Element element)
    {
        yield return element;
        IEnumerable<Element> children = ((IElementController)element).LogicalChildren;
        if (element is ListView list && list.IsVisible)
        {
            var items = Items(list);
            children = children.Concat(Enumerable.Range(0, items.Count).Select(index => (Element)RowCell(list, items, index)));
        }
        foreach (var child in children)
        {
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    static bool Shows(Element element)
    {
        for (; element != null; element = element.Parent)
        {
            // Unlike a real screen, position and bounds are never checked, so a view that is
            // scrolled out of sight or covered by another still counts as shown and can be found
            // and clicked.
            if (element is VisualElement visual && (!visual.IsVisible || visual.HeightRequest == 0))
            {
                return false;
            }
        }
        return true;
    }

    static List<object> Items(ListView list) => (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();

    static Cell RowCell(ListView list, int index) => RowCell(list, Items(list), index);

    static Cell RowCell(ListView list, List<object> items, int index)
    {
        var cell = list.ItemTemplate != null
            ? (Cell)list.ItemTemplate.SelectDataTemplate(items[index], list).CreateContent()
            : new TextCell { Text = items[index]?.ToString() };
        cell.BindingContext = items[index];
        cell.Parent = list;
        foreach (var visual in Descendants(cell).OfType<VisualElement>())
        {
            visual.IsPlatformEnabled = true;
        }
        return cell;
    }

    static string TextOf(Element element)
    {
        switch (element)
        {
            case Label label: return label.Text ?? label.FormattedText?.ToString();
            case Button button: return button.Text;
            case InputView input: return element.GetType().GetProperty("Text")?.GetValue(element) as string;
            case TextCell cell: return cell.Text;
            default: return null;
        }
    }

    /// <summary>
    /// A line of what the screen shows: the text, an empty field's placeholder, and how a native
    /// renderer styled the field.
    /// </summary>
    static string Shown(Element element)
    {
        string text = TextOf(element);
        if (element is InputView input && string.IsNullOrEmpty(text))
        {
            text = "[" + input.Placeholder + "]";
        }
        if (element is Image image && image.Source is FileImageSource file)
        {
            text = "[image " + file.File + "]";
        }
        if (element is CheckBox box)
        {
            text = box.IsChecked ? "[x]" : "[ ]";
        }
        if (element is VisualElement visual && visual.IsFocused)
        {
            text += " (focused)";
        }
        var native = Platform.GetRenderer(element)?.Control;
        if (native != null)
        {
            text += $" (native: {native.TextAlignment}, background {(native.Background as Android.Graphics.Drawables.GradientDrawable)?.Color.ToString("x8") ?? "default"})";
        }
        return text;
    }

    static IEnumerable<string> Texts(Element root)
    {
        if (root == null)
        {
            return Enumerable.Empty<string>();
        }
        return Descendants(root).Where(Shows).Select(TextOf)
            .Where(text => !string.IsNullOrEmpty(text)).Select(text => text.Replace("\r", "").Replace("\n", " "));
    }

    /// <summary>
    /// The element on screen held in the page's field NAME (its x:Name), or else the one showing
    /// that text.
    /// </summary>
    static Element Find(string nameOrText)
    {
        foreach (var page in Platform.Shown.Reverse())
        {
            var field = page.GetType().GetField(nameOrText, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field?.GetValue(page) is Element named && Shows(named))
            {
                return named;
            }
            var found = FindIn(page, nameOrText) ?? FindFurther(page, nameOrText);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    static Element FindIn(Element root, string nameOrText)
    {
        var shown = Descendants(root).Where(Shows).ToList();
        var nth = System.Text.RegularExpressions.Regex.Match(nameOrText, "^(.*)#([0-9]+)$");
        if (nth.Success)
        {
            return shown.Where(element => TextOf(element) == nth.Groups[1].Value).Skip(int.Parse(nth.Groups[2].Value) - 1).FirstOrDefault();
        }
        return shown.FirstOrDefault(element => TextOf(element) == nameOrText)
            ?? shown.FirstOrDefault(element => TextOf(element)?.Contains(nameOrText) == true)
            ?? shown.FirstOrDefault(element => element is InputView input && string.IsNullOrEmpty(TextOf(input)) && input.Placeholder?.Trim() == nameOrText)
            ?? root.FindByName(nameOrText) as Element;
    }

    /// <summary>
    /// An icon by its image file, or a view named inside a view that has names of its own (a
    /// ContentView with its own XAML).
    /// </summary>
    static Element FindFurther(Element root, string nameOrText)
    {
        var shown = Descendants(root).Where(Shows).ToList();
        return shown.FirstOrDefault(element => ((element as Image)?.Source as FileImageSource)?.File == nameOrText)
            ?? shown.Select(element => element.FindByName(nameOrText) as Element).FirstOrDefault(named => named != null && Shows(named));
    }

    /// <summary>
    /// A button is clicked; any other view is tapped where it, or the nearest view around it,
    /// listens for taps, or else its list row is tapped.
    /// </summary>
    static string Click(Element element, string text = null)
    {
        // On a label of several spans, the finger lands on the span showing the text.
        var span = (element as Label)?.FormattedText?.Spans.FirstOrDefault(s => text != null && s.Text?.Contains(text) == true);
        var spanTap = span?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        if (spanTap != null)
        {
            spanTap.SendTapped((View)element);
            return null;
        }
        if (element is Button button)
        {
            ((IButtonController)button).SendClicked();
            return null;
        }
        if (element is ImageButton imageButton)
        {
            ((IButtonController)imageButton).SendClicked();
            return null;
        }
        if (element is CheckBox box)
        {
            box.IsChecked = !box.IsChecked;
            return null;
        }
        // An icon that lets touches through: the tap lands on the button drawn under it.
        if (element is View icon && icon.InputTransparent && icon.Parent is Layout<View> layout)
        {
            var under = layout.Children.Take(layout.Children.IndexOf(icon)).LastOrDefault(view => view is Button || view.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
            if (under != null)
            {
                return Click(under);
            }
        }
        for (var parent = element; parent != null; parent = parent.Parent)
        {
            var tap = (parent as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                tap.SendTapped((View)parent);
                return null;
            }
            if (parent is Cell cell && cell.Parent is ListView list)
            {
                list.NotifyRowTapped(((IEnumerable)list.ItemsSource).Cast<object>().ToList().IndexOf(cell.BindingContext), cell);
                return null;
            }
        }
        throw new ArgumentException("nothing there takes a click");
    }

    /// <summary>
    /// After each piece of main-thread work: prints what changed on the phone's screen.
    /// </summary>
    static void Report()
    {
        var top = Top();
        string screen = top?.GetType().Name;
        if (screen != null && screen != _screen)
        {
            _screen = screen;
            Print("screen: " + screen);
        }
        lock (Platform.Dialogs)
        {
            for (; _dialogs < Platform.Dialogs.Count; _dialogs++)
            {
                var dialog = Platform.Dialogs[_dialogs];
                Print(dialog is AlertArguments alert
                    ? $"alert: {alert.Title} | {alert.Message} | {alert.Accept}{(alert.Cancel == null ? "" : " / " + alert.Cancel)}"
                    : $"sheet: {((ActionSheetArguments)dialog).Title} | {string.Join(" / ", ((ActionSheetArguments)dialog).Buttons)}");
            }
        }
        var loading = UserDialogs.Instance.LoadingText;
        if (loading != _loading)
        {
            _loading = loading;
            Print("loading: " + (loading ?? "-"));
        }
        Drain(UserDialogs.Instance.Alerts, ref _userAlerts, alert => "alert: " + alert);
        Drain(PhoneDialer.Dialled, ref _dialled, number => "dialled: " + number);
        Drain(Launcher.Opened, ref _opened, address => "opened: " + address);
        Drain(Sms.Composed, ref _sms, sms => "sms: " + string.Join(",", sms.Recipients) + " | " + sms.Body);
        Drain(CrossPermissions.Current.Asked, ref _permissions, permission => "permission: " + permission);
        lock (NotificationManager.Posted)
        {
            if (NotificationManager.Posted.Count != _notifications)
            {
                _notifications = NotificationManager.Posted.Count;
                Print("notifications: " + _notifications);
            }
        }
        if (Clipboard.Text != _clipboard)
        {
            _clipboard = Clipboard.Text;
            Print("clipboard: " + _clipboard);
        }
    }

    /// <summary>
    /// The phone's network: online, requests go straight out; offline, to a port where nothing
    /// answers, so they fail as they would without a network.
    /// </summary>
    sealed class PhoneNetwork : System.Net.IWebProxy
    {
        public System.Net.ICredentials Credentials { get; set; }
        public Uri GetProxy(Uri destination) => new Uri("http://127.0.0.1:9/");
        public bool IsBypassed(Uri host) => CrossConnectivity.Current.IsConnected;
    }

    static void Drain<T>(List<T> list, ref int printed, Func<T, string> line)
    {
        lock (list)
        {
            for (; printed < list.Count; printed++)
            {
                Print(line(list[printed]));
            }
        }
    }
}
