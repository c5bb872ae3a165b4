/*
 * Spreads messages over several bounded in-memory channels, each drained by its own background
 * task that awaits a caller-supplied handler. The constructor builds the channels, so TryEnqueue
 * can buffer messages before Start launches the consumers and the optional depth-logging timer.
 * StopAsync completes every writer so consumers finish what is buffered, then waits for them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NLog;

namespace QuariVan
{
    /// <summary>
    /// In-process ingress queue: S bounded channels, each drained by one consumer task
    /// running the handler sequentially. Messages with the same partition key always
    /// land on the same shard, so per-key processing order is preserved.
    /// </summary>
    internal sealed class ChannelIngressQueue<T> : IIngressQueue<T>
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly Channel<T>[] _shards;
        private readonly string _name;
        private readonly int _depthLogSeconds;
        private Task[] _consumerTasks;
        private Timer _depthTimer;

        public ChannelIngressQueue(string name, int shardCount, int totalCapacity, int depthLogSeconds = 0)
        {
            _name = name;
            _depthLogSeconds = depthLogSeconds;
            // A shard count of zero or less becomes one, so the modulo in TryEnqueue never divides
            // by zero.
            shardCount = Math.Max(1, shardCount);
            // Each shard gets at least 256 slots, so the real total can exceed the request: 4096
            // over 4 shards gives 1024 each, but over 32 shards gives 128, raised to 256, for 8192
            // in all.
            int perShardCapacity = Math.Max(256, totalCapacity / shardCount);
            _shards = new Channel<T>[shardCount];
            for (int i = 0; i < shardCount; i++)
            {
                // Wait mode makes TryWrite fail instead of overwriting when a shard is full; one
                // reader matches the single consumer task per shard.
                _shards[i] = Channel.CreateBounded<T>(new BoundedChannelOptions(perShardCapacity)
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
                throw new ArgumentNullException("handler");
            _consumerTasks = new Task[_shards.Length];
            for (int i = 0; i < _shards.Length; i++)
            {
                ChannelReader<T> reader = _shards[i].Reader;
                // Copied into a per-iteration local so each lambda captures its own shard rather
                // than the loop counter.
                _consumerTasks[i] = Task.Run(() => Consume(reader, handler));
            }

            if (_depthLogSeconds > 0)
            {
                _logger.Info($"{_name} ingress depth logging enabled (every {_depthLogSeconds}s, {_shards.Length} shards)");
                var interval = TimeSpan.FromSeconds(_depthLogSeconds);
                _depthTimer = new Timer(_ => LogDepth(), null, interval, interval);
            }
        }

        /// <summary>
        /// Reports the current queue depth (best signal of how far behind the Gateway is running).
        /// </summary>
        private void LogDepth()
        {
            try
            {
                long total = 0;
                int max = 0, maxShard = -1;
                for (int i = 0; i < _shards.Length; i++)
                {
                    ChannelReader<T> reader = _shards[i].Reader;
                    // One shard without a count skips the whole report rather than logging a
                    // partial total.
                    if (!reader.CanCount)
                        return;
                    int count = reader.Count;
                    total += count;
                    if (count > max)
                    {
                        max = count;
                        maxShard = i;
                    }
                }
                _logger.Info($"{_name} ingress queue depth: total={total}, deepest shard {maxShard}={max} (shards={_shards.Length})");
            }
            catch (Exception ex)
            {
                _logger.Warn($"{_name} ingress depth log failed: {ex.Message}");
            }
        }

        private async Task Consume(ChannelReader<T> reader, Func<T, Task> handler)
        {
            try
            {
                // A handler exception is logged and the loop continues, so one bad message does
                // not stop the shard.
                await foreach (T message in reader.ReadAllAsync())
                {
                    try
                    {
                        await handler(message);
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
                // normal shutdown
            }
        }

        /// <returns>false when the shard is full: the message is dropped and logged.</returns>
        public bool TryEnqueue(string partitionKey, T message)
        {
            // The uint cast keeps negative hash codes in range and a null key always maps to shard
            // 0; string hashes are stable only within one process run.
            int shard = (int)((uint)(partitionKey != null ? partitionKey.GetHashCode() : 0) % (uint)_shards.Length);
            // TryWrite never waits, so a full shard drops the message instead of blocking the
            // caller.
            if (_shards[shard].Writer.TryWrite(message))
                return true;
            _logger.Warn($"{_name} ingress queue full (shard {shard}) — dropping item");
            return false;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Completing each writer lets consumers empty what is queued and then leave their read
            // loop.
            _depthTimer?.Dispose();
            foreach (Channel<T> shard in _shards)
                shard.Writer.TryComplete();
            if (_consumerTasks != null)
            {
                try
                {
                    // WaitAsync bounds only this wait; cancellation does not stop the consumer
                    // tasks.
                    await Task.WhenAll(_consumerTasks).WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // timed out waiting for the drain; remaining items are lost
                }
            }
        }
    }
}
