using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuariVan
{
    public class C32ProcessedData : ProcessedData
    {
        #region packet header
        public int PacketLength = 0;
        public byte ProtocolNumber = 0;
        #endregion

        /// <summary>
        /// Echoed back in the acknowledgement so the device can match it to the frame it sent.
        /// </summary>
        public ushort InformationSerialNumber = 0;

        public ushort ErrorCheck = 0;

        /// <summary>
        /// Builds the ten-byte acknowledgement for this frame's protocol and serial number.
        /// </summary>
        public byte[] GetResponse()
        {
            // format of data is:   |Start Bit|Length| Protocol Number |  Information Serial Number | Error check | Stop Bit
            // byte length:         |   2     |   1  |      1          |            2               |      2      | 2
            // ex:                  |  7878   |  05  |      1A         |            0001            |   D9DC      |  0D0A

            // start bytes
            List<byte> outBuff = new List<byte>(C32Constants.START_BYTES);

            // length byte
            outBuff.Add(C32Constants.ACK_LENGTH_BYTE);

            // protocol byte
            outBuff.Add(ProtocolNumber);

            // information serial number
            byte[] serialNo = BitConverter.GetBytes(InformationSerialNumber);
            // Serial goes big-endian on the wire, e.g. 1 becomes 00 01.
            Array.Reverse(serialNo);
            outBuff.AddRange(serialNo);

            // crc bytes
            byte[] crc16 = BitConverter.GetBytes(TMShared.CRCHelper.C32GetCRC16(outBuff.ToArray(), C32Constants.START_BYTES.Length, outBuff.Count - C32Constants.START_BYTES.Length));
            // CRC covers length through serial, excludes the start bytes, and is written high byte
            // first.
            Array.Reverse(crc16);
            outBuff.AddRange(crc16);

            // stop bytes
            outBuff.AddRange(C32Constants.STOP_BYTES);

            return outBuff.ToArray();
        }
    }
}
