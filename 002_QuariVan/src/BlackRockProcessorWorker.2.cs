/*
 * Turns each Black Rock ingress message into location reports: the device is resolved by IMEI, the
 * raw data is parsed by the injected processor, and the parsed fields decide which reports are
 * built, saved through the location report repository and published on the message queue.
 * Per-device state lives in the shared local cache under three kinds of key: the last ignition
 * status, the last power-connected status, and the last report stored under the has_gps_ prefix.
 * That cached report is used to shift the timestamps of reports that reuse an old position. The
 * trip report check service is told about every parsed message's device, and it is consulted both
 * to classify a stop and to produce an extra trip report.
 */
using Newtonsoft.Json.Linq;
using NLog;
using QuariVan.EF;
using QuariVan.EFCache;


namespace QuariVan
{
    /// <summary>
    /// Ingress message processor. Handles device lookup, cache lookups and location
    /// reporting.
    /// </summary>
    internal sealed class BlackRockProcessorWorker
    {
        /// <summary>
        /// Source zone passed to Helper.ConvertUtcToLocal, alongside the device's own time zone as
        /// the target.
        /// </summary>
        private const string UTC_TIME_ZONE = "Etc/UTC";
        /// <summary>
        /// Compared against MainReport.Speed, which is the parsed speed times 1000. A parsed speed
        /// of 4 gives 4000 and counts as moving; 3 gives exactly 3000 and does not.
        /// </summary>
        private const double MIN_SPEED_FOR_MOVING = 3000;
        /// <summary>
        /// Per-device cache key for a JSON object holding the last ignition status and its
        /// timestamp; device ID 42 gives "blackrock.dev_42.ign".
        /// </summary>
        private const string IGNITION_KEY_STATUS_FORMAT = "blackrock.dev_{0}.ign";
        /// <summary>
        /// Same shape as the ignition key, holding the last power-connected status read by
        /// isPowerCut.
        /// </summary>
        private const string POWER_CONNECTED_KEY_STATUS_FORMAT = "blackrock.dev_{0}.power";
        /// <summary>
        /// Prefix plus device ID keys the cached LocationReport that the old-position timestamp
        /// methods measure from.
        /// </summary>
        private const string HAS_GPS_PREFIX = "has_gps_";

