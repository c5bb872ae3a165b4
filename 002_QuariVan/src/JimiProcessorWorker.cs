/*
 * Turns one queued Jimi device message into saved and published location reports. process looks up
 * the device by IMEI and drops the message when no device is returned. Otherwise it decodes the
 * bytes with the G900LS or the standard processor, depending on the message flag, and registers
 * the device with the trip check service. saveMessage then builds reports according to the
 * protocol number, saving each one before returning it, and publishLocationReports sends them when
 * a message queue is configured. Ignition state is kept per device in the cache, so whether a
 * packet counts as an ignition change depends on the status and timestamp that earlier messages
 * left there.
 */
#nullable enable

using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.Extensions;
using RabbitMQ.Client.Exceptions;
using System.Net.Sockets;
using QuariVan;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    internal sealed class JimiProcessorWorker : TMService
    {
        /// <summary>
        /// Cache key for a device's last ignition status and its timestamp; {0} is the device ID,
        /// so device 42 gives "jimi.dev_42.ign".
        /// </summary>
        private const string IGNITION_KEY_STATUS_FORMAT = "jimi.dev_{0}.ign";
        private ICache _cache;
        private IDeviceRepository _deviceRepository;
        private ILocationReportRepository _locationReportRepository;
        private JimiProcessor _processor;
        private ITripReportCheckService _tripReportCheckService;
        private G900LSProcessor _g900lsProcessor;
        private string _defaultDeviceTimezone;

        /// <summary>
        /// Compared with MainReport.Speed, which is the decoded speed byte times 1000. A byte of 5
        /// gives 5000, which is not above the limit, so a byte of 6 or more counts as moving.
        /// </summary>
        private const int MINIMUM_SPEED_TO_CONSIDER_MOVING = 5000;
        /// <summary>
        /// Maps the decoded alarm byte to a report type and header text. Codes missing from the
        /// table produce no alarm report, and some codes share a type: 0x02 and 0x32 both give
        /// PowerCut, and 0x2A and 0x2B both give Cornering.
        /// </summary>
        private static readonly Dictionary<byte, (EReportType Type, string Description)> ALARM_REPORTS = new()
        {
            { 0x01, (EReportType.SOS, "SOS pressed") },
            { 0x02, (EReportType.PowerCut, "PowerCut detected") },
            { 0x32, (EReportType.PowerCut, "PowerCut detected") },
            { 0x03, (EReportType.MotionAlarm, "Motion Alarm") },
            { 0x29, (EReportType.Accel, "Harsh Acceleration") },
            { 0x30, (EReportType.Decel, "Harsh Deceleration") },
            { 0x2A, (EReportType.Cornering, "Harsh Cornering") },
            { 0x2B, (EReportType.Cornering, "Harsh Cornering") },
            { 0x04, (EReportType.ZoneIn, "Zone In") },
            { 0x05, (EReportType.ZoneOut, "Zone Out") },
        };

        /// <summary>
        /// mq may be null, and publishing is then skipped. When DefaultDeviceTimezone is absent
        /// from config, "Etc/UTC" is used; it is passed along with the device's own time zone to
        /// every UTC-to-local conversion here.
        /// </summary>
        public JimiProcessorWorker(IConfiguration config, ICache cache, ILoggerFactory loggerFactory, IDeviceRepository deviceRepository, ILocationReportRepository locationReportRepository, IMQ? mq, ITripReportCheckService tripReportCheckService) : base(config)
        {
            _cache = cache;
            // _logger and _mq are not declared in this class, so they come from TMService.
            _logger = loggerFactory.getLogger(this);
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _mq = mq;
            _processor = new (loggerFactory);
            _g900lsProcessor = new (loggerFactory);
            _tripReportCheckService = tripReportCheckService;
            _defaultDeviceTimezone = config["DefaultDeviceTimezone"] ?? "Etc/UTC";
        }

        /// <summary>
        /// Does all the work synchronously and returns an already completed task, so an exception
        /// from process is thrown out of this call rather than stored in the task.
        /// </summary>
        public Task ProcessAsync(JimiIngressMessage item)
        {
            process(item);
            return Task.CompletedTask;
        }

        private void process(JimiIngressMessage item)
        {
            // When no device comes back, the message is dropped before any decoding.
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(item.Imei, EDeviceType.Jimi);
            if (device == null)
            {
                return;
            }
            JimiReceivedData? received;
            JimiProcessedData processed;

            if (item.IsG900LS)
            {
                // received keeps the static type JimiReceivedData for both variants, so
                // saveMessage handles G900LS and standard packets through the same protocol-number
                // switch.
                received = new G900LSReceivedData(null, item.Data);
                processed = (JimiProcessedData)_g900lsProcessor.Process((G900LSReceivedData)received);
            }
            else
            {
                received = new JimiReceivedData(null, item.Data);
                processed = (JimiProcessedData)_processor.Process(received);
            }

            // Runs for every decoded message from a known device, before any report is built,
            // including heartbeats and alarms.
            _tripReportCheckService.AddDeviceId(device.ID);
            List<LocationReport> lrs = saveMessage(device, processed, received);
            publishLocationReports(device, lrs);
        }

        private List<LocationReport> saveMessage(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            List<LocationReport> lrs = new List<LocationReport>();

            // 0x12, 0x22 and 0xA0 each yield one position report. 0x13 yields none here but may
            // add a battery report below, and 0x26 and 0xA4 may add an alarm report below. Any
            // other protocol number returns an empty list.
            switch(received.ProtocolNumber)
            {
                case 0x12:
                case 0x22:
                case 0xA0:
                    {
                        List<LocationReport> packetGpsLrs = saveGpsLocationPacketUtcMessage(device, processed, received);
                        lrs.AddRange(packetGpsLrs);
                        break;
                    }
                case 0x13:
                    {
                        break; // packetHeartBeatReportMessage
                    }
            }
            // check publishes the trip reports it makes, so they are not added to lrs. Only position
            // reports go through the trip check, and their Generated_Utc is always set.
            foreach (LocationReport lr in lrs)
                _tripReportCheckService.check(device, lr, lr.Generated_Utc!.Value);

            // The battery report is added after the trip check loop, so only position reports are
            // passed to check.
            if (received.ProtocolNumber == 0x13)
            {
                LocationReport? ir = saveInternalBatteryReport(device, processed);
                if (ir != null)
                    lrs.Add(ir);
            }

            // List order is position, battery, alarm, and reports are published in that order.
            if (received.ProtocolNumber == 0x26 || received.ProtocolNumber == 0xA4)
            {
                // Alarm packets go through saveAlarm only; they never reach the ignition or
                // movement checks.
                LocationReport? lrAlarm = saveAlarm(device, processed);
                if (lrAlarm != null)
                    lrs.Add(lrAlarm);
            }

            return lrs;
        }

        /// <summary>
        /// Returns null when the packet has no Alarm byte or the code is not in ALARM_REPORTS.
        /// Otherwise it builds, saves and returns one report that carries the packet's position,
        /// speed and course.
        /// </summary>
        private LocationReport? saveAlarm(Device device, JimiProcessedData processed)
        {
            if (!processed.HasProperty<byte>(nameof(processed.Alarm)) || !ALARM_REPORTS.TryGetValue(processed.Get<byte>(nameof(processed.Alarm)), out (EReportType Type, string Description) alarmReport))
                return null;

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)alarmReport.Type;
            lr.HeaderString = alarmReport.Description;
            lr.DateTime_Received = DateTime.UtcNow;
            DateTime localDateTime = processed.Get<DateTime>(nameof(processed.LocalDateTime));
            // The packet's LocalDateTime is relabelled as UTC without shifting the clock: 10:00
            // stays 10:00 and is then converted to device-local time for DateTime_Actual.
            lr.Generated_Utc = DateTime.SpecifyKind(localDateTime, DateTimeKind.Utc);
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            // The report is flagged as an old position whenever the GPS had not fixed a position
            // for this packet.
            lr.IsOldPositionFlag = !processed.Get<bool>(nameof(processed.GpsHasPositioned));

            MainReport mainReport = new MainReport();
            mainReport.Latitude = processed.Get<double>(nameof(processed.Latitude)).ToString();
            mainReport.Longitude = processed.Get<double>(nameof(processed.Longitude)).ToString();
            // The speed byte is scaled by 1000, so a byte of 60 becomes 60000.
            mainReport.Speed = processed.Get<byte>(nameof(processed.Speed)) * 1000;
            mainReport.Direction = Helper.degreeToDirection(processed.Get<int>(nameof(processed.Course)));

            lr.MainReportCore = mainReport;

            ExtendedReport extReport = new ExtendedReport();

            // Map Everything from Processed to the ExtendedReport
            mapAllPropToExtendedReport(device, processed, lr, extReport);

            lr.ExtendedReportCore = extReport;
            _locationReportRepository.save(lr);
            return lr;
        }

        private LocationReport? saveInternalBatteryReport(Device device, JimiProcessedData processed)
        {
            // Returns null when the packet has no VoltageLevel or when
            // InternalBatteryReport.HasChanged says the cached level is unchanged, so repeated
            // heartbeats at the same level add nothing.
            if (!processed.HasProperty<byte>(nameof(processed.VoltageLevel)))
                return null;

            byte voltageLevel = processed.Get<byte>(nameof(processed.VoltageLevel));

            if (!InternalBatteryReport.HasChanged(_cache, device, voltageLevel.ToString()))
                return null;

            // Uses the receive time, not a packet time. The header puts the level over 6, so level
            // 4 gives "Status: Voltage Level: 4/6".
            LocationReport lr = InternalBatteryReport.Create(device, DateTime.UtcNow, _defaultDeviceTimezone, $"Status: Voltage Level: {voltageLevel}/6", InternalBatteryReport.VoltageLevelData(voltageLevel, false));

            _locationReportRepository.save(lr);

            return lr;
        }

        /// <summary>
        /// Returns null when the packet has no AccOn or the ignition state did not change.
        /// Otherwise it returns one saved ignition report without coordinates, stamped with the
        /// receive time and flagged as an old position. hasAccChanged writes the new state to the
        /// cache, so a change is reported only once.
        /// </summary>
        private List<LocationReport>? saveHeartbeatIgnitionStatus(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            List<LocationReport> lrs = new List<LocationReport>();

            if (!processed.HasProperty<bool>(nameof(processed.AccOn)))
                return null;

            if (!hasAccChanged(device, processed)) // No need to report acc status if there is no change
                return null;

            bool accOn = processed.Get<bool>(nameof(processed.AccOn));

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            DateTime utcNow = DateTime.UtcNow;
            lr.Generated_Utc = utcNow;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.IsOldPositionFlag = true;

            MainReport mainReport = new MainReport();
            mainReport.Latitude = null;
            mainReport.Longitude = null;
            mainReport.Speed = null;

            lr.HeaderString = accOn ? "Ignition On" : "Ignition Off";
            lr.Type = accOn ? (int)EReportType.IgnitionOn : (int)EReportType.IgnitionOff;

            lr.MainReportCore = mainReport;

            ExtendedReport extReport = new ExtendedReport();

            // Map Everything from Processed to the ExtendedReport
            mapAllPropToExtendedReport(device, processed, lr, extReport);

            lr.ExtendedReportCore = extReport;
            _locationReportRepository.save(lr);
            lrs.Add(lr);

            return lrs;
        }

        /// <summary>
        /// The first status seen for a device is only cached and returns false, so it never yields
        /// an ignition report. A packet older than the cached one returns false and leaves the
        /// cache alone. The same status also returns false and keeps the older timestamp. A
        /// different, newer status overwrites the cache and returns true. For example, with "off"
        /// cached at 10:00, "on" at 10:05 returns true and caches on/10:05, and a later "off"
        /// stamped 10:03 is ignored.
        /// </summary>
        private bool hasAccChanged(Device device, JimiProcessedData processed)
        {
            if (!processed.HasProperty<bool>(nameof(processed.AccOn)))
                return false;

            string key = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);
            bool accOn = processed.Get<bool>(nameof(processed.AccOn));

            // Falls back to the receive time when the packet has no LocalDateTime; a packet time
            // is relabelled as UTC, as elsewhere in this class.
            DateTime? processedTimestamp = DateTime.UtcNow;
            if (processed.HasProperty<DateTime>(nameof(processed.LocalDateTime)))
            {
                processedTimestamp = processed.Get<DateTime>(nameof(processed.LocalDateTime));
                processedTimestamp = DateTime.SpecifyKind(processedTimestamp.Value, DateTimeKind.Utc);
            }

            JObject values = new JObject();
            values["status"] = accOn;
            values["timestamp"] = processedTimestamp.Value;

            if (!_cache.HasKey(key)) // No Acc status in the cache
            {
                _cache.Cache(key, values);
                return false; // yet to cache
            }

            JObject cachedValues = _cache.Get<JObject>(key)!;

            // Equal timestamps do not count as older, so they go on to the status comparison.
            if (cachedValues.Value<DateTime>("timestamp") > processedTimestamp.Value) // Incoming values is older than cache
                return false;

            if (cachedValues.Value<bool>("status") == accOn) // The cache is the same with the incoming value
                return false;

            _cache.Cache(key, values);
            return true; // Acc value changed
        }

        /// <summary>
        /// Classifies the position report in priority order: ignition change, then moving (scaled
        /// speed above 5000), then stopped while the trip service holds a start location, and
        /// otherwise parked. A byte speed of 10 gives 10000 and so "Moving", unless the same packet
        /// also changed the ignition.
        /// </summary>
        private List<LocationReport> saveGpsLocationPacketUtcMessage(Device device, JimiProcessedData processed, JimiReceivedData received)
        {
            List<LocationReport> lrs = new List<LocationReport>();

            LocationReport lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            DateTime localDateTime = processed.Get<DateTime>(nameof(processed.LocalDateTime));
            lr.Generated_Utc = DateTime.SpecifyKind(localDateTime, DateTimeKind.Utc);
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, _defaultDeviceTimezone);
            lr.IsOldPositionFlag = !processed.Get<bool>(nameof(processed.GpsHasPositioned));

            MainReport mainReport = new MainReport();

            mainReport.Latitude = processed.Get<double>(nameof(processed.Latitude)).ToString();
            mainReport.Longitude = processed.Get<double>(nameof(processed.Longitude)).ToString();
            mainReport.Speed = processed.Get<byte>(nameof(processed.Speed)) * 1000;
            int course = processed.Get<int>(nameof(processed.Course));
            mainReport.Direction = Helper.degreeToDirection(course);

            // AccOn is read only after hasAccChanged returned true, and that result requires the
            // property to be present.
            if (hasAccChanged(device, processed))
            {
                bool accOn = processed.Get<bool>(nameof(processed.AccOn));
                lr.HeaderString = accOn ? "Ignition On" : "Ignition Off";
                lr.Type = accOn ? (int)EReportType.IgnitionOn : (int)EReportType.IgnitionOff;
            } 
            else if (mainReport.Speed > MINIMUM_SPEED_TO_CONSIDER_MOVING)
            {
                lr.HeaderString = "Moving";
                lr.Type = (int)EReportType.Moving;
            }
            else if (_tripReportCheckService.HasStartLocation(device.ID)) // Ongoing trip
            {
                lr.HeaderString = "Stopped";
                lr.Type = (int)EReportType.Stopped;
            }
            else
            {
                lr.HeaderString = "Parked";
                lr.Type = (int)EReportType.Parked;
            }

            lr.MainReportCore = mainReport;
            ExtendedReport extReport = new ExtendedReport();
            mapAllPropToExtendedReport(device, processed, lr, extReport);
            lr.ExtendedReportCore = extReport;
            _locationReportRepository.save(lr);
            lrs.Add(lr);
            return lrs;
        }
        /// <summary>
        /// Copies every non-null processed property into the extended report. Primitives are stored
        /// as text unless they are blank, strings are stored as they are (even empty ones),
        /// DateTime is written as "yyyy-MM-dd HH:mm:ss", and any other type is skipped. An
        /// exception on one property is logged and the loop moves on to the next.
        /// </summary>
        private void mapAllPropToExtendedReport(Device device, JimiProcessedData processed, LocationReport lr, ExtendedReport er)
        {
            foreach (string property in processed.GetProperties())
            {
                try
                {
                    object? contentProcessed = processed.GetContentField(property);

                    if (contentProcessed == null)
                        continue;

                    Type contentProcessedType = contentProcessed.GetType();

                    if (contentProcessedType.IsPrimitive)
                    {
                        if (!string.IsNullOrEmpty(contentProcessed.ToString()!.Trim()))
                            er.AddData(property, contentProcessed.ToString());
                    }
                    else if (contentProcessedType == typeof(string))
                    {
                        er.AddData(property, contentProcessed);
                    }
                    else if (contentProcessedType == typeof(DateTime))
                    {
                        DateTime contentDate = (DateTime)contentProcessed;
                        er.AddData(property, contentDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed map prop to extended: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Does nothing when no queue was given. Reports go out in list order, and because the try
        /// wraps the whole loop, the first failure is logged at Info level and the remaining
        /// reports in the list are not published. They are already saved by then.
        /// </summary>
        protected override void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            try
            {
                if (_mq == null)
                    return;

                foreach (LocationReport lr in lrs)
                    _mq.PublishMessage(device, lr);
            }
            catch (Exception e)
            {
                _logger.Info($"Publish message failed: {e.Message}");
            }
        }
    }
}
