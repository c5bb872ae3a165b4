/*
 * Processing order is: re-parse the frame, resolve the device, save a position report for V1, V2
 * and V4 frames plus a power-cut report on a new alarm, and run each saved report through the trip
 * check. After that, a battery report is added for HTBT frames when the percentage changed, and
 * everything is published to the MQ. Report types and alarm states depend on per-device local
 * cache entries for ignition, harsh driving, power cut and last location. Results for a message
 * therefore depend on what earlier messages for the same device left there.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using QuariVan.EF;
using QuariVan.EFCache;


using LocationReport = QuariVan.EF.LocationReport;

namespace QuariVan
{
    /// <summary>
    /// Decodes queued ElraTraG0 messages and saves location, power-cut and battery reports. It
    /// then runs trip checks and publishes every resulting report.
    /// </summary>
    internal sealed class ElraTraG0ProcessorWorker
    {
        private const string UTC_TIME_ZONE = "Etc/UTC";

        private readonly IProcessor<ElraTraG0ProcessedData> _processor;
        private readonly IDeviceRepository _deviceRepository;
        private readonly ILocationReportRepository _locationReportRepository;
        private readonly ICache _localCache;
        private readonly ITripReportCheckService _tripReportCheckService;
        private readonly IIgnitionPeriodService _ignitionPeriodService;
        private readonly IMQ _mq;
        /// <summary>
        /// When true, process throws for every message before any parsing or saving.
        /// </summary>
        private readonly bool _forceProcessingError;
        private readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        public ElraTraG0ProcessorWorker(
            IProcessor<ElraTraG0ProcessedData> processor,
            IDeviceRepository deviceRepository,
            ILocationReportRepository locationReportRepository,
            ICache localCache,
            ITripReportCheckService tripReportCheckService,
            IIgnitionPeriodService ignitionPeriodService,
            IMQ mq,
            bool forceProcessingError = false)
        {
            _processor = processor;
            _deviceRepository = deviceRepository;
            _locationReportRepository = locationReportRepository;
            _localCache = localCache;
            _tripReportCheckService = tripReportCheckService;
            _ignitionPeriodService = ignitionPeriodService;
            _mq = mq;
            _forceProcessingError = forceProcessingError;
        }

        /// <summary>
        /// This is the handler given to the ingress queue. Work is synchronous, so any exception,
        /// including the forced one, is thrown from the call itself.
        /// </summary>
        public Task ProcessAsync(ElraTraG0IngressMessage item)
        {
            process(item);
            return Task.CompletedTask;
        }

        private void process(ElraTraG0IngressMessage item)
        {
            if (_forceProcessingError)
            {
                throw new Exception("ElraTraG0 forced processing error (DLQ test)");
            }

            // The full frame is parsed here, since ingress parsed only the header. No client is
            // attached, so the worker cannot reply to the device.
            var receivedData = new ElraTraG0ReceivedData(null, item.Data);
            var processed = _processor.Process(receivedData);
            if (processed == null)
            {
                _logger.Warn("ElraTraG0 worker: failed to parse message from " + item.RemoteEndPoint);
                return;
            }

            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.IMEI, EDeviceType.ElraTraG0);
            if (device == null)
            {
                return;
            }

            // The protocol is set and the device is registered with the trip check service before
            // any report is built or checked.
            checkDeviceProtocolProperty(device);
            _tripReportCheckService.AddDeviceId(device.ID);

            // Raw frame text goes to a per-device log named by device ID.
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(item.DataString);

            List<LocationReport> locationReports = saveToDatabase(device, processed);
            // check publishes the trip reports it makes, so they are not added to locationReports.
            foreach (var lr in locationReports)
            {
                // Each report is checked at its own Generated_Utc, which commonMappings always
                // sets, so .Value has a value here.
                _tripReportCheckService.check(device, lr, lr.Generated_Utc.Value);
            }

            // The battery report is added after the trip checks, so it is published but never
            // trip-checked.
            var batteryReport = saveInternalBatteryReport(device, processed);
            if (batteryReport != null)
            {
                locationReports.Add(batteryReport);
            }

            foreach (var lr in locationReports)
            {
                if (lr == null) continue;
                _mq.PublishMessage(device, lr);
            }
        }

        private List<LocationReport> saveToDatabase(QuariVan.EF.Device device, ElraTraG0ProcessedData processed)
        {
            var reports = new List<LocationReport>();

            // Only V1, V2 and V4 give reports. Any other command, or a position frame missing
            // Latitude or Longitude, returns an empty list. A position frame can give two reports:
            // the common one, and a power-cut report when EquStatus_PowerCutAlarm is present.
            switch (processed.Command)
            {
                case "V1":
                case "V2":
                case "V4":
                    if (!processed.HasProperty("Latitude") || !processed.HasProperty("Longitude"))
                    {
                        return reports;
                    }

                    var lr = saveCommonReport(device, processed);
                    if (lr != null)
                    {
                        reports.Add(lr);
                    }

                    if (processed.HasProperty("EquStatus_PowerCutAlarm"))
                    {
                        var powerCutLr = savePowerCutReport(device, processed);
                        if (powerCutLr != null)
                        {
                            reports.Add(powerCutLr);
                        }
                    }
                    break;
            }

            return reports;
        }

        private LocationReport saveInternalBatteryReport(QuariVan.EF.Device device, ElraTraG0ProcessedData processed)
        {
            // Applies only to HTBT frames that have a BatteryPercentage double.
            if (processed.Command != "HTBT" || !processed.HasProperty<double>("BatteryPercentage"))
            {
                return null;
            }

            // The value is compared in its string form, so 85 and 85.0 both give "85" and count as
            // unchanged.
            var batteryPercentage = processed.Get<double>("BatteryPercentage").ToString();
            if (!InternalBatteryReport.HasChanged(_localCache, device, batteryPercentage))
            {
                return null;
            }

            var lr = InternalBatteryReport.Create(
                device, DateTime.UtcNow, UTC_TIME_ZONE,
                string.Format("Status: Battery: {0}%", batteryPercentage),
                new Dictionary<string, string> { { "Battery", batteryPercentage } });

            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID.ToString());
            return lr;
        }

        private LocationReport saveCommonReport(QuariVan.EF.Device device, ElraTraG0ProcessedData processed)
        {
            LocationReport lr = new LocationReport();
            MainReport mr = new MainReport();
            lr.MainReportCore = mr;

            commonMappings(lr, mr, device, processed);

            // A missing flag gives null, and a null status never counts as changed.
            var ignition = getBoolStatus(processed, "EquStatus_AccOn");
            var harshBraking = getBoolStatus(processed, "EquStatus_HarshBraking");
            var harshAccel = getBoolStatus(processed, "EquStatus_HarshAcceleration");
            var harshCorner = getBoolStatus(processed, "EquStatus_HarshCornering");

            // All four change checks run before the type is chosen, so every cache entry is
            // updated on each message even when a higher-priority type wins.
            var ignChanged = shouldUpdateIgnitionStatus(device, ignition, lr.DateTime_Actual);
            var harshBrakingChanged = hasHarshStatusChanged(device, harshBraking, lr.DateTime_Actual, "CTKG0_HARSH_BRAKING_{0}");
            var harshAccelChanged = hasHarshStatusChanged(device, harshAccel, lr.DateTime_Actual, "CTKG0_HARSH_ACCELERATION_{0}");
            var harshCornerChanged = hasHarshStatusChanged(device, harshCorner, lr.DateTime_Actual, "CTKG0_HARSH_CORNERING_{0}");

            // Type precedence is an ignition change, then harsh braking, acceleration or cornering
            // that just turned on, then Moving for any positive speed. After those comes Stopped
            // if the trip service holds a start location, and Parked otherwise. A harsh flag that
            // just turned off falls through to the speed check.
            if (ignChanged)
            {
                lr.Type = ignition.Value
                    ? (int)LocationReportEnumType.IgnitionOn
                    : (int)LocationReportEnumType.IgnitionOff;
                // The ignition period service is called only on an ignition change, before the
                // report is saved.
                _ignitionPeriodService.check(device, lr);
            }
            else if (harshBrakingChanged && harshBraking.Value)
            {
                lr.Type = (int)LocationReportEnumType.SuddenStop;
            }
            else if (harshAccelChanged && harshAccel.Value)
            {
                lr.Type = (int)LocationReportEnumType.KickedStart;
            }
            else if (harshCornerChanged && harshCorner.Value)
            {
                lr.Type = (int)ElraTraLocationReportType.HarshCornering;
            }
            else if (mr.Speed.HasValue && mr.Speed.Value > 0.0)
            {
                lr.Type = (int)LocationReportEnumType.Moving;
            }
            else if (_tripReportCheckService.HasStartLocation(device.ID))
            {
                lr.Type = (int)LocationReportEnumType.Stopped;
            }
            else
            {
                lr.Type = (int)LocationReportEnumType.Parked;
            }

            // Old-position handling runs before save, so any coordinates copied from the last
            // location are stored.
            doCheckOldLocation(lr);
            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID.ToString());
            return lr;
        }

        private LocationReport savePowerCutReport(QuariVan.EF.Device device, ElraTraG0ProcessedData processed)
        {
            var powerCut = processed.Get<bool>("EquStatus_PowerCutAlarm");
            var cacheKey = string.Format("CTKG0_POWER_CUT_ALARM_{0}", device.ID);
            // The alarm is compared with the cached state, and a repeat of the same state stores
            // nothing.
            var cachedState = _localCache.Get<bool>(cacheKey);

            // Don't store again if it is the same state
            if (powerCut == cachedState) return null;

            // On clear (goes back to false)
            if (!powerCut)
            {
                _localCache.Cache(cacheKey, powerCut);
                return null;
            }

            // On alarm (goes to true)
            LocationReport lr = new LocationReport();
            MainReport mr = new MainReport();
            lr.MainReportCore = mr;

            commonMappings(lr, mr, device, processed);

            lr.Type = (int)ElraTraLocationReportType.PowerCut;
            doCheckOldLocation(lr);

            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID.ToString());

            // The cache is set to true only after the save, so if saving throws, the next alarm
            // frame tries again.
            _localCache.Cache(cacheKey, powerCut);
            return lr;
        }

        private void commonMappings(LocationReport lr, MainReport mr, QuariVan.EF.Device device, ElraTraG0ProcessedData processed)
        {
            // Without UtcDateTimeObject the current UTC time is used, with Kind set to Utc before
            // the time zone conversion.
            lr.Generated_Utc = processed.HasProperty("UtcDateTimeObject")
                ? processed.Get<DateTime>("UtcDateTimeObject")
                : DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);
            lr.Device_ID = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            if (processed.HasProperty("Latitude") && processed.HasProperty("Longitude"))
            {
                // Coordinates are read as decimals and stored as strings. When either is absent,
                // both stay unset, which doCheckOldLocation then flags.
                mr.Latitude = processed.Get<decimal>("Latitude").ToString();
                mr.Longitude = processed.Get<decimal>("Longitude").ToString();
            }

            if (processed.HasProperty("SpeedKph"))
            {
                // Speed is stored as SpeedKph × 1000, so 12.5 gives 12500. Without SpeedKph, Speed
                // stays null and the report cannot be Moving.
                mr.Speed = processed.Get<double>("SpeedKph") * 1000;
            }

            if (processed.HasProperty("DirectionWord"))
            {
                mr.Direction = processed.Get<string>("DirectionWord");
            }
        }

        private static bool? getBoolStatus(ElraTraG0ProcessedData processed, string property)
        {
            // Returns null when HasProperty<bool> reports the property absent.
            if (!processed.HasProperty<bool>(property))
            {
                return null;
            }
            return processed.Get<bool>(property);
        }

        /// <summary>
        /// Reports whether ignition changed and records the new status with its time. The first
        /// status seen counts as a change, while an older timestamp or a repeated status returns
        /// false and leaves the cache as is. For example, with {true, 10:00} cached, {false, 10:05}
        /// returns true and replaces the entry, but {false, 09:55} returns false. An equal
        /// timestamp is not older and goes on to the status comparison.
        /// </summary>
        private bool shouldUpdateIgnitionStatus(QuariVan.EF.Device device, bool? status, DateTime? timestamp)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;

            var cacheKey = string.Format("IGNITION_STATUS_{0}", device.ID);
            var cachedValue = _localCache.Get<JObject>(cacheKey);

            var value = new JObject
            {
                ["status"] = status.Value,
                ["timestamp"] = timestamp.Value
            };

            if (cachedValue == null)
            {
                _localCache.Cache(cacheKey, value);
                return true;
            }

            if (cachedValue.Value<DateTime>("timestamp") > timestamp.Value)
            {
                return false;
            }
            if (cachedValue.Value<bool>("status") == status.Value)
            {
                return false;
            }

            _localCache.Cache(cacheKey, value);
            return true;
        }

        /// <summary>
        /// Works like shouldUpdateIgnitionStatus, except that the first status seen only seeds the
        /// cache and returns false. A flag that is already true on the device's first message
        /// therefore raises no event.
        /// </summary>
        private bool hasHarshStatusChanged(QuariVan.EF.Device device, bool? status, DateTime? timestamp, string keyFormat)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;

            var cacheKey = string.Format(keyFormat, device.ID);
            var cachedValue = _localCache.Get<JObject>(cacheKey);

            var value = new JObject
            {
                ["status"] = status.Value,
                ["timestamp"] = timestamp.Value
            };

            if (cachedValue == null)
            {
                _localCache.Cache(cacheKey, value);
                return false;
            }

            if (cachedValue.Value<DateTime>("timestamp") > timestamp.Value)
            {
                return false;
            }
            if (cachedValue.Value<bool>("status") == status.Value)
            {
                return false;
            }

            _localCache.Cache(cacheKey, value);
            return true;
        }

        private void doCheckOldLocation(LocationReport lrRef)
        {
            if (lrRef?.MainReportCore == null)
                return;

            var mr = lrRef.MainReportCore;
            var latitude = mr.GetLatitudeDecimal();
            var longitude = mr.GetLongitudeDecimal();
            // Flags an old position when both coordinates are missing or both are exactly 0. A
            // single missing coordinate is not flagged.
            if ((!latitude.HasValue && !longitude.HasValue) || (latitude == 0 && longitude == 0))
            {
                lrRef.IsOldPositionFlag = true;
            }

            // The cache key is last_location_ plus the device ID. If there is no cached report
            // with a main report, nothing more is done.
            var lastLocation = _localCache.Get<LocationReport>("last_location_" + lrRef.Device_ID);
            if (lastLocation?.MainReportCore == null)
                return;

            // Only a flagged report newer than the cached one takes its coordinates, so a late
            // report never takes a position recorded after it.
            if (lrRef.IsOldPositionFlag && lrRef.DateTime_Actual > lastLocation.DateTime_Actual)
            {
                lrRef.MainReportCore.Latitude = lastLocation.MainReportCore.Latitude;
                lrRef.MainReportCore.Longitude = lastLocation.MainReportCore.Longitude;
            }
        }

        private void checkDeviceProtocolProperty(QuariVan.EF.Device device)
        {
            // A device that already has a protocol is left alone. Otherwise FCTv1 is stored and
            // also set on the in-memory device, so later code for this message sees it.
            if (!string.IsNullOrEmpty(device.protocol)) return;

            var deviceProtocol = DeviceProtocol.FCTv1;
            _deviceRepository.setDeviceProtocol(device.ID, deviceProtocol);
            device.protocol = deviceProtocol;
        }
    }
}
