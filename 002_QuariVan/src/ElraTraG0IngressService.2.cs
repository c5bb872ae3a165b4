/*
 * Receives ElraTraG0 frames over TCP and does only the work that must happen while the device is
 * connected. A single read can carry several frames. Each one is header-parsed and acknowledged
 * before any database work, tied to a device, marked connected and given any pending outbound
 * messages. It is then enqueued by IMEI on the ElraTraG0 ingress queue. ElraTraG0WorkerService
 * opens that queue with the same name and key setting, and does the full parsing and report
 * saving. StartAsync must run before frames arrive because it creates the logger and the server.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// Lightweight ElraTra G0 ingress: listens on the TCP port, normalises
    /// incoming frames, writes an ACK, and enqueues for the worker to process.
    /// </summary>
    public class ElraTraG0IngressService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Registered with the modem repository, together with the listen port, at start.
        /// </summary>
        private const string MODEM_IMEI = "#CTKG0Connector#";
        /// <summary>
        /// Must match the queue name and key setting used by ElraTraG0WorkerService, so the worker
        /// there consumes what is enqueued here.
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
            IIngressQueueFactory ingressQueueFactory)
            : base(config)
        {
            _loggerFactory = loggerFactory;
            _tmServerFactory = tmServerFactory;
            _localCache = cache;
            _modemRepository = modemRepository;
            _publishConnectionStatus = publishConnectionStatus;
            // Used only for header parsing; the worker builds its own ElraTraG0Processor for the
            // full parse.
            _processor = new ElraTraG0Processor();
            _deviceRepository = deviceRepositoryFactory.make(this);
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            string queueKey = config[QUEUE_KEY_CONFIG];
            _queue = ingressQueueFactory.Create<ElraTraG0IngressMessage>(INGRESS_QUEUE_NAME, queueKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string port = _config["ListenPortElraTraG0"];
            _modemRepository.checkModemExists(MODEM_IMEI, port, false);

            _logger = _loggerFactory.getLogger(this);

            _server = _tmServerFactory.getServer(_config, this);

            _server.GprsStarted += gprsStarted;
            _server.GprsClientConnectionAccepted += gprsClientConnectionAccepted;
            _server.GprsClientReceivedData += gprsClientReceivedData;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;

            _server.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            publishDisconnectAll();
            // The null check covers a stop without a prior start. Disconnects are published before
            // the server stops.
            _server?.Stop();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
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
            string remoteEndPoint = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{remoteEndPoint} Received Raw: {args.DataString}");

            // NormalizeData may split one read into several frames. Each frame is handled on its
            // own, so a bad frame only skips itself.
            foreach (var received in ElraTraG0ReceivedData.NormalizeData(args))
            {
                var processed = _processor.ProcessHeader(received);
                // A frame whose header cannot be parsed gets no reply and is not enqueued.
                if (processed == null) continue;

                // Respond first — device is waiting for ACK regardless of DB state
                ack(received, processed);

                var device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.IMEI, EDeviceType.ElraTraG0);
                // With no device, nothing is published, no outbound message is sent and nothing is
                // enqueued.
                if (device == null) continue;

                publishConnected(received.Client, device);

                sendPendingOutboundSms(device, processed, received);

                var msg = new ElraTraG0IngressMessage(received.Data, remoteEndPoint, received.DataString);
                // The raw bytes are enqueued rather than the parsed object, keyed by IMEI, and the
                // worker rebuilds everything from Data.
                _queue.TryEnqueue(processed.IMEI, msg);
            }
        }

        private static void ack(ElraTraG0ReceivedData received, ElraTraG0ProcessedData processed)
        {
            // Only HTBT and V0 frames get a reply, and a null response from GetResponse means
            // nothing is sent.
            if (processed.Command != "HTBT" && processed.Command != "V0")
            {
                return;
            }

            byte[] packet = processed.GetResponse();
            if (packet != null)
            {
                received.Client.Send(packet);
            }
        }

        private void sendPendingOutboundSms(Device device, ElraTraG0ProcessedData processed, ElraTraG0ReceivedData args)
        {
            // Devices without an IMEI on record get no outbound processing.
            if (string.IsNullOrEmpty(device.IMEI))
            {
                return;
            }

            // The command also receives the local cache besides the device and both views of the
            // frame.
            var outboundMessageCommand = new ElraTraG0OutboundMessageCommand(device, args, processed, _localCache);
            _outboundMessageService.process(outboundMessageCommand);
        }
    }
}
