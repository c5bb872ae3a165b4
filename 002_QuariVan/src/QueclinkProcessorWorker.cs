/*
 * Stores Queclink reports taken from the ingress queue. ProcessAsync parses the raw packet again
 * and resolves the device through getDevice. It then hands both to processData, which rejects
 * reports with no timestamp, an unknown device or a time more than seven days ahead.
 * saveToDatabase picks a builder by protocol name. Most builders create a LocationReport, fill
 * shared fields through commonMappings, then override the type and header, and save it. The saved
 * list is then checked for speed and trips and published. State carried between reports lives in
 * the cache (last battery percentage and time, last report with a valid position) and in the trip
 * check service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan {
    /// <summary>
    /// Stores one queued Queclink report per call, after the listener has acknowledged it: parses
    /// the packet again, looks up the device, saves the reports by protocol name and publishes
    /// them. QueclinkService calls getDevice and processData with the report it has parsed.
    /// </summary>
    internal sealed class QueclinkProcessorWorker : TMService {
        /// <summary>
        /// Battery keys are suffixed with the device id.
        /// </summary>
        private const string BATTERY_PERCENTAGE_PREFIX = "battery_percent_";
        /// <summary>
        /// Cache key prefix for the report time of the cached battery percentage. saveInfoReport
        /// only trusts the cached percentage when this key and the percentage key both exist for
        /// the device.
        /// </summary>
        private const string BATTERY_PERCENTAGE_DATE_PREFIX = "battery_percent_date_";
        /// <summary>
        /// Cache key prefix for the last LocationReport of the device that had a valid position and
        /// a main report, kept by cacheResolveOldPsitionTimestamp.
        /// </summary>
        private const string HAS_GPS_PREFIX = "has_gps_";

        /// <summary>
        /// Looked up by standard name among the system's zones; FirstOrDefault leaves it null when
        /// no zone has that name.
        /// </summary>
        private static TimeZoneInfo CHINA_TIME_ZONE =
               TimeZoneInfo.GetSystemTimeZones().Where(t => t.StandardName == "China Standard Time").FirstOrDefault();

        /// <summary>
        /// Passed as the third argument of Helper.ConvertUtcToLocal next to the device's own time
        /// zone.
        /// </summary>
        private static String UTC_TIME_ZONE = "Etc/UTC";
        /// <summary>
        /// Full-scale voltage for the percentage in saveGTINF: 3.9 V gives round(3.9 / 4.2 * 100) =
        /// round(92.86) = 93 percent.
        /// </summary>
        private const double MAX_BATTERY_VOLTAGE = 4.2;
        // Minimum speed for a report without a GPS fix to be treated as moving.
        private const double MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR = 10000d;
        // A report more that 7 days in the future is probably wrong.
        private const int MAX_FUTURE_DAYS = 7;

        /// <summary>
        /// Repositories and services injected once and reused for every message this worker
        /// processes.
        /// </summary>
        private IDeviceRepository _deviceRepository;
        private IZoneCheckService _zoneCheckService;
        private ISpeedCheckService _speedCheckService;
        private ILocationReportRepository _locationReportRepository;
        private IObdDtcRepository _obdDtcRepository;
        private IObdDiagnosticsRepository _obdDiagnosticsRepository;
        /// <summary>
        /// Trip state per device: getDevice registers each resolved device with it, commonMappings
        /// asks it for a start location, and saveLocationReport runs its check on position reports.
        /// </summary>
        private ITripReportCheckService _tripReportCheckService;

        /// <summary>
        /// _localCache, _logger and _mq are not declared here; they are assigned to members of
        /// TMService, and this class uses them for the battery and GPS caches, logging and
        /// publishing.
        /// </summary>
        public QueclinkProcessorWorker(
            IConfiguration config,
            ICache cache,
            NLog.ILogger logger,
            IDeviceRepository deviceRepository,
            IZoneCheckService zoneCheckService,
            ISpeedCheckService speedCheckService,
            ILocationReportRepository locationReportRepository,
            IObdDtcRepository obdDtcRepository,
            IObdDiagnosticsRepository obdDiagnosticsRepository,
            IMQ mq,
            ITripReportCheckService tripReportCheckService
            ) : base(config) {
            _localCache = cache;
            _logger = logger;
            _deviceRepository = deviceRepository;
            _zoneCheckService = zoneCheckService;
            _speedCheckService = speedCheckService;
            _locationReportRepository = locationReportRepository;
            _obdDtcRepository = obdDtcRepository;
            _obdDiagnosticsRepository = obdDiagnosticsRepository;
            _mq = mq;
            _tripReportCheckService = tripReportCheckService;
        }

        /// <summary>
        /// Work runs synchronously and the returned task is always already completed, so an
        /// exception is thrown to the queue directly.
        /// </summary>
        public Task ProcessAsync(QueclinkIngressMessage item) {
            // The queued message carries only the raw data and the remote end point, so the report
            // is rebuilt from item.Data here rather than handed over already parsed.
            QueclinkProcessedData processed = QueclinkProcessor.ProcessData(new QueclinkReceivedData(null, item.Data));
            // The listener queues only reports whose header gave a device id.
            if (processed == null || String.IsNullOrEmpty(processed.DeviceId)) {
                // The message is dropped after the warning; the method still returns a completed
                // task, so nothing is retried from here.
                _logger.Warn("Queclink worker: failed to parse message from " + item.RemoteEndPoint);
                return Task.CompletedTask;
            }
            // getDevice may return null; processData checks for that before anything is saved.
            processData(getDevice(processed), processed);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resolves the device by the id the report gave, adding it when auto-add allows, and
        /// registers it with the trip check service before returning.
        /// </summary>
        internal EF.Device getDevice(QueclinkProcessedData processed) {
            // May return null when the device is unknown and auto-add is off. Every later step
            // that touches device checks for that. The device type is the one the ingress listener
            // auto-adds with, so both resolve the same device.
            EF.Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(
                processed.DeviceId,
                EDeviceType.QUECLINK)
                ;
            // Registration happens on every resolved report, so the trip service knows the device
            // before commonMappings asks it for a start location.
            if (device != null) {
                _tripReportCheckService.AddDeviceId(device.ID);
            }
            return device;
        }

        /// <summary>
        /// Needs at least one of the two timestamp properties. An unknown device or a report timed
        /// too far ahead is skipped without logging, and nothing is saved or published.
        /// </summary>
        internal void processData(EF.Device device, QueclinkProcessedData processed) {
            if (processed.HasProperty("UtcDateTimeObject")
                || processed.HasProperty("UtcSendTimeObject")) {
                // Do not save reports with a timestamp too far in the future
                if (device != null && !isFutureReport(processed)) {
                    // Saving comes first, so the reports that are published already carry their
                    // stored IDs. The list can be empty, for example for GTOBD, whose records are
                    // published inside saveToDatabase.
                    List<LocationReport> locationReports = saveToDatabase(device, processed);
                    publishLocationReports(device, locationReports);
                }
            }
        }

        /// <summary>
        /// Chooses the builders by protocol name and collects every LocationReport they produce,
        /// including any speed or trip report that follows from them. A protocol name not listed
        /// below yields an empty list.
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
                    // Every name in this group needs the device time. Without it the warning is
                    // logged, the switch breaks and no report of this group is saved.
                    if (!processed.HasProperty("UtcDateTimeObject")
                        || processed.ContentObject.UtcDateTimeObject == null) {
                        _logger.Warn("No datetime on report.");
                        break;
                    }
                    // The position report is added before the info report, so the first element
                    // given to the speed check is the position (or first harsh) report.
                    List<EF.LocationReport> saved = saveLocationReport(device, processed);
                    lrs.AddRange(saved);
                    saved = saveInfoReport(device, processed);
                    lrs.AddRange(saved);
                    // Check the speed of the location report
                    if (lrs.Count > 0) {
                        // Only the first report is checked; a report for the broken limit comes
                        // back from the service and is appended to the list that gets published.
                        EF.LocationReport speedLimitBroken = _speedCheckService.check(device, lrs.FirstOrDefault());
                        if (speedLimitBroken != null) {
                            lrs.Add(speedLimitBroken);
                        }
                    }
                    break;
                // Unlike the group above, a tilt report without a device time is not skipped: the
                // time of receipt is written into the parsed content before the report is built.
                case "GTTOW":
                    if (!processed.HasProperty("UtcDateTimeObject")
                        || processed.ContentObject.UtcDateTimeObject == null) {
                        // Tilt report without a time, take the time of receipt.
                        processed.ContentObject.UtcDateTimeObject = DateTime.UtcNow;
                    }
                    // GTTOW gets no info report and no speed check; only the tilt report and any
                    // trip report are returned.
                    List<EF.LocationReport> locationReports = saveLocationReport(device, processed);
                    lrs.AddRange(locationReports);
                    break;

                case "GTOBD":
                    // OBD diagnostics and trouble codes are not LocationReports, so they are
                    // published one by one here when a message queue is present and never reach
                    // the returned list.
                    EF.ObdDiagnostics obd = saveGTOBDReport(device, processed);
                    if (obd != null && _mq != null) {
                        _mq.PublishMessage(device, obd);
                    }
                    EF.ObdDtc dtc = saveDtc(device, processed);
                    if (dtc != null && _mq != null) {
                        _mq.PublishMessage(device, dtc);
                    }
                    break;
                case "GTINF":
                    // GTINF, GTPNA and GTPFA build info reports stamped with the send time; they
                    // bypass saveLocationReport and so get no trip check.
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
                    // Only the device's firmware is updated; no report is added to the list.
                    updateGTVER(device, processed);
                    break;
                case "GTBAA":
                    // GTBAA, GTLSA and GTBPL reports are built directly here, so they get neither
                    // the trip check of saveLocationReport nor the speed check.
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
        /// Returns the trouble-code record it saved, or null when the report has no
        /// DiagnosticTroubleCodes property or there is nothing new to record.
        /// </summary>
        private EF.ObdDtc saveDtc(EF.Device device, QueclinkProcessedData processed) {

            if (!processed.HasProperty("DiagnosticTroubleCodes")) {
                return null;
            }

            String dtc = processed.Get<String>("DiagnosticTroubleCodes");

            if (String.IsNullOrEmpty(dtc)) {

                // there are none; if the last saved DTC had codes, save an
                // empty one to clear them
                EF.ObdDtc lastDtcWithData = _obdDtcRepository.getLast(device.ID);
                // An empty record is written only when the last saved record held codes, so a run
                // of reports with no codes stores one clearing record and nothing after it.
                if (lastDtcWithData != null && !String.IsNullOrEmpty(lastDtcWithData.details)) {

                    // DateTime.Now has local kind, so converting it gives the current time in UTC.
                    DateTime updateTimeNow = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
                    // The clearing record takes its creation time from the device's send time,
                    // while a record with codes uses the time it is saved.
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
            // For the example above the details hold the JSON array
            // ["P0026","P0010","P0008","P0339"].
            newDtc.details = System.Text.Json.JsonSerializer.Serialize(fragments);
            _obdDtcRepository.save(newDtc);
            _logger.Info(String.Format("OBD DTC Processed: {0}", newDtc.id));
            return newDtc;
        }

        /// <summary>
        /// Builds and saves the position report for the protocol, then asks the trip check service
        /// for a trip report based on it. The list holds one report, two for a combined harsh
        /// report, plus any trip report.
        /// </summary>
        private List<EF.LocationReport> saveLocationReport(EF.Device device, QueclinkProcessedData processed) {

            List<EF.LocationReport> lrs = new List<EF.LocationReport>();
            EF.LocationReport lr = null;

            switch (processed.ProtocolName) {

                case "GTHBM":
                    // A harsh report can produce two saved reports; the first one is used for the
                    // trip check.
                    List<EF.LocationReport> reports = saveGthbmReports(device, processed);
                    lrs.AddRange(reports);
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
                // Any other name of the first group in saveToDatabase, such as GTSPD or GTEPS, is
                // stored as a plain position report with the type commonMappings chose.
                default:
                    lr = saveCommonReport(device, processed);
                    lrs.Add(lr);
                    break;

            }

            // Only reports with a main report are checked for trips. The current time is passed
            // alongside the report, and a trip report that comes back is returned with the others.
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
        /// Saves a "Status" info report when the battery percentage is new for the device. Example:
        /// with 80 cached at 10:00, a report of 75 at 10:05 is saved and cached. A report of 75 at
        /// 09:55 or of 80 at 10:05 saves nothing.
        /// </summary>
        private List<EF.LocationReport> saveInfoReport(EF.Device device, QueclinkProcessedData processed) {
            List<EF.LocationReport> lrs = new List<EF.LocationReport>();

            // need this to process updates
            if (!processed.HasProperty("BatteryPercentage")
                || !processed.HasProperty("UtcDateTimeObject")) {
                return lrs;
            }

            if (processed.HasValue("BatteryPercentage")) {
                // The cache compares numbers, so the percentage is converted to double before the
                // comparison.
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

                    // The comparison is exact; any difference in the double counts as a change.
                    bool diffPercent = cachedBatteryPercent.Value != bp;
                    // A changed value from a report older than the cached date is ignored, so
                    // reports arriving out of order cannot overwrite a newer reading.
                    bool isNewerReport = diffPercent &&
                        processed.ContentObject.UtcDateTimeObject >= batteryPercentCachedDate.Value;

                    isBatteryReportToSave = isNewerReport;
                }

                // With no cached pair the report is always saved, and the percentage and its time
                // become the cached values for later reports.
                if (!hasBattCachedValues || isBatteryReportToSave) {
                    _localCache.Cache(BATTERY_PERCENTAGE_PREFIX + device.ID.ToString(), bp);
                    _localCache.Cache<DateTime>(BATTERY_PERCENTAGE_DATE_PREFIX + device.ID.ToString(), processed.ContentObject.UtcDateTimeObject);

                    // save battery percentage
                    EF.LocationReport lr = new EF.LocationReport();
                    EF.InfoReport ir = new EF.InfoReport();
                    lr.Device_ID = device.ID;
                    // GPSReceive has the number of EReportType.Info, so this is stored as an info
                    // report with no main report.
                    lr.Type = (int)ELocationRecordType.GPSReceive;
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
                        // Local time is taken from the device's zone; the UTC zone is given as the
                        // third argument.
                        lr.DateTime_Actual = Helper.ConvertUtcToLocal(
                            (DateTime)lr.Generated_Utc,
                            device.TimeZone,
                            QueclinkProcessorWorker.UTC_TIME_ZONE);
                    }

                    // An info report has no main report, so this can only move its time forward
                    // when it repeats the time of the last cached position report.
                    cacheResolveOldPsitionTimestamp(lr);


                    if (processed.HasValue("BatteryPercentage")) {
                        // BatteryPercentage was checked above, so this line always adds a field
                        // and the report below is always saved once this block is reached.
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

                    // Extended data is attached before the save so it is stored with the report.
                    generateExtendedReport(lr, processed);

                    if (detailsFields.Count > 0) {
                        // Needs a Header String otherwise it will default to '(No Description)'
                        lr.HeaderString = "Status";
                        // Example: "Status: Battery: 80%, CSQ RSSI: 20, MCC: 234".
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
        /// Tests the text form of the coordinates, so only values whose ToString is exactly "0" on
        /// both sides count as having no location.
        /// </summary>
        private Boolean hasLocation(QueclinkProcessedData processed) {
            // no location when both coordinates are zero
            String latitude = processed.ContentObject.Latitude.ToString();
            String longitude = processed.ContentObject.Longitude.ToString();

            if ((latitude == "0") && (longitude == "0")) return false;
            return true;
        }

        /// <summary>
        /// Fills the fields shared by every position report: device, receive time, old-position
        /// flag, device and local time, coordinates, speed and a default type. Callers that want a
        /// specific type set it after this call. Without a device time it returns after the receive
        /// time, leaving the type, position and times unset.
        /// </summary>
        private void commonMappings(EF.Device device, QueclinkProcessedData processed, EF.LocationReport lr) {

            EF.MainReport mr = lr.MainReportCore;

            lr.Device_ID = device.ID;

            lr.DateTime_Received = DateTime.UtcNow;

            if (!processed.HasProperty("UtcDateTimeObject")) {
                return;
            }

            // GNSSAccuracy takes priority; GPSAccuracy is consulted only when the GNSSAccuracy
            // property is absent, and either at zero flags an old position.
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
                    QueclinkProcessorWorker.UTC_TIME_ZONE);
            }

            // Runs after Device_ID, the old-position flag and DateTime_Actual are set, because it
            // reads all three.
            cacheResolveOldPsitionTimestamp(lr);

            // Coordinates are kept as the text of the parsed values, as MainReport stores them.
            mr.Latitude = processed.ContentObject.Latitude.ToString();
            mr.Longitude = processed.ContentObject.Longitude.ToString();

            // speed in meters per hour
            double speedKph = (byte)processed.ContentObject.SpeedKph * 1000;
            // True when the trip check service holds a start location for the device; this is what
            // lets a report without a fix count as moving.
            Boolean existsLastHasGPSLocation = _tripReportCheckService.HasStartLocation(device.ID);
            // a report without a GPS fix counts as moving only above the minimum speed
            Boolean compatibilityOldPosMovement = lr.IsOldPositionFlag && speedKph > QueclinkProcessorWorker.MIN_SPEED_NO_GPS_MOVING_METERS_PER_HOUR;
            Boolean isvalidPosMoving = !lr.IsOldPositionFlag && speedKph > 0;
            // A report with a valid fix is moving at any speed above zero. A report without one
            // needs both the start location and the higher threshold.
            if ((!lr.IsOldPositionFlag || existsLastHasGPSLocation)
                && (compatibilityOldPosMovement || isvalidPosMoving)
                ) {
                // Speed and direction are written only for moving reports; stopped and first
                // reports leave them unset.
                mr.Speed = speedKph;
                lr.Type = (int)ELocationRecordType.SpeedLimit;
                mr.Direction = processed.ContentObject.DirectionWord;
            } else {
                // A stop after a known start is a stop report. With no start location it takes the
                // FirstReport code, which has the number of EReportType.Parked.
                if (hasStartLocation(device.ID)) {
                    lr.Type = (int)ELocationRecordType.StopReport;
                } else {
                    // there is no location at all - first device report type
                    lr.Type = (int)ELocationRecordType.FirstReport;
                }
            }
        }


        /// <summary>
        /// Reports with device id 0 are skipped. A report with a valid position and a main report
        /// is cached as the device's last position. Any other report that repeats that report's
        /// device time is moved forward by the time between the two receipts. Example: cached
        /// received 10:00:00 with time 09:59:50, new report received 10:02:30 with the same time,
        /// so both its times move forward by 150 seconds, to 10:02:20.
        /// </summary>
        private void cacheResolveOldPsitionTimestamp(EF.LocationReport lr) {
            if (lr.Device_ID == 0) {
                return;
            }

            if (!lr.IsOldPositionFlag && lr.MainReportCore != null) {
                _localCache.Cache(
                    HAS_GPS_PREFIX + lr.Device_ID.ToString(),
                    lr
                    );
            } else {
                // With no cached position for the device the report's times stay as the device
                // sent them.
                if (!_localCache.HasKey(HAS_GPS_PREFIX + lr.Device_ID.ToString())) {
                    return;
                }
                EF.LocationReport lastCachedGps = _localCache.Get<EF.LocationReport>(HAS_GPS_PREFIX + lr.Device_ID.ToString());

                // All four times must be present; otherwise nothing is changed.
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
                        lr.DateTime_Actual = lr.DateTime_Actual.Value.AddSeconds(diff.TotalSeconds);
                        lr.Generated_Utc = lr.Generated_Utc.Value.AddSeconds(diff.TotalSeconds);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the harsh type from HarshReportType: 0 braking, 1 acceleration, 2 cornering. 3 and
        /// 4 are braking or acceleration plus a cornering copy. Any other value keeps the type
        /// commonMappings chose, and all returned reports are saved by the caller.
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

                // The copy is a separate report saved after the original, so one packet yields two
                // rows of different types.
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
        /// Adds the ignition period and engine-hour values to an extended report created only when
        /// at least one of them is present. It then sets the ignition type from the protocol name,
        /// or from IgnitionType for other names.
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
                // The value is the number of hours given by Helper.HHHHMMSSToHours, stored as text
                // under TotalEngineHour.
                er.AddData("TotalEngineHour", secondsFromHHHHMMSS.ToString());  // engine hours
            }

            // When none of the three values is present the report keeps no extended report from
            // here.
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
                    // An IgnitionType other than 0 or 1 leaves the type from commonMappings.
                    if (processed.Get<int>("IgnitionType") == 0) {
                        lr.Type = (int)ELocationRecordType.IgnitionOff;
                    } else if (processed.Get<int>("IgnitionType") == 1) {
                        lr.Type = (int)ELocationRecordType.IgnitionOn;
                    }
                }
            }
        }

        /// <summary>
        /// Copies each OBD value that the report carries into a diagnostics record and saves it,
        /// even when none of the values is present. VehicleSpeed fills both speed and
        /// obd_vehicle_speed.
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

        /// <summary>
        /// Position report with only the shared fields, type as commonMappings chose.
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
        /// Used for GTFRI, GTRTL, GTGEO and GTDOG. A non-empty temperature goes into the main
        /// report's details, e.g. "Temperature: 21.5 °C", and cell, battery and related values go
        /// into the extended report.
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
        /// Builds one position report, lets gthbmMappings set the harsh type and add any copy, and
        /// saves every report in the list.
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
        /// The Tilt type replaces the one commonMappings chose. A report whose main report has no
        /// location is flagged as an old position.
        /// </summary>
        private EF.LocationReport saveTiltReport(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.MainReport mr = new EF.MainReport();
            lr.MainReportCore = mr;

            commonMappings(device, processed, lr);

            lr.Type = (int)ELocationRecordType.Tilt;

            if (!Helper.MainReportHasLocation(lr.MainReportCore)) {
                lr.IsOldPositionFlag = true;
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));

            return lr;
        }

        /// <summary>
        /// The header and type are set after commonMappings so they replace its moving or stopped
        /// type.
        /// </summary>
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

        /// <summary>
        /// Same pattern as the connected report, with the disconnected header and type.
        /// </summary>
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

        /// <summary>
        /// Stored under the MainPoweredMounted code with its own header.
        /// </summary>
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

        /// <summary>
        /// Stored under the MainPowerDisconnected code, which has the number of
        /// EReportType.PowerCut.
        /// </summary>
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

        /// <summary>
        /// The ignition type from gtignitionMappings replaces the one from commonMappings, and any
        /// extended report it built is saved with the report.
        /// </summary>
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
        /// NonMovementType 1 makes a motion alarm; any other value makes a stop report. Without the
        /// value the type from commonMappings is kept.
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
        /// Accessory report. An extended report is attached even when none of the properties are
        /// present, and each value is stored under the same key it had in the parsed report.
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
        /// EventState1Desc "normal_state" or "above_threshold" gives a vibration report. Any other
        /// description, or none, gives a no-vibration report. Light level and both event states go
        /// into the extended report when present.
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
        /// Low power report: fixed type and header, with an empty extended report attached.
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
        /// Collects the accuracy, cell, signal, battery, mode, movement, temperature and
        /// non-movement values present into a new extended report. It is attached only when it
        /// holds data, replacing any extended report the caller had set. The battery percentage is
        /// stored under the key "Battery".
        /// </summary>
        private void generateExtendedReport(
            EF.LocationReport lr
            , QueclinkProcessedData processed
            ) {
            EF.ExtendedReport er = new EF.ExtendedReport();

            if (processed.HasValue("GNSSAccuracy")) {
                er.AddData("GNSSAccuracy", processed.Get<int>("GNSSAccuracy").ToString());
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
                er.AddData("NonMovementType", processed.Get<int>("NonMovementType").ToString());
            }

            if (er.HasData()) {
                lr.ExtendedReportCore = er;
            }
        }

        /// <summary>
        /// Info report for GTINF stamped with the send time. It is saved even when no detail is
        /// present, keeping the "Device Info" header and no details.
        /// </summary>
        private EF.LocationReport saveGTINF(EF.Device device, QueclinkProcessedData processed) {
            EF.LocationReport lr = new EF.LocationReport();
            EF.InfoReport ir = new EF.InfoReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)ELocationRecordType.GPSReceive;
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
                    QueclinkProcessorWorker.UTC_TIME_ZONE);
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
                // TryParse here uses the current culture, and an unparsable voltage adds only the
                // raw text without a percentage.
                if (double.TryParse(batteryString, out voltage)) {
                    int batteryPercent = (int)Math.Round((voltage / QueclinkProcessorWorker.MAX_BATTERY_VOLTAGE) * 100d);
                    detailsFields.Add("Battery: " + batteryPercent + "%");
                }
            }
            if (processed.HasValue("Charging")) {
                detailsFields.Add("Charging: " + processed.Get<String>("Charging"));
            }
            if (detailsFields.Count > 0) {
                // Needs a Header String otherwise it will default to '(No Description)'
                lr.HeaderString = "Status";
                // Example: "Status: CSQ RSSI: 20, Battery Voltage: 3.9, Battery: 93%".
                ir.Info_Details = "Status: " + String.Join(", ", detailsFields);
            }

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Power-on report: an info report with no details, stamped with the send time.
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
                    QueclinkProcessorWorker.UTC_TIME_ZONE);
            }

            cacheResolveOldPsitionTimestamp(lr);

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Power-off report, built the same way as the power-on report with its own header.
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
                    QueclinkProcessorWorker.UTC_TIME_ZONE);
            }

            cacheResolveOldPsitionTimestamp(lr);

            _locationReportRepository.save(lr);
            _logger.Info(String.Format("Location Report Processed: {0}", lr.ID));
            return lr;
        }

        /// <summary>
        /// Opens its own CoreContext, loads the device row by ID and stores the reported software
        /// version as its firmware.
        /// </summary>
        private void updateGTVER(EF.Device device, QueclinkProcessedData processed) {
            using (CoreContext context = new CoreContext()) {

                var p = (from x in context.Devices where x.ID == device.ID select x).FirstOrDefault();
                p.Firmware = processed.Get<String>("SoftwareVersion");

                context.SaveChanges();
            }
        }

        /// <summary>
        /// True when either the device time or the send time is more than MAX_FUTURE_DAYS ahead of
        /// now. Example: 8 days ahead gives TotalDays 8, which is above 7. A report exactly 7 days
        /// ahead, or any past time, is accepted.
        /// </summary>
        private Boolean isFutureReport(QueclinkProcessedData processed) {
            Boolean result = false;
            // Timestamp cannot be too far in the future.
            if (processed.HasProperty("UtcDateTimeObject")) {
                DateTime utcReportTime = processed.Get<DateTime>("UtcDateTimeObject");
                TimeSpan utcDiff = utcReportTime.Subtract(DateTime.UtcNow);
                if (utcDiff.TotalDays > QueclinkProcessorWorker.MAX_FUTURE_DAYS) {
                    result = true;
                }
            }
            // UTC Send Time Test
            if (processed.HasProperty("UtcSendTimeObject")) {
                DateTime utcSendTime = processed.Get<DateTime>("UtcSendTimeObject");
                TimeSpan utcSendDiff = utcSendTime.Subtract(DateTime.UtcNow);
                if (utcSendDiff.TotalDays > QueclinkProcessorWorker.MAX_FUTURE_DAYS) {
                    result = true;
                }
            }
            return result;
        }
    }
}
