/*
 * Configures the shared TfpIngressService base for Nemo devices through its overridden settings:
 * listen port key, display name, modem IMEI marker, device type, ingress queue name and key, and
 * outbound queue key. It also supplies the server, a NemoProcessorWorker, and Nemo outbound
 * commands. On each received packet, onPacketReceived checks for a power-on event and, only then,
 * asks the aid service to send the startup aid. The base receives every other dependency, and the
 * fields used here (_config, _localCache, _deviceRepository, _logger and others) are inherited
 * from it.
 */
using Microsoft.Extensions.Configuration;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// Ingress for the Nemo protocol. When a device reports that it has powered on,
    /// the startup aid is sent over the inbound connection.
    /// </summary>
    public class NemoIngressService : TfpIngressService
    {
        private readonly INemoAidService _aidService;

        protected override string ListenPortConfigKey => "ListenPortNemo";

        protected override string ServiceDisplayName => "Nemo";

        protected override string ModemImei => "#NemoConnector#";

        protected override EDeviceType DeviceType => EDeviceType.Nemo;

        protected override string IngressQueueName => "Nemo";

        protected override string QueueKeyConfigKey => "NemoQueueKey";

        protected override string OutboundQueueConfigKey => "mq_outbound_queue_nemo";

        public NemoIngressService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            ITMServerFactory tmServerFactory,
            ICache cache,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            ILocationReportRepository locationReportRepository,
            IMQ? mq,
            IControlCenterRepository controlCenterRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IModemRepository modemRepository,
            ITramigoFwOtaManager pelvotraFwOtaManager,
            IPublishConnectionStatus publishConnectionStatus,
            INemoAidService aidService,
            IIngressQueueFactory ingressQueueFactory,
            IDeviceConnectionRegistry? connectionRegistry = null)
            : base(config, loggerFactory, tmServerFactory, cache, deviceRepositoryFactory,
                   locationReportRepository, mq, controlCenterRepository, outboundMessageServiceFactory,
                   modemRepository, pelvotraFwOtaManager, publishConnectionStatus, ingressQueueFactory, connectionRegistry)
        {
            _aidService = aidService;
        }

        protected override ITMServer CreateServer() => _tmServerFactory.getServer(_config, this);

        /// <summary>
        /// The worker is given no trip check service, unlike the one NemoWorkerService builds.
        /// </summary>
        internal override FCTTMProcessorWorker CreateProcessorWorker(IConfiguration config)
            => new NemoProcessorWorker(config, _locationReportRepository, _localCache, _deviceRepository,
                                        tripReportCheckService: null, _controlCenterRepository,
                                        _tramigoFwOtaManager, _mq, _logger, _publishConnectionStatus);

        protected override void onPacketReceived(Device device, FCTTMReceivedData received, TMClientReceivedData args)
        {
            // Builds a fresh FCTTMProcessor for every packet just for this test; any packet that
            // is not a power-on event returns at once.
            if (!new FCTTMProcessor(_logger).IsPoweredOnEvent(args))
                return;

            _logger.Info($"Nemo powered-on detected for {device.IMEI}, sending startup aid from ingress");
            // Fire-and-forget the config requests over the inbound TCP socket.
            _aidService.ProvideStartupAidAsync(device, received);
        }

        /// <summary>
        /// A new command is built for each device and received packet.
        /// </summary>
        protected override FCTTMOutboundMessageCommand createOutboundMessageCommand(Device device, FCTTMReceivedData args)
            => new NemoOutboundMessageCommand(device, args);
    }
}