        private readonly IProcessor<BlackRockProcessedData> _processor;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILocationReportRepository _locationReportRepository;
        /// <summary>
        /// Carries per-device state between messages; the read-then-write sequences below take no
        /// lock of their own.
        /// </summary>
        private readonly ICache _localCache;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IMQ _mq;
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public BlackRockProcessorWorker(
            IProcessor<BlackRockProcessedData> processor,
            IDeviceRepository deviceRepository,
            ILocationReportRepository locationReportRepository,
            ICache localCache,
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
        /// Process a message synchronously and return a completed task.
        /// </summary>
        public Task ProcessAsync(BlackRockIngressMessage item)
        {
            // Runs on the caller's thread, so an exception from process leaves ProcessAsync
            // directly instead of faulting the returned task.
            this.process(item);
            return Task.CompletedTask;
        }

        private void process(BlackRockIngressMessage item)
        {
            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(item.Imei, TMShared.EDeviceType.BlackRockIotGateway);
            // A null device ends processing with no log entry and no report.
            if (device == null) return;

            var receivedData = new TMClientReceivedData(null, item.Data);
            var processed = _processor.Process(receivedData);
            // Unparseable data is logged with the sender's endpoint and dropped before anything is
            // stored or logged per device.
            if (processed == null)
            {
                _logger.Warn("BlackRock worker: failed to parse message from " + item.RemoteEndPoint);
                return;
            }

            var deviceLogger = LogHelper.GetLoggerForDevice(device.ID.ToString());
            // The raw text reaches the per-device log only after parsing has succeeded.
            deviceLogger.Info(item.DataString);

            this.checkDeviceProtocolProperty(device);

            // Every parsed message registers its device here, before any report is built or
            // classified.
            _tripReportCheckService.AddDeviceId(device.ID);
            this.handleProcessedData(processed, device);
        }

        /// <summary>
        /// The branches are exclusive. With coordinates, a main report is built, plus an optional
        /// trip report and power-cut report. Without coordinates, a harsh flag yields an
        /// old-position report; otherwise, a power status yields a report only on a power cut.
        /// Anything else produces nothing.
        /// </summary>
        private void handleProcessedData(BlackRockProcessedData processed, Device device)
        {
            if (processed.Latitude.HasValue && processed.Longitude.HasValue)
            {
                _logger.Info($"BlackRock Creating LocationReport for IMEI {processed.IMEI} at {processed.Timestamp}");
                _logger.Info($"BlackRock Latitude: {processed.Latitude}, Longitude: {processed.Longitude}, Speed: {processed.Speed}");
                var locationReport = createLocationReport(processed, device);
                _locationReportRepository.save(locationReport);

                var lrsToPublish = new List<LocationReport> { locationReport };
                // DeleteFlag comes from checkAdvanceTimestamp; such reports are still saved and
                // published but skip the trip check.
                if (locationReport.DeleteFlag != true)
                {
                    var tripLr = checkTripReport(device, locationReport);
                    if (tripLr != null) lrsToPublish.Add(tripLr);
                }

                // Runs whatever type the main report got and updates the cached power state as a
                // side effect.
                var powerCutLr = createLocationReportIfIsPowerCut(processed, device);
                if (powerCutLr != null)
                {
                    _locationReportRepository.save(powerCutLr);
                    lrsToPublish.Add(powerCutLr);
                }

                // Publishes in list order: main report, then trip report, then power-cut report.
                publishLocationReports(device, lrsToPublish);
            }
            else if (processed.IsHarshAcc.HasValue || processed.IsHarshDec.HasValue || processed.IsHarshCornering.HasValue)
            {
                var lr = createOldLocationReport(processed, device);
                _locationReportRepository.save(lr);
                var lrs = new List<LocationReport> { lr };
                publishLocationReports(device, lrs);
            }
            else if (processed.IsPowerConnected.HasValue)
            {
                var powerCutLr = createLocationReportIfIsPowerCut(processed, device);
                if (powerCutLr != null)
                {
                    _locationReportRepository.save(powerCutLr);
                    var lrs = new List<LocationReport> { powerCutLr };
                    publishLocationReports(device, lrs);
                }
            }
        }

        private void publishLocationReports(Device device, List<LocationReport> lrs)
        {
            foreach (var lr in lrs)
            {
                // Null entries are skipped; each remaining report is published as its own message.
                if (lr != null) _mq.PublishMessage(device, lr);
            }
        }

        private void checkAdvanceTimestamp(Device device, LocationReport lr)
        {
            // With now at 12:00 on day D, a Generated_Utc of 12:01 on D+3 is flagged; a null
            // Generated_Utc compares false and is never flagged.
            if (lr.Generated_Utc > DateTime.UtcNow.AddDays(3))
                lr.DeleteFlag = true;
        }

        private LocationReport checkTripReport(Device device, LocationReport lr)
        {
            // Generated_Utc must have a value here; .Value throws when it is null.
            return _tripReportCheckService.check(device, lr, lr.Generated_Utc!.Value);
        }

        private LocationReport createLocationReport(BlackRockProcessedData processed, Device device)
        {
            var lr = new LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                Generated_Utc = processed.Timestamp,
                DateTime_Actual = Helper.ConvertUtcToLocal(processed.Timestamp ?? DateTime.UtcNow, device.TimeZone!, UTC_TIME_ZONE),
                IsOldPositionFlag = processed.HasGpsPosition == false
            };

            // Runs before classification, so a far-future report is flagged whatever its type.
            checkAdvanceTimestamp(device, lr);

            // A code missing from the map is shown as "Unknown (" plus the raw value instead of
            // failing in the indexer.
            var gpsStatus = BlackRockConstants.GPS_STATUS_MAP.ContainsKey(processed.GpsStatus)
                ? BlackRockConstants.GPS_STATUS_MAP[processed.GpsStatus]
                : $"Unknown ({processed.GpsStatus})";

            var additionalInfo = string.Format("GPS Status: {0} and Satellite Count: {1}",
                gpsStatus, processed.SatelliteCount);

            var mainReportCore = new MainReport
            {
                Latitude = processed.Latitude?.ToString("F6"),
                Longitude = processed.Longitude?.ToString("F6"),
                Speed = processed.Speed * 1000,
                Direction = Helper.degreeToDirection(processed.Azimuth),
                Info_Details = additionalInfo
            };
            lr.MainReportCore = mainReportCore;

            bool accChanged = false;
            // The ignition cache is updated only when no harsh or vibration flag is set.
            // IsPowerCut is not in this list, so on a power-cut message the ignition state can
            // still be consumed even though the type becomes 66.
            if ((processed.IsHarshAcc == true || processed.IsHarshDec == true || processed.IsHarshCornering == true || processed.IsVibrationAlarm == true) == false)
            {
                accChanged = hasAccChanged(device, processed);
            }

            // The first true flag wins in this order. Otherwise, an ignition change gives 5 (on)
            // or 6 (off), then speed, a trip start location, and finally the default.
            if (processed.IsHarshAcc == true) { lr.Type = 17; lr.HeaderString = "Harsh Acceleration"; }
            else if (processed.IsHarshDec == true) { lr.Type = 18; lr.HeaderString = "Harsh Deceleration"; }
            else if (processed.IsHarshCornering == true) { lr.Type = 62; lr.HeaderString = "Harsh Cornering"; }
            else if (processed.IsPowerCut == true) { lr.Type = 66; lr.HeaderString = "PowerCut"; }
            else if (processed.IsVibrationAlarm == true) { lr.Type = 3; lr.HeaderString = "Motion Alarm"; }
            else
            {
                if (accChanged)
                    lr.Type = processed.IsIgnitionOn == true ? 5 : 6;
                else if (mainReportCore.Speed.HasValue && mainReportCore.Speed.Value > MIN_SPEED_FOR_MOVING)
                    lr.Type = 12; // Movement
                else if (_tripReportCheckService.HasStartLocation(device.ID))
                    lr.Type = 11; // Stop
                else
                    lr.Type = 13; // Normal
            }

            // Must follow classification because the cache step treats only Type 13 as having a
            // position.
            cacheResolveOldPsitionTimestamp(lr);
            return lr;
        }

