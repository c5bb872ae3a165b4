/*
 * Runs a hosted TCP listener for Tramigo trackers and turns each received chunk into saved and
 * published location reports plus replies to the device. StartAsync builds the server from
 * configuration and wires its events. GprsClientReceivedData splits text traffic into packets,
 * rejoins fragments kept on the client, and hands each valid packet to processData; binary-mode
 * traffic instead drives a firmware upload. processData resolves the device, skips repeats using a
 * per-device sequence number in the local cache, and lets a type-specific save method map fields
 * onto a LocationReport. The report is then checked, published and acknowledged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using NLog;
using QuariVan.EF;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using System.Dynamic;
using NodaTime;
using NodaTime.TimeZones;
using Newtonsoft.Json;
using Microsoft.Extensions.Hosting;

namespace QuariVan
{
    /// <summary>
    /// Hosted service built on TMService. Fields such as _config, _localCache, _mq, _logger and
    /// _publishConnectionStatus are assigned here but declared in the base type, as are
    /// publishConnected and publishDisconnectAll.
    /// </summary>
    public class TramigoService : TMService, IHostedService, IDisposable
    {
        private const string CACHE_FILENAME = "cache_tmg.db";
        private const string CLIENT_PREFIX = "client_";
        /// <summary>
        /// Key prefix for the last processed sequence number of a device; the device ID is
        /// appended, e.g. device 42 gives "device_last_processed_42".
        /// </summary>
        private const string DEVICE_PREFIX = "device_last_processed_";
        /// <summary>
        /// Key prefix under which the latest packet carrying IoStates is cached per device, so the
        /// next packet's mask can be compared bit by bit.
        /// </summary>
        private const string DEVICE_M2MV2_EXTENDED_REPORT_PREFIX = "device_m2mv2_ext_";
        /// <summary>
        /// A stored fragment older than this many seconds is not joined with new data; the new
        /// piece replaces it instead.
        /// </summary>
        private const int WAIT_PACKET_PARTS_SECONDS = 160;
        /// <summary>
        /// Lower bound, in minutes, of how far Generated_Utc may run ahead of the receive time
        /// before it is pulled back to that time.
        /// </summary>
        private const int ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE = 1;
        /// <summary>
        /// Upper bound: 24 × 60 × 14 = 20160 minutes, i.e. 14 days; timestamps further ahead than
        /// this are left untouched.
        /// </summary>
        private const int ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE = (24 * 60 * 14);
        private static TimeZoneInfo CHINA_TIME_ZONE = TimeZoneInfo
            .GetSystemTimeZones()
            .Where(t => t.StandardName == "China Standard Time")
            .FirstOrDefault();
        private ITMServer _server;
        private string _defaultDeviceTimezone;
        /// <summary>
        /// Pseudo-IMEI under which the listening server itself is registered as a modem at startup.
        /// </summary>
        private const string MODEM_IMEI = "#GPRSServer#";
        /// <summary>
        /// Firmware image served during binary-mode uploads; it stays null when ServiceTramigoFW is
        /// not configured.
        /// </summary>
        private TramigoFwFile _fwFile;
        private ITMServerFactory _tmServerFactory;
        private ILoggerFactory _loggerFactory;
        private IDeviceRepository _deviceRepository;
        private IModemRepository _modemRepository;
        private ILocationReportRepository _locationReportRepository;
        private ICanbusParameterRepository _canbusParameterRepository;
        private ICanbusReportDetailRepository _canbusReportDetailRepository;
        private IIgnitionPeriodService _ignitionPeriodService;
        private ICheckIsGpsJump _checkIsGpsJump;
        private IOutboundMessageService _outboundMessageService;
        /// <summary>
        /// Placeholder the device sends when it has no landmark; any landmark containing this text
        /// is stored as null.
        /// </summary>
        private const string NO_LANDMARK = "(Landmarks not loaded)";
        /// <summary>
        /// Only stores dependencies. The logger, the default timezone, the firmware file and the
        /// server are set up later in StartAsync, so none of them exist before the host starts the
        /// service. The outbound message service is built with this instance.
        /// </summary>
        public TramigoService(
            IConfiguration config,
            EFCache.ICache localCache,
            ITMServerFactory tmServerFactory,
            ILoggerFactory loggerFactory,
            IDeviceRepository deviceRepository,
            IModemRepository modemRepository,
            ILocationReportRepository locationReportRepository,
            ICanbusParameterRepository canbusParameterRepository,
            ICanbusReportDetailRepository canbusRepositoryDetailRepository,
            IMQ mq,
            IOutboundMessageServiceFactory outboundMessageServiceFactory,
            IIgnitionPeriodService ignitionPeriodService,
            ICheckIsGpsJump checkIsGpsJump,
            IPublishConnectionStatus publishConnectionStatus
        ) : base(config)
        {
            _config = config;
            _localCache = localCache;
            _tmServerFactory = tmServerFactory;
            _loggerFactory = loggerFactory;
            
            _deviceRepository = deviceRepository;
            _modemRepository = modemRepository;
            _locationReportRepository = locationReportRepository;
            _canbusParameterRepository = canbusParameterRepository;
            _canbusReportDetailRepository = canbusRepositoryDetailRepository;
            
            _mq = mq;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            
            _ignitionPeriodService = ignitionPeriodService;
            _checkIsGpsJump = checkIsGpsJump;
            _publishConnectionStatus = publishConnectionStatus;
        }
        /// <summary>
        /// Order matters here. The modem record is ensured and the logger created before the server
        /// exists, and every event handler is attached before Start, so no connection or data event
        /// arrives without a handler. A missing DefaultDeviceTimezone falls back to Etc/UTC, which
        /// every later local/UTC conversion uses for devices without their own zone.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            string fwfile = _config["ServiceTramigoFW"];
            if (!string.IsNullOrEmpty(fwfile))
            {
                _fwFile = new TramigoFwFile(fwfile);
            }
            _defaultDeviceTimezone = _config["DefaultDeviceTimezone"] ?? "Etc/UTC";

            string listenPort = _config["ListenPortTramigo"];
            _modemRepository.checkModemExists(MODEM_IMEI, listenPort, true);

            _logger = _loggerFactory.getLogger(this);
            // The factory receives this service along with the configuration.
            _server = _tmServerFactory.getServer(_config, this);
            _server.GprsStarted += new OnGprsStarted(GprsStarted);
            _server.GprsClientConnectionAccepted += new OnGprsClientConnectionAccepted(GprsClientConnectionAccepted);
            _server.GprsClientReceivedData += new OnGprsClientReceivedData(GprsClientReceivedData);
            // Both disconnect handlers are attached to the same event. A multicast delegate calls
            // them in subscription order, so the status is published before the log line is
            // written.
            _server.GprsClientDisconnected += new OnGprsClientDisconnected(onClientDisconnectedPublishStatus);
            _server.GprsClientDisconnected += new OnGprsClientDisconnected(GprsClientDisconnected);
            _server.Start();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes a disconnect status for the clients but leaves the server running; the
        /// listener itself is stopped only in Dispose.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            publishDisconnectAll();

            return Task.CompletedTask;
        }
        /// <summary>
        /// Stops the server if StartAsync created it; when startup never ran, _server is null and
        /// nothing happens.
        /// </summary>
        public void Dispose()
        {
            if (_server != null)
            {
                _server.Stop();
            }
        }

        private void GprsStarted(object sender)
        {
            string listenPort = _config["ListenPortTramigo"];
            _logger.Info($"TMG Server Started on port {listenPort}");
        }
        /// <summary>
        /// Logs each accepted connection. A client that is not an ITMClient is logged as UNKNOWN,
        /// and one without an IMEI yet is logged as "?"; processData fills in the IMEI later.
        /// </summary>
        private void GprsClientConnectionAccepted(object sender, object args)
        {
            ITMClient client = args as ITMClient;
            string remoteEndpoint = client != null ? client.RemoteEndPoint : "UNKNOWN";
            string imei = (client != null && !string.IsNullOrEmpty(client.IMEI)) ? client.IMEI : "?";
            _logger.Info($"Client connected: {remoteEndpoint} (IMEI={imei})");
        }

        /// <summary>
        /// Logs how long the client stayed connected, from its ConnectedAt to now. Without a client
        /// both ends are the same instant, so the duration is zero.
        /// </summary>
        private void GprsClientDisconnected(object sender, object args)
        {
            ITMClient client = args as ITMClient;
            string remoteEndpoint = client != null ? client.RemoteEndPoint : "UNKNOWN";
            string imei = (client != null && !string.IsNullOrEmpty(client.IMEI)) ? client.IMEI : "?";
            DateTime disconnectedAt = DateTime.UtcNow;
            DateTime connectedAt = client != null ? client.ConnectedAt : disconnectedAt;
            TimeSpan duration = disconnectedAt - connectedAt;
            _logger.Info($"Client disconnected: {remoteEndpoint} (IMEI={imei}) connectedAt={connectedAt:yyyy-MM-dd HH:mm:ss.fff}Z disconnectedAt={disconnectedAt:yyyy-MM-dd HH:mm:ss.fff}Z duration={duration}");
        }

        /// <summary>
        /// Entry point for every received chunk. Binary-mode clients go straight to the firmware
        /// handler. Text data is normalized into packets, and the last one, which may be cut off,
        /// is taken out. It is merged with any fragment stored on the client, normalized again and
        /// appended back, so a packet split across TCP reads can be rebuilt. Only packets marked
        /// valid reach processData; invalid ones are only counted in the log.
        /// </summary>
        private void GprsClientReceivedData(object sender, TMClientReceivedData args)
        {
            if (args == null || args.Client == null)
            {
                _logger.Warn("GprsClientReceivedData fired with null args/client; skipping");
                return;
            }
            string remoteEndpointIn = args.Client.RemoteEndPoint.ToString();
            // Cast through object because the server hands out ITMClient; a direct cast like this
            // throws InvalidCastException if the client is not an ITramigoClient.
            ITramigoClient tramigoClientIn = (ITramigoClient)(object)args.Client;
            string imeiIn = !string.IsNullOrEmpty(args.Client.IMEI) ? args.Client.IMEI : "?";
            int dataLength = args.Data != null ? args.Data.Length : 0;
            string transportMode = tramigoClientIn.IsBinaryMode ? "binary" : "text";
            _logger.Info($"{remoteEndpointIn} (IMEI={imeiIn}, mode={transportMode}) Received {dataLength} bytes: {args.DataString}");
            if (tramigoClientIn.IsBinaryMode)
            {
                _logger.Info($"{remoteEndpointIn} (IMEI={imeiIn}) Routing to binary processor");
                processBinaryData(sender, args);
                return;
            }
            List<TramigoReceivedData> rdatas = TramigoReceivedData.NormalizeData(args);
            _logger.Info($"{remoteEndpointIn} (IMEI={imeiIn}) Normalized into {(rdatas != null ? rdatas.Count : 0)} packet(s)");
            // Only the final packet of a chunk can be cut off by the read boundary, so only that
            // packet goes through fragment handling.
            TramigoReceivedData last = rdatas != null && rdatas.Count > 0 ? rdatas.Last() : null;
            if (last != null)
            {
                rdatas.RemoveAt(rdatas.Count - 1);
                doAppendIncompletePackets(last);
                // Normalizes the same object again after doAppendIncompletePackets, which may have
                // prepended a stored fragment to it; pieces that are still invalid are skipped in
                // the loop below.
                List<TramigoReceivedData> incomplete = TramigoReceivedData.NormalizeData(last);
                rdatas.AddRange(incomplete);
            }
            int validCount = rdatas.Count(d => d.IsValid);
            int invalidCount = rdatas.Count - validCount;
            _logger.Info($"{remoteEndpointIn} (IMEI={imeiIn}) Processing {validCount} valid, {invalidCount} invalid packet(s)");
            // Packets are handled one at a time in arrival order. processData catches its own
            // exceptions, so one failing packet does not stop the rest of the chunk.
            foreach (TramigoReceivedData d in rdatas)
            {
                if (!d.IsValid) continue;
                processData(sender, d);
            }
        }
        /// <summary>
        /// Keeps per-client fragments in client.IncompleteData. A valid packet is left alone. If a
        /// stored fragment is younger than WAIT_PACKET_PARTS_SECONDS and the new piece starts with
        /// a valid header, the new piece replaces the fragment. If the fragment is fresh and the
        /// new piece has no header, the fragment is prepended and the result is normalized again.
        /// Leftover invalid bytes then become the new fragment; otherwise the fragment is cleared.
        /// In any other case the new piece is stored as a new fragment. Example: a fragment stored
        /// 200 s ago is stale (200 ≥ 160) and is overwritten.
        /// </summary>
        private void doAppendIncompletePackets(TramigoReceivedData tdata)
        {
            if (tdata.IsValid) return;
            string endPoint = tdata.Client.RemoteEndPoint.ToString();
            // A fragment cannot be tied to a client without a known endpoint, so none is stored.
            if (endPoint == "UNKNOWN") return;

            ITramigoClient client = (ITramigoClient)tdata.Client;

            bool hadIncomplete = false;
            byte[] incompleteData = null;
            if (client.IncompleteData.HasData)
            {
                incompleteData = client.IncompleteData.GetData();
                // Precondition: when HasData is true, DateSet must be set, or this cast throws.
                DateTime date = (DateTime)client.IncompleteData.DateSet;
                TimeSpan diff = DateTime.Now - date;
                hadIncomplete = diff.TotalSeconds < WAIT_PACKET_PARTS_SECONDS;
            }

            // A fresh valid header means a new packet is starting, so the older fragment is
            // dropped instead of being glued in front of it.
            if (hadIncomplete && tdata.IsValidHeader)
            {
                _logger.Info("New valid header packet for " + endPoint + ": " + tdata.DataString);
                client.IncompleteData.SetData(tdata.Data);
                return;
            }

            if (hadIncomplete)
            {
                // Prepend is called for its effect on tdata. The caller normalizes this same
                // object afterwards, so the joined bytes are what get processed.
                tdata.Prepend(incompleteData);
                List<TramigoReceivedData> lastrdatas = TramigoReceivedData.NormalizeData(tdata);
                List<byte> invalidBytes = new List<byte>();
                foreach (TramigoReceivedData d in lastrdatas)
                {
                    // All invalid pieces are collected; if the join still leaves unparsed bytes,
                    // they are kept as the fragment for the next read.
                    if (!d.IsValid) invalidBytes.AddRange(d.Data);
                }
                if (invalidBytes.Count() > 0)
                {
                    _logger.Info("INCOMPLETE packet for " + endPoint + ": " + tdata.DataString);
                    client.IncompleteData.ReplaceData(invalidBytes.ToArray());
                    return;
                }
                _logger.Info("Packet complete for " + endPoint + ": " + tdata.DataString);
                client.IncompleteData.ClearData();
                return;
            }

            _logger.Info("New incomplete packet for " + endPoint + ": " + tdata.DataString);
            client.IncompleteData.SetData(tdata.Data);
        }
        /// <summary>
        /// Compares only with the last number cached for the device, so only an immediate repeat
        /// counts as processed. Example: after 41 is saved, a resent 41 is skipped, but 40 arriving
        /// after 41 is saved again. With nothing cached it returns false.
        /// </summary>
        private bool isSequenceNumberProcessed(Device device, TramigoProcessedData processed)
        {
            int? lastSequence = _localCache.Get<int?>(DEVICE_PREFIX + device.ID.ToString());
            return lastSequence != null && lastSequence == processed.SequenceNumber;
        }
        /// <summary>
        /// Called only after a packet has been saved, published and acknowledged, so a packet that
        /// fails before that point is not marked as processed.
        /// </summary>
        private void cacheSequenceNumber(Device device, TramigoProcessedData processed)
        {
            _localCache.Cache(DEVICE_PREFIX + device.ID.ToString(), processed.SequenceNumber);
        }

        /// <summary>
        /// Handles one valid text packet end to end. Packets without a sender ID or content are
        /// dropped without a reply. The device is looked up or created from the formatted IMEI, its
        /// connection status is published, and its IMEI is copied onto the client if unset. Pings
        /// and repeats are only acknowledged and given a chance to send pending outbound messages.
        /// New reports are saved, checked, published and acknowledged, and only then is their
        /// sequence number cached.
        /// </summary>
        private void processData(object sender, TramigoReceivedData args)
        {
            try
            {
                TramigoProcessedData processed = TramigoProcessor.ProcessData(args);
                if (processed == null || string.IsNullOrEmpty(processed.SenderID) || processed.ContentObject == null)
                    return;
                // If the client is in binary mode by now, the packet goes to the firmware handler
                // instead of being saved.
                if (((ITramigoClient)args.Client).IsBinaryMode)
                {
                    processBinaryData(sender, args);
                    return;
                }
                string imei = Helper.getFormattedImei(processed.SenderID, EDeviceType.TRAMIGO);
                Device device = _deviceRepository.getOrAddDevice(imei, EDeviceType.TRAMIGO);
                if (device == null) return;
                publishConnected(args.Client, device);
                // Fills in the client's IMEI from its first identified packet, so later connect
                // and disconnect log lines show it.
                if (string.IsNullOrEmpty(args.Client.IMEI))
                        args.Client.IMEI = device.IMEI;
                // The raw packet text of each device also goes to that device's own log.
                LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);
                if (processed.HasProperty<bool>("IsPing"))
                {
                    ack(device, args);
                    // Ping packets carry no report. They are acknowledged and used to push pending
                    // outbound messages, but they are neither saved nor sequence-cached.
                    sendPendingOutboundSms(device, processed, args);
                    return;
                }
                if (isSequenceNumberProcessed(device, processed))
                {
                    _logger.Info("Previously processed: " + processed.SequenceNumber.ToString());
                    // Repeats are acknowledged again but not written a second time.
                    ack(device, args);
                    sendPendingOutboundSms(device, processed, args);
                    return;
                }
                // Order matters. Reports are saved first so they have IDs, invalid dates are
                // soft-deleted by ID, GPS jumps are flagged, and only then is anything published.
                // publishLocationReports rethrows, so if publishing fails no ack is sent and the
                // sequence number is not cached. The same packet is then processed again if it
                // arrives again.
                List<LocationReport> lrs = saveToDatabase(device, processed);
                doCheckInvalidDate(lrs);
                checkGpsJump(lrs);
                publishLocationReports(device, lrs);
                ack(device, args);
                cacheSequenceNumber(device, processed);
                sendPendingOutboundSms(device, processed, args);
            }
            catch (ArgumentException ex)
            {
                // When parsing fails with ArgumentException, two packet shapes, told apart by the
                // first byte and a byte at a fixed offset, are still acknowledged without a
                // device; anything else is only logged with the message. The length checks keep
                // the offset reads inside the array.
                byte[] bytes = args.Data;
                if (bytes[0] == 0x04 && bytes.Length >= 20 && bytes[19] == 0x32)
                    ack(null, args);
                else if (bytes[0] == 0x02 && bytes.Length >= 15 && bytes[14] == 0x32)
                    ack(null, args);
                else
                    _logger.Error(string.Format("Failed process data: {0}", ex.Message));
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the full exception, and no ack is sent.
                _logger.Error(string.Format("Failed process data: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Drives a block-by-block firmware upload from the device's replies. An IsFwAck reply
        /// names CurrentPacket: while it is within _fwFile.PacketSize that block is sent; past it,
        /// the end-of-transfer packet is sent and the client leaves binary mode, so its next data
        /// is parsed as text. IsFwNak and IsFwUck resend the same block. Every handled reply also
        /// publishes progress, and replies with none of these flags are ignored. Example: with
        /// PacketSize 120 and CurrentPacket 121, EOT is sent and text mode is restored.
        /// </summary>
        private void processBinaryData(object sender, TMClientReceivedData args)
        {
            TramigoProcessedData pdata = TramigoYModemProcessor.ProcessData(args);
            if (pdata.Get<bool>("IsFwAck"))
            {
                int currentPacket = pdata.Get<int>("CurrentPacket");
                byte[] data;
                if (currentPacket <= _fwFile.PacketSize)
                {
                    data = _fwFile.GetPacket(currentPacket);
                }
                else
                {
                    data = _fwFile.EOT_PACKET;
                    ((TramigoClient)(args.Client)).IsBinaryMode = false;
                }
                _logger.Info("Send: " + Helper.BytesToHex(data));
                args.Client.Send(data);
                broadcastFwOtaProgress(sender, args, currentPacket, _fwFile.PacketSize);
                return;
            }
            if (pdata.Get<bool>("IsFwNak"))
            {
                int currentPacket = pdata.Get<int>("CurrentPacket");
                args.Client.Send(_fwFile.GetPacket(currentPacket));
                broadcastFwOtaProgress(sender, args, currentPacket, _fwFile.PacketSize);
                return;
            }
            if (pdata.Get<bool>("IsFwUck"))
            {
                int currentPacket = pdata.Get<int>("CurrentPacket");
                args.Client.Send(_fwFile.GetPacket(currentPacket));
                broadcastFwOtaProgress(sender, args, currentPacket, _fwFile.PacketSize);
                return;
            }
        }

        /// <summary>
        /// Finds the device from the sender ID in the client's LastTramigoProcessedData, so that
        /// data must already be set. It then publishes CurrentPacket out of totalPackets as an
        /// event titled FW OTA.
        /// </summary>
        private void broadcastFwOtaProgress(object sender, TMClientReceivedData args, int currentPacket, int totalPackets)
        {
            string senderId = (args.Client as TramigoClient).LastTramigoProcessedData.SenderID;
            string imei = Helper.getFormattedImei(senderId, EDeviceType.TRAMIGO);
            Device device = _deviceRepository.getOrAddDevice(imei, EDeviceType.TRAMIGO);
            publishConnected(args.Client, device);
            _mq.PublishEventProgress(device.ID, currentPacket, totalPackets, "FW OTA", "FW OTA", null);
        }

        /// <summary>
        /// Skips devices whose IMEI is missing or shorter than 8 characters. Console-type devices
        /// get a command that also carries the processed packet, and all others get the plain
        /// command; delivery itself is left to the outbound message service.
        /// </summary>
        private void sendPendingOutboundSms(Device device, TramigoProcessedData processed, TMClientReceivedData conn)
        {
            if (string.IsNullOrEmpty(device.IMEI) || device.IMEI.Length < 8)
                return;
            OutboundMessageCommand ombMessage;
            if (device.DeviceType == (int)EDeviceType.TRAMIGO_CONSOLE) 
                ombMessage = new TramigoConsoleOutboundMessageCommand(device, conn, processed);
            else
                ombMessage = new OutboundMessageCommand(device, conn);
            _outboundMessageService.process(ombMessage);
        }

        /// <summary>
        /// Sends the packet's own acknowledgement bytes back on the same connection, and packets
        /// for which GetAck returns null get no reply. The device may be null, because only the
        /// received packet is read.
        /// </summary>
        private void ack(Device device, TramigoReceivedData received)
        {
            byte[] bytes = received.GetAck();
            if (bytes != null)
                received.Client.Send(bytes);
        }

        /// <summary>
        /// Publishes each report to the message queue, skipping nulls and reports that
        /// isInvalidDate rejects, which doCheckInvalidDate has soft-deleted earlier. Nothing is
        /// published when no queue is set. A failure is logged and rethrown, so the caller skips
        /// the ack and the sequence caching.
        /// </summary>
        protected override void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            try
            {
                if (_mq == null) return;

                foreach (LocationReport lr in lrs)
                {
                    if (lr == null) continue;
                    if (isInvalidDate(lr)) continue;

                    _mq.PublishMessage(device, lr);
                }
            }
            catch (Exception e)
            {
                _logger.Info($"Publish message failed: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Publishes an outbound SMS command for the device to the same message queue that is used
        /// for location reports.
        /// </summary>
        protected override void publishOutboundCommand(Device device, OutboundSMS command)
        {
            try
            {
                _mq.PublishMessage(device, command);
            }
            catch (Exception e)
            {
                _logger.Info($"Publish message failed: {e.Message}");
                Dispose();
            }
        }

        /// <summary>
        /// Soft-deletes, by ID, each saved report that isInvalidDate rejects; the reports must
        /// already be saved so their IDs are set.
        /// </summary>
        private void doCheckInvalidDate(List<LocationReport> lrs)
        {
            foreach (LocationReport lr in lrs)
            {
                if (isInvalidDate(lr))
                {
                    _locationReportRepository.softDelete(lr.ID);
                }
            }
        }

        /// <summary>
        /// Sets DeleteFlag on each report that the GPS jump check rejects against the device's
        /// history; no save is made here.
        /// </summary>
        private void checkGpsJump(List<LocationReport> lrs)
        {
            foreach (LocationReport lr in lrs)
            {
                if (_checkIsGpsJump.isValid(lr.Device_ID, lr) == false)
                {
                    lr.DeleteFlag = true;
                }
            }
        }

        /// <summary>
        /// A report is invalid when it has no DateTime_Actual, or when that time is more than 3
        /// days ahead of the server's local clock. Example: now 10:00 on day 1 and a report at
        /// 11:00 on day 4 gives about 3.04 days, so it is invalid. Past times are never rejected
        /// here.
        /// </summary>
        private bool isInvalidDate(LocationReport lr)
        {
            if (!lr.DateTime_Actual.HasValue) return true;

            TimeSpan diff = lr.DateTime_Actual.Value - DateTime.Now;
            if (diff.TotalDays > 3) return true;
            return false;
        }

        /// <summary>
        /// M2M report types are the enum values 255 to 258 plus 1000 and 1001. Example: 256 gives
        /// true, 259 gives false.
        /// </summary>
        private static bool isM2mReportType(EReportType reportType)
        {
            int typeValue = (int)reportType;
            return (typeValue >= 255 && typeValue <= 258) || typeValue == 1000 || typeValue == 1001;
        }

        /// <summary>
        /// Chooses a save method by the Type property and returns what was saved. A packet with no
        /// Type yields an empty list, so nothing is published, but the packet is still acknowledged
        /// and its sequence number cached. Each save method writes to the repository itself.
        /// </summary>
        private List<LocationReport> saveToDatabase(Device device, TramigoProcessedData processed)
        {
            List<LocationReport> lrs = new List<LocationReport>();
            if (processed.HasProperty<int>("Type"))
            {
                EReportType eReportType = (EReportType)processed.Get<int>("Type");
                switch (eReportType)
                {
                    case EReportType.Info:
                        LocationReport lrInfo = saveInfoReport(device, processed);
                        lrs.Add(lrInfo);
                        break;
                    case EReportType.Trip:
                        LocationReport lrTrip = saveTripReport(device, processed);
                        lrs.Add(lrTrip);
                        break;
                    case EReportType.TripStart:
                    case EReportType.MotionAlarm:
                    case EReportType.Power:
                    case EReportType.IgnitionOn:
                    case EReportType.IgnitionOff:
                    case EReportType.SensorOn:
                    case EReportType.SensorOff:
                    case EReportType.SOS:
                    case EReportType.Speed:
                    case EReportType.Stopped:
                    case EReportType.Moving:
                    case EReportType.Parked:
                    case EReportType.DisableOn:
                    case EReportType.DisableOff:
                    case EReportType.Zone:
                    case EReportType.Accel:
                    case EReportType.Decel:
                    case EReportType.TiltAlarm:
                    case EReportType.IdleAlarm:
                    case EReportType.InputOn:
                    case EReportType.InputOff:
                    case EReportType.IdleStart:
                    case EReportType.IdlePeriodic:
                    case EReportType.IdleEnd:
                    case EReportType.SpeedStart:
                    case EReportType.SpeedPeriodic:
                    case EReportType.SpeedEnd:
                    case EReportType.FatigueAlarm:
                    case EReportType.FuelTheft:
                    case EReportType.Cornering:
                    case EReportType.PowerCut:
                        LocationReport lrMain = saveMainReport(device, processed);
                        lrs.Add(lrMain);
                        break;
                    // CANBUS packets either carry data streams, which become a saved report, or
                    // vehicle identity data, which only updates the device and adds nothing to the
                    // list; the message ID decides which.
                    case EReportType.Canbus:
                        int msgId = processed.Get<int>("MsgID");
                        if (CanbusConstants.HasCanbusData(msgId))
                        {
                            LocationReport lrCanbus = saveCanbusReport(device, processed);
                            lrs.Add(lrCanbus);
                        }
                        else if (CanbusConstants.HasVehicleData(msgId))
                        {
                            updateCanbusVehicleData(device, processed);
                        }
                        break;
                    // The listed types and any unknown value share one rule: M2M types are parsed
                    // according to the ServiceTramigo:M2Mv1Parsing setting, and everything else is
                    // stored as an info report.
                    case EReportType.NearestLocation:
                    case EReportType.Generic:
                    case EReportType.UnauthorizedStop:
                    case EReportType.SpeedZone:
                    case EReportType.SpeedZoneEnd:
                    default:
                        if (isM2mReportType(eReportType))
                        {
                            // Only the exact value "m2m" selects the compact M2M record; any other
                            // value, or none, stores the M2M data as a main report.
                            if (_config["ServiceTramigo:M2Mv1Parsing"] == "m2m")
                            {
                                LocationReport lrM2m = saveM2mReport(device, processed);
                                lrs.Add(lrM2m);
                            }
                            else
                            {
                                LocationReport lrM2mV2 = saveM2mLrReport(device, processed);
                                lrs.Add(lrM2mV2);
                            }
                        }
                        else
                        {
                            LocationReport lrInfo1 = saveInfoReport(device, processed);
                            lrs.Add(lrInfo1);
                        }
                        break;
                }
            }
            return lrs;
        }
        /// <summary>
        /// Fills the fields shared by all report kinds and settles the two timestamps.
        /// DateTime_Actual is device-local and Generated_Utc is UTC; each is derived from the other
        /// using the device's time zone or the configured default. UtcTimestamp wins over Timestamp
        /// because it is applied second, and with neither, both come from now. Finally, a
        /// Generated_Utc more than 1 and less than 20160 minutes ahead of receipt is pulled back to
        /// the receive time.
        /// </summary>
        private void mapLocationReport(Device device, TramigoProcessedData processed, LocationReport lr)
        {
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;
            lr.Sequence = processed.SequenceNumber;
            if (processed.HasProperty<int>("Type"))
            {
                lr.Type = processed.Get<int>("Type");
            }

            if (processed.HasProperty<string>("HeaderString"))
            {
                lr.HeaderString = processed.Get<string>("HeaderString");
                // Runs after HeaderString is copied and after Type is set, so the fixed header for
                // type 9 replaces the packet's header.
                locationReportTypeToHeaderString(lr);
            }

            if (processed.HasProperty<bool>("IsOldPositionFlag"))
            {
                lr.IsOldPositionFlag = processed.Get<bool>("IsOldPositionFlag");
            }
            if (processed.HasProperty<string>("OtherInfo"))
            {
                lr.OtherInfo = processed.Get<string>("OtherInfo");
            }

            // NOTE: This logic is tricky, so pay attention. Based to indicates the DeviceTime or UTC.
            if (processed.HasProperty<DateTime>("Timestamp"))
            {
                // Timestamp is taken as device-local time and converted to UTC with the device's
                // zone.
                lr.DateTime_Actual = processed.Get<DateTime>("Timestamp");
                lr.Generated_Utc = Helper.ConvertLocalToUtc(lr.DateTime_Actual.Value, device.TimeZone, _defaultDeviceTimezone);
            }
            if (processed.HasProperty<DateTime>("UtcTimestamp"))
            {
                // When a packet has both timestamps, this overwrites both values set just above.
                lr.Generated_Utc = processed.Get<DateTime>("UtcTimestamp");
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            }

            if (!lr.DateTime_Actual.HasValue)
            {
                // if report has no timestamp, stamp it with the current utc time
                if (!lr.Generated_Utc.HasValue)
                {
                    lr.Generated_Utc = DateTime.UtcNow;
                    lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
                }
            }

            if (lr.DateTime_Received.HasValue)
            {
                // Old reports are because of communication base
                // One communication stack of old reports resulting to short period of new reports, got removed
                // This could result to negative seconds
                if (lr.Generated_Utc.HasValue)
                {
                    if (lr.Generated_Utc.Value > lr.DateTime_Received.Value)
                    {
                        TimeSpan diff = lr.Generated_Utc.Value.Subtract(lr.DateTime_Received.Value);
                        double minutes = diff.TotalMinutes;
                        // Example: received at 10:00 UTC with Generated_Utc 10:05 is 5 minutes
                        // ahead, between 1 and 20160, so both times are reset to 10:00. A time of
                        // 10:00:30 is only 0.5 minutes ahead and stays, and a time 20 days ahead
                        // also stays.
                        if (minutes > ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE &&
                            minutes < ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE)
                        {
                            lr.Generated_Utc = lr.DateTime_Received.Value;
                            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds and saves an info report. Info_Details goes onto the info record and, when
        /// non-empty and under 1500 characters, into the extended data as well. Sub-type fields and
        /// then every plain property of the packet are added to the extended report, which is
        /// attached only if it ends up with data. The save gives the report its ID, which is logged
        /// right after.
        /// </summary>
        private LocationReport saveInfoReport(Device device, TramigoProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            ExtendedReport extendedReport = new ExtendedReport();
            InfoReport info = new InfoReport();
            // map core
            mapLocationReport(device, processed, lr);
            // map extended report
            mapExtendedReport(device, processed, lr, extendedReport);
            // map info report
            if (processed.HasProperty<string>("Info_Details"))
            {
                info.Info_Details = processed.Get<string>("Info_Details");
                // Info_Details of 1500 characters or more stays on the info record only.
                if (!string.IsNullOrEmpty(info.Info_Details) && info.Info_Details.Length < 1500)
                {
                    extendedReport.AddData("Info_Details", info.Info_Details);
                }
            }
            //
            lr.InfoReportCore = info;
            // This may replace HeaderString with the packet's SubType.
            mapInfoReportSubType(device, processed, lr, extendedReport);
            // Copies every primitive, string and date property, so fields without a dedicated
            // mapping still reach the extended data.
            mapAllPropToExtendedReport(device, processed, lr, extendedReport);
            // save to db
            if (extendedReport.HasData())
            {
                lr.ExtendedReportCore = extendedReport;
            }
            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));
            // done
            return lr;
        }
        /// <summary>
        /// Saves a CANBUS report. It stores the core fields, Info_Details and the class, plus a
        /// separate extended report that holds the OBD timestamp and one numbered group of keys per
        /// unused data entry. Those entries are also summarized into Info_Details. After the save,
        /// each data stream is stored as a detail row against the report.
        /// </summary>
        private LocationReport saveCanbusReport(Device device, TramigoProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            ExtendedReport extendedReport = new ExtendedReport();
            CanbusReport canbusReport = new CanbusReport();
            // map core
            mapLocationReport(device, processed, lr);
            // map extended report
            mapExtendedReport(device, processed, lr, extendedReport);
            // map canbus report
            if (processed.HasProperty<string>("Info_Details"))
            {
                canbusReport.Info_Details = processed.Get<string>("Info_Details");
            }
            if (processed.HasProperty<int>("ClassID"))
            {
                canbusReport.class_id = processed.Get<int>("ClassID");
            }
            if (processed.HasProperty<string>("ClassName"))
            {
                canbusReport.class_name = processed.Get<string>("ClassName");
            }
            //
            lr.CanbusReportCore = canbusReport; // save canbus report to lr
            ExtendedReport extendedReportCanbus = new ExtendedReport();
            // From here on, the report's extended data is this CANBUS-specific object.
            lr.ExtendedReportCore = extendedReportCanbus;
            // map CANBUS data to extended report
            if (processed.HasProperty<DateTime>("ObdUtcTimestamp"))
            {
                extendedReportCanbus.AddData("ObdUtcTimestamp", processed.Get<DateTime>("ObdUtcTimestamp").ToString());
            }
            List<string> unusedCanbusDataInfoDetails = new List<string>();
            if (processed.HasProperty("UnusedCanbusData"))
            {
                List<ExpandoObject> unusedCanbusData = processed.Get<List<ExpandoObject>>("UnusedCanbusData");
                // The counter numbers the keys of each entry: the first entry writes
                // ExtraCanbusDataId1, ExtraCanbusDataName1 and so on, and the second uses suffix
                // 2.
                int unusedCanbusDataCounter = 1;
                foreach (ExpandoObject eo in unusedCanbusData)
                {
                    ProcessedData unusedData = new ProcessedData();
                    unusedData.ContentObject = eo;

                    string unusedCanbusInfoNameOrId = null;
                    string unusedCanbusInfoValue = null;

                    if (unusedData.HasProperty<short>("UnusedDataId"))
                    {
                        var unusedDataId = unusedData.Get<short>("UnusedDataId");
                        extendedReportCanbus.AddData($"ExtraCanbusDataId{unusedCanbusDataCounter}", unusedDataId.ToString());
                        unusedCanbusInfoNameOrId = unusedDataId.ToString();
                    }
                    if (unusedData.HasProperty<string>("UnusedDataName"))
                    {
                        var unusedDataName = unusedData.Get<string>("UnusedDataName");
                        extendedReportCanbus.AddData($"ExtraCanbusDataName{unusedCanbusDataCounter}", unusedDataName);
                        unusedCanbusInfoNameOrId = unusedDataName;
                    }
                    if (unusedData.HasProperty<int>("UnusedDataLength"))
                    {
                        var unusedDataLength = unusedData.Get<int>("UnusedDataLength");
                        extendedReportCanbus.AddData($"ExtraCanbusDataLength{unusedCanbusDataCounter}", unusedDataLength.ToString());
                    }
                    if (unusedData.HasProperty<string>("UnusedDataHexValue"))
                    {
                        var unusedDataHexValue = unusedData.Get<string>("UnusedDataHexValue");
                        extendedReportCanbus.AddData($"ExtraCanbusDataHexValue{unusedCanbusDataCounter}", unusedDataHexValue);
                        unusedCanbusInfoValue = unusedDataHexValue;
                    }
                    if (unusedData.HasProperty<string>("UnusedDataValue"))
                    {
                        var unusedDataValue = unusedData.Get<string>("UnusedDataValue");
                        extendedReportCanbus.AddData($"ExtraCanbusDataHexValue{unusedCanbusDataCounter}", unusedDataValue);
                        unusedCanbusInfoValue = unusedDataValue;
                    }
                    // Each entry is summarized as "label: value". The name wins over the ID and
                    // the decoded value over the hex one, because they are assigned later. A
                    // missing part shows as empty text, e.g. ": 0A".
                    unusedCanbusDataInfoDetails.Add(unusedCanbusInfoNameOrId + @": " + unusedCanbusInfoValue);

                    unusedCanbusDataCounter++;
                }
            }
            // save unused canbus data details with the tram report as Info_Details
            if (unusedCanbusDataInfoDetails.Count > 0)
            {
                // Example: Info_Details "Engine on" with entries "12: 0A" and "Fuel: 3F" gives
                // "Engine on, 12: 0A, Fuel: 3F". If Info_Details was null, String.Join treats it
                // as empty and the result starts with ", ".
                string unusedCanbusDataInfoDetailsString = String.Join(", ", unusedCanbusDataInfoDetails.ToArray());
                var infoDetailsList = new List<string> {
                    canbusReport.Info_Details,
                    unusedCanbusDataInfoDetailsString
                };
                canbusReport.Info_Details = String.Join(", ", infoDetailsList);
            }
            // save to db
            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport (CANBUS) Processed: {0}", lr.ID));

            // save extended canbus data detail
            saveCanbusReportDetail(device, processed, lr, canbusReport);
            // done
            return lr;
        }

        /// <summary>
        /// Writes one detail row per CanbusData entry, after getting or creating the parameter
        /// record for its stream ID, description, unit and undefined bytes. Each entry must hold
        /// all five keys with these exact types. A missing key throws KeyNotFoundException and a
        /// wrong type throws InvalidCastException; neither is caught here, so they reach
        /// processData's handler and end that packet's handling. Only ArgumentException is logged
        /// and swallowed, and no CanbusData means no rows.
        /// </summary>
        private void saveCanbusReportDetail(Device device, TramigoProcessedData processed, LocationReport lr, CanbusReport cr)
        {
            try
            {
                List<ExpandoObject> canbusData = (List<ExpandoObject>)processed.GetContentField("CanbusData");
                if (canbusData == null)
                    return;

                foreach (ExpandoObject eoData in canbusData)
                {
                    var dataStreamId = (ushort)((IDictionary<String, Object>)eoData)["DataStreamID"];
                    var description = (String)((IDictionary<String, Object>)eoData)["DataStreamDescription"];
                    var unit = (String)((IDictionary<String, Object>)eoData)["DataStreamUnit"];
                    var value = (Double)((IDictionary<String, Object>)eoData)["DataStreamValueConverted"];
                    var undefinedBytes = (String)((IDictionary<String, Object>)eoData)["UndefinedBytes"];

                    CanbusParameter canbusParameter = _canbusParameterRepository.getOrAddCanbusParameter(dataStreamId, description, unit, undefinedBytes, _logger);

                    // Time of the row: the OBD UTC time if the packet has one, else the report's
                    // Generated_Utc, else its receive time.
                    DateTime? canbusTimestamp =
                        processed.HasProperty<DateTime>("ObdUtcTimestamp")
                            ? processed.Get<DateTime>("ObdUtcTimestamp")
                            : (lr.Generated_Utc.HasValue ? lr.Generated_Utc : lr.DateTime_Received);
                    _canbusReportDetailRepository.addCanbusReportDetail(cr, canbusParameter, value, device.ID, canbusTimestamp);
                }
            }
            catch (ArgumentException ex)
            {
                _logger.Error(string.Format("Failed process canbus data detail: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Collects the model, engine and VIN from the vehicle data entries and writes them to the
        /// device in one call. Unknown IDs are ignored, a later entry for the same ID overwrites an
        /// earlier one, and any field not present is passed as an empty string.
        /// </summary>
        private void updateCanbusVehicleData(Device device, TramigoProcessedData processed)
        {
            String carModel = "";
            String engineModel = "";
            String vinCode = "";

            List<ExpandoObject> vehicleData = (List<ExpandoObject>)processed.GetContentField("VehicleData");
            foreach (IDictionary<String, Object> eoData in vehicleData)
            {
                var vehicleDataId = (short)eoData["DataId"];
 
                if (vehicleDataId == (short)EDataIds.CarModel)
                {
                    carModel = (String)eoData["DataValue"];
                }
                else if (vehicleDataId == (short)EDataIds.EngineModel)
                {
                    engineModel = (String)eoData["DataValue"];
                }
                else if (vehicleDataId == (short)EDataIds.Vin)
                {
                    vinCode = (String)eoData["DataValue"];
                }
            }

            _deviceRepository.updateDeviceVehicleData(device.ID, carModel, engineModel, vinCode, _logger);
        }

        /// <summary>
        /// Adds info-report details to the extended report. SubType replaces HeaderString. GPS,
        /// GSM, battery, firmware, directory and language file fields, IMEI and IMSI are copied as
        /// sent. The driver pair is added only when the driver ID is non-empty. Analog and sensor
        /// fields follow, and the extended report is attached if it holds anything.
        /// </summary>
        private void mapInfoReportSubType(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            if (processed.HasProperty<string>("SubType"))
            {
                lr.HeaderString = processed.Get<string>("SubType");
            }
            if (processed.HasProperty<string>("GPS"))
            {
                er.AddData("GPS", processed.Get<string>("GPS"));
            }
            if (processed.HasProperty<string>("GSM"))
            {
                er.AddData("GSM", processed.Get<string>("GSM"));
            }
            if (processed.HasProperty<string>("Battery"))
            {
                er.AddData("Battery", processed.Get<string>("Battery"));
            }
            if (processed.HasProperty<string>("DriverName") && processed.HasProperty<string>("DriverID"))
            {
                string driverName = processed.Get<string>("DriverName");
                string driverId = processed.Get<string>("DriverID");
                if (!string.IsNullOrEmpty(driverId))
                {
                    er.AddData("DriverName", driverName);
                    er.AddData("DriverID", driverId);
                }
            }
            if (processed.HasProperty<string>("Firmware"))
            {
                er.AddData("Firmware", processed.Get<string>("Firmware"));
            }
            if (processed.HasProperty<string>("LocationDirectoryName"))
            {
                er.AddData("LocationDirectoryName", processed.Get<string>("LocationDirectoryName"));
            }
            if (processed.HasProperty<string>("LocationDirectoryVersion"))
            {
                er.AddData("LocationDirectoryVersion", processed.Get<string>("LocationDirectoryVersion"));
            }
            if (processed.HasProperty<string>("LanguageFileName"))
            {
                er.AddData("LanguageFileName", processed.Get<string>("LanguageFileName"));
            }
            if (processed.HasProperty<string>("LanguageFileVersion"))
            {
                er.AddData("LanguageFileVersion", processed.Get<string>("LanguageFileVersion"));
            }
            if (processed.HasProperty<string>("GSM"))
            {
                er.AddData("GSM", processed.Get<string>("GSM"));
            }
            if (processed.HasProperty<string>("IMEI"))
            {
                er.AddData("IMEI", processed.Get<string>("IMEI"));
            }
            if (processed.HasProperty<string>("IMSI"))
            {
                er.AddData("IMSI", processed.Get<string>("IMSI"));
            }
            mapAnalogExtendedReport(device, processed, lr, er);
            mapExtendedReport(device, processed, lr, er);

            if (er.HasData())
            {
                lr.ExtendedReportCore = er;
            }
        }

        /// <summary>
        /// Copies the analog text fields and derives AnalogData from the voltage text. Voltage or
        /// fuel strings that do not parse as a float are left out.
        /// </summary>
        private void mapAnalogExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            if (processed.HasProperty<string>("Analog"))
            {
                er.AddData("Analog", processed.Get<string>("Analog"));
            }
            if (processed.HasProperty<string>("AnalogDataVUnit"))
            {
                er.AddData("AnalogDataVUnit", processed.Get<string>("AnalogDataVUnit"));
            }
            if (processed.HasProperty<string>("AnalogPercentage"))
            {
                er.AddData("AnalogPercentage", processed.Get<string>("AnalogPercentage"));
            }
            if (processed.HasProperty<string>("AnalogFuelUnit"))
            {
                er.AddData("AnalogFuelUnit", processed.Get<string>("AnalogFuelUnit"));
            }
            // We convert this for web display only.
            // To convert to Tramigo addons original AnalogData, multiply by 1000 and round off.
            float analogDataVValue;
            if (processed.HasProperty<string>("AnalogDataV") &&
                float.TryParse(processed.Get<string>("AnalogDataV"), out analogDataVValue))
            {
                // Example: AnalogDataV "12.345" gives 12.345 × 1000 = 12345, stored as AnalogData;
                // the voltage itself is stored as formatted from the parsed float.
                float analogDataValue = (float)Math.Round((double)(analogDataVValue * 1000), 0);
                er.AddData("AnalogDataV", analogDataVValue.ToString());
                er.AddData("AnalogData", analogDataValue.ToString());
            }
            if (processed.HasProperty<uint>("AnalogData"))
            {
                // This is the original sender's message for us to validate addon value is correct.
                // Divide this number by 1000 to get original sender signal in voltage.
                er.AddData("AnalogData", processed.Get<uint>("AnalogData").ToString());
            }
            if (processed.HasProperty<string>("AnalogFuel"))
            {
                float analogFuelString;
                if (float.TryParse(processed.Get<string>("AnalogFuel"), out analogFuelString))
                {
                    er.AddData("AnalogFuel", analogFuelString.ToString());
                }
            }
        }

        /// <summary>
        /// Copies the input number and the states of inputs 1 to 4 and outputs 1 and 2, whichever
        /// are present, into the extended report.
        /// </summary>
        private void mapIoStatesExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            if (processed.HasProperty<int>("IoInputNo"))
            {
                er.AddData("IoInputNo", processed.Get<int>("IoInputNo").ToString());
            }
            if (processed.HasProperty<byte>("IoInput1"))
            {
                er.AddData("IoInput1", processed.Get<byte>("IoInput1").ToString());
            }
            if (processed.HasProperty<byte>("IoInput2"))
            {
                er.AddData("IoInput2", processed.Get<byte>("IoInput2").ToString());
            }
            if (processed.HasProperty<byte>("IoInput3"))
            {
                er.AddData("IoInput3", processed.Get<byte>("IoInput3").ToString());
            }
            if (processed.HasProperty<byte>("IoInput4"))
            {
                er.AddData("IoInput4", processed.Get<byte>("IoInput4").ToString());
            }
            if (processed.HasProperty<byte>("IoOutput1"))
            {
                er.AddData("IoOutput1", processed.Get<byte>("IoOutput1").ToString());
            }
            if (processed.HasProperty<byte>("IoOutput2"))
            {
                er.AddData("IoOutput2", processed.Get<byte>("IoOutput2").ToString());
            }
        }

        /// <summary>
        /// Decides which input changed and rewrites Type and HeaderString. If the packet names an
        /// input number and carries that input's state, the state alone decides On or Off.
        /// Otherwise the IoStates bit mask is compared with the mask cached for the device, and the
        /// lowest changed bit among 1, 2, 4 and 8 names the input. Example: cached 5 (0101) and new
        /// 7 (0111) give XOR 2, so Input 2 On. Without a cached mask, a new mask with bit 4 set
        /// yields Input On (Input 3).
        /// </summary>
        private void mapIoStatesExtendedReportToType(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            // If the message is directly define "Input ", "Output " or "IO " then ignore this conversion.
            // Other inputs in the type 22 / 23
            if ((lr.Type == (int)EReportType.InputOn || lr.Type == (int)EReportType.InputOff)
                && processed.HasProperty<int>("IoInputNo"))
            {
                int inputNo = processed.Get<int>("IoInputNo");
                // Example: IoInputNo 2 with IoInput2 = 1 gives Input On (Input 2); IoInput2 = 0
                // gives Input Off (Input 2).
                if (processed.HasProperty<byte>("IoInput" + inputNo.ToString()))
                {
                    if (processed.Get<byte>("IoInput" + inputNo.ToString()) > 0)
                    {
                        lr.Type = (int)EReportType.InputOn;
                        lr.HeaderString = String.Format("Input On (Input {0})", inputNo);
                        return; // nothing to do
                    }
                    else
                    {
                        lr.Type = (int)EReportType.InputOff;
                        lr.HeaderString = String.Format("Input Off (Input {0})", inputNo);
                        return; // nothing to do
                    }
                }
            }
            // lastIoStates stays -1 when nothing is cached, and that value marks "no previous
            // mask" in the checks below.
            string cacheKey = DEVICE_M2MV2_EXTENDED_REPORT_PREFIX + device.ID.ToString();
            int newIoStates = 0;
            int lastIoStates = -1;
            TramigoProcessedData lastSaved = null;
            if (!processed.HasProperty<int>("IoStates")) return; // nothing to do
            {
                lastSaved = _localCache.Get<TramigoProcessedData>(cacheKey);
                if (lastSaved != null && lastSaved.HasProperty<int>("IoStates"))
                {
                    lastIoStates = lastSaved.Get<int>("IoStates");
                }
                if (processed.HasProperty<int>("IoStates"))
                {
                    newIoStates = processed.Get<int>("IoStates");
                }
                int different = 0;
                // XOR leaves a 1 in each bit that differs; with no previous mask, different stays
                // 0.
                if (lastIoStates >= 0) different = lastIoStates ^ newIoStates;

                // The cache is updated before deciding, for every packet with IoStates, so the
                // next packet is always compared with this one even when nothing changed.
                _localCache.Cache<TramigoProcessedData>(cacheKey, processed);

                if (different > 0)
                {
                    if ((different & 1) > 0 && lastIoStates >= 0)
                    {
                        lr.Type = ((newIoStates & 1) > 0 ? (int)EReportType.InputOn : (int)EReportType.InputOff);
                        lr.HeaderString = ((newIoStates & 1) > 0 ? "Input On (Input 1)" : "Input Off (Input 1)");

                        return; // nothing to do
                    }
                    if ((different & 2) > 0 && lastIoStates >= 0)
                    {
                        lr.Type = ((newIoStates & 2) > 0 ? (int)EReportType.InputOn : (int)EReportType.InputOff);
                        lr.HeaderString = ((newIoStates & 2) > 0 ? "Input On (Input 2)" : "Input Off (Input 2)");

                        return; // nothing to do
                    }
                    if ((different & 4) > 0)
                    {
                        lr.Type = ((newIoStates & 4) > 0 ? (int)EReportType.InputOn : (int)EReportType.InputOff);
                        lr.HeaderString = ((newIoStates & 4) > 0 ? "Input On (Input 3)" : "Input Off (Input 3)");
                        return; // nothing to do
                    }
                    if ((different & 8) > 0 && lastIoStates >= 0)
                    {
                        lr.Type = ((newIoStates & 8) > 0 ? (int)EReportType.InputOn : (int)EReportType.InputOff);
                        lr.HeaderString = ((newIoStates & 8) > 0 ? "Input On (Input 4)" : "Input Off (Input 4)");
                        return; // nothing to do
                    }
                }
                // only check input 3 if no other inputs available
                if ((newIoStates & 4) > 0 && lastIoStates == -1 && (newIoStates & 4) > 0)
                {
                    lr.Type = ((newIoStates & 4) > 0 ? (int)EReportType.InputOn : (int)EReportType.InputOff);
                    lr.HeaderString = "Input On (Input 3)";
                    return; // nothing to do
                }
            }
        }

        /// <summary>
        /// Copies numeric and sensor fields into the extended report under display keys; for
        /// example, GpsSignalQuality becomes GPS and odometerData becomes OdometerValue. Each field
        /// is added only when HasProperty reports it for the given type.
        /// </summary>
        private void mapExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            if (processed.HasProperty<int>("GpsSignalQuality"))
            {
                er.AddData("GPS", processed.Get<int>("GpsSignalQuality").ToString());
            }
            if (processed.HasProperty<int>("GsmSignalQuality"))
            {
                er.AddData("GSM", processed.Get<int>("GsmSignalQuality").ToString());
            }
            if (processed.HasProperty<int>("BatteryLevel"))
            {
                er.AddData("Battery", processed.Get<int>("BatteryLevel").ToString());
            }
            if (processed.HasProperty<uint>("odometerData"))
            {
                er.AddData("OdometerValue", processed.Get<uint>("odometerData").ToString());
            }
            if (processed.HasProperty<byte>("AccessoryNumber"))
            {
                er.AddData("AccessoryNumber", processed.Get<byte>("AccessoryNumber").ToString());
            }
            if (processed.HasProperty<string>("AccessoryIdHex"))
            {
                er.AddData("AccessoryIdHex", processed.Get<string>("AccessoryIdHex"));
            }
            if (processed.HasProperty<int>("AccessoryRssi"))
            {
                er.AddData("AccessoryRssi", processed.Get<int>("AccessoryRssi").ToString());
            }
            if (processed.HasProperty<uint>("AccessoryTimestamp"))
            {
                er.AddData("AccessoryTimestamp", processed.Get<uint>("AccessoryTimestamp").ToString());
            }
            if (processed.HasProperty<ushort>("AnalogData"))
            {
                er.AddData("AnalogData", processed.Get<ushort>("AnalogData").ToString());
            }
            if (processed.HasProperty<byte>("AccessoryBattery"))
            {
                er.AddData("AccessoryBattery", processed.Get<byte>("AccessoryBattery").ToString());
            }
            if (processed.HasProperty<decimal>("Temperature"))
            {
                er.AddData("Temperature", processed.Get<decimal>("Temperature").ToString());
            }
            if (processed.HasProperty<decimal>("Humidity"))
            {
                er.AddData("Humidity", processed.Get<decimal>("Humidity").ToString());
            }
            if (processed.HasProperty<byte>("SensorBattery"))
            {
                er.AddData("SensorBattery", processed.Get<byte>("SensorBattery").ToString());
            }
            if (processed.HasProperty<byte>("SensorBitState"))
            {
                er.AddData("SensorBitState", processed.Get<byte>("SensorBitState").ToString());
            }
            if (processed.HasProperty<string>("TempSensor1Id") && processed.HasProperty<decimal>("TempSensor1Value"))
            {
                string temperatureSensor1Id = processed.Get<string>("TempSensor1Id");
                decimal temperatureSensor1Value = processed.Get<decimal>("TempSensor1Value");
                temperatureSensor1Id = temperatureSensor1Id.Replace("-", "");

                // Dashes are removed from the sensor ID before the comparison; an ID equal to this
                // all-zero form is not stored, and neither is its value.
                if (temperatureSensor1Id != "0000000000000000")
                {
                    er.AddData("TempSensor1Id", temperatureSensor1Id);
                    er.AddData("TempSensor1Value", temperatureSensor1Value.ToString());
                }
            }
            if (processed.HasProperty<string>("TempSensor2Id") && processed.HasProperty<decimal>("TempSensor2Value"))
            {
                string temperatureSensor2Id = processed.Get<string>("TempSensor2Id");
                decimal temperatureSensor2Value = processed.Get<decimal>("TempSensor2Value");
                temperatureSensor2Id = temperatureSensor2Id.Replace("-", "");

                if (temperatureSensor2Id != "0000000000000000")
                {
                    er.AddData("TempSensor2Id", temperatureSensor2Id);
                    er.AddData("TempSensor2Value", temperatureSensor2Value.ToString());
                }
            }
            if (processed.HasProperty<string>("TempSensor3Id") && processed.HasProperty<decimal>("TempSensor3Value"))
            {
                string temperatureSensor3Id = processed.Get<string>("TempSensor3Id");
                decimal temperatureSensor3Value = processed.Get<decimal>("TempSensor3Value");
                temperatureSensor3Id = temperatureSensor3Id.Replace("-", "");

                if (temperatureSensor3Id != "0000000000000000")
                {
                    er.AddData("TempSensor3Id", temperatureSensor3Id);
                    er.AddData("TempSensor3Value", temperatureSensor3Value.ToString());
                }
            }
        }

        /// <summary>
        /// Saves a main report for event and movement types. Landmark placeholders become null and
        /// long landmarks are cut down. Info_Details is trimmed and kept only if it is shorter than
        /// 100 characters. Extended data is built before the save.
        /// </summary>
        private LocationReport saveMainReport(Device device, TramigoProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            MainReport mainReport = new MainReport();
            // map core
            mapLocationReport(device, processed, lr);
            // map main report
            if (processed.HasProperty<double>("Distance"))
            {
                mainReport.Distance = processed.Get<double>("Distance");
            }
            if (processed.HasProperty<string>("Bearing"))
            {
                mainReport.Bearing = processed.Get<string>("Bearing");
            }
            if (processed.HasProperty<string>("Landmark"))
            {
                string landmark = processed.Get<string>("Landmark");
                if (landmark.Contains(NO_LANDMARK)) landmark = null;
                // Example: a 130-character landmark keeps its first 100 characters.
                if (!string.IsNullOrEmpty(landmark) && landmark.Length > 100) landmark = landmark.Substring(0, 100);
                mainReport.Landmark = landmark;
            }
            if (processed.HasProperty<string>("Latitude"))
            {
                mainReport.Latitude = processed.Get<string>("Latitude");
            }
            if (processed.HasProperty<string>("Longitude"))
            {
                mainReport.Longitude = processed.Get<string>("Longitude");
            }
            if (processed.HasProperty<double>("Speed"))
            {
                mainReport.Speed = processed.Get<double>("Speed");
            }
            if (processed.HasProperty<string>("Direction"))
            {
                mainReport.Direction = processed.Get<string>("Direction");
            }
            if (processed.HasProperty("Force"))
            {
                mainReport.Force = processed.Get<string>("Force");
            }
            if (processed.HasProperty("Info_Details"))
            {
                string info_details = processed.Get<string>("Info_Details").Trim();
                if (info_details.Length < 100)
                {
                    mainReport.Info_Details = info_details;
                }
            }
            lr.MainReportCore = mainReport;
            // PowerCut reports are saved with DeleteFlag already set.
            if (lr.Type == (int)EReportType.PowerCut)
            {
                lr.DeleteFlag = true;
            }
            processExtendedReport(lr, device, processed);
            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Builds the extended report for main reports. An IgnitionOff with a period value from the
        /// device stores it as IgnOnPeriod. An IgnitionOff without that value, and every
        /// IgnitionOn, is passed to the ignition period service instead. Input reports get their IO
        /// states copied and their Type and HeaderString possibly rewritten. The extended report is
        /// attached only if something was added.
        /// </summary>
        private void processExtendedReport(LocationReport lr, Device device, TramigoProcessedData processed)
        {
            ExtendedReport er = new ExtendedReport();
            if (lr.Type == (int)EReportType.IgnitionOff)
            {
                if (processed.HasProperty<string>("IgnOnPeriodValue"))
                {
                    er.AddData("IgnOnPeriod", processed.Get<string>("IgnOnPeriodValue"));
                }
                else
                {
                    // for generated ign on period
                    _ignitionPeriodService.check(device, lr);
                }
            }
            else if (lr.Type == (int)EReportType.IgnitionOn)
            {
                _ignitionPeriodService.check(device, lr);
            }
            mapAnalogExtendedReport(device, processed, lr, er);
            mapExtendedReport(device, processed, lr, er);

            if (processed.HasProperty<string>("DriverName") && processed.HasProperty<string>("DriverID"))
            {
                string driverName = processed.Get<string>("DriverName");
                string driverId = processed.Get<string>("DriverID");
                if (!String.IsNullOrEmpty(driverId))
                {
                    er.AddData("DriverName", driverName);
                    er.AddData("DriverID", driverId);
                }
            }
            if (processed.HasProperty<uint>("odometerData"))
            {
                er.AddData("OdometerValue", processed.Get<uint>("odometerData").ToString());
            }
            if (lr.Type == (int)EReportType.InputOn || lr.Type == (int)EReportType.InputOff)
            {
                mapIoStatesExtendedReport(device, processed, lr, er);
                mapIoStatesExtendedReportToType(device, processed, lr, er);
            }
            if (processed.HasProperty<string>("SensorName"))
            {
                er.AddData("SensorName", processed.Get<string>("SensorName"));
            }
            if (processed.HasProperty<string>("SensorValue"))
            {
                er.AddData("SensorValue", processed.Get<string>("SensorValue"));
            }
            if (er.HasData())
            {
                lr.ExtendedReportCore = er;
            }
        }

        /// <summary>
        /// Saves a trip summary. Start and end times come from the DateTime objects, converted from
        /// UTC to the device's zone and shown as HH:mm:ss; without those objects they come from the
        /// raw text fields. Landmark placeholders become null, and the remaining fields are read as
        /// given.
        /// </summary>
        private LocationReport saveTripReport(Device device, TramigoProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            TripReport tripReport = new TripReport();
            // map core
            mapLocationReport(device, processed, lr);
            // Trip report
            if (processed.HasProperty<DateTime>("StartDateTimeObj"))
            {
                DateTime dt = Helper.ConvertUtcToLocal(processed.Get<DateTime>("StartDateTimeObj"), device.TimeZone, _defaultDeviceTimezone);
                tripReport.Start_Time = dt.ToString("HH:mm:ss");
            }
            else
            {
                tripReport.Start_Time = processed.Get<string>("Start_Time");
            }
            tripReport.Start_Distance = processed.Get<float>("Start_Distance");
            tripReport.Start_Bearing = processed.Get<string>("Start_Bearing");
            string startLandmark = processed.Get<string>("Start_Landmark");
            if (startLandmark.Contains(NO_LANDMARK)) startLandmark = null;
            tripReport.Start_Landmark = startLandmark;
            tripReport.Start_Latitude = processed.Get<string>("Start_Latitude");
            tripReport.Start_Longitude = processed.Get<string>("Start_Longitude");
            if (processed.HasProperty<DateTime>("EndDateTimeObj"))
            {
                DateTime dt = Helper.ConvertUtcToLocal(processed.Get<DateTime>("EndDateTimeObj"), device.TimeZone, _defaultDeviceTimezone);
                tripReport.End_Time = dt.ToString("HH:mm:ss");
            }
            else
            {
                tripReport.End_Time = processed.Get<string>("End_Time");
            }
            
            tripReport.End_Distance = processed.Get<float>("End_Distance");
            tripReport.End_Bearing = processed.Get<string>("End_Bearing");
            tripReport.End_Landmark = processed.Get<string>("End_Landmark");
            string endLandmark = processed.Get<string>("End_Landmark");
            if (endLandmark.Contains(NO_LANDMARK)) endLandmark = null;
            tripReport.End_Landmark = endLandmark;
            tripReport.End_Latitude = processed.Get<string>("End_Latitude");
            tripReport.End_Longitude = processed.Get<string>("End_Longitude");
            tripReport.Avg_Speed = processed.Get<float>("Avg_Speed");
            tripReport.Max_Speed = processed.Get<float>("Max_Speed");
            tripReport.Trip_Time = processed.Get<string>("Trip_Time");
            tripReport.Idle_Time = processed.Get<string>("Idle_Time");
            tripReport.Trip_Distance = processed.Get<float>("Trip_Distance");
            //
            lr.TripReportCore = tripReport;

            // save to db
            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));
            // done
            return lr;
        }
        /// <summary>
        /// Copies the M2M fields into the compact record, converting unsigned values to int, then
        /// adds the same fields as extended data and saves. Reached only when M2Mv1Parsing is
        /// "m2m".
        /// </summary>
        private LocationReport saveM2mReport(Device device, TramigoProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            M2M_ReportCompact compact = new M2M_ReportCompact();
            // map core
            mapLocationReport(device, processed, lr);
            if (processed.HasProperty<ushort>("reportTrigger")) { compact.Report_Trigger = (int)processed.Get<ushort>("reportTrigger"); }
            if (processed.HasProperty<ushort>("stateFlags")) { compact.State_Flag = (int)processed.Get<ushort>("stateFlags"); }
            if (processed.HasProperty<double>("latitude")) { compact.Latitude = processed.Get<float>("latitude"); }
            if (processed.HasProperty<double>("longitude")) { compact.Longitude = processed.Get<float>("longitude"); }
            if (processed.HasProperty<ushort>("altitude")) { compact.Altitude = (int)processed.Get<ushort>("altitude"); }
            if (processed.HasProperty<ushort>("satelliteFix")) { compact.Satellite_Fix = (int)processed.Get<ushort>("satelliteFix"); }
            if (processed.HasProperty<ushort>("satelliteTrack")) { compact.Satellite_Track = (int)processed.Get<ushort>("satelliteTrack"); }
            if (processed.HasProperty<ushort>("gpsAntennaState")) { compact.GPS_Antenna_State = (int)processed.Get<ushort>("gpsAntennaState"); }
            if (processed.HasProperty<ushort>("speed")) { compact.Speed = (int)processed.Get<ushort>("speed"); }
            if (processed.HasProperty<ushort>("direction")) { compact.Direction = (int)processed.Get<ushort>("direction"); }
            if (processed.HasProperty<uint>("distance")) { compact.Distance = (int)processed.Get<uint>("distance"); }
            if (processed.HasProperty<ushort>("batteryVoltage")) { compact.Battery_Voltage = (int)processed.Get<ushort>("batteryVoltage"); }
            if (processed.HasProperty<ushort>("batteryChargerStatus")) { compact.Battery_ChargerStatus = (int)processed.Get<ushort>("batteryChargerStatus"); }
            if (processed.HasProperty<uint>("fixTimestamp")) { compact.Fix_TimeStamp = (int)processed.Get<uint>("fixTimestamp"); }
            if (processed.HasProperty<ushort>("statusFlags")) { compact.Status_Flag = (int)processed.Get<ushort>("statusFlags"); }
            if (processed.HasProperty<ushort>("gsmMcc")) { compact.GSM_MCC = (int)processed.Get<ushort>("gsmMcc"); }
            if (processed.HasProperty<ushort>("gsmMnc")) { compact.GSM_MNC = (int)processed.Get<ushort>("gsmMnc"); }
            if (processed.HasProperty<ushort>("gsmLac")) { compact.GSM_LAC = (int)processed.Get<ushort>("gsmLac"); }
            if (processed.HasProperty<ushort>("gsmCid")) { compact.GSM_CID = (int)processed.Get<ushort>("gsmCid"); }
            if (processed.HasProperty<ushort>("gsmNetworkStatus")) { compact.GSM_NetworkStat = (int)processed.Get<ushort>("gsmNetworkStatus"); }
            if (processed.HasProperty<ushort>("gsmModuleTemp")) { compact.GSM_ModuleTemp = (int)processed.Get<ushort>("gsmModuleTemp"); }
            if (processed.HasProperty<ushort>("maxSpeed")) { compact.Max_Speed = (int)processed.Get<ushort>("maxSpeed"); }
            if (processed.HasProperty<ushort>("minSpeed")) { compact.Min_Speed = (int)processed.Get<ushort>("minSpeed"); }
            if (processed.HasProperty<ushort>("reserved")) { compact.Reserved = (int)processed.Get<ushort>("reserved"); }
            if (processed.HasProperty<ushort>("tldRefId")) { compact.TLD_RefID = (int)processed.Get<ushort>("tldRefId"); }
            if (processed.HasProperty<ushort>("bearingRef")) { compact.Bearing = (int)processed.Get<ushort>("bearingRef"); }
            if (processed.HasProperty<uint>("distanceRef")) { compact.Distance_Ref = (int)processed.Get<uint>("distanceRef"); }
            if (processed.HasProperty<string>("countryCode")) { compact.Country_Code = processed.Get<string>("countryCode"); }
            if (processed.HasProperty<string>("name1")) { compact.Name1 = processed.Get<string>("name1"); }
            if (processed.HasProperty<string>("name2")) { compact.Name2 = processed.Get<string>("name2"); }
            if (processed.HasProperty<string>("name3")) { compact.Name3 = processed.Get<string>("name3"); }
            if (processed.HasProperty<ushort>("analogData")) { compact.AnalogData = (int)processed.Get<ushort>("analogData"); }
            if (processed.HasProperty<uint>("odometerData")) { compact.OdometerData = processed.Get<uint>("odometerData"); }
            if (processed.HasProperty<string>("infoDetails")) { compact.Info_Details = processed.Get<string>("infoDetails"); }
            //
            lr.M2M_ReportCompactCore = compact;
            // additional data
            addM2MExtendedReport(device, processed, lr);

            // save to db
            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));
            // done
            return lr;
        }
        /// <summary>
        /// Stores M2M data as a main report. Coordinates become text, and direction and bearing
        /// degrees are turned into compass text. The landmark is joined from name1, name2, name3
        /// and the country code, with blank parts removed. Example: "Main St", "" and "Town" give
        /// "Main St, Town".
        /// </summary>
        private LocationReport saveM2mLrReport(Device device, TramigoProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            MainReport mainReport = new MainReport();
            ExtendedReport extendedReport = new ExtendedReport();
            // map core
            mapLocationReport(device, processed, lr);
            // map main
            if (processed.HasProperty<double>("latitude")) { mainReport.Latitude = processed.Get<float>("latitude").ToString(); }
            if (processed.HasProperty<double>("longitude")) { mainReport.Longitude = processed.Get<float>("longitude").ToString(); }
            if (processed.HasProperty<ushort>("speedMetersPerHours")) { mainReport.Speed = processed.Get<ushort>("speedMetersPerHours"); }
            if (processed.HasProperty<ushort>("direction"))
            {
                ushort degrees = processed.Get<ushort>("direction");
                string direction = Helper.degreeToDirection(degrees);
                mainReport.Direction = direction;
            }
            if (processed.HasProperty<ushort>("bearingRef"))
            {
                ushort degrees = (ushort)processed.Get<ushort>("bearingRef");
                mainReport.Bearing = Helper.degreeToDirection(degrees);
            }
            if (processed.HasProperty<uint>("distanceRef")) { mainReport.Distance = (int)processed.Get<uint>("distanceRef"); }
            List<string> landmarks = new List<string>();
            if (processed.HasProperty<string>("name1")) { landmarks.Add(processed.Get<string>("name1")); }
            if (processed.HasProperty<string>("name2")) { landmarks.Add(processed.Get<string>("name2")); }
            if (processed.HasProperty<string>("name3")) { landmarks.Add(processed.Get<string>("name3")); }
            if (processed.HasProperty<string>("countryCode")) { landmarks.Add(processed.Get<string>("countryCode")); }
            landmarks = landmarks.Cast<string>().Where(landmarkPart => !string.IsNullOrWhiteSpace(landmarkPart)).ToList();
            mainReport.Landmark = string.Join(", ", landmarks);
            // override type based on speed
            if ((mainReport.Speed ?? 0) > 10)
            {
                // A speed above 10 sets type 12. Otherwise, including when there is no speed, the
                // else branch sets type 11 and stores the speed as 0; for example, a speed of 8
                // gives type 11 with speed 0.
                lr.Type = 12;
            }
            else
            {
                mainReport.Speed = 0;
                lr.Type = 11;
            }
            addM2MExtendedReport(device, processed, lr);
            lr.MainReportCore = mainReport;

            // save to db
            _locationReportRepository.save(lr);
            // done
            return lr;
        }

        /// <summary>
        /// Copies each present M2M field into a new extended report under its display key. It
        /// always attaches that report, even an empty one, replacing any extended report already on
        /// the report.
        /// </summary>
        private void addM2MExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr)
        {
            ExtendedReport extendedReport = new ExtendedReport();
            if (processed.HasProperty<ushort>("reportTrigger")) { extendedReport.AddData("Report_Trigger", processed.Get<ushort>("reportTrigger").ToString()); }
            if (processed.HasProperty<ushort>("stateFlags")) { extendedReport.AddData("State_Flag", processed.Get<ushort>("stateFlags").ToString()); }
            if (processed.HasProperty<ushort>("altitude")) { extendedReport.AddData("Altitude", processed.Get<ushort>("altitude").ToString()); }
            if (processed.HasProperty<ushort>("satelliteFix")) { extendedReport.AddData("Satellite_Fix", processed.Get<ushort>("satelliteFix").ToString()); }
            if (processed.HasProperty<ushort>("satelliteTrack")) { extendedReport.AddData("Satellite_Track", processed.Get<ushort>("satelliteTrack").ToString()); }
            if (processed.HasProperty<ushort>("gpsAntennaState")) { extendedReport.AddData("GPS_Antenna_State", processed.Get<ushort>("gpsAntennaState").ToString()); }
            if (processed.HasProperty<ushort>("batteryVoltage")) { extendedReport.AddData("Battery_Voltage", processed.Get<ushort>("batteryVoltage").ToString()); }
            if (processed.HasProperty<ushort>("batteryChargerStatus")) { extendedReport.AddData("Battery_ChargerStatus", processed.Get<ushort>("batteryChargerStatus").ToString()); }
            if (processed.HasProperty<uint>("fixTimestamp")) { extendedReport.AddData("Fix_TimeStamp", processed.Get<uint>("fixTimestamp").ToString()); }
            if (processed.HasProperty<ushort>("statusFlags")) { extendedReport.AddData("Status_Flag", processed.Get<ushort>("statusFlags").ToString()); }
            if (processed.HasProperty<ushort>("gsmMcc")) { extendedReport.AddData("GSM_MCC", processed.Get<ushort>("gsmMcc").ToString()); }
            if (processed.HasProperty<ushort>("gsmMnc")) { extendedReport.AddData("GSM_MNC", processed.Get<ushort>("gsmMnc").ToString()); }
            if (processed.HasProperty<ushort>("gsmLac")) { extendedReport.AddData("GSM_LAC", processed.Get<ushort>("gsmLac").ToString()); }
            if (processed.HasProperty<ushort>("gsmCid")) { extendedReport.AddData("GSM_CID", processed.Get<ushort>("gsmCid").ToString()); }
            if (processed.HasProperty<ushort>("gsmNetworkStatus")) { extendedReport.AddData("GSM_NetworkStat", processed.Get<ushort>("gsmNetworkStatus").ToString()); }
            if (processed.HasProperty<ushort>("gsmModuleTemp")) { extendedReport.AddData("GSM_ModuleTemp", processed.Get<ushort>("gsmModuleTemp").ToString()); }
            if (processed.HasProperty<ushort>("maxSpeed")) { extendedReport.AddData("Max_Speed", processed.Get<ushort>("maxSpeed").ToString()); }
            if (processed.HasProperty<ushort>("minSpeed")) { extendedReport.AddData("Min_Speed", processed.Get<ushort>("minSpeed").ToString()); }
            if (processed.HasProperty<ushort>("tldRefId")) { extendedReport.AddData("TLD_RefID", processed.Get<ushort>("tldRefId").ToString()); }
            if (processed.HasProperty<ushort>("analogData")) { extendedReport.AddData("AnalogData", processed.Get<ushort>("analogData").ToString()); }
            if (processed.HasProperty<uint>("odometerData")) { extendedReport.AddData("OdometerValue", processed.Get<uint>("odometerData").ToString()); }
            lr.ExtendedReportCore = extendedReport;
        }

        /// <summary>
        /// Sets a fixed header for type 9; other types keep the header taken from the packet.
        /// </summary>
        private void locationReportTypeToHeaderString(LocationReport lr)
        {
            if (lr.Type == 9)
            {
                lr.HeaderString = "Panic Button Alarm Detected";
            }
        }

        /// <summary>
        /// Copies each property of the packet by its type: primitives as text when not blank,
        /// strings except Other_Info, and DateTime as yyyy-MM-dd HH:mm:ss. Decimal is not a
        /// primitive in .NET and lists are neither, so both are skipped here. A failure on one
        /// property, such as a null value, is logged and the loop moves on.
        /// </summary>
        private void mapAllPropToExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            foreach (string prop in processed.GetProperties())
            {
                try
                {
                    object val = processed.GetContentField(prop);
                    Type t = val.GetType();
                    if (t.IsPrimitive)
                    {
                        if (!string.IsNullOrEmpty(val.ToString().Trim()))
                        {
                            er.AddData(prop, val.ToString());
                        }
                    }
                    else if (t == typeof(string))
                    {
                        if (prop == "Other_Info") { continue; }
                        er.AddData(prop, val);
                    }
                    else if (t == typeof(DateTime))
                    {
                        DateTime dt = (DateTime)val;
                        er.AddData(prop, dt.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(string.Format("Failed map prop to extended: {0}", ex.Message));
                }
            }
        }
    }
}
