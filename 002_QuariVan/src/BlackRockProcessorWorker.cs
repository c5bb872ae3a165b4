/*
 * Resolves the device for each queued BlackRock message by IMEI, parses the payload with the
 * injected processor, then turns the parsed fields into location reports that are saved through
 * the repository and published on the MQ. Packets with a position get a fully typed report.
 * Alarm-only packets get a positionless report whose time is carried forward from the last cached
 * report. Power-status packets yield a battery report only when InternalBatteryReport.HasChanged
 * says the level moved. The local cache holds per-device ignition state and the last report under
 * a has_gps_ key, and both are read and rewritten while reports are built.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuariVan.EF;

namespace QuariVan
{
    /// <summary>
    /// Turns a queued BlackRock message into location reports, saves them and
    /// publishes them on the MQ.
    /// </summary>
    internal sealed class BlackRockProcessorWorker
    {
        /// <summary>
        /// Used as the source zone for every UTC-to-local conversion and as the zone given to
        /// battery reports.
        /// </summary>
        private const string UTC_TIME_ZONE = "Etc/UTC";
        private const bool OMIT_ZERO_BATTERY = true;
        /// <summary>
        /// Compared with MainReport.Speed, which is the parsed speed times 1000, so a parsed speed
        /// of 3.5 gives 3500 and a Moving report, while 3 gives exactly 3000 and does not.
        /// </summary>
        private const double MIN_SPEED_FOR_MOVING = 3000;
        /// <summary>
        /// Formatted with the device ID, e.g. blackrock.dev_42.ign, to key a JObject holding the
        /// last ignition status and its timestamp.
        /// </summary>
        private const string IGNITION_KEY_STATUS_FORMAT = "blackrock.dev_{0}.ign";
        /// <summary>
        /// Prefix plus device ID keys the last cached LocationReport, shared by
        /// cacheResolveOldPsitionTimestamp and forceOldPositionTimestamp.
        /// </summary>
        private const string HAS_GPS_PREFIX = "has_gps_";

        private readonly IProcessor<BlackRockProcessedData> _processor;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILocationReportRepository _locationReportRepository;
        private readonly EFCache.ICache _localCache;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IMQ _mq;
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        public BlackRockProcessorWorker(
            IProcessor<BlackRockProcessedData> processor,
            IDeviceRepository deviceRepository,
            ILocationReportRepository locationReportRepository,
            EFCache.ICache localCache,
            ITripReportCheckService tripReportCheckService,
            IMQ mq)
        {
            _processor = processor;
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _localCache = localCache;
            _tripReportCheckService = tripReportCheckService;
            _mq = mq;
        }

        /// <summary>
        /// All work runs synchronously before the completed task is returned, so an exception
        /// reaches the caller directly rather than through the task.
        /// </summary>
        public Task ProcessAsync(BlackRockIngressMessage item)
        {
            process(item);
            return Task.CompletedTask;
        }

        private void process(BlackRockIngressMessage item)
        {
            // A null device ends processing before any parsing or logging.
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(item.Imei, EDeviceType.BlackRock);
            if (device == null)
            {
                return;
            }

            // The queued bytes are wrapped with a null client so they can go through the same
            // processor interface.
            var receivedData = new TMClientReceivedData((ITMClient)null, item.Data);
            var processed = _processor.Process(receivedData);
            // By this point the device may already have been auto-added, even though nothing is
            // saved for the failed message.
            if (processed == null)
            {
                _logger.Warn("BlackRock worker: failed to parse message from " + item.RemoteEndPoint);
                return;
            }

            ((NLog.ILogger)LogHelper.GetLoggerForDevice(device.ID.ToString())).Info(item.DataString);
            checkDeviceProtocolProperty(device);
            // Runs for every parsed message, before any report is built.
            _tripReportCheckService.AddDeviceId(device.ID);
            handleProcessedData(processed, device);
        }

        private void handleProcessedData(BlackRockProcessedData processed, Device device)
        {
            // Branches are tried in order: a position gives a full report, alarm or harsh flags
            // give a positionless report, a power-status flag gives a battery report, and anything
            // else saves and publishes nothing.
            if (processed.Latitude.HasValue && processed.Longitude.HasValue)
            {
                _logger.Info($"BlackRock Creating LocationReport for IMEI {processed.IMEI} at {processed.Timestamp}");
                _logger.Info($"BlackRock Latitude: {processed.Latitude}, Longitude: {processed.Longitude}, Speed: {processed.Speed}");

                var report = createLocationReport(processed, device);
                // The report is saved even when checkAdvanceTimestamp has flagged it.
                _locationReportRepository.save(report);
                var reports = new List<LocationReport> { report };

                // Reports flagged by checkAdvanceTimestamp, and reports without a packet time, are
                // still saved and published, but they skip the trip check.
                bool deleted = report.DeleteFlag ?? false;
                if (!deleted && report.Generated_Utc.HasValue)
                {
                    checkTripReport(device, report);
                }
                publishLocationReports(device, reports);
                return;
            }

            // Alarm-only packets carry no position and are reported with the last known one.
            if (processed.IsHarshAcc.HasValue
                || processed.IsHarshDec.HasValue
                || processed.IsHarshCornering.HasValue
                || processed.IsPowerCut.HasValue
                || alarmReport(processed).HasValue)
            {
                var oldReport = createOldLocationReport(processed, device);
                if (oldReport == null)
                {
                    return;
                }
                _locationReportRepository.save(oldReport);
                publishLocationReports(device, new List<LocationReport> { oldReport });
                return;
            }

            if (processed.IsPowerConnected.HasValue)
            {
                var reports = new List<LocationReport>();
                // Null when the packet has no voltage level or the level is unchanged, in which
                // case an empty list is published and no MQ message goes out.
                var batteryReport = createInternalBatteryReportIfChanged(processed, device);
                if (batteryReport != null)
                {
                    _locationReportRepository.save(batteryReport);
                    reports.Add(batteryReport);
                }
                publishLocationReports(device, reports);
            }
        }

        private LocationReport createInternalBatteryReportIfChanged(BlackRockProcessedData processed, Device device)
        {
            if (!processed.VoltageLevel.HasValue)
            {
                return null;
            }

            // For example, level 4 gives a header ending "(4/6)". Levels missing from
            // VOLTAGE_LEVEL_MAP are shown as "Unknown".
            byte level = processed.VoltageLevel.Value;
            if (!InternalBatteryReport.HasChanged(_localCache, device, level.ToString()))
            {
                return null;
            }

            string levelName = BlackRockConstants.VOLTAGE_LEVEL_MAP.TryGetValue(level, out var name) ? name : "Unknown";
            return InternalBatteryReport.Create(
                device,
                DateTime.UtcNow,
                UTC_TIME_ZONE,
                string.Format("Status: Battery: {0} ({1}/6)", levelName, level),
                InternalBatteryReport.VoltageLevelData(level, OMIT_ZERO_BATTERY));
        }

        /// <summary>
        /// Also updates the cached battery level from position packets, so
        /// createInternalBatteryReportIfChanged compares against the level last seen on any packet.
        /// </summary>
        private void addVoltageLevel(LocationReport lr, BlackRockProcessedData processed, Device device)
        {
            if (!processed.VoltageLevel.HasValue)
            {
                return;
            }

            byte level = processed.VoltageLevel.Value;
            // Keeps the cached battery level current; the result is not needed here.
            InternalBatteryReport.HasChanged(_localCache, device, level.ToString());

            var extendedReport = lr.GetExtendedReport();
            foreach (var entry in InternalBatteryReport.VoltageLevelData(level, OMIT_ZERO_BATTERY))
            {
                extendedReport.AddData(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Sends one MQ message per non-null report, in list order.
        /// </summary>
        private void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            foreach (var lr in lrs)
            {
                if (lr != null)
                {
                    _mq.PublishMessage(device, lr);
                }
            }
        }

        private void checkAdvanceTimestamp(Device device, LocationReport lr)
        {
            // If now is day 1 at 10:00, a packet dated day 4 at 11:00 is past the limit and gets
            // flagged. A null Generated_Utc compares false and is never flagged.
            DateTime limit = DateTime.UtcNow.AddDays(3);
            if (lr.Generated_Utc > limit)
            {
                lr.DeleteFlag = true;
            }
        }

        private LocationReport checkTripReport(Device device, LocationReport lr)
        {
            // Requires Generated_Utc to have a value, because .Value throws otherwise.
            // handleProcessedData checks this before calling.
            return _tripReportCheckService.check(device, lr, lr.Generated_Utc.Value);
        }

        private LocationReport createLocationReport(BlackRockProcessedData processed, Device device)
        {
            // Generated_Utc stays null when the packet has no timestamp. DateTime_Actual then
            // falls back to the receive time.
            var lr = new LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                Generated_Utc = processed.Timestamp
            };
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(processed.Timestamp ?? DateTime.UtcNow, device.TimeZone, UTC_TIME_ZONE);
            // Only an explicit false marks the position as old. A null HasGpsPosition counts as
            // current.
            lr.IsOldPositionFlag = processed.HasGpsPosition == false;

            checkAdvanceTimestamp(device, lr);

            string gpsStatus = BlackRockConstants.GPS_STATUS_MAP.ContainsKey(processed.GpsStatus)
                ? BlackRockConstants.GPS_STATUS_MAP[processed.GpsStatus]
                : $"Unknown ({processed.GpsStatus})";
            string info = string.Format("GPS Status: {0} and Satellite Count: {1}", gpsStatus, processed.SatelliteCount);

            var mainReport = new MainReport
            {
                Latitude = processed.Latitude.HasValue ? processed.Latitude.Value.ToString("F6") : null,
                Longitude = processed.Longitude.HasValue ? processed.Longitude.Value.ToString("F6") : null,
                Speed = processed.Speed * 1000,
                Direction = Helper.degreeToDirection(processed.Azimuth),
                Info_Details = info
            };
            lr.MainReportCore = mainReport;

            bool isHarshDriving = processed.IsHarshAcc == true
                || processed.IsHarshDec == true
                || processed.IsHarshCornering == true;
            bool isVibration = processed.IsVibrationAlarm == true;
            var alarm = alarmReport(processed);

            // hasAccChanged writes the new ignition state to the cache, so it is skipped for
            // harsh, vibration, power cut and alarm reports. Otherwise the transition would be consumed by a
            // report that does not show it, and a later plain packet could no longer report it.
            bool accChanged = false;
            if (!isHarshDriving && !isVibration && !alarm.HasValue && processed.IsPowerCut != true)
            {
                accChanged = hasAccChanged(device, processed);
            }

            // Precedence runs from alarm (SOS, unplugged, removed) through harsh acceleration,
            // deceleration and cornering, then power cut, vibration, ignition change and moving,
            // down to stopped or parked. Only the branches down to vibration set a HeaderString.
            if (alarm.HasValue)
            {
                lr.Type = (int)alarm.Value.Type;
                lr.HeaderString = alarm.Value.Header;
            }
            else if (processed.IsHarshAcc == true)
            {
                lr.Type = (int)EReportType.HarshAcceleration;
                lr.HeaderString = "Harsh Acceleration";
            }
            else if (processed.IsHarshDec == true)
            {
                lr.Type = (int)EReportType.HarshDeceleration;
                lr.HeaderString = "Harsh Deceleration";
            }
            else if (processed.IsHarshCornering == true)
            {
                lr.Type = (int)EReportType.HarshCornering;
                lr.HeaderString = "Harsh Cornering";
            }
            else if (processed.IsPowerCut == true)
            {
                lr.Type = (int)EReportType.PowerCut;
                lr.HeaderString = "PowerCut";
            }
            else if (processed.IsVibrationAlarm == true)
            {
                lr.Type = (int)EReportType.MotionAlarm;
                lr.HeaderString = "Motion Alarm";
            }
            else if (accChanged)
            {
                // IsIgnitionOn cannot be null here, because hasAccChanged returns false when it
                // is.
                lr.Type = processed.IsIgnitionOn == true
                    ? (int)EReportType.IgnitionOn
                    : (int)EReportType.IgnitionOff;
            }
            else if (mainReport.Speed > MIN_SPEED_FOR_MOVING)
            {
                lr.Type = (int)EReportType.Moving;
            }
            else
            {
                // Stopped when the trip service holds a start location for the device, Parked
                // otherwise.
                lr.Type = _tripReportCheckService.HasStartLocation(device.ID)
                    ? (int)EReportType.Stopped
                    : (int)EReportType.Parked;
            }

            addVoltageLevel(lr, processed, device);
            // Must run after Type is set, because only Parked reports get their timestamps
            // adjusted there.
            cacheResolveOldPsitionTimestamp(lr);
            return lr;
        }

        /// <summary>
        /// Only the first matching flag counts. Unplugged and removed both map to PowerCut and
        /// differ only in their header.
        /// </summary>
        private static (EReportType Type, string Header)? alarmReport(BlackRockProcessedData processed)
        {
            if (processed.IsSos == true)
            {
                return (EReportType.SOS, "SOS");
            }
            if (processed.IsUnplugged == true)
            {
                return (EReportType.PowerCut, "Device unplugged");
            }
            if (processed.IsDisassembled == true)
            {
                return (EReportType.PowerCut, "Device removed");
            }
            return null;
        }

        /// <summary>
        /// Builds a report with no coordinates, speed or direction. Its times come from the last
        /// cached report, advanced by the receive time elapsed since then.
        /// </summary>
        private LocationReport createOldLocationReport(BlackRockProcessedData processed, Device device)
        {
            var lr = new LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                IsOldPositionFlag = true
            };

            // When no report is cached for the device, this stores the current one and leaves the
            // times null, and they are filled with the current time below.
            forceOldPositionTimestamp(lr);
            if (!lr.DateTime_Actual.HasValue)
            {
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(DateTime.UtcNow, device.TimeZone, UTC_TIME_ZONE);
            }
            if (!lr.Generated_Utc.HasValue)
            {
                lr.Generated_Utc = DateTime.UtcNow;
            }
            checkAdvanceTimestamp(device, lr);

            lr.MainReportCore = new MainReport
            {
                Latitude = null,
                Longitude = null,
                Speed = null,
                Direction = null
            };

            // Power cut is checked before the harsh flags here, unlike in createLocationReport. A
            // flag that is present but false can bring a packet here without matching any branch,
            // which leaves Type and HeaderString unset.
            var alarm = alarmReport(processed);
            if (alarm.HasValue)
            {
                lr.Type = (int)alarm.Value.Type;
                lr.HeaderString = alarm.Value.Header;
            }
            else if (processed.IsPowerCut == true)
            {
                lr.Type = (int)EReportType.PowerCut;
                lr.HeaderString = "PowerCut";
            }
            else if (processed.IsHarshAcc == true)
            {
                lr.Type = (int)EReportType.HarshAcceleration;
                lr.HeaderString = "Harsh Acceleration";
            }
            else if (processed.IsHarshDec == true)
            {
                lr.Type = (int)EReportType.HarshDeceleration;
                lr.HeaderString = "Harsh Deceleration";
            }
            else if (processed.IsHarshCornering == true)
            {
                lr.Type = (int)EReportType.HarshCornering;
                lr.HeaderString = "Harsh Cornering";
            }

            return lr;
        }

        /// <summary>
        /// Sets the protocol once, both in the repository and on the in-memory device. A non-empty
        /// protocol is left as it is.
        /// </summary>
        private void checkDeviceProtocolProperty(Device device)
        {
            if (device == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(device.protocol))
            {
                return;
            }

            string protocol = DeviceProtocol.BlackRockIot;
            _deviceRepository.setDeviceProtocol(device.ID, protocol);
            device.protocol = protocol;
        }

        /// <summary>
        /// Returns true when this is the first ignition state seen for the device, or when the
        /// state differs from the cached one and its timestamp is not older.
        /// </summary>
        private bool hasAccChanged(Device device, BlackRockProcessedData processed)
        {
            string key = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);
            if (!processed.IsIgnitionOn.HasValue)
            {
                return false;
            }
            if (!processed.Timestamp.HasValue)
            {
                return false;
            }
            // Clamping changes processed.Timestamp after createLocationReport has already copied
            // it into Generated_Utc, so only the cached timestamp is clamped.
            if (processed.Timestamp.Value > DateTime.UtcNow)
            {
                processed.Timestamp = DateTime.UtcNow;
            }

            var status = new JObject();
            status["status"] = processed.IsIgnitionOn.Value;
            status["timestamp"] = processed.Timestamp.Value;

            // With nothing cached, the first packet carrying ignition data becomes an IgnitionOn
            // or IgnitionOff report.
            if (!_localCache.HasKey(key))
            {
                _localCache.Cache<JObject>(key, status);
                return true;
            }

            var cached = _localCache.Get<JObject>(key);
            DateTime cachedTimestamp = cached.Value<DateTime>("timestamp");
            // If the cached state is from 10:05 and the packet is from 10:00, the result is no
            // change and the cache is kept. An equal timestamp falls through to the status
            // comparison.
            if (cachedTimestamp > processed.Timestamp.Value)
            {
                // A cached timestamp from the future can never be overtaken; drop it.
                if (cachedTimestamp > DateTime.UtcNow)
                {
                    _localCache.Delete(key);
                }
                return false;
            }

            // An unchanged status leaves the cached timestamp as it was.
            if (cached.Value<bool>("status") == processed.IsIgnitionOn.Value)
            {
                return false;
            }

            _localCache.Cache<JObject>(key, status);
            return true;
        }

        private void cacheResolveOldPsitionTimestamp(LocationReport lr)
        {
            // A report without a device ID is neither cached nor adjusted.
            if (lr.Device_ID == 0)
            {
                return;
            }

            string key = HAS_GPS_PREFIX + lr.Device_ID.ToString();
            bool hasCached = _localCache.HasKey(key);
            bool isParked = lr.Type == (int)EReportType.Parked;

            // An empty cache slot is filled by any report type. After that, non-parked reports
            // leave the cache untouched.
            if (!hasCached)
            {
                _localCache.Cache<LocationReport>(key, lr);
                return;
            }
            if (!isParked)
            {
                return;
            }

            var cached = _localCache.Get<LocationReport>(key);
            if (!cached.DateTime_Received.HasValue || !cached.DateTime_Actual.HasValue
                || !lr.DateTime_Received.HasValue || !lr.DateTime_Actual.HasValue)
            {
                return;
            }

            // Example: cached received 10:00 and actual 09:58, new received 10:07 and actual
            // 09:58, so actual becomes 10:05 and Generated_Utc moves forward 7 minutes. The cache
            // is not refreshed, so the next report is measured from the same cached entry.
            if (cached.DateTime_Actual.Value == lr.DateTime_Actual.Value)
            {
                // Same position timestamp as before: advance it by the time since the cached report.
                TimeSpan elapsed = lr.DateTime_Received.Value - cached.DateTime_Received.Value;
                lr.DateTime_Actual = lr.DateTime_Actual.Value.AddSeconds(elapsed.TotalSeconds);
                lr.Generated_Utc = lr.Generated_Utc.Value.AddSeconds(elapsed.TotalSeconds);
                return;
            }

            // A parked report with a new position time replaces the cached entry.
            _localCache.Cache<LocationReport>(key, lr);
        }

        private void forceOldPositionTimestamp(LocationReport lr)
        {
            if (lr.Device_ID == 0)
            {
                return;
            }

            string key = HAS_GPS_PREFIX + lr.Device_ID.ToString();
            if (!_localCache.HasKey(key))
            {
                _localCache.Cache<LocationReport>(key, lr);
                return;
            }

            var cached = _localCache.Get<LocationReport>(key);
            if (!cached.DateTime_Received.HasValue || !cached.DateTime_Actual.HasValue || !cached.Generated_Utc.HasValue
                || !lr.DateTime_Received.HasValue)
            {
                return;
            }

            // Example: cached received 10:00 and actual 09:58, this report received 10:03, so
            // actual becomes 10:01. Generated_Utc shifts by the same 3 minutes.
            TimeSpan elapsed = lr.DateTime_Received.Value - cached.DateTime_Received.Value;
            lr.DateTime_Actual = cached.DateTime_Actual.Value.AddSeconds(elapsed.TotalSeconds);
            lr.Generated_Utc = cached.Generated_Utc.Value.AddSeconds(elapsed.TotalSeconds);
        }
    }
}
