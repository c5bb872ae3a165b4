/*
 * Turns Tramigo FCT packets into saved and published location reports. Packets enter in one of two
 * ways: from the ingress queue through ProcessAsync, with no client connection, or inline through
 * ProcessInline, with a client. Both reach run, which parses the packet, sets the device protocol
 * once, saves each sub-message as one or two LocationReports, runs the optional afterSave
 * callback, publishes every report not flagged for deletion, and fires a subclass hook. Each
 * per-type save method builds its report, repairs or rejects timestamps through
 * doAdvanceTimestampAdjustment and isValidReportDate, then writes to the repository. The only
 * state kept between packets is a per-device IoPin9 value in the local cache, which savePowerCut
 * uses to detect transitions.
 */
using Microsoft.CSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Npgsql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Timers;
using System.Security.Cryptography;
using System.Web;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// Per-message processor for the Tramigo FCT protocol. Dispatches saveMessage by
    /// FCT message type and publishes the saved reports.
    /// </summary>
    class FCTTMProcessorWorker
    {
        private readonly ILocationReportRepository _locationReportRepository;
        /// <summary>
        /// Holds the last IoPin9 value seen for each device, under keys built from
        /// CACHE_KEY_POWER_DISCONNECTED_EVENT; checkPowerCutChanged reads and updates it.
        /// </summary>
        private readonly ICache _localCache;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IControlCenterRepository _controlCenterRepository;
        private readonly ITramigoFwOtaManager _tramigoFwOtaManager;
        /// <summary>
        /// Receives every report that is not flagged for deletion, one PublishMessage call per
        /// report, after the whole batch has been saved.
        /// </summary>
        private readonly IMQ _mq;
        private readonly NLog.ILogger _logger;
        /// <summary>
        /// Passed alongside device.TimeZone to every Helper.ConvertUtcToLocal call; it is "Etc/UTC"
        /// when configuration has no DefaultDeviceTimezone.
        /// </summary>
        private readonly string _defaultDeviceTimezone;
        /// <summary>
        /// Composite format for the cache key, filled with the device ID; device 42 gives
        /// "tf.power.status.42".
        /// </summary>
        private static string CACHE_KEY_POWER_DISCONNECTED_EVENT = "tf.power.status.{0}";
        /// <summary>
        /// Message property whose value savePowerCut tracks across packets; it is also the key
        /// getChangedIoValue builds when ChangedIo is 9.
        /// </summary>
        private static string PIN_POWER_DISCONNECTED_EVENT = "IoPin9";
        /// <summary>
        /// Compared with MainReport.Speed, which stores the combined raw speed multiplied by 1000,
        /// so a combined raw value of 5 or more counts as moving.
        /// </summary>
        internal const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;
        /// <summary>
        /// Reports whose Generated_Utc is more than this many days after the current UTC time are
        /// flagged for deletion by isValidReportDate.
        /// </summary>
        private const int MAX_DAYS_REPORT_DATE_FUTURE_OFFSET = 14;
        /// <summary>
        /// Lower bound, exclusive, of the future offset in minutes that
        /// doAdvanceTimestampAdjustment pulls back to the receive time; offsets of one minute or
        /// less are kept.
        /// </summary>
        private const int ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE = 1;
        /// <summary>
        /// Upper bound, exclusive, in minutes, equal to 14 days; it matches
        /// MAX_DAYS_REPORT_DATE_FUTURE_OFFSET, so longer offsets are left unchanged for
        /// isValidReportDate to reject.
        /// </summary>
        private const int ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE = 20160;

        /// <summary>
        /// Device type used when process looks up or auto-adds the device; a subclass can override
        /// it to register packets under a different type.
        /// </summary>
        protected virtual EDeviceType DeviceType => EDeviceType.TramigoFCT;

        /// <summary>
        /// Hook to launch an OTA session. The base implementation drives the request through
        /// the received data's client; if no client is associated (ingress queue path), the
        /// hook is a no-op and logs an error so the caller knows the OTA wasn't started.
        /// </summary>
        protected virtual void startFwOta(FCTTMReceivedData received, QuariVan.EF.Device device, EDeviceType deviceType)
        {
            if (received?.Client == null)
            {
                _logger.Error($"FW OTA requested by {device?.IMEI} but this pipeline has no connection - the packet arrived over the ingress queue. OTA not started.");
                return;
            }
            // device must be non-null here, because device.IMEI is read directly, unlike the
            // null-tolerant read in the log message above.
            _tramigoFwOtaManager.StartFwOta(received.Client, device.IMEI, deviceType);
        }

        public FCTTMProcessorWorker(
            IConfiguration config,
            ILocationReportRepository locationReportRepository,
            ICache localCache,
            IDeviceRepository deviceRepository,
            ITripReportCheckService tripReportCheckService,
            IControlCenterRepository controlCenterRepository,
            ITramigoFwOtaManager tramigoFwOtaManager,
            IMQ mq,
            NLog.ILogger logger)
        {
            _locationReportRepository = locationReportRepository;
            _localCache = localCache;
            _deviceRepository = deviceRepository;
            _tripReportCheckService = tripReportCheckService;
            _controlCenterRepository = controlCenterRepository;
            _tramigoFwOtaManager = tramigoFwOtaManager;
            _mq = mq;
            _logger = logger;
            // The fallback timezone is read once at construction, so a configuration change takes
            // effect only in new instances.
            _defaultDeviceTimezone = config["DefaultDeviceTimezone"] ?? "Etc/UTC";
        }

        /// <summary>
        /// Processes an FCT packet taken from the ingress queue.
        /// </summary>
        public Task ProcessAsync(FCTTMIngressMessage item)
        {
            // All work runs synchronously before the already-completed task is returned, so the
            // caller's await does not yield during processing.
            process(item);
            return Task.CompletedTask;
        }

        private void process(FCTTMIngressMessage item)
        {
            // Packets from the ingress queue carry no client connection.
            ITMClient tmClient = null;
            // The null client means startFwOta cannot start an OTA session for packets on this
            // path.
            var data = new FCTTMReceivedData(tmClient, item.Data);
            // getOrAddDeviceIfAutoAdd either finds the device or creates it, depending on its
            // auto-add rule; a null result drops the packet with no log entry.
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(data.SenderID, DeviceType);
            if (device == null)
            {
                return;
            }
            // The remote endpoint and raw string come from the queue item rather than a
            // connection, and there is no afterSave callback on this path.
            run(device, data, item.RemoteEndPoint, item.DataString, null);
        }

        /// <summary>
        /// Worker entry that runs synchronously on the caller's thread. <paramref name="afterSave"/>
        /// fires once reports are saved, before they are published.
        /// </summary>
        public void ProcessInline(QuariVan.EF.Device device, FCTTMReceivedData received, string dataString, Action afterSave)
        {
            // RemoteEndPoint is null when the received data has no client, and it is then used
            // only in the parse-failure log message.
            run(device, received, received.Client?.RemoteEndPoint, dataString, afterSave);
        }

        private void run(QuariVan.EF.Device device, FCTTMReceivedData received, string remoteEndPoint, string dataString, Action afterSave)
        {
            // Parsing happens here, inside the worker, so both entry points share the same parser
            // and failure handling.
            var message = (FCTProcessedData) new FCTTMProcessor(_logger).Process(received);
            if (message == null)
            {
                _logger.Warn($"FCTTM worker: failed to parse message from {remoteEndPoint}");
                return;
            }

            // The parsed packet wraps an array of sub-messages, each carrying its own "Type" byte,
            // and each one is saved independently.
            var data = message.Get<FCTProcessedData[]>("Messages");
            // Runs before any report is saved, so the device record has a protocol even if every
            // sub-message is later discarded.
            checkDeviceProtocolProperty(device);
            // Registers the device with the trip service on every packet, before the per-report
            // checks in saveMessages.
            _tripReportCheckService?.AddDeviceId(device.ID);

            // Every report is written to the repository here, including those flagged for
            // deletion; the flag only affects trip checks and publishing.
            var savedReports = saveMessages(device, data, received);

            // The callback fires after all saves and before publishing, so anything it does
            // happens before any report reaches the message queue.
            if (afterSave != null) afterSave();

            publishReports(device, savedReports, dataString);

            // Receives the full saved list, including reports flagged for deletion, so an override
            // must check DeleteFlag itself if it matters.
            onReportsProcessed(device, savedReports, received);
        }

        /// <summary>
        /// Subclass hook fired once all LocationReports for a batch have been saved.
        /// Default no-op.
        /// </summary>
        protected virtual void onReportsProcessed(QuariVan.EF.Device device, List<LocationReport> reports, FCTTMReceivedData received)
        {
        }

        /// <summary>
        /// Walks the sub-messages in order and concatenates their reports, then passes each report
        /// to the trip service right after its message is saved, so trip state built from earlier
        /// messages in the batch is visible to later ones.
        /// </summary>
        internal List<LocationReport> saveMessages(QuariVan.EF.Device device, FCTProcessedData[] messages, FCTTMReceivedData received)
        {
            var savedReports = new List<LocationReport>();
            foreach (var message in messages)
            {
                var mesReports = saveMessage(device, message, received);
                // An unknown message type, an IO change with no pin value, or a power message with
                // no transition yields an empty list, and nothing for that message is
                // trip-checked.
                if (mesReports.Count == 0)
                {
                    continue;
                }
                savedReports.AddRange(mesReports);

                // The trip service is optional; when it is null, reports are still saved and
                // returned but no trip checks run.
                if (_tripReportCheckService != null)
                {
                    foreach (var repo in mesReports)
                    {
                        // Reports without MainReportCore are never trip-checked: status, analog
                        // input, accessory, console and extended messages build no main report.
                        if (repo != null && repo.MainReportCore != null && repo.Generated_Utc != null)
                        {
                            // Deleted reports are kept in the returned list for onReportsProcessed
                            // but kept away from trip detection, which uses Generated_Utc as the
                            // event time.
                            if ((repo.DeleteFlag != null) && (repo.DeleteFlag.Value == true))
                            {
                                continue;
                            }
                            _tripReportCheckService.check(device, repo, repo.Generated_Utc.Value);
                        }
                    }
                }
            }
            return savedReports;
        }

        /// <summary>
        /// Publishes in list order, skipping reports flagged for deletion, then writes the raw
        /// packet string to the device's own log.
        /// </summary>
        public void publishReports(QuariVan.EF.Device device, List<LocationReport> reports, string dataString)
        {
            foreach (var report in reports)
            {
                if ((report.DeleteFlag != null) && (report.DeleteFlag.Value == true))
                {
                    continue;
                }

                _mq.PublishMessage(device, report);
            }
            // The raw packet is logged even when every report was skipped or the list is empty.
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(dataString);
        }

        /// <summary>
        /// Chooses a save routine from the "Type" byte and returns the non-null reports it
        /// produced. Types 4, 10 and 11 produce up to two reports, types 2, 6 and 10 share the
        /// location mapping, and any type not listed returns an empty list.
        /// </summary>
        public List<LocationReport> saveMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            byte msgType = message.Get<byte>("Type");
            var reports = new List<LocationReport>();
            LocationReport report = null;
            switch (msgType)
            {
                case 2:
                    report = saveLocationMessage(device, message, received);
                    reports.Add(report);
                    break;
                // An IO message yields the IO change report followed by a separate power-cut
                // report, and either one may be null.
                case 4:
                    report = saveIoMessage(device, message, received);
                    reports.Add(report);
                    // Runs on every IO message, not only when pin 9 changed, because the power
                    // state is tracked from IoPin9 directly.
                    report = savePowerCut(device, message, received);
                    reports.Add(report);
                    break;
                case 3:
                    report = saveStatusMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 5:
                    report = saveGsensorMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 7:
                    report = saveExtendedMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 6:
                    report = saveLocationMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 1:
                    report = saveConsoleMessage(device, message, received);
                    reports.Add(report);
                    break;
                // Types 10 and 11 save a plain location report first and then a second report
                // carrying the type-specific payload, both built from the same message.
                case 10:
                    report = saveLocationMessage(device, message, received);
                    reports.Add(report);
                    report = saveAnalogInputMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 11:
                    report = saveLocationMessage(device, message, received);
                    reports.Add(report);
                    report = saveAccessoryMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 8:
                    report = saveHarshDriveMessage(device, message, received);
                    reports.Add(report);
                    break;
                case 9:
                    report = saveOwMessage(device, message, received);
                    reports.Add(report);
                    break;
            }
            // Removes the nulls that saveIoMessage and savePowerCut return when they have nothing
            // to report, so callers never see null entries.
            reports.RemoveAll(v => v == null);
            return reports;
        }

          /// <summary>
          /// Maps the common position fields, then classifies the report as moving (12), stationary
          /// during an open trip (11) or stationary (13). For example, Speed 3 and SpeedLsb 1
          /// combine to 7, stored as 7000, which is at least 5000, so the type is 12.
          /// </summary>
          private LocationReport saveLocationMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
          {
            var report = new LocationReport();
            report.Device_ID = device.ID;
            report.DateTime_Received = DateTime.UtcNow;
            mapLocationReport(report, device, message, received);

            // Speed stays null when the message lacks Speed or SpeedLsb, which falls through to
            // the trip-state test.
            var speed = report.MainReportCore?.Speed;
            if (speed.HasValue && speed >= MINIMUM_SPEED_TO_CONSIDER_MOVING)
            {
                report.Type = 12;
            }
            else if (_tripReportCheckService != null && _tripReportCheckService.HasStartLocation(device.ID))
            {
                // HasStartLocation is asked only when the service exists, so without a trip
                // service a slow or stopped report is always type 13.
                report.Type = 11;
            }
            else
            {
                report.Type = 13;
            }

            _locationReportRepository.save(report);
            return report;
          }

        /// <summary>
        /// Builds an input, output, power or SOS report from the pin named by ChangedIo, then lets
        /// interpretIoEvent turn an Input1 change into an ignition event. A message whose changed
        /// pin has no matching IoPin property returns null and saves nothing.
        /// </summary>
        private LocationReport saveIoMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;
            // Provisional type; it is replaced as soon as the pin state is known.
            report.Type = 22;

            byte changedIo = message.Get<byte>("ChangedIo");
            // Looks up "IoPin" followed by the ChangedIo number, so the message must carry that
            // exact property for the change to be reported.
            bool? changedIoState = getChangedIoValue(message);
            if (changedIoState == null)
            {
                return null;
            }

            // Type 22 means the pin went on and 23 means it went off; later steps can still
            // replace it.
            report.Type = changedIoState.Value ? 22 : 23;
            string state = changedIo <= 4
                ? (changedIoState.Value ? "Input On" : "Input Off")
                : (changedIoState.Value ? "Output On" : "Output Off");
            // Pins 1 to 4 are inputs and higher numbers are outputs counted from 5; ChangedIo 6
            // with a true state gives "Output On (Output2)".
            int ioNumber = changedIo <= 4 ? changedIo : changedIo - 4;
            string pin = changedIo <= 4 ? $"Input{ioNumber}" : $"Output{ioNumber}";
            string strTemplate = "{0} ({1})";
            string headerString = string.Format(strTemplate, state, pin);
            report.HeaderString = headerString;

            // Pin 9 would otherwise be labelled Output5, so it gets its own "Power" name and
            // header; the lower-case pin name also goes into the IoPin extended field.
            if (changedIo == 9)
            {
                pin = "Power";
                report.HeaderString = changedIoState.Value ? "Power On" : "Power Off";
            }

            // SOS takes priority over the pin header and type here, though interpretIoEvent runs
            // later and can still replace them for an Input1 change.
            var isSosPressed = message.Get<bool>("IsSosPressed");
            if (isSosPressed)
            {
                report.Type = 9;
                report.HeaderString = "SOS pressed";
            }

            report.DateTime_Received = DateTime.UtcNow;
            var ioYear = message.Get<uint>("Year");
            var ioSeconds = message.Get<int>("Seconds");
            // Year and Seconds are combined by Helper into a UTC time; Seconds is read as int here
            // but as uint for the extended field below.
            DateTime ioTimestamp = Helper.YearSecondsToDateTimeUtc((int) ioYear, ioSeconds);
            report.Generated_Utc = ioTimestamp;
            report.DateTime_Actual =  Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            // An invalid GPS fix marks the position as old rather than discarding the report.
            report.IsOldPositionFlag = !message.Get<bool>("IsFixValid");
             
            MainReport mainReport = new MainReport();
            mainReport.Latitude = message.Get<double>("Latitude").ToString();
            mainReport.Longitude = message.Get<double>("Longitude").ToString();
            report.MainReportCore = mainReport;

            byte speedLsb = message.Get<byte>("SpeedLsb");
            byte speed = message.Get<byte>("Speed");
            // The combination is done in byte arithmetic, unlike mapLocationReport which uses
            // uint; Speed 3 with SpeedLsb 1 gives 7, stored as 7000.
            speed <<= 1;
            speed |= speedLsb;
            mainReport.Speed = speed * 1000;
            
            ExtendedReport extendedReport = new ExtendedReport();
            extendedReport.AddData("Year", message.Get<uint>("Year").ToString());
            extendedReport.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            extendedReport.AddData("SpeedLsb", message.Get<byte>("SpeedLsb").ToString());
            extendedReport.AddData("HeadingLsb", message.Get<byte>("HeadingLsb").ToString());
            extendedReport.AddData("TimestampFlag", message.Get<byte>("TimestampFlag").ToString());
            extendedReport.AddData("IoState1", message.Get<byte>("IoState1").ToString());
            extendedReport.AddData("IoState2", message.Get<byte>("IoState2").ToString());
            extendedReport.AddData("IoPin", pin.ToLower());
            extendedReport.AddData("IoPinState", changedIoState.Value.ToString().ToLower());
            extendedReport.AddData("ExtraIoState", message.Get<byte>("ExtraIoState").ToString());
            report.ExtendedReportCore = extendedReport;

            // A 0,0 position means no usable location: an SOS report is kept with its coordinates
            // cleared, and any other IO report is flagged for deletion.
            var latitude = message.Get<double>("Latitude");
            var longitude = message.Get<double>("Longitude");
            if ((latitude == 0) && (longitude == 0))
            {
                if (report.Type == 9)
                {
                    keepAlarmWithoutPosition(report);
                }
                else
                {
                    report.DeleteFlag = true;
                }
            }

            // The timestamp repair runs before the validity check, so a small future offset is
            // clamped instead of leading to deletion.
            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            // Runs after SOS and position handling and before the save, so any header or type
            // change it makes is what gets stored.
            interpretIoEvent(report);

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Subclass hook for reinterpreting an IO report before it is saved; the base version only
        /// applies the Input1 ignition rule.
        /// </summary>
        protected virtual void interpretIoEvent(LocationReport lr)
        {
            isIgnitionInput(lr);
        }

        /// <summary>
        /// Emits a type-66 "PowerCut detected" report only when IoPin9 has changed since the last
        /// cached value and its new value is false. The first IoPin9 value seen for a device only
        /// seeds the cache.
        /// </summary>
        private LocationReport savePowerCut(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var changedIoState = checkPowerCutChanged(device, message, received);
            // The names do not match their meaning: the first is true for any detected change and
            // the second only for a change to false; together they require a change to false.
            bool changedIoStateOn = changedIoState.HasValue;
            bool changedIoStateOff = changedIoState.HasValue && !(changedIoState.Value);
            // Example: cache holds true and the message has IoPin9 false, so the change is to
            // false and the report is built; a change from false to true returns null.
            if (!changedIoStateOn || !changedIoStateOff)
            {
                return null;
            }
            var report = new LocationReport();
            report.Device_ID = device.ID;
            report.Type = 66;
            report.HeaderString = "PowerCut detected";

            report.DateTime_Received = DateTime.UtcNow;
            var ioYear = message.Get<uint>("Year");
            var ioSeconds = message.Get<int>("Seconds");
            DateTime ioTimestamp = Helper.YearSecondsToDateTimeUtc((int) ioYear, ioSeconds);
            report.Generated_Utc = ioTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            report.IsOldPositionFlag = !message.Get<bool>("IsFixValid");
             
            MainReport mainReport = new MainReport();
            mainReport.Latitude = message.Get<double>("Latitude").ToString();
            mainReport.Longitude = message.Get<double>("Longitude").ToString();
            report.MainReportCore = mainReport;

            byte speedLsb = message.Get<byte>("SpeedLsb");
            byte speed = message.Get<byte>("Speed");
            speed <<= 1;
            speed |= speedLsb;
            mainReport.Speed = speed * 1000;

            ExtendedReport extendedReport = new ExtendedReport();
            extendedReport.AddData("Year", message.Get<uint>("Year").ToString());
            extendedReport.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            extendedReport.AddData("SpeedLsb", message.Get<byte>("SpeedLsb").ToString());
            extendedReport.AddData("HeadingLsb", message.Get<byte>("HeadingLsb").ToString());
            extendedReport.AddData("TimestampFlag", message.Get<byte>("TimestampFlag").ToString());
            extendedReport.AddData("IoState1", message.Get<byte>("IoState1").ToString());
            extendedReport.AddData("IoState2", message.Get<byte>("IoState2").ToString());
            extendedReport.AddData("ExtraIoState", message.Get<byte>("ExtraIoState").ToString());
            report.ExtendedReportCore = extendedReport;

            // Unlike saveIoMessage, a power-cut report at 0,0 is always kept without a position
            // and never flagged for deletion for that reason.
            var latitude = message.Get<double>("Latitude");
            var longitude = message.Get<double>("Longitude");
            if ((latitude == 0) && (longitude == 0))
            {
                keepAlarmWithoutPosition(report);
            }

            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }
            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Keeps an alarm that has no usable fix: the coordinates are nulled and the report is
        /// marked as an old position. MainReportCore must already be set.
        /// </summary>
        private static void keepAlarmWithoutPosition(LocationReport lr)
        {
            lr.IsOldPositionFlag = true;
            lr.MainReportCore.Latitude = null;
            lr.MainReportCore.Longitude = null;
        }

        /// <summary>
        /// Builds a type-0 "Status" report whose details read "GPS: n%, GSM: n%, Battery: n%, lat,
        /// lon", with coordinates rounded to 5 decimals. It has no MainReportCore, so a 0,0
        /// position does not cause deletion and the report is never trip-checked.
        /// </summary>
        private LocationReport saveStatusMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;
            report.Type = 0;

            report.DateTime_Received = DateTime.UtcNow;
            var ioYear = message.Get<uint>("Year");
            var ioSeconds = message.Get<int>("Seconds");
            DateTime ioTimestamp = Helper.YearSecondsToDateTimeUtc((int) ioYear, ioSeconds);
            report.Generated_Utc = ioTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            // DateTime_Received is already set above, so the repair can compare the two times; it
            // runs before the validity check.
            doAdvanceTimestampAdjustment(report, device);
            report.IsOldPositionFlag = !message.Get<bool>("IsFixValid");
            report.HeaderString = "Status";

            List<string> statusDetails = new List<string>();
            byte gps = message.Get<byte>("Gps");
            string statusDetail = string.Format("GPS: {0}%", gps);
            statusDetails.Add(statusDetail);

            byte gsm = message.Get<byte>("Gsm");
            statusDetail = string.Format("GSM: {0}%", gsm);
            statusDetails.Add(statusDetail);

            byte battery = message.Get<byte>("Battery");
            statusDetail = string.Format("Battery: {0}%", battery);
            statusDetails.Add(statusDetail);

            var latitude = message.Get<double>("Latitude");
            statusDetail = string.Format("{0}", Math.Round(latitude, 5));
            statusDetails.Add(statusDetail);

            var longitude = message.Get<double>("Longitude");
            statusDetail = string.Format("{0}", Math.Round(longitude, 5));
            statusDetails.Add(statusDetail);

            // With gps 80, gsm 60, battery 95 and position 1.234567, 2.345678 the details become
            // "GPS: 80%, GSM: 60%, Battery: 95%, 1.23457, 2.34568".
            string details = string.Join(", ", statusDetails);
            InfoReport infoReport = new InfoReport();
            infoReport.Info_Details = details;
            report.InfoReportCore = infoReport;

            ExtendedReport extendedReport = new ExtendedReport();
            extendedReport.AddData("Year", message.Get<uint>("Year").ToString());
            extendedReport.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            extendedReport.AddData("GsmMsb", message.Get<byte>("GsmMsb").ToString());
            extendedReport.AddData("GsmLsb", message.Get<byte>("GsmLsb").ToString());
            extendedReport.AddData("GpsFixStateFlag", message.Get<byte>("GpsFixStateFlag").ToString());
            extendedReport.AddData("GpsMsb", message.Get<byte>("GpsMsb").ToString());
            extendedReport.AddData("GpsLsb", message.Get<byte>("GpsLsb").ToString());
            extendedReport.AddData("Battery", message.Get<byte>("Battery").ToString());
            extendedReport.AddData("GPS", gps.ToString());
            extendedReport.AddData("GSM", gsm.ToString());
            extendedReport.AddData("Latitude", message.Get<double>("Latitude").ToString());
            extendedReport.AddData("Longitude", message.Get<double>("Longitude").ToString());
            report.ExtendedReportCore = extendedReport;

            // Only the hardware timestamp is checked; status reports are never deleted for their
            // position.
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }


        /// <summary>
        /// Saves the analog-input half of a type 10 message as a type-0 report whose extended data
        /// is every top-level field of the message, with null values stored as empty strings.
        /// </summary>
        private LocationReport saveAnalogInputMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;
            report.Type = 0;
            report.DateTime_Received = DateTime.UtcNow;
            report.HeaderString = "Analog Input";
            var ioYear = message.Get<uint>("Year");
            var ioSeconds = message.Get<int>("Seconds");
            DateTime ioTimestamp = Helper.YearSecondsToDateTimeUtc((int) ioYear, ioSeconds);
            report.Generated_Utc = ioTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            doAdvanceTimestampAdjustment(report, device);
            report.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            InfoReport infoReport = new InfoReport();
            infoReport.Info_Details = null;
            report.InfoReportCore = infoReport;

            ExtendedReport extendedReport = new ExtendedReport();
            // ContentObject must be a string-keyed dictionary for this cast to work; each key
            // becomes an extended data entry as it stands.
            foreach (var details in (IDictionary<string, object>)message.ContentObject)
            {
                extendedReport.AddData(details.Key, details.Value?.ToString() ?? "");
            }
            report.ExtendedReportCore = extendedReport;

            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Same shape as saveAnalogInputMessage, with the "Accessory" header, for the second report
        /// of a type 11 message.
        /// </summary>
        private LocationReport saveAccessoryMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;
            report.Type = 0;

            report.DateTime_Received = DateTime.UtcNow;
            report.HeaderString = "Accessory";
            var ioYear = message.Get<uint>("Year");
            var ioSeconds = message.Get<int>("Seconds");
            DateTime ioTimestamp = Helper.YearSecondsToDateTimeUtc((int) ioYear, ioSeconds);
            report.Generated_Utc = ioTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            doAdvanceTimestampAdjustment(report, device);
            report.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            InfoReport infoReport = new InfoReport();
            infoReport.Info_Details = null;
            report.InfoReportCore = infoReport;

            ExtendedReport extendedReport = new ExtendedReport();
            foreach (var details in (IDictionary<string, object>)message.ContentObject)
            {
                extendedReport.AddData(details.Key, details.Value?.ToString() ?? "");
            }
            report.ExtendedReportCore = extendedReport;

            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Maps the common position fields, then labels the report from the OW "Event" byte:
        /// temperature high and low alarms become type 40 and every other value type 0.
        /// </summary>
        private LocationReport saveOwMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;

            report.DateTime_Received = DateTime.UtcNow;
            mapLocationReport(report, device, message, received);

            byte owEvent = message.Get<byte>("Event");
            switch (owEvent)
            {
                case 0:
                    report.HeaderString = "OW Interval";
                    report.Type = 0;
                    break;
                case 1:
                    report.HeaderString = "DriverID Changed";
                    report.Type = 0;
                    break;
                case 2:
                    report.HeaderString = "Temperature High Alarm";
                    report.Type = 40;
                    break;
                case 3:
                    report.HeaderString = "Temperature Low Alarm";
                    report.Type = 40;
                    break;
                default:
                    report.HeaderString = "OW";
                    report.Type = 0;
                    break;
            }

            // ExtendedReportCore was created by mapLocationReport, so these entries are added next
            // to the position and timing fields.
            var details = report.ExtendedReportCore;
            details.AddData("Event", owEvent.ToString());
            details.AddData("DriverIdPresent", message.Get<bool>("DriverIdPresent").ToString());
            details.AddData("OwDataDefinition", message.Get<byte>("OwDataDefinition").ToString());
            details.AddData("OwValueIs4Bytes", message.Get<bool>("OwValueIs4Bytes").ToString());
            details.AddData("OwData", message.Get<string>("OwData"));
            details.AddData("OwEntryCount", message.Get<int>("OwEntryCount").ToString());
            // The entries array is stored as one JSON string so it fits the string-valued extended
            // data.
            details.AddData("OwEntries", JsonConvert.SerializeObject(message.Get<object[]>("OwEntries")));

            // mapLocationReport has already applied these two steps; a report it clamped now has
            // Generated_Utc equal to DateTime_Received, so the repeat changes nothing.
            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Maps the common position fields, then turns the "Event" byte into a labelled
        /// harsh-driving report; unknown events get the generic "Harsh Drive" header with type 0.
        /// </summary>
        private LocationReport saveHarshDriveMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;

            report.DateTime_Received = DateTime.UtcNow;
            mapLocationReport(report, device, message, received);

            // Speeding 10, acceleration 17, deceleration 18, cornering 62, and motion 0.
            byte hdEvent = message.Get<byte>("Event");
            switch (hdEvent)
            {
                case 0:
                    report.HeaderString = "Speeding";
                    report.Type = 10;
                    break;
                case 1:
                    report.HeaderString = "Harsh Acceleration";
                    report.Type = 17;
                    break;
                case 2:
                    report.HeaderString = "Harsh Deceleration";
                    report.Type = 18;
                    break;
                case 3:
                    report.HeaderString = "Motion Alarm";
                    report.Type = 0;
                    break;
                case 4:
                    report.HeaderString = "Harsh Cornering";
                    report.Type = 62;
                    break;
                default:
                    report.HeaderString = "Harsh Drive";
                    report.Type = 0;
                    break;
            }
            // The raw event number is kept in extended data so the original value stays available
            // after the header mapping.
            report.ExtendedReportCore.AddData("Event", hdEvent.ToString());

            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Maps the common position fields and labels the report from the shock-sensor "Event"
        /// byte, then lets isSensorEvent reclassify it by the device's ignition source. An event
        /// outside 0 to 3 leaves the header and type unset here.
        /// </summary>
        private LocationReport saveGsensorMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;

            report.DateTime_Received = DateTime.UtcNow;
            mapLocationReport(report, device, message, received);

            // For events 0 and 1 the header and type set here are always replaced by
            // isSensorEvent, with ignition types 5 and 6 or motion-threshold types 7 and 8.
            byte gsensorEvent = message.Get<byte>("Event");
            switch (gsensorEvent)
            {
                case 1:
                    report.HeaderString = "Ignition On (ShockSensor)";
                    report.Type = 5;
                    break;
                case 0:
                    report.HeaderString = "Ignition Off (ShockSensor)";
                    report.Type = 6;
                    break;
                case 2:
                    report.HeaderString = "Motion Alarm";
                    report.Type = 3;
                    break;
                case 3:
                    report.HeaderString = "Tilt Alarm";
                    report.Type = 20;
                    break;
            }
            // isSensorEvent reads the event back from this extended entry, so the entry must be
            // written before that call.
            report.ExtendedReportCore.AddData("Event", message.Get<byte>("Event").ToString());

            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            // Runs after the date checks and before the save, so its reclassification is what gets
            // stored.
            isSensorEvent(report);

            _locationReportRepository.save(report);
            return report;
        }

        private LocationReport saveExtendedMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            // On the OTA path the report is saved first and, for a request to begin downloading
            // (message type 0), the session is started afterwards. TM710 is passed only when the
            // device record's DeviceType is TM710, and TramigoFCT otherwise.
            if (message.HasProperty<bool>("IsFwOta"))
            {
                // Saves the OTA report before any session is started, so the report exists even if
                // startFwOta declines to start.
                var lr = saveExtendedMessageFwOta(device, message, received);
                if (message.Get<byte>("MsgType") == 0)
                {
                    // The stored DeviceType is an int compared against the enum value; a null or
                    // any other value selects TramigoFCT.
                    var deviceType = (device.DeviceType.HasValue && device.DeviceType.Value == (int)EDeviceType.TM710) ?
                            EDeviceType.TM710 : EDeviceType.TramigoFCT;
                    startFwOta(received, device, deviceType);
                }
                return lr;
            }

            // A non-OTA extended message is stamped with the receive time, so the timestamp repair
            // and validity checks below pass it through unchanged.
            var report = new LocationReport();
            report.Device_ID = device.ID;
            // Extended messages may not have a timestamp
            var generatedTimestamp = DateTime.UtcNow;
            report.DateTime_Received = generatedTimestamp;
            report.Generated_Utc = generatedTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            report.HeaderString = "Extended Message";
            report.Type = 0;

            InfoReport infoReport = new InfoReport();
            string data = message.Get<string>("ExtendedData");
            infoReport.Info_Details = $"Data: {data}";
            report.InfoReportCore = infoReport;

            ExtendedReport extendedReport = new ExtendedReport();
            extendedReport.AddData("Data", data);
            report.ExtendedReportCore = extendedReport;

            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Records a firmware-OTA extended message as a type-0 report, with the hardware type and
        /// the major, middle and minor version in extended data; it is stamped with the receive
        /// time like other extended messages.
        /// </summary>
        private LocationReport saveExtendedMessageFwOta(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;

            // Extended messages may not have a timestamp
            var generatedTimestamp = DateTime.UtcNow;
            report.DateTime_Received = generatedTimestamp;
            report.Generated_Utc = generatedTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            report.HeaderString = "Extended Message Fw Ota";
            report.Type = 0;

            InfoReport infoReport = new InfoReport();
            // The raw extended data goes only into extended data; the info report is attached with
            // no details.
            string data = message.Get<string>("ExtendedData");
            report.InfoReportCore = infoReport;

            ExtendedReport extendedReport = new ExtendedReport();
            extendedReport.AddData("Data", data);
            extendedReport.AddData("ExtType", message.Get<byte>("ExtType").ToString());
            extendedReport.AddData("MsgType", message.Get<byte>("MsgType").ToString());
            extendedReport.AddData("HwType", message.Get<byte>("HwType").ToString());
            extendedReport.AddData("HwTypeStr", message.Get<string>("HwTypeStr"));
            extendedReport.AddData("MajorVersion", message.Get<byte>("MajorVersion").ToString());
            extendedReport.AddData("MiddleVersion", message.Get<byte>("MiddleVersion").ToString());
            extendedReport.AddData("MinorVersion", message.Get<byte>("MinorVersion").ToString());

            report.ExtendedReportCore = extendedReport;

            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Maps position fields, classifies movement with the same thresholds as
        /// saveLocationMessage, and stores "LogData" both as main-report details and as an extended
        /// entry. It repeats no timestamp checks beyond those inside mapLocationReport.
        /// </summary>
        private LocationReport saveLogMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;

            report.DateTime_Received = DateTime.UtcNow;
            mapLocationReport(report, device, message, received);

            // Same speed-aware decision as in saveLocationMessage.
            var speed = report.MainReportCore?.Speed;
            if (speed.HasValue && speed >= MINIMUM_SPEED_TO_CONSIDER_MOVING)
            {
                report.Type = 12;
            }
            else if (_tripReportCheckService != null && _tripReportCheckService.HasStartLocation(device.ID))
            {
                report.Type = 11;
            }
            else
            {
                report.Type = 13;
            }

            // The main and extended reports are created by mapLocationReport, so both exist when
            // this data is added.
            string data = message.Get<string>("LogData");
            report.MainReportCore.Info_Details = $"Data: {data}";
            report.ExtendedReportCore.AddData("LogData", data);

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Builds a type-0 "Console" report stamped with the receive time; the readable text comes
        /// from StringData and the raw payload from ExtendedData.
        /// </summary>
        private LocationReport saveConsoleMessage(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            var report = new LocationReport();
            report.Device_ID = device.ID;
            // Console messages may not have a timestamp
            var generatedTimestamp = DateTime.UtcNow;
            report.DateTime_Received = generatedTimestamp;
            report.Generated_Utc = generatedTimestamp;
            report.DateTime_Actual = Helper.ConvertUtcToLocal(report.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            report.HeaderString = "Console";
            report.Type = 0;

            InfoReport infoReport = new InfoReport();
            string data = message.Get<string>("ExtendedData");
            // StringData feeds both the info details and VersionReply.Apply, while the separate
            // ExtendedData value is what goes into the "Data" entry.
            string stringData = message.Get<string>("StringData");
            infoReport.Info_Details = $"Data: {stringData}";
            report.InfoReportCore = infoReport;

            ExtendedReport extendedReport = new ExtendedReport();
            extendedReport.AddData("Data", data);
            report.ExtendedReportCore = extendedReport;

            // Called after both sub-reports are attached and before the timestamp checks and save,
            // so whatever it writes into report or extendedReport is stored.
            VersionReply.Apply(stringData, report, extendedReport);

            doAdvanceTimestampAdjustment(report, device);
            if (!isValidReportDate(report))
            {
                report.DeleteFlag = true;
            }

            _locationReportRepository.save(report);
            return report;
        }

        /// <summary>
        /// Fills the fields shared by location-style reports (timestamp, local time, fix flag,
        /// coordinates, speed, direction and the raw timing fields) and returns the same report
        /// object. It also flags a 0,0 position or an out-of-range date for deletion, so callers
        /// that repeat those checks find them already applied.
        /// </summary>
        private LocationReport mapLocationReport(LocationReport lr, QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            // Map Universal Properties to Report

            // Timestamp
            var ioYear = message.Get<uint>("Year");
            var ioSeconds = message.Get<int>("Seconds");
            // Helper turns the year plus seconds into a UTC time, then the device timezone, or the
            // configured default, gives the local time.
            DateTime ioTimestamp = Helper.YearSecondsToDateTimeUtc((int) ioYear, ioSeconds);
            lr.Generated_Utc = ioTimestamp;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.IsOldPositionFlag = !message.Get<bool>("IsFixValid");

            MainReport mainReport = new MainReport();
            mainReport.Latitude = message.Get<double>("Latitude").ToString();
            mainReport.Longitude = message.Get<double>("Longitude").ToString();

            // Speed is set only when both parts are present, and then is (Speed << 1 | SpeedLsb) *
            // 1000; Speed 3 with SpeedLsb 0 gives 6000.
            if (message.HasProperty<uint>("SpeedLsb") && message.HasProperty<uint>("Speed"))
            {
                uint speedLsb = message.Get<uint>("SpeedLsb");
                uint speed = message.Get<uint>("Speed");
                speed <<= 1;
                speed |= speedLsb;
                mainReport.Speed = speed * 1000;
            }
            // Direction comes from Heading alone, converted by Helper.degreeToDirection;
            // HeadingLsb is required to be present but is not used in the value.
            if (message.HasProperty<uint>("HeadingLsb") && message.HasProperty<uint>("Heading"))
            {
                var direction = Helper.degreeToDirection((int) message.Get<uint>("Heading"));
                mainReport.Direction = direction;
            }
            lr.MainReportCore = mainReport;

            ExtendedReport extendedReport = new ExtendedReport();
            // Each raw field is copied to extended data only when present, so different message
            // types yield different sets of keys.
            if (message.HasProperty<int>("Year"))
            {
                extendedReport.AddData("Year", message.Get<int>("Year").ToString());
            }
            if (message.HasProperty<uint>("Seconds"))
            {
                extendedReport.AddData("Seconds", message.Get<uint>("Seconds").ToString());
            }
            if (message.HasProperty<uint>("SpeedLsb"))
            {
                extendedReport.AddData("SpeedLsb", message.Get<byte>("SpeedLsb").ToString());
            }
            if (message.HasProperty<uint>("TimestampFlag"))
            {
                extendedReport.AddData("TimestampFlag", message.Get<uint>("TimestampFlag").ToString());
            }
            if (message.HasProperty<uint>("Speed"))
            {
                extendedReport.AddData("Speed", message.Get<uint>("Speed").ToString());
            }
            if (message.HasProperty<uint>("Heading"))
            {
                extendedReport.AddData("Heading", message.Get<uint>("Heading").ToString());
            }
            if (message.HasProperty<byte>("GpsFixStateFlag"))
            {
                extendedReport.AddData("GpsFixStateFlag", message.Get<uint>("GpsFixStateFlag").ToString());
            }
            lr.ExtendedReportCore = extendedReport;
            
            var latitude = message.Get<double>("Latitude");
            var longitude = message.Get<double>("Longitude");
            // A 0,0 position marks the report deleted, but it is still saved; callers such as
            // saveIoMessage apply their own rules for alarms.
            if ((latitude == 0) && (longitude == 0))
            {
                lr.DeleteFlag = true;
            }

            // The repair runs first so a clock a few minutes fast is clamped rather than rejected;
            // the validity check then catches null or far-future times.
            doAdvanceTimestampAdjustment(lr, device);
            if (!isValidReportDate(lr))
            {
                lr.DeleteFlag = true;
            }

            return lr;
        }

        /// <summary>
        /// Returns the state of the pin named by ChangedIo, or null when the message lacks that
        /// IoPin property; ChangedIo 3 looks up "IoPin3".
        /// </summary>
        private bool? getChangedIoValue(FCTProcessedData message)
        {
            var changedIo = message.Get<byte>("ChangedIo");
            string ioPinKey = "IoPin" + changedIo.ToString();
            if (message.HasProperty<bool>(ioPinKey))
            {
                return message.Get<bool>(ioPinKey);
            }
            return null;
        }

        /// <summary>
        /// A report passes only when Generated_Utc is set and lies no more than 14 days after the
        /// current UTC time; past times of any age pass.
        /// </summary>
        private bool isValidReportDate(LocationReport report)
        {
            if (report.Generated_Utc == null)
            {
                return false;
            }

            // no "hardware time" more than 14 days in the future
            if (report.Generated_Utc.Value > DateTime.UtcNow.AddDays(MAX_DAYS_REPORT_DATE_FUTURE_OFFSET))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Pulls a hardware time that is slightly ahead back to the receive time and recomputes the
        /// local time, returning true only when it changed something. Received 10:00 with generated
        /// 10:05 is 5 minutes ahead and becomes 10:00; 10:00:30 is only 0.5 minutes ahead and stays
        /// unchanged.
        /// </summary>
        private bool doAdvanceTimestampAdjustment(LocationReport lr, QuariVan.EF.Device device)
        {
            if (lr.DateTime_Received != null)
            {
                if (lr.Generated_Utc != null)
                {
                    // Times equal to or earlier than the receive time are never changed, however
                    // far in the past they lie.
                    if (lr.Generated_Utc.Value > lr.DateTime_Received.Value)
                    {
                        var timeDifference = lr.Generated_Utc.Value.Subtract(lr.DateTime_Received.Value);
                        double diffMinutes = timeDifference.TotalMinutes;

                        // Both bounds are exclusive: offsets of exactly 1 minute or exactly 20160
                        // minutes are kept as they are, and the larger ones then fail
                        // isValidReportDate.
                        if (   (diffMinutes > ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE) 
                            && (diffMinutes < ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE))
                        {
                            // The stored local time is rebuilt from the clamped UTC time so the
                            // two stay consistent.
                            lr.Generated_Utc = lr.DateTime_Received.Value;
                            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
                            return true;
                        }
                    }
                }
            };
            // No caller shown uses the return value; the adjustment matters only through the
            // fields it changes.
            return false;
        }

        /// <summary>
        ///  Map Protocol Type into The Device Protocol Table after Identifying it
        /// </summary>
        public void checkDeviceProtocolProperty(QuariVan.EF.Device device)
        {
            // Any non-empty protocol is left alone, so only a device with no protocol yet is set
            // to TramigoFCTv1.
            if (!string.IsNullOrEmpty(device.protocol))
                return;
            string deviceProtocol = DeviceProtocol.TramigoFCTv1;
            // The repository is updated first and then the in-memory device, so later calls in
            // this process see the value and skip the write.
            _deviceRepository.setDeviceProtocol(device.ID, deviceProtocol);
            device.protocol = deviceProtocol;
        }

        /// <summary>
        /// Turns an Input1 on or off report into an ignition on (type 5) or off (type 6) event when
        /// the device's ignition source is input1 or not configured. Reports for other pins or
        /// sources are left untouched.
        /// </summary>
        private void isIgnitionInput(LocationReport lr)
        {
            var extRep = lr.ExtendedReportCore;
            if (extRep == null)
                extRep = new ExtendedReport();
            var obj = extRep.GetDataObject();

            // These read the lower-case "IoPin" and "IoPinState" entries written by saveIoMessage,
            // so only reports carrying those entries can match.
            bool ioPinIsInput1 = (obj["IoPin"]?.ToString().ToLower() == "input1") ? true : false;
            bool ioStatePinIsOff = (obj["IoPinState"]?.ToString().ToLower() == "false") ? true : false;
            bool ioStatePinIsOn = (obj["IoPinState"]?.ToString().ToLower() == "true") ? true : false;
            // The ignition source comes from the device's control-center record; a missing record
            // or empty source counts as "input1".
            var source = _controlCenterRepository.getByDeviceId(lr.Device_ID)?.GetIgnitionSource();
            if (string.IsNullOrEmpty(source))
            {
                source = "input1";
            }

            // With source "shock_sensor", an Input1 change stays a plain input report of type 22
            // or 23.
            bool isIgnitionOn = ioPinIsInput1 && ioStatePinIsOn && (source == "input1");
            bool isIgnitionOff = ioPinIsInput1 && ioStatePinIsOff && (source == "input1");
            if (isIgnitionOn)
            {
                lr.HeaderString = $"Ignition On (Input1)";
                lr.Type = 5;
            }
            else if (isIgnitionOff)
            {
                lr.HeaderString = $"Ignition Off (Input1)";
                lr.Type = 6;
            }
        }

        /// <summary>
        /// Reclassifies a shock-sensor report from its "Event" entry. With ignition source
        /// "shock_sensor", event 1 becomes Ignition On (5) and event 0 Ignition Off (6); otherwise
        /// they become Motion Threshold On (7) and Off (8). Other events are left as they are.
        /// </summary>
        private void isSensorEvent(LocationReport lr)
        {
            var extRep = lr.ExtendedReportCore;
            if (extRep == null)
                extRep = new ExtendedReport();
            var obj = extRep.GetDataObject();

            // The event comes back out of extended data as text, so a missing or non-numeric entry
            // leaves both moving flags false.
            var evnt = obj["Event"]?.ToString();
            int i = -1;
            bool isNumber = int.TryParse(evnt, out i);
            bool isNotMoving = false;
            bool isMoving = false;
            if (isNumber) {
                isMoving = (i == 1);
                isNotMoving = (i == 0);
            }

            // As in isIgnitionInput, a missing record or empty source counts as "input1", which
            // sends events 0 and 1 to the motion-threshold branches.
            var source = _controlCenterRepository.getByDeviceId(lr.Device_ID)?.GetIgnitionSource();
            if (string.IsNullOrEmpty(source))
            {
                source = "input1";
            }

            // Only the exact source string "shock_sensor" turns motion events into ignition
            // events.
            bool isIgnitionOn = isMoving && (source == "shock_sensor");
            bool isIgnitionOff = isNotMoving && (source == "shock_sensor");
            if (isIgnitionOn)
            {
                lr.HeaderString = $"Ignition On (Shock Sensor)";
                lr.Type = 5;
            }
            else if (isIgnitionOff)
            {
                lr.HeaderString = $"Ignition Off (Shock Sensor)";
                lr.Type = 6;
            }
            else if (isMoving)
            {
                lr.HeaderString = $"Motion Threshold On";
                lr.Type = 7;
            }
            else if (isNotMoving)
            {
                lr.HeaderString = $"Motion Threshold Off";
                lr.Type = 8;
            }
        }
    
        /// <summary>
        /// Tracks IoPin9 per device in the local cache and returns its new value only when it
        /// differs from the cached one. It returns null when the property is absent, when this is
        /// the first value seen for the device, or when the value is unchanged.
        /// </summary>
        private bool? checkPowerCutChanged(QuariVan.EF.Device device, FCTProcessedData message, FCTTMReceivedData received)
        {
            // Without IoPin9 in the message the cache is neither read nor updated.
            if (!message.HasProperty<bool>(PIN_POWER_DISCONNECTED_EVENT))
            {
                return null;
            }

            var deviceId = device.ID;
            string key = string.Format(CACHE_KEY_POWER_DISCONNECTED_EVENT, deviceId);
            var currentValue = message.Get<bool>(PIN_POWER_DISCONNECTED_EVENT);
            // The first value seen only seeds the cache, so no power-cut report comes from a
            // device's first IoPin9 message in this cache's lifetime.
            if (!_localCache.HasKey(key))
            {
                _localCache.Cache<bool>(key, currentValue);
                return null;
            }
            // Equal values mean no transition, and the cache does not need rewriting.
            var previosValue = _localCache.Get<bool>(key);
            if (previosValue == currentValue)
            {
                return null;
            }
            // The cache is updated before returning, so the same transition is reported once;
            // sequence true, false, false yields false once and then null.
            _localCache.Cache<bool>(key, currentValue);
            return currentValue;
        }    
    }
}
