/*
 * Bridges the hub and browser pages through a WebSocket server on the loopback address. Startup
 * binds the first free port upward from a fixed start, installs one WeaveWebSocketBehavior per
 * connection, and announces the port to a local service over a named pipe. Shutdown sends the
 * matching unregister and stops the server. Each page that connects with a url is recorded in the
 * shared _registrations table, which Process reads to route hub messages. When no page matches a
 * url, Process opens one in the user's default browser and waits for it to connect, while page
 * messages flow the other way onto the hub's queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ElroZo.Api;
using Logger = ElroZo.Api.Logger;
using System.Threading;
using System.Net.Sockets;
using WebSocketSharp;
using WebSocketSharp.Server;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net;
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using System.Security.Principal;
using System.Linq;
using System.Reflection;
using static ElroZo.Api.AddinRegistry;

namespace ElroZo.Addin.Weave
{
    public class Addin : IAddin, IAddinLifecycle
    {
        /// <summary>
        /// Browser families recognised from the user's .htm association; Default stands for
        /// anything unrecognised or a failed lookup, and LaunchBrowser then passes the url as the
        /// only argument.
        /// </summary>
        private enum Browser
        {
            Default,
            Edge,
            Chrome,
            Firefox,
            IE
        };


        //
        // private data
        //
        private readonly Logger _log;

        /// <summary>
        /// Null until Startup creates it; IsAvailable and every Broadcast in Process depend on it
        /// having been set.
        /// </summary>
        private WebSocketServer _webSocketServer;
        /// <summary>
        /// Saved by Startup so the wait loop in LaunchBrowser can stop early when the host cancels.
        /// </summary>
        private CancellationToken _token;
        /// <summary>
        /// Stays -1 until Startup runs; afterwards it holds the port that was bound, which both the
        /// register and unregister requests carry.
        /// </summary>
        private int _port = -1;

        /// <summary>
        /// Keyed by the clientid a page sends in its query string. The same instance is handed to
        /// every WeaveWebSocketBehavior, which adds entries on open and removes them on close,
        /// while Process and the lookups below only read it.
        /// </summary>
        private readonly ConcurrentDictionary<string, BrowserRegistration> _registrations = new ConcurrentDictionary<string, BrowserRegistration>();


        public Addin()
        {
            this._log = LoggerFactory.Create("Weave.Addin");
        }


        public bool IsAvailable => this._webSocketServer != null;

        /// <summary>
        /// Turns a hub message into JSON and broadcasts it to every connected session. An Error
        /// becomes a WeaveClientError; Content with a Command becomes a WeaveClientCommand, or a
        /// window activation for BringToFront; other Content becomes a WeaveClientResponse. A
        /// message with neither Error nor Content is ignored.
        /// </summary>
        public void Process(Message request)
        {
            if (request.Error != null)
            {
                this._log.Message("Processing Error request");

                var error = request.Error;

                var response = new WeaveClientError
                {
                    Message = error.Message,
                    Header = request.Header
                };

                var json = JsonConvert.SerializeObject(response);
                this._log.Message("Sending JSON error to browser " + json);
                this._webSocketServer.WebSocketServices.Broadcast(json);
            }
            else if (request.Content != null)
            {
                this._log.Message("Processing Content request");

                var header = request.Header;
                var url = request.Url?.Trim();

                BrowserRegistration registration = null;

                object weaveid;
                // A targetid header takes precedence over the url; with neither, registration
                // stays null and no browser is launched.
                if (header != null && header.TryGetValue("targetid", out weaveid))
                {
                    this._log.Message(string.Format("Looking for client registration based on targetId {0}", weaveid));
                    this.GetRegistrationById(weaveid as string, out registration);
                }
                else if (url != null)
                {
                    this._log.Message("Looking for client registration based on url " + url);
                    this.GetRegistrationByUrl(url, out registration);
                }

                // A request found or launched by its url may come without a header: give it one
                // for the weaveid and targetid.
                if (header == null && url != null) request.Header = header = new MessageHeader();

                // If no registration, then launch browser to load up new browser/url and get a registration
                if (registration == null && url != null)
                {
                    this._log.Message($"No client registration found, launching browser for {url}");
                    var launched = LaunchBrowser(url, out registration);
                    if (!launched)
                    {
                        this._log.Message("Unable to find or launch a new browser session");
                        return;
                    }

                    // Update the request to make sure the weaveid is correct
                    header.Remove("weaveid");
                    header.Add("weaveid", registration.ClientId);
                }

                var content = request.Content;

                if (content.Command != null)
                {
                    this._log.Message("Have Weave client command for processing " + content.Command);
                    if (content.Command == "com.renvotor.BringToFront")
                    {
                        if (registration != null)
                        {
                            // A page that reported a title is raised as an OS window by that
                            // title; without a title the page is sent a BringToFront call over the
                            // socket instead.
                            if (registration.Title == null)
                            {
                                var command = new WeaveClientCommand
                                {
                                    Type = "call",
                                    Source = request.Source,
                                    Command = "com.renvotor.BringToFront",
                                    Header = request.Header
                                };
                                // targetid is added only when missing, so one supplied by the
                                // caller is kept; the generic command path below applies the same
                                // rule.
                                if (registration != null && !command.Header.ContainsKey("targetid"))
                                {
                                    command.Header.Add("targetid", registration.ClientId);
                                }

                                var commandJson = JsonConvert.SerializeObject(command);
                                this._log.Message("Sending JSON message to browser " + commandJson);
                                this._webSocketServer.WebSocketServices.Broadcast(commandJson);
                            }
                            else
                            {
                                this._log.Message("Bring to Front: " + registration.Title);
                                var success = WindowHelper.BringProcessToFront(registration.Title) ? "Done" : "Did not work";
                                this._log.Message(success);
                            }
                        }
                        else
                        {
                            this._log.Message("No client registration available, unable to locate browser to bring to front");
                        }

                        // BringToFront is fully handled above and never reaches the generic
                        // command path, even when no registration was found.
                        return;
                    }

                    var payload = content.Payload;
                    // A payload that arrives as JSON text is parsed first, so the string {"a":1}
                    // is serialized as the nested object {"a":1} rather than as a quoted string.
                    var payloadText = content.Payload as string;
                    if (payloadText != null)
                    {
                        payload = JsonConvert.DeserializeObject(payloadText);
                    }

                    // Type is copied from the request here, unlike BringToFront, which always
                    // sends call.
                    var response = new WeaveClientCommand
                    {
                        Type = request.Type,
                        Source = request.Source,
                        Command = content.Command,
                        Payload = payload,
                        Header = request.Header
                    };

                    if (registration != null && !response.Header.ContainsKey("targetid"))
                    {
                        response.Header.Add("targetid", registration.ClientId);
                    }
                    var json = JsonConvert.SerializeObject(response);
                    this._log.Message("Sending JSON command to browser " + json);
                    this._webSocketServer.WebSocketServices.Broadcast(json);
                }
                else
                {
                    // Content without a Command is treated as a reply, and its payload passes
                    // through unchanged.
                    this._log.Message("Have Weave client response for processing");
                    var response = new WeaveClientResponse
                    {
                        Payload = content.Payload,
                        Header = request.Header
                    };

                    var json = JsonConvert.SerializeObject(response);
                    this._log.Message("Sending JSON response to browser " + json);
                    this._webSocketServer.WebSocketServices.Broadcast(json);
                }
            }
        }


        /// <summary>
        /// Cleans the url and compares it with each stored Url, already cleaned in OnOpen, by exact
        /// string match, returning the first hit. With several pages on one url, which one is
        /// chosen depends on the dictionary's enumeration order.
        /// </summary>
        private bool GetRegistrationByUrl(string url, out BrowserRegistration reg)
        {
            url = this.CleanUrl(url);

            foreach (var pair in this._registrations)
            {
                if (pair.Value.Url == url)
                {
                    reg = pair.Value;
                    return true;
                }
            }
            reg = null;
            return false;
        }


        private string CleanUrl(string url)
        {
            url = url.Split('#')[0]; // Remove hash
            url = url.Split('?')[0]; // Remove query
            url = url.Split(';')[0]; // Remove Matrix
            return url;
        }

        /// <summary>
        /// Exact, case-sensitive lookup on the clientid key; reg is null when the id is absent.
        /// </summary>
        private bool GetRegistrationById(string clientId, out BrowserRegistration reg)
        {
            return this._registrations.TryGetValue(clientId, out reg);
        }

        /// <summary>
        /// Uses the same url matching as GetRegistrationByUrl but yields the dictionary key, or
        /// null when no page has that url.
        /// </summary>
        private string GetClientId(string url)
        {
            url = this.CleanUrl(url);

            foreach (var pair in this._registrations)
            {
                if (pair.Value.Url == url)
                {
                    return pair.Key;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the ProgID the user chose for .htm files, lowercases it and matches prefixes, so
        /// ChromeHTML becomes chromehtml and maps to Chrome. A missing key, missing value,
        /// unmatched ProgID or any exception gives Default.
        /// </summary>
        private Browser GetBrowserType()
        {
            try
            {
                var keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.htm\UserChoice";
                using (var userKey = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    var progId = (string)userKey?.GetValue("ProgID");
                    if (progId != null)
                    {
                        progId = progId.ToLower();
                        if (progId.StartsWith("msedge")) return Browser.Edge;
                        if (progId.StartsWith("firefox")) return Browser.Firefox;
                        if (progId.StartsWith("chrome")) return Browser.Chrome;
                        if (progId.StartsWith("ie")) return Browser.IE;
                    }
                }
            }
            catch
            {
                this._log.Message("Unable to get user browser choice");
            }
            return Browser.Default;
        }

        /// <summary>
        /// Follows the same ProgID to its shell open command under HKEY_CLASSES_ROOT and returns
        /// the executable path from it. Returns null when the ProgID or command is missing, or when
        /// any step throws.
        /// </summary>
        private string GetBrowserExe()
        {
            try
            {
                var keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.htm\UserChoice";
                using (var userKey = Registry.CurrentUser.OpenSubKey(keyPath))
                {
                    var progId = (string)userKey?.GetValue("ProgID");
                    if (progId != null)
                    {
                        this._log.Message("Browser choice found to be " + progId);
                        var classKey = progId + @"\shell\open\command";
                        using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(classKey))
                        {
                            string path = (string)key?.GetValue(string.Empty);
                            if (path != null)
                            {
                                //need to strip any arguments from the path; from trial and error, arguments in the 
                                //path occur after end of .exe which is followed by a "

                                var lastQuoteIndex = path.IndexOf('\"', 1);
                                // Expects the command to start with a quoted path: for
                                // "C:\b\x.exe" --arg, IndexOf from position 1 finds the closing
                                // quote and Substring returns C:\b\x.exe. A command with no second
                                // quote makes Substring throw, and the catch below returns null.
                                var executable = path.Substring(1, lastQuoteIndex - 1);
                                this._log.Message("Browser exe found to be " + executable);
                                return executable;
                            }
                            else
                            {
                                this._log.Message("No browser exe found");
                            }
                        }
                    }
                    else
                    {
                        this._log.Message("No browser choice found");
                    }
                }
            }
            catch
            {
                this._log.Message("Unable to get user browser exe");
            }
            return null;
        }

        /// <summary>
        /// Accepts only absolute http or https urls with no space, tab or double quote, because the
        /// url is joined into a single argument string for Process.Start, where those characters
        /// would split or end the argument.
        /// </summary>
        private static bool IsLaunchableUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && url.IndexOfAny(new[] { ' ', '\t', '"' }) < 0;
        }

        /// <summary>
        /// Opens url in a new window of the default browser, then polls _registrations until a page
        /// with that cleaned url connects through OnOpen. Returns false when the url is refused,
        /// the wait is cancelled or 30 one-second checks pass without a match; reg is null in each
        /// of those cases.
        /// </summary>
        private bool LaunchBrowser(string url, out BrowserRegistration reg)
        {
            this._log.Message("Launching URL: " + url);

            if (!IsLaunchableUrl(url))
            {
                this._log.Message("Refusing to launch a URL that is not a plain web address");
                reg = null;
                return false;
            }

            var executable = GetBrowserExe();
            if (executable != null)
            {
                var browserType = GetBrowserType();

                string arguments;

                // Edge and Chrome take --new-window after the url, and Firefox takes -new-window
                // before it; IE and unrecognised browsers get the url alone.
                switch (browserType)
                {
                    case Browser.Edge:
                        arguments = $"{url} --new-window";
                        break;
                    case Browser.Firefox:
                        arguments = $"-new-window {url}";
                        break;
                    case Browser.Chrome:
                        arguments = url + " --new-window ";
                        break;
                    case Browser.IE:
                        arguments = $"{url}";
                        break;
                    default:
                        arguments = url;
                        break;
                }

                System.Diagnostics.Process.Start(executable, arguments);
            }
            else
            {
                // With no executable found, the url itself is passed to Process.Start and no
                // new-window flag is used.
                System.Diagnostics.Process.Start(url);
            }

            //Pause the thread to give the system a chance to see if the page has launched
            var tries = 30;
            this._log.Message("Waiting 30 seconds for browser to start");
            // The condition also fills reg, so a match exits without sleeping. Cancellation is
            // checked only after a sleep, so noticing it can take up to a second.
            while (!this.GetRegistrationByUrl(url, out reg) && tries > 0)
            {
                Thread.Sleep(1000);
                if (this._token.IsCancellationRequested)
                {
                    return false;
                }

                tries--;
            }

            // The result comes from a fresh lookup, which also sets reg to the match or to null.
            if (this.GetRegistrationByUrl(url, out reg))
            {
                this._log.Message("Browser has started");
                return true;
            }


            this._log.Message("Unable to launch browser, timeout connecting");
            return false;
        }


        /// <summary>
        /// Binds the server only once, returning at once while a server exists. Ports are tried
        /// upward from 51271, moving on only when the bind fails with a SocketException, directly
        /// or as the inner exception; any other failure propagates. If every port up to 65534
        /// fails, a SocketException is thrown and no register request is sent.
        /// </summary>
        public void Startup(BlockingCollection<Message> hubQueue, AddinRegistry addinRegistry, CancellationToken token)
        {
            if (_webSocketServer != null) return;

            this._token = token;

            this._port = 51271;
            var startOk = false;
            do
            {
                try
                {
                    this._log.Message(string.Format("Trying to register web socket server on port {0}", _port));

                    _webSocketServer = new WebSocketServer(IPAddress.Loopback, _port);

                    // The factory runs for each new connection, so each page gets its own
                    // behavior, all sharing this add-in, the hub queue, the registration table and
                    // the token.
                    this._webSocketServer.AddWebSocketService<WeaveWebSocketBehavior>("/elrozo", () =>
                        new WeaveWebSocketBehavior(this, hubQueue, this._registrations, addinRegistry, token));
                    this._webSocketServer.Start();

                    this._log.Message(string.Format("Web socket server registered on port {0}", _port));

                    startOk = true;
                }
                catch (Exception e) when (e is SocketException || e.InnerException is SocketException)
                {
                    this._log.Message(string.Format("Web socket server can't register on port {0}", _port));
                    this._port++;
                }
            }
            while (!startOk && _port < 65535);

            if (!startOk)
            {
                throw new SocketException();
            }

            var session = SessionInfo.SessionId;
            var userid = SessionInfo.UserName;
            
            var request = new WeaveServiceRequest
            {
                Type = WeaveServiceRequest.Register,
                Port = _port,
                UserId = userid,
                Session = session
            };

            // The register request carries the bound port together with the current user and
            // session.
            SendServiceMessage(request);
        }

        /// <summary>
        /// Serializes the request to JSON and writes it over an outbound named pipe on the local
        /// machine, allowing the server side to impersonate the caller. A connection that does not
        /// open within 2 seconds is dropped without logging; other failures inside the try are
        /// logged rather than thrown.
        /// </summary>
        private void SendServiceMessage(WeaveServiceRequest request)
        {
            var json = JsonConvert.SerializeObject(request);

            using (var pipeClient = new NamedPipeClientStream(".", WeaveServiceRequest.ServicePipeName, PipeDirection.Out, PipeOptions.None, TokenImpersonationLevel.Impersonation))
            {
                try
                {
                    pipeClient.Connect(2000);

                    var stream = new StreamString(pipeClient);
                    stream.WriteString(json);
                    pipeClient.Flush();
                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException) return;
                    this._log.Message("Unable to send message to ElroZo service", ex);
                }
            }
        }

        /// <summary>
        /// Unregister is sent before the server stops, and stopping is skipped when no server
        /// exists or it is not listening.
        /// </summary>
        public void Shutdown()
        {
            //BE CAREFUL as process now starts up by session, so don't want to dump service entries for existing sessions

            var session = SessionInfo.SessionId;
            var userid = SessionInfo.UserName;

            //Unregister
            var request = new WeaveServiceRequest
            {
                Type = WeaveServiceRequest.Unregister,
                Port = _port,
                UserId = userid,
                Session = session
            };
            SendServiceMessage(request);


            if (this._webSocketServer != null && this._webSocketServer.IsListening)
            {
                this._webSocketServer.Stop();
            }
        }

        //
        // private classes
        //
        private sealed class WeaveWebSocketBehavior : WebSocketBehavior
        {
            /// <summary>
            /// One instance serves one WebSocket connection; the registration table and hub queue
            /// it holds are the add-in's shared instances, not copies.
            /// </summary>
            private readonly Logger _log;
            private readonly Addin _elroZo;
            private readonly BlockingCollection<Message> _outgoing;
            private readonly AddinRegistry _addinRegistry;
            private readonly CancellationToken _token;
            private readonly ConcurrentDictionary<string, BrowserRegistration> _registrations;


            /// <summary>
            /// Subscribes to the registry's add and remove events so this connection relays them to
            /// the hub; OnClose unsubscribes again.
            /// </summary>
            public WeaveWebSocketBehavior(Addin elroZo, BlockingCollection<Message> outgoing,
                ConcurrentDictionary<string, BrowserRegistration> registrations, AddinRegistry addinRegistry, CancellationToken token)
            {
                this._log = LoggerFactory.Create("WeaveAddin.WebSocket");

                this._log.Message("Created");

                this._elroZo = elroZo;
                this._outgoing = outgoing;
                this._registrations = registrations;

                this._addinRegistry = addinRegistry;

                this._token = token;

                this._addinRegistry.AddinRegistered += OnAddinRegistered;

                this._addinRegistry.AddinUnregistered += OnAddinUnregistered;
            }

            /// <summary>
            /// Only logs when the garbage collector finalizes the instance; nothing is released
            /// here.
            /// </summary>
            ~WeaveWebSocketBehavior()
            {
                this._log.Message("Destroyed");
            }


            /// <summary>
            /// Every open connection holds its own subscription, so with several pages connected,
            /// each one queues its own copy of the message.
            /// </summary>
            private void OnAddinRegistered(object sender, AddinEventArgs args)
            {
                OnAddinAdded(args.Registration);
            }

            private void OnAddinUnregistered(object sender, AddinEventArgs args)
            {
                OnAddinRemoved(args.Registration);
            }

            /// <summary>
            /// Wraps the add-in's name and version in an addinadded call from hub to weave with no
            /// header and queues it for the hub. It waits up to 2 seconds for room, logs when none
            /// frees up, and drops the message quietly once the token is cancelled.
            /// </summary>
            private void OnAddinAdded(AddinRegistration addin)
            {
                var payload = new ClientResponse
                {
                    {"name", addin.Name},
                    {"version", addin.Version}
                };

                var content = new ClientMessage
                {
                    Command = "addinadded",
                    Payload = payload
                };

                var message = new Message
                {
                    Type = "call",
                    Source = "hub",
                    Target = "weave",
                    Content = content,
                    Header = null
                };

                try
                {
                    if (!this._outgoing.TryAdd(message, 2000, this._token))
                    {
                        this._log.Message("Unable to send addin registration message");
                    }
                }
                catch (OperationCanceledException) {
                    //Do nothing as we have been cancelled
                }
            }

            /// <summary>
            /// Same as OnAddinAdded except that the command is addinremoved.
            /// </summary>
            private void OnAddinRemoved(AddinRegistration addin)
            {
                var payload = new ClientResponse
                {
                    {"name", addin.Name},
                    {"version", addin.Version}
                };

                var content = new ClientMessage
                {
                    Command = "addinremoved",
                    Payload = payload
                };

                var message = new Message
                {
                    Type = "call",
                    Source = "hub",
                    Target = "weave",
                    Content = content,
                    Header = null
                };

                try
                {
                    if (!this._outgoing.TryAdd(message, 2000, this._token))
                    {
                        this._log.Message("Unable to send addin registration message");
                    }
                }
                catch (OperationCanceledException) {
                    //Do nothing as we have been cancelled
                }
            }

            /// <summary>
            /// Requires a clientid query parameter; without it the page is neither registered nor
            /// sent a connected message. A url parameter is stored cleaned so later url lookups
            /// match, and the optional title lets BringToFront raise the window by its title.
            /// </summary>
            protected override void OnOpen()
            {
                var clientId = this.Context.QueryString["clientid"];
                if (clientId == null)
                {
                    this._log.Message("No clientId in request");
                    return;
                }

                this._log.Message("Client connected " + clientId);
                this._log.Message(string.Format("Session count {0}", Sessions.Count));

                var userid = this.Context.QueryString["userid"];
                // A missing or anonymous userid falls back to the user running this process.
                if (userid == "anonymous" || userid == null)
                {
                    userid = SessionInfo.UserName;
                }

                var url = this.Context.QueryString["url"];
                if (url != null)
                {
                    var title = this.Context.QueryString["title"];
                    var registration = new BrowserRegistration
                    {
                        ClientId = clientId,
                        Url = this.CleanUrl(url),
                        Title = title,
                        UserId = userid
                    };
                    // TryAdd leaves an existing entry for the same clientid in place, so a second
                    // connection with that id keeps the first url and title.
                    this._registrations.TryAdd(clientId, registration);
                }

                var addinList = new WeaveClientAddin[this._addinRegistry.Registrations.Count];
                var i = 0;
                foreach (var addin in this._addinRegistry.Registrations)
                {
                    addinList[i++] = new WeaveClientAddin
                    {
                        Name = addin.Name,
                        Version = addin.Version
                    };
                }

                // Values is a snapshot, so a page that registers meanwhile can't overflow the list.
                var clients = this._registrations.Values;
                var clientList = new WeaveClientRegistration[clients.Count];
                i = 0;
                foreach (var client in clients)
                {
                    // A skipped entry does not advance i, so its slot at the end of the array
                    // stays null.
                    if (client.Url == null) continue;

                    clientList[i++] = new WeaveClientRegistration
                    {
                        ClientId = client.ClientId,
                        Url = client.Url
                    };
                }

                // Reports the version of the assembly that contains this add-in.
                var version = new AddinVersion
                {
                    Version = Assembly.GetExecutingAssembly().GetName().Version
                };

                
                var payload = new ClientResponse
                {   
                    {"addins", addinList},
                    {"clients", clientList},
                    {"userid", userid},
                    {"version", version}
                };

                var content = new ClientMessage
                {
                    Command = "connected",
                    Payload = payload
                };

                // The connected message is addressed to the new page through its clientid in the
                // weaveid header.
                var header = new MessageHeader
                {
                    {"weaveid", clientId}
                };

                var message = new Message
                {
                    Type = "call",
                    Source = "hub",
                    Target = "weave",
                    Content = content,
                    Header = header
                };

                try
                {
                    if (!this._outgoing.TryAdd(message, 2000, this._token))
                    {
                        this._log.Message("Unable to send addin connected message");
                    }
                }
                catch (OperationCanceledException) {
                    //Do nothing as we have been cancelled
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                var clientId = this.Context.QueryString["clientid"];

                // A closed page hears of no more add-ins.
                this._addinRegistry.AddinRegistered -= OnAddinRegistered;
                this._addinRegistry.AddinUnregistered -= OnAddinUnregistered;

                // Once the entry is removed, Process no longer finds this page by id or url, and a
                // later request for its url launches a new browser window.
                if (clientId != null) this._registrations.TryRemove(clientId, out _);
                
                this._log.Message("Client disconnected " + clientId);
                this._log.Message(string.Format("Session count {0}", Sessions.Count));
            }

            /// <summary>
            /// Text frames are parsed as WeaveClientMessage and repacked into a hub Message with
            /// the same type, source, target, header and url, then queued with the same 2-second
            /// wait. Only JsonSerializationException is caught and logged, and binary frames are
            /// logged and dropped.
            /// </summary>
            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    this._log.Message("Client message " + e.Data);

                    try
                    {
                        var request = JsonConvert.DeserializeObject<WeaveClientMessage>(e.Data);

                        var content = new ClientMessage
                        {
                            Command = request.Command,
                            Payload = request.Payload
                        };

                        var message = new Message
                        {
                            Type = request.Type,
                            Source = request.Source,
                            Target = request.Target,
                            Header = request.Header,
                            Content = content,
                            Url = request.Url
                        };

                        try
                        {
                            if (!this._outgoing.TryAdd(message,2000, this._token))
                            {
                                this._log.Message("Unable to post message");
                            }
                        }
                        catch (OperationCanceledException) {
                            //Do nothing as we have been cancelled
                        }
                    }
                    catch (JsonSerializationException ex)
                    {
                        this._log.Message("Invalid request", ex);
                    }
                }
                else
                {
                    this._log.Message("Non-text message received");
                }
            }

            /// <summary>
            /// Has to match Addin.CleanUrl: urls are stored after cleaning here and looked up after
            /// cleaning there, so any difference would break url matching.
            /// </summary>
            private string CleanUrl(string url)
            {
                url = url.Split('#')[0]; // Remove hash
                url = url.Split('?')[0]; // Remove query
                url = url.Split(';')[0]; // Remove Matrix
                return url;
            }
        }
    }
}
