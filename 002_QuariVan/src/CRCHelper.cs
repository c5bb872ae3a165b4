using System.Linq;

namespace QuariVan
{
    public class CRCHelper
    {
        /// <summary>
        /// CRC-ITU of the GT06-style protocols (reflected 0x1021, start 0xFFFF, result inverted).
        /// Callers write the value high byte first.
        /// </summary>
        public static ushort C32GetCRC16(byte[] bytes, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
                }
            }
            return (ushort)~crc;
        }

        /// <summary>
        /// The YModem packet CRC (CRC-16/XMODEM: 0x1021 from zero).
        /// </summary>
        public static ushort GetCRC16(byte[] bytes, int offset, int count)
        {
            return new Crc16Ccitt(InitialCrcValue.Zeros).ComputeChecksum(bytes.Skip(offset).Take(count).ToArray());
        }

        /// <summary>
        /// The C32GetCRC16 of the whole array as two bytes, high byte first.
        /// </summary>
        public static byte[] GetCRCAsByteArray(byte[] bytes)
        {
            ushort crc = C32GetCRC16(bytes, 0, bytes.Length);
            return new byte[] { (byte)(crc >> 8), (byte)(crc & 0xFF) };
        }
    }
}
