/*
 * Serves pending outbound messages from an in-memory pool instead of querying the database on each
 * connection. A timer rebuilds the pool from the repository every minute. process picks the
 * highest-priority, oldest pending message for the connecting device and claims its ID through the
 * optional dispatch guard. It then sends the message, and on success the callback removes it from
 * the pool, marks it sent in the repository and publishes it to the queue. The pool is shared
 * across threads: it is changed only under _messagePoolLock, and lookups work on a copy taken
 * under that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Variant of OutboundMessageService that keeps pending messages in an in-memory pool,
    /// which is resynced from the database periodically.
    /// </summary>
    public class OutboundMessagePollingService : IOutboundMessageService
    {
        protected const string OUTBOUND_MESSAGE_CACHE_KEY_PREFIX = "outbound_message_check_timestamp:";
        private const int STATUS_SENT = 4;

        protected Timer _messagePoolScheduledTask;
        protected IOutboundMessageRepository _outboundMessageRepository;
        protected readonly object _messagePoolLock = new object();
        /// <summary>
        /// Holds pending messages for every device at once, not just one device; it is modified
        /// only inside _messagePoolLock.
        /// </summary>
        protected List<OutboundSMS> _messagePool = new List<OutboundSMS>();
        protected ILogger _logger;
        protected IMQ _mq;
        protected IOutboundDispatchGuard _dispatchGuard;



        public OutboundMessagePollingService(IMQ mq, ILogger logger, IOutboundMessageRepository outboundMessageRepository, IOutboundDispatchGuard dispatchGuard = null)
        {
            _logger = logger;
            _mq = mq;
            _outboundMessageRepository = outboundMessageRepository;
            _dispatchGuard = dispatchGuard;
            // The first sync fires 60 seconds after construction and then every 60 seconds, so a
            // new instance's pool stays empty until then unless syncOutboundMessages is called
            // directly.
            _messagePoolScheduledTask = new Timer(
                new TimerCallback(outboundMessagesTimerCallback), null, 60000, 60000
            );
        }

        public virtual void process(OutboundMessageCommand command)
        {
            Device device = command.Destination;
            // Null means no pooled message targets this device, and processing ends without
            // touching the repository.
            OutboundSMS outboundSMS = getPendingMessageFromMessagePool(device);

            if (outboundSMS == null)
            {
                return;
            }

            // Empty text is never sent, but it is marked with status 4 and dropped from the pool;
            // otherwise it would be selected again on every call and block the device's later
            // messages.
            if (String.IsNullOrEmpty(outboundSMS.MessageText))
            {
                _logger.Info($"Discarding empty outbound message: {outboundSMS.Msg_ID}, {device.ID}");
                discardPendingMessage(outboundSMS);
                return;
            }

            // When no guard is configured, tryClaim always succeeds, so duplicate protection
            // exists only when a guard was passed to the constructor.
            if (!tryClaim(outboundSMS.Msg_ID))
            {
                return; // concurrent process() won the race; do not send duplicate
            }

            try
            {
                // A failed send leaves the message in the pool with its status unchanged, so the
                // next process call for this device picks it again.
                if (command.send(outboundSMS))
                {
                    pendingMessageSentCallback(outboundSMS, command);
                }
            }
            finally
            {
                // Release runs in finally, so a send or callback that throws cannot leave the ID
                // claimed; a stuck claim would block that message on every later attempt.
                release(outboundSMS.Msg_ID);
            }
        }

        protected bool tryClaim(int msgId)
        {
            return _dispatchGuard == null || _dispatchGuard.TryClaim(msgId);
        }

        protected void release(int msgId)
        {
            if (_dispatchGuard != null)
            {
                _dispatchGuard.Release(msgId);
            }
        }

        protected void discardPendingMessage(OutboundSMS outboundSMS)
        {
            lock (_messagePoolLock)
            {
                int indx = _messagePool.FindIndex(
                    o => o.Msg_ID == outboundSMS.Msg_ID
                );

                if (indx != -1)
                {
                    _messagePool.RemoveAt(indx);
                }
            }

            // The repository is updated even when the message had already left the pool.
            _outboundMessageRepository.update(outboundSMS.Msg_ID, STATUS_SENT, DateTime.UtcNow);
        }

        /// <summary>
        /// Intervally check if any new messages from the DB to reduce the wait time until retrieval of the first message.
        /// </summary>
        protected void outboundMessagesTimerCallback(object state)
        {
            syncOutboundMessages();
        }

        /// <summary>
        /// Clears the pool first, then reloads it in pages of 1000, and any page shorter than 1000
        /// ends the loop. For example, 2500 rows arrive as pages of 1000, 1000 and 500, while 2000
        /// rows need a third query that returns 0. Between the clear and the reload, process sees
        /// an empty or partial pool.
        /// </summary>
        public void syncOutboundMessages()
        {
            int page = 1;
            int rowCount = 0;
            DateTime maxDateTime = getMaxDateTimeFromMessagePool();

            lock (_messagePoolLock)
            {
                _messagePool.Clear();
            }

            do
            {
                List<OutboundSMS> messages = _outboundMessageRepository.getPendingMessagesAfter(maxDateTime, page, 1000);
                rowCount = messages.Count;
                mergeToMessagePool(messages);
                page++;
            }
            while (rowCount >= 1000);
        }

        /// <summary>
        /// Return the maximum age of message in the pool to sync.
        /// Messages older than this time will not be added to pool.
        /// </summary>
        /// <returns></returns>
        private DateTime getMaxDateTimeFromMessagePool()
        {
            // A fixed five-day window measured back from now in UTC; the pool's contents are never
            // consulted.
            return DateTime.UtcNow.AddDays(-5);
        }

        /// <summary>
        /// Appends without any duplicate-ID check, unlike addToMessagePool.
        /// </summary>
        protected void mergeToMessagePool(List<OutboundSMS> list)
        {
            lock (_messagePoolLock)
            {
                _messagePool.AddRange(list);
            }
        }

        /// <summary>
        /// Ignores null and skips any message whose Msg_ID is already pooled, so this path adds
        /// each message at most once.
        /// </summary>
        protected void addToMessagePool(OutboundSMS outboundSMS)
        {
            if (outboundSMS == null)
            {
                return;
            }

            lock (_messagePoolLock)
            {
                int indx = _messagePool.FindIndex(
                    o => o.Msg_ID == outboundSMS.Msg_ID
                );

                if (indx != -1)
                {
                    return;
                }

                _messagePool.Add(outboundSMS);
            }
        }

        protected OutboundSMS getPendingMessageFromMessagePool(Device device)
        {
            List<OutboundSMS> messagePoolClone;

            lock (_messagePoolLock)
            {
                messagePoolClone = new List<OutboundSMS>(_messagePool);
            }

            // A device with no type is treated as eTramigo when its IMEI is formatted. The match
            // uses EndsWith, so a Destination that has extra characters before the formatted IMEI
            // still matches.
            EDeviceType deviceType = (device.DeviceType.HasValue ? (EDeviceType)device.DeviceType.Value : EDeviceType.eTramigo);
            string imei = Helper.getFormattedImei(device.IMEI, deviceType);

            // The highest Priority wins, and ties go to the earliest DateCreated. For example,
            // priorities 9 and 5 give the 9, and two messages of priority 9 give the older one.
            return messagePoolClone
                .Where(m => m.Destination.EndsWith(imei))
                .OrderByDescending(m => m.Priority)
                .ThenBy(m => m.DateCreated)
                .FirstOrDefault();
        }


        protected void pendingMessageSentCallback(OutboundSMS outboundSMS, OutboundMessageCommand command)
        {
            bool inPool;

            lock (_messagePoolLock)
            {
                int indx = _messagePool.FindIndex(
                    o => o.Msg_ID == outboundSMS.Msg_ID
                );

                // A missing entry means another path already handled this message or a sync
                // cleared the pool; it is still marked sent but not published twice.
                inPool = indx != -1;

                if (inPool)
                {
                    _messagePool.RemoveAt(indx);
                }
            }

            // The message is marked sent whether or not the entry was found, because delivery
            // already succeeded.
            _outboundMessageRepository.update(outboundSMS.Msg_ID, STATUS_SENT, DateTime.UtcNow);

            if (!inPool)
            {
                // Already removed from the pool; do not publish again.
                return;
            }

            _logger.Info($"Outbound Command Sent: {outboundSMS.Msg_ID}, {command.Destination.ID}, {outboundSMS.MessageText}");

            try
            {
                // A publish failure is only logged; the message stays marked sent and out of the
                // pool.
                _mq.PublishMessage(command.Destination, outboundSMS);
            }
            catch (Exception ex)
            {
                _logger.Info($"Publish message failed: {ex.Message}");
            }
        }

        public int MessagePoolLength => _messagePool.Count;
    }
}
