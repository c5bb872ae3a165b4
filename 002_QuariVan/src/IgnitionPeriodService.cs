/*
 * Measures how long a device's ignition stayed on. An ignition-on report stores its generation
 * time in the cache under a per-device key. The matching ignition-off report reads it back, writes
 * the formatted duration into the report's main and extended parts, and removes the key.
 */
using System;
using System.Linq;
using QuariVan.EF;
using QuariVan.EFCache;
namespace QuariVan
{
    public class IgnitionPeriodService: IIgnitionPeriodService
    {
        private ICache _cache;
        private const string IGNITION_PERIOD_DEVICE_KEY_FORMAT = "IGNITION_PERIOD_START.DEVICE.{0}";
        private const int MAX_IGNITION_DAYS = 3;
        public IgnitionPeriodService(ICache cache)
        {
            _cache = cache;
        }
        /// <summary>
        /// if device != null,
        /// if lr ignition field not null,
        /// process ignition change
        /// </summary>
        /// <param name="device"></param>
        /// <param name="lr"></param>
        public void check(Device device, LocationReport lr)
        {
            bool isIgnOnOrOffReport = lr.Type == EReportType.IGNITION_ON_REPORT || lr.Type == EReportType.IGNITION_OFF_REPORT;
            if (device == null || !isIgnOnOrOffReport || !lr.Generated_Utc.HasValue) return;
            if (lr.Type == EReportType.IGNITION_ON_REPORT)
            {
                processIgnitionOn(device, lr);
            }
            else if (lr.Type == EReportType.IGNITION_OFF_REPORT)
            {
                processIgnitionOff(device, lr);
            }
        }
        private void processIgnitionOn(Device device, LocationReport lr)
        {
            string device_ignition_key = string.Format(IGNITION_PERIOD_DEVICE_KEY_FORMAT, device.ID);
            // A later ON before any OFF overwrites the stored start, so the period runs from the
            // most recent ON.
            _cache.CacheTimestamped(device_ignition_key, lr.Generated_Utc.Value);
        }
        private void processIgnitionOff(Device device, LocationReport lr)
        {
            string device_ignition_key = string.Format(IGNITION_PERIOD_DEVICE_KEY_FORMAT, device.ID);
            if (!_cache.HasKey(device_ignition_key)) return;

            DateTime key_timestamp = _cache.GetKeyTimestamp(device_ignition_key);
            var keyAge = DateTime.Now.Subtract(key_timestamp);
            // An entry older than three days is discarded without annotating the report.
            if (keyAge.TotalDays > MAX_IGNITION_DAYS)
            {
                _cache.Delete(device_ignition_key);
                return;
            }

            DateTime ignOn = _cache.Get<DateTime>(device_ignition_key);
            DateTime ignOff = lr.Generated_Utc.Value;
            // An OFF generated before the stored ON leaves the key in place for a later OFF.
            if (ignOn > ignOff) return;
            var mainReport = lr.MainReportCore;
            if (mainReport == null) return;

            var age = ignOff.Subtract(ignOn);
            // For example ON at 08:00 and OFF at 10:30 give 150 minutes; partial minutes are
            // truncated.
            string duration = Helper.MinutesToOptionalDaysHoursMinutes((int)age.TotalMinutes);

            // IGN ON/OFF -> MainReport
            var infoDetails = (string.IsNullOrEmpty(mainReport.Info_Details) ? "" : mainReport.Info_Details).Split(',').Where(v => !string.IsNullOrEmpty(v)).ToList();
            // Existing entries are split on commas with empty ones dropped, then the new entry is
            // appended and all are joined with ", ".
            infoDetails.Add(String.Format("IgnitionOnPeriod: {0}", duration));
            mainReport.Info_Details = String.Join(", ", infoDetails);

            var extendedReport = lr.ExtendedReportCore;
            if (extendedReport == null)
            {
                extendedReport = new ExtendedReport();
                lr.ExtendedReportCore = extendedReport;
            }
            extendedReport.AddData("IgnOnPeriod", duration);
            // Deleting the key means a second OFF without a new ON adds nothing.
            _cache.Delete(device_ignition_key);
        }
    }
}
