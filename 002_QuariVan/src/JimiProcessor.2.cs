/*
 * Decodes the body of Jimi tracker packets into a dynamic object of named fields. Process wraps
 * the raw client data in a JimiReceivedData, gives a fresh JimiProcessedData an empty
 * ExpandoObject, and picks a decoder by protocol number: login, heartbeat, or one of three GPS
 * location numbers, while any other number yields the empty object. Each decoder first checks a
 * minimum body length and returns with nothing set when the body is too short, then reads fields
 * at fixed byte offsets. Multi-byte numbers are read big-endian, either by reversing a copied
 * array before BitConverter or by shifting bytes together.
 */
using NLog;

using System;
using System.Dynamic;
using System.Text;


namespace QuariVan {
    public class JimiProcessor : TMProcessor {
        private ILogger _logger;

        public JimiProcessor(ILoggerFactory loggerFactory) {
            _logger = loggerFactory.getLogger(this);
        }

        /// <summary>
        /// Always returns a JimiProcessedData, even for unknown protocol numbers, in which case
        /// ContentObject stays an empty ExpandoObject.
        /// </summary>
        public override ProcessedData.ProcessedData Process(TMReceivedData.TMClientReceivedData data) {
            JimiReceivedData receivedData = new JimiReceivedData(data);
            JimiProcessedData processedData = new JimiProcessedData();
            processedData.ContentObject = new ExpandoObject();

            // The three GPS protocol numbers share one decoder, so they are all read with the same
            // byte layout.
            switch (receivedData.ProtocolNumber) {
                case 0x01:
                    processLoginPacket(receivedData, processedData);
                    break;
                case 0x13:
                    processHeartbeatPacket(receivedData, processedData);
                    break;
                case 0x12:
                case 0x22:
                case 0xA0:
                    processGpsLocationPacket(receivedData, processedData);
                    break;
                default:
                    break;
            }

            return processedData;
        }

        private void processLoginPacket(JimiReceivedData receivedData, JimiProcessedData processedData) {
            var body = receivedData.Body;
            // Needs at least 12 bytes because the last fields read are bytes 10 and 11; a shorter
            // body leaves the content object empty.
            if (body == null || body.Length < 12) {
                return;
            }
            var hexBody = Helper.BytesToHex(body);
            // Assignments through the dynamic reference add named properties to the ExpandoObject
            // one by one.
            dynamic o = processedData.ContentObject;
            o.Body = hexBody;
            // Takes 15 hex characters starting at index 1, so the first character of the hex text
            // is skipped.
            var terminalId = hexBody.Substring(1, 15);
            o.TerminalId = terminalId;

            var bTypeIdentityCode = new byte[2];
            Console.WriteLine("BODY LENGTH: " + body.Length.ToString());
            // Bytes 8 and 9 are copied and reversed so that BitConverter, which reads in host
            // order, yields the big-endian value on a little-endian host; for example 0x12 0x34
            // gives 0x1234, which is 4660.
            Buffer.BlockCopy(body, 8, bTypeIdentityCode, 0, 2);
            Array.Reverse(bTypeIdentityCode);
            uint typeIdentityCode = BitConverter.ToUInt16(bTypeIdentityCode);
            o.TypeIdentityCode = typeIdentityCode;

            var bhexTimeZoneLanguage = new byte[2];
            Buffer.BlockCopy(body, 10, bhexTimeZoneLanguage, 0, 2);
            // The hex text is taken before the reverse below, so it keeps the bytes in wire order.
            var hexTimeZoneLanguage = Helper.BytesToHex(bhexTimeZoneLanguage);
            o.HexTimeZoneLanguage = hexTimeZoneLanguage;

            Array.Reverse(bhexTimeZoneLanguage);
            ushort writtenTimeZoneLanguage = BitConverter.ToUInt16(bhexTimeZoneLanguage);

            // The top 12 bits hold the zone. With bytes 0x32 0x08 the value is 0x3208, the shift
            // gives 0x320, which is 800, and bit 3 is set, so TimeZone becomes -800. The unsigned
            // copy keeps 800 for the text, whose sign is written separately.
            uint timeZoneUint = (uint)(writtenTimeZoneLanguage >> 4);
            int timeZone = writtenTimeZoneLanguage >> 4;
            // The sign flag is bit 3 (mask 8), and a set flag makes the zone negative.
            byte bTimeZone = (byte)(writtenTimeZoneLanguage & 8);

            if (bTimeZone > 0) {
                timeZone *= -1;
            }

            o.TimeZone = timeZone;

            StringBuilder sb = new StringBuilder(15);

            sb.Append("GMT ");
            sb.Append(bTimeZone > 0 ? "-" : "+");
            // Hundreds are printed as hours and the remainder as minutes, so 800 with the flag set
            // becomes GMT -08:00.
            sb.Append((timeZoneUint / 100).ToString("D2"));
            sb.Append(":");
            sb.Append((timeZoneUint % 100).ToString("D2"));

            o.TimeZoneStr = sb.ToString();
        }

        private void processHeartbeatPacket(JimiReceivedData receivedData, JimiProcessedData processedData) {
            byte[] body = receivedData.Body;
            // Five bytes are needed since the last field read is body[4].
            if (body == null || body.Length < 5) {
                return;
            }
            dynamic o = processedData.ContentObject;

            // Terminal information content bits
            byte bits = body[0];
            o.TerminalInformationContent = bits;

            // Bit Value: 0x80
            o.CutOffPower = (bits & 0x80) > 0;

            // Bit Value: 0x40
            o.PositionFixed = (bits & 0x40) > 0;

            // Bit Value: 0x02
            o.AccOn = (bits & 0x02) > 0;


            // Voltage level (1byte)
            byte voltageLevel = body[1];
            o.VoltageLevel = voltageLevel;

            // GSM signal strength (1byte)
            byte gsmSignalStrength = body[2];
            o.GsmSignalStrength = gsmSignalStrength;

            // Language / extended port status
            ushort langEstatus = (ushort)((body[3] << 8) | body[4]);
            // The two bytes are combined by shifting, high byte first, which does not depend on
            // host byte order; 0x00 0x02 gives 2.
            o.LanguageExtendedPortStatus = langEstatus;
        }

