/*
 * Creates named ingress queues of a message type, either plainly or through a broker, and exposes
 * the shared router.
 */
namespace QuariVan
{
    public interface IIngressQueueFactory
    {
        IngressRouter Router { get; }

        IIngressQueue<T> Create<T>(string name, string queueKey = null);
        IIngressQueue<T> CreateBroker<T>(string name, string queueKey);
    }
}
