using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using ElroZo.Api;
using Xunit;

// The pipe names and the ports 51270/51271 are per machine: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElroZo.Tests
{
    /// <summary>
    /// One test's machine: its own Mono registry and home, written by stubs/install-registry.sh,
    /// and the README's programs started as processes on an X display with a notification area.
    /// Everything it started is ended on Dispose.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");
        public const string Display = ":93";

        /// <summary>The stand-in for Authority's launcher.</summary>
        public static readonly string Launcher = Path.Combine(Root, "stubs", "ulaunch");

        /// <summary>The hub's control pipe, as the hub names it for this user.</summary>
        public static readonly string ControlPipe = "elrozo_control_" + SessionInfo.UserName;

        /// <summary>This test process's own registry, for the parts that tests run in-process.</summary>
        public static readonly Machine Local;

        private readonly List<RunningProgram> _programs = new List<RunningProgram>();

        static Machine()
        {
            // A socket file left by an ended display is no display: ask the display itself. The
            // display and its notification area end once this process has ended, killed or not:
            // their shell watches it.
            if (!DisplayAnswers())
            {
                var x = new ProcessStartInfo("sh", "-c \"Xvfb " + Display + " -screen 0 1024x768x24 -nolisten tcp & x=$!; " +
                    "until xdotool getdisplaygeometry; do sleep 0.5; done; " +
                    "trayer --edge top --align right --widthtype pixel --width 120 --height 24 & t=$!; " +
                    "while kill -0 $PPID 2> /dev/null; do sleep 1; done; kill $t $x\"");
                x.EnvironmentVariables["DISPLAY"] = Display;
                new RunningProgram(x);
                for (var tries = 0; tries < 60 && !DisplayAnswers(); tries++)
                {
                    Thread.Sleep(500);
                }
            }

            Local = new Machine();
            Environment.SetEnvironmentVariable("DISPLAY", Display);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Local.Registry);
            Environment.SetEnvironmentVariable("HOME", Local.Home);
        }

        private static bool DisplayAnswers()
        {
            var info = new ProcessStartInfo("xdotool", "getdisplaygeometry");
            info.EnvironmentVariables["DISPLAY"] = Display;
            using (var xdotool = new RunningProgram(info))
            {
                return xdotool.WaitForExit() == 0;
            }
        }

        public Machine()
        {
            Dir = Path.Combine(Path.GetTempPath(), "elrozo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            InstallRegistry();
        }

        public string Dir { get; }
        public string Registry => Path.Combine(Dir, "registry");
        public string Home => Path.Combine(Dir, "home");
        public string Addins => Path.Combine(Registry, "LocalMachine", "software", "renvotor", "elrozo", "addins");

        public void InstallRegistry()
        {
            using (var script = Start(Path.Combine(Root, "stubs", "install-registry.sh"), ""))
            {
                Assert.Equal(0, script.WaitForExit());
            }
        }

        /// <summary>The service, started as the README says, with its pipe server up.</summary>
        public RunningProgram Service()
        {
            var service = Start("mono-service", $"--debug -l:{Dir}/service-{Guid.NewGuid():N}.lock {Bin}/ElroZo.Service.exe");
            Assert.True(service.WaitFor("Starting hub service named pipe server"), service.Output);
            return service;
        }

        /// <summary>The hub, started as the README says; by default registered with the service.</summary>
        public RunningProgram Hub(bool registered = true)
        {
            var hub = Start("mono", $"{Bin}/ElroZo.Core.exe");
            Assert.True(hub.WaitFor(registered ? "Successfully registered with ElroZo Service" : "Starting hub user named pipe server"), hub.Output);
            Thread.Sleep(500);
            return hub;
        }

        /// <summary>The Weave page stand-in, linked to its hub.</summary>
        public RunningProgram Page(string url, string title = null)
        {
            var page = Start("mono", $"{Bin}/WeaveBrowser.exe {url}" + (title == null ? "" : $" \"{title}\""));
            Assert.True(page.WaitFor("\"command\":\"connected\""), page.Output);
            return page;
        }

        public RunningProgram Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = Root };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["DISPLAY"] = Display;
            var program = new RunningProgram(info);
            _programs.Add(program);
            return program;
        }

        /// <summary>Writes one framed string to a pipe, trying for a few seconds.</summary>
        public static bool SendToPipe(string pipe, string text)
        {
            for (var tries = 0; tries < 10; tries++)
            {
                try
                {
                    using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out))
                    {
                        client.Connect(1000);
                        new StreamString(client).WriteString(text);
                        return true;
                    }
                }
                catch (Exception e) when (e is IOException || e is TimeoutException)
                {
                    Thread.Sleep(500);
                }
            }
            return false;
        }

        public void Dispose()
        {
            for (var i = _programs.Count - 1; i >= 0; i--)
            {
                _programs[i].Dispose();
            }
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "build.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }

    /// <summary>A started process whose standard output and error are kept, in order, as one text.</summary>
    public sealed class RunningProgram : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public RunningProgram(ProcessStartInfo info)
        {
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (sender, e) => Append(e.Data);
            _process.ErrorDataReceived += (sender, e) => Append(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public bool WaitFor(string text, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!Output.Contains(text))
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>The first line of output that holds the text, as JSON, once it has come.</summary>
        public Newtonsoft.Json.Linq.JObject Line(string text, int seconds = 30)
        {
            Assert.True(WaitFor(text, seconds), "no " + text + " in: " + Output);
            var line = Output.Split('\n').First(l => l.Contains(text));
            return Newtonsoft.Json.Linq.JObject.Parse(line.Substring(line.IndexOf('{')));
        }

        public int WaitForExit(int seconds = 30)
        {
            Assert.True(_process.WaitForExit(seconds * 1000), "still running: " + Output);
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Append(string line)
        {
            if (line == null) return;
            lock (_output)
            {
                _output.AppendLine(line);
            }
        }
    }
}
