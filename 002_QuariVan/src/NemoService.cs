/*
 * Configures the shared FCTTMService for Nemo devices. It supplies the listen port key, display
 * name, connector pseudo-IMEI, device type, outbound queue key, server and outbound command type,
 * and plugs in a NemoProcessorWorker. That worker is built without a connection-status publisher,
 * so this service's powered-on publish comes from its own onReportsProcessed override, which also
 * starts the startup aid for the device. TriggerStartupAid lets NemoIngressService start the aid
 * directly, and the Nemo port switch check is turned off by an empty override.
 */
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    // The Nemo internal processor: the Nemo worker plugged into FCTTMService, with the
    // Nemo-dialect bits (the IO power-on interpretation) in NemoProcessorWorker.
    public class NemoService : FCTTMService, Microsoft.Extensions.Hosting.IHostedService, IDisposable
    {
        private readonly INemoAidService _aidService;

        public NemoService(Microsoft.Extensions.Configuration.IConfiguration config,
            ILoggerFactory loggerFactory,
            ITMServerFactory tmServerFactory,
            QuariVan.EFCache.ICache cache,
            IDeviceRepository deviceRepository,
            ILocationReportRepository locationReportRepository,
            IMQ mq,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IModemRepository modemRepository,
            IIgnitionPeriodService ignitionPeriodService,
            IControlCenterRepository controlCenterRepository,
            ITramigoFwOtaManager pelvotraFwOtaManager,
            IPublishConnectionStatus publishConnectionStatus,
            INemoPortSwitchService nemoPortSwitchService,
            INemoAidService aidService,
            IDeviceConnectionRegistry connectionRegistry = null,
            IDeviceRepositoryFactory deviceRepositoryFactory = null)
            : base(config, loggerFactory, tmServerFactory, cache, deviceRepository, locationReportRepository,
                   mq, outboundMessageServiceFactory, tripReportCheckServiceFactory, modemRepository,
                   ignitionPeriodService, controlCenterRepository, pelvotraFwOtaManager, publishConnectionStatus,
                   nemoPortSwitchService, connectionRegistry, deviceRepositoryFactory)
        {
            _aidService = aidService;
        }

        /// <summary>
        /// Empty, so no port switch check runs for packets handled here.
        /// </summary>
        protected override void checkNemoPortSwitch(Device device, FCTTMReceivedData received)
        {
        }

        protected override string ListenPortConfigKey
        {
            get
            {
                return "ListenPortNemo";
            }
        }

        protected override string ServiceDisplayName
        {
            get
            {
                return "Nemo";
            }
        }

        /// <summary>
        /// Pseudo-IMEI under which the connector itself is registered as a modem.
        /// </summary>
        protected override string ModemImei
        {
            get
            {
                return "#NemoConnector#";
            }
        }

        protected override EDeviceType DeviceType
        {
            get
            {
                return EDeviceType.Nemo;
            }
        }

        protected override string OutboundQueueConfigKey
        {
            get
            {
                return "mq_outbound_queue_nemo";
            }
        }

        protected override ITMServer CreateServer()
        {
            return _tmServerFactory.getServer(_config, this);
        }

        /// <summary>
        /// The final null means the worker publishes no powered-on status itself; the override
        /// below does that instead.
        /// </summary>
        internal override FCTTMProcessorWorker CreateProcessorWorker(Microsoft.Extensions.Configuration.IConfiguration config)
        {
            return new NemoProcessorWorker(config, _locationReportRepository, _localCache,
                _deviceRepository, _tripReportCheckService, _controlCenterRepository,
                _tramigoFwOtaManager, _mq, _logger, null);
        }

        protected override FCTTMOutboundMessageCommand createOutboundMessageCommand(Device device, FCTTMReceivedData args)
        {
            return new NemoOutboundMessageCommand(device, args);
        }

        /// <summary>
        /// Publishes powered-on for the first type-80 report, then starts the startup aid only when
        /// the packet has a client connection. With no type-80 report, nothing happens.
        /// </summary>
        protected override void onReportsProcessed(Device device,
            List<LocationReport> reports, FCTTMReceivedData received)
        {
            // powered-on, from the interpreted IO event
            var powerOnReport = reports == null ? null : reports.FirstOrDefault(r => r != null && r.Type == 80);
            if (powerOnReport == null)
            {
                return;
            }
            _publishConnectionStatus.PoweredOn(device, powerOnReport);

            // fire-and-forget
            if (received?.Client != null)
            {
                // The returned task is not awaited, so processing does not wait for the aid and
                // any exception from it does not surface here.
                _aidService.ProvideStartupAidAsync(device, received);
            }
        }

        /// <summary>
        /// Unlike onReportsProcessed, this starts the aid with no client check and does not await
        /// it.
        /// </summary>
        internal void TriggerStartupAid(Device device, FCTTMReceivedData received)
        {
            _aidService.ProvideStartupAidAsync(device, received);
        }
    }
}
