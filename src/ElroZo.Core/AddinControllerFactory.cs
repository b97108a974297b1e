/*
 * Keeps one AddinController per addin that the AddinFactory creates, and routes messages to them.
 * It listens to the factory's created and destroyed events. A new addin gets a controller that is
 * stored and started, and a destroyed one has its controller shut down and disposed. Submit hands
 * response messages to MessageQueue and sends other messages to the controller whose addin name
 * equals the message target.
 */
using System.Collections.Concurrent;
using System.Threading;
using ElroZo.Api;

namespace ElroZo.Core
{
    internal class AddinControllerFactory
    {
        private readonly Logger _log;
        private readonly BlockingCollection<Message> _hubQueue;
        private readonly CancellationToken _token;
        private readonly AddinFactory _addinFactory;
        private readonly ConcurrentDictionary<AddinRegistration, AddinController> _controllers;

        public AddinControllerFactory(BlockingCollection<Message> hubQueue, CancellationToken token, AddinFactory addinFactory)
        {
            _log = LoggerFactory.Create("ElroZo.Core.AddinControllerFactory(" + SessionInfo.UserName + ")");
            _log.Message("Created");
            _hubQueue = hubQueue;
            _token = token;
            _addinFactory = addinFactory;
            _controllers = new ConcurrentDictionary<AddinRegistration, AddinController>();
            _addinFactory.AddinCreated += OnAddinCreated;
            _addinFactory.AddinDestroyed += OnAddinDestroyed;
        }

        ~AddinControllerFactory()
        {
            _addinFactory.AddinDestroyed -= OnAddinDestroyed;
            _addinFactory.AddinCreated -= OnAddinCreated;
            _log.Message("Destroyed");
        }

        public bool Submit(Message message)
        {
            if (MessageQueue.IsResponseMessage(message))
            {
                _log.Message("Response message for " + message.Target);
                return MessageQueue.ProcessResponseMessage(message);
            }

            // Linear scan comparing name and Target with a case-sensitive ordinal compare. The
            // first match takes the message, and true is returned whether or not its queue
            // accepted it.
            foreach (var controller in _controllers)
            {
                if (controller.Key.Name.Equals(message.Target))
                {
                    controller.Value.Submit(message);
                    return true;
                }
            }

            _log.Message("No " + message.Target + " addin is available");
            return false;
        }

        private void OnAddinCreated(object sender, AddinFactory.AddinEventArgs e)
        {
            var addinController = new AddinController(e.Registration, e.Addin, _hubQueue, _token);
            // If the registration is already in the dictionary, TryAdd fails and the new
            // controller is never started.
            if (_controllers.TryAdd(e.Registration, addinController))
            {
                addinController.Startup();
            }
            else
            {
                _log.Message("Unable to register addin controller");
            }
        }

        private void OnAddinDestroyed(object sender, AddinFactory.AddinEventArgs e)
        {
            if (_controllers.TryRemove(e.Registration, out var addinController))
            {
                // Shutdown comes first, so the worker has up to 5 s to finish before Dispose
                // checks whether it may free the queue.
                addinController.Shutdown();
                addinController.Dispose();
            }
            else
            {
                _log.Message("Unable to un-register addin controller");
            }
        }
    }
}
