using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using ObvaFen.Server;
using Xunit;

namespace ObvaFen.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port and the app on the device host, each launch of
    /// the app a process of its own, as on a phone.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        private static readonly string DeviceDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../stubs/Device/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/Device.dll"));

        private readonly List<string> _lines = new List<string>();
        private Process _process;
        private int _read;

        public Phone()
        {
            Server = ServerHost.Start(output: line => { });
            Data = Directory.CreateTempSubdirectory("obvafen-phone").FullName;
        }

        public WebApplication Server { get; }
        public ServerState State => Server.StateOf();
        public string Data { get; }

        /// <summary>
        /// Launches the app; a launch before it must have quit.
        /// </summary>
        public Phone Launch()
        {
            var start = new ProcessStartInfo("dotnet", $"\"{DeviceDll}\" --data \"{Data}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.Environment["OBVAFEN_API_URL"] = Server.BaseUrl();
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            return this;
        }

        /// <summary>
        /// Runs one host command and returns its answer ("ok", "timeout" or "error: ...").
        /// </summary>
        public string Do(string command)
        {
            int from;
            lock (_lines) from = _lines.Count;
            _process.StandardInput.WriteLine(command);
            _read = from;
            var answer = Next(line => line.StartsWith("> "), TimeSpan.FromSeconds(60)).Substring(2);
            // What the command made the phone print stays for Expect.
            _read = from;
            return answer;
        }

        /// <summary>
        /// Waits until the screen shows the page or text.
        /// </summary>
        public void WaitFor(string pageOrText, int seconds = 20)
        {
            var answer = Do($"wait {pageOrText} {seconds}");
            if (answer != "ok")
            {
                throw new Xunit.Sdk.XunitException($"never saw \"{pageOrText}\" ({answer}); the phone printed:\n" + Printed());
            }
        }

        /// <summary>
        /// Waits for a line starting with the prefix, printed since the last command was given.
        /// </summary>
        public string Expect(string prefix, int seconds = 20)
        {
            return Next(line => line.StartsWith(prefix), TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// The texts on screen now.
        /// </summary>
        public string Show()
        {
            int from;
            lock (_lines) from = _lines.Count;
            Do("show");
            lock (_lines) return string.Join("\n", _lines.Skip(from).Where(line => line.StartsWith("  ")).Select(line => line.Trim()));
        }

        /// <summary>
        /// A value the app saved in its Preferences.
        /// </summary>
        public string Preference(string key)
        {
            var file = Path.Combine(Data, "Documents", "preferences.json");
            return File.Exists(file) ? (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))[key] : null;
        }

        public string Printed()
        {
            lock (_lines) return string.Join("\n", _lines);
        }

        private string Next(Func<string, bool> wanted, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            lock (_lines)
            {
                while (true)
                {
                    for (; _read < _lines.Count; _read++)
                    {
                        if (wanted(_lines[_read]))
                        {
                            return _lines[_read++];
                        }
                    }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || _process.HasExited && !Monitor.Wait(_lines, 200))
                    {
                        throw new Xunit.Sdk.XunitException("the phone did not print what was expected; it printed:\n" + string.Join("\n", _lines));
                    }
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>
        /// Waits for the number entry form, then takes the second a person takes to read it: the
        /// page looks at the connection 300 ms after it appears, and a sign-in finished before that
        /// look goes to the main page ahead of the profile.
        /// </summary>
        public Phone AtNumberEntry()
        {
            WaitFor("Choose country");
            Thread.Sleep(1000);
            return this;
        }

        /// <summary>
        /// Signs in as a user would, from number entry: picks the country row, types the number,
        /// then the code the server sent by SMS; returns once the phone book is on screen.
        /// </summary>
        public Phone SignIn(string national = "2025550123", int countryRow = 0, string dialCode = "1")
        {
            AtNumberEntry();
            Assert.Equal("ok", Do($"row ChooseCountryList {countryRow}"));
            Assert.Equal("ok", Do($"type NumberField {national}"));
            Assert.Equal("ok", Do("click Next"));
            WaitFor("VerifyNumberPage");
            var code = State.LastCode(dialCode + national);
            Assert.NotNull(code);
            Assert.Equal("ok", Do($"type CodeField {code}"));
            Assert.Equal("ok", Do("click Submit"));
            WaitFor("PhoneBookPage", 30);
            return this;
        }

        /// <summary>
        /// Ends this launch of the app, as the user closing it.
        /// </summary>
        public void Quit()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(10000))
                {
                    _process.Kill(true);
                }
            }
            _process = null;
            _read = 0;
            lock (_lines) _lines.Clear();
        }

        public void Dispose()
        {
            Quit();
            Server.StopAsync().Wait();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
