/*
 * Sends each device its first pending outbound message straight from the repository, with a
 * per-device cache stamp that throttles lookups. When a device has nothing pending, its ID is
 * stamped with the local time, and process calls within the next _skipCheckSec seconds return
 * without querying; after a successful send the row is marked sent and published to the queue if
 * one is present.
 */
namespace QuariVan
{
    using NLog;
    using System;
    using QuariVan.EF;
    using QuariVan.EFCache;


    public class OutboundMessageService : IOutboundMessageService
    {
        protected const string OUTBOUND_MESSAGE_CACHE_KEY_PREFIX = "outbound_message_check_timestamp:";

        protected const int STATUS_SENT = 4;

        protected ICache _cache;
        protected IMQ _mq;
        protected ILogger _logger;
        protected IOutboundMessageRepository _outboundMessageRepository;
        protected int _skipCheckSec;

        public OutboundMessageService(ICache cache, IMQ mq, ILogger logger, IOutboundMessageRepository outboundMessageRepository)
        {
            _cache = cache;
            _mq = mq;
            _logger = logger;
            _outboundMessageRepository = outboundMessageRepository;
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
                // DateTime.Now is used here and in shouldSkip, so the comparison stays in local
                // time.
                _cache.Cache(OUTBOUND_MESSAGE_CACHE_KEY_PREFIX + command.Destination.ID.ToString(), DateTime.Now);
                return;
            }

            if (string.IsNullOrEmpty(outboundSMS.MessageText))
            {
                _logger.Info($"Discarding empty outbound message: {outboundSMS.Msg_ID}, {command.Destination.ID}");
                // Empty text is marked sent rather than left pending.
                _outboundMessageRepository.update(outboundSMS.Msg_ID, STATUS_SENT, DateTime.UtcNow);
                return;
            }

            // A failed send stamps nothing, so the next call tries the same row again.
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
                    catch (Exception e)
                    {

                        _logger.Info($"Publish message failed: {e.Message}");
                    }
                }
            }
        }

        protected bool shouldSkip(OutboundMessageCommand command)
        {
            DateTime? timestamp = null;
            string key = OUTBOUND_MESSAGE_CACHE_KEY_PREFIX + command.Destination.ID.ToString();
            if (_cache.HasKey(key))
            {
                timestamp = _cache.Get<DateTime>(key);
            }
            if (timestamp == null)
            {
                return false;
            }

            // A stamp at 12:00:00 skips a call at 12:00:30; at 12:01:00 it is exactly 60 seconds
            // old, counts as expired, and is deleted so the lookup runs.
            if (timestamp <= DateTime.Now.AddSeconds(-1 * _skipCheckSec))
            {
                _cache.Delete(key);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Virtual, so a subclass can choose the message another way.
        /// </summary>
        protected virtual OutboundSMS getOutboundMessage(Device device)
        {
            return _outboundMessageRepository.getFirst(device.IMEI);
        }

    }
}
