using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuariVan
{
    /// <summary>
    /// Hands messages from a listener to the handler that processes them.
    /// </summary>
    public interface IIngressQueue<T>
    {
        void Start(Func<T, Task> handler);
        bool TryEnqueue(string partitionKey, T message);
        Task StopAsync(CancellationToken cancellationToken);
    }
}
