/*
 * Base for addins. Process(Message) checks availability, hands the request's content to the
 * derived class's Process, and turns the success and failure callbacks it passes into reply
 * Messages on the outgoing queue. Replies swap the request's Source and Target and copy its
 * Header, so they route back to the sender. Startup must be called first to supply the queue and
 * token; until then no reply is queued. Any exception, including an unavailable addin, becomes an
 * error reply.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ElroZo.Api
{
    public abstract class BaseAddin : IAddin, IAddinLifecycle
    {
        protected readonly Logger Log;
        protected BlockingCollection<Message> OutgoingQueue;
        protected CancellationToken Token;

        protected BaseAddin(string name)
        {
            Log = LoggerFactory.Create("Addin(" + name + ")");
        }

        /// <summary>
        /// Set by derived classes. While false, every request gets an error reply instead of
        /// reaching the derived Process.
        /// </summary>
        public bool IsAvailable { get; protected set; }

        /// <summary>
        /// Stores the queue and token that every reply uses, so it must run before Process.
        /// </summary>
        public void Startup(BlockingCollection<Message> outgoingQueue, AddinRegistry addinRegistry, CancellationToken token)
        {
            OutgoingQueue = outgoingQueue;
            Token = token;
        }

        public void Shutdown()
        {
        }

        public void Process(Message request)
        {
            Log.Message("Processing incoming message");
            try
            {
                if (IsAvailable)
                {
                    Process(request.Content,
                        response =>
                        {
                            // Requests of type call get no success reply, only failure replies. A
                            // null response also sends nothing.
                            if (response != null && request.Type != "call" && OutgoingQueue != null)
                            {
                                var responseContent = new ClientMessage {Payload = response};
                                var responseMessage = new Message
                                {
                                    Type = "response",
                                    Source = request.Target,
                                    Target = request.Source,
                                    Header = request.Header,
                                    Content = responseContent
                                };

                                // Waits up to two seconds for room on the queue; the result only
                                // decides which line is logged.
                                Log.Message(OutgoingQueue.TryAdd(responseMessage, 2000, Token)
                                    ? "Response sent to queue"
                                    : "Unable to send response to queue");
                            }
                        },
                        (msg, exception) =>
                        {
                            if (OutgoingQueue != null)
                            {
                                var responseError = new ClientError {Message = msg, Cause = exception};
                                var responseMessage = new Message
                                {
                                    Type = "response",
                                    Source = request.Target,
                                    Target = request.Source,
                                    Header = request.Header,
                                    Error = responseError
                                };

                                Log.Message(OutgoingQueue.TryAdd(responseMessage, 2000, Token)
                                    ? "Response sent to queue"
                                    : "Unable to send response to queue");
                            }
                        });
                }
                else
                {
                    throw new Exception("Addin is not currently available");
                }
            }
            catch (Exception e)
            {
                Log.Message("Message processing failed", e);
                if (OutgoingQueue != null)
                {
                    // Prefers the inner exception's message, so a wrapping exception reports its
                    // cause's text.
                    var msg = e.InnerException != null ? e.InnerException.Message : e.Message;
                    var responseError = new ClientError {Message = msg, Cause = e};
                    var responseMessage = new Message
                    {
                        Source = request.Target,
                        Target = request.Source,
                        Header = request.Header,
                        Error = responseError
                    };

                    Log.Message(OutgoingQueue.TryAdd(responseMessage, 2000, Token)
                        ? "Error sent to queue"
                        : "Unable to send error to queue");
                }
            }
        }

        /// <summary>
        /// Implementations call success with a response or failure with a message and exception.
        /// Each call queues its own reply, so calling them more than once sends more than one
        /// reply.
        /// </summary>
        protected abstract void Process(ClientMessage message, HandleSuccess success, HandleFailure failure);

        protected delegate void HandleSuccess(ClientResponse response);

        protected delegate void HandleFailure(string message, Exception exception);
    }
}
