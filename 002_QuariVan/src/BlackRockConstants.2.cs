/*
 * Collects the byte values, packet offsets and lookup tables that BlackRockProcessor uses to pick
 * a parser for a received packet and to index into it. BlackRockProcessedData.ToString uses the
 * tables to label raw status bytes. Offsets count from the first byte of the whole packet, so the
 * two start bytes and the length byte sit at indices 0 to 2, before the protocol number.
 */
using System.Collections.Generic;

namespace QuariVan
{
    public static class BlackRockConstants
    {
        #region === Protocol numbers ===
        public const byte PROTOCOL_LOGIN = 0x01;
        public const byte PROTOCOL_HEARTBEAT = 0x13;
        public const byte PROTOCOL_GPS = 0x22;
        public const byte PROTOCOL_ALARM = 0x26;
        public const byte PROTOCOL_ALARM_LBS = 0x19;
        #endregion

        #region === Header offsets ===
        /// <summary>
        /// Index 3 follows the two start bytes and the one-byte length. TryGetProtocolHeader
        /// switches to index 4 when the packet opens with two START_BIT_EXTENDED bytes.
        /// </summary>
        public const int OFFSET_PROTOCOL_NUMBER = 3;
        public const int OFFSET_PROTOCOL_NUMBER_EXTENDED = 4;
        public const byte START_BIT_EXTENDED = 0x79;
        #endregion

        #region === Login packet offsets ===
        /// <summary>
        /// The terminal ID is eight bytes starting right after the protocol number, so a login
        /// packet needs at least 12 bytes before it is decoded.
        /// </summary>
        public const int OFFSET_LOGIN_TERMINAL_ID = 4;
        public const int LOGIN_TERMINAL_ID_LENGTH = 8;
        public const int OFFSET_LOGIN_TERMINAL_ID_ZERO_BASED = 4;
        #endregion

        #region === Heartbeat offsets ===
        public const int OFFSET_HEARTBEAT_VOLTAGE = 6;
        public const int OFFSET_HEARTBEAT_GSM = 7;
        public const int OFFSET_HEARTBEAT_POWER = 8;
        public const int OFFSET_HEARTBEAT_IGNITION = 9;
        public const int OFFSET_HEARTBEAT_TERMINAL_INFO_CONTENT = 4;
        #endregion

        #region === GPS packet offsets ===
        public const int OFFSET_GPS_STATUS = 5;
        public const int OFFSET_GPS_SATELLITES = 6;
        public const int OFFSET_GPS_LONGITUDE = 7;
        public const int OFFSET_GPS_LATITUDE = 11;
        public const int OFFSET_GPS_SPEED = 15;
        public const int OFFSET_GPS_AZIMUTH = 16;
        public const int OFFSET_GPS_ALTITUDE = 18;
        public const int OFFSET_GPS_TIMESTAMP = 4;
        /// <summary>
        /// OFFSET_GPS_ACC and OFFSET_GPS_DATA_REPORTING_MODE are absolute indices that the GPS and
        /// alarm parsers use directly. The position fields differ: the parsers reach them as
        /// OFFSET_GPS_TIMESTAMP plus a fixed step.
        /// </summary>
        public const int OFFSET_GPS_ACC = 30;
        public const int OFFSET_GPS_DATA_REPORTING_MODE = 31;
        #endregion

        #region === Data reporting mode values ===
        public const int DATA_REPORT_MODE_ACC_STATUS_CHANGE_UPLOAD = 3;
        #endregion

        #region === Status maps ===
        /// <summary>
        /// Readonly fixes only the references, so the dictionaries themselves stay writable and
        /// every caller shares them. Keys 0 and 1 match the values the parsers store in GpsStatus
        /// from bit 7 of the status byte.
        /// </summary>
        public static readonly Dictionary<byte, string> GPS_STATUS_MAP = new Dictionary<byte, string>
        {
            { 0x00, "Invalid" },
            { 0x01, "Valid" }
        };

        public static readonly Dictionary<byte, string> GSM_SIGNAL_MAP = new Dictionary<byte, string>
        {
            { 0x00, "No signal" },
            { 0x01, "Very weak" },
            { 0x02, "Weak" },
            { 0x03, "Moderate" },
            { 0x04, "Good" },
            { 0x05, "Strong" }
        };

        public static readonly Dictionary<byte, string> POWER_LEVEL_MAP = new Dictionary<byte, string>
        {
            { 0x00, "Power off" },
            { 0x01, "Low power" },
            { 0x02, "Normal power" },
            { 0x03, "High power" }
        };

        public static readonly Dictionary<byte, string> IGNITION_MAP = new Dictionary<byte, string>
        {
            { 0x00, "OFF" },
            { 0x01, "ON" }
        };
        #endregion
    }
}
