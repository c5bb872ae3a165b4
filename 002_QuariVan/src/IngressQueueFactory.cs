using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Configuration;
using NLog;
using RabbitMQ.Client;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Builds the ingress queue a listener publishes into, per named listener (TeltonikaTCP, Tramigo, ...).
    ///
    /// Backend and sizing are configurable using appsettings keys with the listener name
    /// as prefix and falling back to a single global key:
    /// TeltonikaTCPIngressBackend -> IngressBackend (inline | channel | rabbitmq)
    /// TeltonikaTCPIngressProcessorCount -> IngressProcessorCount
    /// TeltonikaTCPIngressPrefetchCount -> IngressPrefetchCount
    /// IngressQueueCapacity (channel capacity, total across all shards)
    /// IngressDepthLogSeconds (how often the in-process channel queue depth is logged; 0 = off, default)
    /// The RabbitMQ connection is shared and created lazily on first use:
    /// IngressMqHostName / IngressMqPort / IngressMqUser / IngressMqPass / IngressMqVHost / IngressMqSsl
    /// (fall back to the listeners' mq_* keys), IngressExchangeName.
    /// </summary>
    public class IngressQueueFactory : IIngressQueueFactory, IDisposable
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration _config;
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Keyed by queue key and stored as object because T varies. Asking for the same key with a
        /// different T fails on the cast when the cached queue is read back.
        /// </summary>
        private readonly Dictionary<string, object> _inProcessQueues = new Dictionary<string, object>();
        private readonly object _rabbitMqConnectionLock = new object();

        // Opened once at startup, never created per packet.
        private volatile IConnection _rabbitMqConnection;

        // Period for re-checking (and re-establishing, if needed) the RabbitMQ ingress connection.
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(10);
        private Timer _connectionTimer;
        private bool _connectionTimerArmed;
        private volatile bool _disposed;
        private readonly IngressRoutingOptions _routing;
        private readonly Lazy<IngressRouter> _router;

        public IngressQueueFactory(IConfiguration config)
        {
            _config = config;
            _routing = IngressRoutingOptions.Read(config);
            // Built on first use, so no membership is created until a routed broker queue or
            // Router asks for it.
            _router = new Lazy<IngressRouter>(() => new IngressRouter(_routing));
        }

        /// <summary>
        /// The device-membership router that <see cref="RoutedIngressQueue{T}"/> also reads from;
        /// <c>null</c> when <c>IngressRouting</c> is not configured.
        /// </summary>
        public IngressRouter Router
        {
            get
            {
                // Null when no routing targets are configured.
                return _routing.Enabled ? _router.Value : null;
            }
        }

        /// <summary>
        /// Creates a queue that publishes to the shared ingress broker, regardless of
        /// the listener's configured backend.
        /// </summary>
        public IIngressQueue<T> CreateBroker<T>(string name, string queueKey)
        {
            // Defaults to 1 consumer here, while a rabbitmq backend chosen through Create defaults
            // to 4.
            int consumerCount = parseInt(resolve(name, "IngressProcessorCount"), 1);
            int prefetchCount = parseInt(resolve(name, "IngressPrefetchCount"), 10);
            string exchangeName = _config["IngressExchangeName"];
            exchangeName = string.IsNullOrWhiteSpace(exchangeName) ? "tm_gateway_ingress" : exchangeName;

            // Makes the first connection attempt before the queue prepares for publishing. A
            // failure is retried by the timer.
            ArmRabbitMqConnection();
            return NewRabbitMqQueue<T>(queueKey, consumerCount, exchangeName, prefetchCount);
        }

        public IIngressQueue<T> Create<T>(string name, string queueKey = null)
        {
            // The queue key defaults to the listener name.
            queueKey = string.IsNullOrWhiteSpace(queueKey) ? name : queueKey;
            string backend = resolve(name, "IngressBackend");
            // Trimmed and compared in lower case. An empty value means inline.
            backend = string.IsNullOrWhiteSpace(backend) ? "inline" : backend.Trim().ToLowerInvariant();

            switch (backend)
            {
                case "inline":
                case "channel":
                    // In-process backends stay on this server, so routing settings only produce a
                    // warning here.
                    if (_routing.Enabled)
                        _logger.Warn($"IngressRouting is configured but {name} uses the in-process '{backend}' backend, which cannot reach another server; {name} is not routed.");
                    // In-process queues are cached per queue key and shared. Broker queues are
                    // built anew on every call.
                    return GetOrCreateInProcessQueue<T>(backend, name, queueKey);

                case "rabbitmq":
                {
                    int consumerCount = parseInt(resolve(name, "IngressProcessorCount"), 4);
                    int prefetchCount = parseInt(resolve(name, "IngressPrefetchCount"), 10);
                    string configuredExchange = _config["IngressExchangeName"];
                    string exchangeName = string.IsNullOrWhiteSpace(configuredExchange) ? "tm_gateway_ingress" : configuredExchange;

                    // Created lazily, but only when RabbitMQ is actually selected. Opened and then
                    // kept open by the application rather than per publish, as this is a stable
                    // server-to-cluster link; the timer below re-establishes connection if rabbitmq goes down.
                    ArmRabbitMqConnection();

                    if (!_routing.Enabled)
                        return NewRabbitMqQueue<T>(queueKey, consumerCount, exchangeName, prefetchCount);

                    // One queue per routing target, keyed by the target's name, all on the same exchange.
                    var perLocale = new Dictionary<string, IIngressQueue<T>>();
                    foreach (IngressRouteTarget target in _routing.Targets)
                    {
                        // Example: queue key "TeltonikaTCP" and target "north" give
                        // "TeltonikaTCP.north".
                        string targetQueueKey = queueKey + "." + target.Name;
                        perLocale[target.Name] = NewRabbitMqQueue<T>(targetQueueKey, consumerCount, exchangeName, prefetchCount);
                    }
                    return new RoutedIngressQueue<T>(queueKey, _router.Value, perLocale, _routing.LocalTarget,
                        name == IngressRouter.SHORT_IMEI_QUEUE_NAME);
                }

                default:
                    // An unknown backend fails when the queue is created, not when the first
                    // packet arrives.
                    throw new NotSupportedException($"Unknown ingress backend '{backend}' for '{name}'");
            }
        }

        private RabbitMqIngressQueue<T> NewRabbitMqQueue<T>(string queueKey, int consumerCount, string exchangeName, int prefetchCount)
        {
            // Passes a getter rather than the connection itself, so the queue picks up a
            // connection rebuilt later.
            var queue = new RabbitMqIngressQueue<T>(queueKey, consumerCount, getRabbitMqConnection, exchangeName, prefetchCount);
            queue.PrepareForPublishing();
            return queue;
        }

        private IIngressQueue<T> GetOrCreateInProcessQueue<T>(string backend, string name, string queueKey)
        {
            lock (_cacheLock)
            {
                object existing;
                // The first caller's backend and sizing win for a given key. Later settings for
                // that key are ignored.
                if (_inProcessQueues.TryGetValue(queueKey, out existing))
                    return (IIngressQueue<T>)existing;

                IIngressQueue<T> queue;
                if (backend == "inline")
                {
                    queue = new InlineIngressQueue<T>();
                }
                else
                {
                    // For the channel backend the processor count becomes the shard count, with
                    // one consumer per shard.
                    int consumerCount = parseInt(resolve(name, "IngressProcessorCount"), 1);
                    int capacity = parseInt(resolve(name, "IngressQueueCapacity"), 4096);
                    int depthLogSeconds = parseInt(resolve(name, "IngressDepthLogSeconds"), 0);
                    queue = new ChannelIngressQueue<T>(queueKey, consumerCount, capacity, depthLogSeconds);
                }
                _inProcessQueues[queueKey] = queue;
                return queue;
            }
        }

        private IConnection getRabbitMqConnection()
        {
            // May be null before the first connect or after a failed rebuild.
            return _rabbitMqConnection;
        }

        /// <summary>
        /// Opens the shared ingress connection once at startup (if it is not already open),
        /// then re-checks it on a timer so a dropped connection is re-established. Safe to
        /// call repeatedly — the timer is only started on the first call. Callers keep
        /// publishing; a message published while the connection is down fails and is logged
        /// by the publish path.
        /// </summary>
        private void ArmRabbitMqConnection()
        {
            lock (_rabbitMqConnectionLock)
            {
                // Only the flag is set under the lock. The connect runs outside it because
                // EnsureRabbitMqConnection takes the same lock.
                if (_connectionTimerArmed || _disposed)
                    return;
                _connectionTimerArmed = true;
            }

            // The first attempt runs synchronously on the caller. A failure is only logged, and
            // the timer retries it.
            EnsureRabbitMqConnection();
            _connectionTimer = new Timer(_ =>
            {
                EnsureRabbitMqConnection();
            }, null, ReconnectInterval, ReconnectInterval);
        }

        /// <summary>
        /// Periodic supervision of the ingress connection's lifecycle: leaves the library's
        /// own automatic recovery alone while the connection is open or mid-recovery, but
        /// rebuilds it when the app closed it or recovery failed.
        /// </summary>
        private void EnsureRabbitMqConnection()
        {
            if (_disposed)
                return;
            IConnection current = _rabbitMqConnection;
            if (current != null && current.IsOpen)
                return; // healthy
            // Uses TryEnter so a tick never queues behind a slow connect or a concurrent Dispose.
            // It just skips this round.
            if (!Monitor.TryEnter(_rabbitMqConnectionLock))
                return; // a rebuild or recovery is in progress, check again next tick
            try
            {
                // Checked again under the lock, because Dispose may have run between the first
                // check and taking the lock.
                if (_disposed)
                    return;

                if (_rabbitMqConnection != null)
                {
                    if (_rabbitMqConnection.IsOpen)
                        return;

                    // Automatic recovery only stops on purpose when the application closed the
                    // connection itself; otherwise it is still reconnecting, and a second
                    // connection on top of it would just fight it.
                    ShutdownEventArgs reason = _rabbitMqConnection.CloseReason;
                    if (reason == null || reason.Initiator != ShutdownInitiator.Application)
                    {
                        _logger.Warn("Ingress RabbitMQ connection is not open; automatic recovery is in progress, keeping it. Reason: " + (reason == null ? "(none yet)" : reason.ToString()));
                        return;
                    }

                    // Closed by the app and recovery will not bring it back.
                    _logger.Warn("Ingress RabbitMQ connection was closed by the application and will not self-recover; building a new one.");
                    // Errors from the dead connection are ignored because it is being replaced
                    // anyway.
                    try { _rabbitMqConnection.Dispose(); } catch { }
                    _rabbitMqConnection = null;
                }

                _rabbitMqConnection = buildRabbitMqConnection();
                _logger.Info("Ingress RabbitMQ connection established.");
            }
            catch (Exception ex)
            {
                // Left null so the next tick builds it again.
                _rabbitMqConnection = null;
                _logger.Error("Failed establishing ingress RabbitMQ connection, will retry in " + ReconnectInterval.TotalSeconds + "s: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_rabbitMqConnectionLock);
            }
        }

        private IConnection buildRabbitMqConnection()
        {
            string hostname = firstNonEmpty(_config["IngressMqHostName"], _config["mq_hostname"]);
            string port = firstNonEmpty(_config["IngressMqPort"], _config["mq_port"]);
            string user = firstNonEmpty(_config["IngressMqUser"], _config["mq_user"]);
            string pass = firstNonEmpty(_config["IngressMqPass"], _config["mq_pass"]);
            string vhost = firstNonEmpty(_config["IngressMqVHost"], _config["mq_vhost"]);
            // A missing or unparsable value means no TLS.
            bool.TryParse(firstNonEmpty(_config["IngressMqSsl"], _config["mq_ssl"]), out bool ssl);

            // A port that is not a number throws here. EnsureRabbitMqConnection logs it and
            // retries on every tick.
            var factory = new ConnectionFactory
            {
                HostName = hostname,
                Port = port == null ? AmqpTcpEndpoint.UseDefaultPort : Convert.ToInt32(port),
                UserName = user,
                Password = pass,
                VirtualHost = vhost,
                DispatchConsumersAsync = true,
                AutomaticRecoveryEnabled = true,
                TopologyRecoveryEnabled = true,
                NetworkRecoveryInterval = TimeSpan.FromSeconds(10),
                RequestedHeartbeat = TimeSpan.FromSeconds(30)
            };
            if (ssl)
            {
                factory.Ssl = new SslOption { Enabled = true, ServerName = hostname };
            }
            // The client-provided name shows up on the broker's connection list.
            return factory.CreateConnection("quarivan-ingress");
        }

        public void Dispose()
        {
            // Set first so a timer tick already running returns early instead of building a new
            // connection.
            _disposed = true;

            if (_router.IsValueCreated)
            {
                try
                {
                    _router.Value.Dispose();
                }
                catch
                {
                }
            }
            try
            {
                _connectionTimer?.Dispose();
            }
            catch { }
            // Taking the lock waits for a rebuild in progress, which then sees _disposed and
            // stops.
            lock (_rabbitMqConnectionLock)
            {
                try
                {
                    _rabbitMqConnection?.Dispose();
                }
                catch
                {
                }
                _rabbitMqConnection = null;
            }
        }

        /// <summary>
        /// First key that has a value, or null.
        /// IConfiguration returns an empty string (not null) for a missing key, so a plain
        /// c1 ?? c2 ?? c3 chain never reaches the fallback.
        /// </summary>
        private static string firstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return null;
        }

        private string resolve(string name, string key)
        {
            // Example: name "Tramigo" and key "IngressBackend" read "TramigoIngressBackend" first,
            // then "IngressBackend".
            string perListener = _config[name + key];
            return !string.IsNullOrWhiteSpace(perListener) ? perListener : _config[key];
        }

        private static int parseInt(string value, int defaultValue)
        {
            // Zero, negative or unparsable values fall back to the default, so a setting of 0
            // cannot override a positive default.
            return int.TryParse(value, out int parsed) && parsed > 0 ? parsed : defaultValue;
        }
    }
}