        private LocationReport? createLocationReportIfIsPowerCut(BlackRockProcessedData processed, Device device)
        {
            // Builds a report only on the connected-to-disconnected transition detected by
            // isPowerCut.
            if (!isPowerCut(device, processed)) return null;

            // Coordinates are kept only when HasGpsPosition is true and both are present;
            // otherwise they are null and the report is marked old. No speed is set.
            var hasPosition = processed.HasGpsPosition == true &&
                              processed.Latitude != null && processed.Longitude != null;
            var isOldPosition = !hasPosition;

            var lr = new LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                Generated_Utc = processed.Timestamp,
                DateTime_Actual = Helper.ConvertUtcToLocal(processed.Timestamp ?? DateTime.UtcNow, device.TimeZone!, UTC_TIME_ZONE),
                IsOldPositionFlag = isOldPosition
            };

            checkAdvanceTimestamp(device, lr);

            var gpsStatus = BlackRockConstants.GPS_STATUS_MAP.ContainsKey(processed.GpsStatus)
                ? BlackRockConstants.GPS_STATUS_MAP[processed.GpsStatus]
                : $"Unknown ({processed.GpsStatus})";

            var additionalInfo = string.Format("GPS Status: {0} and Satellite Count: {1}",
                gpsStatus, processed.SatelliteCount);

            var mainReportCore = new MainReport
            {
                Latitude = hasPosition ? processed.Latitude?.ToString("F6") : null,
                Longitude = hasPosition ? processed.Longitude?.ToString("F6") : null,
                Direction = Helper.degreeToDirection(processed.Azimuth),
                Info_Details = additionalInfo
            };

            lr.MainReportCore = mainReportCore;
            lr.Type = 66; // Power Cut
            lr.HeaderString = "PowerCut";

            cacheResolveOldPsitionTimestamp(lr);
            return lr;
        }

