/*
 * Runs one addin on its own worker task. Submit feeds messages into a private blocking queue, and
 * the worker takes them one at a time and calls the addin's Process. When the addin is unavailable
 * or throws, the worker builds an error reply with source and target swapped and puts it on the
 * outgoing queue it shares with the hub. Startup must come before Shutdown, which closes the queue
 * to new messages and waits for the worker; Dispose runs last.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ElroZo.Api;

namespace ElroZo.Core
{
    internal class AddinController : IDisposable
    {
        private readonly Logger _log;
        private readonly AddinRegistration _addin;
        private readonly IAddin _processor;
        /// <summary>
        /// Shared with the hub and other controllers; this class writes only error replies to it.
        /// </summary>
        private readonly BlockingCollection<Message> _outgoingQueue;
        private readonly CancellationToken _token;
        /// <summary>
        /// Owned by this controller and freed in Dispose.
        /// </summary>
        private readonly BlockingCollection<Message> _incomingQueue;
        private Task _queueTask;

        public AddinController(AddinRegistration addin, IAddin processor, BlockingCollection<Message> outgoingQueue, CancellationToken token)
        {
            _log = LoggerFactory.Create("ElroZo.Core.AddinController(" + SessionInfo.UserName + "):" + addin.Name);
            _log.Message("Created");
            _addin = addin;
            _processor = processor;
            _outgoingQueue = outgoingQueue;
            _token = token;
            _incomingQueue = new BlockingCollection<Message>();
        }

        ~AddinController()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The factory calls this after Shutdown, so the worker has had up to 5 s to stop before
        /// its queue is disposed; a worker still running then keeps its queue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && (_queueTask == null || _queueTask.IsCompleted))
            {
                _incomingQueue.Dispose();
            }
        }

        public void Startup()
        {
            _log.Message("Starting");
            // The token is passed both as the worker's state argument and as its cancellation
            // token, so a token that is already cancelled keeps the task from running at all.
            _queueTask = Task.Factory.StartNew(QueueProcessor,_token, _token);
            _log.Message("Started");
        }

        public void Shutdown()
        {
            _log.Message("Stopping");
            try
            {
                // Closing the queue lets the worker drain what is left. Take then throws
                // InvalidOperationException and the loop ends. Exceptions from the wait, such as a
                // cancelled task, are ignored.
                _incomingQueue.CompleteAdding();
                Task.WaitAll(new[] { _queueTask }, 5000);
            }
            catch (Exception)
            {
                // ignored
            }
            _log.Message("Stopped");
        }

        public void Submit(Message message)
        {
            // Waits up to 2 s for room or until the token is cancelled. The outcome is only logged
            // and is not returned to the caller.
            _log.Message(_incomingQueue.TryAdd(message, 2000, _token) ? "New message added to incoming queue" : "Unable to add new message to incoming queue");
        }

        private void QueueProcessor(object obj)
        {
            _log.Message("Starting addin controller queue processor");

            var token = (CancellationToken)obj;
            while (!token.IsCancellationRequested && !_incomingQueue.IsCompleted)
            {
                try
                {
                    // wait for a message to be available for processing
                    var message = _incomingQueue.Take(token);

                    // skip processing if cancelled
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    _log.Message("Processing incoming message");
                    try
                    {
                        if (_processor.IsAvailable)
                        {
                            _processor.Process(message);
                        }
                        else
                        {
                            throw new Exception($"{_processor} is not currently available");
                        }
                    }
                    catch (Exception e)
                    {
                        // log processing exception and add any inner exception message to the client error being sent
                        _log.Message("Message processing failed", e);
                        // The inner exception's message is preferred: an exception wrapping one
                        // with the message "timeout" sends "timeout" to the client.
                        var errorMessage = e.InnerException != null ? e.InnerException.Message : e.Message;
                        var clientError = new ClientError() { Message = errorMessage };

                        // send error to caller
                        var response = new Message
                        {
                            Source = message.Target,
                            Target = message.Source,
                            Header = message.Header,
                            Error = clientError
                        };

                        // log the outcome
                        _log.Message(_outgoingQueue.TryAdd(response, 2000, token) ? "Error sent to queue" : "Unable to send error to queue");
                    }
                }
                catch (InvalidOperationException)
                {
                    // Take throws this once the queue is completed and empty after Shutdown; the
                    // loop condition then sees IsCompleted and exits.
                    _log.Message("Cancelled addin controller queue processor");
                }
                catch (OperationCanceledException)
                {
                    _log.Message("Cancelled addin controller queue processor");
                }
            }

            _log.Message("Stopped addin controller queue processor");
        }
    }
}
