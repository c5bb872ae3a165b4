/*
 * Holds the layout constants and lookup tables used to read KD031 CAN bus messages: byte offsets
 * of header and body fields, message and sub-message IDs, data IDs and text descriptions. Offsets
 * are absolute positions in a message, so header fields sit at 1 through 8 and each body starts at
 * 9. Three dictionaries map numeric codes to display names, read through matching Get methods, and
 * two predicates sort uplink message IDs by which kind of body they carry.
 */
namespace QuariVan;

public class CanbusConstants
{
    /// <summary>
    /// Header fields run back to back as two-byte values: with KD031_LENGTH_MSG of 2, the message
    /// ID fills bytes 1–2, body attributes 3–4 and the sequence number 5–6, leaving encapsulation
    /// at 7.
    /// </summary>
    public const int KD031_LENGTH_ID = 2;
    public const int KD031_CANBUS_FLAG = 0x7E; // 126
    public const int KD031_MSG_ID_UPLINK_HEARTBEAT = 0x0002;
    public const int KD031_MSG_ID_UPLINK_TRANSPARENT_PASSTHROUGH = 0x0010;
    public const int KD031_MSG_ID_UPLINK_VEHICLE_COMPATIBILITY = 0x0016;
    public const int KD031_LENGTH_MSG = 2;
    public const int KD031_OFFSET_MSG_ID = 1;
    public const int KD031_OFFSET_MSG_BODY_ATTR = 3;
    public const int KD031_OFFSET_MSG_SEQUENCE_NUMBER = 5;
    public const int KD031_OFFSET_MSG_ENCAPSULATION = 7;

    /// <summary>
    /// Heartbeat (0x0002) body: a two-byte frame sequence number at 9–10, then single-byte OBD
    /// status at 11, ignition status at 12 and item count at 13, with the data items from 14.
    /// </summary>
    public const int KD031_LENGTH_0x0002_FRAME_SEQUENCE_NUMBER = 2;
    public const int KD031_OFFSET_0x0002_FRAME_SEQUENCE_NUMBER = 9;
    public const int KD031_OFFSET_0x0002_OBD_STATUS = 11;
    public const int KD031_OFFSET_0x0002_IGNITION_STATUS = 12;
    public const int KD031_OFFSET_0x0002_DATA_COUNT = 13;
    public const int KD031_OFFSET_0x0002_DATA = 14;

    /// <summary>
    /// Passthrough (0x0010) and vehicle compatibility (0x0016) bodies share one layout: one byte
    /// each for vehicle type at 9, sub-message type at 10 and item count at 11, with data from 12,
    /// two bytes earlier than the heartbeat.
    /// </summary>
    public const int KD031_OFFSET_0x0010_VEHICLE_TYPE = 9;
    public const int KD031_OFFSET_0x0010_SUB_MSG_TYPE = 10;
    public const int KD031_OFFSET_0x0010_DATA_COUNT = 11;
    public const int KD031_OFFSET_0x0010_DATA = 12;

    public const int KD031_OFFSET_0x0016_VEHICLE_TYPE = 9;
    public const int KD031_OFFSET_0x0016_SUB_MSG_TYPE = 10;
    public const int KD031_OFFSET_0x0016_DATA_COUNT = 11;
    public const int KD031_OFFSET_0x0016_DATA = 12;

    public const int KD031_SUB_MSG_OBD_DATA_STREAM = 0x01;
    public const int KD031_SUB_MSG_OBD_TROUBLE_CODES = 0x02;
    public const int KD031_SUB_MSG_VEHICLE_TYPE_DATA = 0x16;

    // 0x16 Vehicle Type Data Data
    public const int KD031_VEHICLE_DATA_ID_VIN = 0x01;
    public const int KD031_VEHICLE_DATA_ID_DATA_SUPPORTED_MASK = 0x02;
    public const int KD031_VEHICLE_DATA_ID_VEHICLE_BRAND_MODEL = 0x03;

    public static readonly Dictionary<int, string> KD031_SUB_MSG_TYPES = new()
    {
        { KD031_SUB_MSG_OBD_DATA_STREAM, "OBD Data Stream" },
        { KD031_SUB_MSG_OBD_TROUBLE_CODES, "OBD Trouble Codes" },
        { KD031_SUB_MSG_VEHICLE_TYPE_DATA, "Vehicle Type Data" }
    };

    public static readonly Dictionary<int, string> KD031_VEHICLE_DATA_IDS = new()
    {
        { KD031_VEHICLE_DATA_ID_VIN, "VIN" },
        { KD031_VEHICLE_DATA_ID_DATA_SUPPORTED_MASK, "Data Supported Mask" },
        { KD031_VEHICLE_DATA_ID_VEHICLE_BRAND_MODEL, "Vehicle Brand and Model" }
    };

    // 0x02 Uplink Heartbeat Status and Wait Time Parser -  0xA5 - Upgrading status, 0xAA - Sleep status, 0x5A - Normal
    // 90	0x5A	Normal
    // 165	0xA5	Upgrading
    // 170	0xAA	Sleep
    public static readonly Dictionary<int, string> KD031_OBD_STATUSES = new()
    {
        { 90 /* 0x5A */, "Normal" },
        { 165 /* 0xA5 */, "Upgrading" },
        { 170 /* 0xAA */, "Sleep" }
    };

    /// <summary>
    /// FirstOrDefault scans the pairs one by one, and when no key matches it returns a default
    /// KeyValuePair whose Value is null, so 0x5A yields "Normal" while an unlisted byte such as
    /// 0x00 yields null instead of throwing as the indexer would. The two methods below behave the
    /// same way.
    /// </summary>
    public static string GetDescriptionOBDStatusesKD031(int status)
    {
        return KD031_OBD_STATUSES.FirstOrDefault(data => data.Key == status).Value;
    }