        /// <summary>
        /// Ignores the message's own timestamp; times come from the cached has_gps_ report or from
        /// the current time.
        /// </summary>
        private LocationReport? createOldLocationReport(BlackRockProcessedData processed, Device device)
        {
            var lr = new LocationReport
            {
                Device_ID = device.ID,
                DateTime_Received = DateTime.UtcNow,
                IsOldPositionFlag = true
            };

            // When the cache has no entry, this report is stored before its times are set. When
            // there is one, the times are extrapolated from it.
            forceOldPositionTimestamp(lr);

            // These fallbacks fill only what forceOldPositionTimestamp left empty.
            if (!lr.DateTime_Actual.HasValue)
                lr.DateTime_Actual = Helper.ConvertUtcToLocal(DateTime.UtcNow, device.TimeZone!, UTC_TIME_ZONE);
            if (!lr.Generated_Utc.HasValue)
                lr.Generated_Utc = DateTime.UtcNow;

            checkAdvanceTimestamp(device, lr);

            var mainReportCore = new MainReport
            {
                Latitude = null,
                Longitude = null,
                Speed = null,
                Direction = null
            };

            lr.MainReportCore = mainReportCore;

            // If none of the three flags is true, Type and HeaderString stay unset.
            if (processed.IsHarshAcc == true) { lr.Type = 17; lr.HeaderString = "Harsh Acceleration"; }
            else if (processed.IsHarshDec == true) { lr.Type = 18; lr.HeaderString = "Harsh Deceleration"; }
            else if (processed.IsHarshCornering == true) { lr.Type = 62; lr.HeaderString = "Harsh Cornering"; }

            return lr;
        }

        private void checkDeviceProtocolProperty(Device? device)
        {
            if (device == null) return;

            // The repository is written only while the protocol is empty. The in-memory device is
            // updated too, so the rest of this message sees the value.
            if (!string.IsNullOrEmpty(device.protocol))
                return;

            var protocol = DeviceProtocol.BlackRockIot;
            this._deviceRepository.setDeviceProtocol(device.ID, protocol);

            device.protocol = protocol;
        }

        /// <summary>
        /// Returns true when the device has no cached status yet, or when the status flips with a
        /// timestamp not older than the cached one. Cached {on, 10:00} and message {off, 10:05}
        /// replace the entry and return true. A message {off, 09:55} returns false and leaves the
        /// entry.
        /// </summary>
        private bool hasAccChanged(Device device, BlackRockProcessedData processed)
        {
            var Key = string.Format(IGNITION_KEY_STATUS_FORMAT, device.ID);
            // A missing status or timestamp returns false without touching the cache.
            if (processed.IsIgnitionOn == null)
                return false;
            if (processed.Timestamp == null)
                return false;

            // Clamps the shared processed object. The main report already copied the unclamped
            // timestamp, while the later power-cut report sees the clamped one.
            if (processed.Timestamp > DateTime.UtcNow)
                processed.Timestamp = DateTime.UtcNow;

            var newValue = new JObject();
            newValue["status"] = processed.IsIgnitionOn.Value;
            newValue["timestamp"] = processed.Timestamp.Value;

            if (!_localCache.HasKey(Key))
            {
                _localCache.Cache<JObject>(Key, newValue!);
                return true;
            }

            var currentValue = _localCache.Get<JObject>(Key)!;
            var currentTimestamp = currentValue.Value<DateTime>("timestamp");
            if (currentTimestamp > processed.Timestamp.Value)
            {
                // A cached timestamp in the future is discarded, so the next message seeds the
                // entry again.
                if (currentTimestamp > DateTime.UtcNow)
                    _localCache.Delete(Key);
                return false;
            }
            if (currentValue.Value<bool>("status") == processed.IsIgnitionOn.Value)
                return false;

            _localCache.Cache<JObject>(Key, newValue!);
            return true;
        }

