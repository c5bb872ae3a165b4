/*
 * Reads a fixed 11-byte frame header from the received bytes, exposes the body and the trailing
 * footer byte, and checks a 4-bit checksum kept in the footer's low nibble. GetAck builds a reply
 * frame from three parts: a two-byte header, the payload, and a footer byte. The footer is
 * computed by the same static ComputeChecksum that validates incoming frames. Numeric fields are
 * read with BitConverter, so they follow the machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using NLog;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using RabbitMQ.Client;
using Newtonsoft.Json;
using System.Security.Cryptography;
namespace QuariVan
{
    public class FCTTMReceivedData : TMClientReceivedData
    {
        public FCTTMReceivedData(ITMClient client, byte[] data) : base(client, data)
        {

        }
        public FCTTMReceivedData(TMClientReceivedData tmClientReceivedData) : base(tmClientReceivedData)
        {

        }
        public byte[] Header { get { byte[] header = new byte[11]; System.Buffer.BlockCopy(_data, 0, header, 0, 11); return header; } }
        public byte Protocol { get { return Convert.ToByte(_data[0] >> 4); } }
        public UInt16 Length { get { byte[] val = new byte[2]; System.Buffer.BlockCopy(_data, 1, val, 0, 2); return BitConverter.ToUInt16(val); } }
        /// <summary>
        /// Sequence shares the 32-bit word in bytes 3 to 6 with SenderHigh. It takes the top 12
        /// bits of that word, so it is at most 4095.
        /// </summary>
        public UInt16 Sequence { get { byte[] val = new byte[4]; System.Buffer.BlockCopy(_data, 3, val, 0, 4); return Convert.ToUInt16(BitConverter.ToUInt32(val) >> 20); } }

        /// <summary>
        /// SenderHigh takes the low 20 bits of the same word that Sequence uses.
        /// </summary>
        public uint SenderHigh { get { byte[] val = new byte[4]; System.Buffer.BlockCopy(_data, 3, val, 0, 4); return BitConverter.ToUInt32(val) & 0x000fffff; } }
        public uint SenderLow { get { byte[] val = new byte[4]; System.Buffer.BlockCopy(_data, 7, val, 0, 4); return BitConverter.ToUInt32(val); } }

        public string SenderID
        {
            get
            {
                // The format pads to at least 6 and 9 digits. For example, high 12 and low 345
                // give "000012000000345".
                string high = SenderHigh.ToString("D6");
                string low = SenderLow.ToString("D9");

                return high + low;
            }
        }

        public byte[] GetAck()
        {
            List<byte> result = new List<byte>();

            byte ackType = 0x00;
            result.Add(ackType);

            // This shifts the sequence back into the top 12 bits of a 16-bit value. The largest
            // sequence, 4095, gives 65520, which still fits a ushort.
            byte[] toAck = BitConverter.GetBytes((ushort)(this.Sequence << 4));
            result.AddRange(toAck);

            return GetAck(result.ToArray());
        }

        public byte[] GetAck(byte[] payload)
        {
            List<byte> packet = new List<byte>();

            var serverHeader = GetServerHeader(this, payload);
            // The footer checksum covers the header and the payload, so the header must be built
            // first.
            var serverFooter = GetServerFooter(this, serverHeader.ToArray(), payload);

            packet.AddRange(serverHeader);
            packet.AddRange(payload);
            packet.AddRange(serverFooter);

            return packet.ToArray();
        }
        public byte Footer { get { return _data[_data.Length - 1]; } }
        public int BodyLength { get { int length = this.Length - 11 - 1; if (length <= 0) { return 0; } else { return length; } } }
        /// <summary>
        /// The length is also capped by the bytes actually received. This keeps BlockCopy from
        /// reading past the buffer when the length field overstates it.
        /// </summary>
        public byte[] Body { get { int bodyLength = Math.Min(this.BodyLength, Math.Max(0, _data.Length - 11 - 1)); byte[] body = new byte[bodyLength]; System.Buffer.BlockCopy(_data, 11, body, 0, bodyLength); return body; } }
        public byte Checksum { get { return (byte)(this.Footer & 0b1111); } }
        public bool SpansExactlyOnePacket { get { return _data != null && this.Length == _data.Length; } }
        /// <summary>
        /// Any frame whose length field differs from the buffer size fails before the checksum is
        /// compared.
        /// </summary>
        public bool IsChecksumValid() { return this.SpansExactlyOnePacket && this.Checksum == this.ComputeChecksum(); }

        public byte ComputeChecksum()
        {
            return ComputeChecksum(_data);
        }
        /// <summary>
        /// Each high nibble is doubled and the two hex digits of the result are added, and each low
        /// nibble is added as it is, all mod 16. The last byte's low nibble is skipped because it
        /// holds the checksum. For { 0x9A, 0x00 }: 9 doubled is 0x12, giving 3, plus 0xA gives 13,
        /// and 16 - 13 = 3.
        /// </summary>
        public static byte ComputeChecksum(byte[] data)
        {
            byte checksum = 0;

            int last = data.Length - 1;

            for (int i = 0; i < last; i++)
            {
                byte tmp = (byte)((data[i] >> 4) * 2);

                checksum += (byte)((tmp >> 4) + (tmp & 0b1111));
                checksum &= 0b1111;

                tmp = (byte)(data[i] & 0b1111);
                checksum += tmp;
                checksum &= 0b1111;
            }
            {
                byte tmp = (byte)((data[last] >> 4) * 2);

                checksum += (byte)((tmp >> 4) + (tmp & 0b1111));
                checksum &= 0b1111;
            }

            if (checksum != 0)
            {
                checksum = (byte)(0b10000 - checksum);
            }

            return checksum;
        }

        public static List<byte> GetServerHeader(FCTTMReceivedData receivedData, byte[] payload)
        {
            List<byte> serverHeader = new List<byte>()
                {
                    receivedData.Data[0]
                };

            // The length counts the two header bytes and the one footer byte, so a 3-byte payload
            // gives 6.
            byte serverMessageLength = (byte)(payload.Length + 3);
            serverHeader.Add(serverMessageLength);

            return serverHeader;
        }

        public static List<byte> GetServerFooter(FCTTMReceivedData receivedData, byte[] header, byte[] payload)
        {
            List<byte> serverFooter = new List<byte>(header);
            serverFooter.AddRange(payload);
            // The zero stands in the footer's place, so its low nibble is skipped as the checksum
            // slot. The footer returned is the checksum alone, with a zero high nibble.
            serverFooter.Add(0x00);

            byte checkSum = ComputeChecksum(serverFooter.ToArray());

            return new List<byte>(new byte[] { checkSum });
        }

    }
}
