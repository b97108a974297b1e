/*
 * Runs the tray icon for the hub process. The icon and tooltip show whether the hub is registered,
 * and the menu offers Hide Icon, About and, when allowed, Exit. Hub events may arrive on other
 * threads, so register and unregister changes are posted to the synchronization context captured
 * at construction. Whether Exit appears and whether the icon starts visible are read from the
 * local machine registry, and Hide writes the icon setting back there.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using ElroZo.Core.Properties;

namespace ElroZo.Core
{
    /// <inheritdoc />
    /// <summary>
    /// Shows the hub connection state with a NotifyIcon in the Windows Notification Area.
    /// </summary>
    internal class AppContext : ApplicationContext
    {
        private readonly NotifyIcon trayIcon;
        private readonly Hub _hub;
        /// <summary>
        /// Null when the constructor runs with no synchronization context installed; OnUiThread
        /// then runs actions inline.
        /// </summary>
        private readonly SynchronizationContext _ui;

        //
        // Constructor for component
        //
        public AppContext(Hub hub)
        {
            _hub = hub;
            _hub.HubRegistered += OnHubRegistered;
            _hub.HubUnregistered += OnHubUnregistered;
            _hub.HubShutdown += OnHubShutdown;

            MenuItem[] menu;
            if (IsExitVisible())
            {
                menu = new[] { new MenuItem("Hide Icon", Hide), new MenuItem("About", About), new MenuItem("Exit", Exit) };
            }
            else
            {
                menu = new[] { new MenuItem("Hide Icon", Hide), new MenuItem("About", About) };
            }
            // The icon starts in the unconnected state until OnHubRegistered changes it.
            trayIcon = new NotifyIcon
            {
                Icon = Resources.UnregisteredAppIcon,
                Text = "Not connected to ElroZo Service",
                ContextMenu = new ContextMenu(menu),
                Visible = IsIconVisible()
            };
            // Under Mono the tray icon is a window of this thread: the hub raises its events on
            // its own threads, so the icon is changed here, not there.
            _ui = SynchronizationContext.Current;
        }

        private void OnUiThread(Action action)
        {
            // Post queues the action and returns at once, so the hub thread never waits for the
            // UI.
            if (_ui == null) action();
            else _ui.Post(state => action(), null);
        }

        private void OnHubRegistered(object sender, EventArgs e)
        {
            OnUiThread(() =>
            {
                trayIcon.Icon = Resources.AppIcon;
                trayIcon.Text = "Connected to the ElroZo Service";
            });
        }

        private void OnHubUnregistered(object sender, EventArgs e)
        {
            OnUiThread(() =>
            {
                trayIcon.Icon = Resources.UnregisteredAppIcon;
                trayIcon.Text = "Not connected to ElroZo Service";
            });
        }

        private void OnHubShutdown(object sender, EventArgs e)
        {
            trayIcon.Icon = Resources.UnregisteredAppIcon;
            trayIcon.Text = "Existing";
            Application.Exit();
        }

        /// <summary>
        /// Stops the hub first, then hides the icon.
        /// </summary>
        public void Shutdown()
        {
            _hub.Shutdown();
            trayIcon.Visible = false;
        }

        public void Exit(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void Hide(object sender, EventArgs e)
        {
            trayIcon.Visible = false;
            // The setting is also stored in the registry so the icon stays hidden at the next
            // start. If the write fails, the error is ignored and the icon is hidden only for this
            // run.
            SetIconVisible(false);
        }

        private void About(object sender, EventArgs e)
        {
            // Each click opens a new modeless window listing the hub's addins.
            var aboutForm = new AboutForm(_hub.Addins);
            aboutForm.Show();
        }

        private bool IsExitVisible()
        {
            // always show exit if running in debugger
            if (Debugger.IsAttached)
            {
                return true;
            }

            try
            {
                var key = @"SOFTWARE\Renvotor\ElroZo\Core";
                using (var registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (registryKey != null)
                    {
                        // If the key exists but has no ShowExit value, the default 0 hides Exit. A
                        // missing key or any read error shows it.
                        var exitVisible = Convert.ToInt32(registryKey.GetValue("ShowExit", 0));
                        return exitVisible == 1; // exit visible if value is one
                    }
                }
            }
            catch
            {
                return true;
            }
            return true;
        }

        private bool IsIconVisible()
        {
            // always show icon if running in debugger
            if (Debugger.IsAttached)
            {
                return true;
            }

            try
            {
                var key = @"SOFTWARE\Renvotor\ElroZo\Core";
                using (var registryKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (registryKey != null)
                    {
                        // ShowIcon defaults to 1, so the icon is hidden only when the value exists
                        // and is not 1. As with Exit, a missing key or an error shows the icon.
                        var iconVisible = Convert.ToInt32(registryKey.GetValue("ShowIcon", 1));
                        return iconVisible == 1; // icon visible if value is one
                    }
                }
            }
            catch
            {
                return true;
            }
            return true;
        }

        private void SetIconVisible(bool visible)
        {
            try
            {
                var key = @"SOFTWARE\Renvotor\ElroZo\Core";
                using (var registryKey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    // Nothing is written when the key does not exist. Opening it writable under
                    // HKLM can throw, and the catch absorbs that.
                    registryKey?.SetValue("ShowIcon", visible ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
