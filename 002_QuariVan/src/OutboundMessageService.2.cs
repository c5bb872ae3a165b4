/*
 * Sends a device's next outbound message by querying the repository directly on each process call,
 * using a per-device cache timestamp to suppress repeat queries. When a query finds nothing, the
 * current time is cached under the device ID, and later calls for that device return at once until
 * 60 seconds have passed. A successful send marks the message with status 4 and, when a queue is
 * present, publishes it. A failed send changes nothing, so a later call retries it.
 */
using System;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    public class OutboundMessageService : IOutboundMessageService
    {
        protected const string OUTBOUND_MESSAGE_CACHE_KEY_PREFIX = "outbound_message_check_timestamp:";
        private const int STATUS_SENT = 4;

        protected EFCache.ICache _cache;
        protected IOutboundMessageRepository _outboundMessageRepository;
        protected IMQ _mq;
        protected ILogger _logger;
        protected int _skipCheckSec;

        public OutboundMessageService(EFCache.ICache cache, IMQ mq, ILogger logger, IOutboundMessageRepository outboundMessageRepository
        )
        {
            _cache = cache;
            _mq = mq;
            _logger = logger;
            _outboundMessageRepository = outboundMessageRepository;
            // The window, in seconds, during which an empty query result suppresses further
            // queries for the same device.
            _skipCheckSec = 60;
        }

        public virtual void process(OutboundMessageCommand command)
        {
            if (shouldSkip(command))
            {
                return;
            }

            OutboundSMS outboundSMS = getOutboundMessage(command.Destination);

            if (outboundSMS == null)
            {
                // Only an empty result writes the timestamp. When a message is found, whether or
                // not its send succeeds, the cache is left alone and the next call queries again.
                _cache.Cache<DateTime>(OUTBOUND_MESSAGE_CACHE_KEY_PREFIX + command.Destination.ID.ToString(), DateTime.Now);
                return;
            }

            if (String.IsNullOrEmpty(outboundSMS.MessageText))
            {
                _logger.Info($"Discarding empty outbound message: {outboundSMS.Msg_ID}, {command.Destination.ID}");
                _outboundMessageRepository.update(outboundSMS.Msg_ID, STATUS_SENT, DateTime.UtcNow);
                return;
            }

            if (command.send(outboundSMS))
            {
                _outboundMessageRepository.update(outboundSMS.Msg_ID, STATUS_SENT, DateTime.UtcNow);
                _logger.Info($"Outbound Command Sent: {outboundSMS.Msg_ID}, {command.Destination.ID}, {outboundSMS.MessageText}");
                if (_mq != null)
                {
                    try
                    {
                        _mq.PublishMessage(command.Destination, outboundSMS);
                    }
                    catch (Exception ex)
                    {
                        _logger.Info($"Publish message failed: {ex.Message}");
                    }

                }

            }

        }

        /// <summary>
        /// Skip repetitive checks to database
        /// </summary>
        protected bool shouldSkip(OutboundMessageCommand command)
        {
            // For example, a check cached at time T makes every call skip until T plus 60 seconds.
            // From then on, the first call deletes the key and runs the query.
            DateTime? lastCheck = _cache.HasKey(OUTBOUND_MESSAGE_CACHE_KEY_PREFIX + command.Destination.ID.ToString()) ?
            _cache.Get<DateTime>(OUTBOUND_MESSAGE_CACHE_KEY_PREFIX + command.Destination.ID.ToString()) : null as DateTime?;

            if (!lastCheck.HasValue)
            {
                return false;
            }

            if (lastCheck <= DateTime.Now.AddSeconds(-1 * _skipCheckSec))
            {
                _cache.Delete(OUTBOUND_MESSAGE_CACHE_KEY_PREFIX + command.Destination.ID.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Virtual, so a subclass can choose the next message differently; which message getFirst
        /// returns is decided by the repository.
        /// </summary>
        protected virtual OutboundSMS getOutboundMessage(QuariVan.EF.Device device)
        {
            return _outboundMessageRepository.getFirst(device.IMEI);
        }
    }
}
