/*
 * Add-in start/stop contract; startup receives the hub queue, the add-in registry and a
 * cancellation token.
 */
using System.Threading;
using System.Collections.Concurrent;

namespace ElroZo.Api
{
    public interface IAddinLifecycle
    {
        void Startup( BlockingCollection<Message> hubQueue, AddinRegistry addinRegistry, CancellationToken token );

        void Shutdown();
    }
}
