/*
 * Turns configuration into ingress queues. Create reads each queue's backend name, preferring keys
 * prefixed with the queue name, then returns either a shared in-process queue or a new
 * RabbitMQ-backed queue. In-process queues are cached per queue key under a lock, so the first
 * Create for a key fixes its backend type and settings. RabbitMQ queues receive a delegate that
 * reads one shared connection. A timer re-checks that connection every ten seconds, creating it
 * when it is absent or was closed by the application, and otherwise leaving recovery to the client
 * library.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Configuration;
using NLog;
using RabbitMQ.Client;

namespace QuariVan
{
    /// <summary>
    /// Builds <see cref="IIngressQueue{T}"/> instances according to the
    /// per-queue config. Per-queue keys (prefixed with the queue name) take
    /// precedence over global keys, so each ingress type can run its own
    /// backend. Repeated <see cref="Create{T}"/> calls per in-process backend
    /// share one queue per <c>queueKey</c>; the RabbitMQ backend shares a
    /// single connection that is re-established periodically when lost.
    /// <para>
    /// Config (prefix-first, global-fallback):
    /// <c>{name}IngressBackend</c> / <c>IngressBackend</c> (default "inline"),
    /// <c>{name}IngressProcessorCount</c> / <c>IngressProcessorCount</c>
    /// (default 1 for Channel, 4 for RabbitMQ), <c>{name}IngressQueueCapacity</c>
    /// / <c>IngressQueueCapacity</c> for the Channel total bound, and
    /// <c>{name}IngressPrefetchCount</c> / <c>IngressPrefetchCount</c> for the
    /// RabbitMQ consumer prefetch.
    /// </para>
    /// </summary>
    public class IngressQueueFactory : IIngressQueueFactory, IDisposable
    {
        private static readonly TimeSpan ReconnectInterval = TimeSpan.FromSeconds(10);

        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration _config;
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Keyed by queueKey, holding an IIngressQueue&lt;T&gt; of whatever T first created the
        /// entry; requesting the same key with another T fails the cast.
        /// </summary>
        private readonly Dictionary<string, object> _inProcessQueues = new Dictionary<string, object>();
        private readonly object _rabbitMqConnectionLock = new object();
        /// <summary>
        /// Volatile so the lock-free reads see the latest instance; it is null while no connection
        /// exists.
        /// </summary>
        private volatile IConnection _rabbitMqConnection;
        private Timer _connectionTimer;
        /// <summary>
        /// Guarded by _rabbitMqConnectionLock so that arming happens once per factory.
        /// </summary>
        private bool _connectionTimerArmed;
        private volatile bool _disposed;

        public IngressQueueFactory(IConfiguration config)
        {
            _config = config;
        }

        /// <param name="name">Name looked up for per-queue config keys (e.g.
        /// "LocationReport" reads "LocationReportIngressBackend").</param>
        /// <param name="queueKey">Key the queue is shared under in-process and
        /// the queue name handed to the RabbitMQ backend. Defaults to
        /// <paramref name="name"/>.</param>
        public IIngressQueue<T> Create<T>(string name, string queueKey = null)
        {
            queueKey = string.IsNullOrWhiteSpace(queueKey) ? name : queueKey;
            string backendRaw = resolve(name, "IngressBackend");
            // Backend names are trimmed and lower-cased, so " Channel " selects channel; a blank
            // or missing value falls back to inline.
            string backend = string.IsNullOrWhiteSpace(backendRaw) ? "inline" : backendRaw.Trim().ToLowerInvariant();
            switch (backend)
            {
                case "inline":
                case "channel":
                    return getOrCreateInProcessQueue<T>(backend, name, queueKey);
                case "rabbitmq":
                    {
                        // Processor count and prefetch must be positive integers; anything else
                        // yields 4 and 10.
                        var count = parseInt(resolve(name, "IngressProcessorCount"), 4);
                        var prefetch = parseInt(resolve(name, "IngressPrefetchCount"), 10);
                        var exchangeName = _config["IngressExchangeName"];
                        if (string.IsNullOrWhiteSpace(exchangeName))
                        {
                            exchangeName = "tm_gateway_ingress";
                        }
                        // Each rabbitmq Create builds a new queue object, but all of them share
                        // the connection.
                        armRabbitMqConnection();
                        // The getter is passed instead of a connection so queues pick up a rebuilt
                        // one; it returns null until one is established.
                        return new RabbitMqIngressQueue<T>(
                            queueKey,
                            count,
                            getRabbitMqConnection,
                            exchangeName,
                            prefetch);
                    }
                default:
                    throw new NotSupportedException($"Unknown ingress backend '{backend}' for '{name}'");
            }
        }

        #region In-process queue sharing

        private IIngressQueue<T> getOrCreateInProcessQueue<T>(string backend, string name, string queueKey)
        {
            lock (_cacheLock)
            {
                if (_inProcessQueues.TryGetValue(queueKey, out var existing))
                {
                    return (IIngressQueue<T>) existing;
                }
                IIngressQueue<T> created;
                if (backend == "inline")
                {
                    created = new InlineIngressQueue<T>();
                }
                else
                {
                    // These settings only matter on the first creation of a key. A non-positive
                    // depth setting parses to 0, which turns depth logging off.
                    var shardCount = parseInt(resolve(name, "IngressProcessorCount"), 1);
                    var capacity = parseInt(resolve(name, "IngressQueueCapacity"), 4096);
                    var depthLogSeconds = parseInt(resolve(name, "IngressDepthLogSeconds"), 0);
                    created = new ChannelIngressQueue<T>(queueKey, shardCount, capacity, depthLogSeconds);
                }
                _inProcessQueues[queueKey] = created;
                return created;
            }
        }

        #endregion

        #region RabbitMQ connection

        private IConnection getRabbitMqConnection()
        {
            return _rabbitMqConnection;
        }

        private void armRabbitMqConnection()
        {
            lock (_rabbitMqConnectionLock)
            {
                // A disposed factory never arms, and setting the flag under the lock makes
                // concurrent Create calls arm only once.
                if (_connectionTimerArmed || _disposed)
                {
                    return;
                }
                _connectionTimerArmed = true;
            }
            // The first connection attempt runs synchronously on the calling thread; if it fails,
            // the timer retries after ReconnectInterval.
            ensureRabbitMqConnection();
            _connectionTimer = new Timer(_ => ensureRabbitMqConnection(), null, ReconnectInterval, ReconnectInterval);
        }

        private void ensureRabbitMqConnection()
        {
            if (_disposed)
            {
                return;
            }
            // Lock-free fast path: a tick that finds an open connection returns without locking.
            var current = _rabbitMqConnection;
            if (current != null && current.IsOpen)
            {
                return;
            }
            // TryEnter instead of lock, so a tick that overlaps a slow build or Dispose skips
            // rather than queueing behind it.
            if (!Monitor.TryEnter(_rabbitMqConnectionLock))
            {
                return;
            }
            try
            {
                // Checked again under the lock because Dispose may have run after the first check.
                if (_disposed)
                {
                    return;
                }
                if (_rabbitMqConnection != null)
                {
                    if (_rabbitMqConnection.IsOpen)
                    {
                        return;
                    }
                    var closeReason = _rabbitMqConnection.CloseReason;
                    // A connection not closed by the application is left to the client's automatic
                    // recovery; only an application-initiated close is replaced.
                    if (closeReason == null || closeReason.Initiator != ShutdownInitiator.Application)
                    {
                        _logger.Warn("Ingress RabbitMQ connection is not open; automatic recovery is in progress, keeping it. Reason: " + (closeReason == null ? "(none yet)" : closeReason.ToString()));
                        return;
                    }
                    _logger.Warn("Ingress RabbitMQ connection was closed by the application and will not self-recover; building a new one.");
                    try
                    {
                        _rabbitMqConnection.Dispose();
                    }
                    catch
                    {
                    }
                    _rabbitMqConnection = null;
                }
                _rabbitMqConnection = buildRabbitMqConnection();
                _logger.Info("Ingress RabbitMQ connection established.");
            }
            catch (Exception ex)
            {
                // Any failure, including a non-numeric port, leaves the connection null so the
                // next tick builds again.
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
            // Each setting prefers the Ingress-prefixed key and falls back to the shared mq_ key.
            var hostName = firstNonEmpty(_config["IngressMqHostName"], _config["mq_hostname"]);
            var port = firstNonEmpty(_config["IngressMqPort"], _config["mq_port"]);
            var user = firstNonEmpty(_config["IngressMqUser"], _config["mq_user"]);
            var pass = firstNonEmpty(_config["IngressMqPass"], _config["mq_pass"]);
            var vhost = firstNonEmpty(_config["IngressMqVHost"], _config["mq_vhost"]);
            // A missing or unparsable SSL flag leaves ssl false.
            bool.TryParse(firstNonEmpty(_config["IngressMqSsl"], _config["mq_ssl"]), out var ssl);
            // A missing port uses the client's default port, while a non-numeric one throws and is
            // caught in ensureRabbitMqConnection.
            var factory = new ConnectionFactory
            {
                HostName = hostName,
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
                factory.Ssl = new SslOption
                {
                    Enabled = true,
                    ServerName = hostName
                };
            }
            return factory.CreateConnection("quarivan-ingress");
        }

        public void Dispose()
        {
            // Set first so that a running or later ensureRabbitMqConnection and
            // armRabbitMqConnection bail out.
            _disposed = true;
            try
            {
                _connectionTimer?.Dispose();
            }
            catch
            {
            }
            // Taking the lock waits for an in-progress build to finish before disposing its
            // result.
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

        private static string firstNonEmpty(params string[] values)
        {
            foreach (var v in values)
            {
                // Whitespace counts as empty, and null is returned when every value is empty.
                if (!string.IsNullOrWhiteSpace(v))
                {
                    return v;
                }
            }
            return null;
        }

        #endregion

        private string resolve(string name, string key)
        {
            // For example, name LocationReport with key IngressBackend reads
            // LocationReportIngressBackend first; a blank value counts as unset.
            var prefixed = _config[name + key];
            if (!string.IsNullOrWhiteSpace(prefixed))
            {
                return prefixed;
            }
            return _config[key]; // may be null -> callers apply their parse default
        }

        private static int parseInt(string value, int defaultValue)
        {
            // Zero, negative, non-numeric and null values all give the default.
            return int.TryParse(value, out var v) && v > 0 ? v : defaultValue;
        }
    }
}
