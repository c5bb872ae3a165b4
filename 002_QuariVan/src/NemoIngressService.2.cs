using Microsoft.Extensions.Configuration;
using QuariVan.EFCache;

namespace QuariVan
{
    // The Nemo receive side. Packets taken from the listener are handed, buffered, to the Nemo
    // worker through the ingress queue. The packet is acked only once the enqueue was accepted;
    // if the enqueue is rejected the packet is NOT acked, so the device keeps it queued and
    // retransmits later rather than the packet being silently dropped.
    public class NemoIngressService : NemoService
    {
        private const string INGRESS_QUEUE_NAME = "Nemo";
        private const string QUEUE_KEY_CONFIG = "NemoQueueKey";

        private readonly IIngressQueue<FCTTMIngressMessage> _queue;
        private readonly FCTTMProcessor _aidProbe;

        public NemoIngressService(Microsoft.Extensions.Configuration.IConfiguration config,
            TMShared.ILoggerFactory loggerFactory,
            ITMServerFactory tmServerFactory,
            ICache cache,
            IDeviceRepository deviceRepository,
            ILocationReportRepository locationReportRepository,
            IMQ mq,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            ITripReportCheckServiceFactory tripReportCheckServiceFactory,
            IModemRepository modemRepository,
            IIgnitionPeriodService ignitionPeriodService,
            IControlCenterRepository controlCenterRepository,
            IPelvotraFwOtaManager pelvotraFwOtaManager,
            IPublishConnectionStatus publishConnectionStatus,
            INemoPortSwitchService nemoPortSwitchService,
            INemoAidService aidService,
            IIngressQueueFactory ingressQueueFactory,
            IDeviceConnectionRegistry connectionRegistry = null,
            IDeviceRepositoryFactory deviceRepositoryFactory = null)
            : base(config, loggerFactory, tmServerFactory, cache, deviceRepository, locationReportRepository,
                   mq, outboundMessageServiceFactory, tripReportCheckServiceFactory, modemRepository,
                   ignitionPeriodService, controlCenterRepository, pelvotraFwOtaManager, publishConnectionStatus, nemoPortSwitchService,
                   aidService, connectionRegistry, deviceRepositoryFactory)
        {
            // Must use the same queue name and key config as NemoWorkerService, otherwise enqueued
            // packets never reach the worker.
            _queue = ingressQueueFactory.Create<FCTTMIngressMessage>(INGRESS_QUEUE_NAME,
                config[QUEUE_KEY_CONFIG]);
            // This processor is used only to detect the power-on event before the packet is
            // queued.
            _aidProbe = new FCTTMProcessor(_logger);
        }

        protected override void dispatch(Device device, FCTTMReceivedData received, TMClientReceivedData args, bool isFwOta)
        {
            if (isFwOta)
            {
                // Firmware OTA traffic skips the queue and is handled inline by the base class.
                base.dispatch(device, received, args, isFwOta);
                return;
            }

            if (!received.IsChecksumValid())
            {
                // Not queued and not acked, so the device retains the packet and retransmits.
                _logger.Warn(string.Format("Nemo ingress: checksum did not validate, imei={0} seq={1} - not queuing or acking so the device retransmits.",
                    received.SenderID, received.Sequence));
                return;
            }

            // The startup aid is sent from here at receive time, even if the enqueue below is
            // later rejected.
            if (_aidProbe.IsPoweredOnEvent(args))
            {
                _logger.Info(string.Format("Nemo powered-on detected for {0}, sending startup aid from ingress", device.IMEI));
                TriggerStartupAid(device, received);
            }

            // Only the raw bytes, endpoint and text are queued, and the worker re-parses them.
            if (!_queue.TryEnqueue(received.SenderID, new FCTTMIngressMessage(args.Data,
                    args.Client.RemoteEndPoint.ToString(), args.DataString)))
            {
                // Nothing was accepted -> do NOT ack, so the device retains the packet and retransmits.
                _logger.Error(string.Format("Nemo ingress: enqueue rejected for imei={0} seq={1} - not acking so the device retransmits.",
                    received.SenderID, received.Sequence));
                return;
            }

            // accepted into the buffer -> ack
            sendAck(received);
        }
    }
}
