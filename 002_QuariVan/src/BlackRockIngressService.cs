/*
 * Runs a TCP listener for BlackRock trackers inside the host lifecycle. Each received frame goes
 * through OnClientDataReceived: the protocol header is parsed, the device is looked up or
 * auto-added, a connection status is published, the frame is queued per device, an ACK is sent for
 * the protocols that need one, and pending outbound messages are handed off. StartAsync must run
 * before any frame arrives, because it creates the logger and the server and wires the handlers.
 * StopAsync publishes disconnects before stopping the server.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using QuariVan.EF;
using ILogger = NLog.ILogger;

namespace QuariVan
{
    /// <summary>
    /// BlackRock GPS tracker ingress as a hosted service: TCP listen -> frame header parse ->
    /// device lookup -> enqueue -> ACK.
    /// </summary>
    public class BlackRockIngressService : TMService, IHostedService, IDisposable
    {
        /// <summary>
        /// Fixed key under which the connector itself is registered as a modem at startup, together
        /// with the listen port.
        /// </summary>
        private const string MODEM_IMEI = "#BlackRockConnector#";
        private const string INGRESS_QUEUE_NAME = "BlackRock";

        /// <summary>
        /// Configuration key holding the keyed-queue key for this host's BlackRock ingress work.
        /// </summary>
        private const string QUEUE_KEY_CONFIG = "BlackRockIotQueueKey";

        /// <summary>
        /// Protocol numbers read from the frame header. Only the first four get an ACK;
        /// PROTOCOL_LOCATION is used only to word the enqueue-failure log.
        /// </summary>
        private const byte PROTOCOL_LOGIN = 0x01;
        private const byte PROTOCOL_HEARTBEAT = 0x13;
        private const byte PROTOCOL_ALARM = 0x26;
        private const byte PROTOCOL_ALARM_LBS = 0x19;
        private const byte PROTOCOL_LOCATION = 0x22;

        private readonly ILoggerFactory _loggerFactory;
        private readonly BlackRockProcessor _processor;
        private readonly ITMServerFactory _tmServerFactory;
        private ITMServer _server;

        private readonly IDeviceRepository _deviceRepository;
        private readonly IModemRepository _modemRepository;
        private readonly IOutboundMessageService _outboundMessageService;

        /// <summary>
        /// Device-keyed async queue: frames for one tracker are processed in order, so a slow DB
        /// write does not block the TCP read thread.
        /// </summary>
        private readonly IIngressQueue<BlackRockIngressMessage> _queue;

        public BlackRockIngressService
            (
                IConfiguration config,
                ILoggerFactory loggerFactory,
                ITMServerFactory tmServerFactory,
                IDeviceRepositoryFactory deviceRepositoryFactory,
                IModemRepository modemRepository,
                IOutboundMessageServiceFactory outboundMessageServiceFactory,
                IPublishConnectionStatus publishConnectionStatus,
                IIngressQueueFactory ingressQueueFactory
            )
            : base(config)
        {
            _loggerFactory = loggerFactory;
            _publishConnectionStatus = publishConnectionStatus;

            _processor = new BlackRockProcessor(loggerFactory);

            _tmServerFactory = tmServerFactory;
            _modemRepository = modemRepository;
            _deviceRepository = deviceRepositoryFactory.make(this);
            _outboundMessageService = outboundMessageServiceFactory.make(this);

            // Read once at construction; whatever the key holds, including no value, is passed
            // unchanged to the queue factory.
            var ingressKey = config[QUEUE_KEY_CONFIG];

            _queue = ingressQueueFactory.Create<BlackRockIngressMessage>(INGRESS_QUEUE_NAME, ingressKey);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var port = _config["ListenPortBlackRock"];

            // Ensures a modem record exists for the connector key and port, with active passed as
            // false, before the listener opens.
            _modemRepository.checkModemExists(MODEM_IMEI, port, false);

            // The logger is assigned here rather than in the constructor, so the event handlers
            // below depend on StartAsync having run first.
            _logger = _loggerFactory.getLogger(this);

            _server = _tmServerFactory.getServer(_config, this);

            // Handlers are attached before Start so the started event and the first connections
            // are not missed.
            _server.GprsStarted += OnServerStarted;
            _server.GprsClientConnectionAccepted += OnClientConnected;
            _server.GprsClientReceivedData += OnClientDataReceived;
            _server.GprsClientDisconnected += onClientDisconnectedPublishStatus;

            _server.Start();

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // publishDisconnectAll runs first and then the server stops; the null-conditional call
            // covers a stop when StartAsync never created a server.
            publishDisconnectAll();

            _server?.Stop();

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Detaches the started, accepted and data handlers and stops the server; if StartAsync
            // never ran there is nothing to release.
            if (_server != null)
            {
                _server.GprsStarted -= OnServerStarted;
                _server.GprsClientConnectionAccepted -= OnClientConnected;
                _server.GprsClientReceivedData -= OnClientDataReceived;

                _server.Stop();
            }
        }

        private void OnServerStarted(object sender)
        {
            _logger.Info("BlackRock Server Started...!");
        }

        private void OnClientConnected
            (
                object sender,
                object args
            )
        {
            _logger.Info("BlackRock Device Connected.");
        }

        private void OnClientDataReceived
            (
                object sender,
                TMClientReceivedData args
            )
        {
            var _remote_endpoint = args.Client.RemoteEndPoint.ToString();

            _logger.Info($"{_remote_endpoint} Received Raw: {args.DataString}");

            // A frame whose header cannot be parsed is dropped with no ACK and nothing queued.
            if (!BlackRockProcessor.TryGetProtocolHeader(args.Data, out var protocolNumber, out var serialNumber))
            {
                _logger.Warn("Processed data was null for " + _remote_endpoint);

                return;
            }

            var imei = _processor.GetImei(args);

            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(imei, EDeviceType.BlackRock);

            // Null means the repository neither found nor added the device, for example an unknown
            // tracker while auto-add is off. The frame is still ACKed so the device does not
            // resend it, but it is neither queued nor published.
            if (device == null)
            {
                ack(args, protocolNumber, serialNumber, _remote_endpoint);

                return;
            }

            publishConnected(args.Client, device);

            var message = new BlackRockIngressMessage(args.Data, imei, _remote_endpoint, args.DataString);

            // Queued under the device key so one tracker's frames are processed in arrival order.
            // On rejection no ACK is sent, which lets the device retransmit, except for location
            // frames, which are never ACKed.
            if (!_queue.TryEnqueue(imei, message))
            {
                _logger.Error
                (
                    $"BlackRock ingress: enqueue rejected for imei={imei} " +
                        $"protocol=0x{protocolNumber:X2} seq={serialNumber} — not acking" +
                        (protocolNumber == PROTOCOL_LOCATION
                            ? ", and this protocol is never acked, so the packet is lost."
                            : " so the device retransmits.")
                );

                return;
            }

            // ACK as soon as the frame is accepted onto the keyed queue; location-only frames are never acked.
            ack(args, protocolNumber, serialNumber, _remote_endpoint);

            // Reached only for known devices whose frame was queued and ACKed; the command is
            // given the device and this frame's args.
            sendPendingOutboundSms(device, args);
        }

        /// <summary>
        /// Replies only to login, heartbeat, alarm and alarm LBS frames, echoing the frame's serial
        /// number. Any other protocol, location included, falls through with no reply. For example,
        /// a heartbeat with serial 7 is answered with BuildAck(0x13, 7).
        /// </summary>
        private void ack
            (
                TMClientReceivedData args,
                byte protocolNumber,
                ushort serialNumber,
                string remoteEndPoint
            )
        {
            if (protocolNumber == PROTOCOL_LOGIN)
            {
                var login_ack = BlackRockProcessor.BuildAck(PROTOCOL_LOGIN, serialNumber);

                args.Client.Send(login_ack);

                _logger.Info("BlackRock Sent login ACK to " + remoteEndPoint);
            }
            else if (protocolNumber == PROTOCOL_HEARTBEAT)
            {
                var heartbeat_ack =
                    BlackRockProcessor.BuildAck(PROTOCOL_HEARTBEAT, serialNumber);

                args.Client.Send(heartbeat_ack);

                _logger.Info("BlackRock Sent heartbeat ACK to " + remoteEndPoint);
            }
            else if (protocolNumber == PROTOCOL_ALARM)
            {
                var alarm_ack =
                    BlackRockProcessor.BuildAck(PROTOCOL_ALARM, serialNumber);

                args.Client.Send(alarm_ack);

                _logger.Info("BlackRock Sent alarm ACK to " + remoteEndPoint);
            }
            else if (protocolNumber == PROTOCOL_ALARM_LBS)
            {
                var alarm_lbs_ack =
                    BlackRockProcessor.BuildAck(PROTOCOL_ALARM_LBS, serialNumber);

                args.Client.Send(alarm_lbs_ack);

                _logger.Info("BlackRock Sent alarm lbs ACK to " + remoteEndPoint);
            }
        }

        /// <summary>
        /// Called on every accepted frame from a known device, so each such contact gives the
        /// outbound service a chance to act.
        /// </summary>
        private void sendPendingOutboundSms(Device device, TMClientReceivedData args)
        {
            var cmd = new BlackRockOutboundMessageCommand(device, args);

            _outboundMessageService.process(cmd);
        }
    }
}
