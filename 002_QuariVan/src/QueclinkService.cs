/*
 * Runs a TCP listener as a hosted service. StartAsync registers a connector modem, wires the
 * server's events, and starts both the server and the trip report check. Bytes received from a
 * client are split into packets under a lock for that client's endpoint. A fragment that is not
 * valid is held in the local cache for up to 10 seconds, until later bytes complete it. Each
 * complete packet is parsed by QueclinkProcessor, acknowledged with a +SACK reply, matched to a
 * device, given any pending outbound messages, and passed to QueclinkProcessorWorker; GTHBD
 * heartbeats instead get their own acknowledgement.
 */
using Microsoft.EntityFrameworkCore;
using NodaTime;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan {
    public class QueclinkService : TMService, Microsoft.Extensions.Hosting.IHostedService, IDisposable {

        private const string CACHE_FILENAME = "cache_qlk.db";
        private ITMServer _server;

        // The device used for non device specific connections
        private const string MODEM_IMEI = "#OBDQCLConnector#";
        private const string ROUTING_KEY_OBD_DIAGNOSTICS = "obd_diagnostics";

        /// <summary>
        /// Template for a position report, with __KEYWORD__ to be replaced by the report name
        /// before use. It is anchored at both ends and must end in a literal "$". The VIN group
        /// with its comma is optional: when present it is either empty or 16 to 17 characters, so a
        /// 17-character VIN followed by a comma is captured as VIN, and otherwise that field is
        /// read as DeviceName.
        /// </summary>
        public const string PATTERN_GTPOSITION_FORMAT = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

        // cache keys
        private const string CLIENT_PREFIX = "client_";

        // Packets are now sent in two packets for GV300
        private const int WAIT_PACKET_PARTS_SECONDS = 10;

        /// <summary>
        /// Used in StartAsync to build the listening server from the configuration.
        /// </summary>
        private ITMServerFactory _tmServerFactory;
        private ILoggerFactory _loggerFactory;
        private IModemRepository _modemRepository;
        private ITripReportCheckService _tripReportCheckService;
        private IOutboundMessageService _outboundMessageService;
        /// <summary>
        /// Receives every parsed packet that is not a heartbeat, together with the device resolved
        /// for it.
        /// </summary>
        private QueclinkProcessorWorker _worker;

        /// <summary>
        /// Most repositories and checks are not kept here but handed to the worker. The outbound
        /// message service is built with this instance, so it is bound to this service.
        /// </summary>
        public QueclinkService(
            Microsoft.Extensions.Configuration.IConfiguration config,
            ICache cache,
            ITMServerFactory tmServerFactory,
            ILoggerFactory loggerFactory,
            IModemRepository modemRepository,
            IDeviceRepository deviceRepository,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IZoneCheckService zoneCheckService,
            ISpeedCheckService speedCheckService,
            ILocationReportRepository locationReportRepository,
            IObdDtcRepository obdDtcRepository,
            IObdDiagnosticsRepository obdDiagnosticsRepository,
            IMQ mq,
            ITripReportCheckService tripReportCheckService,
            IPublishConnectionStatus publishConnectionStatus
            ) : base(config) {
            _config = config;
            _localCache = cache;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            _modemRepository = modemRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _worker = new QueclinkProcessorWorker(config, cache, loggerFactory.getLogger(this), deviceRepository, zoneCheckService, speedCheckService, locationReportRepository, obdDtcRepository, obdDiagnosticsRepository, mq, tripReportCheckService);
            _tripReportCheckService = tripReportCheckService;
            _publishConnectionStatus = publishConnectionStatus;
        }

        /// <summary>
        /// Synchronous despite its signature; it returns a completed task. The logger is assigned
        /// before the server is created and started, so the event handlers below already have it
        /// when the server fires GprsStarted.
        /// </summary>
        public System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken cancellationToken) {
            string port = _config["ListenPortObdQLK"];
            // Makes sure the shared connector modem exists for the port read from
            // "ListenPortObdQLK".
            _modemRepository.checkModemExists(
                QueclinkService.MODEM_IMEI,
                port,
                true
                );

            // Start the server
            _logger = _loggerFactory.getLogger((Object)this);

            _server = _tmServerFactory.getServer(_config, this);
            _server.GprsStarted += new OnGprsStarted(GprsStarted);
            _server.GprsClientConnectionAccepted += new OnGprsClientConnectionAccepted(GprsClientConnectionAccepted);
            _server.GprsClientReceivedData += new OnGprsClientReceivedData(GprsClientReceivedData);
            // Disconnects go straight to the status publisher, not to a local handler.
            _server.GprsClientDisconnected += new OnGprsClientDisconnected(onClientDisconnectedPublishStatus);

            _server.Start();

            _tripReportCheckService.start();

            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Publishes a disconnection for all clients before stopping the trip check and then the
        /// server.
        /// </summary>
        public System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken cancellationToken) {

            publishDisconnectAll();

            _tripReportCheckService.stop();

            _server.Stop();

            return System.Threading.Tasks.Task.CompletedTask;
        }


        public void Dispose() {
        }

        private void GprsStarted(object sender) {
            _logger.Info("OBDQLK Server Started...!");
        }

        private void GprsClientConnectionAccepted(object sender, object args) {
            _logger.Info("Connected!");
        }

        // One lock object per remote endpoint so the packets of a client are
        // processed one after the other.
        private Dictionary<String, Object> _clientLocks = new Dictionary<string, object>();

        /// <summary>
        /// The dictionary is locked so that lookup and insert happen as one step across threads.
        /// The same endpoint string always gets back the same object, even when two threads ask for
        /// it at once.
        /// </summary>
        private Object getLock(String remoteEndPointString) {
            lock (_clientLocks) {
                Object o;
                if (!_clientLocks.TryGetValue(remoteEndPointString, out o)) {
                    o = new Object();
                    _clientLocks.Add(remoteEndPointString, o);
                }
                return o;
            }
        }

        /// <summary>
        /// NormalizeData can produce several packets from one read, and they are handled in order.
        /// Each one first goes through fragment joining, which may turn an invalid piece into a
        /// valid packet, and only packets that are valid afterwards are processed.
        /// </summary>
        private void GprsClientReceivedData(object sender, TMClientReceivedData args) {

            String clientRemoteEndPoint = args.Client.RemoteEndPoint.ToString();

            _logger.Info(String.Format("{0} Received: {1} ", clientRemoteEndPoint, args.DataString));

            // Serializes handling per endpoint, so fragments from one client are joined in arrival
            // order; different clients still run in parallel.
            lock (getLock(clientRemoteEndPoint)) {

                foreach (QueclinkReceivedData normalizedData in QueclinkReceivedData.NormalizeData(args)) {

                    doAppendIncompletePackets(normalizedData);
                    if (normalizedData.IsValid) {
                        processData(normalizedData);
                    }
                }
            }
        }


        /// <summary>
        /// Works on arg in place. Example: a first fragment arrives invalid, so it is stored with a
        /// timestamp. If the rest arrives 4 seconds later, it is prepended with the stored bytes,
        /// becomes valid, and the cache entry is deleted, letting the caller process it. After 10
        /// seconds the stored bytes are ignored and the new piece starts a fresh buffer.
        /// </summary>
        private void doAppendIncompletePackets(QueclinkReceivedData arg) {

            if (arg.IsValid) {
                // no need - this is all s good
                return;
            }
            String clientIpPort = arg.Client.RemoteEndPoint.ToString();
            if (clientIpPort == "UNKNOWN") {
                // Do not cache when UNKNOWN as 
                // this can be got form simulating an endpoint
                _localCache.Delete(CLIENT_PREFIX + clientIpPort);
                return;
            }
          
            var t = _localCache.HasKey(CLIENT_PREFIX + clientIpPort);

            bool bufferHasData = false;
            byte[] bufferData = null;
            // need to retrieve any cached data for this
            // device location to append
            if (_localCache.HasKey(CLIENT_PREFIX + clientIpPort)) {
                bufferData = _localCache.Get<byte[]>(CLIENT_PREFIX + clientIpPort);
                DateTime cachedAtUtc = _localCache.GetKeyTimestamp(CLIENT_PREFIX + clientIpPort);
                // Keeps a buffer only if it is younger than WAIT_PACKET_PARTS_SECONDS; older bytes
                // are treated as stale.
                bufferHasData = (DateTime.Now - cachedAtUtc).TotalSeconds < WAIT_PACKET_PARTS_SECONDS;
            }

            if (bufferHasData) {
                arg.Prepend(bufferData);

                if (!arg.IsValid) {
                    _logger.Info("Appending INCOMPLETE packet for " +
                        clientIpPort + ": " +
                        arg.DataString);
                    // Still incomplete, so the joined bytes replace the buffer and wait for a
                    // further part.
                    _localCache.Cache(CLIENT_PREFIX + clientIpPort, arg.Data);
                } else {
                    _logger.Info("Packet complete for " +
                        clientIpPort + ": " +
                        arg.DataString);
                    _localCache.Delete(CLIENT_PREFIX + clientIpPort);
                }

            }

            if (!bufferHasData) {
                // first part of a packet, keep it until the rest arrives
                _logger.Info("New packet for " + clientIpPort + ": " + arg.DataString);

                // Only the header of the first fragment is read here, so a GTCRD report is
                // answered even before it is complete.
                __checkCrdData(arg);

                _localCache.CacheTimestamped(CLIENT_PREFIX + clientIpPort, arg.Data);
            }
        }

        /// <summary>
        /// Sends nothing when the parsed count number is empty.
        /// </summary>
        private void ack(QueclinkReceivedData received, QueclinkProcessedData processed) {
            // Acknowledge the packet with its count number
            if (String.IsNullOrEmpty(processed.CountNumberHex)) {
                return;
            }

            byte[] packet = Helper.StringToBytes(
                String.Format("+SACK:{0}$", processed.CountNumberHex)
                );
            // respond to the client
            received.Client.Send(packet);
        }

        private void processData(QueclinkReceivedData args) {

            QueclinkProcessedData processed = null;

            // Exceptions from parsing are logged and then treated like a failed parse below.
            try {
                processed = QueclinkProcessor.ProcessData(args);
            } catch (Exception e) {
                // squelch - there are lots of weird formats that will probably
                // break this...
                _logger.Error(String.Format("Failed process data: {0}", e.ToString()));
            }

            // Covers both a failed parse and a packet without a device id. GetSack still lets such
            // a packet be acknowledged when it yields a reply.
            if (processed == null || String.IsNullOrEmpty(processed.DeviceId)) {
                // not processed, but a SACK may still be needed for the packet
                String sack = args.GetSack();
                if (!String.IsNullOrEmpty(sack)) {
                    args.Client.Send(sack);
                }
                return;
            }

            // processed at this point so
            ack(args, processed);

            if (String.IsNullOrEmpty(processed.DeviceId)) {
                return;
            }

            // The device may be null; it is still passed to publishConnected and to the worker.
            EF.Device device = _worker.getDevice(processed);

            publishConnected(args.Client, device);
            

            if (device != null) {
                sendPendingOutboundSms(device, processed, args);
                LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);
            }

            // A heartbeat gets both the generic ack above, when it has a count number, and its own
            // GTHBD reply, and it is never passed to the worker.
            if (processed.ProtocolName == "GTHBD") {
                sendGTHBDAck(device, processed, args);

            } else {
                _worker.processData(device, processed);
            }
        }


        /// <summary>
        /// Replies with the protocol version and the hex count number read from the parsed fields,
        /// for example +SACK:GTHBD,{version},{count}$.
        /// </summary>
        private void sendGTHBDAck(EF.Device device, QueclinkProcessedData processed, QueclinkReceivedData args) {
            String fmt = "+SACK:GTHBD,{0},{1}$";
            String protocolVersion = processed.ProtocolVersion;
            String countNumberHex = processed.Get<String>("CountNumberHexStr");
            String resp = String.Format(fmt, protocolVersion, countNumberHex);
            args.Client.Send(resp);
            _logger.Info("Heartbeat ACK sent.");
        }


        /// <summary>
        /// Devices without an IMEI are skipped. Otherwise the device and the live connection are
        /// passed as a command, so the outbound service can reply over the same socket.
        /// </summary>
        private void sendPendingOutboundSms(Device device, QueclinkProcessedData processed, TMClientReceivedData conn) {

            if (String.IsNullOrEmpty(device.IMEI)) {
                return;
            }

            OutboundMessageCommand c = new OutboundMessageCommand(device, conn);
            _outboundMessageService.process(c);
        }


        private void __disableGtCrd(QueclinkReceivedData args, QueclinkProcessedData processed) {
            if (processed.ProtocolName == "GTCRD") {
                args.Client.Send("AT+GTCRA=gv500,0,50,50,50,0,500,500,,,,,,FFFF$");
            }
        }

        /// <summary>
        /// The listed IMEIs are skipped. For the other devices, a bool flag cached under the device
        /// ID makes each command set be sent only once, as long as that cache entry lasts. GV300
        /// and GL500 share the same key pattern.
        /// </summary>
        private void __initDeviceCommandInitialization(QueclinkReceivedData args, EF.Device device) {
            // these devices never get the initialization commands
            if (device.IMEI == "860112042581514"
                || device.IMEI == "860112041266653"
                || device.IMEI == "860112041276975") {
                return;
            }

            if (device.DeviceType == (int)EDeviceType.GV300) {
                // Harsh behaviour thresholds, sent only once
                var hasSentHM = _localCache.Get<bool?>("device_command_initialization:device_" + device.ID.ToString());
                if (!hasSentHM.HasValue || !hasSentHM.Value) {
                    args.Client.Send("AT+GTHBM=gv50m,1,150,200,250,300,50,150,200,250,300,50,,,,,0,0,0,0,,,,,FFFF$");
                    _localCache.Cache("device_command_initialization:device_" + device.ID.ToString(), true);
                }
            }

            if (device.DeviceType == (int)EDeviceType.GL500) {
                var hasSent = _localCache.Get<bool?>("device_command_initialization:device_" + device.ID.ToString());
                if (!hasSent.HasValue || !hasSent.Value) {
                    // configuration and non movement detection, sent only once
                    args.Client.Send("AT+GTCFG=gl500m,gl500m,GL500M,,0023,003F,1,10,11111111111111,1,0400,0,1,24,1,1,5,1,0000,0,0,20,0,,1,2,FFFF$");
                    args.Client.Send("AT+GTNMD=gl500m,1,F,3,3,4,120,2,,,,,,,,FFFF$");
                    _localCache.Cache("device_command_initialization:device_" + device.ID.ToString(), true);

                }

            }
        }

        /// <summary>
        /// A fresh QueclinkProcessedData is filled with header fields only, so this works on a
        /// fragment that cannot be fully parsed. An empty DataString leaves ProtocolName unset, and
        /// nothing is sent.
        /// </summary>
        private void __checkCrdData(QueclinkReceivedData arg) {
            QueclinkProcessedData processed = new QueclinkProcessedData();
            if (!String.IsNullOrEmpty(arg.DataString)) {
                QueclinkProcessor.processHeaderFields(arg, processed);
            }
            if (processed.ProtocolName == "GTCRD") {
                arg.Client.Send("AT+GTCRA=gv500,0,50,50,50,0,500,500,,,,,,FFFF$");
            }
        }

        // configures the external power voltage reporting when a GTINF
        // report has no external power voltage
        private void __sendGtEpsExtPowerVoltage(EF.Device device, QueclinkReceivedData args, QueclinkProcessedData processed) {
            // Only GV300 devices get this command.
            if (device.DeviceType != (int)EDeviceType.GV300) {
                return;
            }
            if (processed.ProtocolName == "GTINF") {
                String extPowerVolt = null;
                // A missing field and an empty field are handled alike; either one triggers the
                // GTEPS command.
                if (processed.HasValue("ExternalPowerVoltageStr")) {
                    extPowerVolt = processed.Get<String>("ExternalPowerVoltageStr");
                }
                // so no valid power is present...
                if (String.IsNullOrEmpty(extPowerVolt)) {
                    args.Client.Send("AT+GTEPS=gv50m,2,250,450,,0,0,0,0,0,1,200,,,FFFF$");
                }
            }
        }

    }
}
