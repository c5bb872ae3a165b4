/*
 * Keeps an in-memory pool of pending outbound rows, reloaded by a timer, and sends from it when a
 * device's connection calls process. process picks the device's best pooled message, claims its id
 * through the optional dispatch guard, re-reads the row to confirm it is still pending, sends it,
 * then marks it sent and publishes it. The timer thread and callers share the pool, so each change
 * to it takes _messagePoolLock.
 */
namespace QuariVan
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using QuariVan.EF;
    using QuariVan.EFCache;


    public class OutboundMessagePollingService : IOutboundMessageService
    {
        /// <summary>
        /// Defaults to 60 seconds and is used as both due time and period, so the pool stays empty
        /// until the first tick, one interval after construction.
        /// </summary>
        public TimeSpan PollInterval { get; private set; } = TimeSpan.FromSeconds(60);

        protected const string OUTBOUND_MESSAGE_CACHE_KEY_PREFIX = "outbound_message_check_timestamp:";

        protected const int STATUS_SENT = 4;

        protected Timer _messagePoolScheduledTask;
        protected IOutboundMessageRepository _outboundMessageRepository;
        protected ILogger _logger;
        protected IMQ _mq;
        protected IOutboundDispatchGuard _dispatchGuard;
        protected readonly object _messagePoolLock = new object();
        protected List<OutboundSMS> _messagePool = new List<OutboundSMS>();

        public OutboundMessagePollingService(IMQ mq, ILogger logger,
            IOutboundMessageRepository outboundMessageRepository,
            IOutboundDispatchGuard dispatchGuard = null)
        {
            _logger = logger;
            _mq = mq;
            _outboundMessageRepository = outboundMessageRepository;
            _dispatchGuard = dispatchGuard;
            _messagePoolScheduledTask = new Timer(outboundMessagesTimerCallback, null, PollInterval, PollInterval);
        }

        public virtual void process(OutboundMessageCommand command)
        {
            Device d = command.Destination;
            OutboundSMS outboundSMS = getPendingMessageFromMessagePool(d);

            if (outboundSMS == null)
            {
                return;
            }

            // Empty text is never sent: markSent drops it from the pool and sets the row to status
            // 4, without claiming it first.
            if (string.IsNullOrEmpty(outboundSMS.MessageText))
            {
                _logger.Info($"Discarding empty outbound message: {outboundSMS.Msg_ID}, {d.ID}");
                discardPendingMessage(outboundSMS);
                return;
            }

            // A failed claim means another thread is sending this id now; the pooled entry is left
            // for later.
            if (!tryClaim(outboundSMS.Msg_ID))
            {
                return;
            }

            try
            {
                if (dropIfNoLongerPending(outboundSMS.Msg_ID))
                {
                    return;
                }

                // On false the row stays pending and its pooled entry stays, so a later call
                // retries it.
                if (command.send(outboundSMS))
                {
                    pendingMessageSentCallback(outboundSMS, command);
                }
            }
            finally
            {
                // Released in finally so an exception from send cannot leave the id claimed.
                release(outboundSMS.Msg_ID);
            }
        }

        protected bool tryClaim(int msgId)
        {
            return _dispatchGuard == null || _dispatchGuard.TryClaim(msgId);
        }

        /// <summary>
        /// Read again after a claim: another service (a push, or a pool) may have sent the row since
        /// it was read. A row no longer pending is handled, and its pooled copy is dropped.
        /// </summary>
        protected bool dropIfNoLongerPending(int msgId)
        {
            // A row the repository no longer returns as pending is treated as handled; every
            // pooled entry with that id is removed and the caller skips the send.
            if (_outboundMessageRepository.getPending(msgId) != null)
            {
                return false;
            }
            lock (_messagePoolLock) { _messagePool.RemoveAll(o => o.Msg_ID == msgId); }
            return true;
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
            markSent(outboundSMS);
        }

        /// <summary>
        /// Removes the pooled entry and marks the row sent. If a reload removed the entry meanwhile,
        /// the row is still marked.
        /// </summary>
        private void markSent(OutboundSMS outboundSMS)
        {
            lock (_messagePoolLock)
            {
                int index = _messagePool.FindIndex(o => o.Msg_ID == outboundSMS.Msg_ID);
                if (index != -1)
                {
                    _messagePool.RemoveAt(index);
                }
            }

            _outboundMessageRepository.update(outboundSMS.Msg_ID, STATUS_SENT, DateTime.UtcNow);
        }

        public void SetPollInterval(TimeSpan interval)
        {
            PollInterval = interval;
            // Change reschedules the running timer; the next tick comes one full new interval from
            // now.
            _messagePoolScheduledTask.Change(interval, interval);
        }

        protected void outboundMessagesTimerCallback(object state)
        {
            _logger.Info("outboundMessagesTimerCallback start " + DateTime.Now.ToString("dd MMMM yyyy HH:mm:ss"));
            try
            {
                syncOutboundMessages();
            }
            catch (Exception e)
            {
                _logger.Error(e, "outboundMessagesTimerCallback failed");
            }
            _logger.Info("outboundMessagesTimerCallback end " + DateTime.Now.ToString("dd MMMM yyyy HH:mm:ss"));
        }

        public void syncOutboundMessages()
        {
            int pageNo = 1;
            int numMessages = 0;
            DateTime maxDateTime = getMaxDateTimeFromMessagePool();

            lock (_messagePoolLock)
            {
                // The pool is emptied before reloading, so between this and the first merge a
                // process call finds nothing to send.
                _messagePool.Clear();
            }
            // Pages of 1000 are read until one comes back short: 2500 rows give pages of 1000,
            // 1000 and 500.
            do
            {
                List<OutboundSMS> outboundSMSList =
                    _outboundMessageRepository.getPendingMessagesAfter(maxDateTime, pageNo, 1000);
                numMessages = outboundSMSList.Count;
                mergeToMessagePool(outboundSMSList);
                pageNo++;
            }
            while (numMessages >= 1000);
        }

        private DateTime getMaxDateTimeFromMessagePool()
        {
            // Returns a fixed window start, the current UTC time minus five days, whatever the
            // pool holds.
            return DateTime.UtcNow.AddDays(-5);
        }

        protected void mergeToMessagePool(List<OutboundSMS> list)
        {
            lock (_messagePoolLock)
            {
                // Appends without checking for existing ids, unlike addToMessagePool.
                _messagePool.AddRange(list);
            }
        }

        protected void addToMessagePool(OutboundSMS outboundSMS)
        {
            if (outboundSMS == null)
            {
                return;
            }

            lock (_messagePoolLock)
            {
                // Ignores an entry whose Msg_ID is already pooled.
                if (_messagePool.FindIndex(o => o.Msg_ID == outboundSMS.Msg_ID) != -1)
                {
                    return;
                }
                _messagePool.Add(outboundSMS);
            }
        }

        public int MessagePoolLength
        {
            get { return _messagePool.Count; }
        }

        protected OutboundSMS getPendingMessageFromMessagePool(Device device)
        {
            List<OutboundSMS> localPool;
            lock (_messagePoolLock)
            {
                // Copied under the lock so the query runs without holding it; a picked entry may
                // be stale, hence the re-read after claiming.
                localPool = new List<OutboundSMS>(_messagePool);
            }
            // A device without a DeviceType is formatted as a Tramigo.
            EDeviceType deviceType = (EDeviceType)(device.DeviceType != null ? device.DeviceType : (int)EDeviceType.Tramigo);
            string imei = Helper.getFormattedImei(device.IMEI, deviceType);
            // Matches by destination suffix, highest Priority first, then oldest DateCreated: a
            // priority-9 row created at 10:05 beats a priority-5 row created at 10:00.
            return (from m in localPool where m.Destination.EndsWith(imei) orderby m.Priority descending, m.DateCreated select m).FirstOrDefault();
        }

        protected void pendingMessageSentCallback(OutboundSMS outboundSMS, OutboundMessageCommand command)
        {
            // Marked and published even when a reload removed the pooled entry meanwhile.
            markSent(outboundSMS);

            _logger.Info($"Outbound Command Sent: {outboundSMS.Msg_ID}, {command.Destination.ID}, {outboundSMS.MessageText}");
            // A publish failure is only logged; the row is already marked sent and is not resent.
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
