using QuariVan.EF;

namespace QuariVan;

/// <summary>Raw FCT TM01 packet as it is handed from the ingress side to the queue.</summary>
public sealed class FCTTMIngressMessage : IngressMessage
{
    /// <summary>
    /// Parameterless constructor, in addition to the one taking packet data.
    /// </summary>
    public FCTTMIngressMessage() { }

    public FCTTMIngressMessage(byte[] data, string remoteEndPoint, string dataString)
        : base(data, remoteEndPoint, dataString) { }
}

/// <summary>
/// FCT TM01 ingress worker service. It keeps the device TCP sockets, queues each
/// received packet and acks it only after the packet has been queued, so a
/// rejected packet is retransmitted by the device. Firmware OTA packets are
/// handled by the base service.
/// </summary>
public class FCTTMIngressService : FCTTMService
{
    const string INGRESS_QUEUE_NAME = "FCTTM";
    const string QUEUE_KEY_CONFIG = "FCTTMQueueKey";

    readonly IIngressQueue<FCTTMIngressMessage> _queue;

    public FCTTMIngressService(
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILoggerFactory loggerFactory,
        ITMServerFactory tmServerFactory,
        EFCache.ICache cache,
        IDeviceRepository deviceRepository,
        ILocationReportRepository locationReportRepository,
        IMQ mq,
        IOutboundMessageServiceFactory outboundMessageServiceFactory,
        ITripReportCheckServiceFactory tripReportCheckServiceFactory,
        IModemRepository modemRepository,
        IIgnitionPeriodService ignitionPeriodService,
        IControlCenterRepository controlCenterRepository,
        ITramigoFwOtaManager tramigoFwOtaManager,
        IPublishConnectionStatus publishConnectionStatus,
        INemoPortSwitchService nemoPortSwitchService,
        IIngressQueueFactory ingressQueueFactory,
        IDeviceConnectionRegistry? connectionRegistry = null,
        IDeviceRepositoryFactory? deviceRepositoryFactory = null)
        : base(
            config, loggerFactory, tmServerFactory, cache, deviceRepository, locationReportRepository,
            mq, outboundMessageServiceFactory, tripReportCheckServiceFactory, modemRepository,
            ignitionPeriodService, controlCenterRepository, tramigoFwOtaManager, publishConnectionStatus,
            nemoPortSwitchService, connectionRegistry, deviceRepositoryFactory)
    {
        // The queue key is read from configuration once at construction, under the "FCTTMQueueKey"
        // entry.
        _queue = ingressQueueFactory.Create<FCTTMIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
    }

    protected override void dispatch(Device device, FCTTMReceivedData received, TMClientReceivedData args, bool isFwOta)
    {
        // Firmware OTA packets bypass the queue entirely and take the base path, which handles
        // their replies itself.
        if (isFwOta)
        {
            base.dispatch(device, received, args, isFwOta);
            return;
        }

        // A bad checksum is logged but does not stop queuing; the packet still reaches the queue
        // and is still acked.
        if (!received.IsChecksumValid())
        {
            _logger.Warn($"FCTTM ingress: queuing a packet whose checksum did not validate, imei={received.SenderID} seq={received.Sequence}");
        }

        var message = new FCTTMIngressMessage(args.Data, args.Client.RemoteEndPoint.ToString(), args.DataString);
        // The sender ID is passed as the key alongside the message, so every packet from one
        // device is enqueued under the same key.
        if (!_queue.TryEnqueue(received.SenderID, message))
        {
            _logger.Error($"FCTTM ingress: enqueue rejected for imei={received.SenderID} seq={received.Sequence} - not acking so the device retransmits.");
            // Returning without an ack is what drives the retransmission, so this path must not
            // call sendAck.
            return;
        }

        // The ack goes out only after TryEnqueue succeeds, so a device whose packet could not be
        // queued gets no ack and resends it; acking earlier would lose that packet.
        sendAck(received);
    }
}
