/*
 * Receives packets from Jimi and G900LS terminals on one listener and binds each connection to a
 * device on login. Selected packet types are handed to a named ingress queue instead of being
 * decoded here. Raw data is split with the G900LS framing when a listed G900LS IMEI is seen, and
 * with the Jimi framing otherwise. Only login packets are decoded, using the processor that
 * matches the packet type. Queued protocols are acknowledged only after a successful enqueue and
 * other packets right away. Every accepted packet then goes to the outbound message service.
 */
using Microsoft.Extensions.Hosting;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EF;

namespace QuariVan
{
    // Packet handed from JimiIngressService to the ingress queue: the terminal IMEI,
    // the G900LS flag and the raw received data.
    public sealed class JimiIngressMessage : IngressMessage
    {
        // Terminal IMEI, taken from the 0x01 login packet.
        public string Imei { get; set; }

        /// <summary>
        /// Set from whether the packet was split with the G900LS framing rather than the Jimi
        /// framing.
        /// </summary>
        public bool IsG900LS { get; set; }

        public JimiIngressMessage() { }

        public JimiIngressMessage(byte[] data, string imei, bool isG900LS, string remoteEndPoint, string dataString)
            : base(data, remoteEndPoint, dataString)
        {
            Imei = imei;
            IsG900LS = isG900LS;
        }
    }

    public class JimiIngressService : TMService, IHostedService, IDisposable
    {
        private const string MODEM_IMEI = "#JimiConnector#";
        private const string INGRESS_QUEUE_NAME = "Jimi";
        private const string QUEUE_KEY_CONFIG = "JimiQueueKey";

        /// <summary>
        /// Terminals with these IMEIs use the G900LS framing. They are matched against the bound
        /// device and, before login, against the hex text of the raw bytes.
        /// </summary>
        private const string G900LS_IMEI_1 = "358735078426284";
        private const string G900LS_IMEI_2 = "863829076160991";

        private ITMServer _server;
        private readonly ITMServerFactory _tmServerFactory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IModemRepository _modemRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IOutboundMessageService _outboundMessageService;
        private readonly JimiProcessor _processor;
        private readonly G900LSProcessor _g900lsProcessor;
        private readonly IIngressQueue<JimiIngressMessage> _queue;

