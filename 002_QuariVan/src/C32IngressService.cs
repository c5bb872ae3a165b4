/*
 * Runs the C32 TCP listener and handles each received packet in turn. Only the header is parsed at
 * first, and a login packet (0x01) is processed inline so the connection carries an IMEI before
 * the device lookup. For a known device, it publishes a connected status, enqueues 0x12 and 0x13
 * status packets keyed by IMEI, acks 0x01 and 0x13, and then hands the packet to the outbound
 * message service. A rejected enqueue returns before the ack and the outbound step. StopAsync
 * publishes a disconnect for all clients before stopping the server.
 */
using System.Threading;
using System.Threading.Tasks;
using QuariVan.EF;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using QuariVan;

namespace QuariVan
{
    /// <summary>
    /// Hosted ingress service for the C32 TCP listener. Status packets are handed
    /// to the C32 ingress queue.
    /// </summary>
    public class C32IngressService : TMService, IHostedService, System.IDisposable
    {
        /// <summary>
        /// Registered as the connector's modem together with the configured listen port when the
        /// service starts.
        /// </summary>
        private const string MODEM_IMEI = "#C32Connector#";
        private const string INGRESS_QUEUE_NAME = "C32";
        private const string QUEUE_KEY_CONFIG = "C32QueueKey";

        private readonly ILoggerFactory _loggerFactory;
        private readonly C32Processor _c32Processor;
        private readonly ITMServerFactory _tmServerFactory;
        private ITMServer _server;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IModemRepository _modemRepository;
        private readonly IOutboundMessageService _outboundMessageService;
        private readonly IIngressQueue<C32IngressMessage> _queue;

        public C32IngressService(IConfiguration config,
                                  ILoggerFactory loggerFactory,
                                  ITMServerFactory tmServerFactory,
                                  IDeviceRepository deviceRepository,
                                  IModemRepository modemRepository,
                                  IOutboundMessageServiceFactory outboundMessageServiceFactory,
                                  IPublishConnectionStatus publishConnectionStatus,
                                  IIngressQueueFactory ingressQueueFactory,
                                  IDeviceRepositoryFactory deviceRepositoryFactory = null) : base(config)
        {
            _loggerFactory = loggerFactory;
            _c32Processor = new C32Processor(loggerFactory);
            _tmServerFactory = tmServerFactory;
            // A per-service repository is used when a factory is available.
            _deviceRepository = deviceRepositoryFactory != null
                ? deviceRepositoryFactory.make(this)
                : deviceRepository;
            _modemRepository = modemRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _publishConnectionStatus = publishConnectionStatus;

            string queueKey = config[QUEUE_KEY_CONFIG];
            _queue = ingressQueueFactory.Create<C32IngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The ListenPortC32 setting is passed as read, and may be null if it is missing.
            string port = _config["ListenPortC32"];
            _modemRepository.checkModemExists(MODEM_IMEI, port, false);

            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);
            // All handlers are attached before Start, so no event from the server is raised
            // without one.
            _server.GprsStarted += GprsStarted;
            _server.GprsClientConnectionAccepted += GprsClientConnectionAccepted;
            _server.GprsClientReceivedData += GprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            _server.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            publishDisconnectAll();
            _server?.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _server?.Stop();
        }

        private void GprsStarted(object sender)
        {
            _logger.Info("C32 Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            string remoteEndPoint = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPoint} Received Raw: {args.DataString} ");

            var receivedData = new C32ReceivedData(args);
            // Only the header is parsed here. For 0x12 and 0x13 the raw bytes go to the queue in
            // full.
            var processed = C32Processor.ProcessHeader(receivedData);

            // Login messages (0x01) are processed inline, before the device lookup, to set the
            // client's IMEI.
            if (processed.ProtocolNumber == 0x01)
            {
                _c32Processor.Process(receivedData);
            }

            // For a packet other than a login, this is whatever IMEI the connection received from
            // an earlier login.
            string imei = receivedData.Client.IMEI;
            // A null device means the packet is neither acked, published nor enqueued.
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(imei, EDeviceType.C32);
            if (device == null)
            {
                return;
            }
            // Runs on every packet from a known device, not just the first.
            publishConnected(receivedData.Client, device);

            if (processed.ProtocolNumber == 0x12 || processed.ProtocolNumber == 0x13)
            {
                var ingressMessage = new C32IngressMessage(
                    args.Data, imei, remoteEndPoint, args.DataString);
                // The queue is keyed by IMEI, so messages are grouped per device.
                bool accepted = _queue.TryEnqueue(imei, ingressMessage);

                if (!accepted)
                {
                    // Queue is full / shutting down. Do NOT ack, log loudly.
                    // Protocol 0x12 is never acked, so a rejected one is lost.
                    _logger.Error(string.Format(
                        "C32 ingress: enqueue rejected for imei={0} protocol=0x{1:X2} seq={2} - not acking{3}",
                        imei, processed.ProtocolNumber, processed.InformationSerialNumber,
                        processed.ProtocolNumber == 0x12
                            ? ", and this protocol is never acked, so the packet is lost."
                            : " so the device retransmits."));
                    return;
                }
            }

            // Reached only after a successful enqueue for status packets, or directly for any
            // other protocol.
            ack(receivedData, processed);

            // Runs for every packet that gets this far, including protocols that are never acked.
            var command = new OutboundMessageCommand(device, receivedData);
            _outboundMessageService.process(command);
        }

        private void ack(C32ReceivedData args, C32ProcessedData processed)
        {
            // Only login (0x01) and 0x13 status packets get a reply.
            if (processed.ProtocolNumber != 0x01
                && processed.ProtocolNumber != 0x13)
            {
                return;
            }

            // The reply is built from the parsed header and sent back on the client that delivered
            // the packet.
            byte[] response = processed.GetResponse();
            args.Client.Send(response);
        }
    }
}
