using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using NLog;
using Newtonsoft.Json;

namespace QuariVan
{
    /// <summary>
    /// RabbitMQ-backed ingress work queue.
    ///
    ///   - TryEnqueue publishes a persistent JSON message to a durable topic exchange with routing
    ///     key = queue key. It never blocks the producer: when no publish channel is usable the item is
    ///     dropped and the device retransmits.
    ///   - Messages land in one durable queue named after the queue key; each consumer channel has its
    ///     own prefetch window.
    ///   - A handler exception nacks the message to the "&lt;key&gt;.dlq" queue through the
    ///     "&lt;exchange&gt;.dlx" dead-letter exchange.
    ///
    /// Reconnection: the topology is re-declared whenever the connection object changes, and a
    /// maintenance timer re-checks the connection every HealInterval, reopens the publish channel and
    /// (re)starts the consumers — all best-effort and swallowed, so it can never crash the singleton.
    /// Consumer channels whose connection was replaced are discarded and rebuilt on the current one, so
    /// the queue's dead-letter argument is always declared before consuming.
    /// </summary>
    internal sealed class RabbitMqIngressQueue<T> : IIngressQueue<T>
    {
        /// <summary>
        /// Ten-second cadence for both the self-heal timer and the retry hint printed in the
        /// startup and failure logs.
        /// </summary>
        static readonly TimeSpan HealInterval = TimeSpan.FromSeconds(10);
        static readonly TimeSpan NoConnectionLogInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Upper bound on how long StopAsync waits for running handlers before closing channels
        /// anyway.
        /// </summary>
        static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(15);

        private readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly string _queueKey;                 // also the queue name and routing key
        private readonly int _consumerCount;
        private readonly Func<IConnection> _getConnection; // reconnect-aware connection source
        private readonly string _exchangeName;
        private readonly int _prefetchCount;

        private readonly object _publishLock = new object();
        private volatile IModel _publishChannel;           // single publish channel; publish is lock-guarded
        private volatile IConnection _topologyConnection;  // connection the topology was last declared on
        private volatile bool _maintenanceArmed;           // maintenance timer created
        private Timer _healTimer;                          // periodic self-heal; null until armed
        private Func<T, Task> _handler;                    // set by Start; consumers wait for it
        private readonly object _consumerLock = new object();
        private readonly List<IModel> _consumerChannels = new List<IModel>();
        private readonly List<string> _consumerTags = new List<string>();
        private IConnection _consumerConnection;           // connection carrying the current _consumerChannels
        private volatile bool _stopping;

        private readonly object _maintenanceLock = new object(); // single maintenance pass at a time (tryEnter - never queue behind an in-flight pass)
        private readonly object _maintenanceArmLock = new object();
        // Throttle for the "no usable channel" warning.
        private long _lastNoConnectionLogTicks;
        private long _noConnectionCount;

        /// <summary>
        /// Count of handlers currently executing; touched only through Interlocked and Volatile so
        /// drain can read it from another thread.
        /// </summary>
        int _inFlight;

        public RabbitMqIngressQueue(string queueKey, int consumerCount, Func<IConnection> getConnection, string exchangeName, int prefetchCount)
        {
            _queueKey = queueKey;
            // Zero or negative counts are clamped to one so at least one consumer channel is
            // always opened.
            _consumerCount = Math.Max(1, consumerCount);
            _getConnection = getConnection;
            _exchangeName = exchangeName;
            // Clamped to at least one; values above 65535 wrap when cast to ushort for BasicQos.
            _prefetchCount = Math.Max(1, prefetchCount);
        }

        private string QueueName { get { return _queueKey; } }
        private string RoutingKey { get { return _queueKey; } }
        private string DeadLetterExchangeName { get { return _exchangeName + ".dlx"; } }
        private string DeadLetterQueueName { get { return _queueKey + ".dlq"; } }

