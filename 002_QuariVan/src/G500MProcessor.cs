/*
 * Turns one received G500M packet into a G500MProcessedData whose ContentObject is a dynamic
 * object of parsed fields. Process wraps the raw data in G500MReceivedData, which splits off the
 * 7-byte header, then picks a parser by the protocol byte: 1 for login, 2 for GPS, 3 or 7 for
 * heartbeat. Each parser reads the body at fixed offsets, reversing multi-byte fields from
 * big-endian before BitConverter reads them. A too-short login or GPS body, or any other protocol
 * number, leaves ContentObject unset, and that empty result is still returned.
 */
using System;
using System.Dynamic;
using System.Linq;
using NLog;

namespace QuariVan
{
    public class G500MProcessor : TMProcessor
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Login body needs 8 terminal-id bytes plus 1 language byte.
        /// </summary>
        private const int MIN_LOGIN_BODY_LENGTH = 8 + 1;
        /// <summary>
        /// Sum of the GPS fields (epoch, latitude, longitude, speed, course, 9 LBS bytes, status)
        /// is 25 bytes, the last one at offset 24.
        /// </summary>
        private const int MIN_GPS_BODY_LENGTH   = 4 + 4 + 4 + 1 + 2 + 9 + 1;

        public override ProcessedData Process(TMClientReceivedData data)
        {
            var destination = new G500MProcessedData();

            var receivedData = new G500MReceivedData(data);

            if      (receivedData.Protocol == 1)                               { processLogin(receivedData, destination); }
            else if (receivedData.Protocol == 2)                               { processGps(receivedData, destination); }
            else if (receivedData.Protocol == 3 || receivedData.Protocol == 7) { processHeartbeat(receivedData, destination); }

            return destination;
        }

        private void processLogin(G500MReceivedData data, G500MProcessedData destination)
        {
            var bytes = data.Body;

            if (bytes.Length < MIN_LOGIN_BODY_LENGTH)
            {
                _logger.Warn($"G500M login packet too short: body {bytes.Length} bytes, need {MIN_LOGIN_BODY_LENGTH}");
                return;
            }

            dynamic content = new ExpandoObject();

            var terminalIdBytes = new byte[8];
            System.Buffer.BlockCopy(bytes, 0, terminalIdBytes, 0, 8);
            // The hex text of the 8 bytes is parsed as a decimal integer and written with at least
            // 15 digits, left-padded with zeros.
            content.TerminalId = System.Numerics.BigInteger.Parse(Helper.BytesToHex(terminalIdBytes)).ToString("D15");

            content.TerminalLanguage = bytes[8];

            destination.ContentObject = content;
        }
        private void processGps(G500MReceivedData data, G500MProcessedData destination)
        {
            var bytes = data.Body;

            if (bytes.Length < MIN_GPS_BODY_LENGTH)
            {
                _logger.Warn($"G500M GPS packet too short: body {bytes.Length} bytes, need {MIN_GPS_BODY_LENGTH} - not parsed");
                return;
            }

            dynamic content = new ExpandoObject();

            var epochBytes = new byte[4];
            System.Buffer.BlockCopy(bytes, 0, epochBytes, 0, 4);
            // The wire order is big-endian, and reversing gives the order BitConverter reads on a
            // little-endian host.
            Array.Reverse(epochBytes);
            uint epochUInt = BitConverter.ToUInt32(epochBytes);
            content.Epoch = epochUInt;

            var latBytes = new byte[4];
            System.Buffer.BlockCopy(bytes, 4, latBytes, 0, 4);
            Array.Reverse(latBytes);
            // The raw value counts 1/30000 of a minute: 1800000 / 30000 = 60 minutes, and / 60 =
            // 1.0 degree. The result keeps 9 decimal places and may be negative.
            decimal lat = Math.Round((decimal)BitConverter.ToInt32(latBytes) / 30000 / 60, 9);
            content.Latitude = lat;

            var lonBytes = new byte[4];
            System.Buffer.BlockCopy(bytes, 8, lonBytes, 0, 4);
            Array.Reverse(lonBytes);
            decimal lon = Math.Round((decimal)BitConverter.ToInt32(lonBytes) / 30000 / 60, 9);
            content.Longitude = lon;

            content.Speed = bytes[12];

            var courseBytes = new byte[2];
            System.Buffer.BlockCopy(bytes, 13, courseBytes, 0, 2);
            Array.Reverse(courseBytes);
            short course = BitConverter.ToInt16(courseBytes);
            content.Course = course;

            var lbsBytes = new byte[9];
            System.Buffer.BlockCopy(bytes, 15, lbsBytes, 0, 9);
            content.LbsStr = Helper.BytesToHex(lbsBytes);

            // Bit 0 of the status byte gives the GPS flag and bit 1 the ACC flag, and the raw byte
            // is kept as well.
            var statusByte = bytes[24];
            content.LocationStatusData = statusByte;
            content.LocationStatusHasGps = ((statusByte & 0x01) > 0);
            content.LocationStatusIsAcc = ((statusByte & 0x02) > 0);

            destination.ContentObject = content;
        }
        private void processHeartbeat(G500MReceivedData data, G500MProcessedData destination)
        {
            dynamic content = new ExpandoObject();

            var bytes = data.Body;

            // Heartbeat bodies are not length-checked, so the whole body, whatever its size, is
            // stored as hex.
            content.Status = Helper.BytesToHex(bytes);

            destination.ContentObject = content;
        }


    }
}
