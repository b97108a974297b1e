/*
 * Sends Messages over local named pipes to a target pipe, by default the current user's queue,
 * either one-way with Send or as a request that awaits a reply with SendAsync. For a request,
 * SendAsync names a fresh response pipe and puts it in Source. DoWork then opens a server pipe of
 * that name, sends the request, and waits up to 30 seconds for a responder to connect and write
 * the reply, which ProcessResponseMessage can deliver. Disposing the queue cancels its token,
 * which ends any reply still being awaited. Writing and reading on a pipe go through StreamString.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ElroZo.Api
{
    public class MessageQueue : IDisposable
    {
        /// <summary>
        /// Marks pipe names that carry replies; IsResponseMessage tests for this prefix.
        /// </summary>
        private const string ResponseMessagePrefix = "elrozo_resp_";

        private readonly Logger _log;
        /// <summary>
        /// Random for each instance and sent in each SendAsync header as clientid.
        /// </summary>
        private readonly string _clientId;
        private readonly string _target;
        private readonly string _userName;
        /// <summary>
        /// Captured at construction and stamped into every header that Send writes.
        /// </summary>
        private readonly int _sessionId;

        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _token;

        private readonly BlockingCollection<Message> _messageQueue;

        public static string GetCurrentUserQueueName()
        {
            var userName = SessionInfo.UserName;
            var sessionId = SessionInfo.SessionId;

            return CreateUserQueueName(userName, sessionId);
        }

        /// <summary>
        /// Only the lower-cased user name enters the name: user Alice gives elrozo_alice.
        /// </summary>
        public static string CreateUserQueueName(string userName, int sessionId)
        {
            return $"elrozo_{userName.ToLower()}";
        }

        public static MessageQueue GetCurrentUserQueue()
        {
            return new MessageQueue(GetCurrentUserQueueName());
        }

        public static MessageQueue CreateUserQueue(string userName, int sessionId)
        {
            return new MessageQueue(CreateUserQueueName(userName, sessionId));
        }

        /// <summary>
        /// An empty target means the current user's queue. The log name includes the target, so
        /// lines from several queues can be told apart.
        /// </summary>
        public MessageQueue(string target = "")
        {
            _userName = SessionInfo.UserName;
            _sessionId = SessionInfo.SessionId;

            if (target.Equals(""))
            {
                target = GetCurrentUserQueueName();
            }
            _target = target;
            _log = LoggerFactory.Create("ElroZo.Api.MessageQueue(" + _target + ")");
            _log.Message("Created " + Assembly.GetExecutingAssembly().GetName().Version.ToString(4));
            _clientId = Guid.NewGuid().ToString("N");
            _messageQueue = new BlockingCollection<Message>();
            _cancellationTokenSource = new CancellationTokenSource();
            _token = _cancellationTokenSource.Token;
        }

        ~MessageQueue()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancelling before disposing the source lets pending SendAsync waits see the
        /// cancellation. The finalizer path touches nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _messageQueue.Dispose();
            }
        }

        public bool Send(Message message)
        {
            // Header values set here overwrite any caller values under the same keys.
            if (message.Header == null)
            {
                message.Header = new MessageHeader();
            }
            message.Header["sessionId"] = _sessionId;
            message.Header["userName"] = _userName;

            if (message.Content != null)
            {
                // For example, a payload string {"a":1} is parsed, so the JSON holds
                // payload:{"a":1} instead of an escaped string.
                var payload = message.Content.Payload as string;
                if (payload != null)
                {
                    message.Content.Payload = JsonConvert.DeserializeObject(payload);
                }
            }
            var json = JsonConvert.SerializeObject(message);

            using (
                var client = new NamedPipeClientStream(".", _target, PipeDirection.Out, PipeOptions.None,
                    TokenImpersonationLevel.Impersonation))
            {
                try
                {
                    // Waits up to two seconds for the target pipe. No listener or a broken pipe
                    // gives false; other exceptions reach the caller.
                    client.Connect(2000);

                    var strm = new StreamString(client);
                    strm.WriteString(json);
                    client.Flush();
                    return true;
                }
                catch (IOException) // Intentionally left empty
                {
                }
                catch (TimeoutException) // Intentionally left empty
                {
                }
                return false;
            }
        }

        public async Task<dynamic> SendAsync(Message message)
        {
            var messageId = Guid.NewGuid().ToString("N");
            var name = CreateResponseName(messageId);
            // Replaces any header the caller set; Send then adds sessionId and userName to this
            // new one.
            message.Header = new MessageHeader {{"clientid", _clientId}, {"messageid", messageId}};
            // The responder writes its reply to this pipe name, so it must match the server pipe
            // that DoWork opens.
            message.Source = name;

            return await DoWork(message, name, _token);
        }

        /// <summary>
        /// Opens the response pipe before sending so the reply has somewhere to land, then waits
        /// for one connection. Returns the reply's payload, or null when the reply has no content.
        /// A reply carrying an error throws its Cause, else its message, else the raw JSON.
        /// </summary>
        private async Task<dynamic> DoWork(Message message, string name, CancellationToken token)
        {
            // Cancelled by the watchdog task after 30 seconds; it marks a timeout.
            var pipeTimeoutSource = new CancellationTokenSource();
            var pipeTimeoutToken = pipeTimeoutSource.Token;

            // Cancelled once a reply connects, so the watchdog stops without firing.
            var pipeTimeoutCancelSource = new CancellationTokenSource();
            var pipeTimeoutCancelToken = pipeTimeoutCancelSource.Token;

            // Only this process's user and the session's user, whose hub answers, may write the
            // response.
            var pipeSecurity = new PipeSecurity();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var rule = new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.ReadWrite, AccessControlType.Allow);
                pipeSecurity.AddAccessRule(rule);
                pipeSecurity.AddAccessRule(new PipeAccessRule(new NTAccount(_userName), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            }

            // A single inbound instance, so it serves exactly one reply.
            using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 4096, 4096, Environment.OSVersion.Platform == PlatformID.Win32NT ? pipeSecurity : null);

            try
            {
                // Watchdog: after 30 seconds it cancels pipeTimeoutSource, unless the reply
                // arrives first and cancels pipeTimeoutCancelSource.
                Task.Run(() =>
                {
                    try
                    {
                        Task.Delay(30000, token).Wait(pipeTimeoutCancelToken);
                        _log.Message($"Response named pipe server {name} timeout");
                        pipeTimeoutSource.Cancel();
                    }
                    catch (OperationCanceledException)
                    {
                        _log.Message($"Cancelled response named pipe server {name} timeout task");
                    }
                }, pipeTimeoutCancelToken);

                _log.Message($"Sending message to {_target} from {name}");
                // A send failure throws IOException, which reaches the caller unchanged unless a
                // token was already cancelled.
                if (!Send(message))
                {
                    _log.Message("Unable to send message");
                    throw new IOException("Unable to connect/send message to " + _target);
                }

                _log.Message($"Waiting for response from {_target} for {name}");
                // Ends at the timeout, or when this queue is disposed; where the wait does not
                // watch the token (Mono), by closing the pipe.
                using var waitSource = CancellationTokenSource.CreateLinkedTokenSource(pipeTimeoutToken, token);
                using var cancelRegistration = waitSource.Token.Register(() => pipe.Dispose());
                await pipe.WaitForConnectionAsync(waitSource.Token);
                _log.Message($"Have response for from {_target} for {name}");
                try
                {
                    pipeTimeoutCancelSource.Cancel();

                    // A connection can race the timeout. A timeout or cancellation noticed here
                    // still wins over reading the reply.
                    if (pipeTimeoutToken.IsCancellationRequested)
                    {
                        throw new TimeoutException();
                    }

                    if (token.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }

                    if (!pipe.IsConnected)
                    {
                        throw new IOException();
                    }

                    var strm = new StreamString(pipe);
                    var json = strm.ReadString();
                    _log.Message("Named pipe JSON message: " + json);

                    var result = JsonConvert.DeserializeObject<Message>(json);
                    if (result.Error != null)
                    {
                        if (result.Error.Cause != null)
                        {
                            throw result.Error.Cause;
                        }
                        if (result.Error.Message != null)
                        {
                            throw new Exception(result.Error.Message);
                        }
                        throw new Exception("Unknown error: " + json);
                    }

                    return (result.Content != null) ? result.Content.Payload : null;
                }
                finally
                {
                    if (pipe.IsConnected)
                    {
                        pipe.Disconnect();
                    }
                }
            }
            catch (Exception) when (pipeTimeoutToken.IsCancellationRequested || token.IsCancellationRequested)
            {
                // Any exception raised after a timeout or cancellation, for example from the
                // disposed pipe, becomes TimeoutException if the 30 seconds ran out, else
                // TaskCanceledException. Other exceptions pass through to the caller.
                _log.Message("Cancelled response named pipe server");
                if (pipeTimeoutToken.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }
                if (token.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
            }
            _log.Message("Unhandled message");
            return null;
        }

        public static bool IsResponseMessage(Message message)
        {
            // False for a null message or a null target.
            return message?.Target != null && message.Target.StartsWith(ResponseMessagePrefix);
        }

        private static string CreateResponseName(string messageId)
        {
            return ResponseMessagePrefix + messageId;
        }

        /// <summary>
        /// Writes the reply to the pipe named by its Target, which is the response pipe a waiting
        /// DoWork opened. It gives up after two seconds and returns false, for example when that
        /// wait has already timed out.
        /// </summary>
        public static bool ProcessResponseMessage(Message message)
        {
            // note that the message id is actually the original source which is where we 
            // put the response
            var json = JsonConvert.SerializeObject(message);

            using (
                var client = new NamedPipeClientStream(".", message.Target, PipeDirection.Out, PipeOptions.None,
                    TokenImpersonationLevel.Impersonation))
            {
                try
                {
                    client.Connect(2000);

                    var strm = new StreamString(client);
                    strm.WriteString(json);
                    client.Flush();
                    return true;
                }
                catch (IOException)
                {
                }
                catch (TimeoutException)
                {
                }
                return false;
            }
        }
    }
}
