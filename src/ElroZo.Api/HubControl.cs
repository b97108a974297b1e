/*
 * Checks, starts and stops the ElroZo Core process. Whether it runs is read from a named mutex per
 * user name. Its install folder comes from the Location value under the Core registry key, which
 * must name an existing folder holding ElroZo.Core.exe. Stopping and reloading send a one-word
 * command over the elrozo.service named pipe, and the outcome is reported as a bool.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32;

namespace ElroZo.Api
{
    public class HubControl
    {
        private static readonly Logger _log = LoggerFactory.Create("ElroZo.HubControl");

        /// <summary>
        /// True when Core is running, or when the installed executable can be found so it could be
        /// started.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                if (IsRunning)
                {
                    return true;
                }

                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Renvotor\ElroZo\Core"))
                {
                    if (key == null)
                    {
                        _log.Message(
                            @"Can not locate ElroZo Core registry entry at SOFTWARE\Renvotor\ElroZo\Core");
                        return false;
                    }

                    var location = key.GetValue("Location") as string;
                    if (location == null || !Directory.Exists(location))
                    {
                        _log.Message(
                            @"Can not locate ElroZo Core location entry at SOFTWARE\Renvotor\ElroZo\Core");
                        return false;
                    }

                    return File.Exists(Path.Combine(location, "ElroZo.Core.exe"));
                }
            }
        }

        public bool IsRunning
        {
            get
            {
                // If a mutex with this name already exists, createdNew comes back false and Core
                // is taken to be running. A mutex created here is disposed at once.
                var mutexName = "ElroZo_" + SessionInfo.UserName;
                bool createdNew;
                using (new Mutex(true, mutexName, out createdNew))
                {
                    return !createdNew;
                }
            }
        }

        /// <summary>
        /// Returns false without starting anything when Core already runs or its executable cannot
        /// be located. True only means Process.Start was called.
        /// </summary>
        public bool Startup()
        {
            _log.Message("Request to start ElroZo has been received");
            if (IsRunning)
            {
                _log.Message("ElroZo appears to be running");
                return false;
            }

            _log.Message("Attempting to start ElroZo");

            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Renvotor\ElroZo\Core"))
            {
                if (key == null)
                {
                    _log.Message("ElroZo registry entry does not exist");
                    return false;
                }

                var location = key.GetValue("Location") as string;
                if (location == null || !Directory.Exists(location))
                {
                    _log.Message("Could not find ElroZo location in registry");
                    return false;
                }

                var exe = Path.Combine(location, "ElroZo.Core.exe");
                if (!File.Exists(exe))
                {
                    _log.Message("Could not locate ElroZo executable");
                    return false;
                }

                System.Diagnostics.Process.Start(exe);
                _log.Message($"Started process {exe}");
                return true;
            }
        }

        /// <summary>
        /// Returns true when Core is not running, since there is nothing to stop; otherwise it
        /// returns whether the exit command was delivered.
        /// </summary>
        public bool Shutdown()
        {
            if (IsRunning)
            {
                _log.Message("Shutdown requested");
                return SendToService("exit");
            }
            return true;
        }

        /// <summary>
        /// Returns false without trying the pipe when Core is not running.
        /// </summary>
        public bool Reload()
        {
            _log.Message("Reload requested");
            return IsRunning && SendToService("reload");
        }

        /// <summary>
        /// Connects to the elrozo.service pipe for up to two seconds and writes cmd. True means the
        /// command was written, not that the service acted on it. Timeouts and I/O errors return
        /// false without a log line; other errors are logged first.
        /// </summary>
        public static bool SendToService(string cmd)
        {
            try
            {
                using (
                    var client = new NamedPipeClientStream(".", "elrozo.service", PipeDirection.Out,
                        PipeOptions.None,
                        System.Security.Principal.TokenImpersonationLevel.Impersonation))
                {
                    try
                    {
                        client.Connect(2000);

                        var strm = new StreamString(client);
                        strm.WriteString(cmd);
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        return false;
                    }
                    catch (IOException)
                    {
                        return false;
                    }
                    catch (Exception err)
                    {
                        _log.Message("ElroZo communication error", err);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures from creating the pipe client itself, which happen outside the
                // inner try.
                _log.Message("Unable to connect to ElroZo service", e);
                return false;
            }
        }
    }
}
