using System.Collections.Concurrent;
using System.Text;
using NLog;
using Newtonsoft.Json;
using Npgsql;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using QuariVan.EF;

namespace QuariVan
{
    // RabbitMQ-backed ingress queue. Messages are published to a durable topic
    // exchange and consumed from a durable queue named after the queue key.
    // That queue dead-letters into <exchange>.dlx, which is bound to the queue
    // <key>.dlq. When RabbitMQ is unavailable the publish/consume helpers fail
    // soft and a background timer retries, so ingress recovers on its own once
    // the broker returns.
    internal sealed class RabbitMqIngressQueue<T> : IIngressQueue<T>
    {
        private volatile IModel? _publishChannel;
        private readonly List<IModel> _consumerChannels = new List<IModel>();
        private readonly List<string> _consumerTags = new List<string>();
        private readonly object _publishLock = new object();
        private readonly object _consumerLock = new object();
        private readonly object _maintenanceLock = new object();
        private readonly object _maintenanceArmLock = new object();
        private volatile bool _maintenanceArmed;
        private System.Threading.Timer? _healTimer;

        private Func<T, Task>? _handler;
        private IConnection? _consumerConnection;
        private volatile bool _stopping;
        private long _lastNoConnectionLogTicks;
        private long _noConnectionCount;
        private int _inFlight;

        private readonly string _queueKey;
        private readonly int _consumerCount;
        private readonly Func<IConnection?> _getConnection;
        private readonly string _exchangeName;
        private readonly int _prefetchCount;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private volatile IConnection? _topologyConnection;

        /// <summary>How often a gateway with no usable RabbitMQ connection re-checks the broker, so ingress recovers on its own.</summary>
        private static readonly TimeSpan HealInterval = TimeSpan.FromSeconds(10);

        /// <summary>Minimum gap between "no connection" warnings while the queue is producing nothing.</summary>
        private static readonly TimeSpan NoConnectionLogInterval = TimeSpan.FromSeconds(10);

        /// <summary>Bounded wait for in-flight handlers on shutdown.</summary>
        private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(15);

        public RabbitMqIngressQueue(string queueKey, int consumerCount, Func<IConnection?> getConnection, string exchangeName, int prefetchCount)
        {
            _queueKey = queueKey;
            _consumerCount = Math.Max(1, consumerCount);
            _getConnection = getConnection;
            _exchangeName = exchangeName;
            _prefetchCount = Math.Max(1, prefetchCount);
        }

        private string QueueName { get { return _queueKey; } }
        private string RoutingKey { get { return _queueKey; } }
        private string DeadLetterExchangeName { get { return _exchangeName + ".dlx"; } }
        private string DeadLetterQueueName { get { return _queueKey + ".dlq"; } }

        /// <summary>
        /// Declares the whole ingress topology over a channel of its own, so a
        /// failing declaration cannot close the publish channel. The declared
        /// topology is cached per connection (_topologyConnection) and is not
        /// redeclared on the same connection. Fails soft: logs and returns false.
        /// </summary>
        private bool ensureTopology(IConnection connection)
        {
            // The cache is keyed on connection identity. A replaced connection fails this check,
            // so the whole topology is declared again on it.
            if (ReferenceEquals(_topologyConnection, connection))
            {
                return true;
            }
            try
            {
                using IModel channel = connection.CreateModel();
                // The dead-letter exchange and its queue are declared before the main queue. That
                // way the x-dead-letter-exchange target exists by the time a message can be nacked
                // into it.
                channel.ExchangeDeclare(_exchangeName, ExchangeType.Topic, durable: true, autoDelete: false);
                channel.ExchangeDeclare(DeadLetterExchangeName, ExchangeType.Topic, durable: true, autoDelete: false);
                channel.QueueDeclare(DeadLetterQueueName, durable: true, exclusive: false, autoDelete: false);
                // The dead-letter queue is bound with the same routing key as the main queue. A
                // nacked message keeps its original routing key, so it lands in <key>.dlq.
                channel.QueueBind(DeadLetterQueueName, DeadLetterExchangeName, RoutingKey);
                Dictionary<string, object> queueArgs = new Dictionary<string, object>
                {
                    { "x-dead-letter-exchange", DeadLetterExchangeName }
                };
                channel.QueueDeclare(QueueName, durable: true, exclusive: false, autoDelete: false, arguments: queueArgs);
                channel.QueueBind(QueueName, _exchangeName, RoutingKey);
            }
            catch (Exception ex)
            {
                _logger.Error(_queueKey + " ingress topology declare failed: " + ex.Message);
                return false;
            }
            // The connection is recorded only after every declaration has succeeded. A failed pass
            // leaves the previous value in place, so the next pass tries again.
            _topologyConnection = connection;
            return true;
        }

