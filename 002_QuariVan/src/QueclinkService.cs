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
        /// __KEYWORD__ is a placeholder for a report name. The VIN group is optional and matches
        /// either an empty field or 16 to 17 characters.
        /// </summary>
        public const string PATTERN_GTPOSITION_FORMAT = @"^\+(RESP|BUFF):__KEYWORD__,(?<ProtocolVersion>[^,]*?),(?<UniqueID>[^,]*?),((?<VIN>[^,]{0}|[^,]{16,17}?),)?(?<DeviceName>[^,]*?),(?<Reserved1>[^,]*?),(?<ReportIDType>[^,]*?),(?<Number>[^,]*?),(?<GNSSAccuracy>[^,]*?),(?<Speed>[^,]*?),(?<Azimuth>[^,]*?),(?<Altitude>[^,]*?),(?<Longitude>[^,]*?),(?<Latitude>[^,]*?),(?<GNSSUTCTime>[^,]*?),(?<MCC>[^,]*?),(?<MNC>[^,]*?),(?<LAC>[^,]*?),(?<CellID>[^,]*?),(?<Reserved2>[^,]*?),(?<Mileage>[^,]*?),(?<SendTime>[^,]*?),(?<CountNumber>[^,]*?)\$$";

        // cache keys
        private const string CLIENT_PREFIX = "client_";
        /// <summary>
        /// Battery keys are suffixed with the device id. The client key above is suffixed with the
        /// remote endpoint.
        /// </summary>
        private const string BATTERY_PERCENTAGE_PREFIX = "battery_percent_";
        private const string BATTERY_PERCENTAGE_DATE_PREFIX = "battery_percent_date_";
        private const string HAS_GPS_PREFIX = "has_gps_";

        // Packets are now sent in two packets for GV300
        private const int WAIT_PACKET_PARTS_SECONDS = 10;

        /// <summary>
        /// Null when the host has no zone with this standard name.
        /// </summary>
        private static TimeZoneInfo CHINA_TIME_ZONE =
               TimeZoneInfo.GetSystemTimeZones().Where(t => t.StandardName == "China Standard Time").FirstOrDefault();

        private static String UTC_TIME_ZONE = "Etc/UTC";
        private const double MAX_BATTERY_VOLTAGE = 4.2;
        // Minimum speed for a report without a GPS fix to be treated as moving.
        private const double MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR = 10000d;
        // A report more that 7 days in the future is probably wrong.
        private const int MAX_FUTURE_DAYS = 7;

        private ITMServerFactory _tmServerFactory;
        private ILoggerFactory _loggerFactory;
        private IModemRepository _modemRepository;
        private IDeviceRepository _deviceRepository;
        private IZoneCheckService _zoneCheckService;
        private ISpeedCheckService _speedCheckService;
        private ILocationReportRepository _locationReportRepository;
        private IObdDtcRepository _obdDtcRepository;
        private IObdDiagnosticsRepository _obdDiagnosticsRepository;
        private ITripReportCheckService _tripReportCheckService;
        private IOutboundMessageService _outboundMessageService;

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
            _deviceRepository = deviceRepository;
            _outboundMessageService = outboundMessageServiceFactory.make(this);
            _zoneCheckService = zoneCheckService;
            _speedCheckService = speedCheckService;
            _locationReportRepository = locationReportRepository;
            _obdDtcRepository = obdDtcRepository;
            _obdDiagnosticsRepository = obdDiagnosticsRepository;
            _mq = mq;
            _tripReportCheckService = tripReportCheckService;
            _publishConnectionStatus = publishConnectionStatus;
        }

        /// <summary>
        /// Registers the connector's own modem record for this port before the server starts.
        /// </summary>
        public System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken cancellationToken) {
            string port = _config["ListenPortObdQLK"];
            _modemRepository.checkModemExists(
                QueclinkService.MODEM_IMEI,
                port,
                true
                );

            // Start the server
            _logger = _loggerFactory.getLogger((Object)this);

            _server = _tmServerFactory.getServer(_config, this);
            // The handlers are attached before Start, so no event from the first connections is
            // missed.
            _server.GprsStarted += new OnGprsStarted(GprsStarted);
            _server.GprsClientConnectionAccepted += new OnGprsClientConnectionAccepted(GprsClientConnectionAccepted);
            _server.GprsClientReceivedData += new OnGprsClientReceivedData(GprsClientReceivedData);
            _server.GprsClientDisconnected += new OnGprsClientDisconnected(onClientDisconnectedPublishStatus);

            _server.Start();

            _tripReportCheckService.start();

            return System.Threading.Tasks.Task.CompletedTask;
        }

        public System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken cancellationToken) {

            // Disconnects are published while the server is still up, before the trip checks and
            // the listener stop.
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
        /// Creates a lock object on the first packet from an endpoint and reuses it afterwards.
        /// Entries are never removed.
        /// </summary>
        private Object getLock(String remoteEndPointString) {
            Object o;
            if (!_clientLocks.TryGetValue(remoteEndPointString, out o)) {
                o = new Object();
                _clientLocks.Add(remoteEndPointString, o);
            }
            return o;
        }

        private void GprsClientReceivedData(object sender, TMClientReceivedData args) {

            String clientRemoteEndPoint = args.Client.RemoteEndPoint.ToString();

            _logger.Info(String.Format("{0} Received: {1} ", clientRemoteEndPoint, args.DataString));

            // Only the packets of one remote endpoint are serialised. Fragment joining reads and
            // writes that endpoint's cache entry, so two reads of the same client must not
            // interleave. Different clients still run in parallel.
            lock (getLock(clientRemoteEndPoint)) {

                foreach (QueclinkReceivedData normalizedData in QueclinkReceivedData.NormalizeData(args)) {

                    // This must run before the IsValid check. It may prepend a cached first part
                    // and turn an invalid fragment into a complete, processable packet.
                    doAppendIncompletePackets(normalizedData);
                    if (normalizedData.IsValid) {
                        processData(normalizedData);
                    }
                }
            }
        }


        /// <summary>
        /// Joins packets that arrive split in two. An invalid fragment is cached under its
        /// endpoint. A later invalid fragment from the same endpoint within
        /// WAIT_PACKET_PARTS_SECONDS is prepended with the cached bytes. A packet that is already
        /// valid is left alone.
        /// </summary>
        private void doAppendIncompletePackets(QueclinkReceivedData arg) {

            if (arg.IsValid) {
                // no need - this is all s good
                return;
            }
            String clientIpPort = arg.Client.RemoteEndPoint.ToString();
            // Fragments from an endpoint reported as UNKNOWN are never joined. Any cached entry
            // under that key is dropped and the fragment is discarded here.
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
                // Example: first part cached at 12:00:00. A part at 12:00:08 (8 < 10 s) is joined
                // to it. A part at 12:00:11 is treated as the start of a new packet and replaces
                // the cached bytes.
                bufferHasData = (DateTime.Now - cachedAtUtc).TotalSeconds < WAIT_PACKET_PARTS_SECONDS;
            }

            if (bufferHasData) {
                arg.Prepend(bufferData);

                // Still incomplete after joining, so the combined bytes go back into the cache to
                // wait for another part.
                if (!arg.IsValid) {
                    _logger.Info("Appending INCOMPLETE packet for " +
                        clientIpPort + ": " +
                        arg.DataString);
                    _localCache.Cache(CLIENT_PREFIX + clientIpPort, arg.Data);
                } else {
                    _logger.Info("Packet complete for " +
                        clientIpPort + ": " +
                        arg.DataString);
                    // Complete, so the cache entry is cleared. A later fragment from this endpoint
                    // then starts a fresh packet instead of being glued to this one.
                    _localCache.Delete(CLIENT_PREFIX + clientIpPort);
                }

            }

            if (!bufferHasData) {
                // first part of a packet, keep it until the rest arrives
                _logger.Info("New packet for " + clientIpPort + ": " + arg.DataString);

                // Only the header of a first part is parsed here. A GTCRD header gets its reply
                // without waiting for the rest of the packet.
                __checkCrdData(arg);

                // CacheTimestamped records when this first part arrived. The age check above
                // measures the join window from that timestamp.
                _localCache.CacheTimestamped(CLIENT_PREFIX + clientIpPort, arg.Data);
            }
        }

        /// <summary>
        /// Replies +SACK with the report's count number, e.g. "+SACK:001A$". Without a count number
        /// nothing is sent.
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

            // Any parse failure is logged and treated like an unparsed packet. One bad report
            // never stops the other packets in the same read.
            try {
                processed = QueclinkProcessor.ProcessData(args);
            } catch (Exception e) {
                // squelch - there are lots of weird formats that will probably
                // break this...
                _logger.Error(String.Format("Failed process data: {0}", e.ToString()));
            }

            // With no parsed device id, only the sack the raw packet itself can produce is sent,
            // and nothing is stored.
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

            // May return null when the device is unknown and auto-add is off. Every later step
            // that touches device checks for that.
            EF.Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(
                processed.DeviceId,
                TMShared.EDeviceType.OBD)
                ;

            // This runs before the null check, so the connection status is published for every
            // parsed packet.
            publishConnected(args.Client, device);
            

            if (device != null) {
                _tripReportCheckService.AddDeviceId(device.ID);
                sendPendingOutboundSms(device, processed, args);
                LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(args.DataString);
            }

            // Heartbeats are only answered, never stored or published.
            if (processed.ProtocolName == "GTHBD") {
                sendGTHBDAck(device, processed, args);

            } else
            if (processed.HasProperty("UtcDateTimeObject")
                || processed.HasProperty("UtcSendTimeObject")) {
                // Do not save reports with a timestamp too far in the future
                if (device != null && !isFutureReport(processed)) {
                    List<LocationReport> locationReports = saveToDatabase(device, processed);
                    publishLocationReports(device, locationReports);
                }
            }
        }


        /// <summary>
        /// Stores one parsed report according to its protocol name. Returns the location reports to
        /// publish. Protocols not listed store nothing and return an empty list.
        /// </summary>
        private List<EF.LocationReport> saveToDatabase(EF.Device device, QueclinkProcessedData processed) {

            List<EF.LocationReport> lrs = new List<EF.LocationReport>();

            switch (processed.ProtocolName) {
                case "GTGEO":
                case "GTSPD":
                case "GTRTL":
                case "GTDOG":
                case "GTIGL":
                case "GTVGL":
                case "GTHBM":
                case "GTFRI":
                case "GTNMR":
                case "GTEPS":
                case "GTGES":
                case "GTMPN":
                case "GTMPF":
                case "GTBTC":
                case "GTSTC":
                case "GTSTT":
                case "GTIGN":
                case "GTIGF":
                case "GTVGN":
                case "GTVGF":
                case "GTIDN":
                case "GTSTR":
                case "GTSTP":
                case "GTLSP":
                case "GTIDF":
                case "GTCRA":
                case "GTASC":
                case "GTGSS":
                case "GTRMD":
                case "GTOPN":
                case "GTOPF":
                case "GTJES":
                case "GTOER":
                case "GTOSM":
                    // All of these need a generated time. Without one nothing is saved for the
                    // report, not even the info part.
                    if (!processed.HasProperty("UtcDateTimeObject")
                        || processed.ContentObject.UtcDateTimeObject == null) {
                        _logger.Warn("No datetime on report.");
                        break;
                    }
                    // The location report goes first, then the info report. The speed check below
                    // uses the first entry of the combined list.
                    List<EF.LocationReport> saved = saveLocationReport(device, processed);
                    lrs.AddRange(saved);
                    saved = saveInfoReport(device, processed);
                    lrs.AddRange(saved);
                    // Check the speed of the location report
                    if (lrs.Count > 0) {
                        // Only one report is speed-checked, even when a harsh report produced two
                        // entries. A broken limit adds its own report to the published list.
                        EF.LocationReport speedLimitBroken = _speedCheckService.check(device, lrs.FirstOrDefault());
                        if (speedLimitBroken != null) {
                            lrs.Add(speedLimitBroken);
                        }
                    }
                    break;
                case "GTTOW":
                    // A tilt report is still stored without a device time. The receipt time in UTC
                    // stands in, so the timestamp fields are filled.
                    if (!processed.HasProperty("UtcDateTimeObject")
                        || processed.ContentObject.UtcDateTimeObject == null) {
                        // Tilt report without a time, take the time of receipt.
                        processed.ContentObject.UtcDateTimeObject = DateTime.UtcNow;
                    }
                    List<EF.LocationReport> locationReports = saveLocationReport(device, processed);
                    lrs.AddRange(locationReports);
                    break;

                // OBD diagnostics and fault codes go straight to the queue here. They are not
                // location reports, so lrs stays empty for GTOBD.
                case "GTOBD":
                    EF.ObdDiagnostics obd = saveGTOBDReport(device, processed);
                    // _mq may be null. In that case the records are still saved but not published.
                    if (obd != null && _mq != null) {
                        _mq.PublishMessage(device, obd);
                    }
                    EF.ObdDtc dtc = saveDtc(device, processed);
                    if (dtc != null && _mq != null) {
                        _mq.PublishMessage(device, dtc);
                    }
                    break;
                case "GTINF":
                    EF.LocationReport gtinf = saveGTINF(device, processed);
                    // Don't Need to check zones on this as it is update info
                    lrs.Add(gtinf);
                    break;
                case "GTPNA":
                    EF.LocationReport gtpna = saveGTPNA(device, processed);
                    lrs.Add(gtpna);
                    break;
                case "GTPFA":
                    EF.LocationReport gtpfa = saveGTPFA(device, processed);
                    lrs.Add(gtpfa);
                    break;
                case "GTVER":
                    // Only the firmware field of the device changes. No report is produced.
                    updateGTVER(device, processed);
                    break;
                case "GTBAA":
                    EF.LocationReport gtbaaReport = saveGtbaaReport(device, processed);
                    lrs.Add(gtbaaReport);
                    break;
                case "GTLSA":
                    EF.LocationReport gtlsaReport = saveGtlsaReport(device, processed);
                    lrs.Add(gtlsaReport);
                    break;
                case "GTBPL":
                    EF.LocationReport gtbplReport = saveGtbplReport(device, processed);
                    lrs.Add(gtbplReport);
                    break;
            }

            return lrs;
        }

        /// <summary>
        /// Stores the fault codes of a GTOBD report as a JSON array. Returns null when nothing was
        /// saved.
        /// </summary>
        private EF.ObdDtc saveDtc(EF.Device device, QueclinkProcessedData processed) {

            if (!processed.HasProperty("DiagnosticTroubleCodes")) {
                return null;
            }

            String dtc = processed.Get<String>("DiagnosticTroubleCodes");

            // An empty code list saves a record only when the last stored record had codes. That
            // single empty record marks them cleared, and repeated empty reports add nothing.
            if (String.IsNullOrEmpty(dtc)) {

                // there are none; if the last saved DTC had codes, save an
                // empty one to clear them
                EF.ObdDtc lastDtcWithData = _obdDtcRepository.getLast(device.ID);
                if (lastDtcWithData != null && !String.IsNullOrEmpty(lastDtcWithData.details)) {

                    DateTime updateTimeNow = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
                    var resetEmptyDtc = new EF.ObdDtc {
                        created_at = processed.ContentObject.UtcSendTimeObject,
                        updated_at = updateTimeNow,
                        device_id = device.ID,
                        details = null   // No fault codes
                    };
                    _obdDtcRepository.save(resetEmptyDtc);
                    _logger.Info(String.Format("OBD DTC Processed: {0}", resetEmptyDtc.id));
                    return resetEmptyDtc;
                }

                return null;
            }

            // create a new DTC
            EF.ObdDtc newDtc = new EF.ObdDtc();
            var saveTime = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
            newDtc.created_at = saveTime;
            newDtc.updated_at = saveTime;
            newDtc.device_id = device.ID;

            // splits 0026001000080339 into codes of 4 and prefixes each with 'P'
            String[] fragments = Helper.SplitString(dtc, 4).Select(str => "P" + str).ToArray();
            newDtc.details = System.Text.Json.JsonSerializer.Serialize(fragments);
            _obdDtcRepository.save(newDtc);
            _logger.Info(String.Format("OBD DTC Processed: {0}", newDtc.id));
            return newDtc;
        }

        /// <summary>
        /// Saves the location part of a report and, for a report with a MainReport, runs the trip
        /// check. Returns the saved report or reports plus any trip report.
        /// </summary>
        private List<EF.LocationReport> saveLocationReport(EF.Device device, QueclinkProcessedData processed) {

            List<EF.LocationReport> lrs = new List<EF.LocationReport>();
            EF.LocationReport lr = null;

            switch (processed.ProtocolName) {

                case "GTHBM":
                    List<EF.LocationReport> reports = saveGthbmReports(device, processed);
                    lrs.AddRange(reports);
                    // Of a combined harsh report only the first entry is passed to the trip check.
                    lr = lrs.FirstOrDefault();
                    break;

                case "GTIGN":
                case "GTIGF":
                case "GTVGN":
                case "GTVGF":
                    lr = saveIgnitionReport(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTTOW":
                    lr = saveTiltReport(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTOPN":
                    lr = saveOBDIIConnectedReport(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTOPF":
                    lr = saveOBDIIDisconnectedReport(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTMPN":
                    lr = saveMainPowerSupplyConnected(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTMPF":
                    lr = saveMainPowerSupplyDisconnected(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTNMR":
                    lr = saveNonMovementReport(device, processed);
                    lrs.Add(lr);
                    break;

                case "GTFRI":
                case "GTRTL":
                case "GTGEO":
                case "GTDOG":
                    // Geofence Reports
                    lr = saveCommonReportWithExtendedData(device, processed);
                    lrs.Add(lr);
                    break;
                default:
                    lr = saveCommonReport(device, processed);
                    lrs.Add(lr);
                    break;

            }

            // Info-only reports have no MainReport and are never trip-checked.
            if (lr != null && lr.MainReportCore != null) {
                // If a MainReport exists check for Trips
                LocationReport tripReport = _tripReportCheckService.check(device, lr, DateTime.UtcNow);
                if (tripReport != null) {
                    lrs.Add(tripReport);
                }
            }

            return lrs;
        }

        /// <summary>
        /// Saves a status report when the battery percentage changed. Returns an empty list when
        /// nothing new was saved.
        /// </summary>
        private List<EF.LocationReport> saveInfoReport(EF.Device device, QueclinkProcessedData processed) {
            List<EF.LocationReport> lrs = new List<EF.LocationReport>();

            // need this to process updates
            if (!processed.HasProperty("BatteryPercentage")
                || !processed.HasProperty("UtcDateTimeObject")) {
                return lrs;
            }

            if (processed.HasValue("BatteryPercentage")) {
                double bp = Convert.ToDouble(processed.ContentObject.BatteryPercentage);

                // update when the battery has changed on a newer report
                Nullable<double> cachedBatteryPercent = null;
                Nullable<DateTime> batteryPercentCachedDate = null;

                // Check keys exist and do nothing if getting null (for cache key safety - more that anything...)
                if (_localCache.HasKey(BATTERY_PERCENTAGE_PREFIX + device.ID.ToString())) {
                    if (_localCache.HasKey(BATTERY_PERCENTAGE_DATE_PREFIX + device.ID.ToString())) {
                        cachedBatteryPercent = _localCache.Get<double>(BATTERY_PERCENTAGE_PREFIX + device.ID.ToString());
                        batteryPercentCachedDate = _localCache.Get<DateTime>(BATTERY_PERCENTAGE_DATE_PREFIX + device.ID.ToString());
                    }
                }

                bool hasBattCachedValues = cachedBatteryPercent.HasValue && batteryPercentCachedDate.HasValue;
                bool isBatteryReportToSave = false;

                // Check if new battery percent is different to cached battery percent
                if (hasBattCachedValues) {

                    bool diffPercent = cachedBatteryPercent.Value != bp;
                    // A report is saved only if the value changed and the report is not older than
                    // the cached one. Example: cached 80 % at 10:00. A report of 80 % is skipped.
                    // A report of 75 % stamped 09:59 is skipped. A report of 75 % at 10:05 is
                    // saved and becomes the new cached value.
                    bool isNewerReport = diffPercent &&
                        processed.ContentObject.UtcDateTimeObject >= batteryPercentCachedDate.Value;

                    isBatteryReportToSave = isNewerReport;
                }

                if (!hasBattCachedValues || isBatteryReportToSave) {
                    // The cache is updated before the save. A save that throws still leaves this
                    // value cached, so the same percentage is not retried.
                    _localCache.Cache(BATTERY_PERCENTAGE_PREFIX + device.ID.ToString(), bp);
                    _localCache.Cache<DateTime>(BATTERY_PERCENTAGE_DATE_PREFIX + device.ID.ToString(), processed.ContentObject.UtcDateTimeObject);

                    // save battery percentage
                    EF.LocationReport lr = new EF.LocationReport();
                    EF.InfoReport ir = new EF.InfoReport();
                    lr.Device_ID = device.ID;
                    lr.Type = (int)TMShared.ELocationRecordType.GPSReceive;
                    lr.InfoReportCore = ir;
                    lr.HeaderString = "Device Info";
                    lr.DateTime_Received = DateTime.UtcNow;
                    lr.IsOldPositionFlag = false;
                    // zero accuracy means no valid position
                    if (processed.HasProperty<int>("GNSSAccuracy")) {
                        if (processed.Get<int>("GNSSAccuracy") == 0) {
                            lr.IsOldPositionFlag = true;
                        }
                    }

                    List<String> detailsFields = new List<String>();

                    lr.Generated_Utc = processed.ContentObject.UtcDateTimeObject;
                    // Always save UTC as the timestamp, converted to the
                    // device's time zone when it is set.
                    if (String.IsNullOrEmpty(device.TimeZone)) {
                        // value is set to UTC as this is the system's timezone
                        lr.DateTime_Actual = lr.Generated_Utc;
                    } else {
                        lr.DateTime_Actual = Helper.ConvertUtcToLocal(
                            (DateTime)lr.Generated_Utc,
                            device.TimeZone,
                            QueclinkService.UTC_TIME_ZONE);
                    }

                    // Must run after DateTime_Actual and IsOldPositionFlag are set, because it
                    // compares and shifts those values.
                    cacheResolveOldPsitionTimestamp(lr);


                    if (processed.HasValue("BatteryPercentage")) {
                        detailsFields.Add("Battery: " + processed.Get<String>("BatteryPercentage") + "%");
                    }

                    if (processed.HasValue("CSQRSSI")) {
                        detailsFields.Add("CSQ RSSI: " + processed.Get<String>("CSQRSSI"));
                    }

                    if (processed.HasValue("CSQBER")) {
                        detailsFields.Add("CSQ BER: " + processed.Get<String>("CSQBER"));
                    }

                    if (processed.HasValue("MCC")) {
                        detailsFields.Add("MCC: " + processed.Get<String>("MCC"));
                    }

                    if (processed.HasValue("MNC")) {
                        detailsFields.Add("MNC: " + processed.Get<String>("MNC"));
                    }

                    if (processed.HasValue("LAC")) {
                        detailsFields.Add("LAC: " + processed.Get<String>("LAC"));
                    }

                    if (processed.HasValue("CellID")) {
                        detailsFields.Add("Cell ID: " + processed.Get<String>("CellID"));
                    }

                    if (processed.HasValue("Temperature")
                        && !String.IsNullOrEmpty(processed.Get<String>("Temperature"))
                        ) {
                        detailsFields.Add("Temperature: " + processed.Get<String>("Temperature"));
                    }

                    generateExtendedReport(lr, processed);

                    // The battery line is always present when this branch runs, so the report is
                    // always saved here.
                    if (detailsFields.Count > 0) {
                        // Needs a Header String otherwise it will default to '(No Description)'
                        lr.HeaderString = "Status";
                        ir.Info_Details = "Status: " + String.Join(", ", detailsFields);
                        _locationReportRepository.save(lr);
                        _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
                        lrs.Add(lr);
                    }
                }
            }

            return lrs;
        }

        /// <summary>
        /// The coordinates are compared as text. Only an exact "0" for both counts as no location.
        /// </summary>
        private Boolean hasLocation(QueclinkProcessedData processed) {
            // no location when both coordinates are zero
            String latitude = processed.ContentObject.Latitude.ToString();
            String longitude = processed.ContentObject.Longitude.ToString();

            if ((latitude == "0") && (longitude == "0")) return false;
            return true;
        }

        /// <summary>
        /// Fills the fields shared by all location reports with a MainReport: device, times,
        /// position flag, coordinates, speed and a base Type. Callers may overwrite Type or
        /// HeaderString afterwards.
        /// </summary>
        private void commonMappings(EF.Device device, QueclinkProcessedData processed, EF.LocationReport lr) {

            EF.MainReport mr = lr.MainReportCore;

            lr.Device_ID = device.ID;

            lr.DateTime_Received = DateTime.UtcNow;

            // Without a generated time only the device and receipt time are set. Coordinates,
            // speed and Type stay at their defaults.
            if (!processed.HasProperty("UtcDateTimeObject")) {
                return;
            }

            lr.IsOldPositionFlag = false;
            // zero accuracy means no valid position
            if (processed.HasProperty<int>("GNSSAccuracy")) {
                if (processed.Get<int>("GNSSAccuracy") == 0) {
                    lr.IsOldPositionFlag = true;
                }
            } else if (processed.HasProperty<int>("GPSAccuracy")) {
                if (processed.Get<int>("GPSAccuracy") == 0) {
                    lr.IsOldPositionFlag = true;
                }
            }

            lr.Generated_Utc = processed.ContentObject.UtcDateTimeObject;
            // Always save UTC as the timestamp, converted to the
            // device's time zone when it is set.
            if (String.IsNullOrEmpty(device.TimeZone)) {
                // value is set to UTC as this is the system's timezone
                lr.DateTime_Actual = lr.Generated_Utc;
            } else {
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(
                    (DateTime)lr.Generated_Utc,
                    device.TimeZone,
                    QueclinkService.UTC_TIME_ZONE);
            }

            cacheResolveOldPsitionTimestamp(lr);

            mr.Latitude = processed.ContentObject.Latitude.ToString();
            mr.Longitude = processed.ContentObject.Longitude.ToString();

            // speed in meters per hour
            double speedKph = (byte)processed.ContentObject.SpeedKph * 1000;
            Boolean existsLastHasGPSLocation = _tripReportCheckService.HasStartLocation(device.ID);
            // a report without a GPS fix counts as moving only above the minimum speed
            Boolean compatibilityOldPosMovement = lr.IsOldPositionFlag && speedKph > QueclinkService.MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR;
            Boolean isvalidPosMoving = !lr.IsOldPositionFlag && speedKph > 0;
            // Moving means either a valid fix with speed above 0, or no fix with speed above 10000
            // m/h and an existing start location. Example: no fix at 8 km/h gives 8000, which is
            // not above 10000, so the report is a stop or first report.
            if ((!lr.IsOldPositionFlag || existsLastHasGPSLocation)
                && (compatibilityOldPosMovement || isvalidPosMoving)
                ) {
                // Speed and direction are stored only for moving reports. Stopped reports keep the
                // MainReport defaults.
                mr.Speed = speedKph;
                lr.Type = (int)ELocationRecordType.SpeedLimit;
                mr.Direction = processed.ContentObject.DirectionWord;
            } else {
                if (hasStartLocation(device.ID)) {
                    lr.Type = (int)ELocationRecordType.StopReport;
                } else {
                    // there is no location at all - first device report type
                    lr.Type = (int)ELocationRecordType.FirstReport;
                }
            }
        }


        /// <summary>
        /// Keeps the last report with a valid fix per device. A later report without a fix that
        /// carries the same device time as that cached report is moved forward by the time elapsed
        /// between their receipts, so repeated stale positions do not share one timestamp.
        /// </summary>
        private void cacheResolveOldPsitionTimestamp(EF.LocationReport lr) {
            // Reports with no device id set are neither cached nor adjusted.
            if (lr.Device_ID == 0) {
                return;
            }

            if (!lr.IsOldPositionFlag && lr.MainReportCore != null) {
                _localCache.Cache(
                    HAS_GPS_PREFIX + lr.Device_ID.ToString(),
                    lr
                    );
            } else {
                if (!_localCache.HasKey(HAS_GPS_PREFIX + lr.Device_ID.ToString())) {
                    return;
                }
                EF.LocationReport lastCachedGps = _localCache.Get<EF.LocationReport>(HAS_GPS_PREFIX + lr.Device_ID.ToString());

                if (lastCachedGps.DateTime_Received.HasValue
                    && lastCachedGps.DateTime_Actual.HasValue
                    && lr.DateTime_Received.HasValue
                    && lr.DateTime_Actual.HasValue
                    ) {
                    if (lastCachedGps.DateTime_Actual.Value == lr.DateTime_Actual.Value) {
                        // Increment the time by the seconds passed since the old position was received
                        var currentReceiveTime = lr.DateTime_Received.Value;
                        // get old reported position
                        var oldPositionReceiveTime = lastCachedGps.DateTime_Received.Value;
                        var diff = (currentReceiveTime - oldPositionReceiveTime);
                        // Example: the cached fix was received at 10:00:00 with actual time
                        // 09:59:50. A no-fix report received at 10:02:00 with the same actual time
                        // gets 10:01:50.
                        lr.DateTime_Actual = lr.DateTime_Actual.Value.AddSeconds(diff.TotalSeconds);
                        lr.Generated_Utc = lr.Generated_Utc.Value.AddSeconds(diff.TotalSeconds);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the harsh type code to one or two reports. Codes 3 and 4 add a cornering clone that
        /// shares the same data. Any other code keeps the Type from commonMappings.
        /// </summary>
        private List<EF.LocationReport> gthbmMappings(EF.Device device, QueclinkProcessedData processed, EF.LocationReport lr) {

            List<EF.LocationReport> reports = new List<EF.LocationReport>();

            if (processed.ContentObject.HarshReportType == 0) {
                lr.Type = (int)ELocationRecordType.HarshBraking;
                reports.Add(lr);
            } else if (processed.ContentObject.HarshReportType == 1) {
                lr.Type = (int)ELocationRecordType.HarshAccellerate;
                reports.Add(lr);
            } else if (processed.ContentObject.HarshReportType == 2) {
                lr.Type = (int)ELocationRecordType.HarshCornering;
                reports.Add(lr);
            } else if (processed.ContentObject.HarshReportType == 3) {
                lr.Type = (int)ELocationRecordType.HarshBraking;
                reports.Add(lr);

                EF.LocationReport hc = lr.Clone();
                hc.Type = (int)ELocationRecordType.HarshCornering;
                reports.Add(hc);

            } else if (processed.ContentObject.HarshReportType == 4) {
                lr.Type = (int)ELocationRecordType.HarshAccellerate;
                reports.Add(lr);

                EF.LocationReport ha = lr.Clone();
                ha.Type = (int)ELocationRecordType.HarshCornering;
                reports.Add(ha);

            } else {
                reports.Add(lr);
            }

            return reports;
        }

        /// <summary>
        /// Adds the ignition periods and engine hours as extended data, and sets the ignition on or
        /// off Type from the protocol name.
        /// </summary>
        private void gtignitionMappings(EF.Device device, QueclinkProcessedData processed, EF.LocationReport lr) {

            EF.ExtendedReport er = null;

            if (processed.HasValue("IgnOnPeriodValue")) {
                if (er == null) {
                    er = new EF.ExtendedReport();
                }
                er.AddData("IgnOnPeriod", processed.Get<String>("IgnOnPeriodValue"));
            }

            if (processed.HasValue("IgnOffPeriodValue")) {
                if (er == null) {
                    er = new EF.ExtendedReport();
                }
                er.AddData("IgnOffPeriod", processed.Get<String>("IgnOffPeriodValue"));
            }

            if (processed.HasValue("HourMeterCount")) {
                if (er == null) {
                    er = new EF.ExtendedReport();
                }
                // HHHH:MM:SS converted to hours
                decimal secondsFromHHHHMMSS = Helper.HHHHMMSSToHours(processed.Get<String>("HourMeterCount"));
                // The value stored under TotalEngineHour is the result of HHHHMMSSToHours.
                er.AddData("TotalEngineHour", secondsFromHHHHMMSS.ToString());  // engine hours
            }

            if (er != null) {
                lr.ExtendedReportCore = er;
            }

            // set the type of report
            if (processed.ProtocolName == "GTIGF" || processed.ProtocolName == "GTVGF") {
                lr.Type = (int)ELocationRecordType.IgnitionOff;
            } else if (processed.ProtocolName == "GTIGN" || processed.ProtocolName == "GTVGN") {
                lr.Type = (int)ELocationRecordType.IgnitionOn;
            } else {
                if (processed.HasProperty("IgnitionType")) {
                    if (processed.Get<int>("IgnitionType") == 0) {
                        lr.Type = (int)ELocationRecordType.IgnitionOff;
                    } else if (processed.Get<int>("IgnitionType") == 1) {
                        lr.Type = (int)ELocationRecordType.IgnitionOn;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a GTOBD report to a diagnostics record and saves it. The created time is the device
        /// send time.
        /// </summary>
        private EF.ObdDiagnostics saveGTOBDReport(EF.Device device, QueclinkProcessedData processed) {
            EF.ObdDiagnostics obd = new EF.ObdDiagnostics();

            obd.created_at = processed.ContentObject.UtcSendTimeObject;
            obd.updated_at = DateTime.UtcNow;
            obd.device_id = device.ID;

            if (processed.HasProperty("VehicleSpeed")) {
                obd.speed = (Int32?)processed.ContentObject.VehicleSpeed;
            }
            if (processed.HasProperty("VIN")) {
                obd.vin = processed.ContentObject.VIN;
            }
            if (processed.HasProperty<float>("FuelConsumption")) {
                // A NaN fuel consumption leaves the field unset instead of storing NaN.
                if (!Single.IsNaN(processed.Get<float>("FuelConsumption"))) {
                    obd.fuel_consumption = processed.ContentObject.FuelConsumption;
                }
            }
            if (processed.HasProperty("EngineRPM")) {
                obd.engine_speed = processed.Get<Single>("EngineRPM");
            }
            if (processed.HasProperty("EngineLoad")) {
                obd.calculated_load = (Single?)processed.ContentObject.EngineLoad;
            }
            if (processed.HasProperty("EngineTemperature")) {
                obd.coolant_temperature = (Int32?)processed.ContentObject.EngineTemperature;
            }
            // The same vehicle speed fills both the speed field and the obd speed field.
            if (processed.HasProperty("VehicleSpeed")) {
                obd.obd_vehicle_speed = (Int32?)processed.ContentObject.VehicleSpeed;
            }
            if (processed.HasValue("OBDPowerVoltagemV")) {
                // value is in mV, convert to volts
                float c = (float)processed.ContentObject.OBDPowerVoltagemV / 1000;
                obd.control_module_voltage = (float)Math.Round(c, 3);
            }
            if (processed.HasProperty("ThrottlePosition")) {
                obd.throttle_position = (Single?)processed.ContentObject.ThrottlePosition;
            }
            if (processed.HasProperty("FuelLevelInput")) {
                obd.remaining_fuel_percentage = (float)processed.ContentObject.FuelLevelInput;
            }

            _obdDiagnosticsRepository.save(obd);
            _logger.Info(String.Format("OBD Diagnostics Processed: {0}", obd.id));

            return obd;
        }


        private void sendGTHBDAck(EF.Device device, QueclinkProcessedData processed, QueclinkReceivedData args) {
            // The heartbeat ack echoes the protocol version and count number, e.g.
            // "+SACK:GTHBD,<version>,<count>$".
            String fmt = "+SACK:GTHBD,{0},{1}$";
            String protocolVersion = processed.ProtocolVersion;
            String countNumberHex = processed.Get<String>("CountNumberHexStr");
            String resp = String.Format(fmt, protocolVersion, countNumberHex);
            args.Client.Send(resp);
            _logger.Info("Heartbeat ACK sent.");
        }

        /// <summary>
        /// Saves a plain location report using only the common mappings.
        /// </summary>
        private EF.LocationReport saveCommonReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = null;
            lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);
            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves a location report with the common mappings plus extended data, and a temperature
        /// line in the details when a temperature is present.
        /// </summary>
        private EF.LocationReport saveCommonReportWithExtendedData(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = null;

            lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            List<String> miscDetails = new List<string>();

            if (processed.HasValue("Temperature")
                && !String.IsNullOrEmpty(processed.Get<String>("Temperature"))
                ) {
                miscDetails.Add("Temperature: " + processed.Get<String>("Temperature") + " °C");
            }

            if (miscDetails.Count > 0) {
                mr.Info_Details = String.Join(", ", miscDetails.ToArray());
            }

            generateExtendedReport(lr, processed);
            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves every report produced from a harsh report. A combined code saves two rows.
        /// </summary>
        private List<EF.LocationReport> saveGthbmReports(EF.Device device, QueclinkProcessedData processed) {

            List<EF.LocationReport> reports = new List<EF.LocationReport>();

            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            // for combined harsh reports there is a clone
            //  with the same main report but different type
            reports = gthbmMappings(device, processed, lr);

            foreach (EF.LocationReport r in reports) {
                _locationReportRepository.save(r);
                _logger.Info(String.Format("Location Report Processed: {0}", r.ID));
            }

            return reports;
        }


        /// <summary>
        /// Saves a tilt report. Type is forced to Tilt after the common mappings.
        /// </summary>
        private EF.LocationReport saveTiltReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.Type = (int)ELocationRecordType.Tilt;

            // The flag is set after commonMappings has already decided movement. It affects the
            // stored report and the later trip check, not the speed fields set above.
            if (!Helper.MainReportHasLocation(lr.MainReportCore)) {
                lr.IsOldPositionFlag = true;
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));

            return lr;
        }

        private EF.LocationReport saveOBDIIConnectedReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.HeaderString = "OBDII Connected";
            lr.Type = (int)ELocationRecordType.OBDIIConnected;

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));

            return lr;
        }

        private EF.LocationReport saveOBDIIDisconnectedReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.HeaderString = "OBDII Disconnected";
            lr.Type = (int)ELocationRecordType.OBDIIDisconnected;

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));

            return lr;
        }

        private EF.LocationReport saveMainPowerSupplyConnected(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.HeaderString = "Main Power Supply Connected";
            lr.Type = (int)ELocationRecordType.MainPoweredMounted;

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));

            return lr;
        }

        private EF.LocationReport saveMainPowerSupplyDisconnected(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.HeaderString = "Main Power Supply Disconnected";
            lr.Type = (int)ELocationRecordType.MainPowerDisconnected;

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));

            return lr;
        }

        private EF.LocationReport saveIgnitionReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            gtignitionMappings(device, processed, lr);
            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves a non-movement report. Type 1 becomes the motion alarm, and any other present
        /// value becomes a stop. Without a value the Type from commonMappings stays.
        /// </summary>
        private EF.LocationReport saveNonMovementReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            generateExtendedReport(lr, processed);

            if (processed.HasValue("NonMovementType")) {

                if (processed.Get<int>("NonMovementType") == 1) {
                    lr.Type = (int)ELocationRecordType.Min15NoMovementAlarm;
                    lr.HeaderString = "Motion alarm";
                } else {
                    lr.Type = (int)ELocationRecordType.StopReport;
                }
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves an accessory report. The accessory fields are copied as text into extended data.
        /// </summary>
        private EF.LocationReport saveGtbaaReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.Type = (int)ELocationRecordType.MultiInOneReport;

            EF.ExtendedReport ed = new EF.ExtendedReport();
            lr.ExtendedReportCore = ed;
            if (processed.HasProperty("Index")) {
                ed.AddData("Index", processed.Get<String>("Index"));
            }

            if (processed.HasProperty("AccessoryType")) {
                ed.AddData("AccessoryType", processed.Get<String>("AccessoryType"));
            }

            if (processed.HasProperty("AccessoryModel")) {
                ed.AddData("AccessoryModel", processed.Get<String>("AccessoryModel"));
            }

            if (processed.HasProperty("AlarmType")) {
                ed.AddData("AlarmType", processed.Get<String>("AlarmType"));
            }

            if (processed.HasProperty("AppendMask")) {
                ed.AddData("AppendMask", processed.Get<String>("AppendMask"));  // Hex
            }

            if (processed.HasProperty("AccessoryName")) {
                ed.AddData("AccessoryName", processed.Get<String>("AccessoryName"));
            }

            if (processed.HasProperty("AccessoryMAC")) {
                ed.AddData("AccessoryMAC", processed.Get<String>("AccessoryMAC"));
            }

            if (processed.HasProperty("AccessoryConnectionStatus")) {
                ed.AddData("AccessoryConnectionStatus", processed.Get<String>("AccessoryConnectionStatus"));
            }

            if (processed.HasProperty("AccessoryVoltage")) {
                ed.AddData("AccessoryVoltage", processed.Get<String>("AccessoryVoltage"));
            }

            if (processed.HasProperty("AccessoryTemperature")) {
                ed.AddData("AccessoryTemperature", processed.Get<String>("AccessoryTemperature"));
            }

            if (processed.HasProperty("AccessoryHumidity")) {
                ed.AddData("AccessoryHumidity", processed.Get<String>("AccessoryHumidity"));
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves a light and vibration report. Only normal_state and above_threshold count as
        /// vibration. A missing or unknown state is treated as no vibration.
        /// </summary>
        private EF.LocationReport saveGtlsaReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            if (!processed.HasProperty<String>("EventState1Desc")) {
                lr.Type = (int)ELocationRecordType.NoVibrationReport;
            } else {
                if (processed.Get<String>("EventState1Desc") == "normal_state") {
                    lr.Type = (int)ELocationRecordType.VibrationReport;
                } else if (processed.Get<String>("EventState1Desc") == "above_threshold") {
                    lr.Type = (int)ELocationRecordType.VibrationReport;
                } else if (processed.Get<String>("EventState1Desc") == "below_threshold") {
                    lr.Type = (int)ELocationRecordType.NoVibrationReport;
                } else {
                    lr.Type = (int)ELocationRecordType.NoVibrationReport;
                }
            }

            EF.ExtendedReport ed = new EF.ExtendedReport();
            lr.ExtendedReportCore = ed;
            if (processed.HasProperty<int>("LightLevel")) {
                ed.AddData("LightLevel", processed.Get<int>("LightLevel").ToString());
            }
            if (processed.HasProperty<int>("EventState1")) {
                ed.AddData("EventState1", processed.Get<int>("EventState1").ToString());
            }

            if (processed.HasProperty<int>("EventState2")) {
                ed.AddData("EventState2", processed.Get<int>("EventState2").ToString());
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves a low power report with an empty extended record.
        /// </summary>
        private EF.LocationReport saveGtbplReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.Type = (int)ELocationRecordType.LowPower;
            lr.HeaderString = "Low Power";

            EF.ExtendedReport ed = new EF.ExtendedReport();
            lr.ExtendedReportCore = ed;

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Copies the network, battery, mode and movement values into extended data. It is attached
        /// only when at least one value exists, so an empty record never replaces an existing one.
        /// </summary>
        private void generateExtendedReport(
            EF.LocationReport lr
            , QueclinkProcessedData processed
            ) {
            EF.ExtendedReport er = new EF.ExtendedReport();

            if (processed.HasValue("GNSSAccuracy")) {
                er.AddData("GNSSAccuracy", processed.Get<String>("GNSSAccuracy"));
            }
            if (processed.HasValue("MCC")) {
                er.AddData("MCC", processed.Get<String>("MCC"));
            }
            if (processed.HasValue("MNC")) {
                er.AddData("MNC", processed.Get<String>("MNC"));
            }
            if (processed.HasValue("LAC")) {
                er.AddData("LAC", processed.Get<String>("LAC"));
            }
            if (processed.HasValue("CellID")) {
                er.AddData("CellID", processed.Get<String>("CellID"));
            }

            if (processed.HasValue("CSQRSSI")) {
                er.AddData("CSQRSSI", processed.Get<String>("CSQRSSI"));
            }
            if (processed.HasValue("CSQBER")) {
                er.AddData("CSQBER", processed.Get<String>("CSQBER"));
            }
            if (processed.HasValue("BatteryPercentage")) {
                er.AddData("Battery", processed.Get<String>("BatteryPercentage"));
            }
            if (processed.HasValue("ModeSelection")) {
                er.AddData("ModeSelection", processed.Get<String>("ModeSelection"));
            }
            if (processed.HasValue("MovementStatus")) {
                er.AddData("MovementStatus", processed.Get<String>("MovementStatus"));
            }
            if (processed.HasValue("Temperature")) {
                er.AddData("Temperature", processed.Get<String>("Temperature"));
            }
            if (processed.HasValue("NonMovementType")) {
                er.AddData("NonMovementType", processed.Get<String>("NonMovementType"));
            }

            if (er.HasData()) {
                lr.ExtendedReportCore = er;
            }
        }

        /// <summary>
        /// Saves a device info report. It is stamped with the send time, because GTINF is handled
        /// without requiring a generated time.
        /// </summary>
        private EF.LocationReport saveGTINF(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.InfoReport ir = new EF.InfoReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)TMShared.ELocationRecordType.GPSReceive;
            lr.InfoReportCore = ir;
            lr.HeaderString = "Device Info";
            lr.DateTime_Received = DateTime.UtcNow;

            lr.Generated_Utc = processed.ContentObject.UtcSendTimeObject;
            // Always save UTC as the timestamp, converted to the
            // device's time zone when it is set.
            if (String.IsNullOrEmpty(device.TimeZone)) {
                // value is set to UTC as this is the system's timezone
                lr.DateTime_Actual = lr.Generated_Utc;
            } else {
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(
                    (DateTime)lr.Generated_Utc,
                    device.TimeZone,
                    QueclinkService.UTC_TIME_ZONE);
            }

            cacheResolveOldPsitionTimestamp(lr);

            List<String> detailsFields = new List<String>();

            if (processed.HasValue("ICCID")) {
                detailsFields.Add("ICCID: " + (processed.Get<String>("ICCID")));
            }
            if (processed.HasValue("CSQRSSI")) {
                detailsFields.Add("CSQ RSSI: " + processed.Get<String>("CSQRSSI"));
            }
            if (processed.HasValue("CSQBER")) {
                detailsFields.Add("CSQ BER: " + processed.Get<String>("CSQBER"));
            }
            if (processed.HasValue("ExternalPowerSupply")) {
                detailsFields.Add("External Power Supply: " + processed.Get<String>("ExternalPowerSupply"));
            }
            if (processed.HasValue("ExternalPowerVoltage")) {
                detailsFields.Add("External Power Voltage: " + (processed.Get<Decimal>("ExternalPowerVoltage")).ToString());
            }
            // this is actually device power
            if (processed.HasValue("BackupBatteryVoltage")) {
                String batteryString = processed.Get<String>("BackupBatteryVoltage");
                detailsFields.Add("Battery Voltage: " + batteryString);
                double voltage = 0;
                if (double.TryParse(batteryString, out voltage)) {
                    // The backup voltage is shown as a share of MAX_BATTERY_VOLTAGE. Example: 3.9
                    // V / 4.2 V × 100 = 92.86, shown as 93 %. A voltage above 4.2 V gives more
                    // than 100 %.
                    int batteryPercent = (int)Math.Round((voltage / QueclinkService.MAX_BATTERY_VOLTAGE) * 100d);
                    detailsFields.Add("Battery: " + batteryPercent + "%");
                }
            }
            if (processed.HasValue("Charging")) {
                detailsFields.Add("Charging: " + processed.Get<String>("Charging"));
            }
            if (detailsFields.Count > 0) {
                // Needs a Header String otherwise it will default to '(No Description)'
                lr.HeaderString = "Status";
                ir.Info_Details = "Status: " + String.Join(", ", detailsFields);
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves a power-on report stamped with the send time. It carries no details.
        /// </summary>
        private EF.LocationReport saveGTPNA(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.InfoReport ir = new EF.InfoReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)ELocationRecordType.GPSReceive;
            lr.InfoReportCore = ir;
            lr.HeaderString = "Power On Report";
            lr.DateTime_Received = DateTime.UtcNow;

            lr.Generated_Utc = processed.ContentObject.UtcSendTimeObject;

            // Always save UTC as the timestamp, converted to the
            // device's time zone when it is set.
            if (String.IsNullOrEmpty(device.TimeZone)) {
                // value is set to UTC as this is the system's timezone
                lr.DateTime_Actual = lr.Generated_Utc;
            } else {
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(
                    (DateTime)lr.Generated_Utc,
                    device.TimeZone,
                    QueclinkService.UTC_TIME_ZONE);
            }

            cacheResolveOldPsitionTimestamp(lr);

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Saves a power-off report stamped with the send time. It carries no details.
        /// </summary>
        private EF.LocationReport saveGTPFA(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.InfoReport ir = new EF.InfoReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)ELocationRecordType.GPSReceive;
            lr.InfoReportCore = ir;
            lr.HeaderString = "Power Off Report";
            lr.DateTime_Received = DateTime.UtcNow;

            lr.Generated_Utc = processed.ContentObject.UtcSendTimeObject;

            // Always save UTC as the timestamp, converted to the
            // device's time zone when it is set.
            if (String.IsNullOrEmpty(device.TimeZone)) {
                // value is set to UTC as this is the system's timezone
                lr.DateTime_Actual = lr.Generated_Utc;
            } else {
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(
                    (DateTime)lr.Generated_Utc,
                    device.TimeZone,
                    QueclinkService.UTC_TIME_ZONE);
            }

            cacheResolveOldPsitionTimestamp(lr);

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Works in its own short-lived context, separate from the repositories used above.
        /// </summary>
        private void updateGTVER(EF.Device device, QueclinkProcessedData processed) {
            using (CoreContext context = new CoreContext()) {

                var p = (from x in context.Devices where x.ID == device.ID select x).FirstOrDefault();
                p.Firmware = processed.Get<String>("SoftwareVersion");

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Outbound messages are sent only to devices with an IMEI, over the connection the report
        /// arrived on.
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
        /// The initialization commands go out once per device. The same cache key is used for both
        /// device types, and once it is true the commands are not sent again while the cache keeps
        /// it.
        /// </summary>
        private void __initDeviceCommandInitialization(QueclinkReceivedData args, EF.Device device) {
            // these devices never get the initialization commands
            if (device.IMEI == "860112042581514"
                || device.IMEI == "860112041266653"
                || device.IMEI == "860112041276975") {
                return;
            }

            if (device.DeviceType == (int)TMShared.EDeviceType.GV300) {
                // Harsh behaviour thresholds, sent only once
                var hasSentHM = _localCache.Get<bool?>("device_command_initialization:device_" + device.ID.ToString());
                if (!hasSentHM.HasValue || !hasSentHM.Value) {
                    args.Client.Send("AT+GTHBM=gv50m,1,150,200,250,300,50,150,200,250,300,50,,,,,0,0,0,0,,,,,FFFF$");
                    _localCache.Cache("device_command_initialization:device_" + device.ID.ToString(), true);
                }
            }

            if (device.DeviceType == (int)TMShared.EDeviceType.GL500) {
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
        /// Parses only the header fields, so this also works on a first fragment that is not yet a
        /// complete packet.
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
            if (device.DeviceType != (int)TMShared.EDeviceType.GV300) {
                return;
            }
            if (processed.ProtocolName == "GTINF") {
                String extPowerVolt = null;
                if (processed.HasValue("ExternalPowerVoltageStr")) {
                    extPowerVolt = processed.Get<String>("ExternalPowerVoltageStr");
                }
                // so no valid power is present...
                if (String.IsNullOrEmpty(extPowerVolt)) {
                    args.Client.Send("AT+GTEPS=gv50m,2,250,450,,0,0,0,0,0,1,200,,,FFFF$");
                }
            }
        }

        /// <summary>
        /// True when either the generated time or the send time is more than MAX_FUTURE_DAYS ahead
        /// of now. Example: with a 7-day limit, a report stamped 8 days ahead is dropped and one 6
        /// days ahead is kept.
        /// </summary>
        private Boolean isFutureReport(QueclinkProcessedData processed) {
            Boolean result = false;
            // Timestamp cannot be too far in the future.
            if (processed.HasProperty("UtcDateTimeObject")) {
                DateTime utcReportTime = processed.Get<DateTime>("UtcDateTimeObject");
                TimeSpan utcDiff = utcReportTime.Subtract(DateTime.UtcNow);
                if (utcDiff.TotalDays > QueclinkService.MAX_FUTURE_DAYS) {
                    result = true;
                }
            }
            // UTC Send Time Test
            if (processed.HasProperty("UtcSendTimeObject")) {
                DateTime utcSendTime = processed.Get<DateTime>("UtcSendTimeObject");
                TimeSpan utcSendDiff = utcSendTime.Subtract(DateTime.UtcNow);
                if (utcSendDiff.TotalDays > QueclinkService.MAX_FUTURE_DAYS) {
                    result = true;
                }
            }
            return result;
        }
    }
}
