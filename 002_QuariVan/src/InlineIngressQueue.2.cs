using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace QuariVan
{
    /// <summary>
    /// Synchronous pass-through: the handler runs on the enqueueing thread
    /// before <see cref="TryEnqueue"/> returns. Used as the default backend.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class InlineIngressQueue<T> : IIngressQueue<T>
    {
        private Func<T, Task> _handler;

        public void Start(Func<T, Task> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public bool TryEnqueue(string partitionKey, T message)
        {
            var handler = _handler;
            if (handler == null)
            {
                // Items enqueued before Start are rejected rather than buffered.
                return false;
            }
            // Blocks the calling thread on the async handler, and handler exceptions propagate to
            // the enqueuer.
            handler(message).GetAwaiter().GetResult();
            return true;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