        public bool TryEnqueue(string partitionKey, T message)
        {
            byte[] body;
            // Serialization runs before any broker check. A message that cannot be serialized is
            // rejected outright instead of counting as a connection problem.
            try { body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)); }
            catch (Exception ex)
            {
                _logger.Error(_queueKey + " ingress serialization failed — dropping item: " + ex.Message);
                return false;
            }
            // This is cheap once armed, since a volatile flag check returns early. It lets a queue
            // that was only published to still start self-healing.
            armMaintenance();
            // The channel is read once into a local, so a concurrent replacement by maintenance
            // does not switch channels partway through this call.
            IModel? channel = _publishChannel;
            if (channel == null || !channel.IsOpen)
            {
                logNotReadyThrottled();
                return false;
            }
            try
            {
                // Publishing is serialised because one channel is shared by all callers.
                lock (_publishLock) { publish(channel, body); }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(_queueKey + " ingress publish failed, rejecting item (maintenance will rebuild the channel): " + ex.Message);
                return false;
            }
        }

        private void publish(IModel channel, byte[] body)
        {
            IBasicProperties props = channel.CreateBasicProperties();
            props.ContentType = "application/json";
            // 2 marks the message persistent. Together with the durable queue, it survives a
            // broker restart.
            props.DeliveryMode = 2;
            channel.BasicPublish(_exchangeName, RoutingKey, props, body);
        }

        private void ensurePublishChannel(IConnection connection)
        {
            IModel? existing = _publishChannel;
            if (existing != null && existing.IsOpen)
            {
                return;
            }
            // The replacement is assigned before the old channel is disposed, so readers never see
            // null. The old one is already closed, and errors while disposing it are ignored.
            _publishChannel = connection.CreateModel();
            try { existing?.Dispose(); } catch { }
            _logger.Info(_queueKey + " ingress: publish channel opened.");
        }

        /// <summary>Never throws; a failure to obtain the connection is logged and yields null.</summary>
        private IConnection? getConnectionOrLog()
        {
            try
            {
                IConnection? connection = _getConnection();
                if (connection == null)
                {
                    _logger.Warn(_queueKey + " ingress: no RabbitMQ connection available yet; the factory's connection timer is retrying.");
                }
                return connection;
            }
            catch (Exception ex)
            {
                _logger.Error(_queueKey + " ingress: failed to obtain RabbitMQ connection: " + ex.Message);
                return null;
            }
        }

        private void logNotReadyThrottled()
        {
            // The counter is cumulative and never reset, so the warning reports the total number
            // of rejections since start.
            long rejected = Interlocked.Increment(ref _noConnectionCount);
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastNoConnectionLogTicks);
            if (now - last < NoConnectionLogInterval.Ticks)
            {
                return;
            }
            // Of several callers that pass the interval check together, only the one whose
            // compare-exchange succeeds logs. With a 10 s interval and 500 rejections a second,
            // that is about one warning for every 5,000 rejections.
            if (Interlocked.CompareExchange(ref _lastNoConnectionLogTicks, now, last) != last)
            {
                return;
            }
            _logger.Warn($"{_queueKey} ingress: no usable publish channel " +
                $"({rejected} enqueue(s) rejected so far, devices will retransmit); " +
                "maintenance is retrying the connection and topology.");
        }

        /// <summary>
        /// Begins publishing (channel + topology) and consuming as far as the
        /// broker currently allows, and keeps a maintenance timer retrying every
        /// HealInterval. Fails soft if the broker is unavailable: logs and lets
        /// the timer retry, so ingress recovers on its own once RabbitMQ is up.
        /// </summary>
        public void Start(Func<T, Task> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            // The first pass waits for the lock, so a concurrent timer tick cannot cause it to be
            // skipped.
            if (!maintain(waitForLock: true))
            {
                _logger.Warn($"{_queueKey} ingress: RabbitMQ unavailable at startup — no consumers yet. " +
                    $"A background timer will retry every {HealInterval.TotalSeconds:0}s until the broker is reachable.");
            }
            armMaintenance();
        }

        /// <summary>
        /// Makes this queue ready to publish by starting the self-heal timer,
        /// without consuming. Safe to call repeatedly.
        /// </summary>
        internal void PrepareForPublishing()
        {
            armMaintenance();
        }

        /// <summary>
        /// Starts the self-heal timer once, unless the queue is stopping.
        /// maintain() returns early once _stopping is set.
        /// </summary>
        private void armMaintenance()
        {
            // The volatile read skips the lock on the common path. The check is repeated under the
            // lock so that only one timer is ever created. The flag is never cleared, so the timer
            // is never re-armed after StopAsync.
            if (_maintenanceArmed || _stopping)
            {
                return;
            }
            lock (_maintenanceArmLock)
            {
                if (_maintenanceArmed || _stopping)
                {
                    return;
                }
                _maintenanceArmed = true;
                // A due time of zero runs the first pass at once, then every HealInterval.
                _healTimer = new System.Threading.Timer(_ => safeRunMaintenance(),
                    null, TimeSpan.Zero, HealInterval);
            }
        }

        private void safeRunMaintenance()
        {
            try { runMaintenance(); }
            catch (Exception ex)
            {
                _logger.Error($"{_queueKey} ingress maintenance threw: {ex}");
            }
        }
        private bool runMaintenance() { return maintain(waitForLock: false); }

        /// <summary>
        /// One self-heal pass: (re)acquire a connection, (re)declare topology,
        /// (re)open the publish channel, and (re)start consumers when a handler
        /// is set. Runs from Start() and the background timer alike. Returns
        /// true when the publish channel is up and, if a handler is set,
        /// consumers are running; false means try again later.
        /// </summary>
        private bool maintain(bool waitForLock)
        {
            if (_stopping)
            {
                return false;
            }
            // The timer passes waitForLock false. When a previous pass still holds the lock, this
            // tick is skipped instead of queuing behind it, because timer callbacks can overlap if
            // a pass runs longer than HealInterval.
            if (waitForLock) { Monitor.Enter(_maintenanceLock); }
            else if (!Monitor.TryEnter(_maintenanceLock)) { return false; }
            try
            {
                IConnection? connection = getConnectionOrLog();
                if (connection == null)
                {
                    return false;
                }
                if (!ensureTopology(connection))
                {
                    return false;
                }
                ensurePublishChannel(connection);
            }
            catch (Exception ex)
            {
                _logger.Error($"{_queueKey} ingress maintenance failed, will retry in {HealInterval.TotalSeconds:0}s: {ex.Message}");
                return false;
            }
            finally { Monitor.Exit(_maintenanceLock); }
            // Reaching this point means the connection, the topology and the publish channel are
            // all in place. Consumers are started after _maintenanceLock is released, so they do
            // not hold up publishing recovery.
            bool publishUp = true;
            bool consumersUp = _handler == null || startConsumers(waitForLock);
            return publishUp && consumersUp;
        }

        private bool tryStartConsumers() { return startConsumers(waitForLock: false); }

        /// <summary>
        /// Brings the consumer pool up to date with the current connection.
        /// A pool on the same connection with all channels open is left alone; a pool whose
        /// connection was replaced or whose channel closed is discarded and rebuilt on the current connection after
        /// its topology is declared. Returns true when consumers are running.
        /// waitForLock is false for the heal timer so it skips, rather than
        /// blocks on _consumerLock.
        /// </summary>
        private bool startConsumers(bool waitForLock)
        {
            if (_stopping)
            {
                return false;
            }
            if (waitForLock) { Monitor.Enter(_consumerLock); }
            else if (!Monitor.TryEnter(_consumerLock)) { return false; }
            try
            {
                // Checked again after taking the lock, because StopAsync may have set _stopping
                // while this thread was waiting.
                if (_stopping)
                {
                    return false;
                }
                IConnection? connection = getConnectionOrLog();
                if (connection == null)
                {
                    return false;
                }
                // Channels opened on a connection that has since been replaced cannot be reused.
                // The pool is either kept as a whole or rebuilt as a whole.
                if (_consumerChannels.Count > 0)
                {
                    if (ReferenceEquals(_consumerConnection, connection) && _consumerChannels.All(c => c.IsOpen))
                    {
                        return true;
                    }
                    _logger.Warn($"{_queueKey} ingress: the connection carrying {_consumerChannels.Count} consumer(s) was replaced or a consumer channel closed; " +
                        "those channels cannot recover, rebuilding them on the current connection.");
                    discardConsumerChannels();
                }
                if (!ensureTopology(connection))
                {
                    return false; // no consumer will be fed from a queue that does not exist
                }
                // New channels and tags are collected in locals and committed only after all
                // _consumerCount of them have started. A failure part-way disposes the partial set
                // and rethrows to the outer catch, which reports false.
                List<IModel> channels = new List<IModel>(_consumerCount);
                List<string> tags = new List<string>(_consumerCount);
                try
                {
                    for (int i = 0; i < _consumerCount; i++)
                    {
                        IModel channel = connection.CreateModel();
                        // Prefetch is per consumer channel and at least 1. With 4 consumers and a
                        // prefetch of 10, up to 40 messages can be unacked at once.
                        channel.BasicQos(0, (ushort)_prefetchCount, false);
                        string tag = attachConsumer(channel);
                        channels.Add(channel);
                        tags.Add(tag);
                    }
                }
                catch
                {
                    foreach (IModel partial in channels)
                    {
                        try { partial.Dispose(); } catch { }
                    }
                    throw;
                }
                // _consumerChannels[i] and _consumerTags[i] must belong to the same consumer,
                // because StopAsync cancels by matching index.
                _consumerChannels.AddRange(channels);
                _consumerTags.AddRange(tags);
                _consumerConnection = connection;
                _logger.Info($"{_queueKey} ingress: {_consumerCount} consumer(s) started on queue '{QueueName}'.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn($"{_queueKey} ingress: consumer start failed, will retry in {HealInterval.TotalSeconds:0}s: {ex.Message}");
                return false;
            }
            finally { Monitor.Exit(_consumerLock); }
        }

        /// <summary>Disposes every held consumer channel and clears the consumer state. Caller holds _consumerLock.</summary>
        private void discardConsumerChannels()
        {
            foreach (IModel channel in _consumerChannels)
            {
                try { channel.Dispose(); } catch { }
            }
            _consumerChannels.Clear();
            _consumerTags.Clear();
            _consumerConnection = null;
        }

        private string attachConsumer(IModel channel)
        {
            AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (sender, ea) =>
            {
                // Counted for drainInFlightAsync. The matching decrement in finally runs on every
                // path, including nack and a failed ack.
                Interlocked.Increment(ref _inFlight);
                try
                {
                    // A handler exception nacks the message into the dead-letter
                    // exchange without requeueing; the ack is sent only after the
                    // handler returns. Ack/nack is decided here, never inside the
                    // handler.
                    bool handled = false;
                    try
                    {
                        // A body that fails to deserialize throws here and is dead-lettered like
                        // any handler failure, so it is not redelivered endlessly.
                        string json = Encoding.UTF8.GetString(ea.Body.ToArray());
                        T? item = JsonConvert.DeserializeObject<T>(json);
                        await _handler!(item!);
                        handled = true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(_queueKey + " ingress handler error, dead-lettering: " + ex.Message);
                        _logger.Error(ex.StackTrace);
                        nackQuietly(channel, ea.DeliveryTag);
                    }
                    if (!handled)
                    {
                        return;
                    }
                    try
                    {
                        channel.BasicAck(ea.DeliveryTag, false);
                    }
                    catch (Exception ex)
                    {
                        // The message stays unacked and the broker redelivers it.
                        // Expected while stopping, hence Warn then.
                        string ackMessage = _queueKey + " ingress ack failed after successful handling (message will be redelivered): " + ex.Message;
                        if (_stopping) { _logger.Warn(ackMessage); }
                        else { _logger.Error(ackMessage); }
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _inFlight);
                }
            };
            // autoAck is false, so a message is removed only by the explicit ack or nack above.
            return channel.BasicConsume(QueueName, false, consumer);
        }

        private void nackQuietly(IModel channel, ulong deliveryTag)
        {
            try
            {
                // A delivery tag is valid only on the channel that received it. Once that channel
                // is closed the message is still unacked, and the broker hands it out again.
                if (!channel.IsOpen)
                {
                    _logger.Warn(_queueKey + " ingress cannot nack on a closed channel (message will be redelivered rather than dead-lettered)");
                    return;
                }
                // requeue is false, which routes the message through x-dead-letter-exchange
                // instead of back onto the queue.
                channel.BasicNack(deliveryTag, false, false);
            }
            catch (Exception ex)
            {
                string nackMessage = _queueKey + " ingress nack failed: " + ex.Message;
                if (_stopping) { _logger.Warn(nackMessage); }
                else { _logger.Error(nackMessage); }
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Setting this first stops maintain(), startConsumers() and armMaintenance() from
            // starting anything new while shutdown proceeds.
            _stopping = true;
            try { _healTimer?.Dispose(); } catch { }
            // Consumers are cancelled first so the broker stops handing out new deliveries. Their
            // channels stay open so that handlers still running can ack.
            lock (_consumerLock)
            {
                for (int i = 0; i < _consumerChannels.Count; i++)
                {
                    try
                    {
                        if (_consumerChannels[i].IsOpen)
                        {
                            _consumerChannels[i].BasicCancel(_consumerTags[i]);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(_queueKey + " ingress consumer cancel error: " + ex.Message);
                    }
                }
            }
            // The drain must come before the channels are disposed. A handler that finishes after
            // disposal cannot ack, and its message is redelivered.
            await drainInFlightAsync(cancellationToken);
            lock (_consumerLock)
            {
                for (int i = 0; i < _consumerChannels.Count; i++)
                {
                    try { _consumerChannels[i].Dispose(); } catch (Exception ex)
                    {
                        _logger.Warn(_queueKey + " ingress consumer shutdown error: " + ex.Message);
                    }
                }
                _consumerChannels.Clear();
                _consumerTags.Clear();
                _consumerConnection = null;
            }
            // The publish channel is closed last and under _publishLock, so it is never disposed
            // in the middle of a publish.
            lock (_publishLock)
            {
                try { _publishChannel?.Dispose(); }
                catch { }
            }
        }

        private async Task drainInFlightAsync(CancellationToken cancellationToken)
        {
            if (Volatile.Read(ref _inFlight) == 0)
            {
                return;
            }
            _logger.Info($"{_queueKey} ingress draining {Volatile.Read(ref _inFlight)} in-flight message(s)");
            // The drain polls every 50 ms for at most DrainTimeout, about 300 polls, or until the
            // token is cancelled.
            DateTime deadline = DateTime.UtcNow.Add(DrainTimeout);
            while (Volatile.Read(ref _inFlight) > 0 && DateTime.UtcNow < deadline)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                try { await Task.Delay(50, cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
            int remaining = Volatile.Read(ref _inFlight);
            if (remaining > 0)
            {
                _logger.Warn($"{_queueKey} ingress stopped with {remaining} handler(s) still " +
                    "running; those messages stay unacked and will be redelivered");
            }
        }
    }

    /// <summary>
    /// Ingress queue that resolves each message's partition key to one or more
    /// routing targets and enqueues the message on each of them. Consumption
    /// runs only on the local target's queue.
    /// </summary>
    public sealed class RoutedIngressQueue<T> : IIngressQueue<T>
    {
        private readonly string _queueKey;
        private readonly IngressRouter _router;
        private readonly IReadOnlyDictionary<string, IIngressQueue<T>> _targets;
        private readonly string _localTarget;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly bool _shortImeiKeys;
        public RoutedIngressQueue(string queueKey, IngressRouter router, IReadOnlyDictionary<string, IIngressQueue<T>> targets, string localTarget, bool shortImeiKeys = false)
        {
            _queueKey = queueKey;
            _router = router;
            _targets = targets;
            _localTarget = localTarget;
            _shortImeiKeys = shortImeiKeys;
        }

        public void Start(Func<T, Task> handler)
        {
            // Only the local target is consumed here. Remote targets are used for publishing
            // alone.
            _targets[_localTarget].Start(handler);
        }

        public bool TryEnqueue(string partitionKey, T message)
        {
            // Routing for every partition key is resolved after router membership has been
            // started.
            _router.EnsureMembershipStarted();
            List<string> resolved = _router.Resolve(partitionKey!, _shortImeiKeys);
            if (resolved.Count == 0)
            {
                _logger.Info($"{_queueKey} ingress: no routing target for imei={partitionKey}, not queued");
                // A key with no target returns true, so the caller treats the message as handled
                // and does not retry it.
                return true;
            }
            bool all = true;
            foreach (string t in resolved)
            {
                // Every resolved target must be a key in _targets, otherwise the indexer throws.
                // The loop keeps going after a rejection, so the targets that accepted still
                // receive the message.
                if (!_targets[t].TryEnqueue(partitionKey!, message))
                {
                    _logger.Error($"{_queueKey} ingress: enqueue to target {t} rejected for imei={partitionKey}");
                    all = false;
                }
            }
            // The result is true only if every resolved target accepted.
            return all;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (IIngressQueue<T> t in _targets.Values)
            {
                // Targets are stopped one after another, each with the same token.
                await t.StopAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Outbound pool for commands routed to this instance from a remote target.
    /// A command is pushed immediately when its device is reachable here;
    /// otherwise it is staged and delivered by the periodic poll in priority
    /// and age order. Staged commands expire after EXPIRE_AFTER. Every sent
    /// command is reported through the result publisher.
    /// </summary>
    public sealed class RemoteOutboundPool
    {
        private sealed class Entry
        {
            public OutboundSMS Message = null!;
            public DateTime RefreshedUtc;
        }

        private readonly string _target;
        private readonly IDeviceConnectionRegistry _connectionRegistry;
        private readonly Func<RoutedOutboundResult, bool> _publishResult;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();
        private readonly Dictionary<int, Entry> _pending = new Dictionary<int, Entry>();
        /// <summary>
        /// This holds the Msg_IDs currently being sent, so the push path and the poll never send
        /// the same message at the same time.
        /// </summary>
        private readonly HashSet<int> _claimed = new HashSet<int>();
        /// <summary>
        /// Msg_IDs sent within EXPIRE_AFTER, with the time sent: the bridge may relay one again
        /// before its result is written back, and Receive ignores it.
        /// </summary>
        private readonly Dictionary<int, DateTime> _completed = new Dictionary<int, DateTime>();
        private static readonly TimeSpan EXPIRE_AFTER = TimeSpan.FromMinutes(3);

        public RemoteOutboundPool(string target, IDeviceConnectionRegistry connectionRegistry, Func<RoutedOutboundResult, bool> publishResult)
        {
            _target = target;
            _connectionRegistry = connectionRegistry;
            _publishResult = publishResult;
        }

        public int Count
        {
            get { lock (_lock) { return _pending.Count; } }
        }

        /// <summary>
        /// Called by the router for every outbound command: push immediately to
        /// the device if it is connected here, otherwise stage it for the poll.
        /// </summary>
        public void Receive(RoutedOutboundCommand command)
        {
            // A null command, a null message or an empty destination is ignored without being
            // staged.
            OutboundSMS? message = command?.Message;
            if (message == null || string.IsNullOrEmpty((string?)message.Destination))
            {
                return;
            }
            lock (_lock)
            {
                if (_completed.TryGetValue(message.Msg_ID, out DateTime sentUtc) && sentUtc >= DateTime.UtcNow - EXPIRE_AFTER)
                {
                    return;
                }
            }
            if (tryPush(message))
            {
                return;
            }
            lock (_lock)
            {
                // Entries are keyed by Msg_ID. Receiving the same id again replaces the entry and
                // restarts its expiry clock.
                _pending[message.Msg_ID] = new Entry { Message = message, RefreshedUtc = DateTime.UtcNow };
            }
        }

        /// <summary>
        /// Periodic poll: sends the next staged message for the command's
        /// device through <paramref name="command"/>.
        /// </summary>
        public void Process(OutboundMessageCommand command)
        {
            Device destination = command.Destination!;
            if (destination == null || string.IsNullOrEmpty((string?)destination.IMEI))
            {
                return;
            }
            OutboundSMS? message = next(destination);
            // A message currently claimed by the push path is skipped on this poll and is either
            // completed there or found again on a later poll.
            if (message == null || !tryClaim(message.Msg_ID))
            {
                return;
            }
            try
            {
                // A message with no text is never pushed. Here it is completed without a send,
                // which removes it and reports a result.
                if (string.IsNullOrEmpty((string?)message.MessageText))
                {
                    completed(message);
                    return;
                }
                // If the send returns false, the message stays staged and is picked up by a later
                // poll until it expires.
                if (command.send(message))
                {
                    completed(message);
                }
            }
            finally
            {
                // The claim is released even if send throws, so the message is not locked out of
                // later attempts.
                release(message.Msg_ID);
            }
        }

        /// <summary>
        /// Push path: if the device is connected to this instance right now,
        /// hand the message to it immediately. Returns false if the device is
        /// not reached or the send fails, so the command is staged for the poll.
        /// </summary>
        private bool tryPush(OutboundSMS message)
        {
            DeviceConnection? connection = _connectionRegistry?.GetReachable(message.Destination);
            // A device that is not reachable here, or a message with no text, returns false, and
            // Receive stages the message for the poll.
            if (connection == null || string.IsNullOrEmpty((string?)message.MessageText))
            {
                return false;
            }
            // Returning true here tells Receive not to stage the message, because the poll is
            // already holding it.
            if (!tryClaim(message.Msg_ID))
            {
                // The poller owns this one right now; it will deliver it.
                return true;
            }
            try
            {
                if (connection.Send(message))
                {
                    completed(message);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"Routed outbound push to {message.Destination} failed for target {_target} ({message.Msg_ID}): {ex.Message}");
            }
            finally
            {
                release(message.Msg_ID);
            }
            return false;
        }

        private OutboundSMS? next(Device device)
        {
            // When no device type is set, the IMEI is formatted as EDeviceType.Teltonika.
            EDeviceType deviceType = (device.DeviceType != null) ? (EDeviceType)device.DeviceType : EDeviceType.Teltonika;
            string imei = Helper.getFormattedImei(device.IMEI, deviceType);
            // Expiry is measured from the last Receive, not from DateCreated. An entry refreshed 3
            // min 1 s ago is dropped at this poll without any result being reported.
            DateTime expiredBefore = DateTime.UtcNow - EXPIRE_AFTER;
            lock (_lock)
            {
                foreach (int msgId in _pending.Where(kv => kv.Value.RefreshedUtc < expiredBefore).Select(kv => kv.Key).ToList())
                {
                    _pending.Remove(msgId);
                }
                return _pending.Values
                    .Select(e => e.Message)
                    .Where(m => m.Destination.EndsWith(imei))
                    .OrderByDescending(m => m.Priority)
                    .ThenBy(m => m.DateCreated)
                    .FirstOrDefault();
            }
        }

        private void completed(OutboundSMS message)
        {
            lock (_lock)
            {
                // The entry is removed before the result is published, so a failed publish does
                // not put it back into the pool.
                _pending.Remove(message.Msg_ID);
                DateTime expiredBefore = DateTime.UtcNow - EXPIRE_AFTER;
                foreach (int msgId in _completed.Where(kv => kv.Value < expiredBefore).Select(kv => kv.Key).ToList())
                {
                    _completed.Remove(msgId);
                }
                _completed[message.Msg_ID] = DateTime.UtcNow;
            }
            _logger.Info($"Routed outbound command sent for target {_target}: {message.Msg_ID}, {message.Destination}, {message.MessageText}");
            if (!_publishResult(new RoutedOutboundResult
            {
                Message = message,
                SentUtc = DateTime.UtcNow
            }))
            {
                _logger.Error($"Routed outbound result for target {_target} not published ({message.Msg_ID}); it may be sent again.");
            }
        }
        private bool tryClaim(int msgId)
        {
            lock (_lock) { return _claimed.Add(msgId); }
        }

        private void release(int msgId)
        {
            lock (_lock) { _claimed.Remove(msgId); }
        }
    }
}
