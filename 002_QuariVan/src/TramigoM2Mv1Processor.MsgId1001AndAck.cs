/*
 * Decodes message 1001 by running the message 1000 decoder and adding an odometer value. It also
 * reads a packet's declared length from its header and builds an acknowledgement for a received
 * packet. GetAck runs processHeader on the incoming bytes, then copies its protocol, sequence
 * number and sender ID bytes into the reply.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuariVan
{
    public partial class TramigoM2Mv1Processor : TramigoProcessor
    {
        #region M2M protocol v2 processor

        static void processMsgId1001(byte[] bytes, TramigoProcessedData dest)
        {
            // Fills the common fields first. Type is then overwritten so the result reports
            // message 1001.
            processMsgId1000(bytes, dest);

            dynamic cont = dest.ContentObject;
            cont.Type = MSG_ID_1001;

            byte[] odometerDataBytes = new byte[4];
            // The odometer is bytes 104–107, read in machine byte order. Input shorter than 108
            // bytes makes BlockCopy throw.
            Buffer.BlockCopy(bytes, 104, odometerDataBytes, 0, 4);
            cont.odometerData = BitConverter.ToUInt32(odometerDataBytes);
        }


        #endregion M2M protocol v2 processor




        #region M2M protocol v2 information

        public static int GetExpectedPacketLength(byte[] data)
        {
            byte[] lenBytes = new byte[2];
            Buffer.BlockCopy(data, 6, lenBytes, 0, 2);
            // The length is the two bytes at offsets 6–7, read as a signed 16-bit value, so data
            // needs at least 8 bytes.
            int expectedLen = BitConverter.ToInt16(lenBytes, 0);
            return expectedLen;
        }

        #endregion M2M protocol v2 information

        #region M2M protocol v2 ACK

        public static byte[] GetAck(byte[] data)
        {
            TramigoProcessedData unitData = new TramigoProcessedData();
            dynamic cont = new System.Dynamic.ExpandoObject();
            unitData.ContentObject = cont;

            processHeader(data, unitData);

            byte[] sequenceNumberBytes = unitData.SequenceNumberBytes;
            byte[] lengthBytes = BitConverter.GetBytes((short)HEADER_FULLIMEI_SIZE).ToArray();
            List<byte> ackBytesTemp = new List<byte>();
            Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.NonZero1);
            // The CRC input is the two sequence bytes followed by two zero bytes. These same four
            // bytes also close the ack.
            var bytesCrc = new byte[] { sequenceNumberBytes[0], sequenceNumberBytes[1], 0, 0 };

            DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            TimeSpan secondsSinceEpoch = DateTime.Now.ToUniversalTime().Subtract(Jan1st1970);
            // The timestamp is whole UTC seconds since 1970, truncated to a 32-bit int.
            byte[] TimestampBytes = BitConverter.GetBytes((int)secondsSinceEpoch.TotalSeconds);

            byte[] crcBytes = crc16.ComputeChecksumBytes(bytesCrc);

            byte[] pkgTypeBytes = new byte[] { 0 };
            byte[] msgId = BitConverter.GetBytes((short)MSG_ID_255);
            byte[] msgType = BitConverter.GetBytes((ushort)0);


            // Fields are appended in this order: protocol, package type 0, sequence, MSG_ID_255,
            // header length, type 0, CRC, sender ID, timestamp, then the CRC input.
            ackBytesTemp.AddRange(unitData.ProtocolBytes);
            ackBytesTemp.AddRange(pkgTypeBytes);
            ackBytesTemp.AddRange(unitData.SequenceNumberBytes);
            ackBytesTemp.AddRange(msgId);
            ackBytesTemp.AddRange(lengthBytes);
            ackBytesTemp.AddRange(msgType);
            ackBytesTemp.AddRange(crcBytes);
            ackBytesTemp.AddRange(unitData.SenderIDBytes);
            ackBytesTemp.AddRange(TimestampBytes);
            ackBytesTemp.AddRange(bytesCrc);
            byte[] toret = ackBytesTemp.ToArray();

            return toret;
        }


        #endregion M2M protocol 2 ACK
    }
}
