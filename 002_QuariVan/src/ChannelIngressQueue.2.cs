/*
 * Buffers items for asynchronous processing by hashing each item's partition key to one of several
 * bounded in-memory channels, each read by its own consumer task. TryEnqueue writes without
 * waiting and returns false when the chosen shard is full. Start attaches the handler and launches
 * one consumer per shard, plus an optional timer that logs queue depth. StopAsync completes every
 * channel so consumers drain what is left and exit, then waits for them. Items with the same key
 * always land on the same shard, so they are handled in the order they were enqueued.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NLog;

namespace QuariVan
{
    /// <summary>
    /// In-process ingress backend built on <see cref="Channel{T}"/>.
    /// Items are spread across <c>shardCount</c> bounded channels by the
    /// caller-supplied key, each drained by its own consumer task. With
    /// <c>shardCount == 1</c> the single reader preserves strict FIFO.
    /// When <c>depthLogSeconds</c> is positive, queue depth is logged periodically.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class ChannelIngressQueue<T> : IIngressQueue<T>
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One channel per shard; the array length is the modulus TryEnqueue uses to pick a shard.
        /// </summary>
        private readonly Channel<T>[] _shards;
        private readonly string _name;
        private readonly int _depthLogSeconds;
        /// <summary>
        /// One task per shard, null until Start runs; StopAsync skips the wait when it is null.
        /// </summary>
        private Task[] _consumerTasks;
        private Timer _depthTimer;

        public ChannelIngressQueue(string name, int shardCount, int totalCapacity, int depthLogSeconds = 0)
        {
            _name = name;
            _depthLogSeconds = depthLogSeconds;
            shardCount = Math.Max(1, shardCount);
            // Each shard gets an equal share of the total, with a floor of 256, so the combined
            // bound can exceed the requested one. 4096 over 4 shards gives 1024 each, but 1000
            // over 8 gives 125, raised to 256, for 2048 in all.
            var perShard = Math.Max(256, totalCapacity / shardCount);
            _shards = new Channel<T>[shardCount];
            for (var i = 0; i < shardCount; i++)
            {
                // SingleReader matches the one consumer per shard, while many threads may write at
                // once. Wait mode only affects writers that wait, and TryWrite in TryEnqueue never
                // waits.
                _shards[i] = Channel.CreateBounded<T>(new BoundedChannelOptions(perShard)
                {
                    FullMode = BoundedChannelFullMode.Wait,
                    SingleReader = true,
                    SingleWriter = false
                });
            }
        }

        public void Start(Func<T, Task> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }
            _consumerTasks = new Task[_shards.Length];
            for (var i = 0; i < _shards.Length; i++)
            {
                var reader = _shards[i].Reader;
                // The reader is copied to a local on each pass so that each lambda captures its
                // own shard.
                _consumerTasks[i] = Task.Run(() => Consume(reader, handler));
            }
            if (_depthLogSeconds > 0)
            {
                _logger.Info(string.Format("{0} ingress depth logging enabled (every {1}s, {2} shards)", _name, _depthLogSeconds, _shards.Length));
                var interval = TimeSpan.FromSeconds(_depthLogSeconds);
                _depthTimer = new Timer(_ => LogDepth(), null, interval, interval);
            }
        }

        private void LogDepth()
        {
            try
            {
                long total = 0;
                var deepestCount = 0;
                var deepestShard = -1;
                for (var i = 0; i < _shards.Length; i++)
                {
                    var reader = _shards[i].Reader;
                    // If any shard cannot report its count, no depth line is logged for that tick.
                    if (!reader.CanCount)
                    {
                        return;
                    }
                    var count = reader.Count;
                    total += count;
                    // The strict comparison keeps the first shard with the largest count, and
                    // deepestShard stays -1 when all shards are empty. For example, counts 3, 7, 7
                    // give total 17 and shard 1.
                    if (count > deepestCount)
                    {
                        deepestCount = count;
                        deepestShard = i;
                    }
                }
                _logger.Info(string.Format("{0} ingress queue depth: total={1}, deepest shard {2}={3} (shards={4})", _name, total, deepestShard, deepestCount, _shards.Length));
            }
            catch (Exception ex)
            {
                // Caught so that no failure escapes the timer callback.
                _logger.Warn(_name + " ingress depth log failed: " + ex.Message);
            }
        }

        private async Task Consume(ChannelReader<T> reader, Func<T, Task> handler)
        {
            try
            {
                // The loop ends once StopAsync has completed the writer and the shard is drained.
                await foreach (var msg in reader.ReadAllAsync())
                {
                    // Handler failures are logged and the loop moves on, so one bad item does not
                    // stop its shard.
                    try
                    {
                        await handler(msg);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(_name + " ingress handler error: " + ex.Message);
                        _logger.Error(ex.StackTrace);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public bool TryEnqueue(string partitionKey, T message)
        {
            // Casting the hash to uint before the modulus keeps the index non-negative: a hash of
            // -1 becomes 4294967295, which modulo 4 gives shard 3. A null key uses hash 0 and so
            // goes to shard 0.
            var shard = (int) ((uint) (partitionKey != null ? partitionKey.GetHashCode() : 0) % (uint) _shards.Length);
            // This fails when the shard is at capacity or already completed. Items written before
            // Start wait in the channel until a consumer runs.
            if (_shards[shard].Writer.TryWrite(message))
            {
                return true;
            }
            _logger.Warn(_name + " ingress queue full (shard " + shard + ") — dropping item");
            return false;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _depthTimer?.Dispose();
            foreach (var shard in _shards)
            {
                // Completing the writers lets consumers finish the remaining items and exit; any
                // later TryEnqueue returns false.
                shard.Writer.TryComplete();
            }
            if (_consumerTasks != null)
            {
                try
                {
                    // Cancelling stops only this wait, and consumers may still be draining.
                    await Task.WhenAll(_consumerTasks).WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }
}
