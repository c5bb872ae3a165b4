using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuariVan
{
    /// <summary>
    /// Synchronous queue: the handler runs on the publisher's own thread, before
    /// TryEnqueue returns, and per-device order follows inbound packet order.
    /// Nothing serialises concurrent publishers: each runs the handler itself.
    /// </summary>
    internal sealed class InlineIngressQueue<T> : IIngressQueue<T>
    {
        private Func<T, Task> _handler;

        public void Start(Func<T, Task> handler)
        {
            _handler = handler ?? throw new ArgumentNullException("handler");
        }

        /// <summary>
        /// The partition key is ignored. Order follows the publisher's calls.
        /// </summary>
        public bool TryEnqueue(string partitionKey, T message)
        {
            Func<T, Task> handler = _handler;
            // Before Start a message is refused rather than buffered.
            if (handler == null)
                return false;
            // Blocks the publisher until the handler finishes. Unlike the channel queue, a handler
            // exception reaches the publisher.
            handler(message).GetAwaiter().GetResult();
            return true;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Nothing is ever queued, so there is nothing to drain.
            return Task.CompletedTask;
        }
    }
}
