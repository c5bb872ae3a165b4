/*
 * Measures how long a device's ignition stayed on. An ignition-on report stores its generated time
 * in the cache under a per-device key. A later ignition-off report reads that time back, appends
 * the formatted duration to the main report's info details and to the extended report's data, then
 * deletes the key. Reports of other types, or without a device or a generated time, are ignored.
 */
using NLog;
using System;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    public class IgnitionPeriodService : IIgnitionPeriodService
    {
        ICache _cache;
        const string IGNITION_PERIOD_DEVICE_KEY_FORMAT = "IGNITION_PERIOD_START.DEVICE.{0}";

        /// <summary>
        /// A stored on-time that the cache saved more than this many days ago is discarded instead
        /// of used.
        /// </summary>
        const int MAX_IGNITION_DAYS = 3;

        public IgnitionPeriodService(ICache cache)
        {
            _cache = cache;
        }

        public void check(Device device, LocationReport lr)
        {
            var processing = lr.Type == (int) ReportType.IGNITION_ON || lr.Type == (int) ReportType.IGNITION_OFF;
            if (device == null || !processing || !lr.Generated_Utc.HasValue)
            {
                return;
            }
            if (lr.Type == (int) ReportType.IGNITION_ON)
            {
                processIgnitionOn(device, lr);
            }
            else if (lr.Type == (int)ReportType.IGNITION_OFF)
            {
                processIgnitionOff(device, lr);
            }
        }

        private void processIgnitionOn(Device device, LocationReport lr)
        {
            var key = string.Format(IGNITION_PERIOD_DEVICE_KEY_FORMAT, device.ID);
            // A repeated ignition-on overwrites the key, so the latest on-time wins.
            _cache.CacheTimestamped(key, lr.Generated_Utc.Value);
        }

        private void processIgnitionOff(Device device, LocationReport lr)
        {
            var key = string.Format(IGNITION_PERIOD_DEVICE_KEY_FORMAT, device.ID);
            if (!_cache.HasKey(key))
            {
                return;
            }
            var saveTimestamp = _cache.GetKeyTimestamp(key);
            var now = DateTime.Now;
            var ageFromSave = now.Subtract(saveTimestamp);
            // The age comes from the cache's save time against local now, not from the report
            // times.
            if (ageFromSave.TotalDays > MAX_IGNITION_DAYS)
            {
                _cache.Delete(key);
                return;
            }
            var ignitionOnStamp = _cache.Get<DateTime>(key);
            var ignitionOffStamp = lr.Generated_Utc.Value;
            if (ignitionOnStamp > ignitionOffStamp)
            {
                // An off report older than the stored on-time is ignored, and the key is kept for
                // a later off report.
                return;
            }
            var mainReport = lr.MainReportCore;
            if (mainReport == null)
            {
                return;
            }
            // For example, on at 08:00 and off at 10:30 gives 150 minutes; the duration is
            // truncated to whole minutes before formatting.
            var ignitionOnPeriod = ignitionOffStamp.Subtract(ignitionOnStamp);
            var ignitionOnPeriodFormatted = Helper.MinutesToOptionalDaysHoursMinutes((int) ignitionOnPeriod.TotalMinutes);
            // Splitting on commas and dropping empty entries turns "a,,b" into a and b, giving "a,
            // b, IgnitionOnPeriod: ...". Empty details get no leading separator.
            var infoDetailsArray = (string.IsNullOrEmpty(mainReport.Info_Details) ? "" : mainReport.Info_Details).Split(',').Where(v => !string.IsNullOrEmpty(v)).ToList();
            infoDetailsArray.Add(string.Format("IgnitionOnPeriod: {0}", ignitionOnPeriodFormatted));
            mainReport.Info_Details = string.Join(", ", infoDetailsArray);
            var extReport = lr.ExtendedReportCore;
            if (extReport == null)
            {
                extReport = new ExtendedReport();
                lr.ExtendedReportCore = extReport;
            }
            extReport.AddData("IgnOnPeriod", ignitionOnPeriodFormatted);
            _cache.Delete(key);
        }
    }
}
