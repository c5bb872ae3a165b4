/*
 * Stores outbound messages for devices. It fetches the first one for an IMEI or a pending one by
 * id, adds messages, pages through those pending after a time, and sets a message's status and
 * time.
 */
using QuariVan.EF;

namespace QuariVan
{
    public interface IOutboundMessageRepository
    {
        OutboundSMS getFirst(string imei);

        OutboundSMS getPending(int msgId);

        void add(OutboundSMS sms);

        List<OutboundSMS> getPendingMessagesAfter(DateTime dt, int page, int perPage);

        void update(int msgId, int status, DateTime dt);
    }
}
