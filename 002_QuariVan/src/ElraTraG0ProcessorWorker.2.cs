/*
 * Consumes the ElraTraG0 ingress queue and re-parses each message from its raw bytes. Each message
 * is tied to a device, turned into saved location reports, and those reports are published to MQ.
 * Only V1, V2 and V4 frames carrying both coordinates produce reports: a common report typed by
 * ignition, harsh-driving or speed state, and a power-cut report when that alarm turns on. Event
 * detection compares each frame with per-device state kept in the local cache, and a cached last
 * location fills in missing positions. Trip checks run after all reports are saved and may add
 * trip reports, and publishing comes last.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using QuariVan.EF;
using QuariVan.EFCache;
using Device = QuariVan.EF.Device;

namespace QuariVan
{
    /// <summary>
    /// Core ElraTra G0 processing logic — DB writes, report generation, MQ publish.
    /// Used by the worker pipeline.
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
        /// Set from the ElraTraG0ForceProcessingError setting by ElraTraG0WorkerService.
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
        /// Callback handed to the ingress queue. All work is synchronous, so an exception is thrown
        /// from the call itself rather than through the returned task.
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
                // Test hook: simulate a processing failure so the queue's retry/DLQ path runs
                throw new Exception("ElraTraG0 forced processing error (DLQ test)");
            }

            // Reconstruct a received-data object without a client connection.
            var args = new ElraTraG0ReceivedData(null, item.Data);
            // The frame is parsed in full here, unlike the header-only parse at ingress. A null
            // result is logged and the message is dropped without throwing, so it does not take
            // the failure path that an exception takes.
            var processed = (ElraTraG0ProcessedData) _processor.Process(args);
            if (processed == null)
            {
                _logger.Warn($"ElraTraG0 worker: failed to parse message from {item.RemoteEndPoint}");
                return;
            }

            var device = _deviceRepository.getOrAddDeviceIfAutoAdd(processed.IMEI, EDeviceType.ElraTraG0);
            if (device == null) return;

            checkDeviceProtocolProperty(device);
            // The device is registered with the trip report check service on every message, even
            // when the frame yields no report.
            _tripReportCheckService.AddDeviceId(device.ID);

            // The raw text goes to a per-device log whatever the command.
            LogHelper.GetLoggerForDevice(device.ID.ToString()).Info(item.DataString);

            var lrs = saveToDatabase(device, processed);
            // Iterates over a copy because trip reports are appended to lrs inside the loop, and
            // adding to the list being enumerated would throw. The appended trip reports are not
            // checked themselves, and each check uses the report's own UTC time.
            foreach (var lr in new System.Collections.Generic.List<LocationReport>(lrs))
            {
                var tmp = _tripReportCheckService.check(device, lr, lr.Generated_Utc.Value);
                if (tmp != null) lrs.Add(tmp);
            }

            // Publish all to MQ after trip checks are complete
            foreach (var lr in lrs)
            {
                if (lr != null) _mq.PublishMessage(device, lr);
            }
        }

        /// <summary>
        /// Decides what (if anything) belongs in the database for this frame.
        /// </summary>
        private System.Collections.Generic.List<LocationReport> saveToDatabase(
            Device device, ElraTraG0ProcessedData processed)
        {
            var ret = new System.Collections.Generic.List<LocationReport>();

            // Any other command yields an empty list, so nothing is saved or published for it.
            switch (processed.Command)
            {
                case "V1":
                case "V2":
                case "V4":
                    // Without both coordinates the frame is dropped entirely, including any
                    // power-cut alarm it carries.
                    if (!processed.HasProperty("Latitude") || !processed.HasProperty("Longitude")) return ret;
                    var lr = saveCommonReport(device, processed);
                    if (lr != null) ret.Add(lr);
                    // The power-cut report is considered only after the common report has been
                    // saved.
                    if (processed.HasProperty("EquStatus_PowerCutAlarm"))
                    {
                        var powerCut = savePowerCutReport(device, processed);
                        if (powerCut != null) ret.Add(powerCut);
                    }
                    break;
            }

            return ret;
        }

        // ── V1/V2/V4 Common Report ────────────────────────────────────────────

        private LocationReport saveCommonReport(Device device, ElraTraG0ProcessedData processed)
        {
            var lr = new LocationReport();
            var mr = new MainReport();
            lr.MainReportCore = mr;

            commonMappings(lr, mr, device, processed);

            // Event type detection — priority: ACC > HarshBraking > HarshAcceleration > HarshCornering > Speed
            bool? accOn        = getBoolStatus(processed, "EquStatus_AccOn");
            bool? harshBraking = getBoolStatus(processed, "EquStatus_HarshBraking");
            bool? harshAccel   = getBoolStatus(processed, "EquStatus_HarshAcceleration");
            bool? harshCorner  = getBoolStatus(processed, "EquStatus_HarshCornering");

            // All four change checks run before the branch, so every cache entry is updated on
            // each frame even when a higher-priority event sets the type. Example: braking goes
            // from false to true in the same frame as ignition turns on. The report is
            // IgnitionTurnedOn, the braking entry now holds true, and the next braking frame
            // reports no HarshBrakingStarted.
            bool accChanged   = shouldUpdateIgnitionStatus(device, accOn, lr.DateTime_Actual);
            bool hbChanged    = hasHarshStatusChanged(device, harshBraking, lr.DateTime_Actual, "CTKG0_HARSH_BRAKING_{0}");
            bool haChanged    = hasHarshStatusChanged(device, harshAccel,   lr.DateTime_Actual, "CTKG0_HARSH_ACCELERATION_{0}");
            bool hcChanged    = hasHarshStatusChanged(device, harshCorner,  lr.DateTime_Actual, "CTKG0_HARSH_CORNERING_{0}");

            if (accChanged)
            {
                lr.Type = accOn.Value
                    ? LocationReportType.IgnitionTurnedOn
                    : LocationReportType.IgnitionTurnedOff;
                // The ignition period service sees only reports whose type is an ignition change.
                _ignitionPeriodService.check(device, lr);
            }
            else if (hbChanged && harshBraking.Value)
            {
                lr.Type = LocationReportType.HarshBrakingStarted;
            }
            else if (haChanged && harshAccel.Value)
            {
                lr.Type = LocationReportType.HarshAccelerationStarted;
            }
            else if (hcChanged && harshCorner.Value)
            {
                lr.Type = LocationReportType.HarshCorneringStarted;
            }
            else
            {
                // Harsh events are reported only on a change to true; a change back to false just
                // updates the cache and falls through to here. Any speed above zero counts as
                // moving, while trip checks use the threshold set in ElraTraG0WorkerService.
                if (mr.Speed != null && mr.Speed > 0)
                {
                    lr.Type = LocationReportType.Moving;
                }
                else if (_tripReportCheckService.HasStartLocation(device.ID))
                {
                    lr.Type = LocationReportType.Stopped;
                }
                else
                {
                    lr.Type = LocationReportType.Parked;
                }
            }

            // Runs before the save, so any substituted position is what gets stored.
            doCheckOldLocation(lr);

            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID);

            return lr;
        }

        // ── Power Cut Report ──────────────────────────────────────────────────

        private LocationReport savePowerCutReport(Device device, ElraTraG0ProcessedData processed)
        {
            bool powerCutOn = processed.Get<bool>("EquStatus_PowerCutAlarm");
            string cacheKey = $"CTKG0_POWER_CUT_ALARM_{device.ID}";
            bool previous = _localCache.Get<bool>(cacheKey);

            // A report is made only on a change from off to on, and repeated alarm frames produce
            // nothing.
            if (powerCutOn == previous)
            {
                return null;
            }

            if (!powerCutOn)
            {
                // Power restored — cache state but do not generate a report
                _localCache.Cache(cacheKey, powerCutOn);
                return null;
            }

            var lr = new LocationReport();
            var mr = new MainReport();
            lr.MainReportCore = mr;

            commonMappings(lr, mr, device, processed);

            lr.Type = LocationReportType.PowerCut;
            doCheckOldLocation(lr);

            _locationReportRepository.save(lr);
            _logger.Info("Location Report Processed: " + lr.ID);
            // The cache is written only after a successful save. If saving throws, the state is
            // unchanged and a retried message can still report the power cut.
            _localCache.Cache(cacheKey, powerCutOn);

            return lr;
        }

        // ── Shared mappings ───────────────────────────────────────────────────

        private void commonMappings(LocationReport lr, MainReport mr, Device device, ElraTraG0ProcessedData processed)
        {
            // Frames without a UTC time are stamped with the current UTC time, so Generated_Utc is
            // always set, and process relies on that for its trip checks.
            lr.Generated_Utc    = processed.HasProperty("UtcDateTimeObject")
                ? processed.Get<DateTime>("UtcDateTimeObject")
                : DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
            lr.DateTime_Actual  = Helper.ConvertUtcToLocal(lr.Generated_Utc.Value, device.TimeZone, UTC_TIME_ZONE);
            lr.Device_ID        = device.ID;
            lr.DateTime_Received = DateTime.UtcNow;

            if (processed.HasProperty("Latitude") && processed.HasProperty("Longitude"))
            {
                mr.Latitude  = processed.Get<decimal>("Latitude").ToString();
                mr.Longitude = processed.Get<decimal>("Longitude").ToString();
            }

            // Scaled by 1000, the same scale as the 5000 moving threshold set in
            // ElraTraG0WorkerService; a value of 5 becomes 5000.
            if (processed.HasProperty("SpeedKph"))
                mr.Speed = processed.Get<double>("SpeedKph") * 1000;

            if (processed.HasProperty("DirectionWord"))
                mr.Direction = processed.Get<string>("DirectionWord");
        }

        private static bool? getBoolStatus(ElraTraG0ProcessedData processed, string property)
        {
            // Null when HasProperty<bool> reports the property absent, and both change checks
            // return false for null.
            return processed.HasProperty<bool>(property)
                ? processed.Get<bool>(property)
                : (bool?) null;
        }

        /// <summary>
        /// Returns true when the cached ignition status differs from the incoming value
        /// and the incoming timestamp is >= the last cached timestamp.
        /// Updates the cache when returning true.
        /// </summary>
        private bool shouldUpdateIgnitionStatus(Device device, bool? status, DateTime? timestamp)
        {
            // A first observation caches the value and returns true, so the first ACC reading for
            // a device with no cache entry produces an ignition report. An older reading returns
            // false without touching the cache, while an equal timestamp passes. Example: with on
            // cached at 10:00, off at 10:05 returns true and caches off, and off at 09:58 returns
            // false.
            if (!status.HasValue || !timestamp.HasValue) return false;

            const string fmt = "IGNITION_STATUS_{0}";
            var cache = _localCache.Get<JObject>(string.Format(fmt, device.ID));
            var newCache = new JObject { ["status"] = status.Value, ["timestamp"] = timestamp.Value };

            if (cache == null)
            {
                _localCache.Cache(string.Format(fmt, device.ID), newCache);
                return true;
            }

            if (cache.Value<DateTime>("timestamp") > timestamp.Value) return false;
            if (cache.Value<bool>("status") == status.Value) return false;

            _localCache.Cache(string.Format(fmt, device.ID), newCache);
            return true;
        }

        private bool hasHarshStatusChanged(Device device, bool? status, DateTime? timestamp, string keyFormat)
        {
            if (!status.HasValue || !timestamp.HasValue) return false;

            var cache = _localCache.Get<JObject>(string.Format(keyFormat, device.ID));
            var newCache = new JObject { ["status"] = status.Value, ["timestamp"] = timestamp.Value };

            if (cache == null)
            {
                _localCache.Cache(string.Format(keyFormat, device.ID), newCache);
                // Unlike ignition, a first observation only records a baseline and returns false,
                // so a harsh flag that is already true when first seen never produces a Started
                // report.
                return false;
            }

            if (cache.Value<DateTime>("timestamp") > timestamp.Value) return false;
            if (cache.Value<bool>("status") == status.Value) return false;

            _localCache.Cache(string.Format(keyFormat, device.ID), newCache);
            return true;
        }

        private void doCheckOldLocation(LocationReport lrRef)
        {
            if (lrRef?.MainReportCore == null) return;

            var main = lrRef.MainReportCore;
            var rLatitude  = main.GetLatitudeDecimal();
            var rLongitude = main.GetLongitudeDecimal();

            // The position is flagged old only when both coordinates are missing or both are zero;
            // a single missing coordinate does not count.
            if ((!rLatitude.HasValue && !rLongitude.HasValue) ||
                (rLatitude == 0 && rLongitude == 0))
            {
                lrRef.IsOldPositionFlag = true;
            }

            var lastLR = _localCache.Get<LocationReport>("last_location_" + lrRef.Device_ID);
            if (lastLR?.MainReportCore == null) return;

            // A cached last location replaces the coordinates only for an old position that is
            // newer than it, and the flag stays set. Example: a 0,0 frame at 10:05 with a last
            // location cached at 10:00 takes the 10:00 coordinates.
            if (lrRef.IsOldPositionFlag &&
                lrRef.DateTime_Actual > lastLR.DateTime_Actual)
            {
                lrRef.MainReportCore.Latitude  = lastLR.MainReportCore.Latitude;
                lrRef.MainReportCore.Longitude = lastLR.MainReportCore.Longitude;
            }
        }

        private void checkDeviceProtocolProperty(Device device)
        {
            if (!string.IsNullOrEmpty(device.protocol)) return;
            string protocol = DeviceProtocol.FCTv1;
            _deviceRepository.setDeviceProtocol(device.ID, protocol);
            // Updating the in-memory device as well makes later calls for the same object return
            // at the first check.
            device.protocol = protocol;
        }
    }
}
