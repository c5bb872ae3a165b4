/*
 * Holds the decoded fields of one Tramigo packet next to the raw bytes each field came from, and
 * adds helpers for reading the payload and for the packet checksum. The protocol processors fill
 * these fields, and IsUnicode, NeedsAck and PayloadString read them afterwards. ComputeCrc, with
 * UpdateCRC, computes a 16-bit CRC over a packet buffer.
 */
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using QuariVan.EF;

namespace QuariVan
{
    public class TramigoProcessedData : ProcessedData
    {
        public int Protocol;
        public int SequenceNumber;
        public int MsgID;
        public int Length;
        public int Checksum;
        public string SenderID;
        public int MsgTimestamp;
        public byte[] HeaderBytes;
        public byte[] ProtocolBytes;
        public byte[] SequenceNumberBytes;
        public byte[] MsgIDBytes;
        public byte[] LengthBytes;
        public byte[] ChecksumBytes;
        public byte[] SenderIDBytes;
        public byte[] MsgTimestampBytes;
        public byte[] StatusBytes;
        public byte[] PayloadBytes;

        public const ushort CRC16_POLYNOMIAL = 0x1021;

        /// <summary>
        /// Copies field by field. The byte arrays are shared with the source rather than
        /// duplicated, and ContentObject is not carried over.
        /// </summary>
        public static TramigoProcessedData from(TramigoProcessedData data)
        {
            return new TramigoProcessedData()
            {
                Protocol = data.Protocol,
                SequenceNumber = data.SequenceNumber,
                MsgID = data.MsgID,
                Length = data.Length,
                Checksum = data.Checksum,
                SenderID = data.SenderID,
                MsgTimestamp = data.MsgTimestamp,
                HeaderBytes = data.HeaderBytes,
                ProtocolBytes = data.ProtocolBytes,
                SequenceNumberBytes = data.SequenceNumberBytes,
                MsgIDBytes = data.MsgIDBytes,
                LengthBytes = data.LengthBytes,
                ChecksumBytes = data.ChecksumBytes,
                SenderIDBytes = data.SenderIDBytes,
                MsgTimestampBytes = data.MsgTimestampBytes,
                StatusBytes = data.StatusBytes,
                PayloadBytes = data.PayloadBytes
            };
        }

        public bool IsUnicode()
        {
            // Only protocol 128 payloads can be UTF-16. StatusBytes is read only when the payload
            // has no NUL bytes, and in that case it must be non-null.
            return this.Protocol == 128 && (Helper.HasNulBytes(this.PayloadBytes) || this.StatusBytes[0] == 0x02);
        }

        public bool NeedsAck()
        {
            // StatusBytes must hold at least two bytes; any non-zero second byte asks for an
            // acknowledgement.
            if (this.StatusBytes[1] == 0)
            {
                return false;
            }
            return true;
        }

        public string PayloadString
        {
            get
            {
                if (PayloadBytes == null) return null;

                if (IsUnicode())
                {
                    return System.Text.Encoding.Unicode.GetString(PayloadBytes);
                }

                // Every other payload, including every protocol other than 128, is decoded as
                // UTF-7.
                return System.Text.Encoding.UTF7.GetString(PayloadBytes);
            }
        }

        /// <summary>
        /// Writes into the buffer it is given, overwriting bytes 3 and 4 while the CRC runs, so the
        /// caller's array is changed. Buffers of 5 bytes or fewer give null and are left untouched.
        /// </summary>
        public static ushort? ComputeCrc(byte[] data)
        {
            if (data.Length <= 5)
            {
                return null;
            }
            int num = data.Length;
            ushort num2 = 0;
            for (int i = 0; i < 3; i++)
            {
                num2 = UpdateCRC(num2, data[i]);
            }
            // The checksum slot is filled as the CRC runs: byte 3 gets the low byte of the CRC
            // over bytes 0-2, and byte 4 gets the high byte of the CRC once byte 3 is included.
            data[3] = (byte)(num2 & 255);
            num2 = UpdateCRC(num2, data[3]);
            data[4] = (byte)((num2 & 65280) >> 8);
            num2 = UpdateCRC(num2, data[4]);
            for (int i = 5; i < num; i++)
            {
                num2 = UpdateCRC(num2, data[i]);
            }
            return num2;
        }

        public static ushort UpdateCRC(ushort crc, byte data)
        {
            // Bitwise CRC step, most significant bit first. The byte enters the high half, then
            // each of the 8 shifts XORs in 0x1021 when the bit shifted out was set.
            crc = (ushort)(crc ^ (data << 8));
            for (byte i = 0; i < 8; i++)
            {
                if ((crc & 0x8000) != 0)
                {
                    crc = (ushort)((crc << 1) ^ CRC16_POLYNOMIAL);
                }
                else
                {
                    crc <<= 1;
                }
            }
            return crc;
        }
    }

}
