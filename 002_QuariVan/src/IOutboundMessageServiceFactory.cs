/*
 * Makes an outbound message service for a caller, optionally bound to a named outbound queue.
 */
namespace QuariVan
{
    public interface IOutboundMessageServiceFactory
    {
        IOutboundMessageService make(object caller, string outboundQueueName);

        IOutboundMessageService make(object caller);
    }
}