        /// <summary>
        /// The first report for a device seeds the cache, whatever its type. Later, only Type 13
        /// reports take part. A report with the same DateTime_Actual as the cached one is shifted
        /// by the receive gap; a different one replaces the cache entry.
        /// </summary>
        private void cacheResolveOldPsitionTimestamp(LocationReport lr)
        {
            if (lr.Device_ID == 0) return;

            var hasKey = _localCache.HasKey(HAS_GPS_PREFIX + lr.Device_ID.ToString());
            var hasPosition = lr.Type == 13;

            if (!hasKey)
            {
                _localCache.Cache(HAS_GPS_PREFIX + lr.Device_ID.ToString(), lr);
                return;
            }

            if (!hasPosition) return;

            var cacheLr = _localCache.Get<LocationReport>(HAS_GPS_PREFIX + lr.Device_ID.ToString())!;
            if (cacheLr.DateTime_Received == null || cacheLr.DateTime_Actual == null ||
                lr.DateTime_Received == null || lr.DateTime_Actual == null) return;

            // Cached received at 10:00:00 and this one received at 10:00:30 shifts both times
            // forward by 30 seconds. The cache keeps its entry, so repeats keep measuring from it.
            if (cacheLr.DateTime_Actual.Value == lr.DateTime_Actual.Value)
            {
                var timeSpan = lr.DateTime_Received.Value - cacheLr.DateTime_Received.Value;
                lr.DateTime_Actual = lr.DateTime_Actual.Value.AddSeconds(timeSpan.TotalSeconds);
                // Generated_Utc must have a value here, or .Value throws.
                lr.Generated_Utc = lr.Generated_Utc!.Value.AddSeconds(timeSpan.TotalSeconds);
            }
            else
            {
                _localCache.Cache(HAS_GPS_PREFIX + lr.Device_ID.ToString(), lr);
            }
        }

        private void forceOldPositionTimestamp(LocationReport lr)
        {
            // Device ID 0 is skipped, leaving both times for the caller's fallbacks.
            if (lr.Device_ID == 0) return;
            if (!_localCache.HasKey(HAS_GPS_PREFIX + lr.Device_ID.ToString()))
            {
                _localCache.Cache(HAS_GPS_PREFIX + lr.Device_ID.ToString(), lr);
                return;
            }

            var cacheLr = _localCache.Get<LocationReport>(HAS_GPS_PREFIX + lr.Device_ID.ToString())!;
            if (cacheLr.DateTime_Received == null || cacheLr.DateTime_Actual == null ||
                lr.DateTime_Received == null) return;
            // Cached received at 10:00 with actual 09:58, and this one received at 10:02, gives
            // actual 10:00; Generated_Utc moves by the same two minutes.
            var timeSpan = lr.DateTime_Received.Value - cacheLr.DateTime_Received.Value;
            lr.DateTime_Actual = cacheLr.DateTime_Actual.Value.AddSeconds(timeSpan.TotalSeconds);
            // The cached Generated_Utc must have a value, or .Value throws.
            lr.Generated_Utc = cacheLr.Generated_Utc!.Value.AddSeconds(timeSpan.TotalSeconds);
        }

        /// <summary>
        /// True only when the cached status is connected and this message says disconnected with a
        /// timestamp not older than the cached one. A first message seeds the cache and returns
        /// false, even when it already reports disconnected.
        /// </summary>
        private bool isPowerCut(Device device, BlackRockProcessedData processed)
        {
            if (processed.IsPowerConnected == null) return false;

            // Fills and clamps the shared processed timestamp, which the power-cut report built
            // next then uses.
            if (processed.Timestamp == null)
                processed.Timestamp = DateTime.UtcNow;

            if (processed.Timestamp > DateTime.UtcNow)
                processed.Timestamp = DateTime.UtcNow;

            var Key = string.Format(POWER_CONNECTED_KEY_STATUS_FORMAT, device.ID);

            var newValue = new JObject();
            newValue["status"] = processed.IsPowerConnected.Value;
            newValue["timestamp"] = processed.Timestamp.Value;

            if (!_localCache.HasKey(Key))
            {
                _localCache.Cache<JObject>(Key, newValue!);
                return false;
            }

            var currentValue = _localCache.Get<JObject>(Key)!;
            var currentTimestamp = currentValue.Value<DateTime>("timestamp");
            if (currentTimestamp > processed.Timestamp.Value)
            {
                if (currentTimestamp > DateTime.UtcNow)
                    _localCache.Delete(Key);
                return false;
            }

            if (currentValue.Value<bool>("status") == false)
            {
                if (processed.IsPowerConnected.Value == true)
                {
                    _localCache.Cache<JObject>(Key, newValue!);
                    return false;
                }
            }

            if (currentValue.Value<bool>("status") == true)
            {
                if (processed.IsPowerConnected.Value == false)
                {
                    _localCache.Cache<JObject>(Key, newValue!);
                    return true;
                }
            }

            // Equal statuses reach here and refresh the cached timestamp without reporting a power
            // cut.
            _localCache.Cache<JObject>(Key, newValue!);
            return false;
        }
    }
}
