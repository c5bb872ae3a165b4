/*
 * Decodes packets whose first byte is 0x04 and builds their acknowledgement, reusing the M2Mv2
 * report walker it inherits. ProcessData first fills the fixed 19-byte header fields through
 * processHeader. It then cuts the rest of the packet into reports with getNextReportBytes and
 * feeds each one to processContent, so every report writes into the same TramigoProcessedData and
 * its dynamic ContentObject. GetAck parses the header again and echoes its sequence number, sender
 * ID and timestamp bytes back in a fixed 24-byte reply.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using QuariVan.EF;

namespace QuariVan
{
    public class TramigoM2Mv4Processor : TramigoM2Mv2Processor
    {
        /// <summary>
        /// Byte layout of the header. processHeader, getSenderId1/2 and GetExpectedPacketLength
        /// read these positions as literals, so a change here must be repeated there.
        /// </summary>
        public const int PROTOCOL_OFFSET = 0;
        public const int PROTOCOL_SIZE = 1;
        public const int PACKET_LEN_OFFSET = 1;
        public const int PACKET_LEN_SIZE = 2;
        public const int PAYLOAD_CRC_OFFSET = 3;
        public const int PAYLOAD_CRC_SIZE = 2;
        public const int SEQUENCE_NO_OFFSET = 5;
        public const int SEQUENCE_NO_SIZE = 2;
        public const int SENDER_ID1_OFFSET = 7;
        public const int SENDER_ID1_SIZE = 4;
        public const int SENDER_ID2_OFFSET = 11;
        public const int SENDER_ID2_SIZE = 4;
        public const int MSG_TSTMP_OFFSET = 15;
        public const int MSG_TSTMP_SIZE = 4;

        /// <summary>
        /// 1 + 2 + 2 + 2 + 4 + 4 + 4 = 19, the sum of the field sizes above; the first report
        /// starts right after it.
        /// </summary>
        public const int HEADER_SIZE = 19;

        public override ProcessedData Process(TMClientReceivedData data)
        {
            return ProcessData(data);
        }

        public new static TramigoProcessedData ProcessData(TMClientReceivedData data)
        {
            byte[] bytes = data.Data;
            // Anything shorter than the header yields null before any field is read.
            if (bytes == null || bytes.Length < HEADER_SIZE) return null;

            dynamic dest = new ExpandoObject();
            TramigoProcessedData tramigoDest = new TramigoProcessedData()
            {
                ContentObject = dest
            };

            processHeader(bytes, tramigoDest);

            byte[] reportBytes = null;
            int parseIndex = HEADER_SIZE;
            UInt32 reportSize = 0;

            // A header with no report after it makes the whole packet yield null.
            reportBytes = getNextReportBytes(parseIndex, bytes, ref reportSize);
            if (reportBytes == null) return null;

            // A report's message ID is its first byte; the first report's ID is kept apart from
            // the full list.
            dest.PrimaryMsgId = reportBytes[0];
            List<int> msgIDs = new List<int>();
            while (reportBytes != null)
            {
                // A zero report size would leave parseIndex unchanged, so the walk stops here
                // instead of looping forever.
                if (reportSize == 0 || reportBytes == null) break;
                processContent(reportBytes, tramigoDest);

                int msgId = reportBytes[0];
                msgIDs.Add(msgId);

                parseIndex += (int)reportSize;
                reportBytes = TramigoM2Mv2Processor.getNextReportBytes(parseIndex, bytes, ref reportSize);
            }
            dest.MsgIds = msgIDs;

            postProcessReport(tramigoDest);
            return tramigoDest;
        }

        public new static void processHeader(byte[] bytes, TramigoProcessedData dest)
        {
            dest.HeaderBytes = new byte[HEADER_SIZE];
            Buffer.BlockCopy(bytes, 0, dest.HeaderBytes, 0, HEADER_SIZE);

            dest.ProtocolBytes = new byte[1] { bytes[0] };
            dest.Protocol = dest.ProtocolBytes[0];

            dest.LengthBytes = new byte[2];
            Buffer.BlockCopy(bytes, 1, dest.LengthBytes, 0, 2);
            // BitConverter reads both bytes in the host's byte order. Length and Checksum are read
            // as signed values, while SequenceNumber below is read unsigned.
            dest.Length = BitConverter.ToInt16(dest.LengthBytes);

            dest.ChecksumBytes = new byte[2];
            Buffer.BlockCopy(bytes, 3, dest.ChecksumBytes, 0, 2);
            dest.Checksum = BitConverter.ToInt16(dest.ChecksumBytes, 0);

            dest.SequenceNumberBytes = new byte[2];
            Buffer.BlockCopy(bytes, 5, dest.SequenceNumberBytes, 0, 2);
            dest.SequenceNumber = BitConverter.ToUInt16(dest.SequenceNumberBytes);

            // Both 4-byte sender ID halves are kept as one 8-byte block, which GetAck sends back
            // unchanged.
            dest.SenderIDBytes = new byte[8];
            Buffer.BlockCopy(bytes, 7, dest.SenderIDBytes, 0, 8);

            dest.SenderID = TramigoM2Mv4Processor.getSenderId(bytes).ToString();

            dest.MsgTimestampBytes = new byte[4];
            Buffer.BlockCopy(bytes, 15, dest.MsgTimestampBytes, 0, 4);
            dest.MsgTimestamp = BitConverter.ToInt32(dest.MsgTimestampBytes);

            dest.MsgTimestampBytes = new byte[4];
            Buffer.BlockCopy(bytes, 15, dest.MsgTimestampBytes, 0, 4);
            dest.MsgTimestamp = BitConverter.ToInt32(dest.MsgTimestampBytes);

            // The timestamp is Unix seconds. ContentObject must already hold a dynamic object, as
            // the callers set an ExpandoObject first, or the assignment below fails.
            DateTimeOffset dto = DateTimeOffset.FromUnixTimeSeconds(dest.MsgTimestamp);
            DateTime dt = dto.UtcDateTime;
            dest.ContentObject.UtcTimestamp = dt;
        }

        public static long getSenderId1(byte[] bytes)
        {
            byte[] buffer = new byte[4];
            Array.Copy(bytes, 7, buffer, 0, 4);
            return BitConverter.ToInt32(buffer, 0);
        }

        public static long getSenderId2(byte[] bytes)
        {
            byte[] buffer = new byte[4];
            Array.Copy(bytes, 11, buffer, 0, 4);
            return BitConverter.ToInt32(buffer, 0);
        }

        /// <summary>
        /// Joins the two signed halves in decimal: halves 12 and 3456789 give 12 * 10000000 +
        /// 3456789 = 123456789.
        /// </summary>
        public static long getSenderId(byte[] bytes)
        {
            long senderId1 = getSenderId1(bytes);
            long senderId2 = getSenderId2(bytes);
            long senderId = senderId1 * 10000000 + senderId2;

            return senderId;
        }

        public new static int GetExpectedPacketLength(byte[] data)
        {
            byte[] buffer = new byte[2];
            Buffer.BlockCopy(data, 1, buffer, 0, 2);

            // This is the whole packet length with the header included, since the splitters
            // compare it with the received byte count. Because it is read as signed, a field above
            // 32767 comes back negative.
            int len = BitConverter.ToInt16(buffer, 0);
            return len;
        }

        public new static byte[] GetAck(byte[] data)
        {
            if (data == null || data.Length < HEADER_SIZE) return null;

            TramigoProcessedData tData = new TramigoProcessedData();
            
            dynamic dest = new ExpandoObject();
            tData.ContentObject = dest;
            processHeader(data, tData);

            // 0x18 is 24, the number of bytes assembled below, and it sits in the length slot at
            // offsets 1-2.
            byte[] pgnCode = BitConverter.GetBytes((short) 0x18).ToArray(); //0x18
            short status = 0;
            
            List<byte> payloadBytes = new List<byte>();
            payloadBytes.AddRange(tData.ProtocolBytes);
            payloadBytes.AddRange(pgnCode);
            // The checksum slot at offsets 3-4 is left zero.
            payloadBytes.AddRange(new byte[2]);
            payloadBytes.AddRange(tData.SequenceNumberBytes);
            payloadBytes.AddRange(tData.SenderIDBytes);
            payloadBytes.AddRange(tData.MsgTimestampBytes);
            // The 19 echoed header bytes are followed by a 5-byte tail: 0xFF, the sequence number
            // again and a zero status.
            payloadBytes.Add(0xFF);
            payloadBytes.AddRange(tData.SequenceNumberBytes);
            payloadBytes.AddRange(BitConverter.GetBytes(status).ToArray());

            return payloadBytes.ToArray();
        }
    }
}
