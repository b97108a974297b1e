/*
 * Runs a per-user hub as four background tasks that share one cancellation token and one message
 * queue. QueueProcessor drains the queue into the controller factory. The control pipe server
 * takes exit, reload and ping commands. The user pipe server turns JSON into messages on the
 * queue, and RegisterHub registers with the service and keeps pinging it. Call Startup before
 * Shutdown: Shutdown closes the queue, cancels the token, waits up to five seconds for the tasks,
 * then shuts the registry, unregisters and raises HubShutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ElroZo.Api;
using Application = System.Windows.Forms.Application;

namespace ElroZo.Core
{
    internal class Hub : IDisposable
    {
        /// <summary>
        /// The logger name carries the session user, so for user "ann" it is
        /// "ElroZo.Core.Hub(ann)".
        /// </summary>
        private static readonly Logger _log = LoggerFactory.Create($"{nameof(ElroZo)}.{nameof(Core)}.{nameof(Hub)}({SessionInfo.UserName})");
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// This one token goes to the registry, both factories and every task, so cancelling its
        /// source in Shutdown stops all of them together.
        /// </summary>
        private readonly CancellationToken _token;
        /// <summary>
        /// The queue is created unbounded. The user pipe server and the addin factories, which are
        /// handed it, add to it; QueueProcessor takes from it.
        /// </summary>
        private readonly BlockingCollection<Message> _messageQueue;
        private readonly AddinRegistry _addinRegistry;
        private readonly AddinControllerFactory _controllerFactory;

        private Task _queueTask;
        private Task _controlTask;
        private Task _userTask;
        private Task _registerTask;
        /// <summary>
        /// Set by the first Shutdown call so that any later call returns at once.
        /// </summary>
        private bool shutdown;

        public AddinRegistry Addins { get => _addinRegistry; }

        /// <summary>
        /// Written by the registration task, by the control pipe's "exit" branch and by
        /// UnregisterHub.
        /// </summary>
        private bool _isRegistered = false;
        public bool IsRegistered => _isRegistered;

        /// <summary>
        /// Handlers run on whichever thread raises the event: the registration task, or the thread
        /// that calls Shutdown for HubUnregistered and HubShutdown.
        /// </summary>
        public EventHandler<EventArgs> HubRegistered;
        public EventHandler<EventArgs> HubUnregistered;
        public EventHandler<EventArgs> HubShutdown;

        public Hub()
        {
            _log.Message("Created " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            _cancellationTokenSource = new CancellationTokenSource();
            _token = _cancellationTokenSource.Token;
            _messageQueue = new BlockingCollection<Message>();
            _addinRegistry = new AddinRegistry(_token);
            // The addin factory gets the same queue, registry and token, and the controller
            // factory wraps it, so it has to be built first.
            var addinFactory = new AddinFactory(_messageQueue, _addinRegistry, _token);
            _controllerFactory = new AddinControllerFactory(_messageQueue, _token, addinFactory);
        }

        ~Hub()
        {
            Dispose();
        }

        /// <summary>
        /// Only releases the token source and the queue. It neither cancels nor waits for the
        /// tasks, so Shutdown must run first.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource.Dispose();
            _messageQueue.Dispose();
            _log.Message("Destroyed");
        }

        protected virtual void OnHubRegistered(EventArgs e)
        {
            HubRegistered?.Invoke(this, e);
        }

        protected virtual void OnHubUnregistered(EventArgs e)
        {
            HubUnregistered?.Invoke(this, e);
        }

        protected virtual void OnHubShutdown(EventArgs e)
        {
            HubShutdown?.Invoke(this, e);
        }

        public void Startup()
        {
            _log.Message("Starting up ElroZo for " + SessionInfo.UserName);
            _addinRegistry.Startup();
            // Each task gets the token twice: as its state argument, which the method casts back,
            // and as StartNew's token, so a token already cancelled stops the task from starting.
            this._queueTask = Task.Factory.StartNew(QueueProcessor, _token, _token);
            // StartNew on an async method returns a Task<Task>. Unwrap gives a task that ends only
            // when the whole server loop ends, which is what Shutdown's WaitAll needs.
            this._controlTask = Task.Factory.StartNew(ControlPipeServer, _token, _token).Unwrap();
            this._userTask = Task.Factory.StartNew(UserPipeServer, _token, _token).Unwrap();
            this._registerTask = Task.Factory.StartNew(RegisterHub, _token, _token);
            _log.Message("Started");
        }

        public void Shutdown()
        {
            if (shutdown) return;
            shutdown = true;
            _log.Message("Shutting down ElroZo for " + SessionInfo.UserName);
            // Completing the queue before cancelling makes later TryAdd calls throw, and wakes a
            // Take that is blocked waiting.
            _messageQueue.CompleteAdding();
            _cancellationTokenSource.Cancel();
            try
            {
                // WaitAll returns false after 5000 ms without throwing. A faulted or cancelled
                // task makes it throw AggregateException, which is swallowed so shutdown carries
                // on.
                Task.WaitAll(new Task[] { this._queueTask, this._controlTask, this._userTask, this._registerTask }, 5000);
            }
            catch (Exception)
            {

            }
            // Runs only after the tasks have stopped or timed out, so no new message reaches the
            // registry while it shuts down.
            _addinRegistry.Shutdown();
            UnregisterHub();
            _log.Message("Application shutting down");
            OnHubShutdown(new EventArgs());
            Thread.Sleep(500);
        }

        /// <summary>
        /// Two phases. First it retries registration once a second until it succeeds. Then it pings
        /// every five seconds while registered and goes back to one-second retries after a failed
        /// ping, raising HubRegistered or HubUnregistered on each change.
        /// </summary>
        private void RegisterHub(object obj)
        {
            _log.Message("Starting ElroZo Service registration process");
            var token = (CancellationToken)obj;
            var controlPipeName = GetControlPipeName();
            // Retries once per second until registration succeeds. If cancellation comes first,
            // the hub never registered.
            while (!token.IsCancellationRequested)
            {
                // Sends the pipe name with the command, as in "register elrozo_control_ann".
                if (HubControl.SendToService($"register {controlPipeName}")) break;
                Thread.Sleep(1000);
            }
            if (token.IsCancellationRequested) return;
            _log.Message("Successfully registered with ElroZo Service");
            _isRegistered = true;
            OnHubRegistered(new EventArgs());
            while (!token.IsCancellationRequested)
            {
                if (_isRegistered)
                {
                    if (!HubControl.SendToService("ping"))
                    {
                        _log.Message("Lost connection to ElroZo Service");
                        _isRegistered = false;
                        OnHubUnregistered(new EventArgs());
                    }
                    Thread.Sleep(5000);
                }
                else
                {
                    if (HubControl.SendToService($"register {controlPipeName}"))
                    {
                        _log.Message("Restored connection to ElroZo Service");
                        _isRegistered = true;
                        OnHubRegistered(new EventArgs());
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        private void UnregisterHub()
        {
            if (_isRegistered)
            {
                _log.Message("Starting ElroZo Service unregistration process");
                var controlPipeName = GetControlPipeName();
                if (HubControl.SendToService("unregister " + controlPipeName))
                {
                    _log.Message("Successfully unregistered from ElroZo Service");
                }
                else
                {
                    _log.Message("Unable to unregister from ElroZo Service");
                }
                _isRegistered = false;
                OnHubUnregistered(new EventArgs());
            }
        }

        /// <summary>
        /// Messages whose Target is "hub" are taken off the queue and go no further; every other
        /// message is passed to the controller factory.
        /// </summary>
        private void QueueProcessor(object obj)
        {
            _log.Message("Starting message queue processor");
            var token = (CancellationToken)obj;
            // Take throws OperationCanceledException when the token is cancelled, and
            // InvalidOperationException once the queue is completed. The catches only log them,
            // and the loop condition then ends the loop.
            while (!token.IsCancellationRequested && !_messageQueue.IsCompleted)
            {
                try
                {
                    var message = _messageQueue.Take(token);
                    // A message taken just as cancellation arrives is dropped rather than
                    // submitted.
                    if (token.IsCancellationRequested) return;

                    _log.Message($"Processing incoming message to {message.Target}");

                    // Special hub messages
                    if (message.Target == "hub")
                    {

                    }
                    else
                    {
                        _controllerFactory.Submit(message);
                    }
                }
                catch (InvalidOperationException)
                {
                    _log.Message("Cancelled message queue processor");
                }
                catch (OperationCanceledException)
                {
                    _log.Message("Cancelled message queue processor");
                }
            }
            _log.Message("Stopped message queue processor");
        }

        private string GetControlPipeName()
        {
            var user = SessionInfo.UserName;
            // The service is told this name at register and unregister time, so both sides must
            // build it the same way. Example: user "ann" gives "elrozo_control_ann".
            return $"elrozo_control_{user}";
        }

        /// <summary>
        /// The pipe is inbound only and allows one instance. Each connection carries one command
        /// string, and the client is then disconnected so that the same pipe can wait for the next
        /// one.
        /// </summary>
        private async Task ControlPipeServer(object obj)
        {
            _log.Message("Starting hub control named pipe server");

            var token = (CancellationToken)obj;

            var controlPipeName = GetControlPipeName();

            var pipeSecurity = new PipeSecurity();

            SecurityIdentifier sid;
            // With a debugger attached, the World SID (every user) gets read/write access;
            // otherwise only the Local Service SID does. The rule is applied only on Win32NT.
            if (Debugger.IsAttached)
                sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            else
                sid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

            var pipeAccessRule = new PipeAccessRule(sid,
                PipeAccessRights.ReadWrite, AccessControlType.Allow);
            pipeSecurity.AddAccessRule(pipeAccessRule);


            // We allow one connection.
            using var pipe = new NamedPipeServerStream(
                controlPipeName,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);
            // Cancelling also ends a wait for a client where the wait does not watch the token (Mono).
            using var cancelRegistration = token.Register(() => pipe.Dispose());

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation ends this wait with an exception that the outer filtered catch
                    // logs. Any exception thrown while the token is not cancelled is not caught,
                    // and it ends this server task.
                    await pipe.WaitForConnectionAsync(token);
                    try
                    {
                        if (token.IsCancellationRequested)
                        {
                            _log.Message("Elrozo control named pipe server cancelled");
                            return;
                        }

                        _log.Message("Elrozo control named pipe server message received");

                        // Read the request from the client. Once the client has
                        // written to the pipe its security token will be available.

                        var readString = new StreamString(pipe);
                        var message = readString.ReadString();
                        switch (message)
                        {
                            case "exit":
                                _log.Message("Application exit requested");
                                if (pipe.IsConnected)
                                {
                                    _log.Message("Disconnecting client pipe");
                                    // The client is released before Shutdown starts, so the
                                    // finally block finds the pipe already disconnected.
                                    pipe.Disconnect();
                                    _log.Message("Disconnected client pipe");
                                }
                                _isRegistered = false;
                                // Shutdown runs on a separate task, as it waits for this loop to
                                // end, and cancels the token, so the loop ends after the finally
                                // block. _isRegistered is cleared first, so UnregisterHub skips
                                // telling the service.
                                Task.Run(() => Shutdown());
                                break;

                            case "reload":
                                _log.Message("Application reload requested");
                                // Runs on its own task so that this loop frees the pipe at once
                                // while the registry rescans.
                                Task.Run(() => DoApplicationReload());
                                break;

                            case "ping":
                                _log.Message("Application ping requested");
                                break;

                            default:
                                _log.Message($"Unknown control message: {message}");
                                break;

                        }
                    }
                    finally
                    {
                        // A server stream that is still connected cannot wait for a new client.
                        // Disconnecting here, even after an exception, keeps the single-instance
                        // pipe reusable.
                        if (pipe.IsConnected)
                        {
                            _log.Message("Disconnecting client pipe");
                            pipe.Disconnect();
                            _log.Message("Disconnected client pipe");
                        }
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    _log.Message("Cancelled hub control named pipe server");
                }
            }
            _log.Message("Stopped hub control named pipe server");
        }

        /// <summary>
        /// Same loop shape as ControlPipeServer. On Win32NT only the current user's SID may
        /// connect, and each connection carries one JSON-encoded Message.
        /// </summary>
        private async Task UserPipeServer(object obj)
        {
            _log.Message("Starting hub user named pipe server");

            var token = (CancellationToken)obj;

            var userPipeName = MessageQueue.GetCurrentUserQueueName();

            var pipeSecurity = new PipeSecurity();

            // Mono has no Windows pipe security (nor the user's SID): there the pipe has none.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SecurityIdentifier userSid;
                // The identity is disposed straight after reading its SID; only the SID is kept.
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    userSid = identity.User;
                }

                var pipeAccessRule = new PipeAccessRule(userSid,
                    PipeAccessRights.ReadWrite, AccessControlType.Allow);
                pipeSecurity.AddAccessRule(pipeAccessRule);
            }


            // We only allow one connection. If we rely solely on the queue
            // thread then we're limited to one job in flight, and so we
            // ensure that any additional jobs are queued in the connection
            // queue. 
            using var pipe = new NamedPipeServerStream(
                userPipeName,
                PipeDirection.In,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);
            // Cancelling also ends a wait for a client where the wait does not watch the token (Mono).
            using var cancelRegistration = token.Register(() => pipe.Dispose());

            while (!token.IsCancellationRequested)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                    try
                    {
                        if (token.IsCancellationRequested)
                        {
                            _log.Message("Elrozo user named pipe server cancelled");
                            return;
                        }

                        _log.Message("Elrozo user named pipe server message received");

                        // Read the request from the client. Once the client has
                        // written to the pipe its security token will be available.
                        var readString = new StreamString(pipe);
                        var message = readString.ReadString();
                        _log.Message($"User pipe JSON message: {message}");
                        // JSON that deserializes to null, such as "null", becomes an exception so
                        // it is logged and dropped like unparsable input.
                        var addinMessage = Newtonsoft.Json.JsonConvert.DeserializeObject<Message>(message) ?? throw new Newtonsoft.Json.JsonSerializationException("Empty message");
                        // Because the queue is unbounded, TryAdd normally succeeds at once. After
                        // CompleteAdding it throws InvalidOperationException, handled below, and a
                        // cancelled token throws OperationCanceledException.
                        _log.Message(_messageQueue.TryAdd(addinMessage, 2000, token) ? "Message sent to hub message queue" : "Unable to send message to hub message queue");
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // Unparsable JSON, or a message after shutdown began, is dropped.
                        _log.Message("Unable to handle user pipe message", ex);
                    }
                    finally
                    {
                        if (pipe.IsConnected)
                        {
                            _log.Message("Disconnecting client pipe");
                            pipe.Disconnect();
                            _log.Message("Disconnected client pipe");
                        }
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    _log.Message("Cancelled hub user named pipe server");
                }
            }
            _log.Message("Stopped hub user named pipe server");
        }

        private static void DoApplicationExit()
        {
            _log.Message("Application exit requested of ElroZo");
            Application.Exit();
        }

        private void DoApplicationReload()
        {
            _log.Message("Application reload requested of ElroZo");
            // Rescan runs on a pool thread, in parallel with the pipe loop and the queue
            // processor.
            _addinRegistry?.Rescan();
        }
    }
    class Registration
    {
        public string System { get; set; }
        public string Version { get; set; }
    }
}