        /// <summary>
        /// (Re)asserts exchanges + durable queues + bindings on the given connection, then records it as
        /// the topology-owning connection. Re-declares after a reconnect to a different connection (the
        /// connection object changes across reconnects). Returns false on failure so callers can retry
        /// on the next tick; never throws.
        /// </summary>
        private bool ensureTopology(IConnection connection)
        {
            // Same connection object means the declarations already succeeded on it; a reconnect
            // yields a new object and forces a re-declare.
            if (ReferenceEquals(_topologyConnection, connection))
            {
                return true;
            }

            try
            {
                using (var ch = connection.CreateModel())
                {
                    // Dead-letter exchange/queue before the primary queue so its x-dead-letter-exchange argument
                    // always points at a bound exchange.
                    ch.ExchangeDeclare(_exchangeName, ExchangeType.Topic, durable: true, autoDelete: false, arguments: null);
                    ch.ExchangeDeclare(DeadLetterExchangeName, ExchangeType.Topic, durable: true, autoDelete: false, arguments: null);
                    ch.QueueDeclare(DeadLetterQueueName, durable: true, exclusive: false, autoDelete: false, arguments: null);
                    ch.QueueBind(DeadLetterQueueName, DeadLetterExchangeName, RoutingKey, null);

                    var args = new Dictionary<string, object>
                    {
                        // Nacked (dead-lettered) messages flow to the .dlq sibling of this queue.
                        ["x-dead-letter-exchange"] = DeadLetterExchangeName,
                    };
                    ch.QueueDeclare(QueueName, durable: true, exclusive: false, autoDelete: false, arguments: args);
                    ch.QueueBind(QueueName, _exchangeName, RoutingKey, null);
                }

                // Recorded only after every declare succeeded, so a partial failure is retried in
                // full on the next call.
                _topologyConnection = connection;
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(_queueKey + " ingress topology declare failed: " + ex.Message);
                return false;
            }
        }

