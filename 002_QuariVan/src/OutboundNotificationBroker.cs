using Microsoft.Extensions.Configuration;
using NLog;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace QuariVan
{
    /// <summary>
    /// Consumes outbound "message pending" notifications from a fanout exchange. Each subscriber
    /// binds its own named queue to that exchange and receives every parsed notification, so the
    /// pending message can be handled without waiting out a poll interval.
    ///
    /// Without the broker enabled and a host name configured the broker stays disabled and
    /// subscribers keep relying on polling.
    /// </summary>
    public class OutboundNotificationBroker : IOutboundNotificationBroker, IDisposable
    {
        private const string DEFAULT_EXCHANGE_NAME = "daltelio_outbound";
        private const string MODEL_OUTBOUND_MESSAGE_PENDING = "OutboundMessagePending";
        /// <summary>
        /// Used both as the first delay and as the period, so after a failed eager connect the
        /// first retry comes 10 s later.
        /// </summary>
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(10);

        private readonly IConfiguration _config;
        private readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _exchangeName;
        private readonly bool _enabled;

        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly object _subscriptionsLock = new object();
        private readonly object _reconnectLock = new object();

        /// <summary>
        /// Volatile because the timer thread replaces the connection while Subscribe and
        /// TryStartConsumer read it on other threads.
        /// </summary>
        private volatile IConnection _connection;
        private readonly Timer _connectionTimer;

        private class Subscription
        {
            public string QueueName;
            public Action<OutboundMessagePendingNotification> OnPending;
            public IModel Channel;
        }

        public OutboundNotificationBroker(IConfiguration config)
        {
            _config = config;

            _exchangeName = string.IsNullOrEmpty(_config["mq_outbound_exchangename"])
                ? DEFAULT_EXCHANGE_NAME : _config["mq_outbound_exchangename"];

            bool parsed;
            // Both conditions are needed: a missing or unparsable flag counts as false, and an
            // empty host name disables the broker even when the flag is "true".
            _enabled = bool.TryParse(_config["mq_outbound_enabled"], out parsed) && parsed &&
                       !string.IsNullOrEmpty(_config["mq_outbound_hostname"]);

            if (!_enabled)
            {
                _logger.Info("Outbound MQ notifications disabled; using polling only");
                return;
            }

            // Connect eagerly; the timer retries on failure and restarts lost consumers.
            EnsureConnection();

            // The timer exists only when enabled, so Dispose has to tolerate a null timer.
            _connectionTimer = new Timer(_ => EnsureConnection(), null, ReconnectInterval, ReconnectInterval);
        }

        public bool Enabled => _enabled;

        public void Subscribe(string queueName, Action<OutboundMessagePendingNotification> onPending)
        {
            // When disabled, the subscription is not recorded at all, so the callback never fires.
            if (!_enabled) return;

            if (string.IsNullOrEmpty(queueName))
                throw new ArgumentException("Outbound notification queue name is empty; refusing to subscribe", nameof(queueName));

            var subscription = new Subscription { QueueName = queueName, OnPending = onPending };
            lock (_subscriptionsLock)
            {
                // Two services reusing a queue name would silently interleave-steal notifications,
                // the exact cross-service theft the dedicated queue exists to prevent.
                foreach (var existing in _subscriptions)
                    if (string.Equals(existing.QueueName, queueName, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            $"Outbound notification queue '{queueName}' is already subscribed; each service needs its own queue");

                _subscriptions.Add(subscription);
            }
            // Runs outside the lock. If no connection is up yet, Channel stays null and the next
            // tick starts this consumer.
            TryStartConsumer(subscription);
        }

        /// <summary>
        /// (Re)connects to the broker and (re)starts any consumers that lost their channel. Safe
        /// to call repeatedly: a failure is logged and left for the next tick to retry.
        /// </summary>
        private void EnsureConnection()
        {
            if (!_enabled) return;
            // A tick that overlaps a reconnect still in progress is skipped rather than queued
            // behind it.
            if (!Monitor.TryEnter(_reconnectLock)) return;
            try
            {
                if (_connection == null || !_connection.IsOpen)
                {
                    // The new connection is created before the swap. If this throws, _connection
                    // keeps its old value and the catch below logs it.
                    var fresh = CreateConnection();
                    var previous = _connection;
                    _connection = fresh;

                    // Nulling every channel makes the scan below restart all consumers on the new
                    // connection.
                    lock (_subscriptionsLock)
                        foreach (var subscription in _subscriptions)
                            subscription.Channel = null;   // channels were bound on the old connection

                    try { previous?.Dispose(); } catch { }
                    _logger.Info($"Outbound notification broker connected to {_config["mq_outbound_hostname"]}");
                }

                List<Subscription> pending;
                lock (_subscriptionsLock)
                    pending = _subscriptions.FindAll(s => s.Channel == null || !s.Channel.IsOpen);
                foreach (var subscription in pending)
                    TryStartConsumer(subscription);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Outbound notification broker (re)connect failed, retrying in {ReconnectInterval.TotalSeconds}s: {ex.Message}");
            }
            finally
            {
                Monitor.Exit(_reconnectLock);
            }
        }

        private void TryStartConsumer(Subscription subscription)
        {
            // Local copy, since the timer may swap _connection during this call.
            var connection = _connection;
            if (connection == null || !connection.IsOpen) return;

            try
            {
                var channel = connection.CreateModel();
                // Declared on every start so the exchange exists whichever side comes up first.
                // The declared arguments must match any existing declaration or the broker rejects
                // them.
                channel.ExchangeDeclare(_exchangeName, ExchangeType.Fanout, durable: true);

                // One non-durable, auto-deleted queue per consuming service. The stable name keeps
                // each service on its own queue; callers are responsible for choosing names unique
                // to their service.
                channel.QueueDeclare(subscription.QueueName, durable: false, exclusive: false, autoDelete: true);
                // A fanout exchange ignores the routing key, so it is empty.
                channel.QueueBind(subscription.QueueName, _exchangeName, string.Empty);

                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (sender, args) => HandleDelivery(subscription, args);
                // With autoAck, a delivery is removed as soon as it is sent. A notification whose
                // handler fails is not redelivered.
                channel.BasicConsume(subscription.QueueName, autoAck: true, consumer);

                // Set only after BasicConsume succeeds, so a start that fails partway is retried
                // on the next tick.
                subscription.Channel = channel;
                _logger.Info($"Consuming outbound notifications on queue '{subscription.QueueName}' bound to '{_exchangeName}'");
            }
            catch (Exception ex)
            {
                // Leaving Channel null marks this consumer for another attempt on the next tick.
                subscription.Channel = null;
                _logger.Warn($"Failed to start outbound notification consumer on '{subscription.QueueName}': {ex.Message}");
            }
        }

        private void HandleDelivery(Subscription subscription, BasicDeliverEventArgs args)
        {
            try
            {
                // A malformed JSON body makes Parse throw; the catch below logs it and drops the
                // delivery.
                var notification = Parse(Encoding.UTF8.GetString(args.Body.ToArray()));
                if (notification == null) return;   // not ours (e.g. another publisher shares the exchange)
                subscription.OnPending(notification);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Failed handling outbound notification on '{subscription.QueueName}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parses the notification payload. Returns null for a payload that is not an
        /// OutboundMessagePending event or has no valid outbound message id.
        /// </summary>
        public static OutboundMessagePendingNotification Parse(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;

            var data = JObject.Parse(body);
            // Case-sensitive match on the model name; any other model is ignored.
            if (data["model"]?.ToString() != MODEL_OUTBOUND_MESSAGE_PENDING) return null;

            // JToken.ToString accepts the id either as a number or as a numeric string. Example:
            // {"model":"OutboundMessagePending","outboundMessageId":42} gives OutboundMessageId 42
            // and DeviceId null.
            if (!int.TryParse(data["outboundMessageId"]?.ToString(), out var outboundMessageId)) return null;

            var notification = new OutboundMessagePendingNotification { OutboundMessageId = outboundMessageId };
            // The device id is optional; a missing or non-integer value leaves it null instead of
            // rejecting the payload.
            if (int.TryParse(data["deviceId"]?.ToString(), out var deviceId))
                notification.DeviceId = deviceId;

            return notification;
        }

        private IConnection CreateConnection()
        {
            var factory = new ConnectionFactory
            {
                HostName = _config["mq_outbound_hostname"],
                UserName = _config["mq_outbound_user"],
                Password = _config["mq_outbound_pass"],
                VirtualHost = string.IsNullOrEmpty(_config["mq_outbound_vhost"]) ? "/" : _config["mq_outbound_vhost"],
                Port = int.TryParse(_config["mq_outbound_port"], out var port) ? port : 5672,
                RequestedHeartbeat = TimeSpan.FromSeconds(30),
                AutomaticRecoveryEnabled = true,
                TopologyRecoveryEnabled = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(10)
            };

            if (bool.TryParse(_config["mq_outbound_ssl"], out var ssl) && ssl)
            {
                // The server name is set to the host name so the certificate is checked against
                // the host that was dialled.
                factory.Ssl = new SslOption { Enabled = true, ServerName = factory.HostName };
            }

            return factory.CreateConnection();
        }

        public void Dispose()
        {
            // Disposed first so no new timer tick starts a reconnect during teardown.
            _connectionTimer?.Dispose();
            lock (_subscriptionsLock)
            {
                foreach (var subscription in _subscriptions)
                {
                    try { subscription.Channel?.Dispose(); } catch { }
                }
                _subscriptions.Clear();
            }
            try { _connection?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Parsed RabbitMQ payload for the outbound "work is pending" notification.
    /// </summary>
    public class OutboundMessagePendingNotification
    {
        public int OutboundMessageId;
        public int? DeviceId;
    }
}
