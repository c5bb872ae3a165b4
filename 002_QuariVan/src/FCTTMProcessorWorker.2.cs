/*
 * Turns one FCTTM packet taken from an ingress queue into stored and published location reports.
 * ProcessAsync runs process synchronously: it resolves the device, parses the raw bytes with
 * FCTTMProcessor, then hands each parsed message to saveMessage, which dispatches on its Type byte
 * to one or two report builders. Each builder fills a LocationReport, runs it through
 * doAdvanceTimestampAdjustment and isValidReportDate (directly or through mapLocationReport) and
 * saves it, marking zero positions or bad dates with DeleteFlag rather than dropping the report.
 * saveMessages then appends any report returned by the trip check service, and publishReports
 * sends every report not flagged deleted to the MQ. Power-cut detection keeps the last IoPin9
 * state per device in the local cache between packets.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// Worker-pool counterpart of FCTTMProcessor for the gateway/processor split.
    /// There is no socket on this side, so StartFwOta must guard against a
    /// missing client connection.
    /// </summary>
    internal class FCTTMProcessorWorker {
        /// <summary>
        /// Every report a builder creates is saved here before the builder returns, including
        /// reports flagged with DeleteFlag.
        /// </summary>
        private readonly ILocationReportRepository _locationReportRepository;
        /// <summary>
        /// Holds the last IoPin9 state per device under CACHE_KEY_POWER_DISCONNECTED_EVENT;
        /// checkPowerCutChanged compares each new message against it to detect a transition across
        /// packets.
        /// </summary>
        private readonly ICache _localCache;
        private readonly IDeviceRepository _deviceRepository;
        /// <summary>
        /// Receives the device ID for each parsed packet, decides between Stop and StateReport
        /// through HasStartLocation, and may return an extra trip report from check.
        /// </summary>
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IControlCenterRepository _controlCenterRepository;
        /// <summary>
        /// Only reached from startFwOta, and only when the received data carries a client
        /// connection.
        /// </summary>
        private readonly IPelvotraFwOtaManager _pelvotraFwOtaManager;
        /// <summary>
        /// publishReports sends each report not flagged deleted through PublishMessage.
        /// </summary>
        private readonly IMQ _mq;
        private readonly ILogger _logger;
        /// <summary>
        /// Fallback zone passed to Helper.ConvertUtcToLocal alongside device.TimeZone; read once
        /// from the DefaultDeviceTimezone setting, with "Etc/UTC" when the setting is absent.
        /// </summary>
        private readonly string _defaultDeviceTimezone;

        /// <summary>
        /// Compared with MainReport.Speed, which holds the combined raw speed times 1000, so a
        /// combined raw value of 5 or more counts as moving; for example Speed 2 and SpeedLsb 1
        /// give 5, stored as 5000, which meets the threshold.
        /// </summary>
        internal const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;
        /// <summary>
        /// isValidReportDate rejects a Generated_Utc later than the current UTC time plus this many
        /// days.
        /// </summary>
        private const int MAX_DAYS_REPORT_DATE_FUTURE_OFFSET = 14;
        /// <summary>
        /// doAdvanceTimestampAdjustment only pulls a timestamp back when it lies more than this
        /// many minutes after DateTime_Received.
        /// </summary>
        private const int ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE = 1;
        /// <summary>
        /// Upper bound of the adjustment window; offsets of this size or more are left unchanged
        /// and then fall to isValidReportDate, whose limit is the same span expressed in days.
        /// </summary>
        private const int ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE = 20160;
        /// <summary>
        /// Format string for the per-device cache key; {0} is the device ID, so device 42 uses
        /// "tf.power.status.42".
        /// </summary>
        private static string CACHE_KEY_POWER_DISCONNECTED_EVENT = "tf.power.status.{0}";
        /// <summary>
        /// Name of the parsed message property whose boolean value checkPowerCutChanged tracks;
        /// messages without it never produce a power-cut report.
        /// </summary>
        private static string PIN_POWER_DISCONNECTED_EVENT = "IoPin9";

        // -------- DeviceType abstraction --------
        protected virtual EDeviceType DeviceType {
            // Device type handed to getOrAddDeviceIfAutoAdd in process; a derived class can
            // override it to look up or register devices under another type.
            get { return EDeviceType.FCTTM; }
        }

        /// <summary>
        /// Calls the OTA manager only when received and its Client are both present; otherwise it
        /// logs and returns. device is read with ?. only in the log line, while the start call
        /// itself needs a non-null device.
        /// </summary>
        protected virtual void startFwOta(FCTTMReceivedData received, EF.Device device, EDeviceType deviceType) {
            if (received == null || received.Client == null) {
                // Normal on the worker side: the packet arrived over MQ.
                _logger.Error(string.Format(
                    "FW OTA requested by {0} but this pipeline has no connection - " +
                    "the packet arrived over the ingress queue. OTA not started.",
                    device?.IMEI));
                // Returning here leaves the OTA report already saved by saveExtendedMessage in
                // place; only the OTA start is skipped.
                return;
            }
            // deviceType is chosen by saveExtendedMessage: FCP when the device row says FCP,
            // otherwise FCTTM.
            _pelvotraFwOtaManager.StartFwOta(received.Client, device.IMEI, deviceType);
        }

        #region Constructor
        /// <summary>
        /// Only the DefaultDeviceTimezone setting is read from config; every other dependency is
        /// stored as given, with no null checks.
        /// </summary>
        public FCTTMProcessorWorker(IConfiguration config,
                              ILocationReportRepository locationReportRepository,
                              ICache localCache,
                              IDeviceRepository deviceRepository,
                              ITripReportCheckService tripReportCheckService,
                              IControlCenterRepository controlCenterRepository,
                              IPelvotraFwOtaManager pelvotraFwOtaManager,
                              IMQ mq,
                              ILogger logger) {
            _locationReportRepository = locationReportRepository;
            _localCache = localCache;
            _deviceRepository = deviceRepository;
            _tripReportCheckService = tripReportCheckService;
            _controlCenterRepository = controlCenterRepository;
            _pelvotraFwOtaManager = pelvotraFwOtaManager;
            _mq = mq;
            _logger = logger;
            _defaultDeviceTimezone = config["DefaultDeviceTimezone"] ?? "Etc/UTC";
        }
        #endregion

        #region api
        /// <summary>
        /// Entry point for one message taken from the ingress queue.
        /// </summary>
        public Task ProcessAsync(FCTTMIngressMessage item) {
            // process runs synchronously on the caller's thread, so the returned task is always
            // already completed and any exception leaves ProcessAsync directly instead of through
            // a faulted task.
            process(item);
            return Task.CompletedTask;
        }
        #endregion

        #region process
        private void process(FCTTMIngressMessage item) {
            // The first constructor argument is null here; startFwOta checks received.Client
            // before it uses any connection.
            FCTTMReceivedData received = new FCTTMReceivedData(null, item.Data);

            // Unknown device and auto-add off -> drop silently.
            Device device = _deviceRepository.getOrAddDeviceIfAutoAdd(received.SenderID, DeviceType);
            // The device is resolved from received.SenderID before the payload is parsed, so
            // packets from unknown devices with auto-add off are never parsed, saved or logged.
            if (device == null) return;

            // A new FCTTMProcessor is created for each packet; a null result means the bytes could
            // not be parsed and nothing is saved or published.
            ProcessedData processedData = new FCTTMProcessor(_logger).Process(received);
            if (processedData == null) {
                _logger.Warn(string.Format("FCTTM worker: failed to parse message from {0}", item.RemoteEndPoint));
                return;
            }

            // A packet can carry several decoded messages; saveMessages routes each one separately
            // through saveMessage.
            FCTProcessedData[] messages = processedData.Get<FCTProcessedData[]>("Messages");

            // Runs before any report is saved, so a device gets its protocol set on its first
            // accepted packet.
            checkDeviceProtocolProperty(device);

            // The device is registered with the trip check service for every parsed packet, even
            // when all its reports later turn out to be deleted.
            _tripReportCheckService.AddDeviceId(device.ID);

            // REPORT SAVING
            List<LocationReport> reports = saveMessages(device, messages, received);

            // Publishing starts only after every message of the packet has been saved, so the MQ
            // sees reports already in the repository; the raw DataString is then written to the
            // device log.
            publishReports(device, reports, item.DataString);

            // Receives the same list that was published, still including deleted reports and any
            // trip reports.
            onReportsProcessed(device, reports, received);
        }

        /// <summary>
        /// Hook called after the reports were saved and published. Empty by default.
        /// </summary>
        protected virtual void onReportsProcessed(Device device, List<LocationReport> reports, FCTTMReceivedData received) {
        }
        #endregion

        #region services
        /// <summary>
        /// Collects reports message by message in order; after a message's own reports, any trip
        /// report returned for them is appended right after. Reports without MainReportCore or
        /// Generated_Utc stay in the list but skip the trip check. An empty messages array yields
        /// an empty list.
        /// </summary>
        public List<LocationReport> saveMessages(Device device, FCTProcessedData[] messages, FCTTMReceivedData received) {
            List<LocationReport> reports = new List<LocationReport>();

            foreach (FCTProcessedData message in messages) {
                List<LocationReport> r = saveMessage(device, message, received);
                // r never contains nulls, because saveMessage strips them before returning.
                if (r.Count != 0) {
                    reports.AddRange(r);
                    foreach (var m in r) {
                        if (m != null && m.MainReportCore != null && m.Generated_Utc.HasValue) {
                            // Deleted reports stay in the returned list for onReportsProcessed but
                            // are not fed to the trip check; publishReports skips them as well.
                            if (m.DeleteFlag.HasValue && m.DeleteFlag.Value) continue;

                            // __________________________________
                            // TRIP REPORT CHECK
                            LocationReport ntpC = _tripReportCheckService.check(device, m, (DateTime)m.Generated_Utc);
                            if (ntpC != null) {
                                reports.Add(ntpC);
                            }
                            // __________________________________
                        }
                    }
                }
            }

            return reports;
        }

        /// <summary>
        /// Publishes in list order, so a trip report follows the reports that produced it.
        /// </summary>
        public void publishReports(Device device, List<LocationReport> reports, string dataString) {
            foreach (LocationReport lr in reports) {
                // Reports flagged deleted for a zero position or a bad date were saved but are
                // never published.
                if (lr.DeleteFlag.HasValue && lr.DeleteFlag.Value) continue;

                // __________________________________
                // PUBLISH TO CLIENTS & QUEUE
                _mq.PublishMessage(device, lr);
                // __________________________________
            }

            // The raw packet text goes to the per-device logger once per packet, after publishing,
            // even when no report was published.
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(dataString);
        }

        /// <summary>
        /// Type values not listed below fall through the switch and give an empty list. Types 0x04,
        /// 0x0a and 0x0b build two reports from the same message, and 0x02, 0x06, 0x0a and 0x0b all
        /// start with a location report.
        /// </summary>
        public List<LocationReport> saveMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            // Type is the message kind decided by the parser and selects the builders below.
            byte type = message.Get<byte>("Type");
            List<LocationReport> reports = new List<LocationReport>();
            LocationReport lr = null;
            switch (type) {
                // 0x02 and 0x06 produce only a location report.
                case (byte)0x02:
                    lr = saveLocationMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x04:
                    lr = saveIoMessage(device, message, received);
                    reports.Add(lr);

                    // The power-cut check runs for every IO message, even when saveIoMessage
                    // returned null because the changed pin state was missing.
                    lr = savePowerCut(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x03:
                    lr = saveStatusMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x05:
                    lr = saveGsensorMessage(device, message, received);
                    reports.Add(lr);
                    break;
                // Besides its report, an extended message with IsFwOta also tries to start a
                // firmware OTA.
                case (byte)0x07:
                    lr = saveExtendedMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x06:
                    lr = saveLocationMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x01: //CONSOLE
                    lr = saveConsoleMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x0a:
                    lr = saveLocationMessage(device, message, received);
                    reports.Add(lr);

                    // The analog report copies the whole message content into its extended data,
                    // alongside the location report built from the same message just above.
                    lr = saveAnalogInputMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x0b:
                    lr = saveLocationMessage(device, message, received);
                    reports.Add(lr);

                    // Same pairing as 0x0a, with the accessory report taking the copied message
                    // content.
                    lr = saveAccessoryMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x08:
                    lr = saveHarshDriveMessage(device, message, received);
                    reports.Add(lr);
                    break;
                case (byte)0x09:
                    lr = saveOwMessage(device, message, received);
                    reports.Add(lr);
                    break;
            }

            // Drops the nulls that saveIoMessage and savePowerCut return when they have nothing to
            // report, so callers only receive built reports.
            reports.RemoveAll(delegate (LocationReport v) { return v == null; });

            return reports;
        }
        #endregion

        #region saveLocationMessage
        /// <summary>
        /// LOCATION report (0x02 / 0x06 / 0x0A / 0x0B — see saveMessage switch).
        /// 
        /// Type assignment rule:
        ///   speed at or above the moving threshold -> moving report
        ///   slower, trip start location held by TripReportCheckService -> trip in progress
        ///   slower, no trip in progress -> idle state report
        /// </summary>
        private LocationReport saveLocationMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            // Must be set before mapLocationReport, because the timestamp adjustment inside it
            // compares Generated_Utc against this value.
            lr.DateTime_Received = DateTime.UtcNow;

            // Fills times, position, speed, direction and extended data and may set DeleteFlag;
            // Type is left for the rule below.
            mapLocationReport(lr, device, message, received);

            MainReport mr = lr.MainReportCore;
            // Example: Speed 40 and SpeedLsb 1 combine to 81, stored as 81000, which is a Move;
            // Speed 2 and SpeedLsb 0 give 4000, which becomes Stop or StateReport depending on the
            // trip service.
            if (mr != null && mr.Speed >= MINIMUM_SPEED_TO_CONSIDER_MOVING) {
                // Trip Start on speed change
                lr.Type = PelvotraReportType.Move;
            } else if (_tripReportCheckService.HasStartLocation(device.ID)) {
                // Speed too low / device stopped, but a trip is in progress
                lr.Type = PelvotraReportType.Stop;
            } else {
                // No trip open: plain state report
                lr.Type = PelvotraReportType.StateReport;
            }

            // Saved even when mapLocationReport flagged it deleted.
            _locationReportRepository.save(lr);
            return lr;
        }
        #endregion

        #region saveIoMessage
        /// <summary>
        /// Builds an input/output change report from the ChangedIo index and the matching IoPin
        /// state, returning null with nothing saved when that state is absent. After filling dates,
        /// position and extended data it lets interpretIoEvent relabel Input1 changes as ignition
        /// events.
        /// </summary>
        private LocationReport saveIoMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;

            // Provisional type, replaced once the pin state is known.
            lr.Type = 22;

            byte inputPinChange = message.Get<byte>("ChangedIo");
            bool? changedIoValue = getChangedIoValue(message);
            // Returning null here skips the save; saveMessage removes the null from its list.
            if (!changedIoValue.HasValue) return null;

            // 22 marks a pin switched on and 23 a pin switched off.
            lr.Type = changedIoValue.Value ? 22 : 23;
            string headerString = "{0} ({1})";
            // Indices up to 4 are inputs and higher ones are outputs numbered from 1: ChangedIo 6
            // with IoPin6 true gives "Output On (Output2)", ChangedIo 1 with IoPin1 false gives
            // "Input Off (Input1)".
            string ioState = inputPinChange <= 4 ? (changedIoValue.Value ? "Input On" : "Input Off") : (changedIoValue.Value ? "Output On" : "Output Off");
            byte ioNumber = inputPinChange <= 4 ? inputPinChange : (byte)(inputPinChange - 4);
            string ioType = inputPinChange <= 4 ? string.Format("Input{0}", ioNumber) : string.Format("Output{0}", ioNumber);
            string infoDetails = string.Format(headerString, ioState, ioType);
            lr.HeaderString = infoDetails;

            // SOS replaces the IO labelling, but interpretIoEvent runs later and can still replace
            // it with an ignition type when the change is on Input1.
            if (message.Get<bool>("IsSosPressed")) {
                lr.Type = PelvotraReportType.SOSActive;
                lr.HeaderString = "SOS pressed";
            }

            lr.DateTime_Received = DateTime.UtcNow;

            uint TimeYear = message.Get<uint>("Year");
            int TimeSeconds = message.Get<int>("Seconds");
            // Year and Seconds are combined by Helper.YearSecondsToDateTimeUtc into the generation
            // time, which is then converted to device local time.
            DateTime generatedDate = Helper.YearSecondsToDateTimeUtc((int)TimeYear, TimeSeconds);

            lr.Generated_Utc = generatedDate;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value,device.TimeZone, _defaultDeviceTimezone);
            // IsOldPositionFlag is the inverse of IsFixValid.
            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            MainReport mr = new MainReport();
            mr.Latitude = message.Get<double>("Latitude").ToString();
            mr.Longitude = message.Get<double>("Longitude").ToString();

            lr.MainReportCore = mr;

            byte lsb = message.Get<byte>("SpeedLsb");
            byte sp = message.Get<byte>("Speed");
            // Speed is shifted left one bit and SpeedLsb is OR-ed into the low bit; Speed 40 with
            // SpeedLsb 1 gives 81, stored below as 81000.
            sp = (byte)(sp << 1);
            sp |= lsb;

            mr.Speed = ((double)sp) * 1000; //EXTERNAL --> EMPLOYEE not needed *3.6 for m/s to km/h conversion

            ExtendedReport exr = new ExtendedReport();
            exr.AddData("Year", message.Get<uint>("Year").ToString());
            exr.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            exr.AddData("SpeedLsb", message.Get<byte>("SpeedLsb").ToString());
            exr.AddData("HeadingLsb", message.Get<byte>("HeadingLsb").ToString());
            exr.AddData("TimestampFlag", message.Get<byte>("TimestampFlag").ToString());
            exr.AddData("IoState1", message.Get<byte>("IoState1").ToString());
            exr.AddData("IoState2", message.Get<byte>("IoState2").ToString());
            // IoPin and IoPinState are stored lowercase, such as "input1" and "false", which is
            // the form isIgnitionInput reads back.
            exr.AddData("IoPin", ioType.ToLower());
            exr.AddData("IoPinState", changedIoValue.Value.ToString().ToLower());
            exr.AddData("ExtraIoState", message.Get<byte>("ExtraIoState").ToString());
            lr.ExtendedReportCore = exr;

            double latitude = message.Get<double>("Latitude");
            double longitude = message.Get<double>("Longitude");

            // A position of exactly 0,0 marks the report deleted; it is still saved but neither
            // trip-checked nor published.
            if (latitude == 0 && longitude == 0) {
                lr.DeleteFlag = true;
            }

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            // The date check runs after the adjustment, so only dates the adjustment left far in
            // the future are rejected here.
            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            // Interpret IO Event (Ignition On / Off)
            interpretIoEvent(lr);

            // interpretIoEvent has already run, so the stored type reflects any ignition
            // labelling.
            _locationReportRepository.save(lr);

            return lr;
        }

        /// <summary>
        /// Override point for IO interpretation; the default applies only the Input1 ignition rule.
        /// </summary>
        protected virtual void interpretIoEvent(LocationReport lr) {
            // Interpret IO Event (Ignition On / Off)
            isIgnitionInput(lr);
        }
        #endregion

        #region savePowerCut
        /// <summary>
        /// Builds a PowerCut_Alert only when checkPowerCutChanged reports the IoPin9 state changing
        /// to false; a change to true, an unchanged state, the first state seen for the device or a
        /// message without IoPin9 all yield null with nothing saved. Dates, position and speed are
        /// filled the same way as in saveIoMessage.
        /// </summary>
        private LocationReport savePowerCut(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            bool? powerCutChanged = checkPowerCutChanged(device, message, received);
            var hasValue = powerCutChanged.HasValue;
            // Example: cached true and message false returns false, so powerCutValue is true and
            // the alert is built; cached false and message true returns true, so nothing is built.
            var powerCutValue = hasValue && !powerCutChanged.Value;
            if (!hasValue || !powerCutValue) return null;

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.Type = PelvotraReportType.PowerCut_Alert;
            lr.HeaderString = "PowerCut detected";

            lr.DateTime_Received = DateTime.UtcNow;

            uint TimeYear = message.Get<uint>("Year");
            int TimeSeconds = message.Get<int>("Seconds");
            DateTime generatedDate = Helper.YearSecondsToDateTimeUtc((int)TimeYear, TimeSeconds);

            lr.Generated_Utc = generatedDate; 
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            MainReport mr = new MainReport();
            mr.Latitude = message.Get<double>("Latitude").ToString();
            mr.Longitude = message.Get<double>("Longitude").ToString();

            lr.MainReportCore = mr;

            byte lsb = message.Get<byte>("SpeedLsb");
            byte sp = message.Get<byte>("Speed");
            sp = (byte)(sp << 1);
            sp |= lsb;

            mr.Speed = ((double)sp) * 1000; //EXTERNAL --> EMPLOYEE not needed *3.6 for m/s to km/h conversion

            ExtendedReport exr = new ExtendedReport();
            exr.AddData("Year", message.Get<uint>("Year").ToString());
            exr.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            exr.AddData("SpeedLsb", message.Get<byte>("SpeedLsb").ToString());
            exr.AddData("HeadingLsb", message.Get<byte>("HeadingLsb").ToString());
            exr.AddData("TimestampFlag", message.Get<byte>("TimestampFlag").ToString());
            exr.AddData("IoState1", message.Get<byte>("IoState1").ToString());
            exr.AddData("IoState2", message.Get<byte>("IoState2").ToString());
            exr.AddData("ExtraIoState", message.Get<byte>("ExtraIoState").ToString());

            lr.ExtendedReportCore = exr;

            double latitude = message.Get<double>("Latitude");
            double longitude = message.Get<double>("Longitude");

            if (latitude == 0 && longitude == 0) {
                lr.DeleteFlag = true;
            }

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            // Saved before returning even when flagged deleted, like the other builders.
            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveStatusMessage
        /// <summary>
        /// Builds a Backup_Report labelled "Status" whose info text lists GPS, GSM and battery
        /// percentages and the position rounded to five decimals, for example "GPS: 80%, GSM: 60%,
        /// Battery: 90%, 52.12346, 4.89512". No MainReport is attached, so saveMessages never
        /// passes it to the trip check.
        /// </summary>
        private LocationReport saveStatusMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;

            lr.Type = PelvotraReportType.Backup_Report;
            
            // Set before doAdvanceTimestampAdjustment, which compares Generated_Utc against it.
            lr.DateTime_Received = DateTime.UtcNow;

            uint TimeYear = message.Get<uint>("Year");
            int TimeSeconds = message.Get<int>("Seconds");
            DateTime generatedDate = Helper.YearSecondsToDateTimeUtc((int)TimeYear, TimeSeconds);

            lr.Generated_Utc = generatedDate;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            lr.HeaderString = "Status";
            List<string> infoValues = new List<string>();

            byte gps = message.Get<byte>("Gps");
            string gpsStr = string.Format("GPS: {0}%", gps);
            infoValues.Add(gpsStr);

            byte gsm = message.Get<byte>("Gsm");
            string gsmStr = string.Format("GSM: {0}%", gsm);
            infoValues.Add(gsmStr);

            byte bat = message.Get<byte>("Battery");
            string batStr = string.Format("Battery: {0}%", bat);
            infoValues.Add(batStr);

            double lat = message.Get<double>("Latitude");
            // Rounding to five decimals applies only to the info text; the extended data below
            // stores the unrounded values.
            string latStr = string.Format("{0}", Math.Round(lat, 5));
            infoValues.Add(latStr);

            double lon = message.Get<double>("Longitude");
            string lonStr = string.Format("{0}", Math.Round(lon, 5));
            infoValues.Add(lonStr);

            InfoReport ir = new InfoReport();
            ir.Info_Details = string.Join(", ", infoValues);
            lr.InfoReportCore = ir;

            ExtendedReport exr = new ExtendedReport();
            exr.AddData("Year", message.Get<uint>("Year").ToString());
            exr.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            exr.AddData("GsmMsb", message.Get<byte>("GsmMsb").ToString());
            exr.AddData("GsmLsb", message.Get<byte>("GsmLsb").ToString());
            exr.AddData("GpsFixStateFlag", message.Get<byte>("GpsFixStateFlag").ToString());
            exr.AddData("GpsMsb", message.Get<byte>("GpsMsb").ToString());
            exr.AddData("GpsLsb", message.Get<byte>("GpsLsb").ToString());
            exr.AddData("Battery", message.Get<byte>("Battery").ToString());
            exr.AddData("GPS", gps.ToString());
            exr.AddData("GSM", gsm.ToString());
            exr.AddData("Latitude", message.Get<double>("Latitude").ToString());
            exr.AddData("Longitude", message.Get<double>("Longitude").ToString());
            lr.ExtendedReportCore = exr;

            // A zero position still flags the report deleted, even though this report carries no
            // MainReport position.
            if (lat == 0 && lon == 0) {
                lr.DeleteFlag = true;
            }

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            _locationReportRepository.save(lr);
            
            return lr;
        }
        #endregion

        #region saveAnalogInputMessage
        /// <summary>
        /// Used for 0x0a after the location report: copies every key of the message content into
        /// the extended data as strings, with null values becoming empty strings, and leaves
        /// Info_Details null. Only the date check can flag it deleted; there is no position check.
        /// </summary>
        private LocationReport saveAnalogInputMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;

            lr.Type = PelvotraReportType.Backup_Report;

            lr.DateTime_Received = DateTime.UtcNow;

            lr.HeaderString = "Analog Input";

            uint TimeYear = message.Get<uint>("Year");
            int TimeSeconds = message.Get<int>("Seconds");
            DateTime generatedDate = Helper.YearSecondsToDateTimeUtc((int)TimeYear, TimeSeconds);

            lr.Generated_Utc = generatedDate;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            InfoReport ir = new InfoReport();
            ir.Info_Details = null;
            lr.InfoReportCore = ir;

            ExtendedReport exr = new ExtendedReport();
            IDictionary<string, object> OutputDataObject = message.ContentObject;
            foreach (var kv in OutputDataObject) {
                exr.AddData(kv.Key, kv.Value != null ? kv.Value.ToString() : "");
            }

            lr.ExtendedReportCore = exr;

            // Checks if the report date is a valid one, otherwise it saves as deleted
            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            // Saves the report
            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveAccessoryMessage
        /// <summary>
        /// Same shape as saveAnalogInputMessage, used for 0x0b messages and differing only in its
        /// "Accessory" header.
        /// </summary>
        private LocationReport saveAccessoryMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;

            lr.Type = PelvotraReportType.Backup_Report;

            lr.DateTime_Received = DateTime.UtcNow;

            lr.HeaderString = "Accessory";

            uint TimeYear = message.Get<uint>("Year");
            int TimeSeconds = message.Get<int>("Seconds");
            DateTime generatedDate = Helper.YearSecondsToDateTimeUtc((int)TimeYear, TimeSeconds);

            lr.Generated_Utc = generatedDate;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            InfoReport ir = new InfoReport();
            ir.Info_Details = null;
            lr.InfoReportCore = ir;

            ExtendedReport exr = new ExtendedReport();
            IDictionary<string, object> OutputDataObject = message.ContentObject;
            foreach (var kv in OutputDataObject) {
                exr.AddData(kv.Key, kv.Value != null ? kv.Value.ToString() : "");
            }

            lr.ExtendedReportCore = exr;

            // Checks if the report date is a valid one, otherwise it saves as deleted
            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            // Saves the report
            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveOwMessage
        /// <summary>
        /// Starts from mapLocationReport, which already supplies ExtendedReportCore, then labels
        /// the report by Event: 2 and 3 become Temperature_Alert and every other value a
        /// Backup_Report. The OW fields are appended to that extended data, with OwEntries
        /// serialized to a JSON string by Json.NET.
        /// </summary>
        private LocationReport saveOwMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            mapLocationReport(lr, device, message, received);

            byte ev = message.Get<byte>("Event");
            switch (ev) {
                case 0: lr.HeaderString = "OW Interval"; lr.Type = PelvotraReportType.Backup_Report; break;
                case 1: lr.HeaderString = "DriverID Changed"; lr.Type = PelvotraReportType.Backup_Report; break;
                case 2: lr.HeaderString = "Temperature High Alarm"; lr.Type = PelvotraReportType.Temperature_Alert; break;
                case 3: lr.HeaderString = "Temperature Low Alarm"; lr.Type = PelvotraReportType.Temperature_Alert; break;
                default: lr.HeaderString = "OW"; lr.Type = PelvotraReportType.Backup_Report; break;
            }

            // This extended data already holds the time, speed and heading entries added by
            // mapLocationReport; the OW fields are added next to them.
            ExtendedReport exr = lr.ExtendedReportCore;
            exr.AddData("Event", ev.ToString());
            exr.AddData("DriverIdPresent", message.Get<bool>("DriverIdPresent").ToString());
            exr.AddData("OwDataDefinition", message.Get<byte>("OwDataDefinition").ToString());
            exr.AddData("OwValueIs4Bytes", message.Get<bool>("OwValueIs4Bytes").ToString());
            exr.AddData("OwData", message.Get<string>("OwData"));
            exr.AddData("OwEntryCount", message.Get<int>("OwEntryCount").ToString());
            exr.AddData("OwEntries", JsonConvert.SerializeObject(message.Get<object[]>("OwEntries")));

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            // mapLocationReport already ran this adjustment and check; repeating them gives the
            // same result, since an adjusted Generated_Utc equals DateTime_Received and an
            // unadjusted one is unchanged.
            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveHarshDriveMessage
        /// <summary>
        /// Labels a mapped location report by Event: 0 speeding, 1 harsh acceleration, 2 harsh
        /// deceleration and 4 harsh cornering each get their alert type, while 3 and unknown values
        /// become Backup_Reports.
        /// </summary>
        private LocationReport saveHarshDriveMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            mapLocationReport(lr, device, message, received);

            byte ev = message.Get<byte>("Event");
            switch (ev) {
                case 0: lr.HeaderString = "Speeding"; lr.Type = PelvotraReportType.Speed_Alert; break;
                case 1: lr.HeaderString = "Harsh Acceleration"; lr.Type = PelvotraReportType.Harsh_Acceleration_Alert; break;
                case 2: lr.HeaderString = "Harsh Deceleration"; lr.Type = PelvotraReportType.Harsh_Breaking_Alert; break;
                case 3: lr.HeaderString = "Motion Alarm"; lr.Type = PelvotraReportType.Backup_Report; break;
                case 4: lr.HeaderString = "Harsh Cornering"; lr.Type = PelvotraReportType.Harsh_Turn_Alert; break;
                default: lr.HeaderString = "Harsh Drive"; lr.Type = PelvotraReportType.Backup_Report; break;
            }

            // ExtendedReportCore is always set by mapLocationReport, so it is non-null here.
            lr.ExtendedReportCore.AddData("Event", ev.ToString());

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveGsensorMessage
        /// <summary>
        /// G-sensor event report. The event is then re-interpreted by
        /// isSensorEvent() according to the device's configured ignition source.
        /// </summary>
        private LocationReport saveGsensorMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            // DateTime_Received was set just above, as mapLocationReport requires.
            mapLocationReport(lr, device, message, received);

            byte ev = message.Get<byte>("Event");
            // For events 0 and 1 these labels are provisional: isSensorEvent always replaces them
            // with ignition or motion threshold labels. Events 2 and 3 keep the labels set here,
            // and any other value gets no header or type from this switch.
            switch (ev) {
                case 1:
                    lr.HeaderString = "Ignition On (ShockSensor)";
                    lr.Type = PelvotraReportType.Ignition_Input_1_On;
                    break;
                case 0:
                    lr.HeaderString = "Ignition Off (ShockSensor)";
                    lr.Type = PelvotraReportType.Ignition_Input_1_Off;
                    break;
                case 2:
                    lr.HeaderString = "Motion Alarm";
                    lr.Type = 3;
                    break;
                case 3:
                    lr.HeaderString = "Tilt Alarm";
                    lr.Type = PelvotraReportType.Tilt;
                    break;
            }

            // isSensorEvent reads the event back from this "Event" entry as text, so the entry
            // must be written before that call.
            lr.ExtendedReportCore.AddData("Event", message.Get<byte>("Event").ToString());

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            // Runs after the date check and before the save, so the stored type reflects the
            // configured ignition source.
            isSensorEvent(lr);

            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveExtendedMessage
        /// <summary>
        /// Extended messages with an IsFwOta property are stored as an OTA report and then trigger
        /// startFwOta; the others become a Backup_Report holding the raw ExtendedData. Both paths
        /// use the receive time as the generation time.
        /// </summary>
        private LocationReport saveExtendedMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            if (message.HasProperty<bool>("IsFwOta")) {
                LocationReport lrFwOta = saveExtendedMessageFwOta(device, message, received);
                // FCP devices keep their type for the OTA; any other device, including one without
                // a type, is treated as FCTTM.
                EDeviceType deviceType = device.DeviceType.HasValue && device.DeviceType.Value == (int)EDeviceType.FCP
                    ? EDeviceType.FCP : EDeviceType.FCTTM;
                // Called after the OTA report has been saved, so the report exists whether or not
                // the OTA can start.
                startFwOta(received, device, deviceType);
                return lrFwOta;
            }

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            // One UtcNow value feeds both times, so Generated_Utc equals DateTime_Received, the
            // future-date adjustment never applies and isValidReportDate passes.
            DateTime gen = DateTime.UtcNow;
            lr.DateTime_Received = gen;
            lr.Generated_Utc = gen;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.HeaderString = "Extended Message";
            lr.Type = PelvotraReportType.Backup_Report;

            InfoReport ir = new InfoReport();
            string extededData = message.Get<string>("ExtendedData");
            ir.Info_Details = string.Format("Data: {0}", extededData);
            lr.InfoReportCore = ir;

            ExtendedReport exr = new ExtendedReport();
            exr.AddData("Data", extededData);
            lr.ExtendedReportCore = exr;

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            _locationReportRepository.save(lr);

            return lr;
        }

        /// <summary>
        /// Records the hardware type and the major, middle and minor version bytes that come with
        /// the OTA request; the InfoReport is attached without Info_Details.
        /// </summary>
        private LocationReport saveExtendedMessageFwOta(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            DateTime gen = DateTime.UtcNow;
            lr.DateTime_Received = gen;
            lr.Generated_Utc = gen;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.HeaderString = "Extended Message Fw Ota";
            lr.Type = PelvotraReportType.Backup_Report;

            InfoReport ir = new InfoReport();
            string extededData = message.Get<string>("ExtendedData");
            lr.InfoReportCore = ir;

            ExtendedReport exr = new ExtendedReport();
            exr.AddData("Data", extededData);
            exr.AddData("ExtType", message.Get<byte>("ExtType").ToString());
            exr.AddData("MsgType", message.Get<byte>("MsgType").ToString());
            exr.AddData("HwType", message.Get<byte>("HwType").ToString());
            exr.AddData("HwTypeStr", message.Get<string>("HwTypeStr"));
            exr.AddData("MajorVersion", message.Get<byte>("MajorVersion").ToString());
            exr.AddData("MiddleVersion", message.Get<byte>("MiddleVersion").ToString());
            exr.AddData("MinorVersion", message.Get<byte>("MinorVersion").ToString());
            lr.ExtendedReportCore = exr;

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveLogMessage
        /// <summary>
        /// Applies the same Move, Stop or StateReport rule as saveLocationMessage to a mapped
        /// report, then writes LogData into the main report's Info_Details and into the extended
        /// data.
        /// </summary>
        private LocationReport saveLogMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            mapLocationReport(lr, device, message, received);

            MainReport mr = lr.MainReportCore;
            if (mr != null && mr.Speed >= MINIMUM_SPEED_TO_CONSIDER_MOVING) {
                // Trip Start on speed change
                lr.Type = PelvotraReportType.Move;
            } else if (_tripReportCheckService.HasStartLocation(device.ID)) {
                // Trip end when GroupSpeedUp occurs
                lr.Type = PelvotraReportType.Stop;
            } else {
                // Group Speed Up, no start location marked
                lr.Type = PelvotraReportType.StateReport;
            }

            string logData = message.Get<string>("LogData");
            // mr comes from mapLocationReport, which always creates a MainReport, so it is
            // non-null here.
            mr.Info_Details = string.Format("Data: {0}", logData);

            lr.ExtendedReportCore.AddData("LogData", logData);

            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region saveConsoleMessage
        /// <summary>
        /// Uses the receive time as the generation time, like saveExtendedMessage; StringData goes
        /// into the info text while ExtendedData goes into the extended data.
        /// </summary>
        private LocationReport saveConsoleMessage(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            DateTime gen = DateTime.UtcNow;
            lr.DateTime_Received = gen;
            lr.Generated_Utc = gen;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.HeaderString = "Console";
            lr.Type = PelvotraReportType.Backup_Report;

            InfoReport ir = new InfoReport();
            string extededData = message.Get<string>("ExtendedData");
            string stringData = message.Get<string>("StringData");
            ir.Info_Details = string.Format("Data: {0}", stringData);
            lr.InfoReportCore = ir;

            ExtendedReport exr = new ExtendedReport();
            exr.AddData("Data", extededData);
            lr.ExtendedReportCore = exr;

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            _locationReportRepository.save(lr);

            return lr;
        }
        #endregion

        #region private func
        /// <summary>
        /// Shared filler for reports that carry a position: it sets the generation and local times,
        /// IsOldPositionFlag, position, optional speed and direction, and extended data for the
        /// fields present, then applies the zero-position, timestamp-adjustment and date checks. It
        /// sets neither Type nor DateTime_Received and does not save, so callers must set
        /// DateTime_Received first and save afterwards; it returns the same lr.
        /// </summary>
        private LocationReport mapLocationReport(LocationReport lr, Device device, FCTProcessedData message, FCTTMReceivedData received) {
            uint TimeYear = message.Get<uint>("Year");
            int TimeSeconds = message.Get<int>("Seconds");
            DateTime generatedDate = Helper.YearSecondsToDateTimeUtc((int)TimeYear, TimeSeconds);

            lr.Generated_Utc = generatedDate;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            MainReport mr = new MainReport();
            mr.Latitude = message.Get<double>("Latitude").ToString();
            mr.Longitude = message.Get<double>("Longitude").ToString();

            // Speed is set only when both halves are present; otherwise MainReport keeps its own
            // default, and that is the value the moving check in callers then compares.
            if (message.HasProperty<uint>("SpeedLsb") && message.HasProperty<uint>("Speed")) {
                uint lsb = message.Get<uint>("SpeedLsb");
                uint sp = message.Get<uint>("Speed");
                sp = sp << 1;
                sp |= lsb;

                mr.Speed = ((double)sp) * 1000; //EXTERNAL --> EMPLOYEE not needed *3.6 for m/s to km/h conversion
            }

            // HeadingLsb must be present as well, but only Heading is passed to
            // Helper.degreeToDirection, whose string becomes Direction.
            if (message.HasProperty<uint>("HeadingLsb") && message.HasProperty<uint>("Heading")) {
                string degreesStr = Helper.degreeToDirection((int)message.Get<uint>("Heading"));

                mr.Direction = degreesStr;
            }

            lr.MainReportCore = mr;

            ExtendedReport exr = new ExtendedReport();
            // Each extended key is added only when the parser produced that property.
            if (message.HasProperty<int>("Year")) {
                exr.AddData("Year", message.Get<int>("Year").ToString());
            }
            if (message.HasProperty<uint>("Seconds")) {
                exr.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            }
            if (message.HasProperty<uint>("SpeedLsb")) {
                exr.AddData("SpeedLsb", message.Get<byte>("SpeedLsb").ToString());
            }
            if (message.HasProperty<uint>("TimestampFlag")) {
                exr.AddData("TimestampFlag", message.Get<uint>("TimestampFlag").ToString());
            }
            if (message.HasProperty<uint>("Speed")) {
                exr.AddData("Speed", message.Get<uint>("Speed").ToString());
            }
            if (message.HasProperty<uint>("Heading")) {
                exr.AddData("Heading", message.Get<uint>("Heading").ToString());
            }
            if (message.HasProperty<byte>("GpsFixStateFlag")) {
                exr.AddData("GpsFixStateFlag", message.Get<uint>("GpsFixStateFlag").ToString());
            }

            lr.ExtendedReportCore = exr;

            double latitude = message.Get<double>("Latitude");
            double longitude = message.Get<double>("Longitude");

            // Position 0,0 flags deletion, as in the other builders.
            if (latitude == 0 && longitude == 0) {
                lr.DeleteFlag = true;
            }

            // WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES
            doAdvanceTimestampAdjustment(lr, device);

            // Checks if the report date is a valid one, otherwise it saves as deleted
            if (!isValidReportDate(lr)) {
                lr.DeleteFlag = true;
            }

            return lr;
        }

        /// <summary>
        /// Example: ChangedIo 3 looks up "IoPin3"; a message with ChangedIo 3 but no IoPin3 gives
        /// null, which makes saveIoMessage return null.
        /// </summary>
        private bool? getChangedIoValue(FCTProcessedData message) {
            // ChangedIo is the 1-based index of the IO that changed; its new
            // state is read from "IoPin{N}". Missing key -> null.
            byte inputPinChange = message.Get<byte>("ChangedIo");
            string key = "IoPin" + inputPinChange.ToString();
            return message.HasProperty<bool>(key) ? (bool?)message.Get<bool>(key) : null;
        }

        /// <summary>
        /// Checks if the Date is a valid one
        /// Date must not be more than MAX_DAYS_REPORT_DATE_FUTURE_OFFSET days in the future
        /// </summary>
        /// <param name="report">Report object with the parsed Generated date</param>
        /// <returns>Returns true if the date of the Report object is a valid one</returns>
        private bool isValidReportDate(LocationReport report) {
            // A missing generation time is invalid.
            if (report.Generated_Utc == null) return false;

            // Only the future side is bounded, and past dates of any age pass; a report dated 14
            // days and one minute after the current time fails, one dated 13 days ahead passes.
            if (report.Generated_Utc > DateTime.UtcNow.AddDays(MAX_DAYS_REPORT_DATE_FUTURE_OFFSET)) return false;

            return true;
        }

        /// <summary>
        /// WORKAROUND - WRONG DATE ON QUEUED IO MESSAGES - temporary non-production workaround, 
        /// should be updated on the actual correction
        /// </summary>
        /// <param name="lr">The actual report to check</param>
        /// <param name="device">The device of the report</param>
        /// <returns>True if the report timestamp was adjusted</returns>
        private bool doAdvanceTimestampAdjustment(LocationReport lr, Device device) {
            // Only reports generated after they were received are considered. Example: received at
            // 12:00 and generated at 12:30 is 30 minutes ahead, so Generated_Utc becomes 12:00;
            // 12:00:30 is 0.5 minutes ahead and is left alone; 15 days ahead is 21600 minutes, is
            // left alone and is then rejected by isValidReportDate.
            if (lr.DateTime_Received != null && lr.Generated_Utc != null && lr.Generated_Utc > lr.DateTime_Received) {
                TimeSpan differenceReceivedAndGenerated = ((DateTime)lr.Generated_Utc).Subtract((DateTime)lr.DateTime_Received);
                var differenceInMin = differenceReceivedAndGenerated.TotalMinutes;

                // If the difference is greater than 1 minute but lower than 2 weeks (14*24*60 minutes)
                if (differenceInMin > ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE
                    && differenceInMin < ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE) {
                    lr.Generated_Utc = lr.DateTime_Received;
                    // DateTime_Actual is recomputed so the local time follows the new
                    // Generated_Utc.
                    lr.DateTime_Actual = Helper.ConvertUtcToLocal((DateTime)lr.Generated_Utc, device.TimeZone, _defaultDeviceTimezone);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if device has protocol set, if not, set it to standard protocol (PelvotraFCTv1)
        /// </summary>
        /// <param name="device">Device Entity</param>
        public void checkDeviceProtocolProperty(Device device) {
            // An existing protocol is never overwritten; only a null or empty one is set.
            if (!string.IsNullOrEmpty(device.protocol))
                return;

            string deviceProtocol = DeviceProtocol.PelvotraFCTv1;

            // Both the stored row and the in-memory entity are updated, so later checks on this
            // device object see the protocol as set.
            _deviceRepository.setDeviceProtocol(device.ID, deviceProtocol);
            device.protocol = deviceProtocol;
        }

        /// <summary>
        /// Checks if it is Input1 => Ignition, to set Type 5 (On) and Type 6 (Off)
        /// </summary>
        /// <param name="lr">LocationReport object</param>
        private void isIgnitionInput(LocationReport lr) {
            ExtendedReport exr = lr.ExtendedReportCore;
            if (exr == null) {
                exr = new ExtendedReport();
            }
            JObject jExt = exr.GetDataObject();

            // Values are lowercased before comparing, so "Input1" and "input1" both match; a
            // missing key gives null and fails every comparison.
            bool isIoPin1 = jExt["IoPin"]?.ToString().ToLower() == "input1";
            bool isIoPinFalse = jExt["IoPinState"]?.ToString().ToLower() == "false";
            bool isIoPinTrue = jExt["IoPinState"]?.ToString().ToLower() == "true";

            // The ignition source comes from the device's control center; with no control center
            // or an empty value, Input1 is treated as the ignition input.
            var controlCenter = _controlCenterRepository.getByDeviceId(lr.Device_ID);
            var IoIgnitionSourceStr = controlCenter?.GetIgnitionSource();
            if (string.IsNullOrEmpty(IoIgnitionSourceStr)) {
                // Don't use a ControlCenter value, just use IoPin1 as is
                IoIgnitionSourceStr = "input1";
            }

            // The configured source is compared exactly, without lowercasing; any other source,
            // such as "shock_sensor", leaves Input1 changes with their plain input labels.
            bool isActiveIgnitionInput1 = isIoPin1 && isIoPinTrue && IoIgnitionSourceStr == "input1";
            bool isInactiveIgnitionInput1 = isIoPin1 && isIoPinFalse && IoIgnitionSourceStr == "input1";

            if (isActiveIgnitionInput1) {
                lr.HeaderString = "Ignition On (Input1)";
                lr.Type = PelvotraReportType.Ignition_Input_1_On;
            } else if (isInactiveIgnitionInput1) {
                lr.HeaderString = "Ignition Off (Input1)";
                lr.Type = PelvotraReportType.Ignition_Input_1_Off;
            }
        }

        /// <summary>
        /// Sensor-based ignition interpretation, the shock-sensor twin of isIgnitionInput().
        /// For devices whose ignition source is "shock_sensor": event 1 -> Ignition On,
        /// event 0 -> Ignition Off. For every other ignition source the event is
        /// reported as a motion threshold on/off instead.
        /// </summary>
        private void isSensorEvent(LocationReport lr) {
            ExtendedReport exr = lr.ExtendedReportCore;
            if (exr == null) {
                exr = new ExtendedReport();
            }
            // The event is read back as text from the extended data written by saveGsensorMessage;
            // a missing or non-numeric value leaves both flags false and the report unchanged.
            string eventStr = exr.GetDataObject()["Event"]?.ToString();
            int eventVal;
            bool isEventInt = int.TryParse(eventStr, out eventVal);
            bool isEventOn = false, isEventOff = false;
            if (isEventInt) {
                isEventOn = eventVal == 1;
                isEventOff = eventVal == 0;
            }

            var controlCenter = _controlCenterRepository.getByDeviceId(lr.Device_ID);
            var ioIgnitionSourceStr = controlCenter?.GetIgnitionSource();
            if (string.IsNullOrEmpty(ioIgnitionSourceStr)) {
                // Don't use a ControlCenter value, just use IoPin1 as is
                ioIgnitionSourceStr = "input1";
            }

            // Example: source "shock_sensor" with event 1 gives Ignition On; the default source
            // "input1" with event 1 gives Motion Threshold On with type Motion, and with event 0
            // gives Motion Threshold Off with type Toggle.
            bool isActiveShockSensor = isEventOn && ioIgnitionSourceStr == "shock_sensor";
            bool isInactiveShockSensor = isEventOff && ioIgnitionSourceStr == "shock_sensor";

            if (isActiveShockSensor) {
                lr.HeaderString = "Ignition On (Shock Sensor)";
                lr.Type = PelvotraReportType.Ignition_Input_1_On;
            } else if (isInactiveShockSensor) {
                lr.HeaderString = "Ignition Off (Shock Sensor)";
                lr.Type = PelvotraReportType.Ignition_Input_1_Off;
            } else {
                if (isEventOn) {
                    lr.HeaderString = "Motion Threshold On";
                    lr.Type = PelvotraReportType.Motion;
                } else if (isEventOff) {
                    lr.HeaderString = "Motion Threshold Off";
                    lr.Type = PelvotraReportType.Toggle;
                }
            }
        }
        
        /// <summary>
        /// Check PowerCut. 
        /// </summary>
        /// <param name="device">Device entity</param>
        /// <param name="message">Parsed message</param>
        /// <returns>true/false/null - true: Power Connected, false: Power Disconnected, null: No change on Power Supply level</returns>
        private bool? checkPowerCutChanged(Device device, FCTProcessedData message, FCTTMReceivedData received) {
            // A message without IoPin9 leaves the cached state untouched.
            if (!message.HasProperty<bool>(PIN_POWER_DISCONNECTED_EVENT)) {
                return null;
            }

            int deviceId = device.ID;
            string cacheKey = string.Format(CACHE_KEY_POWER_DISCONNECTED_EVENT, deviceId);

            // get the Power Disconnect Event 
            bool pinStatus = message.Get<bool>(PIN_POWER_DISCONNECTED_EVENT);
            // The first state seen for a device only seeds the cache and reports no change, so a
            // device whose first message already shows power off raises no alert.
            if (!_localCache.HasKey(cacheKey)) {
                _localCache.Cache<bool>(cacheKey, pinStatus);
                return null;
            }

            bool cacheState = _localCache.Get<bool>(cacheKey);
            // Repeated equal states return null, so each transition yields a result only once.
            if (cacheState == pinStatus) {
                return null;
            }

            // The cache is updated before returning, so the next message is compared against this
            // state.
            _localCache.Cache<bool>(cacheKey, pinStatus);
            return pinStatus;
        }
        #endregion
    }
}
