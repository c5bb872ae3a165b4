using System;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
	public class MqOutboundMessageService : OutboundMessagePollingService
	{
		/// <summary>
		/// Status value written to the repository once a command has been handed to an open
		/// connection.
		/// </summary>
		private const int STATUS_SENT = 4;

		private readonly IOutboundNotificationBroker _broker;

		private readonly IDeviceConnectionRegistry _connectionRegistry;

		private readonly string _queueName;

		public MqOutboundMessageService(IMQ mq, ILogger logger, IOutboundMessageRepository outboundMessageRepository, IOutboundNotificationBroker broker, string queueName, IDeviceConnectionRegistry connectionRegistry = null, IOutboundDispatchGuard dispatchGuard = null)
			: base(mq, logger, outboundMessageRepository, dispatchGuard)
		{
			_broker = broker;
			_connectionRegistry = connectionRegistry;
			_queueName = queueName;
			// Subscribes in the constructor, so notifications can arrive before a derived
			// constructor has finished.
			_broker.Subscribe(_queueName, onOutboundMessagePending);
		}

		public string QueueName => _queueName;

		private void onOutboundMessagePending(OutboundMessagePendingNotification notification)
		{
			// A null result means the message is no longer pending, so the notification is
			// ignored.
			OutboundSMS outboundSMS = _outboundMessageRepository.getPending(notification.OutboundMessageId);
			if (outboundSMS != null)
			{
				deliverPending(outboundSMS);
			}
		}

		/// <summary>
		/// Pushes the command straight down the device's open connection when one is
		/// registered; otherwise adds it to the message pool.
		/// </summary>
		protected virtual void deliverPending(OutboundSMS message)
		{
			if (!tryPush(message))
			{
				addToMessagePool(message);
			}
		}

		private bool tryPush(OutboundSMS message)
		{
			// Without a registry every command goes to the pool.
			if (_connectionRegistry == null || string.IsNullOrEmpty(message.Destination))
			{
				return false;
			}
			var connection = _connectionRegistry.GetReachable(message.Destination);
			if (connection == null)
			{
				return false;
			}
			// If the message cannot be claimed, it is being handled elsewhere; treat it as done.
			if (!tryClaim(message.Msg_ID))
			{
				return true;
			}
			try
			{
				if (dropIfNoLongerPending(message.Msg_ID))
				{
					return true;
				}
				if (!connection.Send(message))
				{
					// A false Send falls back to the pool; the claim is still released in finally.
					return false;
				}
				_outboundMessageRepository.update(message.Msg_ID, STATUS_SENT, DateTime.UtcNow);
				// A copy an earlier reload put in the pool would otherwise go out again on the device's next packet.
				lock (_messagePoolLock) { _messagePool.RemoveAll(o => o.Msg_ID == message.Msg_ID); }
				_logger.Info(string.Format("Outbound Command Pushed: {0}, {1}, {2}", message.Msg_ID, message.Destination, message.MessageText));
				try
				{
					// Publishing is separate from delivery: the message is already marked sent, so
					// a publish failure is only logged.
					_mq.PublishMessage(connection.Device, message);
				}
				catch (Exception ex)
				{
					_logger.Info(string.Format("Publish message failed: {0}", ex.Message));
				}
				return true;
			}
			catch (Exception ex)
			{
				_logger.Warn(string.Format("Outbound push failed for {0} ({1}): {2}", message.Destination, message.Msg_ID, ex.Message));
				return false;
			}
			finally
			{
				// Runs on every path after a successful claim, including the early false return,
				// so a claim is never held after this method.
				release(message.Msg_ID);
			}
		}
	}
}