        private void processGpsLocationPacket(JimiReceivedData receivedData, JimiProcessedData processedData) {
            var body = receivedData.Body;
            // Fields run up to index 26, hence the 27-byte minimum.
            if (body == null || body.Length < 27) {
                return;
            }
            dynamic o = processedData.ContentObject;

            // Process DATETIME Header
            var bDateTime = new byte[6];
            Buffer.BlockCopy(body, 0, bDateTime, 0, 6);

            o.HexDateTime = Helper.BytesToHex(bDateTime);

            var year = bDateTime[0];
            var month = bDateTime[1];
            var day = bDateTime[2];
            var hours = bDateTime[3];
            var minutes = bDateTime[4];
            var seconds = bDateTime[5];

            // Every part is checked before constructing the DateTime, which would throw on an
            // out-of-range value. The month test comes first so DaysInMonth, which also throws on
            // a bad month, is reached only with 1 to 12. A rejected date returns with only
            // HexDateTime set. The year byte is added to 2000.
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(2000 + year, month)
                || hours > 23 || minutes > 59 || seconds > 59) {
                return;
            }

            DateTime localDateTime = new DateTime(2000 + year, month, day, hours, minutes, seconds);

            o.LocalDateTime = localDateTime;

            // GPS number of satellites
            byte numberOfSatellites = body[6];
            o.NumberOfSatellites = numberOfSatellites;

            // Process body like Latitude (4byte)
            var bLatitude = new byte[4];
            Buffer.BlockCopy(body, 7, bLatitude, 0, 4);
            Array.Reverse(bLatitude);

            // The reversed bytes are read as a signed big-endian integer, divided and rounded to
            // six decimals; a raw value of 45000000 gives 25.0. The sign may be flipped later from
            // the status flags.
            double latitude = Math.Round(BitConverter.ToInt32(bLatitude) / 1800000.0, 6); // 30000 * 60

            o.Latitude = latitude;

            // Process body like Longitude (4byte)
            var bLongitude = new byte[4];
            Buffer.BlockCopy(body, 11, bLongitude, 0, 4);
            Array.Reverse(bLongitude);

            double longitude = Math.Round(BitConverter.ToInt32(bLongitude) / 1800000.0, 6); // 30000 * 60

            o.Longitude = longitude;

            // Speed (1byte)
            byte speed = body[15];
            o.Speed = speed;

            // Process body like Course and Status (2byte)
            byte[] bCourseAndStatus = new byte[2];
            Buffer.BlockCopy(body, 16, bCourseAndStatus, 0, 2);
            // The hex text is taken before the course bits are masked below, so it keeps the flag
            // bits.
            o.HexCourseAndStatus = Helper.BytesToHex(bCourseAndStatus);

            // Real-time GPS
            bool realTimeGps = (bCourseAndStatus[0] & 0x20) > 0;
            o.RealTimeGps = realTimeGps;

            // GPS has positioned
            bool gpsHasPositioned = (bCourseAndStatus[0] & 0x10) > 0;
            o.GpsHasPositioned = gpsHasPositioned;

            // EAST_LONGITUDE
            bool eastLongitude = (bCourseAndStatus[0] & 0x08) > 0;
            o.EastLongitude = eastLongitude;

            // NORTH_LATITUDE
            bool northLatitude = (bCourseAndStatus[0] & 0x04) > 0;
            o.NorthLatitude = northLatitude;

            // The stored values are negated in place: a set 0x08 bit flips the longitude and a
            // clear 0x04 bit flips the latitude.
            if (eastLongitude) {
                o.Longitude = o.Longitude * -1;
            }

            if (!northLatitude) {
                o.Latitude = o.Latitude * -1;
            }

            // Course from the lower 10 bits
            bCourseAndStatus[0] &= 0x03;
            // Masking the first byte to its low two bits must follow the flag reads above, since
            // it erases them. With bytes 0x15 0x4C the flags give positioned and north, the mask
            // leaves 0x01 0x4C, and the reversal yields 0x014C, a course of 332, always within 0
            // to 1023.
            Array.Reverse(bCourseAndStatus);

            int course = BitConverter.ToInt16(bCourseAndStatus);
            o.Course = course;

            // Extract bytes of McC from body
            byte[] bMcc = new byte[2];
            // Cell-tower fields follow at fixed offsets: two MCC bytes, one MNC byte, two LAC
            // bytes and three cell id bytes, all kept as hex except MNC.
            Buffer.BlockCopy(body, 18, bMcc, 0, 2);
            o.HexMcc = Helper.BytesToHex(bMcc);

            // Extract Mnc from body
            var mnc = body[20];
            o.Mnc = mnc;

            // Extract bytes of Lac from body
            byte[] bLac = new byte[2];
            Buffer.BlockCopy(body, 21, bLac, 0, 2);
            o.HexLac = Helper.BytesToHex(bLac);

            // Extract Cellular id from body
            var bCellId = new byte[3];
            Buffer.BlockCopy(body, 23, bCellId, 0, 3);
            o.HexCellIdBytes = Helper.BytesToHex(bCellId);

            // Extract AccOn from body
            var accOn = body[26];
            // Any nonzero byte counts as ACC on.
            o.AccOn = accOn > 0;
        }
    }
}
