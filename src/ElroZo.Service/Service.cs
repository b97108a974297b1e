/*
 * Hosts addin services and a single-client named pipe server for the ElroZo service. AddinRegistry
 * raises events as addins come and go. Each addin whose assembly yields an IService is started and
 * kept in _registrations by its Id. The pipe loop reads one string per connection and acts on it:
 * "exit" and "reload" are accepted only from administrators, "register" and "unregister" only for
 * the caller's own hub pipe name, "ping" does nothing, and any other text is JSON routed to a
 * per-user session queue. Hub names gathered in _hubs receive "exit" or "reload" over their own
 * pipes. One token is shared by the registry, the addin services and the pipe loop; OnStop cancels
 * it and waits for the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using ElroZo.Api;

namespace ElroZo.Service
{
    partial class Service : ServiceBase
    {
        private static readonly Logger _log = LoggerFactory.Create("ElroZo.Service");

        /// <summary>
        /// Holds only the addins that produced an IService, keyed by registration Id.
        /// </summary>
        private readonly ConcurrentDictionary<string, IService> _registrations;
        /// <summary>
        /// Used as a set of hub pipe names; each key and its value are the same string.
        /// </summary>
        private readonly ConcurrentDictionary<string,string> _hubs;
        private readonly CancellationTokenSource _tokenSource;
        private readonly AddinRegistry _addinRegistry;

        /// <summary>
        /// The unwrapped loop task, which completes only when NamedPipeServer returns or throws.
        /// </summary>
        private Task _pipeTask;

        public Service()
        {
            _log.Message("Created v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));

            _registrations = new ConcurrentDictionary<string, IService>();
            _hubs = new ConcurrentDictionary<string, string>();
            _tokenSource = new CancellationTokenSource();

            // The events are wired before anything runs, but no addin is loaded until Startup is
            // called in OnStart.
            _addinRegistry = new AddinRegistry(_tokenSource.Token);
            _addinRegistry.AddinRegistered += OnAddinRegistered;
            _addinRegistry.AddinUnregistered += OnAddinUnregistered;

            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _log.Message("Starting");
            base.OnStart(args);
            _addinRegistry.Startup();
            // StartNew with an async delegate returns Task<Task>, and Unwrap yields the inner task
            // so that OnStop waits for the loop itself. The token is passed both as the state
            // object and as the cancellation token; if it is already cancelled, the task never
            // starts.
            _pipeTask = Task.Factory.StartNew(NamedPipeServer, _tokenSource.Token, _tokenSource.Token).Unwrap();
            _log.Message("Started");
        }

        protected override void OnStop()
        {
            _log.Message("Stopping");
            base.OnStop();
            _addinRegistry.Shutdown();
            Thread.Sleep(500);
            // Cancelling disposes the pipe through the registration in NamedPipeServer and cancels
            // WaitForConnectionAsync, which ends the loop.
            _tokenSource.Cancel();
            _addinRegistry.Shutdown();
            try
            {
                // Waits at most 5000 ms, after which stopping continues even if the loop is still
                // running. A faulted or cancelled task surfaces as an AggregateException, which is
                // ignored.
                Task.WaitAll(new Task[] {_pipeTask}, 5000);
            }
            catch (Exception)
            {
            }
            _registrations.Clear();
            _hubs.Clear();
            _log.Message("Stopped");
        }

        private void OnAddinRegistered(object sender, AddinRegistry.AddinEventArgs evt)
        {
            var registration = evt.Registration;

            _log.Message("Addin " + registration.Name + " loaded");
            
            var service = CreateService(registration);
            if (service != null)
            {
                _log.Message("Addin " + registration.Name + " is a service, starting service handler");
                service.Startup(null, _addinRegistry, _tokenSource.Token);
                // If the Id is already present, TryAdd returns false: the earlier entry stays in
                // the map and the newly started service is not tracked.
                _registrations.TryAdd(registration.Id, service);
            }
            else
            {
                _log.Message("Addin " + registration.Name + " is a not service");
            }
        }

        private void OnAddinUnregistered(object sender, AddinRegistry.AddinEventArgs evt)
        {
            var registration = evt.Registration;

            _log.Message("Addin " + registration.Name + " unloaded");

            IService service;
            // Addins that never produced a service, or whose load failed, have no entry, so
            // TryRemove fails and they land in the else branch.
            if (_registrations.TryRemove(registration.Id, out service))
            {
                _log.Message("Addin " + registration.Name + " is a service, stopping service handler");
                service.Shutdown();
            }
            else
            {
                _log.Message("Addin " + registration.Name + " is a not service");
            }
        }

        private IService CreateService(AddinRegistration addin)
        {
            if (addin.Location != null && File.Exists(addin.Location))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(addin.Location);
                    // If Namespace is null it is built from Name. For example, Name "audio" gives
                    // "ElroZo.Addin.Audio", and the type looked up is
                    // "ElroZo.Addin.Audio.Service". ToTitleCase leaves an all-uppercase word
                    // unchanged.
                    var ns = addin.Namespace ?? "ElroZo.Addin." + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(addin.Name);
                    // CreateInstance returns null when the type is missing, and `as` returns null
                    // when the type does not implement IService; both cases count as a non-service
                    // addin.
                    return assembly.CreateInstance(ns + ".Service") as IService;
                }
                catch (Exception ex)
                {
                    _log.Message("Unable to load addin processor for " + addin.Name, ex);
                }
            }
            else
            {
                _log.Message("Unable to find addin processor at " + addin.Location);
            }

            return null;
        }

        private async Task NamedPipeServer(object obj)
        {
            _log.Message("Starting hub service named pipe server");

            // The state object is the token passed to StartNew in OnStart.
            var token = (CancellationToken) obj;

            var pipeSecurity = new PipeSecurity();
            // The world SID grants every user read and write access, so processes of any local
            // account can connect. The rule is applied only on Win32NT; elsewhere null security is
            // passed.
            var pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(pipeAccessRule);

            // One server instance with inbound-only direction is created once and reused for every
            // client: each connection is handled and then Disconnect frees the pipe for the next
            // one.
            using var pipe = new NamedPipeServerStream("elrozo.service", PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);
            // Cancelling also ends a wait for a client where the wait does not watch the token (Mono).
            using var cancelRegistration = token.Register(() => pipe.Dispose());
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // On cancellation this throws, and the filtered catch below absorbs the
                    // exception before the while condition ends the loop.
                    await pipe.WaitForConnectionAsync(token);

                    try
                    {
                        // Covers a client that connects just as cancellation is requested.
                        if (token.IsCancellationRequested)
                        {
                            _log.Message("Elrozo service named pipe server cancelled");
                            return;
                        }

                        // alright, we're connected; get the message
                        var stringStream = new StreamString(pipe);
                        var message = stringStream.ReadString();
                        // Once it has written, the caller is known: only an administrator may stop
                        // or reload the service, and a user speaks only for their own hub.
                        var caller = pipe.GetImpersonationUserName();
                        var isAdministrator = false;
                        // RunAsClient impersonates the connected client, so GetCurrent returns the
                        // caller's identity rather than the service account's.
                        pipe.RunAsClient(() => isAdministrator = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));
                        // The refusal test runs first, so exit or reload from a non-administrator
                        // reaches none of the later branches.
                        if (("exit".Equals(message) || "reload".Equals(message)) && !isAdministrator)
                        {
                            _log.Message("Refused " + message + " from " + caller);
                        }
                        else if ("exit".Equals(message))
                        {
                            _log.Message("Service exit requested");
                            if (pipe.IsConnected) pipe.Disconnect();
                            // Runs on the thread pool so the pipe loop can accept further clients
                            // while hubs are notified and Program.Shutdown runs.
                            Task.Run(() =>
                            {
                                DoApplicationExit();
                            });
                        }
                        else if ("reload".Equals(message))
                        {
                            _log.Message("Service reload requested");
                            Task.Run(() =>
                            {
                                DoApplicationReload();
                            });
                        }
                        else if (!"ping".Equals(message))
                        {
                            // Everything after the first space must equal "elrozo_control_" plus
                            // the caller's name, ignoring case. For caller "user1", "register
                            // elrozo_control_user1" is accepted and "register
                            // elrozo_control_user2" is refused.
                            if ((message.StartsWith("register ") || message.StartsWith("unregister ")) &&
                                !message.Substring(message.IndexOf(' ') + 1).Equals("elrozo_control_" + caller, StringComparison.OrdinalIgnoreCase))
                            {
                                _log.Message("Refused " + message + " from " + caller);
                            }
                            else if (message.StartsWith("register "))
                            {
                                _log.Message("Application register requested");
                                // 9 is the length of "register ", so the name is
                                // "elrozo_control_user1" in the example above.
                                var name = message.Substring(9);
                                RegisterHub(name);
                            }
                            else if (message.StartsWith("unregister "))
                            {
                                _log.Message("Application unregister requested");
                                // 11 is the length of "unregister ".
                                var name = message.Substring(11);
                                UnregisterHub(name);
                            }
                            else
                            {
                                _log.Message("Named pipe JSON message: " + message);
                                // Any exception from parsing, header lookup or sending is logged
                                // by the catch below, and that connection is dropped.
                                var msg = JsonConvert.DeserializeObject<Message>(message);
                                var header = msg.Header;

                                // pull the user and session IDs from the dynamic header and remove them from the dynamic header
                                Object userNameObject = header["userName"];
                                Object sessionIdObject = header["sessionId"];
                                // A caller may only address queues of their own user name.
                                if (!caller.Equals(userNameObject.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    _log.Message("Refused message for " + userNameObject + " from " + caller);
                                    // The continue happens inside the try, so the finally still
                                    // disconnects the client before the next wait.
                                    continue;
                                }
                                header.Remove("userName");
                                header.Remove("sessionId");

                                // if there's nothing left in the dynamic header, remove it
                                if (header.Count == 0)
                                    msg.Header = null;

                                // get the target queue and send it
                                var queue = MessageQueue.CreateUserQueue(userNameObject.ToString(), int.Parse(sessionIdObject.ToString()));
                                queue.Send(msg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Message("Unable to handle named pipe message", ex);
                    }
                    finally
                    {
                        // Disconnecting frees the single server instance for the next client;
                        // IsConnected avoids a second disconnect after the exit branch.
                        if (pipe.IsConnected) pipe.Disconnect();
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    _log.Message("Cancelled hub service named pipe server");
                }
            }
            _log.Message("Stopped hub service named pipe server");
        }

        private void RegisterHub(string name)
        {
            _log.Message("Registering hub controller " + name + " with service");
            // Duplicate names are ignored by TryAdd; the name is the pipe name that SendToHub
            // later connects to.
            _hubs.TryAdd(name, name);
        }

        private void UnregisterHub(string name)
        {
            _log.Message("Un-registering hub controller " + name + " with service");
            _hubs.TryRemove(name, out _);
        }

        private void ShutdownHubs()
        {
            _log.Message("Stopping registered hubs");
            // Enumerating the ConcurrentDictionary does not throw if hubs register or unregister
            // during the loop. Notified hubs stay in the set.
            foreach (var hub in _hubs)
            {
                var name = hub.Key;
                _log.Message("Notifing registered hub " + name);
                SendToHub(name, "exit");
            }
        }

        private void DoApplicationExit()
        {
            _log.Message("Application exit requested of ElroZo Service");
            // Each unreachable hub costs up to the 2000 ms connect timeout, so three of them delay
            // Program.Shutdown by about six seconds.
            ShutdownHubs();
            _log.Message("Terminating hub service");
            Program.Shutdown();
        }

        private void DoApplicationReload()
        {
            _log.Message("Application reload requested of ElroZo Service");
            _log.Message("Reloading registered hubs");
            foreach (var hub in _hubs)
            {
                var name = hub.Key;
                _log.Message("Reloading registered hub " + name);
                SendToHub(name, "reload");
            }
            _log.Message("Reloading hub service");
            // The addin registry rescans only after every registered hub has been sent "reload".
            _addinRegistry?.Rescan();
        }

        private void SendToHub(string name, string cmd)
        {
            _log.Message("Sending " + cmd + " to " + name);
            try
            {
                // The pipe is opened on the local machine under the hub's registered name,
                // write-only.
                using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
                {
                    try
                    {
                        _log.Message("Connecting to " + name);
                        // A timeout or access failure is logged by the inner catches, and the
                        // outer catch logs anything else. No exception reaches the callers, so one
                        // failing hub does not stop the loops over the others.
                        client.Connect(2000);
                        var stringStream = new StreamString(client);
                        _log.Message("Writing " + cmd);
                        stringStream.WriteString(cmd);
                        client.Flush();
                        _log.Message("Sent " + cmd + " to " + name);
                    }
                    catch (System.TimeoutException)
                    {
                        _log.Message("Sending " + cmd + " to " + name + " timed out");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        _log.Message("Sending " + cmd + " to " + name + " failed", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Message("Sending " + cmd + " to " + name + " failed", ex);
            }
        }
    }
}
