/*
 * Pairs an outbound message ID with an optional, nullable device ID.
 */
namespace QuariVan
{
    public class OutboundMessagePendingNotification
    {
        public int OutboundMessageId { get; set; }
        public int? DeviceId { get; set; }
    }
}