    public static string GetDescriptionSubMessageTypesKD031(int type)
    {
        return KD031_SUB_MSG_TYPES.FirstOrDefault(data => data.Key == type).Value;
    }

    public static string GetDescriptionVehicleDataIDsKD031(int id)
    {
        return KD031_VEHICLE_DATA_IDS.FirstOrDefault(data => data.Key == id).Value;
    }

    public const int KD031_LENGTH_TROUBLE_CODE = 8;
    public const int KD031_DATA_ID_OBD_VOLTAGE = 3;
    public const int KD031_DATA_ID_OBD_TROUBLE_CODE = 5;

    public const int KD031_DATA_ID_OBD_COMPATIBILITY = 0x28;
    public const int KD031_DATA_ID_OBD_HIGH_FREQUENCY_DATA = 0x30;

    /// <summary>
    /// High-frequency IDs are 16-bit values, the largest being 0xFEFC, so each fits in two bytes
    /// even though declared as int.
    /// </summary>
    public const int KD031_DATA_ID_HF_ENGINE_SPEED = 0xF004;

    public const int
        KD031_DATA_ID_HF_WHEEL_BASED_VEHICLE_SPEED = 0xFEF1;

    public const int KD031_DATA_ID_HF_TOTAL_VEHICLE_DISTANCE = 0xFEE0;
    public const int KD031_DATA_ID_HF_HIGH_RESOLUTION_TOTAL_VEHICLE_DISTANCE = 0xFEC1;
    public const int KD031_DATA_ID_HF_ENGINE_COOLANT_TEMPERATURE = 0xFEEE;
    public const int KD031_DATA_ID_HF_ENGINE_TOTAL_FUEL_USED_DIESEL = 0xFEE9;
    public const int KD031_DATA_ID_HF_FUEL_LEVEL_1 = 0xFEFC;
    public const int KD031_DATA_ID_HF_ACCUMULATED_MILEAGE = 0x0546;
    public const int KD031_DATA_ID_HF_CUMULATIVE_FUEL_CONSUMPTION = 0x0105;

    //
    // Misc.
    //
    public const int JIMI_DATA_ID_MALFUNCTION_INDICATOR_LAMP = 0xFECA;
    public const int JIMI_DATA_ID_ENGINE_TORQUE_MODE = 0xE004;
    public const int JIMI_DATA_ID_ENGINE_PERCENT_LOAD_AT_CURRENT_SPEED = 0xF003;
    public const int JIMI_DATA_ID_ENGINE_TURBOCHARGER_BOOST = 0xFEF6;
    public const int JIMI_DATA_ID_ACCELERATOR_PEDAL_POSITION_1 = 0xE003;
    public const int JIMI_DATA_ID_ENGINE_THROTTLE_VALVE_1_POSITION_1 = 0xFEF2;
    public const int JIMI_DATA_ID_ENGINE_INTAKE_AIR_MASS_FLOW_RATE = 0xF00A;
    public const int JIMI_DATA_ID_BAROMETRIC_PRESSURE = 0xFEF5;
    public const int JIMI_DATA_ID_PTO_GOVERNOR_STATE = 0xEEF1;
    public const int JIMI_DATA_ID_TIME_SINCE_ENGINE_START = 0xFDB8;
    public const int JIMI_DATA_ID_INTAKE_MANIFOLD_TEMPERATURE = 0xEEF6;
    public const int JIMI_DATA_ID_ACTUAL_ENGINE_PERCENT_TORQUE = 0xE002;
    public const int JIMI_DATA_ID_ENGINE_TOTAL_HOURS_OPERATION = 0xFEE5;
    public const int JIMI_DATA_ID_VOLTAGE = 0x0530;
    public const int JIMI_DATA_ID_ENGINE_RUNNING_TIME = 0x0127;
    public const int JIMI_DATA_ID_STIRRING_WHEEL_ANGLE = 0xF009;
    public const int JIMI_DATA_ID_YAW_RATE = 0x054C;
    public const int JIMI_DATA_ID_LATERAL_ACCELERATION = 0x054D;
    public const int JIMI_DATA_ID_LONGITUDINAL_ACCELERATION = 0x054E;
    public const int JIMI_DATA_ID_TOTAL_FUEL_USED_GASEUOS = 0xFEAF;
    public const int JIMI_DATA_ID_HYBRID_BATTERY_PACK_REMAINING_CHARGE = 0xFCB7;
    public const int JIMI_DATA_ID_ENGINE_FUEL_RATE = 0x0552;
    public const int JIMI_DATA_ID_ENGINE_INSTANTANEUOS_FUEL_ECONOMY = 0x0553;
    public const int JIMI_DATA_ID_ENGINE_AVERAGE_FUEL_ECONOMY = 0x0554;
    public const int JIMI_DATA_ID_SEAT_BELT_SWITCH = 0x0555;
    public const int JIMI_DATA_ID_HIGH_RESOLUTION_ENGINE_TOTAL_FUEL_USED = 0xFD09;

    /// <summary>
    /// True only for heartbeat 0x0002 and passthrough 0x0010, while HasVehicleData below is true
    /// only for 0x0016, so the three uplink IDs fall into two disjoint groups and any other ID,
    /// such as 0x0001, gets false from both.
    /// </summary>
    public static bool HasCanbusData(int msgId)
    {
        return msgId == KD031_MSG_ID_UPLINK_HEARTBEAT || msgId == KD031_MSG_ID_UPLINK_TRANSPARENT_PASSTHROUGH;
    }

    public static bool HasVehicleData(int msgId)
    {
        return msgId == KD031_MSG_ID_UPLINK_VEHICLE_COMPATIBILITY;
    }
}
