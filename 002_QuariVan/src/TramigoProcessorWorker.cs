/*
 * Decodes each ingress packet with TramigoProcessor.ProcessData, finds or creates the sending
 * device, and turns the decoded fields into a LocationReport that is saved through the repository.
 * The decoded Type field picks the save path. After saving, reports with no time or a time more
 * than three days ahead are soft-deleted, reports from selected devices go through the GPS jump
 * check, and the rest are published to the message queue. Each save path starts with
 * mapLocationReport for the shared header and time fields, then fills its own core object and an
 * ExtendedReport key/value bag. Between messages the class carries forward only the last IO state
 * per device, kept in the local cache to detect which input changed.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Cryptography;
using QuariVan.EF;
using System.Threading.Tasks;

namespace QuariVan
{
    /// <summary>
    /// ProcessAsync is the only public entry point. Every other member is a private step that it
    /// reaches through process.
    /// </summary>
    internal sealed class TramigoProcessorWorker
    {
        /// <summary>
        /// Prefix of the local cache key that holds a device's previous decoded message. The device
        /// ID is appended, so each device has one slot.
        /// </summary>
        const string DEVICE_M2MV2_EXTENDED_REPORT_PREFIX = "device_m2mv2_ext_";
        /// <summary>
        /// Lower bound, in minutes, of how far Generated_Utc may sit ahead of the receive time
        /// before mapLocationReport pulls it back to the receive time.
        /// </summary>
        const int ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE = 1;
        /// <summary>
        /// Upper bound for the same adjustment: 20160 minutes is 14 days. A timestamp further ahead
        /// than this is left unchanged rather than clamped.
        /// </summary>
        const int ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE = 20160;
        /// <summary>
        /// Marker text that the decoder puts in landmark fields. Any landmark containing it is
        /// stored as null instead.
        /// </summary>
        const string NO_LANDMARK = "(Landmarks not loaded)";
        /// <summary>
        /// Header given to BLE accessory events whose bytes do not show a recognised door or light
        /// change.
        /// </summary>
        const string BLE_ACCESSORY_EVENT_HEADER = "BLE Accessory Event";

        private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
        /// <summary>
        /// Stores the previous decoded message per device under DEVICE_M2MV2_EXTENDED_REPORT_PREFIX
        /// plus the device ID. mapIoStatesExtendedReportToType uses it to diff IO bits.
        /// </summary>
        private readonly QuariVan.EFCache.ICache _localCache;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILocationReportRepository _locationReportRepository;
        private readonly ICanbusParameterRepository _canbusParameterRepository;
        private readonly ICanbusReportDetailRepository _canbusReportDetailRepository;
        private readonly IIgnitionPeriodService _ignitionPeriodService;
        private readonly ICheckIsGpsJump _checkIsGpsJump;
        private readonly IMQ _mq;
        private readonly NLog.ILogger _logger;
        /// <summary>
        /// IANA zone name used by the Helper conversions when the device has no usable TimeZone of
        /// its own.
        /// </summary>
        private readonly string _defaultDeviceTimezone;
        // Empty set = check every device. Populated = only listed devices are checked.
        private readonly HashSet<int> _gpsJumpCheckDeviceIds;
        // Default on. Set TramigoCanbusVehicleDataEnabled=false to skip updateCanbusVehicleData.
        private readonly bool _canbusVehicleDataEnabled;

        /// <summary>
        /// Only stores dependencies and reads three settings. The M2M parsing switch is not read
        /// here; saveToDatabase reads it from _config on every message.
        /// </summary>
        public TramigoProcessorWorker(Microsoft.Extensions.Configuration.IConfiguration config, QuariVan.EFCache.ICache localCache, IDeviceRepository deviceRepository, ILocationReportRepository locationReportRepository, ICanbusParameterRepository canbusParameterRepository, ICanbusReportDetailRepository canbusReportDetailRepository, IIgnitionPeriodService ignitionPeriodService, ICheckIsGpsJump checkIsGpsJump, IMQ mq, NLog.ILogger logger)
        {
            _config = config;
            _localCache = localCache;
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _canbusParameterRepository = canbusParameterRepository;
            _canbusReportDetailRepository = canbusReportDetailRepository;
            _ignitionPeriodService = ignitionPeriodService;
            _checkIsGpsJump = checkIsGpsJump;
            _mq = mq;
            _logger = logger;
            // A missing DefaultDeviceTimezone key falls back to Etc/UTC.
            _defaultDeviceTimezone = config["DefaultDeviceTimezone"] ?? "Etc/UTC";
            // Parsed once, so a change to TramigoGpsJumpCheckDeviceIds only takes effect when a
            // new worker is built.
            _gpsJumpCheckDeviceIds = parseDeviceIds(config["TramigoGpsJumpCheckDeviceIds"]);
            bool canbusVehicleDataEnabled;
            // The value is false only when the setting parses as false. A missing, empty or
            // unparsable value (e.g. "no") makes TryParse fail, and the negation turns that into
            // true.
            _canbusVehicleDataEnabled = !bool.TryParse(config["TramigoCanbusVehicleDataEnabled"], out canbusVehicleDataEnabled) || canbusVehicleDataEnabled;
        }

        /// <summary>
        /// Splits on commas and spaces and keeps every piece that parses as an int. Example: "12,
        /// 7,x,12" gives {12, 7}: "x" is skipped silently and the repeated 12 collapses. Null or
        /// blank input gives an empty set, which checkGpsJump treats as "check every device".
        /// </summary>
        private static HashSet<int> parseDeviceIds(string value)
        {
            var result = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(value))
                return result;
            foreach (var part in value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(part, out var id))
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Runs all the work synchronously and returns an already completed task. Because process
        /// catches every exception, the returned task never faults.
        /// </summary>
        public Task ProcessAsync(TramigoIngressMessage item)
        {
            process(item);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Order matters: the report must be saved before the date check, because soft delete needs
        /// the database ID, and before publishing, so that published reports carry their ID. Any
        /// exception ends this message only; it is logged and the next message is processed
        /// normally.
        /// </summary>
        private void process(TramigoIngressMessage item)
        {
            try
            {
                // Null is passed for the first constructor argument; only the raw bytes are given
                // to the decoder.
                var data = new TMClientReceivedData(null, item.Data);
                var processed = TramigoProcessor.ProcessData(data);
                // Nothing is stored when the decoder returns null, no sender, or no content
                // object.
                if (processed == null || string.IsNullOrEmpty(processed.SenderID) || processed.ContentObject == null)
                    return;

                // The sender ID is normalised into the IMEI format used as the device lookup key.
                var imei = Helper.getFormattedImei(processed.SenderID, EDeviceType.TramigoSatPro);
                // The device is looked up or created before the ping check, so even a ping
                // registers an unknown device.
                var device = _deviceRepository.getOrAddDevice(imei, EDeviceType.TramigoSatPro);
                if (device == null)
                    return;

                // Ping packets stop here, after the device lookup but before any report is saved
                // or published.
                if (processed.HasProperty<bool>("IsPing"))
                    return;

                var lrs = saveToDatabase(device, processed);
                doCheckInvalidDate(lrs);
                // Runs on every saved report, including ones just soft-deleted for a bad date.
                checkGpsJump(lrs);
                // Reports soft-deleted above are skipped again here through isInvalidDate. Reports
                // flagged by the GPS jump check are still published.
                publishLocationReports(device, lrs);
            }
            catch (ArgumentException ex)
            {
                // Packets that match the console byte pattern are dropped without logging when
                // decoding throws ArgumentException.
                if (isConsoleMessage(item.Data))
                    return;

                // Other ArgumentExceptions log only the message. The general handler below logs
                // the full exception text, including the stack trace.
                _logger.Error(string.Format("Failed process data from {0}: {1}", item.RemoteEndPoint, ex.Message));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed process data from {0}: {1}", item.RemoteEndPoint, ex.ToString()));
            }
        }

        /// <summary>
        /// Checks a marker byte at a fixed offset for two leading byte values: offset 19 when the
        /// first byte is 0x04, offset 14 when it is 0x02. The length guards keep both indexes in
        /// range. Null or empty data is never treated as a console message.
        /// </summary>
        private static bool isConsoleMessage(byte[] data)
        {
            if (data == null || data.Length == 0)
                return false;
            return (data[0] == 0x04 && data.Length >= 20 && data[19] == 0x32) || 
                   (data[0] == 0x02 && data.Length >= 15 && data[14] == 0x32);
        }

        /// <summary>
        /// Nothing is published when no queue was injected. A failure while publishing stops the
        /// remaining reports in the list; it is logged here and never reaches process.
        /// </summary>
        private void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            try
            {
                if (_mq == null)
                    return;

                foreach(var lr in lrs)
                {
                    // Applies the same date rule as doCheckInvalidDate, so soft-deleted reports
                    // are never sent.
                    if (lr == null || isInvalidDate(lr))
                        continue;
                    _mq.PublishMessage(device, lr);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Publish message failed: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Soft-deletes by ID through the repository. The LocationReport objects in the list are
        /// not changed, so later steps still see them.
        /// </summary>
        private void doCheckInvalidDate(List<LocationReport> lrs)
        {
            //1. Check invalid date
            foreach (var lr in lrs)
            {
                if (isInvalidDate(lr))
                {
                    _locationReportRepository.softDelete(lr.ID);
                    continue;
                }
            }
        }

        /// <summary>
        /// Sets DeleteFlag only on the in-memory report object; this method makes no repository
        /// call itself.
        /// </summary>
        private void checkGpsJump(List<LocationReport> lrs)
        {
            foreach (var lr in lrs)
            {
                // Only listed devices are checked when the list is not empty.
                if (_gpsJumpCheckDeviceIds.Count > 0 && !_gpsJumpCheckDeviceIds.Contains(lr.Device_ID))
                    continue;
                // isValid returns a nullable bool. Only an explicit false marks the report; null
                // (no verdict) leaves it as is.
                var is_valid = _checkIsGpsJump.isValid(lr.Device_ID, lr);
                if (is_valid != null && is_valid == false)
                {
                    lr.DeleteFlag = true;
                }
            }
        }

        /// <summary>
        /// Invalid means no local time at all, or a local time more than three days after
        /// DateTime.Now. Example: a report dated 4 days ahead is invalid; one dated 2 days ahead,
        /// or any past date, is kept.
        /// </summary>
        private bool isInvalidDate(LocationReport lr)
        {
            if (!lr.DateTime_Actual.HasValue)
                return true;
            var timespan = lr.DateTime_Actual.Value - DateTime.Now;
            if (timespan.TotalDays > 3)
                return true;
            return false;
        }

        /// <summary>
        /// Returns at most one report per message. The list is empty when the decoded data has no
        /// Type, or for a CANBUS message that carries only vehicle data. An empty list makes every
        /// later step in process do nothing.
        /// </summary>
        private List<LocationReport> saveToDatabase(Device device, TramigoProcessedData processed)
        {
            var lrs = new List<LocationReport>();
            if (processed.HasProperty<int>("Type"))
            {
                // The int is cast straight to the enum. Values not listed in any case, including
                // ones with no enum name, fall to the default branch and are stored as info
                // reports.
                switch ((EReportType)processed.Get<int>("Type"))
                {
                    case EReportType.Info:
                        {
                            var lr = saveInfoReport(device, processed);
                            lrs.Add(lr);
                            break;
                        }
                    case EReportType.Canbus:
                        {
                            var msgId = processed.Get<int>("MsgID");
                            // The message ID decides between stored CANBUS stream data and a
                            // vehicle data update. An ID matching neither does nothing and adds no
                            // report.
                            if (CanbusConstants.HasCanbusData(msgId))
                            {
                                var lr = saveCanbusReport(device, processed);
                                lrs.Add(lr);
                            }
                            else if (CanbusConstants.HasVehicleData(msgId) && _canbusVehicleDataEnabled)
                            {
                                updateCanbusVehicleData(device, processed);
                            }

                            break;
                        }
                    case EReportType.Trip:
                        {
                            var lr = saveTripReport(device, processed);
                            lrs.Add(lr);
                            break;
                        }
                    case EReportType.M2M:
                    case EReportType.TLD:
                    case EReportType.TLDStart:
                    case EReportType.TLDPeriodic:
                    case EReportType.TLDEnd:
                    case EReportType.Heartbeat:
                        {
                            // Only the exact setting value "m2m" selects the compact M2M table.
                            // Any other value, or a missing key, maps the packet onto a main
                            // report instead.
                            if (_config["ServiceTramigo:M2Mv1Parsing"] == "m2m")
                            {
                                var lr = saveM2mReport(device, processed);
                                lrs.Add(lr);
                            }
                            else
                            {
                                var lr = saveM2mLrReport(device, processed);
                                lrs.Add(lr);
                            }
                            break;
                        }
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
                        {
                            var lr = saveMainReport(device, processed);
                            lrs.Add(lr);
                            break;
                        }
                    default:
                        {
                            var lr = saveInfoReport(device, processed);
                            lrs.Add(lr);
                            break;
                        }
                }
            }

           

            return lrs;
        }

        /// <summary>
        /// Fills the fields every report type shares. The timestamp rules are: UtcTimestamp wins
        /// over Timestamp because it is applied second; with neither, the current UTC time is used.
        /// A time up to 14 days in the future is then clamped to the receive time.
        /// </summary>
        private void mapLocationReport(Device device, TramigoProcessedData processed, LocationReport lr)
        {
            lr.Device_ID = device.ID;
            // Set before any timestamp logic, so the future-time check below always has a receive
            // time to compare against.
            lr.DateTime_Received = DateTime.UtcNow;
            lr.Sequence = processed.SequenceNumber;

            if (processed.HasProperty<int>("Type"))
                lr.Type = processed.Get<int>("Type");

            if (processed.HasProperty<string>("HeaderString"))
            {
                lr.HeaderString = processed.Get<string>("HeaderString");
                locationReportTypeToHeaderString(lr);
            }

            if (processed.HasProperty<bool>("IsOldPositionFlag"))
                lr.IsOldPositionFlag = processed.Get<bool>("IsOldPositionFlag");

            if (processed.HasProperty<string>("OtherInfo"))
                lr.OtherInfo = processed.Get<string>("OtherInfo");

            if (processed.HasProperty<DateTime>("Timestamp"))
            {
                lr.DateTime_Actual = processed.Get<DateTime>("Timestamp");
                // The device sends local time, so UTC is derived from it using the device's zone,
                // or the default zone when the device has none.
                lr.Generated_Utc = Helper.ConvertLocalToUtc(lr.DateTime_Actual.Value, device.TimeZone, _defaultDeviceTimezone);
            }

            if (processed.HasProperty<DateTime>("UtcTimestamp"))
            {
                lr.Generated_Utc = processed.Get<DateTime>("UtcTimestamp");
                // Running after the Timestamp block means a packet carrying both keeps the UTC
                // value and recomputes local time from it.
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            }

            // With no timestamp in the packet, the receive moment stands in as the generation
            // time.
            if (lr.DateTime_Actual == null && lr.Generated_Utc == null)
            {
                lr.Generated_Utc = DateTime.UtcNow;
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            }

            if (lr.DateTime_Received != null)
            {
                if (lr.Generated_Utc != null)
                {
                    // Example: generated 10 minutes after receipt is more than 1 and less than
                    // 20160, so it becomes the receive time and local time is recomputed. Exactly
                    // 1 minute ahead, or 15 days ahead, is left unchanged. Past times are never
                    // adjusted.
                    if (lr.Generated_Utc.Value > lr.DateTime_Received.Value)
                    {
                        var timespan = lr.Generated_Utc.Value.Subtract(lr.DateTime_Received.Value);
                        var diffMinutes = timespan.TotalMinutes;
                        if (diffMinutes > ADJUST_REPORT_TIMESTAMP_IF_MORE_THAN_MINUTES_IN_THE_FUTURE)
                        {
                            if (diffMinutes < ADJUST_REPORT_TIMESTAMP_IF_LESS_THAN_MINUTES_IN_THE_FUTURE)
                            {
                                lr.Generated_Utc = lr.DateTime_Received;
                                lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an info report: shared fields, then details, subtype and every simple decoded
        /// property copied into the extended bag. It saves the report before returning it, so the
        /// ID is set by the time it is logged.
        /// </summary>
        private LocationReport saveInfoReport(Device device, TramigoProcessedData processed)
        {
            var lr = new LocationReport();
            var er = new ExtendedReport();
            var info = new InfoReport();

            mapLocationReport(device, processed, lr);
            // mapInfoReportSubType calls mapExtendedReport again on the same bag, so these keys
            // are added twice; ExtendedReport.AddData decides how a repeated key is handled.
            mapExtendedReport(device, processed, lr, er);

            if (processed.HasProperty<string>("Info_Details"))
            {
                info.Info_Details = processed.Get<string>("Info_Details");
                // Details of 1500 characters or more stay on the info core but are not copied into
                // the extended bag.
                if (!string.IsNullOrEmpty(info.Info_Details) && info.Info_Details.Length < 1500)
                {
                    er.AddData("Info_Details", info.Info_Details);
                }
            }

            lr.InfoReportCore = info;
            // Runs after mapLocationReport, so a SubType replaces the header set from
            // HeaderString.
            mapInfoReportSubType(device, processed, lr, er);
            // Adds every remaining primitive, string and DateTime property of the packet, so most
            // decoded fields reach the extended bag even without a dedicated mapping.
            mapAllPropToExtendedReport(device, processed, lr, er);

            VersionReply.Apply(info.Info_Details, lr, er);

            // Attaches the bag only when it holds data. mapInfoReportSubType may already have
            // attached the same object.
            if (er.HasData())
                lr.ExtendedReportCore = er;

            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));

            return lr;
        }

        /// <summary>
        /// Saves a CANBUS report whose extended bag holds the OBD timestamp and one numbered group
        /// of keys per unused data item. A readable summary of those items is appended to
        /// Info_Details. After saving, one detail row is written per decoded data stream.
        /// </summary>
        private LocationReport saveCanbusReport(Device device, TramigoProcessedData processed)
        {
            var lr = new LocationReport();
            var er = new ExtendedReport();
            var cr = new CanbusReport();

            mapLocationReport(device, processed, lr);
            mapExtendedReport(device, processed, lr, er);

            if (processed.HasProperty<string>("Info_Details"))
            {
                cr.Info_Details = processed.Get<string>("Info_Details");
            }

            if (processed.HasProperty<int>("ClassID"))
            {
                cr.class_id = processed.Get<int>("ClassID");
            }

            if (processed.HasProperty<string>("ClassName"))
            {
                cr.class_name = processed.Get<string>("ClassName");
            }

            lr.CanbusReportCore = cr;

            var ext = new ExtendedReport();
            // The report's extended bag is this new object, ext. The extended fields filled above
            // are not part of it.
            lr.ExtendedReportCore = ext;

            if (processed.HasProperty<DateTime>("ObdUtcTimestamp"))
            {
                var obdUtcTs = processed.Get<DateTime>("ObdUtcTimestamp");
                ext.AddData("ObdUtcTimestamp", obdUtcTs.ToString());
            }

            var extraCanbusData = new List<string>();
            // Items are numbered from 1 in list order. Example: two items give
            // ExtraCanbusDataId1/Name1/… and ExtraCanbusDataId2/Name2/….
            if (processed.HasProperty("UnusedCanbusData"))
            {
                var unusedCanbusData = processed.Get<List<ExpandoObject>>("UnusedCanbusData");
                var no = 1;
                foreach (var unused in unusedCanbusData)
                {
                    var obj = new ProcessedData();
                    obj.ContentObject = unused;
                    string name = null;
                    string hex = null;
                    if (obj.HasProperty<short>("UnusedDataId"))
                    {
                        var n = obj.Get<short>("UnusedDataId");
                        ext.AddData(string.Format("ExtraCanbusDataId{0}", no), n.ToString());
                        // The numeric ID is the summary name only until a name string is found;
                        // UnusedDataName replaces it below.
                        name = n.ToString();
                    }
                    if (obj.HasProperty<string>("UnusedDataName"))
                    {
                        var n = obj.Get<string>("UnusedDataName");
                        ext.AddData(string.Format("ExtraCanbusDataName{0}", no), n);
                        name = n;
                    }
                    if (obj.HasProperty<int>("UnusedDataLength"))
                    {
                        var l = obj.Get<int>("UnusedDataLength");
                        ext.AddData(string.Format("ExtraCanbusDataLength{0}", no), l.ToString());
                    }
                    if (obj.HasProperty<string>("UnusedDataHexValue"))
                    {
                        var n = obj.Get<string>("UnusedDataHexValue");
                        ext.AddData(string.Format("ExtraCanbusDataHexValue{0}", no), n);
                        hex = n;
                    }
                    if (obj.HasProperty<string>("UnusedDataValue"))
                    {
                        var n = obj.Get<string>("UnusedDataValue");
                        // UnusedDataValue writes to the same HexValue key as UnusedDataHexValue
                        // and replaces hex, so when both exist the plain value wins in the
                        // summary.
                        ext.AddData(string.Format("ExtraCanbusDataHexValue{0}", no), n);
                        hex = n;
                    }

                    // An item with neither a name nor a value still adds an entry, rendered as ":
                    // ".
                    extraCanbusData.Add(string.Format("{0}: {1}", name, hex));

                    no++;
                }
            }

            if (extraCanbusData.Count > 0)
            {
                string joinDetails = string.Join(", ", extraCanbusData.ToArray());
                // Example: details "X" and items "A: 1F", "B: 20" give "X, A: 1F, B: 20".
                // String.Join treats a null Info_Details as empty, giving ", A: 1F, B: 20".
                string details = string.Join(", ", new string[] { cr.Info_Details, joinDetails });
                cr.Info_Details = details;
            }

            // The report is saved before the detail rows, which are written against the same
            // CanbusReport object.
            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport (CANBUS) Processed: {0}", lr.ID));

            //save canbus_report_detail table
            saveCanbusReportDetail(device, processed, lr, cr);

            return lr;
        }

        /// <summary>
        /// Writes one detail row per entry of CanbusData, linked to its parameter record, which is
        /// found or created by stream ID, description, unit and undefined bytes. Only
        /// ArgumentException is handled here. Any other failure, such as a cast on a missing or
        /// differently typed field, propagates to process after the rows already written.
        /// </summary>
        private void saveCanbusReportDetail(Device device, TramigoProcessedData processed, LocationReport lr, CanbusReport cr)
        {
            //{"MsgID":4281,"CanbusData":[{"DataStreamID":264,"DataStreamDescription":"Comp Intake Air Temperature",
            //"DataStreamValue":"000A","UnusedBytes":null,"DataStreamUnit":"Degree Celcius","UndefinedBytes":null,
            //"DataStreamValueConverted":-39}]}
            try
            {
                var canbusData = (List<ExpandoObject>)processed.GetContentField("CanbusData");
                if (canbusData == null)
                    return;

                foreach (IDictionary<string, object> eo in canbusData)
                {
                    // The explicit casts require the decoder to supply these exact runtime types
                    // (UInt16, string, double). Unboxing to a different numeric type throws.
                    UInt16 dataStreamID = (UInt16)eo["DataStreamID"];
                    string dataStreamDesc = (string)eo["DataStreamDescription"];
                    string dataStreamUnit = (string)eo["DataStreamUnit"];
                    double dataStreamValConverted = (double)eo["DataStreamValueConverted"];
                    string undefinedBytes = (string)eo["UndefinedBytes"];

                    var canbusParam = _canbusParameterRepository.getOrAddCanbusParameter(dataStreamID, dataStreamDesc, dataStreamUnit, undefinedBytes, _logger);

                    // Precedence for the row time: the packet's OBD UTC time, then the report's
                    // Generated_Utc, then its receive time. The choice is the same for every row
                    // of a packet.
                    DateTime? timestampUtc = processed.HasProperty<DateTime>("ObdUtcTimestamp") ? processed.Get<DateTime>("ObdUtcTimestamp") : (lr.Generated_Utc != null ? lr.Generated_Utc : lr.DateTime_Received);
                    _canbusReportDetailRepository.addCanbusReportDetail(cr, canbusParam, dataStreamValConverted,
                        device.ID, timestampUtc);
                }
            }
            catch (ArgumentException ex)
            {
                _logger.Error(string.Format("Failed process canbus data detail: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Copies vehicle identity values onto the device row. ID 1 is the VIN, 2 the registration
        /// country, 3 the connection state; other IDs are ignored. A value missing from the packet
        /// is passed as an empty string, and for a repeated ID the last value wins.
        /// </summary>
        private void updateCanbusVehicleData(Device device, TramigoProcessedData processed)
        {
            var vin = "";
            var regCountry = "";
            var connectionState = "";

            // VehicleData must be present: the loop runs over it without a null check, and a
            // failure here ends the message in process's general handler.
            var vehicleData = (List<ExpandoObject>)processed.GetContentField("VehicleData");
            foreach (dynamic data in vehicleData)
            {
                UInt16 id = (UInt16)data.VehicleDataID;
                string value = (string)data.VehicleDataValue;
                if (id == 1)
                    vin = value;
                else if (id == 2)
                    regCountry = value;
                else if (id == 3)
                    connectionState = value;
            }

            _deviceRepository.updateDeviceVehicleData(device.ID, vin, regCountry, connectionState, _logger);
        }

        /// <summary>
        /// Copies info-report extras into the bag and attaches it when non-empty. It also calls
        /// both analog and general extended mappers on the same bag, so saveInfoReport's earlier
        /// mapExtendedReport call is repeated here.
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

            // The driver pair is added only when both keys exist and the ID is non-empty. A name
            // without an ID is dropped.
            if (processed.HasProperty<string>("DriverName") && processed.HasProperty<string>("DriverID"))
            {
                var driverName = processed.Get<string>("DriverName");
                var driverId = processed.Get<string>("DriverID");
                if (!String.IsNullOrEmpty(driverId))
                {
                    er.AddData("DriverName", driverName);
                    er.AddData("DriverID", driverId);
                }
            }

            if (processed.HasProperty<string>("Firmware"))
            {
                er.AddData("Firmware", (string)processed.Get<string>("Firmware"));
            }

            if (processed.HasProperty<string>("LocationDirectoryName"))
            {
                er.AddData("LocationDirectoryName", (string)processed.Get<string>("LocationDirectoryName"));
            }

            if (processed.HasProperty<string>("LocationDirectoryVersion"))
            {
                er.AddData("LocationDirectoryVersion", (string)processed.Get<string>("LocationDirectoryVersion"));
            }

            if (processed.HasProperty<string>("LanguageFileName"))
            {
                er.AddData("LanguageFileName", (string)processed.Get<string>("LanguageFileName"));
            }

            if (processed.HasProperty<string>("LanguageFileVersion"))
            {
                er.AddData("LanguageFileVersion", (string)processed.Get<string>("LanguageFileVersion"));
            }

            // GSM was already added from the same property earlier in this method; the repeat is
            // handled by ExtendedReport.AddData.
            if (processed.HasProperty<string>("GSM"))
            {
                er.AddData("GSM", (string)processed.Get<string>("GSM"));
            }

            if (processed.HasProperty<string>("IMEI"))
            {
                er.AddData("IMEI", (string)processed.Get<string>("IMEI"));
            }

            if (processed.HasProperty<string>("IMSI"))
            {
                er.AddData("IMSI", (string)processed.Get<string>("IMSI"));
            }

            // Runs after the string GPS/GSM/Battery values, so mapExtendedReport's numeric signal
            // and battery levels go to the same keys afterwards.
            mapAnalogExtendedReport(device, processed, lr, er);
            mapExtendedReport(device, processed, lr, er);

            if (er.HasData())
                lr.ExtendedReportCore = er;
        }

        /// <summary>
        /// Copies analog readings into the bag. AnalogDataV is kept as volts and also stored as
        /// AnalogData in millivolts.
        /// </summary>
        private void mapAnalogExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            //'Analog+ parsing code
            if (processed.HasProperty<string>("Analog"))
            {
                er.AddData("Analog", processed.Get<string>("Analog"));
            }

            //'Analog+
            if (processed.HasProperty<string>("AnalogDataVUnit"))
            {
                er.AddData("AnalogDataVUnit", processed.Get<string>("AnalogDataVUnit"));
            }

            //'Analog+
            if (processed.HasProperty<string>("AnalogPercentage"))
            {
                er.AddData("AnalogPercentage", processed.Get<string>("AnalogPercentage"));
            }
            //'Analog+
            if (processed.HasProperty<string>("AnalogFuelUnit"))
            {
                er.AddData("AnalogFuelUnit", processed.Get<string>("AnalogFuelUnit"));
            }

            //'Analog+
            float temp;
            // float.TryParse uses the current culture, so the decimal separator must match the
            // server's culture; unparsable text is skipped.
            if (processed.HasProperty<string>("AnalogDataV")
                && float.TryParse(processed.Get<string>("AnalogDataV"), out temp))
            {
                // Example: "3.4567" parses to 3.4567, and 3.4567 × 1000 = 3456.7 rounds to 3457,
                // stored as AnalogData "3457".
                var data = (float)Math.Round(temp * 1000);
                er.AddData("AnalogDataV", temp.ToString());
                er.AddData("AnalogData", data.ToString());
            }

            //'Analog+
            if (processed.HasProperty<uint>("AnalogData"))
            {
                // A uint AnalogData property adds the same key again after the one derived from
                // AnalogDataV, if both exist.
                er.AddData("AnalogData", processed.Get<uint>("AnalogData").ToString());
            }

            //'Analog+
            if (processed.HasProperty<string>("AnalogFuel")
                && float.TryParse(processed.Get<string>("AnalogFuel"), out temp))
            {
                er.AddData("AnalogFuel", temp.ToString());
            }
        }

        //'Determine input on off
        private void mapIoStatesExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            // Copies the raw input number and each input/output byte as decimal text, without
            // interpreting them.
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
        /// Decides whether an input report is really an input-on or input-off event, and for which
        /// input. BLE events are handled first. Next comes an explicit input number, and last the
        /// per-device cache diff. Only the cache path reads or writes the cache; the earlier
        /// returns leave the cache untouched.
        /// </summary>
        private void mapIoStatesExtendedReportToType(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            // BLE accessory events carry door or light state instead of an input number.
            if (processed.HasProperty<bool>("BleAccessoryEvent") && processed.Get<bool>("BleAccessoryEvent"))
            {
                mapBleAccessoryEventToType(processed, lr);
                return;
            }

            //If type is input on or input off then do the input no checking
            if ((lr.Type == 22 || lr.Type == 23) && processed.HasProperty<int>("IoInputNo"))
            {
                var inputNo = processed.Get<int>("IoInputNo");

                if (processed.HasProperty<byte>("IoInput" + inputNo.ToString()))
                {
                    if (processed.Get<byte>("IoInput" + inputNo.ToString()) > 0)
                    {
                        lr.Type = (int)EReportType.InputOn;
                        lr.HeaderString = string.Format("Input On (Input {0})", inputNo);
                    }
                    else
                    {
                        lr.Type = (int)EReportType.InputOff;
                        lr.HeaderString = string.Format("Input Off (Input {0})", inputNo);
                    }
                    return;
                }
            }

            string key = DEVICE_M2MV2_EXTENDED_REPORT_PREFIX + device.ID.ToString();
            int ioStates = 0;
            // -1 marks "no previous state". A cached message without IoStates also leaves it at
            // -1.
            int ioMask = -1;

            TramigoProcessedData prevIoTags = null;

            // Without IoStates nothing is cached, so the next message is still compared with the
            // last message that had IoStates.
            if (!processed.HasProperty<int>("IoStates"))
                return;

            prevIoTags = _localCache.Get<TramigoProcessedData>(key);
            if (prevIoTags != null && prevIoTags.HasProperty<int>("IoStates"))
            {
                ioMask = prevIoTags.Get<int>("IoStates");
            }

            if (processed.HasProperty<int>("IoStates"))
            {
                ioStates = processed.Get<int>("IoStates");
            }

            //We didn't store any state yet, so the diff will be 0
            int ioDiff = 0;
            // Example: cached 0b0101 and current 0b0100 give diff 0b0001. Input 1 changed, and its
            // bit is now 0, so the report becomes InputOff for Input 1.
            if (ioMask >= 0)
            {
                //Determined the diff to see which input has changed
                ioDiff = ioMask ^ ioStates;
            }

            //Replace the states with the current
            _localCache.Cache<TramigoProcessedData>(key, processed);

            //Only process if there is any diff
            if (ioDiff > 0)
            {
                // Bits are tested from input 1 upward and only the first changed input is
                // reported. Example: a diff of 0b0110 reports input 2 and ignores input 3.
                if ((ioDiff & 1) > 0)
                {
                    //Input 1
                    if (ioMask >= 0)
                    {
                        lr.Type = (ioStates & 1) > 0 ?
                          (int)EReportType.InputOn :
                          (int)EReportType.InputOff;

                        lr.HeaderString = (ioStates & 1) > 0 ?
                            "Input On (Input 1)" :
                            "Input Off (Input 1)";
                    }
                }
                else if ((ioDiff & 2) > 0)
                {
                    //Input 2
                    if (ioMask >= 0)
                    {
                        lr.Type = (ioStates & 2) > 0 ?
                            (int)EReportType.InputOn :
                            (int)EReportType.InputOff;

                        lr.HeaderString = (ioStates & 2) > 0 ?
                           "Input On (Input 2)" :
                           "Input Off (Input 2)";
                    }
                }
                else if ((ioDiff & 4) > 0)
                {
                    //Input 3
                    lr.Type = (ioStates & 4) > 0 ?
                        (int)EReportType.InputOn :
                        (int)EReportType.InputOff;

                    lr.HeaderString = (ioStates & 4) > 0 ?
                     "Input On (Input 3)" :
                     "Input Off (Input 3)";
                }
                else if ((ioDiff & 8) > 0)
                {
                    //Input 4
                    if (ioMask >= 0)
                    {
                        lr.Type = (ioStates & 8) > 0 ?
                            (int)EReportType.InputOn :
                            (int)EReportType.InputOff;

                        lr.HeaderString = (ioStates & 8) > 0 ?
                         "Input On (Input 4)" :
                         "Input Off (Input 4)";
                    }
                }
            }
            else
            {
                //If there is nothing cached previously
                //first time 
                //If by default the input 3 state is on then change the type to input on

                if ((ioStates & 4) > 0 && ioMask == -1)
                {
                    if ((ioStates & 4) > 0)
                    {
                        lr.Type = (int)EReportType.InputOn;

                        lr.HeaderString = "Input On (Input 3)";
                    }
                }
            }
        }

        /// <summary>
        /// Sets the report type from BLE accessory data. An explicit DoorOpen flag wins. Otherwise
        /// the sensor bytes are read, with a door change taking precedence over a light change;
        /// anything unrecognised becomes a plain Info report.
        /// </summary>
        private void mapBleAccessoryEventToType(TramigoProcessedData processed, LocationReport lr)
        {
            if (processed.HasProperty<bool>("DoorOpen"))
            {
                var doorOpen = processed.Get<bool>("DoorOpen");
                lr.Type = doorOpen ? (int)EReportType.DoorOpen : (int)EReportType.DoorClose;
                lr.HeaderString = doorOpen ? "Door Open (BLE)" : "Door Closed (BLE)";
                return;
            }

            // Both bytes are needed to tell what changed. If either is missing the event is stored
            // as Info under the BLE header.
            if (!processed.HasProperty<byte>("SensorBitState") || !processed.HasProperty<byte>("SensorBitChange"))
            {
                lr.Type = (int)EReportType.Info;
                lr.HeaderString = BLE_ACCESSORY_EVENT_HEADER;
                return;
            }

            var state = processed.Get<byte>("SensorBitState");
            var change = processed.Get<byte>("SensorBitChange");
            // Bits 2–3 of the state byte hold the magnetic value and bits 0–1 the light value. In
            // the change byte, bit 1 flags a magnetic change and bit 0 a light change.
            var magneticValue = (state & 0x0C) >> 2;
            var luxValue = state & 0x03;
            var magneticChanged = (change & 0x02) > 0;
            var luxChanged = (change & 0x01) > 0;
            // Only the values 1 and 2 are accepted; 0 and 3 fall through as not valid.
            var magneticStateValid = magneticValue == 0x02 || magneticValue == 0x01;
            var luxStateValid = luxValue == 0x02 || luxValue == 0x01;

            if (magneticChanged && magneticStateValid)
            {
                // Example: state 0x09 (0b1001) gives magnetic value 2 and light value 1. With
                // change 0x02 the report becomes DoorOpen, "Door Open (BLE)".
                var doorOpen = magneticValue == 0x02;
                lr.Type = doorOpen ? (int)EReportType.DoorOpen : (int)EReportType.DoorClose;
                lr.HeaderString = doorOpen ? "Door Open (BLE)" : "Door Closed (BLE)";
                return;
            }

            if (luxChanged && luxStateValid)
            {
                var lightDetected = luxValue == 0x02;
                lr.Type = lightDetected ? (int)EReportType.LightDetected : (int)EReportType.NoLight;
                lr.HeaderString = lightDetected ? "Light Detected (BLE)" : "No Light (BLE)";
                return;
            }

            lr.Type = (int)EReportType.Info;
            lr.HeaderString = BLE_ACCESSORY_EVENT_HEADER;
        }

        /// <summary>
        /// Copies numeric signal, battery, odometer, accessory, BLE sensor and temperature sensor
        /// fields into the bag as text, each only when present with the expected type.
        /// GpsSignalQuality, GsmSignalQuality and BatteryLevel go to the same GPS, GSM and Battery
        /// keys used elsewhere for the string forms.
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

            if (processed.HasProperty<byte>("SensorBitChange"))
            {
                er.AddData("SensorBitChange", processed.Get<byte>("SensorBitChange").ToString());
            }

            if (processed.HasProperty<ushort>("SensorBatteryMv"))
            {
                er.AddData("SensorBatteryMv", processed.Get<ushort>("SensorBatteryMv").ToString());
            }

            if (processed.HasProperty<byte>("HardwareId"))
            {
                er.AddData("HardwareId", processed.Get<byte>("HardwareId").ToString());
            }

            if (processed.HasProperty<byte>("BleFwVersion"))
            {
                er.AddData("BleFwVersion", processed.Get<byte>("BleFwVersion").ToString());
            }

            if (processed.HasProperty<string>("AccessoryNameBytes"))
            {
                er.AddData("AccessoryNameBytes", processed.Get<string>("AccessoryNameBytes"));
            }

            if (processed.HasProperty<byte>("DoorState"))
            {
                er.AddData("DoorState", processed.Get<byte>("DoorState").ToString());
            }

            if (processed.HasProperty<bool>("DoorOpen"))
            {
                er.AddData("DoorOpen", processed.Get<bool>("DoorOpen").ToString());
            }

            if (processed.HasProperty<bool>("DoorDisassemblyReleased"))
            {
                er.AddData("DoorDisassemblyReleased", processed.Get<bool>("DoorDisassemblyReleased").ToString());
            }

            // Each temperature sensor needs both an ID and a value. Dashes are removed from the
            // ID, and an ID made entirely of zeros is not recorded, nor is its value.
            if (processed.HasProperty<string>("TempSensor1Id") && processed.HasProperty<decimal>("TempSensor1Value"))
            {
                var sensorId = processed.Get<string>("TempSensor1Id");
                var sensorValue = processed.Get<decimal>("TempSensor1Value");
                sensorId = sensorId.Replace("-", "");
                if (sensorId != "0000000000000000")
                {
                    er.AddData("TempSensor1Id", sensorId);
                    er.AddData("TempSensor1Value", sensorValue.ToString());
                }
            }

            if (processed.HasProperty<string>("TempSensor2Id") && processed.HasProperty<decimal>("TempSensor2Value"))
            {
                var sensorId = processed.Get<string>("TempSensor2Id");
                var sensorValue = processed.Get<decimal>("TempSensor2Value");
                sensorId = sensorId.Replace("-", "");
                if (sensorId != "0000000000000000")
                {
                    er.AddData("TempSensor2Id", sensorId);
                    er.AddData("TempSensor2Value", sensorValue.ToString());
                }
            }

            if (processed.HasProperty<string>("TempSensor3Id") && processed.HasProperty<decimal>("TempSensor3Value"))
            {
                var sensorId = processed.Get<string>("TempSensor3Id");
                var sensorValue = processed.Get<decimal>("TempSensor3Value");
                sensorId = sensorId.Replace("-", "");
                if (sensorId != "0000000000000000")
                {
                    er.AddData("TempSensor3Id", sensorId);
                    er.AddData("TempSensor3Value", sensorValue.ToString());
                }
            }
        }

        /// <summary>
        /// Saves a main (position/event) report. Landmark and detail text are cleaned up first, and
        /// the extended bag is built before the single save.
        /// </summary>
        private LocationReport saveMainReport(Device device, TramigoProcessedData processed)
        {
            var lr = new LocationReport();
            var main = new MainReport();

            mapLocationReport(device, processed, lr);

            if (processed.HasProperty<double>("Distance"))
                main.Distance = processed.Get<double>("Distance");
            if (processed.HasProperty<string>("Bearing"))
                main.Bearing = processed.Get<string>("Bearing");
            if (processed.HasProperty<string>("Landmark"))
            {
                var str = processed.Get<string>("Landmark");
                // A landmark containing the not-loaded marker is stored as null. A longer one is
                // cut to its first 100 characters.
                if (str.Contains(NO_LANDMARK))
                    str = null;

                if (!string.IsNullOrEmpty(str))
                {
                    if (str.Length > 100)
                        str = str.Substring(0, 100);
                }
                main.Landmark = str;
            }
            if (processed.HasProperty<string>("Latitude"))
                main.Latitude = processed.Get<string>("Latitude");
            if (processed.HasProperty<string>("Longitude"))
                main.Longitude = processed.Get<string>("Longitude");
            if (processed.HasProperty<double>("Speed"))
                main.Speed = processed.Get<double>("Speed");
            if (processed.HasProperty<string>("Direction"))
                main.Direction = processed.Get<string>("Direction");
            // Force and Info_Details are checked by name only, without a type, before being read
            // as strings.
            if (processed.HasProperty("Force"))
                main.Force = processed.Get<string>("Force");
            if (processed.HasProperty("Info_Details"))
            {
                // Trimmed details shorter than 100 characters are kept; anything longer is dropped
                // entirely rather than cut.
                var infoDetail = processed.Get<string>("Info_Details").Trim();
                if (infoDetail.Length < 100)
                    main.Info_Details = infoDetail;
            }
            lr.MainReportCore = main;

            if (lr.Type == (int)EReportType.FuelTheft)
            {
                // Fuel theft reports are saved already flagged for deletion.
                lr.DeleteFlag = true;
            }

            processExtendedReport(lr, device, processed);

            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));

            return lr;
        }

        /// <summary>
        /// Builds the extended bag for a main report and attaches it only when non-empty. Ignition
        /// periods are handled first, because the ignition-off path may swap in the bag the service
        /// already attached to the report. Input events are then retyped from IO state.
        /// </summary>
        private void processExtendedReport(LocationReport lr, Device device, TramigoProcessedData processed)
        {
            ExtendedReport er = new ExtendedReport();

            //Calculate ignition on period
            if (lr.Type == (int)EReportType.IgnitionOff)
            {
                // An ignition-on period sent by the device is used as is. Only when it is absent
                // does the service compute it.
                if (processed.HasProperty<string>("IgnOnPeriodValue"))
                {
                    er.AddData("IgnOnPeriod", processed.Get<string>("IgnOnPeriodValue"));
                }
                else
                {
                    _ignitionPeriodService.check(device, lr);
                    // The service puts its IgnOnPeriod into lr.ExtendedReportCore, which er replaces below.
                    er = lr.ExtendedReportCore ?? er;
                }
            }
            else if (lr.Type == (int)EReportType.IgnitionOn)
            {
                // On ignition on the service gets the report before any extended data is attached
                // to it.
                _ignitionPeriodService.check(device, lr);
            }

            mapAnalogExtendedReport(device, processed, lr, er);
            mapExtendedReport(device, processed, lr, er);

            if (processed.HasProperty<string>("DriverName") && processed.HasProperty<string>("DriverID"))
            {
                var driverName = processed.Get<string>("DriverName");
                var driverId = processed.Get<string>("DriverID");
                if (!String.IsNullOrEmpty(driverId))
                {
                    er.AddData("DriverName", driverName);
                    er.AddData("DriverID", driverId);
                }
            }

            // mapExtendedReport has already written OdometerValue from the same field; this adds
            // it a second time.
            if (processed.HasProperty<uint>("odometerData"))
            {
                er.AddData("OdometerValue", processed.Get<uint>("odometerData").ToString());
            }

            if (lr.Type == (int)EReportType.InputOn || lr.Type == (int)EReportType.InputOff)
            {
                // The IO copy runs before the retyping, so the raw bytes are stored even when
                // mapIoStatesExtendedReportToType changes the type.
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
                lr.ExtendedReportCore = er;
        }

        /// <summary>
        /// Saves a trip report. Start and end times come from decoded UTC DateTimes when present,
        /// converted to device local time and formatted as HH:mm:ss; otherwise the device-supplied
        /// time strings are used. All other trip fields are read directly, without presence checks.
        /// </summary>
        private LocationReport saveTripReport(Device device, TramigoProcessedData processed)
        {
            var lr = new LocationReport();
            var trip = new TripReport();

            mapLocationReport(device, processed, lr);

            if (processed.HasProperty<DateTime>("StartDateTimeObj"))
            {
                var startDate = Helper.ConvertUtcToLocal(processed.Get<DateTime>("StartDateTimeObj"), device.TimeZone, _defaultDeviceTimezone);
                trip.Start_Time = startDate.ToString("HH:mm:ss");
            }
            else
            {
                trip.Start_Time = processed.Get<string>("Start_Time");
            }

            trip.Start_Distance = processed.Get<float>("Start_Distance");
            trip.Start_Bearing = processed.Get<string>("Start_Bearing");
            var temp = processed.Get<string>("Start_Landmark");
            // Landmarks containing the not-loaded marker are stored as null, for start and end
            // alike.
            if (temp != null && temp.Contains(NO_LANDMARK))
                temp = null;
            trip.Start_Landmark = temp;
            trip.Start_Latitude = processed.Get<string>("Start_Latitude");
            trip.Start_Longitude = processed.Get<string>("Start_Longitude");

            if (processed.HasProperty<DateTime>("EndDateTimeObj"))
            {
                var endDate = Helper.ConvertUtcToLocal(processed.Get<DateTime>("EndDateTimeObj"), device.TimeZone, _defaultDeviceTimezone);
                trip.End_Time = endDate.ToString("HH:mm:ss");
            }
            else
            {
                trip.End_Time = processed.Get<string>("End_Time");
            }

            trip.End_Distance = processed.Get<float>("End_Distance");
            trip.End_Bearing = processed.Get<string>("End_Bearing");
            trip.End_Landmark = processed.Get<string>("End_Landmark");
            var temp2 = processed.Get<string>("End_Landmark");
            if (temp2 != null && temp2.Contains(NO_LANDMARK))
                temp2 = null;
            trip.End_Landmark = temp2;
            trip.End_Latitude = processed.Get<string>("End_Latitude");
            trip.End_Longitude = processed.Get<string>("End_Longitude");
            trip.Avg_Speed = processed.Get<float>("Avg_Speed");
            trip.Max_Speed = processed.Get<float>("Max_Speed");
            trip.Trip_Time = processed.Get<string>("Trip_Time");
            trip.Idle_Time = processed.Get<string>("Idle_Time");
            trip.Trip_Distance = processed.Get<float>("Trip_Distance");

            lr.TripReportCore = trip;

            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));

            return lr;
        }

        /// <summary>
        /// Saves the compact M2M form, used only when ServiceTramigo:M2Mv1Parsing is "m2m". Each
        /// decoded numeric field is copied to its own int column when present, and the same data
        /// also goes to the extended bag through addM2MExtendedReport.
        /// </summary>
        private LocationReport saveM2mReport(Device device, TramigoProcessedData processed)
        {
            var lr = new LocationReport();
            var m2m = new M2M_ReportCompact();

            mapLocationReport(device, processed, lr);

            if (processed.HasProperty<ushort>("reportTrigger"))
                m2m.Report_Trigger = (int)processed.Get<ushort>("reportTrigger");
            if (processed.HasProperty<ushort>("stateFlags"))
                m2m.State_Flag = (int)processed.Get<ushort>("stateFlags");
            if (processed.HasProperty<double>("latitude"))
                m2m.Latitude = processed.Get<float>("latitude");
            if (processed.HasProperty<double>("longitude"))
                m2m.Longitude = processed.Get<float>("longitude");
            if (processed.HasProperty<ushort>("altitude"))
                m2m.Altitude = (int)processed.Get<ushort>("altitude");
            if (processed.HasProperty<ushort>("satelliteFix"))
                m2m.Satellite_Fix = (int)processed.Get<ushort>("satelliteFix");
            if (processed.HasProperty<ushort>("satelliteTrack"))
                m2m.Satellite_Track = (int)processed.Get<ushort>("satelliteTrack");
            if (processed.HasProperty<ushort>("gpsAntennaState"))
                m2m.GPS_Antenna_State = (int)processed.Get<ushort>("gpsAntennaState");
            if (processed.HasProperty<ushort>("speed"))
                m2m.Speed = (int)processed.Get<ushort>("speed");
            if (processed.HasProperty<ushort>("direction"))
                m2m.Direction = (int)processed.Get<ushort>("direction");
            if (processed.HasProperty<uint>("distance"))
                m2m.Distance = (int)processed.Get<uint>("distance");
            if (processed.HasProperty<ushort>("batteryVoltage"))
                m2m.Battery_Voltage = (int)processed.Get<ushort>("batteryVoltage");
            if (processed.HasProperty<ushort>("batteryChargerStatus"))
                m2m.Battery_ChargerStatus = (int)processed.Get<ushort>("batteryChargerStatus");
            if (processed.HasProperty<uint>("fixTimestamp"))
                m2m.Fix_TimeStamp = (int)processed.Get<uint>("fixTimestamp");
            if (processed.HasProperty<ushort>("statusFlags"))
                m2m.Status_Flag = (int)processed.Get<ushort>("statusFlags");
            if (processed.HasProperty<ushort>("gsmMcc"))
                m2m.GSM_MCC = (int)processed.Get<ushort>("gsmMcc");
            if (processed.HasProperty<ushort>("gsmMnc"))
                m2m.GSM_MNC = (int)processed.Get<ushort>("gsmMnc");
            if (processed.HasProperty<ushort>("gsmLac"))
                m2m.GSM_LAC = (int)processed.Get<ushort>("gsmLac");
            if (processed.HasProperty<ushort>("gsmCid"))
                m2m.GSM_CID = (int)processed.Get<ushort>("gsmCid");
            if (processed.HasProperty<ushort>("gsmNetworkStatus"))
                m2m.GSM_NetworkStat = (int)processed.Get<ushort>("gsmNetworkStatus");
            if (processed.HasProperty<ushort>("gsmModuleTemp"))
                m2m.GSM_ModuleTemp = (int)processed.Get<ushort>("gsmModuleTemp");
            if (processed.HasProperty<ushort>("maxSpeed"))
                m2m.Max_Speed = (int)processed.Get<ushort>("maxSpeed");
            if (processed.HasProperty<ushort>("minSpeed"))
                m2m.Min_Speed = (int)processed.Get<ushort>("minSpeed");
            if (processed.HasProperty<ushort>("reserved"))
                m2m.Reserved = (int)processed.Get<ushort>("reserved");
            if (processed.HasProperty<ushort>("tldRefId"))
                m2m.TLD_RefID = (int)processed.Get<ushort>("tldRefId");
            if (processed.HasProperty<ushort>("bearingRef"))
                m2m.Bearing = (int)processed.Get<ushort>("bearingRef");
            if (processed.HasProperty<uint>("distanceRef"))
                m2m.Distance_Ref = (int)processed.Get<uint>("distanceRef");
            if (processed.HasProperty<string>("countryCode"))
                m2m.Country_Code = processed.Get<string>("countryCode");
            if (processed.HasProperty<string>("name1"))
                m2m.Name1 = processed.Get<string>("name1");
            if (processed.HasProperty<string>("name2"))
                m2m.Name2 = processed.Get<string>("name2");
            if (processed.HasProperty<string>("name3"))
                m2m.Name3 = processed.Get<string>("name3");
            if (processed.HasProperty<ushort>("analogData"))
                m2m.AnalogData = (int)processed.Get<ushort>("analogData");
            if (processed.HasProperty<uint>("odometerData"))
                m2m.OdometerData = processed.Get<uint>("odometerData");
            if (processed.HasProperty<string>("infoDetails"))
                m2m.Info_Details = processed.Get<string>("infoDetails");

            lr.M2M_ReportCompactCore = m2m;

            // addM2MExtendedReport always attaches a new bag, even an empty one.
            addM2MExtendedReport(device, processed, lr);

            _locationReportRepository.save(lr);
            _logger.Info(string.Format("LocationReport Processed: {0}", lr.ID));

            return lr;
        }

        /// <summary>
        /// Maps an M2M packet onto a main report. Coordinates become text, direction and bearing
        /// degrees become compass directions, and the landmark is joined from the place names. The
        /// speed threshold sets the type, overriding any type mapLocationReport copied from the
        /// packet.
        /// </summary>
        private LocationReport saveM2mLrReport(Device device, TramigoProcessedData processed)
        {
            var lr = new LocationReport();
            var main = new MainReport();
            var er = new ExtendedReport();

            mapLocationReport(device, processed, lr);
            if (processed.HasProperty<double>("latitude"))
                main.Latitude = processed.Get<float>("latitude").ToString();
            if (processed.HasProperty<double>("longitude"))
                main.Longitude = processed.Get<float>("longitude").ToString();
            if (processed.HasProperty<double>("speedMetersPerHours"))
                main.Speed = processed.Get<double>("speedMetersPerHours");
            if (processed.HasProperty<ushort>("direction"))
            {
                var newDirection = Helper.degreeToDirection(processed.Get<ushort>("direction"));
                main.Direction = newDirection;
            }
            if (processed.HasProperty<ushort>("bearingRef"))
            {
                var bearing = processed.Get<ushort>("bearingRef");
                main.Bearing = Helper.degreeToDirection(bearing);
            }
            if (processed.HasProperty<uint>("distanceRef"))
            {
                // The uint distance goes through int before becoming a double.
                main.Distance = (double)(int)processed.Get<uint>("distanceRef");
            }

            var landmark = new List<string>();
            if (processed.HasProperty<string>("name1"))
            {
                landmark.Add(processed.Get<string>("name1"));
            }
            if (processed.HasProperty<string>("name2"))
            {
                landmark.Add(processed.Get<string>("name2"));
            }
            if (processed.HasProperty<string>("name3"))
            {
                landmark.Add(processed.Get<string>("name3"));
            }
            if (processed.HasProperty<string>("countryCode"))
            {
                landmark.Add(processed.Get<string>("countryCode"));
            }
            // Blank parts are dropped before joining. Example: "Main St", "", "Town", "KE" give
            // "Main St, Town, KE"; with no parts the landmark is an empty string.
            landmark = landmark.Cast<string>().Where(landmarkPart => !String.IsNullOrWhiteSpace(landmarkPart)).ToList();
            main.Landmark = String.Join(", ", landmark);


            // Speeds up to and including 10 count as stopped and are stored as 0. Example: 8
            // becomes 0 with type Stopped; 10.5 stays 10.5 with type Moving.
            if (main.Speed > 10)
            {
                lr.Type = (int)EReportType.Moving;
            }
            else
            {
                main.Speed = 0;
                lr.Type = (int)EReportType.Stopped;
            }

            addM2MExtendedReport(device, processed, lr);

            lr.MainReportCore = main;

            _locationReportRepository.save(lr);

            return lr;
        }

        /// <summary>
        /// Copies the M2M telemetry fields into a new bag as text. The bag is always attached,
        /// replacing any earlier one, even when no field was present.
        /// </summary>
        private void addM2MExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr)
        {
            var er = new ExtendedReport();

            if (processed.HasProperty<ushort>("reportTrigger"))
                er.AddData("Report_Trigger", processed.Get<ushort>("reportTrigger").ToString());
            if (processed.HasProperty<ushort>("stateFlags"))
                er.AddData("State_Flag", processed.Get<ushort>("stateFlags").ToString());
            if (processed.HasProperty<ushort>("altitude"))
                er.AddData("Altitude", processed.Get<ushort>("altitude").ToString());
            if (processed.HasProperty<ushort>("satelliteFix"))
                er.AddData("Satellite_Fix", processed.Get<ushort>("satelliteFix").ToString());
            if (processed.HasProperty<ushort>("satelliteTrack"))
                er.AddData("Satellite_Track", processed.Get<ushort>("satelliteTrack").ToString());
            if (processed.HasProperty<ushort>("gpsAntennaState"))
                er.AddData("GPS_Antenna_State", processed.Get<ushort>("gpsAntennaState").ToString());
            if (processed.HasProperty<ushort>("batteryVoltage"))
                er.AddData("Battery_Voltage", processed.Get<ushort>("batteryVoltage").ToString());
            if (processed.HasProperty<ushort>("batteryChargerStatus"))
                er.AddData("Battery_ChargerStatus", processed.Get<ushort>("batteryChargerStatus").ToString());
            if (processed.HasProperty<uint>("fixTimestamp"))
                er.AddData("Fix_TimeStamp", processed.Get<uint>("fixTimestamp").ToString());
            if (processed.HasProperty<ushort>("statusFlags"))
                er.AddData("Status_Flag", processed.Get<ushort>("statusFlags").ToString());
            if (processed.HasProperty<ushort>("gsmMcc"))
                er.AddData("GSM_MCC", processed.Get<ushort>("gsmMcc").ToString());
            if (processed.HasProperty<ushort>("gsmMnc"))
                er.AddData("GSM_MNC", processed.Get<ushort>("gsmMnc").ToString());
            if (processed.HasProperty<ushort>("gsmLac"))
                er.AddData("GSM_LAC", processed.Get<ushort>("gsmLac").ToString());
            if (processed.HasProperty<ushort>("gsmCid"))
                er.AddData("GSM_CID", processed.Get<ushort>("gsmCid").ToString());
            if (processed.HasProperty<ushort>("gsmNetworkStatus"))
                er.AddData("GSM_NetworkStat", processed.Get<ushort>("gsmNetworkStatus").ToString());
            if (processed.HasProperty<ushort>("gsmModuleTemp"))
                er.AddData("GSM_ModuleTemp", processed.Get<ushort>("gsmModuleTemp").ToString());
            if (processed.HasProperty<ushort>("maxSpeed"))
                er.AddData("Max_Speed", processed.Get<ushort>("maxSpeed").ToString());
            if (processed.HasProperty<ushort>("minSpeed"))
                er.AddData("Min_Speed", processed.Get<ushort>("minSpeed").ToString());
            if (processed.HasProperty<ushort>("tldRefId"))
                er.AddData("TLD_RefID", processed.Get<ushort>("tldRefId").ToString());
            if (processed.HasProperty<ushort>("analogData"))
                er.AddData("AnalogData", processed.Get<ushort>("analogData").ToString());
            if (processed.HasProperty<uint>("odometerData"))
                er.AddData("OdometerValue", processed.Get<uint>("odometerData").ToString());

            lr.ExtendedReportCore = er;
        }

        /// <summary>
        /// Called right after HeaderString is copied from the packet, so a panic button alarm
        /// always gets this fixed header instead of the device's text.
        /// </summary>
        private void locationReportTypeToHeaderString(LocationReport lr)
        {
            if (lr.Type == (int)EReportType.PanicButtonAlarm)
            {
                lr.HeaderString = "Panic Button Alarm Detected";
            }
        }

        /// <summary>
        /// Adds every top-level decoded property whose runtime type is primitive, string or
        /// DateTime. Lists, expando objects and decimal values are not primitive, so they are
        /// skipped here; the dedicated mappers add the ones that are needed.
        /// </summary>
        private void mapAllPropToExtendedReport(Device device, TramigoProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            foreach (var prop in processed.GetProperties())
            {
                // Each property is wrapped on its own, so one failing property is logged and the
                // rest are still copied.
                try
                {
                    object contentField = processed.GetContentField(prop);
                    if (contentField == null) continue;
                    Type type = contentField.GetType();

                    if (type.IsPrimitive)
                    {
                        // Primitive values are stored with their default ToString form. A value
                        // that prints as blank is skipped.
                        if (!string.IsNullOrEmpty(contentField.ToString().Trim()))
                        {
                            er.AddData(prop, contentField.ToString());
                        }
                    }
                    else if (type == typeof(string))
                    {
                        // Strings are copied even when empty; only the Other_Info key is excluded.
                        if (prop == "Other_Info") continue;
                        er.AddData(prop, (string)contentField);
                    }
                    else if (type == typeof(DateTime))
                    {
                        var ts = (DateTime)contentField;
                        // Dates are stored as a 24-hour "yyyy-MM-dd HH:mm:ss" string with no zone
                        // marker.
                        er.AddData(prop, ts.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(string.Format("Failed map prop to extended: {0}", e.Message));
                }
            }
        }
    }
}
