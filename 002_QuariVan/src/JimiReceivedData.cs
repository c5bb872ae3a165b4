/*
 * Wraps one received device packet and reads its fields at fixed offsets, builds reply packets,
 * and splits a raw buffer that may hold several packets. NormalizeData passes the buffer to
 * splitMultipleMessages, which uses getMessageStartIndex and getMessageEndIndex to cut out each
 * 0x78 0x78 … 0x0D 0x0A frame, then wraps every frame in a new instance with the same client. The
 * header fields are read from the front of the frame. The sequence number, CRC and stop bytes are
 * read backwards from its end, so the body between them can be any length. GetAck picks the reply
 * builder by protocol number.
 */
using System;
using System.Collections.Generic;

namespace QuariVan
{
    public class JimiReceivedData : TMClientReceivedData
    {
        public JimiReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
        }

        public JimiReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {
        }

        public byte[] Header
        {
            get
            {
                // Covers the two start bytes, the length byte and the protocol number, the same
                // bytes the three accessors below return separately.
                var bytes = new byte[4];
                Buffer.BlockCopy(_data, 0, bytes, 0, 4);
                return bytes;
            }
        }

        public byte[] StartBytes
        {
            get
            {
                var bytes = new byte[2];
                Buffer.BlockCopy(_data, 0, bytes, 0, 2);
                return bytes;
            }
        }

        public byte[] PacketLengthBytes
        {
            get
            {
                var bytes = new byte[1];
                Buffer.BlockCopy(_data, 2, bytes, 0, 1);
                return bytes;
            }
        }

        public byte[] ProtocolNumberBytes
        {
            get
            {
                var bytes = new byte[1];
                Buffer.BlockCopy(_data, 3, bytes, 0, 1);
                return bytes;
            }
        }

        public byte ProtocolNumber
        {
            get
            {
                return _data[3];
            }
        }

        public byte[] Body
        {
            get
            {
                // The frame is 4 header bytes, the body, then a 6-byte tail, so the body is
                // whatever lies between them; a 10-byte frame gives an empty array and anything
                // shorter gives null.
                int bodyLen = _data.Length - 10;
                if (bodyLen < 0)
                {
                    return null;
                }

                var bytes = new byte[bodyLen];
                Buffer.BlockCopy(_data, 4, bytes, 0, bodyLen);
                return bytes;
            }
        }

        public byte[] Tail
        {
            get
            {
                var bytes = new byte[6];
                // The tail holds the sequence number (2), CRC (2) and stop bytes (2); counting
                // from the end keeps these offsets right whatever the body length.
                int tailStart = _data.Length - 6;
                Buffer.BlockCopy(_data, tailStart, bytes, 0, 6);
                return bytes;
            }
        }

        public byte[] SequenceNumberBytes
        {
            get
            {
                var bytes = new byte[2];
                int startIndex = _data.Length - 6;
                Buffer.BlockCopy(_data, startIndex, bytes, 0, 2);
                return bytes;
            }
        }

        public ushort SequenceNumber
        {
            get
            {
                // SequenceNumberBytes returns a fresh copy, so reversing it leaves the frame
                // untouched; on a little-endian machine the reversal makes BitConverter read the
                // bytes big-endian, e.g. 0x00 0x2A reads as 42.
                var byteArray = SequenceNumberBytes;
                Array.Reverse(byteArray);
                return BitConverter.ToUInt16(byteArray);
            }
        }

        public byte[] CrcBytes
        {
            get
            {
                var bytes = new byte[2];
                int startIndex = (_data.Length - 6) + 2;
                Buffer.BlockCopy(_data, startIndex, bytes, 0, 2);
                return bytes;
            }
        }

        public byte[] StopBytes
        {
            get
            {
                var bytes = new byte[2];
                int startIndex = (_data.Length - 6) + 2 + 2;
                Buffer.BlockCopy(_data, startIndex, bytes, 0, 2);
                return bytes;
            }
        }

        public virtual byte[] GetAck()
        {
            // Any other protocol number returns null, meaning no reply is built. The 0x26 and 0xA4
            // cases share one builder whose reply carries protocol number 0x26.
            switch (ProtocolNumber)
            {
                // Heartbeat
                case 0x13:
                    return getHeartbeatPacketAck();
                // Login
                case 0x01:
                    return getLoginPacketAck();
                // UTC Time
                case 0x26:
                case 0xA4:
                    return getAlarmDataUtc();
                default:
                    return null;
            }
        }

        private byte[] getLoginPacketAck()
        {
            // Builds the reply as start bytes 0x78 0x78, length 0x05, protocol 0x01 and this
            // packet's sequence number, then the CRC bytes computed over only the length, protocol
            // and sequence bytes, then stop bytes 0x0D 0x0A.
            var data = new List<byte>();
            var ackData = new List<byte>();

            data.Add(0x78);
            data.Add(0x78);

            ackData.Add(0x05);  //length
            ackData.Add(0x01);  //Protocol number
            ackData.AddRange(SequenceNumberBytes);

            var ackDataArray = ackData.ToArray();

            data.AddRange(ackDataArray);
            data.AddRange(JimiConstants.GetCRCAsByteArray(ackDataArray)); //CRC
            data.Add(0x0D); //Stop
            data.Add(0x0A);

            return data.ToArray();
        }

