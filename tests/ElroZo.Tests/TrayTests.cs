/*
 * Runs the hub's tray inside the test process. The nested Tray class builds a Hub and its
 * AppContext on the shared UiThread, reads the private tray icon by reflection, clicks menu items
 * and reports when the UI thread has ended. Tests write values under the Core registry key with
 * SetCore before making a tray, and finally blocks restore them because every later tray reads the
 * same key. WaitUntil polls the icon text while a service is started and disposed. UiThread owns
 * the single WinForms thread, starts a new one when the last has ended, and every control access
 * goes through its Invoke.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ElroZo.Api;
using ElroZo.Core;
using ElroZo.Core.Properties;
using Microsoft.Win32;
using Xunit;
using AppContext = ElroZo.Core.AppContext;

namespace ElroZo.Tests
{
    /// <summary>The hub's tray, through the real AppContext and AboutForm on the X display.</summary>
    public class TrayTests
    {
        /// <summary>
        /// The finally blocks write ShowIcon, ShowExit and Location back here so that later tests
        /// start from the same settings.
        /// </summary>
        private const string CoreKey = @"SOFTWARE\Renvotor\ElroZo\Core";

        static TrayTests()
        {
            // The X display, and this process's registry before its first use.
            Assert.NotNull(Machine.Local);
        }

        /// <summary>
        /// A hub and its AppContext on the UI thread, joined as Program.Main joins them. A started
        /// hub takes the user's pipes, so most trays load only the add-ins.
        /// </summary>
        private sealed class Tray : IDisposable
        {
            /// <summary>
            /// This is the thread the tray was built on, so Ended and Dispose check that thread
            /// even if UiThread later starts another.
            /// </summary>
            private readonly Thread _ui;
            private AppContext _context;
            private Hub _hub;

            public Tray(bool startHub = false)
            {
                // All construction runs in one Invoke, so the hub, its context and its add-ins all
                // belong to the UI thread.
                UiThread.Invoke(() =>
                {
                    _hub = new Hub();
                    _context = new AppContext(_hub);
                    if (startHub)
                    {
                        _hub.Startup();
                    }
                    else
                    {
                        _hub.Addins.Startup();
                    }
                    // When the application exits, the context's Shutdown runs; Dispose removes the
                    // handler again.
                    Application.ApplicationExit += OnExit;
                });
                // This is read after Invoke returns, by which point Invoke has started the thread
                // or reused the live one.
                _ui = UiThread.Current;
            }

            /// <summary>
            /// AppContext keeps its NotifyIcon in the private field trayIcon, which is read here by
            /// reflection.
            /// </summary>
            public NotifyIcon Icon => (NotifyIcon)typeof(AppContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_context);

            /// <summary>
            /// Captions are returned in menu order, and the tests compare them against exact
            /// arrays.
            /// </summary>
            public string[] Menu => Icon.ContextMenu.MenuItems.Cast<MenuItem>().Select(i => i.Text).ToArray();

            /// <summary>Whether the UI thread's message loop has ended.</summary>
            public bool Ended => _ui.Join(10000);

            /// <summary>
            /// First throws if no caption matches exactly, so an item hidden by ShowExit 0 cannot
            /// be clicked.
            /// </summary>
            public void Click(string item)
            {
                UiThread.Invoke(() => Icon.ContextMenu.MenuItems.Cast<MenuItem>().First(i => i.Text == item).PerformClick());
            }

            /// <summary>
            /// Icons are told apart only by the colour of the pixel at (8, 8), not by reference or
            /// by the whole image.
            /// </summary>
            public bool Shows(System.Drawing.Icon icon) =>
                Icon.Icon.ToBitmap().GetPixel(8, 8) == icon.ToBitmap().GetPixel(8, 8);

            private void OnExit(object sender, EventArgs e)
            {
                _context.Shutdown();
            }

            public void Dispose()
            {
                // After an Exit click the loop has ended, so the icon and add-ins are left alone;
                // the exit handler is removed either way.
                if (_ui.IsAlive)
                {
                    UiThread.Invoke(() => Icon.Dispose());
                    _hub.Addins.Shutdown();
                }
                Application.ApplicationExit -= OnExit;
            }
        }

        /// <summary>
        /// Creates the key if it is missing and stores the value as a DWORD.
        /// </summary>
        private static void SetCore(string name, int value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CoreKey))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Checks the condition first and then every 100 ms, and gives up once more than the given
        /// seconds have passed; with 15 that is about 150 checks.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void Tray_ShowsConnectionState_AndExitEndsHub()
        {
            // ShowExit must be 1 before the tray is built so that its menu ends with Exit.
            SetCore("ShowExit", 1);
            using (var machine = new Machine())
            using (var tray = new Tray(startHub: true))
            {
                // Before any service runs, the tray shows the not-connected text and the
                // unregistered icon.
                Assert.Equal("Not connected to ElroZo Service", tray.Icon.Text);
                Assert.True(tray.Shows(Resources.UnregisteredAppIcon));

                var service = machine.Service();
                Assert.True(WaitUntil(() => tray.Icon.Text == "Connected to the ElroZo Service", 15), "step 1");
                Assert.True(tray.Shows(Resources.AppIcon));

                // Disposing the service must return the tray to not connected within 15 seconds,
                // and a new service must reconnect it.
                service.Dispose();
                Assert.True(WaitUntil(() => tray.Icon.Text == "Not connected to ElroZo Service", 15), "step 2");
                Assert.True(tray.Shows(Resources.UnregisteredAppIcon));

                service = machine.Service();
                Assert.True(WaitUntil(() => tray.Icon.Text == "Connected to the ElroZo Service", 15), "step 3");
                Assert.Equal(new[] { "Hide Icon", "About", "Exit" }, tray.Menu);
                // Exit ends the UI thread's loop, and the hub unregisters its control pipe from
                // the service.
                tray.Click("Exit");
                Assert.True(tray.Ended);
                Assert.True(service.WaitFor("Un-registering hub controller " + Machine.ControlPipe), service.Output);
            }
        }

        [Fact]
        public void Tray_HideIcon_KeepsItHiddenOnNextStart()
        {
            // ShowIcon 1 makes the first tray start visible.
            SetCore("ShowIcon", 1);
            try
            {
                using (var tray = new Tray())
                {
                    Assert.True(tray.Icon.Visible);
                    tray.Click("Hide Icon");
                    Assert.False(tray.Icon.Visible);
                }
                // Hiding the icon stores ShowIcon 0, and the second tray reads that value when it
                // starts.
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(CoreKey).GetValue("ShowIcon"));
                using (var tray = new Tray())
                {
                    Assert.False(tray.Icon.Visible);
                }
            }
            finally
            {
                SetCore("ShowIcon", 1);
            }
        }

        [Fact]
        public void Tray_About_ShowsVersionSessionUserAndAddinsByName()
        {
            using (var tray = new Tray())
            {
                tray.Click("About");
                // Single requires exactly one open AboutForm, so the click must have opened one
                // and no earlier form may be left open.
                var about = UiThread.Invoke(() => Application.OpenForms.OfType<AboutForm>().Single());
                Assert.True(UiThread.Invoke(() => about.Visible));
                // Searches child controls too, and requires exactly one control with the given
                // name.
                string Label(string name) => UiThread.Invoke(() => about.Controls.Find(name, true).Single().Text);
                Assert.Equal("1.0.0", Label("lblVersion"));
                Assert.Equal(SessionInfo.SessionId.ToString(), Label("lblSession"));
                Assert.Equal(SessionInfo.UserName, Label("lblUser"));
                // Each item reads as "name version", taken from its text and its second column.
                var addins = UiThread.Invoke(() => ((ListView)about.Controls.Find("listView1", true).Single()).Items.Cast<ListViewItem>()
                    .Select(i => i.Text + " " + i.SubItems[1].Text).ToArray());
                Assert.Equal("authority 1.0, pathway 1.0, proclaim 1.0, trim 1.0, weave 1.0", string.Join(", ", addins));
                UiThread.Invoke(() => about.Close());
            }
        }

        [Fact]
        public void Tray_ExitShownOnlyWhenShowExitIsOneOrKeyMissing()
        {
            try
            {
                SetCore("ShowExit", 0);
                using (var tray = new Tray())
                {
                    Assert.Equal(new[] { "Hide Icon", "About" }, tray.Menu);
                }

                // Deleting the whole key shows that a missing ShowExit means Exit is shown; it
                // also removes Location, which the finally block writes back from Machine.Bin.
                Registry.LocalMachine.DeleteSubKeyTree(CoreKey);
                using (var tray = new Tray())
                {
                    Assert.Equal(new[] { "Hide Icon", "About", "Exit" }, tray.Menu);
                }
            }
            finally
            {
                SetCore("ShowExit", 1);
                using (var key = Registry.LocalMachine.CreateSubKey(CoreKey))
                {
                    key.SetValue("Location", Machine.Bin);
                }
            }
        }
    }

    /// <summary>
    /// The test process's WinForms thread. Under Mono, Application.Exit ends the message loop of
    /// the process's first WinForms thread only, so every form and tray is made on this one; once
    /// its loop has ended, the next use starts another.
    /// </summary>
    internal static class UiThread
    {
        /// <summary>
        /// A hidden control created on the UI thread; Control.Invoke runs calls on that thread's
        /// message loop.
        /// </summary>
        private static Control _invoker;

        public static Thread Current { get; private set; }

        public static T Invoke<T>(Func<T> function)
        {
            // The lock covers the check and the start, so two callers cannot start two threads;
            // the call itself runs outside the lock.
            lock (typeof(UiThread))
            {
                if (Current == null || !Current.IsAlive)
                {
                    Assert.NotNull(Machine.Local);
                    var ready = new ManualResetEvent(false);
                    Exception failure = null;
                    // ready is set in finally, so the caller's WaitOne returns even when creating
                    // the control fails, and the failure is then asserted to be null.
                    Current = new Thread(() =>
                    {
                        try
                        {
                            _invoker = new Control();
                            _invoker.CreateControl();
                        }
                        catch (Exception e)
                        {
                            failure = e;
                            return;
                        }
                        finally
                        {
                            ready.Set();
                        }
                        // Runs with no form until Application.Exit; the thread then ends, and the
                        // next Invoke starts another.
                        Application.Run();
                    }) { IsBackground = true };
                    // WinForms needs an STA thread, and IsBackground lets the test process exit
                    // while the loop is still running.
                    Current.SetApartmentState(ApartmentState.STA);
                    Current.Start();
                    ready.WaitOne();
                    Assert.Null(failure);
                }
            }
            // Blocks until the function has run on the UI thread, then casts its boxed result.
            return (T)_invoker.Invoke(function);
        }

        /// <summary>
        /// Wraps an Action as a Func so that both overloads share one path.
        /// </summary>
        public static void Invoke(Action action) => Invoke(() =>
        {
            action();
            return true;
        });
    }
}
