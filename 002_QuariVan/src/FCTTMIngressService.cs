/*
 * Adapts the shared TFP ingress pipeline to FCTTM devices. FCTTMIngressService gives its base
 * class fixed names and keys, a modem IMEI constant and EDeviceType.FCTTM, and hands every
 * constructor dependency on to the base. Through its overrides it supplies the server and the
 * processor worker. It also passes the port-switch check to the injected INemoPortSwitchService.
 */
using System.Net.Sockets;
using QuariVan.EF;
using QuariVan.EFCache;
using Microsoft.Extensions.Configuration;

namespace QuariVan;

/// <summary>
/// TCP ingress service for FCTTM (TFP protocol).
/// Uses standard TFP protocol with FCTTM-specific IMEI and device type.
/// </summary>
public sealed class FCTTMIngressMessage : IngressMessage
{
    public FCTTMIngressMessage() { }
    /// <summary>
    /// Hands all three values to the base constructor unchanged and adds no state of its own.
    /// </summary>
    public FCTTMIngressMessage(byte[] data, string remoteEndPoint, string dataString)
        : base(data, remoteEndPoint, dataString) { }
}

public class FCTTMIngressService : TfpIngressService
{
    /// <summary>
    /// ModemImei returns this same constant for every instance of the service.
    /// </summary>
    private const string MODEM_IMEI = "#FCTTMConnector#";

    /// <summary>
    /// Used only by checkNemoPortSwitch.
    /// </summary>
    private readonly INemoPortSwitchService _nemoPortSwitchService;

    /// <summary>
    /// Each of these overrides returns a constant, so every FCTTMIngressService instance uses the
    /// same keys, names and device type.
    /// </summary>
    protected override string ListenPortConfigKey => "ListenPortFCTTM";
    protected override string ServiceDisplayName => "FCTTM";
    protected override string ModemImei => MODEM_IMEI;
    protected override EDeviceType DeviceType => EDeviceType.FCTTM;
    protected override string IngressQueueName => "FCTTM";
    protected override string QueueKeyConfigKey => "FCTTMQueueKey";
    protected override string OutboundQueueConfigKey => "mq_outbound_queue_fcttm";

    /// <summary>
    /// connectionRegistry is optional and reaches the base as null when it is left out.
    /// </summary>
    public FCTTMIngressService(
        IConfiguration config,
        ILoggerFactory loggerFactory,
        ITMServerFactory tmServerFactory,
        ICache cache,
        IDeviceRepositoryFactory deviceRepositoryFactory,
        ILocationReportRepository locationReportRepository,
        IMQ mq,
        IControlCenterRepository controlCenterRepository,
        IOutboundMessageServiceFactory outboundMessageServiceFactory,
        IModemRepository modemRepository,
        ITramigoFwOtaManager pelvotraFwOtaManager,
        IPublishConnectionStatus publishConnectionStatus,
        INemoPortSwitchService nemoPortSwitchService,
        IIngressQueueFactory ingressQueueFactory,
        IDeviceConnectionRegistry? connectionRegistry = null)
        : base(config, loggerFactory, tmServerFactory, cache, deviceRepositoryFactory,
               locationReportRepository, mq, controlCenterRepository,
               outboundMessageServiceFactory, modemRepository, pelvotraFwOtaManager,
               publishConnectionStatus, ingressQueueFactory, connectionRegistry)
    {
        _nemoPortSwitchService = nemoPortSwitchService;
    }

    protected override ITMServer CreateServer()
    {
        // Passes this service itself along with the configuration, so the factory's server is tied
        // to this instance.
        return _tmServerFactory.getServer(_config, this);
    }

    internal override FCTTMProcessorWorker CreateProcessorWorker(IConfiguration config)
    {
        return new FCTTMProcessorWorker(config, _locationReportRepository, _localCache,
            _deviceRepository, null!, _controlCenterRepository, _tramigoFwOtaManager, _mq, _logger);
    }


    /// <summary>
    /// Makes no decision here, because the injected service does the whole check and any switch.
    /// </summary>
    protected override void checkNemoPortSwitch(EF.Device device, FCTTMReceivedData received)
    {
        _nemoPortSwitchService.CheckAndSwitch(device, received);
    }
}
