namespace QuariVan;

/// <summary>
/// Protocol numbers are written in decimal here. On the wire they appear in hex, so 1, 19, 34, 38
/// and 25 are 0x01, 0x13, 0x22, 0x26 and 0x19, matching the packet layouts in BlackRockProcessor.
/// Offsets are zero-based indices into the whole received packet, counting the two start bytes and
/// the length byte. The ACC and data-reporting-mode offsets (30, 31) are read as absolute indices,
/// not relative to the timestamp offset. Alarm codes are compared against a single alarm byte in
/// setAlarm, and a code missing from this list sets no flag. The three label maps are used only by
/// BlackRockProcessedData.ToString. Any byte without an entry is shown as "Unknown", so adding a
/// label changes log text but not parsing.
/// </summary>
public static class BlackRockConstants
{
    /// <summary>Protocol byte for login messages.</summary>
    public const byte PROTOCOL_LOGIN = 1;

    /// <summary>Protocol byte for heartbeat messages.</summary>
    public const byte PROTOCOL_HEARTBEAT = 19;

    /// <summary>Protocol byte for GPS position messages.</summary>
    public const byte PROTOCOL_GPS = 34;

    /// <summary>Protocol byte for alarm messages.</summary>
    public const byte PROTOCOL_ALARM = 38;

    /// <summary>Protocol byte for LBS alarm messages.</summary>
    public const byte PROTOCOL_ALARM_LBS = 25;

    /// <summary>Byte offset of protocol number in a standard packet (2-byte header).</summary>
    public const int OFFSET_PROTOCOL_NUMBER = 3;

    /// <summary>Byte offset of protocol number in the extended packet (4-byte header, start bit = 0x79).</summary>
    public const int OFFSET_PROTOCOL_NUMBER_EXTENDED = 4;

    /// <summary>Start bit value (0x79) that signals an extended header with an additional length byte.</summary>
    public const byte START_BIT_EXTENDED = 0x79;

    /// <summary>Byte offset of IMEI start in a login packet (after protocol byte).</summary>
    public const int OFFSET_LOGIN_TERMINAL_ID = 4;

    /// <summary>Number of bytes the IMEI occupies in a login packet (8 bytes BCD → 16 digits).</summary>
    public const int LOGIN_TERMINAL_ID_LENGTH = 8;

    /// <summary>Zero-based byte offset for IMEI when using 0-based array indexing.</summary>
    public const int OFFSET_LOGIN_TERMINAL_ID_ZERO_BASED = 4;

    /// <summary>Byte offset of the terminal info / status byte in a heartbeat packet.</summary>
    public const int OFFSET_HEARTBEAT_TERMINAL_INFO_CONTENT = 4;

    /// <summary>Byte offset of the voltage level byte in a heartbeat packet.</summary>
    public const int OFFSET_HEARTBEAT_VOLTAGE_LEVEL = 5;

    /// <summary>Byte offset of the GSM signal byte in a heartbeat packet.</summary>
    public const int OFFSET_HEARTBEAT_GSM = 6;

    /// <summary>
    /// Byte offset of the GPS status byte.
    /// </summary>
    public const int OFFSET_GPS_STATUS = 5;

    /// <summary>Byte offset of the satellite count byte in a GPS packet.</summary>
    public const int OFFSET_GPS_SATELLITES = 6;

    /// <summary>Byte offset of the longitude in a GPS packet.</summary>
    public const int OFFSET_GPS_LONGITUDE = 7;

    /// <summary>Byte offset of the latitude in a GPS packet.</summary>
    public const int OFFSET_GPS_LATITUDE = 11;

    /// <summary>Byte offset of the speed byte in a GPS packet.</summary>
    public const int OFFSET_GPS_SPEED = 15;

    /// <summary>Byte offset of the azimuth in a GPS packet.</summary>
    public const int OFFSET_GPS_AZIMUTH = 16;

    /// <summary>Byte offset of the altitude in a GPS packet.</summary>
    public const int OFFSET_GPS_ALTITUDE = 18;

    /// <summary>Byte offset of the timestamp in a GPS packet.</summary>
    public const int OFFSET_GPS_TIMESTAMP = 4;

    /// <summary>Byte offset of the ACC byte in a GPS packet.</summary>
    public const int OFFSET_GPS_ACC = 30;

    /// <summary>Byte offset of the data-reporting-mode byte in a GPS packet.</summary>
    public const int OFFSET_GPS_DATA_REPORTING_MODE = 31;

    /// <summary>Byte offset of the voltage-level byte in an alarm packet.</summary>
    public const int OFFSET_ALARM_VOLTAGE_LEVEL = 32;

    /// <summary>Byte offset of the GSM-signal byte in an alarm packet.</summary>
    public const int OFFSET_ALARM_GSM = 33;

    /// <summary>Data-reporting mode value for ACC status change upload.</summary>
    public const int DATA_REPORT_MODE_ACC_STATUS_CHANGE_UPLOAD = 3;

    /// <summary>SOS / panic alarm (Black Rock protocol 0x26/0x19, alarm code 0x01).</summary>
    public const byte ALARM_SOS = 0x01;

    /// <summary>Power disconnected alarm.</summary>
    public const byte ALARM_POWER_FAILURE = 0x02;

    /// <summary>Vibration alarm.</summary>
    public const byte ALARM_VIBRATION = 0x03;

    /// <summary>Overspeed alarm.</summary>
    public const byte ALARM_OVERSPEED = 0x06;

    /// <summary>Disassembly alarm.</summary>
    public const byte ALARM_DISASSEMBLY = 0x13;

    /// <summary>Harsh acceleration alarm.</summary>
    public const byte ALARM_HARSH_ACC = 0x29;

    /// <summary>Harsh left-turn alarm.</summary>
    public const byte ALARM_HARSH_LEFT_TURN = 0x2A;

    /// <summary>Harsh right-turn alarm.</summary>
    public const byte ALARM_HARSH_RIGHT_TURN = 0x2B;

    /// <summary>Harsh braking alarm.</summary>
    public const byte ALARM_HARSH_BRAKE = 0x30;

    /// <summary>Device-unplugged alarm.</summary>
    public const byte ALARM_UNPLUG = 0x32;

    /// <summary>
    /// Human-readable GPS status labels.
    /// </summary>
    public static readonly Dictionary<byte, string> GPS_STATUS_MAP = new Dictionary<byte, string>
    {
        { 0x00, "Invalid" },
        { 0x01, "Valid" }
    };

    /// <summary>Human-readable GSM signal labels.</summary>
    public static readonly Dictionary<byte, string> GSM_SIGNAL_MAP = new Dictionary<byte, string>
    {
        { 0x00, "No signal" },
        { 0x01, "Very weak" },
        { 0x02, "Weak" },
        { 0x03, "Moderate" },
        { 0x04, "Good" },
        { 0x05, "Strong" }
    };

    /// <summary>Human-readable voltage level labels.</summary>
    public static readonly Dictionary<byte, string> VOLTAGE_LEVEL_MAP = new Dictionary<byte, string>
    {
        { 0x00, "No power" },
        { 0x01, "Extremely low" },
        { 0x02, "Very low" },
        { 0x03, "Low" },
        { 0x04, "Medium" },
        { 0x05, "High" },
        { 0x06, "Extremely high" }
    };
}
