/*
 * Splits a firmware file into ready-to-send packets when it is constructed. The first packet
 * carries the file name and size. Data packets of 128 or 1024 bytes follow, each framed with a
 * start byte, a sequence number, its complement and a CRC-16, and the list ends with a single EOT
 * byte. Callers take the packets by index, and the list is only built when a firmware file info is
 * found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Timers;
using NLog;

namespace QuariVan
{
    class TramigoFwFile : ITramigoFwFile
    {
        /// <summary>
        /// A SOH packet carries 128 payload bytes and an STX packet 1024; each packet size adds the
        /// 3-byte header and the 2-byte CRC.
        /// </summary>
        private const int SIZE_DATA_SOH = 128;
        private const int SIZE_DATA_STX = 1024;
        private const int SIZE_PKT_SOH = 133;
        private const int SIZE_PKT_STX = 1029;
        private const int SIZE_HEADER = 3;
        #region instance data
        private int _fileSize;
        /// <summary>
        /// Counts data packets only, whereas the explicit interface PacketSize counts the whole
        /// send list.
        /// </summary>
        private int _packetSize;
        private string _filePath;
        private FileInfo _fileInfo;
        private List<byte[]> _sendList;
        #endregion instance data

        #region properties
        public int PacketSize { get { return _packetSize; } }
        #endregion properties

        #region class constants
        const byte SOH = 0x01; // Start Of Header
        const byte EOT = 0x04; // End Of Transfer
        const byte STX = 0x02;

        /// <summary>
        /// This is the last entry sent: one EOT byte with no header or CRC.
        /// </summary>
        public readonly byte[] EOT_PACKET = new byte[] { EOT };
        #endregion  class constants
        public TramigoFwFile(string filePath)
        {
            _filePath = filePath;
            _fileInfo = FileHelper.GetFirstFileInfo(filePath, "*.fw");

            if (_fileInfo != null)
            {
                initPacketList();
            }
        }

        /// <summary>
        /// Index 0 is the file details packet, the next indexes are the data packets, and the last
        /// one is the EOT byte.
        /// </summary>
        public byte[] GetPacket(int index)
        {
            return _sendList[index];
        }

        public byte[] GetPacketAtIndex(int index)
        {
            return GetPacket(index);
        }

        /// <summary>
        /// Through the interface the size counts every packet to send: the file details packet,
        /// the data packets and the EOT packet.
        /// </summary>
        int ITramigoFwFile.PacketSize { get { return _sendList.Count; } }

        private void initPacketList()
        {
            _sendList = new List<byte[]>();

            byte[] fileBytes = File.ReadAllBytes(_fileInfo.FullName);
            int length = fileBytes.Length;
            int offset = 0;
            int sizeChunk = 0;
            int chunkSize = 0;
            byte packetCounter = 0;

            _fileSize = fileBytes.Length;
            _packetSize = 0;

            // When the file ends in a valid tail, its last 14 bytes are dropped before framing.
            // The size sent in the details packet then counts only the bytes that remain.
            if (PelvotraFWInfo.IsValidTail(PelvotraFWInfo.GetTailFromFile(_fileInfo.FullName)))
            {
                var newArray = new byte[fileBytes.Length -14];
                Array.Copy(fileBytes, newArray, newArray.Length);
                fileBytes = newArray;
                length = fileBytes.Length;
                _fileSize = fileBytes.Length;
            }

            byte[] payloadDetailes = createFileDetailsPayload(Path.GetFileName(_fileInfo.FullName), _fileSize);
            // The details packet always takes sequence 0, and the post-increment leaves the
            // counter at 1 for the first data packet.
            byte[] packetDetailes = createPacket(packetCounter++, payloadDetailes);
            _sendList.Add(packetDetailes);

            while (length > 0)
            {
                // A 1024-byte block is used while more than 128 bytes remain, and the last block
                // is zero-padded to its full size. Example: a 1100-byte file gives one 1024-byte
                // packet, then its last 76 bytes padded to 128.
                sizeChunk = (length > SIZE_DATA_SOH) ? SIZE_DATA_STX : SIZE_DATA_SOH;
                chunkSize = (length >= sizeChunk) ? sizeChunk : length;
                byte[] payload = new byte[sizeChunk];

                Buffer.BlockCopy(fileBytes, offset, payload, 0, chunkSize);

                _sendList.Add(createPacket(packetCounter, payload));
                _packetSize++;
                offset += chunkSize;
                length -= chunkSize;
                // After 255 the counter wraps to 0, so the 256th data packet carries sequence 0.
                packetCounter = (packetCounter < 0xFF) ? (byte)(packetCounter + 1) : (byte)0;
            }

            _sendList.Add(EOT_PACKET);
        }

        private static byte[] createPacket(byte sequenceNumber, byte[] payload)
        {
            byte[] packet = (payload.Length > SIZE_DATA_SOH) ? new byte[SIZE_PKT_STX] : new byte[SIZE_PKT_SOH];
            // The CRC covers the whole payload, padding included, and is stored high byte first in
            // the last two bytes.
            int crc = CRCHelper.GetCRC16(payload, 0, payload.Length);

            packet[0] = (payload.Length > SIZE_DATA_SOH) ? STX : SOH;
            packet[1] = sequenceNumber;
            // The complement lets the receiver check the sequence byte; for example, sequence 1 is
            // followed by 0xFE.
            packet[2] = (byte)~sequenceNumber;

            Buffer.BlockCopy(payload, 0, packet, SIZE_HEADER, payload.Length);

            packet[packet.Length - 2] = (byte)(crc >> 8);
            packet[packet.Length - 1] = (byte)(crc & 0xFF);

            return packet;
        }
        private static byte[] createFileDetailsPayload(String fileName, int fileSize)
        {
            byte[] fileNameBytes = System.Text.Encoding.ASCII.GetBytes(fileName);
            byte[] fileSizeBytes = System.Text.Encoding.ASCII.GetBytes(fileSize.ToString(CultureInfo.InvariantCulture));
            // The layout is the ASCII name, one zero byte, then the size in ASCII decimal digits,
            // with the rest left zero. Example: "app.fw" of 51200 bytes fills 12 of the 128 bytes.
            byte[] filledArray = new byte[((fileNameBytes.Length + fileSizeBytes.Length) > SIZE_DATA_SOH) ? SIZE_DATA_STX : SIZE_DATA_SOH];

            Buffer.BlockCopy(fileNameBytes, 0, filledArray, 0, fileNameBytes.Length);
            Buffer.BlockCopy(fileSizeBytes, 0, filledArray, fileNameBytes.Length + 1, fileSizeBytes.Length);

            return filledArray;
        }
    }
}
