/*
 * Decodes one binary uplink packet made of a fixed 20-byte header followed by a payload, and
 * returns a TramigoProcessedData holding the raw header slices, the converted header values and a
 * dynamic content object. ProcessData must create the ExpandoObject before processHeader runs,
 * because header parsing writes UtcTimestamp into it. processHeader also sets MsgID and
 * PayloadBytes, which processContent then uses to pick a per-message decoder. Each decoder adds
 * its fields to the same content object. All multi-byte values are read with BitConverter in the
 * machine's byte order.
 */
using NLog;
using System;
using System.Dynamic;

namespace QuariVan
{
    public partial class TramigoM2Mv1Processor : TramigoProcessor
    {
        // const values

            //header
            // protocol version
            public const int PROTOCOL_OFFSET = 0;
            public const int PROTOCOL_SIZE = 1;

            // ID version
            public const int VERSION_ID_OFFSET = 1;
            public const int VERSION_ID_SIZE = 1;

            // packet sequence
            public const int SEQUENCE_NO_OFFSET = 2;
            public const int SEQUENCE_NO_SIZE = 2;

            // msg id
            public const int MSG_ID_OFFSET = 4;
            public const int MSG_ID_SIZE = 2;

            // packet length
            public const int PACKET_LEN_OFFSET = 6;
            public const int PACKET_LEN_SIZE = 2;

            // header status
            public const int STATUS_BITS_OFFSET = 8;
            public const int STATUS_BITS_SIZE = 2;

            // payload crc
            public const int PAYLOAD_CRC_OFFSET = 10;
            public const int PAYLOAD_CRC_SIZE = 2;

            // uplink sender ID
            public const int SENDER_ID_OFFSET = 12;
            public const int SENDER_ID_SIZE = 4;

            // uplink timestamp
            public const int MSG_TSTMP_OFFSET = 16;
            public const int MSG_TSTMP_SIZE = 4;

            /// <summary>
            /// Shares offset 16 with MSG_TSTMP_OFFSET; processHeader reads those four bytes only as
            /// the timestamp.
            /// </summary>
            public const int SENDER_ID2_OFFSET = 16;
            public const int SENDER_ID2_SIZE = 4;
            
            /// <summary>
            /// Sum of the field sizes from protocol through timestamp: 1+1+2+2+2+2+2+4+4 = 20.
            /// </summary>
            public const int HEADER_SIZE = 20;
            public const int HEADER_FULLIMEI_SIZE = 24;

            //Message IDs
            public const int MSG_ID_0 = 0x0000;
            public const int MSG_ID_2 = 0x0002;
            public const int MSG_ID_4 = 0x0004;
            public const int MSG_ID_5 = 0x0005;
            public const int MSG_ID_6 = 0x0006;
            public const int MSG_ID_7 = 0x0007;
            public const int MSG_ID_11 = 0x000b;
            public const int MSG_ID_14 = 0x000e;
            public const int MSG_ID_255 = 0x00ff;
            public const int MSG_ID_256 = 0x0100;
            public const int MSG_ID_257 = 0x0101;
            public const int MSG_ID_258 = 0x0102;
            public const int MSG_ID_1000 = 0x3e8;
            public const int MSG_ID_1001 = 0x3e9;

        // end const values

        public override ProcessedData Process(TMClientReceivedData data)
        {
            // Delegates to the static ProcessData so the decoding can also be called without an
            // instance.
            return ProcessData(data);
        }

        public static TramigoProcessedData ProcessData(TMClientReceivedData data)
        {
            byte[] bytes = data.Data;
            TramigoProcessedData result = new TramigoProcessedData();


            // Must exist before processHeader, which assigns UtcTimestamp on it.
            result.ContentObject = new ExpandoObject();


            processHeader(bytes, result);
            processContent(result.PayloadBytes, result);
            

            return result;
        }

