/*
 * Runs a listener server for FCT trackers and turns each received packet into saved location
 * reports, an acknowledgement and any queued outbound commands. StartAsync builds the server
 * through CreateServer, attaches the event handlers, then starts it. GprsClientReceivedData then
 * routes each packet. A packet from an endpoint in firmware-OTA mode only updates the OTA index.
 * Any other packet has its device resolved, is published as connected, is registered for outbound
 * sends and is checked by the per-IMEI duplicate filter before dispatch. dispatch hands parsing,
 * saving and publishing to FCTTMProcessorWorker. Virtual properties and hooks let a derived
 * service reuse this pipeline with its own port key, modem identifier, device type, server and
 * per-packet steps.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EFCache;
using QuariVan.EF;
using NLog;

namespace QuariVan
{
    public class FCTTMService : TMService, IHostedService, System.IDisposable, ISupportsOutboundNotifications
    {
        /// <summary>
        /// Assigned only in StartAsync, so it stays null until the host starts the service; Dispose
        /// checks for null before stopping it.
        /// </summary>
        ITMServer _server;
        FCTTMProcessor _processor;
        protected IDeviceRepository _deviceRepository;
        protected ILocationReportRepository _locationReportRepository;
        ILoggerFactory _loggerFactory;
        protected ITMServerFactory _tmServerFactory;
        IOutboundMessageService _outboundMessageService;
        protected ITripReportCheckService _tripReportCheckService;
        IModemRepository _modemRepository;
        IIgnitionPeriodService _ignitionPeriodService;
        protected IControlCenterRepository _controlCenterRepository;
        protected ITramigoFwOtaManager _tramigoFwOtaManager;
        INemoPortSwitchService _nemoPortSwitchService;
        IDeviceConnectionRegistry _connectionRegistry;
        string _defaultDeviceTimezone;
        readonly FCTTMProcessorWorker _worker;
        /// <summary>
        /// Holds per-IMEI sequence state across all packets; its time window is read from
        /// configuration in the constructor.
        /// </summary>
        readonly TfpDuplicateSequenceFilter _duplicateFilter;

        /// <summary>
        /// Passed to checkModemExists with the listen port on start, unless a subclass overrides
        /// ModemImei.
        /// </summary>
        const string MODEM_IMEI = "#FCTTMConnector#";

        /// <summary>
        /// These virtual members are read in the constructor and in StartAsync, so a derived
        /// service can reuse the whole pipeline under another port key, queue, device type or
        /// server.
        /// </summary>
        protected virtual string ListenPortConfigKey => "ListenPortFCTTM";
        protected virtual string ServiceDisplayName => "FCTTM";
        protected virtual string ModemImei => MODEM_IMEI;
        protected virtual EDeviceType DeviceType => EDeviceType.FCT;
        protected virtual ITMServer CreateServer() => _tmServerFactory.getServer(_config, this);
        protected virtual string OutboundQueueConfigKey => "mq_outbound_queue_fcttm";

        /// <summary>
        /// resolveOutboundQueueName runs inside this constructor and reads virtual properties, so a
        /// subclass override runs before the subclass constructor body and must not depend on
        /// fields that body sets.
        /// </summary>
        public FCTTMService(
            IConfiguration config, ILoggerFactory loggerFactory, ITMServerFactory tmServerFactory, ICache cache, 
            IDeviceRepository deviceRepository, ILocationReportRepository locationReportRepository, IMQ mq, IOutboundMessageServiceFactory outboundMessageServiceFactory,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory, IModemRepository modemRepository, IIgnitionPeriodService ignitionPeriodService,
            IControlCenterRepository controlCenterRepository, ITramigoFwOtaManager tramigoFwOtaManager, IPublishConnectionStatus publishConnectionStatus,
            INemoPortSwitchService nemoPortSwitchService, IDeviceConnectionRegistry connectionRegistry = null, IDeviceRepositoryFactory deviceRepositoryFactory = null) : base(config)
        {
            _connectionRegistry = connectionRegistry;
            _logger = loggerFactory.getLogger(this);
            _processor = new FCTTMProcessor(_logger);
            _publishConnectionStatus = publishConnectionStatus;
            // When both are supplied, a repository made by the factory takes precedence over the
            // injected repository.
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _locationReportRepository = locationReportRepository;
            _loggerFactory = loggerFactory;
            _tmServerFactory = tmServerFactory;
            _localCache = cache;
            _mq = mq;
            // The queue name is fixed here, at construction, so configuration changes after
            // startup do not move the queue.
            _outboundMessageService = outboundMessageServiceFactory.make(this, resolveOutboundQueueName());
            _tripReportCheckService = tripReportCheckServiceFactory.getTripReportCheckService(this);
            // FCTTMWorkerService sets the same threshold, so the socket path and the queue path
            // classify movement alike.
            _tripReportCheckService.setMinimumSpeedToConsiderMoving(5000);
            _modemRepository = modemRepository;
            _ignitionPeriodService = ignitionPeriodService;
            _controlCenterRepository = controlCenterRepository;
            _tramigoFwOtaManager = tramigoFwOtaManager;
            _nemoPortSwitchService = nemoPortSwitchService;
            // Must stay after every field the worker reads has been assigned; calling it earlier
            // would hand the worker null dependencies.
            _worker = CreateProcessorWorker(config);
            var win = config["FCTTMDuplicateWindowSeconds"];
            // A missing, non-numeric, zero or negative value falls back to 300 seconds, for
            // example "abc" or "-5" gives 300, while "60" gives 60.
            if (!int.TryParse(win, out var winSec) || winSec <= 0) winSec = 300;
            _duplicateFilter = new TfpDuplicateSequenceFilter(System.TimeSpan.FromSeconds(winSec));
        }

        internal virtual FCTTMProcessorWorker CreateProcessorWorker(IConfiguration config)
            => new FCTTMProcessorWorker(
                config, _locationReportRepository, _localCache, _deviceRepository,
                _tripReportCheckService, _controlCenterRepository, _tramigoFwOtaManager, _mq, _logger);

        // Device is repository-resolved; the connection is registered by IMEI.
        // Send closes over the received packet so a queued command goes out
        // over the live socket.
        private void registerConnection(EF.Device device, ITMClient client, FCTTMReceivedData received)
        {
            if (_connectionRegistry == null || device == null || string.IsNullOrEmpty(device.IMEI) || client == null) return;
            var conn = new DeviceConnection
            {
                ConnectionKey = client.RemoteEndPoint,
                LastInboundUtc = System.DateTime.UtcNow,
                Device = device,
                Send = (sms) => createOutboundMessageCommand(device, received).send(sms)
            };
            _connectionRegistry.Register(device.IMEI, conn);
        }

        // Propagates a dropped socket so the registry stops routing to a
        // channel that no longer exists. Args that are not a client are ignored.
        private void onClientDisconnectedUnregister(object sender, object args)
        {
            var client = args as ITMClient;
            if (_connectionRegistry == null || client == null) return;
            _connectionRegistry.Unregister(client.RemoteEndPoint);
        }

        // One-line per-packet checksum observation. Never drops; Warn only on mismatch.
        private void logChecksumObservation(FCTTMReceivedData received, string remoteEndPoint)
        {
            // Any exception while reading packet fields is caught and logged, so a malformed
            // packet never stops the processing that follows.
            try
            {
                var dataLen = received.Data?.Length ?? 0;
                // When the declared length does not match the bytes read, only the span warning is
                // written and the checksum is not compared.
                if (!received.SpansExactlyOnePacket)
                {
                    _logger.Warn($"TFP-SPAN declaredLength={received.Length} readLength={dataLen} from={remoteEndPoint} data={received.DataString}");
                    return;
                }
                var actual = received.Checksum;
                var expected = received.ComputeChecksum();
                if (expected != actual)
                    _logger.Warn($"TFP-CHECKSUM imei={received.SenderID} seq={received.Sequence} expected={expected:X1} actual={actual:X1} length={dataLen} from={remoteEndPoint} data={received.DataString}");
            }
            catch (System.Exception e)
            {
                _logger.Warn($"TFP-CHECKSUM check failed from={remoteEndPoint}: {e.Message}");
            }
        }

        private string resolveOutboundQueueName()
        {
            // An explicit queue name from configuration wins; otherwise it is
            // built from the exchange, service, machine and listen port.
            var explicitName = _config[OutboundQueueConfigKey];
            if (!string.IsNullOrEmpty(explicitName)) return explicitName;

            var exchangeName = string.IsNullOrEmpty(_config["mq_outbound_exchangename"])
                ? "m1fe_outbound"
                : _config["mq_outbound_exchangename"];

            // For example, with no explicit queue and no exchange setting, service FCTTM on
            // machine HOST1 with port 6000 gives "m1fe_outbound.fcttm.HOST1.6000"; if the port key
            // is missing, the name ends with a dot.
            return $"{exchangeName}.{ServiceDisplayName.ToLower()}.{System.Environment.MachineName}.{_config[ListenPortConfigKey]}";
        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _defaultDeviceTimezone = _config["DefaultDeviceTimezone"] ?? "Etc/UTC";

            var port = _config[ListenPortConfigKey];
            // The connector's modem record is checked for this port before the server starts
            // accepting connections.
            _modemRepository.checkModemExists(ModemImei, port, false);

            // The logger is fetched again on start, replacing the one taken in the constructor.
            _logger = _loggerFactory.getLogger(this);
            _server = CreateServer();
            // Handlers are attached before Start so no early event is missed; a disconnect runs
            // both handlers, publishing the status change and removing the registry entry.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            _server.GprsClientDisconnected += onClientDisconnectedUnregister;
            _server.Start();

            _tripReportCheckService.start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Trip checks stop first, every device is then published as disconnected, and the
            // server stops last.
            _tripReportCheckService.stop();
            publishDisconnectAll();
            _server.Stop();
            return Task.CompletedTask;
        }
        private void GprsStarted(object sender)
        {
            _logger.Info($"{ServiceDisplayName} Server Started...!");
        }

        public void Dispose()
        {
            // May run after StopAsync has already stopped these, so both stop calls can repeat.
            _tripReportCheckService.stop();

            if (_server != null) _server.Stop();
        }
        private void GprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }
        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            // Packets from an endpoint in firmware-OTA mode bypass parsing, acks and device
            // handling; only their last byte is recorded.
            if (checkIsFwOtaMode(args))
            {
                checkFwOtaIndexAdjustment(args);
                return;
            }

            var remoteEndPoint = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPoint} Received: {args.DataString} ");

            var received = new FCTTMReceivedData(args);
            logChecksumObservation(received, remoteEndPoint);
            // An unknown device that is not auto-added gives null, and the packet is dropped
            // without an ack.
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(received.SenderID, DeviceType);
            if (device == null) return;

            // Publish Connected before the duplicate early-return so the
            // device shows online even for a repeated packet.
            publishConnected(args.Client, device);

            // Registration is refreshed on every packet, including duplicates, so outbound sends
            // use the newest packet and client.
            registerConnection(device, args.Client, received);

            // A device in firmware-OTA mode is never acked here or in dispatch, and gets no port
            // switch or outbound messages.
            var isFwOta = _tramigoFwOtaManager.CheckDeviceIdentifierIsFwOtaMode(device.IMEI);

            bool payloadDiffers;
            // A duplicate sequence inside the window is only re-acked; it is not saved again and
            // triggers no outbound send.
            if (_duplicateFilter.IsDuplicate(device.IMEI, received.Sequence, args.Data, out payloadDiffers))
            {
                _logger.Info($"{remoteEndPoint} duplicate seq={received.Sequence} imei={device.IMEI} - re-acking without reprocessing");
                if (!isFwOta) sendAck(received);
                return;
            }
            // The same sequence with different bytes is not treated as a duplicate; it is logged
            // and processed as new data.
            if (payloadDiffers)
                _logger.Warn($"{remoteEndPoint} seq={received.Sequence} imei={device.IMEI} repeated with a different payload - processing it");

            try
            {
                // If dispatch throws, the port-switch check and outbound messages below are
                // skipped for this packet.
                dispatch(device, received, args, isFwOta);
            }
            catch
            {
                // A packet whose handling failed is forgotten, so the tracker's resend is processed.
                _duplicateFilter.Forget(device.IMEI);
                throw;
            }
            if (!isFwOta)
            {
                checkNemoPortSwitch(device, received);
                sendPendingOutboundSms(device, received);
            }
        }
        /// <summary>
        /// Order matters: messages are saved before the ack, so if saving throws no ack is sent;
        /// the reports are published only after the ack goes out.
        /// </summary>
        protected virtual void dispatch(EF.Device device, FCTTMReceivedData received, TMClientReceivedData args, bool isFwOta)
        {
            // Expects the processor to return FCTProcessedData holding an array of messages under
            // "Messages".
            var processed = (FCTProcessedData)_processor.Process(args);
            var messages = processed.Get<FCTProcessedData[]>("Messages");
            _worker.checkDeviceProtocolProperty(device);
            _tripReportCheckService.AddDeviceId(device.ID);
            var reports = _worker.saveMessages(device, messages, received);

            if (!isFwOta)
            {
                var ack = received.GetAck();
                received.Client.Send(ack);
            }
            _worker.publishReports(device, reports, args.DataString);

            onReportsProcessed(device, reports, received);
        }

        /// <summary>
        /// Builds the same ack as dispatch; it is used for duplicates that skip dispatch.
        /// </summary>
        protected void sendAck(FCTTMReceivedData received)
        {
            var ack = received.GetAck();
            received.Client.Send(ack);
        }

        protected virtual void checkNemoPortSwitch(EF.Device device, FCTTMReceivedData received)
        {
            _nemoPortSwitchService.CheckAndSwitch(device, received);
        }

        // hook for subclasses, called after the reports of a packet are processed
        protected virtual void onReportsProcessed(EF.Device device, System.Collections.Generic.List<EF.LocationReport> reports, FCTTMReceivedData received)
        {
        }

        private void sendPendingOutboundSms(EF.Device device, FCTTMReceivedData args)
        {
            // A device without an IMEI gets no outbound send.
            if (string.IsNullOrEmpty(device.IMEI)) return;

            // A fresh command is built per packet, so queued messages go out over the client that
            // sent this packet.
            var command = createOutboundMessageCommand(device, args);
            _outboundMessageService.process(command);
        }

        protected virtual FCTTMOutboundMessageCommand createOutboundMessageCommand(EF.Device device, FCTTMReceivedData args)     
            => new FCTTMOutboundMessageCommand(device, args);

        private bool checkIsFwOtaMode(TMClientReceivedData args)
        {
            var edp = args.Client.RemoteEndPoint;
            return _tramigoFwOtaManager.CheckRemoteEndpointIsFwOtaMode(edp);
        }

        private void checkFwOtaIndexAdjustment(TMClientReceivedData args)
        {
            var edp = args.Client.RemoteEndPoint;
            var dataArray = args.Data;

            // An empty or null packet leaves the OTA index unchanged.
            if (dataArray == null || dataArray.Length == 0)
                return;

            // The last byte becomes the index, so a packet ending in byte 7 sets the index to 7.
            var sequenceToInsert = dataArray[dataArray.Length-1];
            _tramigoFwOtaManager.SetIndex(edp, sequenceToInsert);
        }

        static readonly string UTC_TIME_ZONE = "Etc/UTC";
    }
}
