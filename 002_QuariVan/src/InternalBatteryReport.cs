using System;
using System.Collections.Generic;
using QuariVan.EF;
using QuariVan.EFCache;

namespace QuariVan
{
    /// <summary>
    /// The device's own battery as a "Status" info report, and the 0..6 voltage level of the
    /// GT06-style protocols.
    /// </summary>
    public static class InternalBatteryReport
    {
        private const string CACHE_KEY_FORMAT = "internal_battery_{0}";
        private const int MAX_VOLTAGE_LEVEL = 6;

        /// <summary>
        /// Compares value with the one cached for the device and caches it. True when it differs,
        /// also when nothing was cached yet.
        /// </summary>
        public static bool HasChanged(ICache cache, Device device, string value)
        {
            string key = string.Format(CACHE_KEY_FORMAT, device.ID);
            string cached = cache.GetString(key);
            cache.Cache(key, value);
            return cached != value;
        }

        /// <summary>
        /// An info report for the device at utc (local time from the device's time zone, else
        /// defaultTimeZone), infoDetails as its text and data in its extended report.
        /// </summary>
        public static LocationReport Create(Device device, DateTime utc, string defaultTimeZone, string infoDetails, IDictionary<string, string> data)
        {
            var lr = new LocationReport();
            lr.Device_ID = device.ID;
            lr.Type = (int)EReportType.Info;
            lr.HeaderString = "Status";
            lr.DateTime_Received = DateTime.UtcNow;
            lr.Generated_Utc = utc;
            lr.DateTime_Actual = Helper.ConvertUtcToLocal(utc, device.TimeZone, defaultTimeZone);
            lr.InfoReportCore = new InfoReport { Info_Details = infoDetails, Generated_Utc = utc };

            var er = lr.GetExtendedReport();
            er.Generated_Utc = utc;
            foreach (var entry in data)
            {
                er.AddData(entry.Key, entry.Value);
            }
            return lr;
        }

        /// <summary>
        /// "VoltageLevel" and, for a known level, "Battery" in percent; omitZeroBattery leaves out
        /// a 0 percent battery.
        /// </summary>
        public static Dictionary<string, string> VoltageLevelData(byte level, bool omitZeroBattery)
        {
            var data = new Dictionary<string, string> { { "VoltageLevel", level.ToString() } };
            int? percentage = VoltageLevelToPercentage(level);
            if (percentage.HasValue && !(omitZeroBattery && percentage.Value == 0))
            {
                data.Add("Battery", percentage.Value.ToString());
            }
            return data;
        }

        /// <summary>
        /// Level 0..6 as a whole percentage (4 gives 67); null for any other level.
        /// </summary>
        public static int? VoltageLevelToPercentage(byte level)
        {
            if (level > MAX_VOLTAGE_LEVEL)
                return null;
            return (int)Math.Round(level * 100.0 / MAX_VOLTAGE_LEVEL);
        }
    }
}
