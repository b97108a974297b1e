/*
 * Runs a loopback WebSocket server and a named pipe server side by side, and both share one
 * concurrent map from lower-cased user ids to port numbers. Per-user components add or withdraw
 * their port through the pipe. Each browser client that connects to the WebSocket endpoint gets
 * one JSON message: either the port to switch to, or the reason no port can be given. Startup
 * creates the servers and the pipe loop. Shutdown stops the socket server, cancels the loop and
 * waits briefly for it to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ElroZo.Api;
using Logger = ElroZo.Api.Logger;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace ElroZo.Addin.Weave
{
    internal class Service : IService
    {
        private readonly Logger _log = LoggerFactory.Create("Weave.Service");
        private WebSocketServer _webSocketServer;
        private Task _pipeTask;
        private CancellationTokenSource _pipeTokenSource;
        /// <summary>
        /// Keys are lower-cased user ids and values are ports. The pipe loop writes to it while
        /// WebSocket sessions read it on their own threads, and every behaviour instance receives
        /// this same dictionary object.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _registrations = new ConcurrentDictionary<string, int>();

        public void Startup(BlockingCollection<Message> hubQueue, AddinRegistry addinRegistry, CancellationToken token)
        {
            _log.Message("Trying to register web socket server");
            _webSocketServer = new WebSocketServer(IPAddress.Loopback, 51270);
            // The factory runs once per session, so each connection gets its own behaviour object.
            // All of those objects share this Service, the registration map and the host token.
            _webSocketServer.AddWebSocketService<WeaveWebSocketBehavior>("/elrozo",
                                                                         () => new WeaveWebSocketBehavior(this,
                                                                                                          _registrations,
                                                                                                          addinRegistry,
                                                                                                          token));
            _webSocketServer.Start();
            // Linked to the host token, so either host cancellation or Shutdown stops the pipe
            // loop.
            _pipeTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            // StartNew with an async delegate returns a Task of Task; Unwrap gives the task that
            // completes when NamedPipeServer really finishes, not at its first await. The token is
            // passed both as the state that NamedPipeServer casts back and as the start's
            // cancellation token.
            _pipeTask = Task.Factory.StartNew(NamedPipeServer, _pipeTokenSource.Token, _pipeTokenSource.Token).Unwrap();
            _log.Message("Web socket server registered");
        }

        public void Shutdown()
        {
            // Null-conditional calls let Shutdown run even when Startup never ran or stopped
            // partway.
            _webSocketServer?.Stop();
            _pipeTokenSource?.Cancel();
            try
            {
                // Waits at most 5000 ms. On timeout Shutdown returns while the loop may still be
                // running.
                Task.WaitAll(new[] { _pipeTask }, 5000);
            }
            catch (Exception)
            {
                // The task may not exist or the task may be cancelled
            }
        }

        /// <summary>
        /// Serves one client at a time on a single inbound pipe instance. For each connection it
        /// reads one JSON request, then disconnects before waiting for the next client. obj must be
        /// the CancellationToken supplied by Startup.
        /// </summary>
        private async Task NamedPipeServer(object obj)
        {
            _log.Message("Starting elrozo service named pipe server");
            var token = (CancellationToken) obj;

            var security = new PipeSecurity();
            // On Windows the pipe grants read/write to the world SID, so processes of any user can
            // connect. Whom a request may act for is decided later by comparing the caller's name.
            var rule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
            security.AddAccessRule(rule);
            // maxNumberOfServerInstances is 1, so this single instance is reused for every client.
            // The access rules are passed only on Windows.
            using var pipe = new NamedPipeServerStream(WeaveServiceRequest.ServicePipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                                                 PipeOptions.Asynchronous, 4096, 4096, Environment.OSVersion.Platform == PlatformID.Win32NT ? security : null);
            // Cancelling also ends a wait for a client where the wait does not watch the token (Mono).
            using var cancelRegistration = token.Register(() => pipe.Dispose());
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Throws once the token is cancelled or the pipe is disposed by the
                    // registration above. The outer catch treats that as a stop only when
                    // cancellation was requested; any other exception leaves the loop and faults
                    // the task.
                    await pipe.WaitForConnectionAsync(token);
                    try
                    {
                        // Covers a connection that completed just as cancellation arrived.
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }
                        var streamString = new StreamString(pipe);
                        // Each connection carries exactly one request string.
                        var payload = streamString.ReadString();
                        _log.Message("Named pipe JSON message: " + payload);
                        // A malformed or null request throws here or on the next lines. The inner
                        // catch logs it and the loop keeps serving.
                        var request = JsonConvert.DeserializeObject<WeaveServiceRequest>(payload);
                        // A user registers only their own hub.
                        var caller = pipe.GetImpersonationUserName();
                        // Case-insensitive, which matches the lower-casing of map keys; for
                        // example caller "Alice" may act for UserId "alice". A request whose Type
                        // is neither constant passes this check and is ignored.
                        if (!caller.Equals(request.UserId, StringComparison.OrdinalIgnoreCase))
                        {
                            _log.Message("Refused " + request.Type + " of " + request.UserId + " from " + caller);
                        }
                        else if (request.Type == WeaveServiceRequest.Register)
                        {
                            RegisterElroZo(request.UserId, request.Port);
                        }
                        else if (request.Type == WeaveServiceRequest.Unregister)
                        {
                            UnregisterElroZo(request.UserId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Message("Unable to handle named pipe message", ex);
                    }
                    finally
                    {
                        // The instance must be disconnected before WaitForConnectionAsync can
                        // accept the next client on it.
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
                    // After this log line the while condition sees the cancelled token and the
                    // loop exits.
                    _log.Message("Cancelled elrozo service named pipe server");
                }
            }
            _log.Message("Stopped elrozo service named pipe server");
        }

        private void RegisterElroZo(string userid, int port)
        {
            // The indexer overwrites an existing entry, so re-registering replaces the port. For
            // example, "Alice" registering 6000 and then 6001 leaves {"alice": 6001}.
            _registrations[userid.ToLower()] = port;
        }

        private void UnregisterElroZo(string userid)
        {
            // Removing a user that was never registered does nothing.
            _registrations.TryRemove(userid.ToLower(), out _);
        }

        /// <summary>
        /// Answers each session once when it opens; messages arriving later are only logged.
        /// </summary>
        private sealed class WeaveWebSocketBehavior : WebSocketBehavior
        {
            private readonly Logger _log;
            private readonly ConcurrentDictionary<string, int> _registrations;
            private readonly Service _elroZo;
            private readonly AddinRegistry _addinRegistry;
            private readonly CancellationToken _token;

            public WeaveWebSocketBehavior(Service elroZo, ConcurrentDictionary<string, int> registrations, AddinRegistry addinRegistry, CancellationToken token)
            {
                _log = LoggerFactory.Create("WeaveService.WebSocket");
                _log.Message("Created");
                _elroZo = elroZo;
                _registrations = registrations;
                _addinRegistry = addinRegistry;
                _token = token;
            }

            /// <summary>
            /// Only logs, so the log shows when the garbage collector finalizes a session's
            /// behaviour.
            /// </summary>
            ~WeaveWebSocketBehavior()
            {
                _log.Message("Destroyed");
            }

            #region Overrides

            protected override void OnOpen()
            {
                _log.Message($"Client connected {Sessions.Count}");
                // Both query parameters are required. Without them the session stays open but
                // receives no message.
                var clientId = Context.QueryString["clientid"];
                var userid = Context.QueryString["userid"];
                if (userid == null || clientId == null)
                {
                    _log.Message("Invalid request, no userid and/or clientid provided");
                    return;
                }
                // "anonymous" is matched case-sensitively, unlike the lower-cased lookup for named
                // users.
                if ("anonymous".Equals(userid))
                {
                    // If there is a single registration, then redirect the anonymous websocket
                    // If there is more than one registration, then we won't be able to tell who is using the anonymous connection
                    // If there is no registrations, then send an error text
                    _log.Message("User is anonymous");
                    if (_registrations.Count == 1)
                    {
                        _log.Message("One registration is available, using it for anonymous user");
                        // With exactly one entry, the first MoveNext lands on it. The key read
                        // here is the lower-cased id as stored.
                        using (var iter = _registrations.GetEnumerator())
                        {
                            iter.MoveNext();
                            var port = iter.Current.Value;
                            var username = iter.Current.Key;
                            _log.Message($"Redirecting browser websocket to port {port} for user {username}");

                            // Unlike the named-user reply, this payload also carries the user id,
                            // e.g. {"port": 6001, "userid": "alice"}, so the client learns whose
                            // component it was sent to.
                            var payload = new Dictionary<string, object> { { "port", port }, { "userid", username } };
                            // Echoes the client's own id back as weaveid, so the client can match
                            // the reply to its connection.
                            var header = new MessageHeader { { "weaveid", clientId } };

                            var switchMessage = new WeaveClientMessage { Command = "switch", Payload = payload, Header = header };
                            var json = JsonConvert.SerializeObject(switchMessage);
                            Send(json);
                        }
                    }
                    else if (_registrations.Count == 0)
                    {
                        _log.Message("ElroZo user component is not running");
                        var header = new MessageHeader { { "weaveid", clientId } };
                        var msg = new WeaveClientError { Header = header, Message = "ElroZo user component is not running" };
                        var json = JsonConvert.SerializeObject(msg);
                        Send(json);
                        return;
                    }
                    else
                    {
                        _log.Message("Multiple clients logged in, anonymous support is not available");
                        var header = new MessageHeader { { "weaveid", clientId } };
                        var msg = new WeaveClientError { Header = header, Message = "User must be authenticated" };
                        var json = JsonConvert.SerializeObject(msg);
                        Send(json);
                        return;
                    }
                }
                else if (_registrations.TryGetValue(userid.ToLower(), out var elrozoPort))
                {
                    _log.Message($"Redirecting browser websocket to port {elrozoPort} for {userid}");
                    var payload = new Dictionary<string, object> { { "port", elrozoPort }, };
                    var header = new MessageHeader { { "weaveid", clientId } };

                    var switchMessage = new WeaveClientMessage { Command = "switch", Payload = payload, Header = header };
                    var json = JsonConvert.SerializeObject(switchMessage);
                    Send(json);
                    return;
                }
                else
                {
                    _log.Message("No ElroZo is registered for user " + userid);
                    var header = new MessageHeader { { "weaveid", clientId } };
                    // Sent as an error object with the client id header. The session itself is
                    // left open.
                    var msg = new WeaveClientError { Header = header, Message = "A ElroZo user component is not running for the user " + userid };
                    var json = JsonConvert.SerializeObject(msg);
                    Send(json);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                _log.Message($"Client disconnected {Sessions.Count}");
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                // Incoming messages are logged and not answered.
                _log.Message("Unexpected message");
            }

            #endregion
        }
    }
}
