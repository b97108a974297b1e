/*
 * Service start/stop contract with the same startup inputs: hub queue, add-in registry and
 * cancellation token.
 */
using System.Threading;
using System.Collections.Concurrent;

namespace ElroZo.Api
{
    public interface IService
    {
        void Startup( BlockingCollection<Message> hubQueue, AddinRegistry addinRegistry, CancellationToken token );

        void Shutdown();
    }
}
