/*
 * Listens for ElraTraG0 devices over the TCP server from ITMServerFactory and feeds the ElraTraG0
 * ingress queue, keyed by IMEI. Each received buffer is split into frames, and each frame is
 * header-parsed, acknowledged when its command needs it, and matched to a device. Only frames
 * whose device exists or is auto-added are published as connected, get pending outbound messages,
 * and are enqueued for the worker's full decode. _config, _logger, _localCache and
 * _publishConnectionStatus are inherited TMService fields.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using NLog;

using QuariVan.EF;
using QuariVan.EFCache;


namespace QuariVan
{
    public class ElraTraG0IngressService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Registered as a modem record, together with the listen port, each time the service
        /// starts.
        /// </summary>
        private const string MODEM_IMEI = "#CTKG0Connector#";
        /// <summary>
        /// Name and key must match ElraTraG0WorkerService, which drains this queue.
        /// </summary>
        private const string INGRESS_QUEUE_NAME = "ElraTraG0";
        private const string QUEUE_KEY_CONFIG = "ElraTraG0ServiceQueueKey";

        private ITMServer _server;
        private readonly ElraTraG0Processor _processor;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IModemRepository _modemRepository;
        private readonly ITMServerFactory _tmServerFactory;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IOutboundMessageService _outboundMessageService;
        private readonly IIngressQueue<ElraTraG0IngressMessage> _queue;

        public ElraTraG0IngressService(
            IConfiguration config,
            ILoggerFactory loggerFactory,
            ITMServerFactory tmServerFactory,
            ICache cache,
            IDeviceRepositoryFactory deviceRepositoryFactory,
            IModemRepository modemRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IPublishConnectionStatus publishConnectionStatus,
            IIngressQueueFactory ingressQueueFactory
        ) : base(config)
        {
            _loggerFactory = loggerFactory;
            _tmServerFactory = tmServerFactory;
            _localCache = cache;
            _modemRepository = modemRepository;
            _publishConnectionStatus = publishConnectionStatus;

            _processor = new ElraTraG0Processor();
            // The device repository and the outbound message service are both made for this
            // service instance through their factories.
            _deviceRepository = deviceRepositoryFactory.make(this);
            _outboundMessageService = outboundMessageServiceFactory.make(this);

            var queueKey = config[QUEUE_KEY_CONFIG];
            _queue = ingressQueueFactory.Create<ElraTraG0IngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string portString = _config["ListenPortElraTraG0"];
            // The modem record is checked before the server is created, using the
            // ListenPortElraTraG0 setting as its port string.
            _modemRepository.checkModemExists(MODEM_IMEI, portString, false);

            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);
            // Handlers are attached before Start so that no started, connect, data or disconnect
            // event is missed.
            _server.GprsStarted += gprsStarted;
            _server.GprsClientConnectionAccepted += gprsClientConnectionAccepted;
            _server.GprsClientReceivedData += gprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;
            _server.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Disconnects are published for all connections before the server stops.
            publishDisconnectAll();
            _server?.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // On a normal shutdown this runs after StopAsync, so Stop is called twice.
            _server?.Stop();
        }

        private void gprsStarted(object sender)
        {
            _logger.Info("ElraTraG0 Server Started!");
        }

        private void gprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("ElraTraG0 client connected.");
        }

        private void gprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            // The remote endpoint string is logged with the raw data and also goes into each
            // enqueued message.
            var remoteEndPointStr = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPointStr} Received Raw: {args.DataString}");

            // One buffer can hold several frames, and each is handled separately. A frame whose
            // header parse returns null is skipped.
            var receivedAskForData = ElraTraG0ReceivedData.NormalizeData(args);
            foreach (var receivedData in receivedAskForData)
            {
                var processed = _processor.ProcessHeader(receivedData);
                if (processed != null)
                {
                    // The ack is sent before the device lookup, so a frame from a device that
                    // cannot be resolved is still acknowledged even though it is not enqueued.
                    ack(receivedData, processed);

                    // Auto register device
                    var device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.IMEI, EDeviceType.ElraTraG0);
                    if (device != null)
                    {
                        publishConnected(receivedData.Client, device);
                        sendPendingOutboundSms(device, processed, receivedData);

                        // Only the raw bytes, the endpoint and the data string go to the worker,
                        // which parses the whole frame again.
                        var message = new ElraTraG0IngressMessage(receivedData.Data, remoteEndPointStr, receivedData.DataString);
                        _queue.TryEnqueue(processed.IMEI, message);
                    }
                }
            }
        }

        private static void ack(ElraTraG0ReceivedData received, ElraTraG0ProcessedData processed)
        {
            // Only HTBT and V0 commands get a reply, and only when GetResponse returns bytes.
            if (processed.Command != "HTBT"
                && processed.Command != "V0") return;

            byte[] replyData = processed.GetResponse();
            if (replyData != null)
            {
                received.Client.Send(replyData);
            }
        }

        private void sendPendingOutboundSms(QuariVan.EF.Device device, ElraTraG0ProcessedData processed, ElraTraG0ReceivedData args)
        {
            // A device without an IMEI gets no outbound message processing.
            if (string.IsNullOrEmpty(device.IMEI)) return;

            var command = new ElraTraG0OutboundMessageCommand(device, args, processed, _localCache);
            _outboundMessageService.process(command);
        }
    }
}
