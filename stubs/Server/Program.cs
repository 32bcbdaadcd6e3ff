// Stand-in for the app's backend (not available here): the host. ServerHost.Start runs it
// in-process on 127.0.0.1 (tests); Main is the command-line start, reading staff commands
// ("block <digits>", ...) from stdin and printing each SMS it "sends".
using System.Buffers;
using System.Globalization;
using System.IO.Pipelines;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ObvaFen.Server;

public static class ServerHost
{
    /// <summary>The state of the server started last.</summary>
    public static ServerState State { get; private set; }

    /// <summary>Starts the server and returns once it listens. url: http://127.0.0.1:&lt;port&gt;
    /// (port 0 picks a free one; read it with BaseUrl). dataFile: defaults to data.json beside the
    /// assembly. output: where "SMS to ..." lines go (default: the console).</summary>
    public static WebApplication Start(string url = "http://127.0.0.1:0", string dataFile = null, Action<string> output = null)
    {
        var uri = new Uri(url);
        if (uri.Scheme != "http" || !uri.IsLoopback) throw new ArgumentException($"{url}: the stand-in serves plain http on 127.0.0.1 only.");
        var state = ServerState.Load(dataFile ?? DefaultDataFile());
        if (output != null) state.Output = output;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton(state);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, uri.Port, listen => listen.Use(next => connection =>
        {
            connection.Transport = new Duplex(connection.Transport.Input, new ResetContentRewriter(connection.Transport.Output));
            return next(connection);
        })));

        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (Exception e) when (!ctx.Response.HasStarted)
            {
                // Never 500: the app resends that forever. A 400 with a result is final and shown.
                await Write(ctx, 400, $"Bad request: {e.Message}");
            }
            if (ctx.Response.StatusCode == 405 && !ctx.Response.HasStarted)
                await Write(ctx, 404, $"No such request: {ctx.Request.Method} {ctx.Request.Path}");
            int status = ctx.Response.StatusCode == Api.ResetContentWithBody ? 205 : ctx.Response.StatusCode;
            lock (state.Sync) state.Requests.Add(new RequestRecord(ctx.Request.Method, ctx.Request.Path.Value, status));
        });
        Api.Map(app, state);
        app.MapFallback(ctx => Write(ctx, 404, $"No such request: {ctx.Request.Method} {ctx.Request.Path}"));
        app.StartAsync().GetAwaiter().GetResult();
        State = state;
        return app;
    }

    /// <summary>The address to put in OBVAFEN_API_URL, ending in "/".</summary>
    public static string BaseUrl(this WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/') + "/";

    public static ServerState StateOf(this WebApplication app) => app.Services.GetRequiredService<ServerState>();

    static string DefaultDataFile()
    {
        var beside = Path.Combine(Path.GetDirectoryName(typeof(ServerHost).Assembly.Location) ?? "", "data.json");
        return File.Exists(beside) ? beside : Path.Combine(AppContext.BaseDirectory, "data.json");
    }

    static Task Write(HttpContext ctx, int status, string text)
    {
        ctx.Response.Clear();
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(JsonSerializer.Serialize(new { success = false, result = text }, ServerState.Json));
    }

    public static int Main(string[] args)
    {
        string url = Environment.GetEnvironmentVariable("ASPNETCORE_URLS")?.Split(';')[0] ?? "http://127.0.0.1:5080", data = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--urls" && i + 1 < args.Length) url = args[++i].Split(';')[0];
            else if (args[i].StartsWith("--urls=")) url = args[i].Substring(7).Split(';')[0];
            else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else { Console.Error.WriteLine("usage: ObvaFen.Server [--urls http://127.0.0.1:5080] [--data data.json]"); return 2; }
        }
        WebApplication app;
        try { app = Start(url, data); }
        catch (Exception e) when (e is ArgumentException or UriFormatException or IOException or JsonException)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        Console.WriteLine($"ObvaFen stand-in server listening on {app.BaseUrl()} (point OBVAFEN_API_URL at it).");
        Console.WriteLine(Command(State, "help"));
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                if (line.Trim().Length > 0) Console.WriteLine(Command(State, line));
        }) { IsBackground = true }.Start();
        app.WaitForShutdown();
        return 0;
    }

    /// <summary>One staff command: block|unblock|confirm &lt;digits&gt;, credit &lt;digits&gt; &lt;amount&gt;,
    /// rate &lt;ISO&gt; &lt;selltype&gt; &lt;price&gt;. Returns what to print.</summary>
    public static string Command(ServerState s, string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string who = w.Length > 1 ? w[1].TrimStart('+') : null;
        decimal amount = 0;
        bool number = w.Length > 2 && decimal.TryParse(w[^1], NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
        return (w.FirstOrDefault()?.ToLowerInvariant(), w.Length) switch
        {
            ("block", 2) => s.Block(who) ? $"+{who} is blocked." : $"No account +{who}.",
            ("unblock", 2) => s.Unblock(who) ? $"+{who} is unblocked." : $"No account +{who}.",
            ("confirm", 2) => s.ConfirmEmail(who) ? $"The e-mail of +{who} is confirmed." : $"No account +{who}.",
            ("credit", 3) when number => s.Credit(who, amount) ? $"+{who} now has ${s.FindUser(who).Balance:0.00##}." : $"No account +{who}.",
            ("rate", 4) when number => s.SetRate(w[1], w[2], amount) ? $"{w[1]} {w[2]} now costs ${amount}/min." : $"No country {w[1]}.",
            _ => "Commands: block <digits> | unblock <digits> | confirm <digits> | credit <digits> <amount> | rate <ISO> <selltype> <price>",
        };
    }

    sealed class Duplex(PipeReader input, PipeWriter output) : IDuplexPipe
    {
        public PipeReader Input => input;
        public PipeWriter Output => output;
    }

    /// <summary>Holds each flushed block of a connection's output and turns the status line
    /// "HTTP/1.1 299 " (Api.ResetContentWithBody) into "HTTP/1.1 205 ": the backend answers 205
    /// with a JSON body, which Kestrel itself refuses to send.</summary>
    sealed class ResetContentRewriter(PipeWriter inner) : PipeWriter
    {
        static readonly byte[] Marker = Encoding.ASCII.GetBytes($"HTTP/1.1 {Api.ResetContentWithBody} ");
        static readonly byte[] Reset = Encoding.ASCII.GetBytes("HTTP/1.1 205 ");
        readonly ArrayBufferWriter<byte> _held = new();

        public override void Advance(int bytes) => _held.Advance(bytes);
        public override Memory<byte> GetMemory(int sizeHint = 0) => _held.GetMemory(sizeHint);
        public override Span<byte> GetSpan(int sizeHint = 0) => _held.GetSpan(sizeHint);
        public override void CancelPendingFlush() => inner.CancelPendingFlush();
        public override ValueTask<FlushResult> FlushAsync(CancellationToken token = default) { Pass(); return inner.FlushAsync(token); }
        public override void Complete(Exception exception = null) { Pass(); inner.Complete(exception); }
        public override async ValueTask CompleteAsync(Exception exception = null) { Pass(); await inner.FlushAsync(); await inner.CompleteAsync(exception); }

        void Pass()
        {
            var span = MemoryMarshal.AsMemory(_held.WrittenMemory).Span;
            for (int at; (at = span.IndexOf(Marker)) >= 0;) Reset.CopyTo(span.Slice(at));
            while (span.Length > 0)
            {
                var to = inner.GetSpan();
                int n = Math.Min(to.Length, span.Length);
                span.Slice(0, n).CopyTo(to);
                inner.Advance(n);
                span = span.Slice(n);
            }
            _held.Clear();
        }
    }
}