        internal static void processHeader(byte[] bytes, TramigoProcessedData dest)
        {
            // process header
            dest.HeaderBytes = new byte[HEADER_SIZE];

            // The input must hold at least HEADER_SIZE bytes; a shorter array makes BlockCopy
            // throw ArgumentException. The version byte at offset 1 is kept only inside
            // HeaderBytes.
            System.Buffer.BlockCopy(bytes, 0, dest.HeaderBytes, 0, HEADER_SIZE);

            dest.ProtocolBytes = new byte[1];
            System.Buffer.BlockCopy(bytes, 0, dest.ProtocolBytes, 0, 1);
            dest.Protocol = dest.ProtocolBytes[0];

            dest.SequenceNumberBytes = new byte[2];
            System.Buffer.BlockCopy(bytes, 2, dest.SequenceNumberBytes, 0, 2);
            // In little-endian order, bytes 0x05 0x00 give sequence number 5.
            dest.SequenceNumber = BitConverter.ToUInt16(dest.SequenceNumberBytes);

            // The array has four bytes but only two are copied; ToInt16 reads just the first two.
            // For example, 0x02 0x00 gives MsgID 2, and 0xE8 0x03 gives 1000.
            dest.MsgIDBytes = new byte[4];
            System.Buffer.BlockCopy(bytes, 4, dest.MsgIDBytes, 0, 2);
            dest.MsgID = BitConverter.ToInt16(dest.MsgIDBytes);

            dest.LengthBytes = new byte[2];
            System.Buffer.BlockCopy(bytes, 6, dest.LengthBytes, 0, 2);
            // The stored length is not used to size the payload; the payload size below comes from
            // the actual array length.
            dest.Length = BitConverter.ToInt16(dest.LengthBytes);

            dest.StatusBytes = new byte[2];
            // Status bits are kept raw and not decoded.
            System.Buffer.BlockCopy(bytes, 8, dest.StatusBytes, 0, 2);


            dest.ChecksumBytes = new byte[2];
            System.Buffer.BlockCopy(bytes, PAYLOAD_CRC_OFFSET, dest.ChecksumBytes, 0, 2);
            dest.Checksum = BitConverter.ToInt16(dest.ChecksumBytes);

            dest.SenderIDBytes = new byte[4];
            System.Buffer.BlockCopy(bytes, SENDER_ID_OFFSET, dest.SenderIDBytes, 0, 4);

            var senderID = BitConverter.ToInt32(dest.SenderIDBytes);
            
            // D8 left-pads with zeros to eight digits, so 12345 becomes "00012345".
            dest.SenderID = senderID.ToString("D8");

            dest.MsgTimestampBytes = new byte[4];

            System.Buffer.BlockCopy(bytes, MSG_TSTMP_OFFSET, dest.MsgTimestampBytes, 0, 4);

            dest.MsgTimestamp = BitConverter.ToInt32(dest.MsgTimestampBytes);

            // Any Int32 number of seconds falls within FromUnixTimeSeconds' accepted range, so
            // this call cannot throw. Negative values map to dates before 1970.
            var unixOffset = DateTimeOffset.FromUnixTimeSeconds(dest.MsgTimestamp);
            var time = unixOffset.UtcDateTime;
            dest.ContentObject.UtcTimestamp = time;
            
            int payloadSize = HEADER_SIZE;
            // Everything after the header is payload. A 32-byte packet yields a 12-byte payload,
            // and a packet of exactly 20 bytes yields an empty one.
            int messageSize = bytes.Length - payloadSize;
            dest.PayloadBytes = new byte[messageSize];
            System.Buffer.BlockCopy(bytes, payloadSize, dest.PayloadBytes, 0, messageSize);
        }

        

        private static void processContent(byte[] bytes, TramigoProcessedData dest)
        {
            // Only one branch runs. IDs without a branch, including MSG_ID_0, leave the content
            // with just UtcTimestamp and raise no error.
            if (dest.MsgID == MSG_ID_2)
            {
                processMsgId2(bytes, dest);
                return;                
            }

            if (dest.MsgID == MSG_ID_4)
            {
                processMsgId4(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_5)
            {
                processMsgId5(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_6)
            {
                processMsgId6(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_7)
            {
                processMsgId7(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_11)
            {
                processMsgId11(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_14)
            {
                processMsgId14(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_255)
            {
                processMsgId255(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_256)
            {
                processMsgId256(bytes, dest);
                return;
            }
            
            if (dest.MsgID == MSG_ID_257)
            {
                processMsgId257(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_258)
            {
                // variable size
                processMsgId258(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_1000)
            {
                processMsgId1000(bytes, dest);
                return;
            }

            if (dest.MsgID == MSG_ID_1001)
            {
                processMsgId1001(bytes, dest);
                return;
            }
        }
        
        /// <summary>
        /// Reads 12 payload bytes: a two-byte errorCode, a two-byte padding field and two four-byte
        /// extras. A shorter payload makes BitConverter throw.
        /// </summary>
        private static void processMsgId2(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic content = dest.ContentObject;
            // Type holds the 0x00ff constant, not the received ID, so IDs 2, 4 and 6 all report
            // Type 255.
            content.Type = MSG_ID_255; // 0x00ff;

            content.errorCode     = BitConverter.ToUInt16(bytes, 0);
            content.padding       = BitConverter.ToUInt16(bytes, 2);
            content.extra1        = BitConverter.ToUInt32(bytes, 4);
            content.extra2        = BitConverter.ToUInt32(bytes, 8);
        }

        /// <summary>
        /// Uses the same 12-byte layout as processMsgId2, with indicationCode in place of
        /// errorCode.
        /// </summary>
        private static void processMsgId4(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic content = dest.ContentObject;
            content.Type = MSG_ID_255; // 0x00ff

            content.indicationCode  = BitConverter.ToUInt16(bytes, 0);
            content.padding         = BitConverter.ToUInt16(bytes, 2);
            content.extra1          = BitConverter.ToUInt32(bytes, 4);
            content.extra2          = BitConverter.ToUInt32(bytes, 8);
        }

        private static void processMsgId5(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic content = dest.ContentObject;
            // Needs two payload bytes and sets no Type member.
            content.reason      = BitConverter.ToUInt16(bytes, 0);
        }


        private static void processMsgId6(byte[] bytes, TramigoProcessedData dest)
        {
            dynamic content = dest.ContentObject;
            // Reads four bytes: reason at offset 0 and sleepTime at offset 2, both unsigned
            // 16-bit.
            content.Type  = MSG_ID_255;
            content.reason  = BitConverter.ToUInt16(bytes, 0);
            content.sleepTime  = BitConverter.ToUInt16(bytes, 2);
        }

    }
}
