/*
 * Contract for handling one OutboundMessageCommand through a single process call.
 */
namespace QuariVan
{
    public interface IOutboundMessageService
    {
        void process(OutboundMessageCommand command);
    }
}
