/*
 * Splits a byte buffer holding back-to-back device messages into single reports, and builds
 * acknowledgment frames. getNextReportBytes reads the type byte at the given offset. It takes the
 * frame size from a fixed table or from a length field, read by GetTldReportLength,
 * GetZoneNameLength or inline. It then uses HasBytes to confirm the whole frame is present before
 * copying it out and returns the size through the ref length. GetAck parses a message header with
 * processHeader and assembles a fixed-layout acknowledgment from the parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        /// <summary>
        /// A single static instance, shared by every processor object and thread.
        /// </summary>
        static CanbusKD031Processor canbusProcessor = new CanbusKD031Processor();

        /// <summary>
        /// Computes the size of next report, could be heartbeat, triplog, etc.
        /// Intentionally placed here to easily reference
        /// MSG_TSTMP_OFFSET.
        /// </summary>
        public static byte[] getNextReportBytes(int offset, byte[] data, ref uint length)
        {
            // An offset at or past the end yields null with length 0, the same result given for
            // every incomplete frame below.
            if (offset >= data.Length)
            {
                length = 0;
                return null;
            }

            //
            // heartbeat = 41 bytes
            //
            if (data[offset] == 0x00) // HEARTBEAT
            {
                // Fixed 41-byte frame: if fewer than 41 bytes remain from offset, no partial copy
                // is returned.
                if (!HasBytes(data, offset, 41))
                {
                    length = 0;
                    return null;
                }

                length = 41;
                var hb = new byte[41];

                Array.Copy(data, offset, hb, 0, 41);

                return hb;
            }

            //
            // tripLog = variable
            //   the 2 bytes of the length (2nd and 3rd bytes) = Next Report Length (all of the next report, include start of report 0x01 byte to checkbyte)
            //
            if (data[offset] == 0x01) // TRIPLOG
            {
                // The type byte and both length bytes at offset+1 and offset+2 must be present
                // before the length field is read.
                if (!HasBytes(data, offset, 3))
                {
                    length = 0;
                    return null;
                }

                int len = GetTldReportLength(data, offset);
                // A length field whose top bit is set reads as a negative Int16 (0xFF 0xFF gives
                // -1) and is rejected, as is zero, so the copy size is always positive.
                if (len <= 0 || !HasBytes(data, offset, len))
                {
                    length = 0;
                    return null;
                }

                length = (uint)len;

                var tl = new byte[len];

                Array.Copy(data, offset, tl, 0, len);
                return tl;
            }

            //
            // firmware ack = 13 bytes (GetFirmware)
            //
            if (data[offset] == 10)
            {
                if (!HasBytes(data, offset, 13))
                {
                    length = 0;
                    return null;
                }

                length = 13;
                byte[] fw = new byte[13];

                Array.Copy(data, offset, fw, 0, 13);

                return fw;
            }

            //
            // timestamp = 4 bytes
            //
            if (data[offset] == MSG_TSTMP_OFFSET)
            {
                // The 4 copied bytes start with the marker byte itself, followed by the three
                // bytes after it.
                if (!HasBytes(data, offset, 4))
                {
                    length = 0;
                    return null;
                }

                length = 4;

                byte[] weldazo = new byte[4];
                Array.Copy(data, offset, weldazo, 0, 4);

                return weldazo; //it is in the bytes
            }

            //
            //  security response = 33 bytes
            //
            if (data[offset] == 20) // SECURITY_RESPONSE
            {
                if (!HasBytes(data, offset, 33))
                {
                    length = 0;
                    return null;
                }

                length = 33;
                byte[] fw = new byte[33];

                Array.Copy(data, offset, fw, 0, 33);

                return fw;
            }


            //
            // configuration request = 54 bytes
            //
            if (data[offset] == 4) // GET_CONFIG
            {
                if (!HasBytes(data, offset, 54))
                {
                    length = 0;
                    return null;
                }

                length = 54;
                byte[] fw = new byte[54];

                Array.Copy(data, offset, fw, 0, 54);

                return fw;
            }

            //
            // file list = variable
            // 
            if (data[offset] == 22) // GETZONELIST_ACK
            {
                // Five bytes cover the type byte through offset+4, the last byte read by
                // GetZoneNameLength.
                if (!HasBytes(data, offset, 5))
                {
                    length = 0;
                    return null;
                }

                // The length field counts only what follows the 4 leading bytes; for example, a
                // field of 10 gives a 14-byte frame.
                int len = 4 + GetZoneNameLength(data, offset);
                if (len <= 0 || !HasBytes(data, offset, len))
                {
                    length = 0;
                    return null;
                }

                length = (uint)len;

                byte[] fw = new byte[len];

                Array.Copy(data, offset, fw, 0, len);

                return fw;
            }

            //
            // zone file download = 41 byte
            //
            if (data[offset] == 40) // ZONEDATA_ACK
            {
                if (!HasBytes(data, offset, 41))
                {
                    length = 0;
                    return null;
                }

                length = 41;
                byte[] fw = new byte[41];

                Array.Copy(data, offset, fw, 0, 41);

                return fw;
            }

            //
            // received data ack = variable
            //
            if (data[offset] == 50) // RECEIVED_DATA_ACK
            {
                //get the length and add 5 (for the start of packet, length, checksum)
                if (!HasBytes(data, offset, 3))
                {
                    length = 0;
                    return null;
                }

                byte[] lenbytes = new byte[2];
                Array.Copy(data, (offset + 1), lenbytes, 0, 2);
                Enumerable.Reverse(lenbytes);
                // The two bytes are read in host byte order; on a little-endian host 0x0A 0x00
                // gives 10, and adding 5 makes a 15-byte frame.
                uint len = BitConverter.ToUInt16(lenbytes);
                len = len + 5;

                // len is unsigned, so no negative check is needed; the largest possible frame is
                // 65535 + 5 bytes.
                if (!HasBytes(data, offset, len))
                {
                    length = 0;
                    return null;
                }
                
                length = len;

                byte[] fw = new byte[len]; //len is alread +5

                Array.Copy(data, offset, fw, 0, len);

                return fw;
            }

            // An unrecognised type byte returns null without assigning length, so the caller's
            // value is left as it was.
            return null;
        }

        /// <summary>
        /// The subtraction is done in long so a large offset or count cannot overflow; for example,
        /// 50 bytes, offset 10 and count 41 give 41 &lt;= 40, false. A negative offset or count
        /// also gives false.
        /// </summary>
        private static bool HasBytes(byte[] data, int offset, long count)
        {
            return offset >= 0 && count >= 0 && count <= (long)data.Length - offset;
        }

        public static int GetTldReportLength(byte[] bytes, int offsetReportStart)
        {
            // Reads the Int16 at offsetReportStart+1 (bytes +1 and +2) in host byte order;
            // getNextReportBytes has already checked that these bytes exist.
            return BitConverter.ToInt16(bytes, (offsetReportStart + 2) - 1);
        }

        public static int GetZoneNameLength(byte[] bytes, int offsetReportStart)
        {
            // Reads the Int16 at offsetReportStart+3 (bytes +3 and +4) in host byte order.
            return BitConverter.ToInt16(bytes, (offsetReportStart + 4) - 1);
        }

        /// <summary>
        /// Unlike the helpers above, this reads bytes 1 and 2 from the start of data, not from an
        /// offset, and makes no length check, so Buffer.BlockCopy throws ArgumentException if data
        /// is shorter than 3 bytes.
        /// </summary>
        public static int GetExpectedPacketLength(byte[] data)
        {
            byte[] len = new byte[2];
            Buffer.BlockCopy(data, 1, len, 0, 2);
            
            return BitConverter.ToInt16(len, 0);
        }

        /// <summary>
        /// Relies on processHeader filling returnObj's protocol, sequence number, sender ID and
        /// timestamp byte arrays, which are echoed back unchanged; the sequence number appears
        /// twice, once in the header and once as the acknowledged id.
        /// </summary>
        public static byte[] GetAck(byte[] data)
        {
            TramigoProcessedData returnObj = new TramigoProcessedData();

            dynamic contentObject = new ExpandoObject();
            returnObj.ContentObject = contentObject;

            processHeader(data, returnObj);

            // The length field is the constant 20 in host byte order (0x14 0x00 on a little-endian
            // host), whatever the sizes of the copied header fields.
            byte[] pdSize = BitConverter.GetBytes(((short)20));
            byte[] pdSizeArr = pdSize.ToArray();

            // Written last as the data-size field; because it is zero, no payload bytes are
            // appended after it.
            short unixTimeLen = 0;
            
            List<byte> acknowledgmentBytesRecord = new List<byte>();

            //0. Protocol
            acknowledgmentBytesRecord.AddRange(returnObj.ProtocolBytes);

            //1. Length
            acknowledgmentBytesRecord.AddRange(pdSizeArr);

            //2. CRC
            acknowledgmentBytesRecord.AddRange(new byte[2]);

            //3. SequenceNumber
            acknowledgmentBytesRecord.AddRange(returnObj.SequenceNumberBytes);

            //4. DeviceId
            // 13 byte imei
            acknowledgmentBytesRecord.AddRange(returnObj.SenderIDBytes);

            //5. Timestamp
            acknowledgmentBytesRecord.AddRange(returnObj.MsgTimestampBytes);

            //6. Code
            acknowledgmentBytesRecord.Add((byte)0xff); //Ack
            
            //7. SequenceId
            acknowledgmentBytesRecord.AddRange(returnObj.SequenceNumberBytes);

            //8. Size of data
            //2 bytes of 0 >> Unix Time not available
            acknowledgmentBytesRecord.AddRange((BitConverter.GetBytes(unixTimeLen)).ToArray());
            

            return acknowledgmentBytesRecord.ToArray();        
        }
    }
}
