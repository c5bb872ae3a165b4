using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Runs on each tm-api pod when ingress routing is enabled, so the pod knows which devices are connected on the ingress
    /// pod for its target. Coordinates four things over the broker queues:
    ///
    /// 1. Connection events - mirrors the device connections and disconnections reported for this target.
    /// 2. Command relay - hands pending commands for those devices to the ingress, and marks a command as sent when its
    ///    result comes back along with the sent timestamp.
    /// 3. Outbound notifications - relays a pending command when its device is currently connected.
    /// 4. Backstop sync - covers gaps in notification delivery by re-processing pending commands for connected devices,
    ///    once a minute.
    ///
    /// Requires the bridge service to be enabled in the configuration.
    /// </summary>
    public class RoutingBridgeService : IHostedService, IDisposable
    {
        /// <summary>
        /// Status written against the outbound message once the ingress reports it delivered.
        /// </summary>
        private const int STATUS_SENT = 4;
        /// <summary>
        /// A page shorter than this ends a sync pass. With 2500 pending commands, pages 1 and 2
        /// return 1000 each and page 3 returns 500, so the loop stops after three reads.
        /// </summary>
        private const int SYNC_PER_PAGE = 1000;
        private static readonly TimeSpan SYNC_INTERVAL = TimeSpan.FromSeconds(60);
        /// <summary>
        /// The timed sync and the on-connect sync only look at pending commands from the last five
        /// days. A notification still looks a command up by its id.
        /// </summary>
        private static readonly TimeSpan PENDING_LOOKBACK = TimeSpan.FromDays(5);

        private readonly IConfiguration _config;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IOutboundMessageRepository _outboundMessageRepository;
        private readonly IOutboundNotificationBroker _outboundNotificationBroker;
        private readonly IMQ _mq;
        private readonly IPublishConnectionStatus _publishConnectionStatus;
        private readonly string _localTarget;
        private readonly IIngressQueue<RoutedConnectionEvent> _connectionQueue;
        private readonly IIngressQueue<RoutedOutboundCommand> _outboundQueue;
        private readonly IIngressQueue<RoutedOutboundResult> _resultQueue;
        /// <summary>
        /// Maps connection key to IMEI. One IMEI may appear under several keys, so readers take a
        /// set of the values.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _connectedOnIngress = new ConcurrentDictionary<string, string>();
        private ILogger _logger;
        private Timer _syncTimer;
        /// <summary>
        /// Set to 1 while a timed sync pass runs and 0 otherwise. It is swapped with Interlocked
        /// because timer callbacks can overlap.
        /// </summary>
        private int _syncing;

        public RoutingBridgeService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            IIngressQueueFactory ingressQueueFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            IOutboundMessageRepository outboundMessageRepository,
            IOutboundNotificationBroker outboundNotificationBroker,
            IMQ mq)
        {
            _config = config;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);
            _deviceRepository = deviceRepositoryFactory.make(this);
            _outboundMessageRepository = outboundMessageRepository;
            _outboundNotificationBroker = outboundNotificationBroker;
            _mq = mq;
            _publishConnectionStatus = new PublishConnectionStatus(mq);

            // Fails construction, and so host start-up, when routing has no targets.
            IngressRouter router = ingressQueueFactory.Router;
            if (router == null)
            {
                throw new InvalidOperationException("IngressRouting:Bridge is enabled but IngressRouting has no targets.");
            }
            _localTarget = router.Options.LocalTarget;

            // Broker queues of the local target: connection events and command results come in, commands go out.
            _connectionQueue = ingressQueueFactory.CreateBroker<RoutedConnectionEvent>("RoutingConnection", RoutingQueues.Connection(_localTarget));
            _outboundQueue = ingressQueueFactory.CreateBroker<RoutedOutboundCommand>("RoutingOutbound", RoutingQueues.Outbound(_localTarget));
            _resultQueue = ingressQueueFactory.CreateBroker<RoutedOutboundResult>("RoutingOutboundResult", RoutingQueues.OutboundResult(_localTarget));
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger = _loggerFactory.getLogger(this);
            _logger.Info($"Routing bridge started for target {_localTarget}");

            // Connection events start flowing before the first timer tick. The timer fires at
            // once, but a pass does nothing until a connection has been mirrored.
            _connectionQueue.Start(onConnectionEvent);
            _resultQueue.Start(onOutboundResult);
            if (_outboundNotificationBroker != null && _outboundNotificationBroker.Enabled)
            {
                // Without an enabled broker, pending commands reach the ingress only through the
                // timed sync and the relay on a new connection.
                _outboundNotificationBroker.Subscribe(resolveNotificationQueueName(), onOutboundPending);
            }

            _syncTimer = new Timer(
                _ => SyncPendingCommands(),
                null,
                TimeSpan.Zero,
                SYNC_INTERVAL);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Disposing the timer stops further ticks. A pass already running is not waited for.
            _syncTimer?.Dispose();

            await _connectionQueue.StopAsync(cancellationToken);
            await _resultQueue.StopAsync(cancellationToken);

            // Publish all this pod's connections as disconnected.
            _publishConnectionStatus.DisconnectAll();
        }

        public void Dispose()
        {
            _syncTimer?.Dispose();
        }

        /// <summary>
        /// Handle a connection event received for this target - only mirror it, nothing is double-processed here.
        /// </summary>
        private Task onConnectionEvent(RoutedConnectionEvent e)
        {
            // Check if the device is disconnected...
            if (e.Event == "disconnected")
            {
                _connectedOnIngress.TryRemove(e.ConnectionKey, out _);
                // Disconnection is published even for a key that was never mirrored.
                _publishConnectionStatus.Disconnected(e.ConnectionKey);
                return Task.CompletedTask;
            }

            // Otherwise assume that the device connected...
            Device device = _deviceRepository.getByImei(e.Imei);
            // An unknown device is neither published nor remembered, so no commands are relayed
            // for it.
            if (device == null)
            {
                _logger.Warn($"Routing bridge: connection event for {e.Imei}, which is not in this server's devices");
                return Task.CompletedTask;
            }

            // Published on every connected event. Only the first event for a key triggers the
            // relay below.
            _publishConnectionStatus.Connected(e.ConnectionKey, device);

            // Remember the connection and, when it is new, relay the commands already pending for the device.
            if (_connectedOnIngress.TryAdd(e.ConnectionKey, device.IMEI))
            {
                // This relay does not take the _syncing flag, so it can run alongside a timed
                // pass.
                syncPendingCommands(new HashSet<string>() { device.IMEI });
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// A relayed command was delivered through the ingress, mark it as sent and publish it...
        /// </summary>
        private Task onOutboundResult(RoutedOutboundResult result)
        {
            OutboundSMS message = result.Message;

            // Marked sent before the device lookup, so the status is written even when this server
            // does not know the destination.
            _outboundMessageRepository.update(message.Msg_ID, STATUS_SENT, result.SentUtc);
            _logger.Info($"Outbound Command Sent via ingress: {message.Msg_ID}, {message.Destination}, {message.MessageText}");

            Device device = _deviceRepository.getByImei(message.Destination);
            if (device == null)
            {
                return Task.CompletedTask;
            }

            try
            {
                _mq.PublishMessage(device, message);
            }
            catch (Exception ex)
            {
                // A publish failure is only logged. The sent status written above stays.
                _logger.Info($"Publish message failed: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Handle a notification that a command is pending, only act on it if the receiving device is currently connected...
        /// </summary>
        private void onOutboundPending(OutboundMessagePendingNotification notification)
        {
            OutboundSMS message = _outboundMessageRepository.getPending(notification.OutboundMessageId);
            if (message != null && connectedImeis().Contains(message.Destination))
            {
                sendToIngress(message);
            }
        }

        // Backstop: re-process pending commands for connected devices, covering any gap in notification delivery.

        public void SyncPendingCommands()
        {
            HashSet<string> imeis = connectedImeis();
            // Checked before taking the flag, so an idle pod never reads the repository.
            if (imeis.Count == 0)
            {
                return;
            }

            // Exchange returns the earlier value. A 1 means another pass holds the flag, and this
            // tick is skipped rather than queued.
            if (Interlocked.Exchange(ref _syncing, 1) == 1)
            {
                return; // A sync is still running from the last pass.
            }

            try
            {
                syncPendingCommands(imeis);
            }
            finally
            {
                Interlocked.Exchange(ref _syncing, 0);
            }
        }

        private HashSet<string> connectedImeis()
        {
            // A copy, so connections mirrored during a pass are picked up by the next one.
            return new HashSet<string>(_connectedOnIngress.Values);
        }

        private void syncPendingCommands(HashSet<string> imeis)
        {
            try
            {
                // The window start is fixed once per pass, so every page is read against the same
                // cut-off.
                DateTime startUtc = DateTime.UtcNow - PENDING_LOOKBACK;
                int page = 1;
                while (true)
                {
                    // Read the pending commands page by page and relay those for the connected devices.
                    List<OutboundSMS> batch = _outboundMessageRepository.getPendingMessagesAfter(startUtc, page, SYNC_PER_PAGE);
                    foreach (OutboundSMS message in batch)
                    {
                        if (message.Destination != null && imeis.Contains(message.Destination))
                        {
                            sendToIngress(message);
                        }
                    }

                    // An empty page also ends the loop. A final page of exactly the page size
                    // costs one extra empty read.
                    if (batch.Count < SYNC_PER_PAGE)
                    {
                        break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                // A failure ends the pass. Commands already handed on stay handed on, and the rest
                // wait for the next tick.
                _logger.Error($"Routing bridge: pending command sync failed: {ex.Message}");
            }
        }

        private void sendToIngress(OutboundSMS message)
        {
            // Keyed by destination IMEI. A rejected command stays pending, so the next timed pass
            // (up to 60 seconds later) or the next connection offers it again while it is within
            // the lookback.
            if (!_outboundQueue.TryEnqueue(message.Destination, new RoutedOutboundCommand { Message = message }))
            {
                _logger.Warn($"Routing bridge: command {message.Msg_ID} for {message.Destination} not sent to the ingress, retrying next sync");
            }
        }

        /// <summary>
        /// The notification queue is exclusive to this pod, so each pod receives every notification.
        /// </summary>
        private string resolveNotificationQueueName()
        {
            string name = _config["mq_outbound_queue_routing_bridge"];
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            string exchange = string.IsNullOrEmpty(_config["mq_outbound_exchangename"]) ? "m1fe_outbound" : _config["mq_outbound_exchangename"];
            // Machine name and target make the queue unique per pod. With no exchange set, machine
            // "pod-a" and target "EU" give "m1fe_outbound.routing-bridge.pod-a.eu".
            return $"{exchange}.routing-bridge.{Environment.MachineName}.{_localTarget.ToLower()}";
        }
    }
}
