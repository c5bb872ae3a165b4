/*
 * Gives Tramigo devices the shared outbound message handling of OutboundMessageService and changes
 * only how the pending message for a device is looked up.
 */
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using NLog;
using QuariVan.EFCache;
using QuariVan.EF;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace QuariVan
{
    public class TramigoOutboundMessageService : OutboundMessageService
    {
        public TramigoOutboundMessageService(
            ICache cache,
            IMQ mq,
            ILogger logger,
            IOutboundMessageRepository outboundMessageRepository
        ) : base(cache, mq, logger, outboundMessageRepository){}

        /// <summary>
        /// Takes the repository's first message stored under the value of device.GetIMEILast8(),
        /// not under the full IMEI.
        /// </summary>
        protected override OutboundSMS getOutboundMessage(Device device)
        {
            return _outboundMessageRepository.getFirst(device.GetIMEILast8());
        }
    }
}
