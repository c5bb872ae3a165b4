/*
 * Carries the fields decoded from one tracker packet. Each parser sets only the fields its packet
 * type carries and stops at the first length check the packet fails, so unset nullable members
 * stay null and unset plain bytes stay 0. ToString turns the record into one log line, naming
 * GpsStatus, GsmSignal, PowerLevel and Ignition through the BlackRockConstants maps.
 */
using System;

namespace QuariVan
{
    public class BlackRockProcessedData
    {
        #region Packet Header
        public byte ProtocolNumber { get; set; }
        /// <summary>
        /// Read big-endian from the two bytes six and five positions before the end of the packet;
        /// acknowledgements echo the same pair.
        /// </summary>
        public ushort SerialNumber { get; set; }
        #endregion

        #region Device Identification
        /// <summary>
        /// Set only from a login packet of at least 12 bytes.
        /// </summary>
        public string IMEI { get; set; }
        #endregion

        #region GPS Data
        public DateTime? Timestamp { get; set; }
        public byte GpsStatus { get; set; }
        public byte SatelliteCount { get; set; }
        /// <summary>
        /// In degrees; the parsers negate it according to bits 10 and 11 of the course word.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public byte Speed { get; set; }
        /// <summary>
        /// Ten bits, so the range is 0 to 1023.
        /// </summary>
        public ushort Azimuth { get; set; }
        public ushort? Altitude { get; set; }
        /// <summary>
        /// Taken from bit 12 of the course word being set, independent of GpsStatus.
        /// </summary>
        public bool? HasGpsPosition { get; set; }
        #endregion

        #region Device Status
        public byte GsmSignal { get; set; }
        public byte PowerLevel { get; set; }
        /// <summary>
        /// Raw byte from a GPS or alarm packet; IsIgnitionOn is taken separately from index 30.
        /// </summary>
        public byte Ignition { get; set; }
        public bool? IsIgnitionOn { get; set; }
        #endregion

        #region Alarm Flags
        /// <summary>
        /// The alarm parsers only ever set these to true, and at most one per packet; null means
        /// the packet reported no such alarm.
        /// </summary>
        public bool? IsHarshAcc { get; set; }
        public bool? IsHarshDec { get; set; }
        public bool? IsHarshCornering { get; set; }
        public bool? IsOverspeed { get; set; }
        public bool? IsOldPosition { get; set; }
        #endregion

        #region Power Management
        public bool? IsPowerConnected { get; set; }
        public bool? IsPowerCut { get; set; }
        #endregion

        #region Vibration / Lock Alarms
        public bool? IsVibrationAlarm { get; set; }
        #endregion

        #region Acceleration Status
        public byte? DataReportingMode { get; set; }
        #endregion

        /// <summary>
        /// A null Timestamp, coordinate or altitude prints as empty text, and a byte missing from
        /// its map prints as Unknown.
        /// </summary>
        public override string ToString()
        {
            string gpsStatusName = BlackRockConstants.GPS_STATUS_MAP.TryGetValue(GpsStatus, out var gpsStatusText) ? gpsStatusText : "Unknown";
            string gsmName = BlackRockConstants.GSM_SIGNAL_MAP.TryGetValue(GsmSignal, out var gsmText) ? gsmText : "Unknown";
            string powerName = BlackRockConstants.POWER_LEVEL_MAP.TryGetValue(PowerLevel, out var powerText) ? powerText : "Unknown";
            string ignitionText = BlackRockConstants.IGNITION_MAP.TryGetValue(Ignition, out var ignitionVal) ? ignitionVal : "Unknown";

            return $"Imei: {IMEI}, Timestamp: {Timestamp?.ToString("yyyy-MM-dd HH:mm:ss")}, " +
                   $"GpsStatus: {GpsStatus} ({gpsStatusName}), SatelliteCount: {SatelliteCount}, " +
                   $"Latitude: {Latitude}, Longitude: {Longitude}, Speed: {Speed}, Azimuth: {Azimuth}, " +
                   $"Altitude: {Altitude}, GsmSignal: {GsmSignal} ({gsmName}), " +
                   $"PowerLevel: {PowerLevel} ({powerName}), Ignition: {Ignition} ({ignitionText})";
        }
    }
}
