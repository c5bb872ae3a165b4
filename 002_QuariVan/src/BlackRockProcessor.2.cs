/*
 * Decodes raw packets from the tracker into BlackRockProcessedData. Process reads the protocol
 * number and serial through TryGetProtocolHeader, then hands the bytes to the parser for that
 * protocol. Each parser fills what the packet length allows and returns early on short input
 * instead of throwing. A login packet also writes the decoded IMEI onto the connection's client,
 * and GetImei falls back to that stored value for later packets that carry no IMEI. The static
 * helpers BuildAck and GetMessageSequenceNumberBytes read or echo the serial that sits six bytes
 * before the end of a packet.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuariVan
{
    public class BlackRockProcessor : IProcessor<BlackRockProcessedData>
    {
        /// <summary>
        /// Receives the warnings raised when the timestamp bytes do not form a valid date.
        /// </summary>
        private NLog.ILogger _logger;

        public BlackRockProcessor(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.getLogger(this);
        }

        public BlackRockProcessedData Process(TMClientReceivedData data)
        {
            return Process(data.Data, data);
        }

        /// <summary>
        /// Decodes the IMEI only from a login packet of at least 12 bytes and stores it on the
        /// client. Any other packet returns whatever an earlier login stored there, or null when
        /// there is no client. The protocol byte is read at the fixed index 3, with no check for
        /// the extended header.
        /// </summary>
        public string GetImei(TMClientReceivedData data)
        {
            byte[] bytes = data.Data;
            if (bytes == null || bytes.Length < 5)
                return data.Client?.IMEI;

            byte protocolNumber = bytes[BlackRockConstants.OFFSET_PROTOCOL_NUMBER];
            if (protocolNumber != BlackRockConstants.PROTOCOL_LOGIN || bytes.Length < 12)
                return data.Client?.IMEI;

            string imei = decodeLoginImei(bytes);
            if (data.Client != null) data.Client.IMEI = imei;
            return imei;
        }

        /// <summary>
        /// Returns false only for null or fewer than 5 bytes. Otherwise it sets the protocol number
        /// and, for packets of 6 bytes or more, the serial.
        /// </summary>
        public static bool TryGetProtocolHeader(byte[] bytes, out byte protocolNumber, out ushort serialNumber)
        {
            protocolNumber = 0;
            serialNumber = 0;
            if (bytes == null || bytes.Length < 5)
                return false;

            // Check for extended header (0x79 0x79)
            int protocolOffset = (bytes[0] == BlackRockConstants.START_BIT_EXTENDED && bytes[1] == BlackRockConstants.START_BIT_EXTENDED)
                ? BlackRockConstants.OFFSET_PROTOCOL_NUMBER_EXTENDED
                : BlackRockConstants.OFFSET_PROTOCOL_NUMBER;

            if (bytes.Length <= protocolOffset)
                return false;

            protocolNumber = bytes[protocolOffset];
            if (bytes.Length >= 6)
            {
                // The tail is serial (2), CRC (2) and 0D 0A (2), so a packet ending 00 1A D9 DC 0D
                // 0A gives serial 0x001A = 26.
                serialNumber = (ushort)((bytes[bytes.Length - 6] << 8) | bytes[bytes.Length - 5]);
            }

            return true;
        }

        /// <summary>
        /// Prints the eight terminal-ID bytes as sixteen hex digits, which for BCD data are the
        /// decimal digits, then drops the first character unconditionally. For example, 01 23 45 67
        /// 89 01 23 45 becomes 0123456789012345 and then 123456789012345. The caller must ensure
        /// the packet has at least 12 bytes.
        /// </summary>
        private static string decodeLoginImei(byte[] bytes)
        {
            byte[] imeiBytes = new byte[8];
            Array.Copy(bytes, BlackRockConstants.OFFSET_LOGIN_TERMINAL_ID, imeiBytes, 0, BlackRockConstants.LOGIN_TERMINAL_ID_LENGTH);
            string imei = BitConverter.ToString(imeiBytes).Replace("-", "");
            return imei.Remove(0, 1); // Remove leading '0'
        }

        /// <summary>
        /// Returns null when the header can't be read. A protocol number without a case still
        /// returns an object holding only the protocol number and serial.
        /// </summary>
        public BlackRockProcessedData Process(byte[] bytes, TMClientReceivedData args)
        {
            if (!TryGetProtocolHeader(bytes, out byte protocolNumber, out ushort serialNumber))
                return null;

            BlackRockProcessedData processedData = new BlackRockProcessedData();
            processedData.ProtocolNumber = protocolNumber;
            processedData.SerialNumber = serialNumber;

            switch(protocolNumber)
            {
                case BlackRockConstants.PROTOCOL_LOGIN:
                    ProcessLoginPacket(bytes, processedData, args);
                    break;
                case BlackRockConstants.PROTOCOL_HEARTBEAT:
                    ProcessHeartbeatPacket(bytes, processedData);
                    break;
                case BlackRockConstants.PROTOCOL_GPS:
                    ProcessGpsPacket(bytes, processedData);
                    break;
                case BlackRockConstants.PROTOCOL_ALARM:
                    ProcessAlarmPacket(bytes, processedData);
                    break;
                case BlackRockConstants.PROTOCOL_ALARM_LBS:
                    ProcessAlarmLbsPacket(bytes, processedData);
                    break;
            }

            return processedData;
        }

        /// <summary>
        /// Packets under 12 bytes are ignored, leaving IMEI null. Otherwise the IMEI is written to
        /// the result and also to the client, where GetImei reads it for later packets.
        /// </summary>
        public void ProcessLoginPacket(byte[] bytes, BlackRockProcessedData result, TMClientReceivedData args)
        {
            if (bytes.Length < 12)
                return;

            string imei = decodeLoginImei(bytes);
            result.IMEI = imei;
            if (args.Client != null)
            {
                args.Client.IMEI = imei;
            }
        }

        /// <summary>
        /// Needs at least 10 bytes, and reads only the byte at index 6 into GpsStatus, the GSM byte
        /// at index 7 and the terminal-info byte at index 4.
        /// </summary>
        public void ProcessHeartbeatPacket(byte[] bytes, BlackRockProcessedData result)
        {
            if (bytes.Length < 10)
                return;

            // Offset 6: GPS status
            result.GpsStatus = bytes[6];

            // Offset 7: GSM signal strength (0-5)
            result.GsmSignal = bytes[BlackRockConstants.OFFSET_HEARTBEAT_GSM];

            // Offset 4: Terminal info content bitmask
            byte terminalInfo = bytes[BlackRockConstants.OFFSET_HEARTBEAT_TERMINAL_INFO_CONTENT];
            bool isPowerConnected = (terminalInfo & 0x04) > 0; // bit 2 = AC power connected
            result.IsPowerConnected = isPowerConnected;
            // Set for every heartbeat of 10 bytes or more; this parser sets no coordinates.
            result.IsOldPosition = true;
        }

        /// <summary>
        /// Reads a fixed layout from index 4: six time bytes, a status/satellite byte, latitude,
        /// longitude, speed, a course word, altitude, and the GSM, power and ignition bytes, then
        /// ACC at 30 and reporting mode at 31. Each later group is read only if the packet is long
        /// enough, so a short packet yields a partly filled result.
        /// </summary>
        public void ProcessGpsPacket(byte[] bytes, BlackRockProcessedData result)
        {
            if (bytes.Length < 12)
                return;

            int offset = BlackRockConstants.OFFSET_GPS_TIMESTAMP;

            // Offset 4-9: GPS time sync (UTC): YY, MM, DD, HH, MM, SS
            try
            {
                int year = bytes[offset];
                int month = bytes[offset + 1];
                int day = bytes[offset + 2];
                int hour = bytes[offset + 3];
                int minute = bytes[offset + 4];
                int second = bytes[offset + 5];
                // A month byte of 0 or 13, or any other out-of-range field, makes the DateTime
                // constructor throw. The catch logs it, leaves Timestamp null and lets parsing
                // continue with the position.
                result.Timestamp = new DateTime(2000 + year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to parse GPS timestamp: " + ex.Message);
            }

            // Check if we have GPS location data
            if (bytes.Length <= offset + 7)
                return;

            // Offset 10: Bit7=status (1 valid, 0 invalid)
            result.GpsStatus = (byte)((bytes[offset + 6] & 128) != 0 ? 1 : 0);
            // Offset 10: Satellite count (low 5 bits)
            result.SatelliteCount = (byte)(bytes[offset + 6] & 0x1F);
            
            // Offset 11-14: Latitude
            if (bytes.Length <= offset + 17)
                return;

            result.Latitude = ConvertCoordinate(bytes[offset + 7], bytes[offset + 8], bytes[offset + 9], bytes[offset + 10]);
            
            // Offset 15-18: Longitude
            result.Longitude = ConvertCoordinate(bytes[offset + 11], bytes[offset + 12], bytes[offset + 13], bytes[offset + 14]);
            
            // Offset 20-21: Course + status flags
            byte[] speedBytes = new byte[2];
            // The course word is big-endian, and reversing it before BitConverter.ToUInt16 reads
            // it correctly on little-endian hosts. For example, 14 5A gives 0x145A, with bits 12
            // and 10 set and bit 11 clear. Latitude and longitude then keep their signs,
            // HasGpsPosition is true, and the azimuth below is 0x5A = 90.
            Array.Copy(bytes, offset + 16, speedBytes, 0, 2);
            Array.Reverse(speedBytes);
            ushort speedRaw = BitConverter.ToUInt16(speedBytes, 0);
            bool isGpsFixed = (speedRaw & 0x0400) > 0; // Bit10
            bool isEastLongitude = (speedRaw & 0x0800) > 0; // Bit11
            bool isPositionValid = (speedRaw & 0x1000) != 0; // Bit12
            
            // Apply coordinate corrections based on flags
            if (!isGpsFixed)
                result.Latitude = result.Latitude * -1; // 0 = south
            if (isEastLongitude)
                result.Longitude = result.Longitude * -1; // 1 = west
            
            result.HasGpsPosition = isPositionValid;
            // Speed is the raw byte at index 19. The azimuth places the low two bits of index 20
            // above the eight bits of index 21.
            result.Speed = (byte)bytes[offset + 15];
            
            // Offset 20-21: Azimuth (lower 10 bits)
            result.Azimuth = (ushort)(((bytes[offset + 16] & 0x03) << 8) | bytes[offset + 17]);

            // Offset 22-23: Altitude (if available)
            if (bytes.Length > offset + 19)
            {
                // Altitude needs 24 bytes; swapping the bytes into a new array reads index 22 as
                // the high byte on little-endian hosts.
                result.Altitude = BitConverter.ToUInt16(new byte[] { bytes[offset + 19], bytes[offset + 18] }, 0);
            }

            if (bytes.Length > offset + 22)
            {
                // Only packets of 27 bytes or more carry the GSM, power and ignition bytes at
                // indices 24 to 26.
                result.GsmSignal = bytes[offset + 20];
                result.PowerLevel = bytes[offset + 21];
                result.Ignition = bytes[offset + 22];
            }
            // Ignition status: 0=OFF, otherwise ON (ACC value)
            if (bytes.Length <= BlackRockConstants.OFFSET_GPS_ACC)
                return;
            // Any nonzero ACC byte counts as on.
            bool isIgnitionOn = bytes[BlackRockConstants.OFFSET_GPS_ACC] > 0;
            result.IsIgnitionOn = isIgnitionOn;
            
            if (bytes.Length > BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE)
                result.DataReportingMode = bytes[BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE];
        }

        /// <summary>
        /// Parses indices 4 to 31 exactly as ProcessGpsPacket does. It then takes power from bit 2
        /// of the reporting-mode byte and one alarm flag from the type byte at index 34.
        /// </summary>
        public void ProcessAlarmPacket(byte[] bytes, BlackRockProcessedData result)
        {
            if (bytes.Length < 12)
                return;

            // Alarm packet has same structure as GPS packet for most fields
            int offset = BlackRockConstants.OFFSET_GPS_TIMESTAMP; // 0x04

            // Offset 4-9: GPS time sync (UTC): YY, MM, DD, HH, MM, SS
            try
            {
                int year = bytes[offset];
                int month = bytes[offset + 1];
                int day = bytes[offset + 2];
                int hour = bytes[offset + 3];
                int minute = bytes[offset + 4];
                int second = bytes[offset + 5];
                result.Timestamp = new DateTime(2000 + year, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to parse GPS timestamp: " + ex.Message);
            }

            // Check if we have GPS location data (required for position fields)
            if (bytes.Length <= offset + 7)
                return;

            // Offset 10: GPS status + satellite count
            result.GpsStatus = (byte)((bytes[offset + 6] & 128) != 0 ? 1 : 0);
            result.SatelliteCount = (byte)(bytes[offset + 6] & 0x1F);
            
            // Offset 11-14: Latitude (4 bytes)
            if (bytes.Length <= offset + 17)
                return;

            result.Latitude = ConvertCoordinate(bytes[offset + 7], bytes[offset + 8], bytes[offset + 9], bytes[offset + 10]);
            
            // Offset 15-18: Longitude (4 bytes)
            result.Longitude = ConvertCoordinate(bytes[offset + 11], bytes[offset + 12], bytes[offset + 13], bytes[offset + 14]);
            
            // Offset 20-21: Course + status flags
            byte[] speedBytes = new byte[2];
            Array.Copy(bytes, offset + 16, speedBytes, 0, 2);
            Array.Reverse(speedBytes);
            ushort speedRaw = BitConverter.ToUInt16(speedBytes, 0);
            
            bool isGpsFixed = (speedRaw & 0x0400) > 0; // Bit10
            bool isEastLongitude = (speedRaw & 0x0800) > 0; // Bit11
            bool isPositionValid = (speedRaw & 0x1000) != 0; // Bit12
            
            // Apply coordinate corrections based on flags
            if (!isGpsFixed)
                result.Latitude = result.Latitude * -1;
            if (isEastLongitude)
                result.Longitude = result.Longitude * -1;
            
            result.HasGpsPosition = isPositionValid;
            result.Speed = bytes[offset + 15];
            result.Azimuth = (ushort)(((bytes[offset + 16] & 0x03) << 8) | bytes[offset + 17]);

            // Offset 22-23: Altitude (if available)
            if (bytes.Length > offset + 19)
            {
                result.Altitude = BitConverter.ToUInt16(new byte[] { bytes[offset + 19], bytes[offset + 18] }, 0);
            }

            if (bytes.Length > offset + 22)
            {
                result.GsmSignal = bytes[offset + 20];
                result.PowerLevel = bytes[offset + 21];
                result.Ignition = bytes[offset + 22];
            }
            
            // Ignition status based on ACC value
            if (bytes.Length <= BlackRockConstants.OFFSET_GPS_ACC)
                return;
            bool isIgnitionOn = bytes[BlackRockConstants.OFFSET_GPS_ACC] > 0;
            result.IsIgnitionOn = isIgnitionOn;
            if (bytes.Length <= BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE)
                return;
            result.DataReportingMode = bytes[BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE];

            // Check data reporting mode for power status
            byte dataReportMode = bytes[BlackRockConstants.OFFSET_GPS_DATA_REPORTING_MODE];
            // The same byte just stored as DataReportingMode supplies the power flag, so a
            // reporting mode of 0x04 or 0x07 reads as connected.
            bool isPowerConnected = (dataReportMode & 0x04) > 0; // Bit 2: Main power connected
            result.IsPowerConnected = isPowerConnected;

            // Alarm-specific fields (beyond GPS data)
            // Offset 34: Alarm type (specific alarms like harsh braking, cornering)
            if (bytes.Length <= 34)
                return;
            // The checks end at the first match, so one packet sets at most one flag. A type such
            // as 0x2B sets IsHarshCornering, and unlisted types leave every alarm flag null.
            byte alarmType = bytes[34];
            
            if(alarmType == 0x29) // harsh acceleration
            {
                result.IsHarshAcc = true;
                return;
            }
            if(alarmType == 0x30) // harsh braking
            {
                result.IsHarshDec = true;
                return;
            }
            if(alarmType == 0x2A || alarmType == 0x2B) // harsh cornering
            {
                result.IsHarshCornering = true;
                return;
            }
            if(alarmType == 0x06) // speeding
            {
                result.IsOverspeed = true;
                return;
            }
            if(alarmType == 0x02) // power cut
            {
                result.IsPowerCut = true;
                return;
            }
            if(alarmType == 0x03) // vibration alarm
            {
                result.IsVibrationAlarm = true;
                return;
            }
        }

        /// <summary>
        /// The alarm byte's position depends on bit 7 of index 6: set gives a two-byte length and
        /// offset 8, clear gives offset 7. The alarm type is then read at offset + 8, which is
        /// index 16 or 15; for example, bytes[6] = 0x85 puts it at index 16. Only the three
        /// harsh-driving types set a flag here.
        /// </summary>
        private void ProcessAlarmLbsPacket(byte[] bytes, BlackRockProcessedData result)
        {
            // LBS-based alarm (location via cell tower, no GPS)
            
            // Check MCC length indicator (bit 7 at offset 6)
            // Region codes are offset by 1 byte based on length indicator
            byte offset = 0;
            if (bytes.Length <= 6)
                return;
            _ = bytes[2]; // Mobile Country Code (MCC) - not extracted at this time
            _ = bytes[4]; // Network Code (MNC) - not extracted at this time
            byte mccLength = (byte)((bytes[6] & 0x80) > 0 ? 2 : 1); // 2 bytes if bit 7 set, 1 byte otherwise
            offset = (byte)(6 + mccLength); // Land code offset based on length indicator
            
            // Alarm type is offset by 8 bytes from lock code
            if (bytes.Length <= offset + 0x08)
                return;
            byte alarmType = bytes[offset + 0x08];
            
            if(alarmType == 0x29) // harsh acceleration
            {
                result.IsHarshAcc = true;
                return;
            }
            if(alarmType == 0x30) // harsh braking
            {
                result.IsHarshDec = true;
                return;
            }
            if(alarmType == 0x2A || alarmType == 0x2B) // harsh cornering
            {
                result.IsHarshCornering = true;
                return;
            }
        }

        /// <summary>
        /// Combines the two nibbles as decimal digits, so 0x25 gives 25. Nibbles above 9 are not
        /// rejected, so 0x3A gives 40.
        /// </summary>
        private int BcdToInt(byte b)
        {
            return ((b >> 4) & 0x0F) * 10 + (b & 0x0F);
        }

        /// <summary>
        /// Writes each nibble as its decimal value and drops a leading '0' only when one is
        /// present, unlike decodeLoginImei. A nibble above 9 prints as two characters, such as 12
        /// for 0xC.
        /// </summary>
        private string DecodeImei(byte[] bytes, int offset, int length)
        {
            StringBuilder imei = new StringBuilder();
            for (int i = offset; i < offset + length; i++)
            {
                byte b = bytes[i];
                imei.Append((b >> 4).ToString());
                imei.Append((b & 0x0F).ToString());
            }
            // Remove leading '0' if present
            if (imei.Length > 1 && imei[0] == '0')
                return imei.ToString(1, imei.Length - 1);
            return imei.ToString();
        }

        /// <summary>
        /// Uses the same nibble-to-digit expansion with no trimming, so 12 34 56 becomes 123456.
        /// </summary>
        private string DecodeBcdTime(byte[] bytes, int offset, int length)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + length; i++)
            {
                sb.Append((bytes[i] >> 4).ToString());
                sb.Append((bytes[i] & 0x0F).ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// The bytes form a big-endian signed 32-bit value: 02 69 FB 20 is 40,500,000, which gives
        /// 22.5 degrees. A first byte of 0x80 or above yields a negative result before any flag
        /// correction.
        /// </summary>
        private double ConvertCoordinate(byte b1, byte b2, byte b3, byte b4)
        {
            // Convert 4-byte integer coordinate to decimal degrees
            // Divide by 1,800,000 (1800000 = 60*60*500)
            return ((b1 << 24) | (b2 << 16) | (b3 << 8) | b4) / 1800000.0;
        }

        // static helper to build ack message for the device
        public static byte[] BuildAck(byte protocol, ushort serial)
        {
            // Produces ten bytes: 78 78 05, the protocol byte, the serial high byte first, a CRC
            // over the four bytes from the length byte to the serial, and 0D 0A. Shifts set the
            // byte order here, so the result does not depend on the host.
            byte[] ackLength = new byte[] { 0x78, 0x78 };
            var outBuff = new List<byte>(10);
            outBuff.AddRange(ackLength);
            outBuff.Add(5); // length of content
            outBuff.Add(protocol);
            outBuff.Add((byte)(serial >> 8));
            outBuff.Add((byte)(serial & 0xFF));
            ushort crc = TMShared.CRCHelper.C32GetCRC16(outBuff.ToArray(), 2, outBuff.Count - 2);
            outBuff.Add((byte)(crc >> 8));
            outBuff.Add((byte)(crc & 0xFF));
            outBuff.Add(0x0D); // end char
            outBuff.Add(0x0A); // end char
            return outBuff.ToArray();
        }

        public static byte[] GetMessageSequenceNumberBytes(byte[] bytes)
        {
            byte[] bytesMessageSequence = new byte[2];
            // Copies the serial pair from six bytes before the end; an array shorter than six
            // makes Array.Copy throw.
            Array.Copy(bytes, bytes.Length - 6, bytesMessageSequence, 0, 2);
            return bytesMessageSequence;
        }
    }
}
