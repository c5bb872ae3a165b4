/*
 * Holds framing bytes, protocol numbers and field lengths for C32 frames. GetResponse in
 * C32ProcessedData builds its acknowledgement from START_BYTES, ACK_LENGTH_BYTE and STOP_BYTES.
 */
namespace QuariVan
{
    public class C32Constants
    {
        //Packet framing
        public static byte[] START_BYTES = new byte[] { 0x78, 0x78 };
        public static byte[] STOP_BYTES = new byte[] { 0x0D, 0x0A };
        public static byte ACK_LENGTH_BYTE = 0x05;

        //Protocol indexes
        public const int OFFSET_PROTOCOL = 3;

        //Protocol numbers
        public const int PROTOCOL_LOGIN_MESSAGE = 0x01;
        public const int PROTOCOL_LOCATION_DATA = 0x12;
        public const int PROTOCOL_STATUS_INFORMATION = 0x13;
        public const int PROTOCOL_STRING_INFORMATION = 0x15;
        public const int PROTOCOL_ALARM_DATA = 0x16;
        public const int PROTOCOL_GPS = 0x1A;
        public const int PROTOCOL_COMMAND = 0x80;

        // Lengths
        public const int LENGTH_HEADER_BYTES = 4;
        public const int LENGTH_TAIL_BYTES = 6;
        /// <summary>
        /// Four header bytes plus six tail bytes make ten.
        /// </summary>
        public const int LENGTH_HEADER_TAIL_BYTES = LENGTH_HEADER_BYTES + LENGTH_TAIL_BYTES;
        public const int LENGTH_GPS_INFORMATION = 18;
        public const int LENGTH_LBS_INFORMATION = 8;
        public const int LENGTH_INFOMATION_SERIAL_NUMBER = 2;
        public const int LENGTH_ERROR_CHECK = 2;
    }
}