        public JimiIngressService(
            Microsoft.Extensions.Configuration.IConfiguration config,
            ITMServerFactory tmServerFactory,
            ILoggerFactory loggerFactory,
            IModemRepository modemRepository,
            IDeviceRepository deviceRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IPublishConnectionStatus publishConnectionStatus,
            IIngressQueueFactory ingressQueueFactory,
            IDeviceRepositoryFactory deviceRepositoryFactory = null
            ) : base(config)
        {
            _publishConnectionStatus = publishConnectionStatus;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _modemRepository = modemRepository;
            // A supplied device repository factory takes precedence over the injected repository
            // and is given this service.
            _deviceRepository = deviceRepositoryFactory != null ? deviceRepositoryFactory.make(this) : deviceRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _processor = new JimiProcessor(loggerFactory);
            _g900lsProcessor = new G900LSProcessor(loggerFactory);
            // The queue is created under the name Jimi, with its key read from the JimiQueueKey
            // setting.
            _queue = ingressQueueFactory.Create<JimiIngressMessage>(INGRESS_QUEUE_NAME, config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string modemImei = MODEM_IMEI;
            string port = this._config["ListenPortJimi"];
            _modemRepository.checkModemExists(modemImei, port, false);

            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);

            _server.GprsStarted += new OnGprsStarted(GprsStarted);
            _server.GprsClientConnectionAccepted += new OnGprsClientConnectionAccepted(GprsClientConnectionAccepted);
            _server.GprsClientReceivedData += new OnGprsClientReceivedData(GprsClientReceivedData);
            _server.GprsClientDisconnected += new OnGprsClientDisconnected(onClientDisconnectedPublishStatus);

            _server.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Disconnect status for all clients is published before the server stops. _server may
            // be null if StartAsync never ran.
            publishDisconnectAll();
            _server?.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        private void GprsStarted(Object sender)
        {
            _logger.Info("Jimi Server Started...!");
        }

        private void GprsClientConnectionAccepted(Object sender, Object args)
        {
            _logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            string remote = args.Client.RemoteEndPoint.ToString();
            _logger.Info(string.Format("{0} Received Raw: {1} ", remote, args.DataString));

            string data_hex = Helper.BytesToHex(args.Data);
            List<JimiReceivedData> packets = null;
            // Before login, Device is null, so for the login packet itself only the hex scan can
            // select the G900LS framing.
            bool isG900LS = args.Client.Device != null && (args.Client.Device.IMEI == G900LS_IMEI_1 || args.Client.Device.IMEI == G900LS_IMEI_2);
            if ((data_hex.Contains(G900LS_IMEI_1) || data_hex.Contains(G900LS_IMEI_2)) || isG900LS)
            {
                var g900lsPackets = G900LSReceivedData.NormalizeData(args);
                packets = new List<JimiReceivedData>();
                foreach (G900LSReceivedData received in g900lsPackets)
                {
                    // Each G900LS packet is handled as a JimiReceivedData, and processData tells
                    // the two apart again with an is check.
                    packets.Add((JimiReceivedData)received);
                }
            }
            else
            {
                packets = JimiReceivedData.NormalizeData(args);
            }
            foreach (JimiReceivedData received in packets)
            {
                processData(received);
            }
        }

        private void processData(JimiReceivedData received)
        {
            // Only login packets are decoded here, with the processor that matches the packet's
            // runtime type; other packets are passed on raw.
            if (received.ProtocolNumber == (byte)0x01)
            {
                JimiProcessedData processed = null;
                if (received is G900LSReceivedData)
                {
                    processed = (JimiProcessedData)_g900lsProcessor.Process(received);
                }
                else
                {
                    processed = (JimiProcessedData)_processor.Process(received);
                }
                if (processed.HasProperty<string>("TerminalId"))
                {
                    string imei = processed.Get<string>("TerminalId");
                    received.Client.IMEI = imei;
                    // The device type is recorded as Jimi even when the packet used the G900LS
                    // framing.
                    var device = _deviceRepository.getOrAddDeviceIfAutoAdd(imei, EDeviceType.Jimi);
                    received.Client.Device = device;
                    publishConnected(received.Client, device);
                }
            }

            // Packets that arrive before a successful login are dropped without an
            // acknowledgement.
            if (string.IsNullOrEmpty(received.Client.IMEI) || received.Client.Device == null)
            {
                return;
            }

            var device_dbo = received.Client.Device;
            // Writes the raw data string to a per-device logger keyed by the device ID.
            logDevicePacket(device_dbo, received);

            // Queued packets are only acknowledged once they were enqueued.
            if (isQueued(received.ProtocolNumber))
            {
                var ingress = new JimiIngressMessage(
                    received.Data, received.Client.IMEI,
                    isG900LS: received is G900LSReceivedData,
                    received.Client.RemoteEndPoint, received.DataString);
                // The enqueue is keyed by IMEI. A rejected enqueue returns before both the
                // acknowledgement and the outbound processing.
                if (!_queue.TryEnqueue(received.Client.IMEI, ingress))
                {
                    _logger.Error(string.Format(
                        "Jimi ingress: enqueue rejected for imei={0} protocol=0x{1:X2} - not acking so the device retransmits.",
                        received.Client.IMEI, received.ProtocolNumber));
                    return;
                }
            }

            // Login and the other non-queued protocols reach this point without being enqueued.
            acknowledgeMessage(received);

            JimiOutboundMessageCommand outboundMessageCommand = new JimiOutboundMessageCommand(
                device_dbo, received);
            // Outbound commands are processed after the acknowledgement, for every packet that got
            // this far.
            _outboundMessageService.process(outboundMessageCommand);
        }

        /// <summary>
        /// Six protocol numbers are queued. For example, 0x13 returns true, while login 0x01
        /// returns false and is acknowledged directly.
        /// </summary>
        private static bool isQueued(byte protocolNumber)
        {
            switch (protocolNumber)
            {
                case (byte)0x12:
                case (byte)0x13:
                case (byte)0x22:
                case (byte)0x26:
                    return true;
                case (byte)0xA0:
                case (byte)0xA4:
                    return true;
                default:
                    return false;
            }
        }

        private void logDevicePacket(QuariVan.EF.Device device, JimiReceivedData received)
        {
            NLog.ILogger log = LogHelper.GetLoggerForDevice(device.ID.ToString());
            log.Info(received.DataString);
        }

        /// <summary>
        /// Sends nothing when GetAck returns null.
        /// </summary>
        private void acknowledgeMessage(JimiReceivedData received)
        {
            byte[] ack_bytes = received.GetAck();
            if (ack_bytes != null)
            {
                received.Client.Send(ack_bytes);
            }
        }
    }
}