        public byte[] getHeartbeatPacketAck()
        {
            // Same frame as the login reply, with protocol number 0x13 and this packet's sequence
            // number.
            var data = new List<byte>();
            var ackData = new List<byte>();

            data.Add(0x78);
            data.Add(0x78);

            ackData.Add(0x05);  //length
            ackData.Add(0x13);  //Protocol number
            ackData.AddRange(SequenceNumberBytes);

            var ackDataArray = ackData.ToArray();

            data.AddRange(ackDataArray);
            data.AddRange(JimiConstants.GetCRCAsByteArray(ackDataArray)); //CRC
            data.Add(0x0D); //Stop
            data.Add(0x0A);

            return data.ToArray();
        }

        public byte[] getAlarmDataUtc()
        {
            // Same frame again with protocol number 0x26, used for both 0x26 and 0xA4 packets.
            var data = new List<byte>();
            var ackData = new List<byte>();

            data.Add(0x78);
            data.Add(0x78);

            ackData.Add(0x05);  //length
            ackData.Add(0x26);  //Protocol number
            ackData.AddRange(SequenceNumberBytes);

            var ackDataArray = ackData.ToArray();

            data.AddRange(ackDataArray);
            data.AddRange(JimiConstants.GetCRCAsByteArray(ackDataArray)); //CRC
            data.Add(0x0D); //Stop
            data.Add(0x0A);

            return data.ToArray();
        }

        public static List<JimiReceivedData> NormalizeData(TMClientReceivedData args)
        {
            List<JimiReceivedData> returnValue = new List<JimiReceivedData>();
            // Each frame becomes its own instance with the same client, so one network read can
            // yield several packets.
            List<byte[]> dataForThisClient = splitMultipleMessages(args.Data);

            foreach (var item in dataForThisClient)
            {
                JimiReceivedData jimiReceivedData = new JimiReceivedData(args.Client, item);
                returnValue.Add(jimiReceivedData);
            }

            return returnValue;
        }

        private static List<byte[]> splitMultipleMessages(byte[] data)
        {
            List<byte[]> returnValue = new List<byte[]>();

            int offset = 0;

            do
            {
                // Bytes before the next 0x78 0x78 are skipped; when no start marker remains,
                // extraction stops.
                var startIndex = getMessageStartIndex(data, offset);

                if (!startIndex.HasValue)
                    break;

                // The length byte counts protocol number, body, sequence number and CRC, so the
                // stop marker is expected right after them rather than at the first 0x0D 0x0A.
                var lengthIndex = startIndex.Value + 2;

                // Stops when the buffer ends right after the start marker, so no length byte can
                // be read.
                if (lengthIndex >= data.Length)
                    break;

                // The stop search begins just past the counted fields: for 78 78 05 13 00 2A c1 c2
                // 0D 0A, the length 5 at index 2 gives 2 + 1 + 5 = 8, where 0D sits. If no 0x0D
                // 0x0A follows, the incomplete trailing frame is left out of the result.
                var endIndex = getMessageEndIndex(data, lengthIndex + 1 + data[lengthIndex]);

                if (!endIndex.HasValue)
                    break;

                // endIndex points at 0x0D, so +2 takes in both stop bytes: 8 - 0 + 2 = 10 bytes
                // for the example above.
                var len = endIndex.Value - startIndex.Value + 2;
                byte[] onePacket = new byte[len];

                Buffer.BlockCopy(data, startIndex.Value, onePacket, 0, len);
                returnValue.Add(onePacket);

                if (endIndex.Value >= data.Length)
                    break; // no more message to extract

                // set next offset
                offset = endIndex.Value + 1;

            } while (offset < data.Length);

            return returnValue;
        }

        private static int? getMessageStartIndex(byte[] data, int offset)
        {
            int? returnValue = null;

            // The i + 1 bound lets each step read a byte pair without running past the end; an
            // offset at or beyond the last byte returns null.
            for (int i = offset; (i + 1) < data.Length; i++)
            {
                var currentByte = data[i];
                var nextByte = data[i + 1];

                if (currentByte == 0x78 && nextByte == 0x78)
                {
                    returnValue = i;
                    break;
                }
            }

            return returnValue;
        }

        private static int? getMessageEndIndex(byte[] data, int offset)
        {
            int? returnValue = null;

            for (int i = offset; (i + 1) < data.Length; i++)
            {
                var currentByte = data[i];
                var nextByte = data[i + 1];

                if (currentByte == 0x0D && nextByte == 0x0A)
                {
                    returnValue = i;
                    break;
                }
            }

            return returnValue;
        }
    }
}
