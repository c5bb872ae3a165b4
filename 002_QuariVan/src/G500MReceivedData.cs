/*
 * Wraps a received G500M packet and splits its fixed 7-byte header: 2 start bytes, the protocol
 * byte, 2 length bytes and 2 serial-number bytes, with the rest as body. Both constructors parse
 * the header at once, and if fewer than 7 bytes arrived the header properties stay null or zero.
 * GetAck builds the reply for login and heartbeat packets from the parsed header fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuariVan
{
    public class G500MReceivedData : TMClientReceivedData
    {
        private const int HEADER_LENGTH = 7;

        public const byte PROTOCOL_NUMBER_LOGIN      = 0x01;
        public const byte PROTOCOL_NUMBER_GPS        = 0x02;
        public const byte PROTOCOL_NUMBER_HEARTBEAT  = 0x03;
        public const byte PROTOCOL_NUMBER_HEARTBEAT2 = 0x07;
        public const byte PROTOCOL_NUMBER_ALARM      = 0x04;
        public const byte PROTOCOL_NUMBER_COMMAND    = 0x80;

        public byte[] StartBytes { get; set; }
        public byte Protocol { get; set; }
        public byte[] PacketLengthBytes { get; set; }
        public byte[] InformationSerialNumberBytes { get; set; }


        public G500MReceivedData(ITMClient client, byte[] data) : base(client, data)
        {
            getHeaderInfo();
        }
        public G500MReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {
            getHeaderInfo();
        }

        /// <summary>
        /// Needs at least HEADER_LENGTH bytes in _data, since BlockCopy throws otherwise. Each read
        /// returns a new copy.
        /// </summary>
        public byte[] Header
        {
            get
            {
                byte[] header = new byte[HEADER_LENGTH];
                System.Buffer.BlockCopy(_data, 0, header, 0, HEADER_LENGTH);
                return header;
            }
        }
        public byte[] Body
        {
            get
            {
                // A header-only or truncated packet gives a zero or negative length here and
                // yields an empty array.
                int bodyLength = _data.Length - HEADER_LENGTH;
                if (bodyLength <= 0)
                    return new byte[0];
                byte[] body = new byte[bodyLength];
                System.Buffer.BlockCopy(_data, HEADER_LENGTH, body, 0, bodyLength);
                return body;
            }
        }

        /// <summary>
        /// Only login and both heartbeat protocols get an acknowledgement. GPS, alarm, command and
        /// unknown protocols return null.
        /// </summary>
        public byte[] GetAck()
        {

            if (Protocol == PROTOCOL_NUMBER_LOGIN || 
                Protocol == PROTOCOL_NUMBER_HEARTBEAT ||
                Protocol == PROTOCOL_NUMBER_HEARTBEAT2)
                return getBasicAck();
            return null;
        }

        private byte[] getBasicAck()
        {
            // The reply mirrors the header: start bytes, protocol, length and serial number, 7
            // bytes in all.
            List<byte> ackData = new List<byte>();
            ackData.AddRange(StartBytes);
            ackData.Add(Protocol);

            // The length field counts only the serial-number bytes, so it is 2, written big-endian
            // as 00 02 on a little-endian host.
            byte[] length = BitConverter.GetBytes((ushort)InformationSerialNumberBytes.Length);
            Array.Reverse(length);
            
            ackData.AddRange(length);
            ackData.AddRange(InformationSerialNumberBytes);

            return ackData.ToArray();
        }

        public bool HasCompleteHeader
        {
            get
            {
                return _data != null && _data.Length >= HEADER_LENGTH;
            }
        }

        private void getHeaderInfo()
        {
            if (!HasCompleteHeader)
                return;

            StartBytes = new byte[2];
            System.Buffer.BlockCopy(_data, 0, StartBytes, 0, 2);

            Protocol = _data[2];
            
            PacketLengthBytes = new byte[2];
            System.Buffer.BlockCopy(_data, 3, PacketLengthBytes, 0, 2);

            InformationSerialNumberBytes = new byte[2];
            System.Buffer.BlockCopy(_data, 5, InformationSerialNumberBytes, 0, 2);
        }
    }
}