        public bool TryEnqueue(string partitionKey, T message)
        {
            byte[] body;
            try
            {
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            }
            catch (Exception ex)
            {
                _logger.Error(_queueKey + " ingress serialization failed — dropping item: " + ex.Message);
                return false; // unserialisable, not redeliverable
            }

            // Arming here lets a producer that enqueues before Start still get the channel built
            // by the timer.
            armMaintenance();
            var channel = _publishChannel;
            if (channel == null || !channel.IsOpen)
            {
                // Boot race / broker outage: the maintenance timer will rebuild the channel; don't thrash RabbitMQ
                // with per-message reconnect attempts, and say so where someone is watching the log.
                logNotReadyThrottled();
                // Returning false drops the item without retrying; the caller relies on the device
                // retransmitting.
                return false;
            }

            try
            {
                // IModel is not safe for concurrent publishes, so all producers serialise on this
                // lock.
                lock (_publishLock)
                {
                    publish(channel, body);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Close raced us / broker went away: DROP this item (device will retransmit) and let the
                // maintenance timer rebuild the channel - swallow, never crash the singleton.
                _logger.Warn(_queueKey + " ingress publish failed, rejecting item (maintenance will rebuild the channel): " + ex.Message);
                return false;
            }
        }

        private void publish(IModel channel, byte[] body)
        {
            var properties = channel.CreateBasicProperties();
            properties.ContentType = "application/json";
            // DeliveryMode 2 marks the message persistent; combined with the durable queue it is
            // stored on disk.
            properties.DeliveryMode = 2; // persistent — survives broker restart

            channel.BasicPublish(_exchangeName, RoutingKey, properties, body);
        }

        /// <summary>
        /// Keeps the shared publish channel usable: reopen after close/disconnect on the given connection.
        /// </summary>
        private void ensurePublishChannel(IConnection connection)
        {
            var current = _publishChannel;
            if (current != null && current.IsOpen)
            {
                return;
            }

            // Open first, swap second, dispose old last: a concurrent TryEnqueue still holding the old
            // (closed) channel fails its publish and drops-to-retransmit, and never meets a disposed
            // object mid-publish.
            _publishChannel = connection.CreateModel();
            try
            {
                if (current != null)
                {
                    current.Dispose();
                }
            }
            catch { }

            _logger.Info(_queueKey + " ingress: publish channel opened.");
        }

        private IConnection getConnectionOrLog()
        {
            try
            {
                var connection = _getConnection();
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
            // Every rejection is counted even when the warning is suppressed, so the logged total
            // stays accurate.
            var count = System.Threading.Interlocked.Increment(ref _noConnectionCount);
            var now = DateTime.UtcNow.Ticks;
            var last = System.Threading.Interlocked.Read(ref _lastNoConnectionLogTicks);
            if (now - last < NoConnectionLogInterval.Ticks)
            {
                return;
            }

            // Compare-exchange lets exactly one of several concurrent callers win the slot and
            // write the warning.
            if (System.Threading.Interlocked.CompareExchange(ref _lastNoConnectionLogTicks, now, last) == last)
            {
                _logger.Warn(_queueKey + " ingress: no usable publish channel " +
                    "(" + count + " enqueue(s) rejected so far, devices will retransmit); " +
                    "maintenance is retrying the connection and topology.");
            }
        }

        // ----------------------------------------------------------------------
        // Consumers — started once Start() has bound the handler, and rebuilt on every connection change.
        // ----------------------------------------------------------------------
        /// <summary>
        /// Binds the handler, runs a first maintenance pass (starting the consumers when the broker is
        /// already connected) and arms the maintenance timer unconditionally.
        /// </summary>
        public void Start(Func<T, Task> handler)
        {
            if (handler == null)
                throw new ArgumentNullException("handler");
            _handler = handler;

            // False here is not fatal; it only means the broker was not reachable on this first
            // attempt.
            bool maintainedOnce = runMaintenance();
            if (!maintainedOnce)
            {
                _logger.Warn(_queueKey + " ingress: RabbitMQ unavailable at startup — no consumers yet. " +
                    "A background timer will retry every " + HealInterval.TotalSeconds.ToString("0") + "s until the broker is reachable.");
            }

            // Deliberately NOT gated on maintainedOnce: a boot-time failure must arm the timer so the
            // topology and consumers come back without a gateway restart.
            armMaintenance();
        }

        /// <summary>
        /// Arms the periodic self-heal exactly once, from the first enqueue or from Start.
        /// </summary>
        private void armMaintenance()
        {
            // Unlocked fast path; the re-check under the lock stops two callers from creating two
            // timers.
            if (_maintenanceArmed || _stopping)
                return;

            lock (_maintenanceArmLock)
            {
                if (_maintenanceArmed || _stopping)
                    return;

                _maintenanceArmed = true;
                // Due time zero runs the first pass immediately rather than after one interval.
                _healTimer = new Timer(_ => safeRunMaintenance(), null, TimeSpan.Zero, HealInterval);
            }
        }

        private void safeRunMaintenance()
        {
            try
            {
                runMaintenance();
            }
            catch (Exception ex)
            {
                // Never let the timer callback throw into the thread pool.
                _logger.Error(_queueKey + " ingress maintenance threw: " + ex);
            }
        }

        /// <summary>
        /// One maintenance pass: (re)asserts topology and the publish channel on the current connection,
        /// then (re)starts consumers. Single-flighted via tryEnter — concurrent triggers (timer tick,
        /// Start) skip instead of queueing back-to-back passes.
        /// Returns true when a connection was available and topology + publish channel were ensured;
        /// never throws.
        /// </summary>
        private bool runMaintenance()
        {
            if (_stopping)
                return false;

            // A pass already in progress means this trigger is redundant; skipping avoids stacking
            // timer callbacks.
            if (!Monitor.TryEnter(_maintenanceLock))
                return false;

            bool healthy;
            try
            {
                var connection = getConnectionOrLog();
                if (connection == null)
                    return false;

                if (!ensureTopology(connection))
                    return false;

                ensurePublishChannel(connection);
                healthy = true;
            }
            catch (Exception ex)
            {
                _logger.Error(_queueKey + " ingress maintenance failed, will retry in " + HealInterval.TotalSeconds.ToString("0") + "s: " + ex.Message);
                return false;
            }
            finally
            {
                Monitor.Exit(_maintenanceLock);
            }

            // Consumer start runs after releasing _maintenanceLock; it has its own single-flight
            // lock.
            if (_handler != null)
                healthy &= tryStartConsumers(); // null until Start binds the handler (TryEnqueue before bootstrap)

            return healthy;
        }

        /// <summary>
        /// (Re)starts the consumer set on the current connection. A no-op while the current connection
        /// matches the consumers' recorded one and every consumer channel is open; consumers carried over
        /// a replaced connection, or with a closed channel, are discarded and rebuilt there. A connection
        /// broken between checks is left to the next tick.
        /// Never throws.
        /// </summary>
        private bool tryStartConsumers()
        {
            if (_stopping)
                return false;

            // Single-flight like the maintenance pass: two BasicConsume rounds must never run in parallel
            // and orphan one set of channels.
            if (!Monitor.TryEnter(_consumerLock))
                return false;

            try
            {
                // Re-checked under the lock because StopAsync may have begun while this thread
                // waited to enter.
                if (_stopping)
                    return false;

                var connection = getConnectionOrLog();
                if (connection == null)
                    return false;

                if (_consumerChannels.Count > 0)
                {
                    // Consumers already running on the live connection: nothing to do.
                    if (ReferenceEquals(_consumerConnection, connection) && _consumerChannels.TrueForAll(c => c.IsOpen))
                        return true;

                    _logger.Warn(_queueKey + " ingress: the connection carrying " + _consumerChannels.Count + " consumer(s) was replaced or a consumer channel closed; those channels " +
                        "cannot recover, rebuilding them on the current connection.");
                    discardConsumerChannels();
                }

                // Never consume without the queue's dead-letter topology on this connection.
                if (!ensureTopology(connection))
                    return false;

                var channels = new List<IModel>(_consumerCount);
                var tags = new List<string>(_consumerCount);
                try
                {
                    for (var i = 0; i < _consumerCount; i++)
                    {
                        var channel = connection.CreateModel();
                        // Per-consumer prefetch, set before consuming starts.
                        channel.BasicQos(prefetchSize: 0, prefetchCount: (ushort)_prefetchCount, global: false);

                        var tag = attachConsumer(channel);
                        channels.Add(channel);
                        tags.Add(tag);
                    }
                }
                catch
                {
                    // Partial set is disposed so a failed round leaves no orphan channels; the
                    // rethrow reaches the outer catch.
                    foreach (var channel in channels)
                    {
                        try { channel.Dispose(); } catch { }
                    }
                    throw;
                }

                // Lists are filled only after every consumer attached, keeping channels and tags
                // index-aligned.
                _consumerChannels.AddRange(channels);
                _consumerTags.AddRange(tags);
                _consumerConnection = connection;
                _logger.Info(_queueKey + " ingress: " + _consumerCount + " consumer(s) started on queue '" + QueueName + "'.");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Warn(_queueKey + " ingress: consumer start failed, will retry in " + HealInterval.TotalSeconds.ToString("0") + "s: " + ex.Message);
                return false;
            }
            finally
            {
                Monitor.Exit(_consumerLock);
            }
        }

        /// <summary>Dispose + forget consumer channels; caller holds _consumerLock.</summary>
        private void discardConsumerChannels()
        {
            foreach (var channel in _consumerChannels)
            {
                try { channel.Dispose(); } catch { }
            }
            _consumerChannels.Clear();
            _consumerTags.Clear();
            _consumerConnection = null;
        }

        private string attachConsumer(IModel channel)
        {
            // The async consumer awaits Received before dispatching the next delivery on that channel —
            // in order, no overlap.
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (_, ea) =>
            {
                // Incremented before any work so drain sees the handler from its first
                // instruction.
                Interlocked.Increment(ref _inFlight);
                try
                {
                    var handled = false;
                    try
                    {
                        var json = Encoding.UTF8.GetString(ea.Body.ToArray());
                        var message = JsonConvert.DeserializeObject<T>(json);
                        // Handler and deserialisation failures both land in the catch and are
                        // dead-lettered, not requeued.
                        await _handler(message);
                        handled = true;
                    }
                    catch (Exception ex)
                    {
                        // Bad data, deserialisation error, or a logic exception: park it on the .dlq and keep going.
                        _logger.Error(_queueKey + " ingress handler error, dead-lettering: " + ex.Message);
                        _logger.Error(ex.StackTrace);
                        nackQuietly(channel, ea.DeliveryTag);
                    }

                    // The nack path already settled the message; acking it too would be a second
                    // acknowledgement.
                    if (!handled)
                        return;

                    try
                    {
                        channel.BasicAck(ea.DeliveryTag, multiple: false);
                    }
                    catch (Exception ex)
                    {
                        // Handler already ran; the message stays unacked and is redelivered when the channel
                        // resets. Routine during shutdown, a real fault otherwise.
                        var message = _queueKey + " ingress ack failed after successful handling (message will be redelivered): " + ex.Message;
                        if (_stopping)
                            _logger.Warn(message);
                        else
                            _logger.Error(message);
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref _inFlight);
                }
            };
            // Manual ack: a message leaves the queue only after BasicAck or is dead-lettered by
            // BasicNack.
            return channel.BasicConsume(QueueName, autoAck: false, consumer);
        }

        private void nackQuietly(IModel channel, ulong deliveryTag)
        {
            try
            {
                if (!channel.IsOpen)
                {
                    // The handler outran the close: the message stays in the queue as unacked and is
                    // redelivered when the channel resets - so it is retried rather than dead-lettered.
                    _logger.Warn(_queueKey + " ingress cannot nack on a closed channel (message will be redelivered rather than dead-lettered)");
                    return;
                }

                // Reject with requeue=false lets RabbitMQ dead-letter it to the .dlq sibling.
                channel.BasicNack(deliveryTag, multiple: false, requeue: false);
            }
            catch (Exception ex)
            {
                // Channel/connection was closed mid-nack - the message stays unacked and is redelivered.
                var message = _queueKey + " ingress nack failed: " + ex.Message;
                if (_stopping)
                    _logger.Warn(message);
                else
                    _logger.Error(message);
            }
        }

        // ----------------------------------------------------------------------
        // Shutdown — order matters: cancel consumers, let in-flight handlers finish and ack, THEN close
        // channels.
        // ----------------------------------------------------------------------
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Set first so maintenance and armMaintenance stop rebuilding consumers while teardown
            // runs.
            _stopping = true;
            try { _healTimer?.Dispose(); } catch { }

            lock (_consumerLock)
            {
                foreach (var channel in _consumerChannels)
                {
                    // Tag looked up by position since both lists were appended together in the
                    // same order.
                    try { if (channel.IsOpen) channel.BasicCancel(_consumerTags[_consumerChannels.IndexOf(channel)]); }
                    catch (Exception ex) { _logger.Warn(_queueKey + " ingress consumer cancel error: " + ex.Message); }
                }
            }

            // Channels stay open during the drain so finishing handlers can still ack on them.
            await drainInFlightAsync(cancellationToken);

            lock (_consumerLock)
            {
                foreach (var channel in _consumerChannels)
                {
                    try { channel.Dispose(); } catch (Exception ex) { _logger.Warn(_queueKey + " ingress consumer shutdown error: " + ex.Message); }
                }
                _consumerChannels.Clear();
                _consumerTags.Clear();
                _consumerConnection = null;
            }

            // Taken so the dispose cannot overlap a publish in progress.
            lock (_publishLock)
            {
                try { _publishChannel?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Bounded wait for handlers that BasicConsume dispatch already started at stop time.
        /// Consumers are cancelled first so the in-process count cannot grow afterwards. Messages
        /// the handler has not begun stay unacked and are redelivered on restart; the timeout is a
        /// backstop, never an indefinite block.
        /// </summary>
        private async Task drainInFlightAsync(CancellationToken cancellationToken)
        {
            // Fast exit avoids the log line when nothing is running.
            if (Volatile.Read(ref _inFlight) == 0)
            {
                return;
            }

            _logger.Info(_queueKey + " ingress draining " + Volatile.Read(ref _inFlight) + " in-flight message(s)");
            var deadline = DateTime.UtcNow.Add(DrainTimeout);
            while (Volatile.Read(ref _inFlight) > 0 && DateTime.UtcNow < deadline)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Polls every 50 ms; cancellation of the token ends the wait early just like
                    // the deadline.
                    await Task.Delay(50, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            var stillRunning = Volatile.Read(ref _inFlight);
            if (stillRunning > 0)
            {
                _logger.Warn(_queueKey + " ingress stopped with " + stillRunning + " handler(s) still " +
                    "running; those messages stay unacked and will be redelivered");
            }
        }
    }
}
