using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog;
using QuariVan.EFCache;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Shared base for the inbound TFP TCP listeners. Each turns received data into a FCTTMIngressMessage, acknowledges it once it is queued,
    /// then passes it to its own FCTTMProcessorWorker instance through the ingress queue, or straight through for firmware upgrade traffic.
    /// </summary>
    public abstract class TfpIngressService : TMService, IHostedService, IDisposable, ISupportsOutboundNotifications
    {
        private ITMServer _server;
        /// <summary>
        /// Used only to ask whether a packet is a firmware upgrade event.
        /// </summary>
        private readonly FCTTMProcessor _probe;

        protected readonly IDeviceRepository _deviceRepository;
        protected readonly ILocationReportRepository _locationReportRepository;
        private readonly ILoggerFactory _loggerFactory;
        protected readonly ITMServerFactory _tmServerFactory;
        private readonly IOutboundMessageService _outboundMessageService;
        private readonly IModemRepository _modemRepository;
        protected readonly IControlCenterRepository _controlCenterRepository;
        protected readonly ITramigoFwOtaManager _tramigoFwOtaManager;
        private readonly IDeviceConnectionRegistry _connectionRegistry;

        private readonly IIngressQueue<FCTTMIngressMessage> _queue;
        private readonly FCTTMProcessorWorker _worker;
        private readonly TfpDuplicateSequenceFilter _duplicateFilter;

        /// <summary>Configuration key holding the port a member listens on.</summary>
        protected abstract string ListenPortConfigKey { get; }

        /// <summary>Display label for log messages and the default outbound queue name.</summary>
        protected abstract string ServiceDisplayName { get; }

        /// <summary>Sentinel IMEI identifying the modem record for this listener.</summary>
        protected abstract string ModemImei { get; }

        /// <summary>Device type used when auto-adding a device from an unknown sender.</summary>
        protected abstract EDeviceType DeviceType { get; }

        /// <summary>Name of the ingress queue received packets are handed to.</summary>
        protected abstract string IngressQueueName { get; }

        /// <summary>Configuration key of the ingress queue key.</summary>
        protected abstract string QueueKeyConfigKey { get; }

        /// <summary>Configuration key of the explicit outbound queue name, falling back to ExchangeName.DisplayName.pod.port.</summary>
        protected abstract string OutboundQueueConfigKey { get; }

        /// <summary>Creates the listener specific ITMServer.</summary>
        protected abstract ITMServer CreateServer();

        /// <summary>Creates the listener specific FCTTMProcessorWorker consuming the ingress queue.</summary>
        internal abstract FCTTMProcessorWorker CreateProcessorWorker(IConfiguration config);

        /// <summary>Common listener wiring shared by every TFP ingress service.</summary>
        /// <param name="connectionRegistry">Presence cache of the connections currently held on this pod, eg for a customer command API to write a command straight to
        /// the held connection. Optional so existing construction still works, without it nothing is registered and the listener behaves exactly as before.</param>
        protected TfpIngressService(IConfiguration config, ILoggerFactory loggerFactory, ITMServerFactory tmServerFactory, ICache cache,
            IDeviceRepositoryFactory deviceRepositoryFactory, ILocationReportRepository locationReportRepository, IMQ mq, IControlCenterRepository controlCenterRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory, IModemRepository modemRepository, ITramigoFwOtaManager tramigoFwOtaManager,
            IPublishConnectionStatus publishConnectionStatus, IIngressQueueFactory ingressQueueFactory, IDeviceConnectionRegistry connectionRegistry = null) : base(config)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);

            _tmServerFactory = tmServerFactory;
            _localCache = cache;
            _mq = mq;
            _publishConnectionStatus = publishConnectionStatus;
            _connectionRegistry = connectionRegistry;
            _locationReportRepository = locationReportRepository;
            _controlCenterRepository = controlCenterRepository;
            _modemRepository = modemRepository;
            _tramigoFwOtaManager = tramigoFwOtaManager;

            _probe = new FCTTMProcessor(_logger);

            _deviceRepository = deviceRepositoryFactory.make(this);

            // Called from the base constructor, so ListenPortConfigKey and ServiceDisplayName
            // overrides run before the derived constructor body and must not depend on fields it
            // sets.
            _outboundMessageService = outboundMessageServiceFactory.make(this, resolveOutboundQueueName());

            // The same rule holds for CreateProcessorWorker, IngressQueueName and
            // QueueKeyConfigKey: fields set by the derived constructor are not yet assigned here.
            _worker = CreateProcessorWorker(config);

            _queue = ingressQueueFactory.Create<FCTTMIngressMessage>(IngressQueueName, config[QueueKeyConfigKey]);

            // The window a sequence number is considered a retransmit over, 5 minutes unless configured.
            int duplicateWindowSeconds;
            // A missing, non-numeric, zero or negative setting falls back to 300 seconds.
            if (!int.TryParse(config["FCTTMDuplicateWindowSeconds"], out duplicateWindowSeconds) || duplicateWindowSeconds <= 0)
            {
                duplicateWindowSeconds = 300;
            }
            _duplicateFilter = new TfpDuplicateSequenceFilter(TimeSpan.FromSeconds(duplicateWindowSeconds));
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string portString = _config[ListenPortConfigKey];
            _modemRepository.checkModemExists(ModemImei, portString, false);

            _logger = _loggerFactory.getLogger(this); //because it has changed since constructor was called

            // Created here rather than in the constructor, so StopAsync and Dispose must allow for
            // a server that was never created.
            _server = CreateServer();

            _server.GprsStarted += gprsStarted;
            _server.GprsClientConnectionAccepted += gprsClientConnectionAccepted;
            _server.GprsClientReceivedData += gprsClientReceivedData;
            // Handlers run in subscription order, so disconnection is published before the
            // registry entry is cleared.
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            _server.GprsClientDisconnected += onClientDisconnectedUnregister;

            // Handlers are attached before Start, so no event from the first connections is
            // missed.
            _server.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Publish all this pod's connections as disconnected.
            publishDisconnectAll();

            // Disconnection is published while the server still holds its connections.
            _server?.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _server?.Stop();
        }

        private void gprsStarted(object sender)
        {
            _logger.Info($"{ServiceDisplayName} Server Started...!");
        }

        private void gprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }

        private void gprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            // Firmware upgrade connections are matched by endpoint. They bypass parsing, device
            // lookup, de-duplication and acks, and only the trailing byte is recorded.
            if (checkIsFwOtaMode(args))
            {
                checkFwOtaIndexAdjustment(args);
                return;
            }

            string remoteEndPoint = args.Client.RemoteEndPoint.ToString();
            _logger.Info(remoteEndPoint + " Received: " + args.DataString + " ");

            FCTTMReceivedData received = new FCTTMReceivedData(args);
            // Runs before the device lookup, so packets from unknown senders are checked too.
            logChecksumObservation(received, remoteEndPoint);

            Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(received.SenderID, DeviceType);
            if (device == null)
            {
                // No device and no auto-add so de duping and firmware checks are not possible, just do nothing, not even an ack
                return;
            }

            // record the connection so the customer API can write to it, before the own-connection short cuts below return
            publishConnected(args.Client, device);
            // Repeated on every packet, refreshing LastInboundUtc and the packet the send delegate
            // is built from.
            registerConnection(device, args.Client, received);

            // Matched by IMEI here, unlike the endpoint check at the top of this handler.
            bool isFwOta = _tramigoFwOtaManager.CheckDeviceIdentifierIsFwOtaMode(device.IMEI);

            // a retransmit of a sequence already accepted is re-acked but never reprocessed,
            // a repeated sequence carrying a different payload is processed as received
            bool duplicate;
            // A true result means the retransmit is re-acked and dropped. On a false result,
            // duplicate marks a repeated sequence with other bytes, which is still processed.
            if (_duplicateFilter.IsDuplicate(device.IMEI, received.Sequence, args.Data, out duplicate))
            {
                _logger.Info($"{remoteEndPoint} duplicate seq={received.Sequence} imei={device.IMEI} - re-acking without reprocessing");
                // A device in firmware upgrade mode is never acked from here.
                if (!isFwOta)
                {
                    sendAck(received);
                }
                return;
            }
            if (duplicate)
            {
                _logger.Warn($"{remoteEndPoint} seq={received.Sequence} imei={device.IMEI} repeated with a different payload - processing it");
            }

            // Firmware upgrade traffic is handled in line, everything else goes through the ingress queue - see dispatch below.
            dispatch(device, received, args, isFwOta);

            // These run after dispatch, so the ack goes out before any command. They also run when
            // the queue rejected the packet.
            if (!isFwOta)
            {
                // Check if the device is on the backup port and if so, send a command to switch back to the primary port
                checkNemoPortSwitch(device, received);

                // Check if there is an outbound message to be sent to the device
                sendPendingOutboundSms(device, received);
            }
        }

        /// <summary>Hands a received packet on to wherever it is processed.</summary>
        /// <remarks>
        /// Firmware upgrade traffic is handed straight to the worker. This runs inline, on the listener's own receive thread, so its reply is not
        /// held behind the packets waiting in the ingress queue.
        ///
        /// Every other packet goes to the ingress queue and is acked once queued. A packet the queue rejects is not acked, so the device retransmits it.
        /// </remarks>
        private void dispatch(Device device, FCTTMReceivedData received, TMClientReceivedData args, bool isFwOta)
        {
            // Runs for every packet reaching dispatch, including ones the queue later rejects.
            onPacketReceived(device, received, args);

            // A packet can be a firmware upgrade event while the device is not yet in upgrade
            // mode. Such packets are processed inline and acked through the callback.
            if (isFwOta || _probe.IsFwOtaEvent(args))
            {
                // The ack is sent only if the worker invokes the callback.
                _worker.ProcessInline(device, received, args.DataString, () => { if (!isFwOta) { sendAck(received); }; });
                return;
            }

            // A bad checksum is logged, but the packet is still queued and acked.
            if (!received.IsChecksumValid())
            {
                _logger.Warn($"{ServiceDisplayName} ingress: queuing a packet whose checksum did not validate, imei={received.SenderID} seq={received.Sequence}");
            }

            // Keyed by sender id so one device's packets stay in order. The raw bytes, endpoint
            // and text are what the worker receives.
            if (!_queue.TryEnqueue(received.SenderID, new FCTTMIngressMessage(args.Data, args.Client.RemoteEndPoint.ToString(), args.DataString)))
            {
                _logger.Error($"{ServiceDisplayName} ingress: enqueue rejected for imei={received.SenderID} seq={received.Sequence} - not acking so the device retransmits.");
                // a never queued packet was never handled, leave its retransmit free to be processed on arrival
                _duplicateFilter.Forget(device.IMEI);
                return;
            }

            // Acked only after the queue has accepted the packet.
            sendAck(received);
        }

        /// <summary>Hook run for every FCTTM packet before it is processed - default no-op.</summary>
        protected virtual void onPacketReceived(Device device, FCTTMReceivedData received, TMClientReceivedData args)
        {
        }

        protected virtual void checkNemoPortSwitch(Device device, FCTTMReceivedData received)
        {
            // No-op for listeners that do not support a backup port
            // Nemo override this method
        }

        protected virtual FCTTMOutboundMessageCommand createOutboundMessageCommand(Device device, FCTTMReceivedData args)
        {
            return new FCTTMOutboundMessageCommand(device, args);
        }

        protected void sendAck(FCTTMReceivedData received)
        {
            byte[] bytes = received.GetAck();
            // Replies on the same connection the packet arrived on.
            received.Client.Send(bytes);
        }

        /// <summary>Records the connection against the device so the customer API can find it, a write to the pod registry only.</summary>
        /// <param name="device">Device the connection belongs to.</param>
        /// <param name="client">Client wrapping the held connection.</param>
        /// <param name="received">Received packet supplying the protocol converter for the send delegate.</param>
        private void registerConnection(Device device, ITMClient client, FCTTMReceivedData received)
        {
            // With no registry, registration is a no-op.
            if (_connectionRegistry == null || device == null || String.IsNullOrEmpty(device.IMEI) || client == null)
            {
                return;
            }

            DeviceConnection connection = new DeviceConnection();
            // Unregister looks the entry up by this same endpoint value.
            connection.ConnectionKey = client.RemoteEndPoint;
            connection.LastInboundUtc = DateTime.UtcNow;
            connection.Device = device;
            // The delegate captures this packet. A later packet replaces it by re-registering.
            connection.Send = (sms) => createOutboundMessageCommand(device, received).send(sms);
            _connectionRegistry.Register(device.IMEI, connection);
        }

        /// <summary>Clears the registry entry when the connection drops, only the token this connection registered is cleared.</summary>
        /// <param name="sender">Connection server.</param>
        /// <param name="args">Event args, the client that disconnected.</param>
        private void onClientDisconnectedUnregister(object sender, object args)
        {
            // Events whose args are not an ITMClient are ignored.
            ITMClient client = args as ITMClient;
            if (_connectionRegistry == null || client == null)
            {
                return;
            }

            _connectionRegistry.Unregister(client.RemoteEndPoint);
        }

        /// <summary>
        /// Read only check of the trailing checksum and declared packet length, logged only. The packet is still accepted,
        /// acked and processed exactly as received, so this cannot change the reply sent back.
        /// </summary>
        private void logChecksumObservation(FCTTMReceivedData received, string remoteEndPoint)
        {
            try
            {
                // Null data counts as length 0.
                int length = received.Data?.Length ?? 0;

                if (!received.SpansExactlyOnePacket)
                {
                    // declared length is what makes a packet complete, so a read that stopped short of it (a fragment) is a
                    // fault in its own right, separate from a trailing checksum that simply will not agree
                    _logger.Warn($"TFP-SPAN declaredLength={received.Length} readLength={length} from={remoteEndPoint} data={received.DataString}");
                    // A short read is reported as a span fault only, not also as a checksum
                    // mismatch.
                    return;
                }

                byte declared = received.Checksum;
                byte computed = received.ComputeChecksum();
                if (declared == computed)
                {
                    return;
                }

                // logged in hex so a single byte slip is readable
                _logger.Warn($"TFP-CHECKSUM imei={received.SenderID} seq={received.Sequence} expected={computed:X1} actual={declared:X1} length={length} from={remoteEndPoint} data={received.DataString}");
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so this check cannot stop the packet.
                _logger.Warn($"TFP-CHECKSUM check failed from={remoteEndPoint}: {ex.Message}");
            }
        }

        /// <summary>Explicit outbound queue name override, falling back to [ExchangeName].[ServiceSlug].[pod name].[listen port].</summary>
        private string resolveOutboundQueueName()
        {
            string name = _config[OutboundQueueConfigKey];
            if (!String.IsNullOrEmpty(name))
            {
                return name;
            }

            string exchange = String.IsNullOrEmpty(_config["mq_outbound_exchangename"]) ? "m1fe_outbound" : _config["mq_outbound_exchangename"];
            string listenPort = _config[ListenPortConfigKey];
            // With no exchange set, display name "Nemo", machine "pod-a" and port 5000 give
            // "m1fe_outbound.nemo.pod-a.5000".
            return $"{exchange}.{ServiceDisplayName.ToLower()}.{Environment.MachineName}.{listenPort}";
        }

        private void sendPendingOutboundSms(Device device, FCTTMReceivedData args)
        {
            // A device without an IMEI gets no outbound processing.
            if (String.IsNullOrEmpty(device.IMEI))
            {
                return;
            }

            // A fresh command is built per packet, from the packet just received.
            FCTTMOutboundMessageCommand outboundMessageCommand = createOutboundMessageCommand(device, args);
            _outboundMessageService.process(outboundMessageCommand);
        }

        private bool checkIsFwOtaMode(TMClientReceivedData args)
        {
            string remoteEndpoint = args.Client.RemoteEndPoint;
            return _tramigoFwOtaManager.CheckRemoteEndpointIsFwOtaMode(remoteEndpoint);
        }

        private void checkFwOtaIndexAdjustment(TMClientReceivedData args)
        {
            string remoteEndpoint = args.Client.RemoteEndPoint;

            byte[] data = args.Data;
            // Empty or null data leaves the index unchanged.
            if (data == null || data.Length == 0)
            {
                return;
            }

            byte index = data[data.Length - 1];
            _tramigoFwOtaManager.SetIndex(remoteEndpoint, index);
        }
    }
}
