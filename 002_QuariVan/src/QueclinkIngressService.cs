/*
 * Receives Queclink device traffic through a TM server, joins fragmented packets per remote
 * endpoint, identifies the sending device and then acknowledges, queues or answers each report.
 * StartAsync wires the server events and starts it. GprsClientReceivedData takes an endpoint lock,
 * splits the incoming bytes into packets, lets doAppendIncompletePackets join fragments through
 * the shared cache, and hands each valid packet to processData. processData enqueues a report
 * before acknowledging it, and treats heartbeats (GTHBD) separately: they are acknowledged but
 * never enqueued. StopAsync publishes a disconnect for all clients and then stops the server.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using QuariVan.EF;
using QuariVan.EFCache;


namespace QuariVan
{
    public class QueclinkIngressService : TMService, IHostedService, IDisposable
    {
        private const string MODEM_IMEI = "#OBDQCLConnector#";
        private const string INGRESS_QUEUE_NAME = "Queclink";
        private const string QUEUE_KEY_CONFIG = "QueclinkQueueKey";
        private const string CLIENT_PREFIX = "client_";
        /// <summary>
        /// Fragments are joined only if the cached part's timestamp is strictly less than this many
        /// seconds old. At 9.9 s the parts are joined; at 10 s the new part starts a fresh packet.
        /// </summary>
        private const int WAIT_PACKET_PARTS_SECONDS = 10;

        private ITMServer _server;
        private readonly ITMServerFactory _tmServerFactory;
        private readonly ILoggerFactory _loggerFactory;

        private readonly IModemRepository _modemRepository;
        private readonly IDeviceRepository _deviceRepository;
        private readonly IOutboundMessageService _outboundMessageService;
        private readonly IIngressQueue<QueclinkIngressMessage> _queue;
        // One lock object per remote endpoint.
        private Dictionary<string, object> _clientLocks = new Dictionary<string, object>();

        /// <summary>
        /// The ingress queue is created under the fixed name "Queclink", using the key read from
        /// the QueclinkQueueKey configuration entry.
        /// </summary>
        public QueclinkIngressService(IConfiguration config, ICache cache, ITMServerFactory tmServerFactory,
            ILoggerFactory loggerFactory, IModemRepository modemRepository, IDeviceRepository deviceRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory, IPublishConnectionStatus publishConnectionStatus,
            IIngressQueueFactory ingressQueueFactory) : base(config)
        {
            _localCache = cache;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.getLogger(this);
            _modemRepository = modemRepository;
            _deviceRepository = deviceRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _publishConnectionStatus = publishConnectionStatus;
            _queue = ingressQueueFactory.Create<QueclinkIngressMessage>(INGRESS_QUEUE_NAME,
                config[QUEUE_KEY_CONFIG]);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            string listenPort = _config["ListenPortObdQLK"];
            // Makes sure the connector's modem record exists for the configured listen port before
            // the server starts accepting devices.
            _modemRepository.checkModemExists(MODEM_IMEI, listenPort, true);

            _logger = _loggerFactory.getLogger(this);
            _server = _tmServerFactory.getServer(_config, this);
            // All handlers are attached before Start, so no event raised by the running server is
            // missed.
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
            // _server is only set by StartAsync, so the null check covers a stop without a prior
            // start.
            _server?.Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Declared with new and left empty, so calling Dispose through this type does nothing.
        /// </summary>
        public new void Dispose()
        {
        }

        private void GprsStarted(object sender)
        {
            _logger.Info("OBDQLK Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args)
        {
            _logger.Info("Connected!");
        }

        // Per-endpoint lock: serializes processing of the packets received from one endpoint.
        private object getLock(string remoteEndPointString)
        {
            // The dictionary itself is locked so that two threads seeing a new endpoint at once
            // share one lock object. Entries are added per distinct endpoint string and are not
            // removed here.
            lock (_clientLocks)
            {
                object retObj;
                if (!_clientLocks.TryGetValue(remoteEndPointString, out retObj))
                {
                    retObj = new object();
                    _clientLocks.Add(remoteEndPointString, retObj);
                }
                return retObj;
            }
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            string endPointString = args.Client.RemoteEndPoint.ToString();
            _logger.Info($"{endPointString} Received: {args.DataString} ");
            lock (getLock(endPointString))
            {
                // A single receive may carry several packets, so each one is handled in turn under
                // the same endpoint lock.
                var packets = QueclinkReceivedData.NormalizeData(args);
                foreach (var packet in packets)
                {
                    // This call can change the packet by prepending cached bytes, which is why
                    // IsValid is checked only after it.
                    doAppendIncompletePackets(packet);
                    if (packet.IsValid)
                        processData(packet);
                }
            }
        }

        // An incomplete packet is cached per endpoint; the parts that follow within the wait
        // window are appended until the packet becomes valid.
        private void doAppendIncompletePackets(QueclinkReceivedData arg)
        {
            // Complete packets bypass the fragment cache entirely.
            if (arg.IsValid)
                return;

            string endPointString = arg.Client.RemoteEndPoint.ToString();
            // Fragments from an endpoint reported as "UNKNOWN" cannot be matched to later parts,
            // so any cached state is dropped and the packet stays invalid.
            if (endPointString == "UNKNOWN")
            {
                _localCache.Delete(CLIENT_PREFIX + endPointString);
                return;
            }

            bool isRecent = false;
            byte[] cachedBytes = null;
            if (_localCache.HasKey(CLIENT_PREFIX + endPointString))
            {
                cachedBytes = _localCache.Get<byte[]>(CLIENT_PREFIX + endPointString);
                var timestamp = _localCache.GetKeyTimestamp(CLIENT_PREFIX + endPointString);
                isRecent = (DateTime.Now - timestamp).TotalSeconds < WAIT_PACKET_PARTS_SECONDS;
            }

            // Example: fragment A arrives at 0 s and is cached with a timestamp. Fragment B
            // arrives at 4 s; 4 < 10, so A is prepended to give AB. If AB is valid, the key is
            // deleted and the caller processes AB. If B instead arrives at 12 s, B is treated as a
            // new packet and overwrites A in the cache.
            if (isRecent)
            {
                arg.Prepend(cachedBytes);
                if (!arg.IsValid)
                {
                    _logger.Info("Appending INCOMPLETE packet for " + endPointString + ": " + arg.DataString);
                    _localCache.Cache<byte[]>(CLIENT_PREFIX + endPointString, arg.Data);
                    return;
                }
                _logger.Info("Packet complete for " + endPointString + ": " + arg.DataString);
                _localCache.Delete(CLIENT_PREFIX + endPointString);
                return;
            }

            _logger.Info("New packet for " + endPointString + ": " + arg.DataString);
            // A GTCRD reply is triggered only here, for the first part of a packet, not for later
            // fragments.
            __checkCrdData(arg);
            _localCache.CacheTimestamped<byte[]>(CLIENT_PREFIX + endPointString, arg.Data);
        }

        private void processData(QueclinkReceivedData args)
        {
            QueclinkProcessedData processedData = null;
            Device device;
            try
            {
                // Only the header is parsed here; a parse exception is logged and handled as a
                // missing device id below.
                processedData = QueclinkProcessor.ProcessHeader(args);
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("Failed process data: {0}", e.ToString()));
            }

            if (processedData == null || string.IsNullOrEmpty(processedData.DeviceId))
            {
                // The header could not identify a device, so the reply, if any, comes from the raw
                // packet's GetSack.
                string sack = args.GetSack();
                if (!string.IsNullOrEmpty(sack))
                    args.Client.Send(sack);
                return;
            }

            device = _deviceRepository.getOrAddDeviceIfAutoAdd(processedData.DeviceId, EDeviceType.QUECLINK);
            // No device was returned for this id. The report is still acknowledged so the device
            // stops resending it, and a heartbeat also gets its heartbeat reply.
            if (device == null)
            {
                ack(args, processedData);
                if (processedData.ProtocolName == "GTHBD")
                    sendGTHBDAck(args);
                return;
            }
            publishConnected(args.Client, device);
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);

            // A heartbeat is acknowledged, gets any pending outbound commands and then its
            // heartbeat reply. It is returned before the queue, so it is never enqueued.
            if (processedData.ProtocolName == "GTHBD")
            {
                ack(args, processedData);
                sendPendingOutboundSms(device, args);
                sendGTHBDAck(args);
                return;
            }

            // The queue is keyed by the device IMEI and holds the raw bytes, the endpoint and the
            // text of the report.
            if (!_queue.TryEnqueue(device.IMEI, new QueclinkIngressMessage(args.Data, args.Client.RemoteEndPoint, args.DataString)))
            {
                // Durability gate: do not ACK a report the gateway could not make durable, so the
                // device retransmits it instead of the report being dropped after an ACK.
                _logger.Error($"Queclink ingress: enqueue rejected for imei={device.IMEI} {processedData.ProtocolName} count={processedData.CountNumberHex} - not acking so the device retransmits.");
                return;
            }

            ack(args, processedData);

            // Follow-up commands go out only after the acknowledgement, and only for reports that
            // were enqueued.
            __sendGtEpsExtPowerVoltage(device, args, processedData);
            sendPendingOutboundSms(device, args);
        }

        private void ack(QueclinkReceivedData received, QueclinkProcessedData header)
        {
            // Without a count number there is nothing to acknowledge, so nothing is sent.
            if (string.IsNullOrEmpty(header.CountNumberHex))
                return;
            // Example: a CountNumberHex of "1A2B" produces "+SACK:1A2B$".
            byte[] retBytes = Helper.StringToBytes($"+SACK:{header.CountNumberHex}$");
            received.Client.Send(retBytes);
        }


        private void sendGTHBDAck(QueclinkReceivedData args)
        {
            // The whole packet is parsed again to read the protocol version and count string that
            // the heartbeat reply needs. A parse that returns null sends nothing.
            QueclinkProcessedData data = QueclinkProcessor.ProcessData(args);
            if (data == null)
                return;

            var ack = "+SACK:GTHBD,{0},{1}$";
            string version = data.ProtocolVersion;
            string countNumberHex = data.Get<string>("CountNumberHexStr");
            string sendAck = string.Format(ack, version, countNumberHex);

            args.Client.Send(sendAck);
            _logger.Info("Heartbeat ACK sent.");
        }

        // Hands the device's pending outbound commands to the outbound message service.
        private void sendPendingOutboundSms(Device device, TMClientReceivedData conn)
        {
            // Devices without an IMEI are skipped, so no command is created for them.
            if (string.IsNullOrEmpty(device.IMEI))
                return;
            var cmd = new OutboundMessageCommand(device, conn);
            _outboundMessageService.process(cmd);
        }

        private void __disableGtCrd(QueclinkReceivedData args, QueclinkProcessedData processed)
        {
            if (processed.ProtocolName == "GTCRD")
            {
                args.Client.Send("AT+GTCRA=gv500,0,50,50,50,0,500,500,,,,,,FFFF$");
            }
        }

        private void __sendGtEpsExtPowerVoltage(Device device, QueclinkReceivedData args, QueclinkProcessedData header)
        {
            // A null DeviceType is treated as 0, so only type 10 devices sending GTINF reports go
            // on to the voltage check.
            if ((device.DeviceType ?? 0) != 10 || header.ProtocolName != "GTINF")
            {
                return;
            }

            var processedData = QueclinkProcessor.ProcessData(args);
            if (processedData == null)
            {
                return;
            }

            string externalPowerVoltage = null;
            if (processedData.HasValue("ExternalPowerVoltageStr"))
            {
                externalPowerVoltage = processedData.Get<string>("ExternalPowerVoltageStr");
            }

            // The GTEPS command is sent when the report carries no external power voltage value,
            // either because the field is absent or because it is empty.
            if (string.IsNullOrEmpty(externalPowerVoltage))
            {
                string gTEPS = "AT+GTEPS=gv50m,2,250,450,,0,0,0,0,0,1,200,,,FFFF$";
                args.Client.Send(gTEPS);
            }
        }

        private void __initDeviceCommandInitialization(QueclinkReceivedData args, Device device)
        {
            // These three IMEIs are excluded from the initialization commands.
            if (device.IMEI == "860112042581514" || device.IMEI == "860112041266653" || device.IMEI == "860112041276975")
            {
                return;
            }
            if (device.DeviceType == 10)
            {
                var sentCommand = _localCache.Get<bool?>($"device_command_initialization:device_{device.ID}");
                // A null flag and a false flag both mean the commands were not sent yet. Setting
                // the flag afterwards stops them from being sent again while the cache entry
                // lasts.
                if ((sentCommand == null) || (sentCommand == false))
                {
                    var triggerThreshold = "AT+GTHBM=gv50m,1,150,200,250,300,50,150,200,250,300,50,,,,,0,0,0,0,,,,,FFFF$";
                    args.Client.Send(triggerThreshold);

                    _localCache.Cache<bool>($"device_command_initialization:device_{device.ID}", true);
                }
            }
            // Types 10 and 9 use the same cache key and each has its own command set. The GL500M
            // configuration is sent first, then GTNMD.
            if (device.DeviceType == 9)
            {
                var sentCommand = _localCache.Get<bool?>($"device_command_initialization:device_{device.ID}");
                if ((sentCommand == null) || (sentCommand == false))
                {
                    var gTCFG = "AT+GTCFG=gl500m,gl500m,GL500M,,0023,003F,1,10,11111111111111,1,0400,0,1,24,1,1,5,1,0000,0,0,20,0,,1,2,FFFF$";
                    args.Client.Send(gTCFG);

                    var gTNMD = "AT+GTNMD=gl500m,1,F,3,3,4,120,2,,,,,,,,FFFF$";
                    args.Client.Send(gTNMD);

                    _localCache.Cache<bool>($"device_command_initialization:device_{device.ID}", true);
                }
            }
        }

        private void __checkCrdData(QueclinkReceivedData arg)
        {
            var data = new QueclinkProcessedData();
            // With empty data no header fields are filled, so ProtocolName cannot match and
            // nothing is sent.
            if (!string.IsNullOrEmpty(arg.DataString))
            {
                QueclinkProcessor.processHeaderFields(arg, data);
            }
            if (data.ProtocolName == "GTCRD")
            {
                arg.Client.Send("AT+GTCRA=gv500,0,50,50,50,0,500,500,,,,,,FFFF$");

            }
        }
    }
}
