/*
 * Fixed byte offsets, lengths and codes that describe the binary packet layout: an 11-byte header,
 * a body starting right after it, and a one-byte footer. A body type code says which message kind
 * the body holds. Fixed-length kinds have a BODY_LENGTH value, while extended, console and OW
 * kinds carry their length inside the body. Sub-codes for accessories, g-sensor events, log
 * classes, OW events and harsh-drive events follow the type codes.
 */
namespace QuariVan
{
    public class FCTTMConstants
    {
        #region HEADER
        /// <summary>
        /// The header fields add up to the header size: protocol at byte 0, length at bytes 1-2,
        /// then two four-byte fields at bytes 3-6 and 7-10, so the body starts at byte 11.
        /// </summary>
        public const int PACKET_HEADER_LENGTH = 11;
        public const int PROTOCOL_OFFSET = 0;
        public const int PROTOCOL_LENGTH = 1;
        public const int PACKET_LENGTH_OFFSET = 1; // to 2
        public const int PACKET_LENGTH_LENGTH = 2;
        public const int SEQUENCE_OFFSET = 3;
        public const int SEQUENCE_LENGTH = 4;
        public const int SENDER_HIGH_OFFSET = 3;
        public const int SENDER_HIGH_LENGTH = 4;
        public const int SENDER_LOW_OFFSET = 7;
        public const int SENDER_LOW_LENGTH = 4;
        public const int HEADER_SIZE = 11;
        #endregion

        #region FOOTER
        /// <summary>
        /// Header, body and footer sizes add up; for a location body that is 11 + 13 + 1 = 25
        /// bytes.
        /// </summary>
        public const int FOOTER_SIZE = 1;
        #endregion

        #region BODY
        public const int BODY_OFFSET = 11;

        public const byte TYPE_ACK_MESSAGE = 0;

        public const byte TYPE_LOCATION_MESSAGE = 2;

        public const byte TYPE_STATUS_MESSAGE = 3;

        public const byte TYPE_IO_MESSAGE = 4;

        public const byte TYPE_GSENSOR_MESSAGE = 5;

        public const byte TYPE_LOG_MESSAGE = 6;

        public const byte TYPE_EXTENDED_MESSAGE = 7;

        /// <summary>
        /// Console type 1 sits out of numeric order here; the type codes cover 0 to 11 with no
        /// gaps.
        /// </summary>
        public const byte TYPE_CONSOLE_MESSAGE = 1;

        public const byte TYPE_HARSH_DRIVE_MESSAGE = 8;

        public const byte TYPE_OW_MESSAGE = 9;

        public const byte TYPE_ANALOG_INPUT_MESSAGE = 10;

        public const byte TYPE_ACCESSORY_MESSAGE = 11;

        public const byte ACCESSORY_TYPE_BLE = 0;

        public const byte ACCESSORY_NUM_BLE_FLS = 0;

        public const byte ACCESSORY_NUM_BLE_ENV_SENSOR = 1;

        public const byte ACCESSORY_NUM_BLE_PELVOTRA_TRACKER = 2;

        /// <summary>
        /// This is a byte index inside an accessory body, not a type code.
        /// </summary>
        public const byte INDEX_ACCESSORY_LONGITUDE_LOW_BYTE = 9;

        /// <summary>
        /// Fixed body lengths; the status body is one byte longer and the log body four bytes
        /// longer than the common 13.
        /// </summary>
        public const byte BODY_LENGTH_LOCATION_MESSAGE = 13;

        public const byte BODY_LENGTH_IO_MESSAGE = 13;

        public const byte BODY_LENGTH_STATUS_MESSAGE = 14;

        public const byte BODY_LENGTH_GSENSOR_MESSAGE = 13;

        public const byte BODY_LENGTH_LOG_MESSAGE = 17;

        public const byte BODY_LENGTH_HARSH_DRIVE_MESSAGE = 13;

        public const byte BODY_LENGTH_ANALOG_INPUT_MESSAGE = 13;

        /// <summary>
        /// For extended, console and OW messages the length is read from byte 1 of the body instead
        /// of being fixed.
        /// </summary>
        public const byte INDEX_EXTENDED_MESSAGE_LENGTH = 1;

        public const byte INDEX_CONSOLE_MESSAGE_LENGTH = 1;

        public const byte INDEX_OW_MESSAGE_LENGTH = 1;

        /// <summary>
        /// Each event group below restarts its numbering at 0, so a value only has meaning together
        /// with its message type.
        /// </summary>
        public const byte GSENSOR_EVENT_IGNITION_OFF = 0;

        public const byte GSENSOR_EVENT_IGNITION_ON = 1;

        public const byte GSENSOR_EVENT_MOTION_ALARM = 2;

        public const byte GSENSOR_EVENT_TILT_ALARM = 3;

        public const byte LOG_MESSAGE_CLASS_POWER = 0;

        public const byte LOG_MESSAGE_CLASS_APP = 1;

        public const byte LOG_MESSAGE_CLASS_CELLULAR = 2;

        public const byte OW_EVENT_INTERVAL = 0;

        public const byte OW_EVENT_DRIVER_ID_CHANGED = 1;

        public const byte OW_EVENT_TEMPERATURE_HIGH = 2;

        public const byte OW_EVENT_TEMPERATURE_LOW = 3;

        public const byte HARSH_DRIVE_EVENT_SPEEDING = 0;

        public const byte HARSH_DRIVE_EVENT_HARSH_ACCELERATION = 1;

        public const byte HARSH_DRIVE_EVENT_HARSH_DECELERATION = 2;

        public const byte HARSH_DRIVE_EVENT_HARSH_VEHICLE_CRASH = 3;

        public const byte HARSH_DRIVE_EVENT_HARSH_CORNERING = 4;
        #endregion
    }
}
