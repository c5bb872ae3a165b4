/*
 * Turns one received device message into a processed result whose content is a dynamic property
 * bag. Process wraps the raw data, picks a handler from the protocol number, and that handler
 * writes named fields onto the shared ExpandoObject. The location and alarm handlers first call
 * the shared GPS parser on the same body and content, then add their own trailing fields. Each
 * handler checks the body length first; a body that is null or too short leaves the content empty
 * or only partly filled.
 */
using NLog;
using System;
using System.Dynamic;

namespace QuariVan
{
    /// <summary>
    /// Data processor for the JIMI GT06 communication protocol.
    /// Translates raw data sent by the device to a generic and usable API.
    /// </summary>
    public class JimiProcessor : TMProcessor
    {
        /// <summary>
        /// Logger taken from the injected factory for this instance.
        /// </summary>
        private ILogger _logger;

        public JimiProcessor(ILoggerFactory loggerFactory) : base()
        {
            this._logger = loggerFactory.getLogger(this);
        }

        /// <summary>
        /// A protocol number that matches no branch still returns a result, but its ContentObject
        /// is an empty ExpandoObject.
        /// </summary>
        public override ProcessedData Process(TMClientReceivedData data)
        {
            JimiReceivedData receivedData = new(data);
            JimiProcessedData processedData = new();
            // The content must be created before dispatch, because every handler assigns fields
            // onto this same dynamic object.
            processedData.ContentObject = new ExpandoObject();

            if(receivedData.ProtocolNumber == 0x01){
                processLoginPacket(receivedData, processedData);
            }else if(receivedData.ProtocolNumber == 0x13){
                processHeartbeatPacket(receivedData, processedData);
            }else if(receivedData.ProtocolNumber == 0x12 || receivedData.ProtocolNumber == 0x22 || receivedData.ProtocolNumber == 0xA0){
                processGpsLocationPacket(receivedData, processedData);
            }else if(receivedData.ProtocolNumber == 0x26 || receivedData.ProtocolNumber == 0xA4){
                processAlarmPacket(receivedData, processedData);
            }

            return processedData;
        }

        /// <summary>
        /// Processor function for login packets
        /// </summary>
        private void processLoginPacket(JimiReceivedData receivedData, JimiProcessedData processedData)
        {
            byte[] body = receivedData.Body;
            // Needs at least 12 bytes: the first 8 hold the terminal ID, bytes 8 and 9 the type
            // code, and bytes 10 and 11 the time zone and language.
            if (body == null || body.Length < 12)
            {
                return;
            }
            string hexTerminalId = Helper.BytesToHex(body);
            dynamic content = processedData.ContentObject;

            // Extract terminal ID
            content.Body = hexTerminalId;
            // Drops the first character of the hex string and keeps the next 15 as the terminal
            // ID.
            string terminalId = hexTerminalId.Substring(1, 15);
            content.TerminalId = terminalId;
            
            // Extract type identity code
            byte[] bt_TypeIdenityCode = new byte[2];
            Console.WriteLine("BODY LENGTH: "+body.Length);
            Buffer.BlockCopy(body, 8, bt_TypeIdenityCode, 0, 2);
            // BitConverter reads in host byte order, so reversing the two bytes makes a
            // little-endian host read them as big-endian; for example, 0x36 0x08 gives 0x3608,
            // which is 13832.
            Array.Reverse(bt_TypeIdenityCode);
            uint typeIdCode = BitConverter.ToUInt16(bt_TypeIdenityCode);
            content.TypeIdentityCode = typeIdCode;

            byte[] bt_HexDateTimeZoneLanguage = new byte[2];
            Buffer.BlockCopy(body, 10, bt_HexDateTimeZoneLanguage, 0, 2);
            string hexDateTimeZoneLanguage = Helper.BytesToHex(bt_HexDateTimeZoneLanguage);
            content.HexTimeZoneLanguage = hexDateTimeZoneLanguage;

            Array.Reverse(bt_HexDateTimeZoneLanguage);
            ushort shortZoneLanguage = BitConverter.ToUInt16(bt_HexDateTimeZoneLanguage);

            // The upper 12 bits carry the zone as decimal hours and minutes. For bytes 0x32 0x00
            // the value is 0x3200, and shifting right by 4 gives 0x320, which is 800 (8 hours, 00
            // minutes).
            uint codeTimeZone        = (uint)(shortZoneLanguage >> 4);
            int timeZone = (shortZoneLanguage >> 4);
            // Mask 8 tests bit 3, which is the sign flag: when it is set, both the numeric zone
            // and the text get a minus sign.
            byte SoE               = (byte)(shortZoneLanguage & 8);

            if (SoE > 0) { timeZone *= -1; }

            content.TimeZone = timeZone;

            System.Text.StringBuilder sbtimeZone = new System.Text.StringBuilder(15);

            sbtimeZone.Append("GMT ");

            if (SoE > 0) sbtimeZone.Append("-"); else sbtimeZone.Append("+");

            // Continuing the example, 800 / 100 gives "08" and 800 % 100 gives "00", producing
            // "GMT +08:00".
            sbtimeZone.Append((codeTimeZone / 100).ToString("D2")); // Hours
            sbtimeZone.Append(":");
            sbtimeZone.Append((codeTimeZone % 100).ToString("D2")); // Minutes

            content.TimeZoneStr = sbtimeZone.ToString();
        }
        
        /// <summary>
        /// Processor function for heartbeat packets
        /// </summary>
        private void processHeartbeatPacket(JimiReceivedData receivedData, JimiProcessedData processedData)
        {
            byte[] body = receivedData.Body;
            dynamic content = processedData.ContentObject;

            // Needs 5 bytes: the info flags, voltage level, GSM strength and two bytes of language
            // or port status.
            if (body == null || body.Length < 5)
            {
                return;
            }

            // Terminal Information Content
            byte terminalInformationContent = body[0];
            content.TerminalInformationContent = terminalInformationContent;
            content.CutOffPower = (terminalInformationContent & 0x80) > 0; // if this bit is set, terminal is being powered off
            content.PositionFixed = (terminalInformationContent & 0x40) > 0; // is bit is set, terminal position is fixed
            content.AccOn = (terminalInformationContent & 0x02) > 0; // if this bit is set, ACC is ON, otherwise is OFF

            // Voltage level
            byte voltageLevel = body[1];
            content.VoltageLevel = voltageLevel;

            // Battery is only set when the lookup returns a percentage, so callers must allow for
            // it to be missing.
            int? voltagePercentage = InternalBatteryReport.VoltageLevelToPercentage(voltageLevel);

            if (voltagePercentage != null)
            {
                content.Battery = voltagePercentage.Value;
            }

            // GSM signal strength
            byte gsmSignalStrength = body[2];
            content.GsmSignalStrength = gsmSignalStrength;

            // Language extended port status
            ushort languageExtendedPort = (ushort)((body[3] << 8) | body[4]);
            content.LanguageExtendedPortStatus = languageExtendedPort;
        }
        
        /// <summary>
        /// Extracts information related to the GPS positioning
        /// </summary>
        /// <param name="body">Body bytes of the message</param>
        /// <param name="c">Processed data content object</param>
        private void processGpsInformation(byte[] body, dynamic c)
        {
            // Needs 18 bytes: 6 for the date and time, 1 for the satellite count, 4 and 4 for the
            // coordinates, 1 for speed and 2 for course and status.
            if (body == null || body.Length < 18)
            {
                return;
            }

            // Parse date time
            byte[] bt_DateTime = new byte[6];
            Buffer.BlockCopy(body, 0, bt_DateTime, 0, 6);
            c.HexDateTime = Helper.BytesToHex(bt_DateTime);

            byte year = bt_DateTime[0];
            byte month = bt_DateTime[1];
            byte day = bt_DateTime[2];
            byte hour = bt_DateTime[3];
            byte minute = bt_DateTime[4];
            byte second = bt_DateTime[5];

            // Each byte is a binary value and the year is an offset from 2000. An impossible
            // component, such as month 0, makes the DateTime constructor throw
            // ArgumentOutOfRangeException, and nothing here catches it.
            DateTime dateTime = new DateTime(year + 2000, month, day, hour, minute, second);
            c.LocalDateTime = dateTime;

            // Satellite count
            byte n_sat = body[6];
            c.NumberOfSatellites = n_sat;

            // Latitude and logitude
            byte[] bt_Longitude = new byte[4];
            Buffer.BlockCopy(body, 7, bt_Longitude, 0, 4);
            Array.Reverse(bt_Longitude);
            // Raw units are 1/1800000 of a degree, rounded to six places; for example, 0x026B3F3E
            // is 40582974, which becomes 22.546097.
            double longitude = Math.Round(BitConverter.ToInt32(bt_Longitude) / 1800000.0, 6);
            c.Latitude = longitude;

            byte[] bt_Latitude = new byte[4];
            Buffer.BlockCopy(body, 11, bt_Latitude, 0, 4);
            Array.Reverse(bt_Latitude);
            double latitude = Math.Round(BitConverter.ToInt32(bt_Latitude) / 1800000.0, 6); // default JIMI format is 1/1800000 of a degree
            c.Longitude = latitude;

            // Speed
            byte speed = body[15];
            c.Speed = speed;

            // Course and status
            byte[] bt_CourseStatus = new byte[2];
            Buffer.BlockCopy(body, 16, bt_CourseStatus, 0, 2);

            string hexCourseStatus = Helper.BytesToHex(bt_CourseStatus);
            c.HexCourseAndStatus = hexCourseStatus;
            
            // These flags sit in the upper bits of the first course byte. They are read before the
            // masking below clears those bits.
            bool realTimeGPS = (bt_CourseStatus[0] & 0x20) > 0;
            bool gpsHasPositioned = (bt_CourseStatus[0] & 0x10) > 0;
            bool eastLongitude = (bt_CourseStatus[0] & 0x08) > 0;
            bool northLatitude = (bt_CourseStatus[0] & 0x04) > 0;


            c.RealTimeGps = realTimeGPS;
            c.GpsHasPositioned = gpsHasPositioned;
            c.EastLongitude = eastLongitude;
            c.NorthLatitude = northLatitude;

            if (eastLongitude)
            {
                c.Longitude *= -1;
            }
            
            if (!northLatitude)
            {
                c.Latitude *= -1;
            }

            // Keeps only the low two bits, which are the top of the 10-bit course. For 0x15 0x4C
            // this gives 0x01 0x4C, so the course is 332 degrees.
            bt_CourseStatus[0] = (byte)(bt_CourseStatus[0] & 0x03);

            Array.Reverse(bt_CourseStatus);
            int course = BitConverter.ToInt16(bt_CourseStatus);

            c.Course = course;
        }

        /// <summary>
        /// Processor function for alarm packets
        /// </summary>
        private void processAlarmPacket(JimiReceivedData receivedData, JimiProcessedData processedData)
        {
            byte[] body = receivedData.Body;
            dynamic content = processedData.ContentObject;

            // Requires 19 bytes, so that the GPS block and the LBS length byte at index 18 can
            // both be read.
            if (body == null || body.Length < 19)
            {
                return;
            }
            
            processGpsInformation(body, content);

            // The length byte counts itself, so adding it to 18 points just past the LBS block.
            // With body[18] = 9, the fields below sit at indices 27 to 31.
            int index_LBSLength = 18 + body[18];
            // The five fields that follow the LBS block must all exist. In the example, the body
            // must be at least 32 bytes long, or only the GPS fields are kept.
            if(body.Length < index_LBSLength+5){
                return;
            }

            byte terminalInformationContent = body[index_LBSLength];
            content.TerminalInformationContent = terminalInformationContent;
            content.CutOffPower = (terminalInformationContent & 0x80) > 0; // if this bit is set, terminal is being powered off
            content.PositionFixed = (terminalInformationContent & 0x40) > 0; // is bit is set, terminal position is fixed

            // Bits 3 to 5 of the info byte. For example, 0x22 gives (0x22 >> 3) & 7 = 4, and bit
            // 0x02 in the same byte sets AccOn.
            byte terminalAlarm = (byte)((terminalInformationContent >> 3) & 0x07);
            content.TerminalAlarm = terminalAlarm;

            content.AccOn = (terminalInformationContent & 0x02) > 0; // if this bit is set, ACC is ON, otherwise is OFF

            byte voltageLevel = body[index_LBSLength+1];
            content.VoltageLevel = voltageLevel;

            int? voltagePercentage = InternalBatteryReport.VoltageLevelToPercentage(voltageLevel);

            if (voltagePercentage != null)
            {
                content.Battery = voltagePercentage.Value;
            }

            content.GsmSignalStrength = body[index_LBSLength+2];

            // Alarm type
            byte alarmType = body[index_LBSLength+3];
            content.AlarmType = alarmType;
            content.Language = body[index_LBSLength+4];

            // A nonzero alarm byte is used as it stands; otherwise the terminal alarm bits are
            // mapped to an alarm code.
            content.Alarm = alarmType != 0 ? alarmType : terminalAlarmToAlarmType(terminalAlarm);
        }

        /// <summary>
        /// Maps the three-bit terminal alarm to an alarm code: 4 becomes 1, 2 stays 2, 1 becomes 3,
        /// and any other value becomes 0.
        /// </summary>
        static byte terminalAlarmToAlarmType(byte terminalAlarm)
        {
            switch(terminalAlarm)
            {
                case 0x04:
                    return 0x01;
                case 0x02:
                    return 0x02;
                case 0x01:
                    return 0x03;
                default:
                    return 0x00;
            }
        }

        /// <summary>
        /// Processor function for GPS location packets
        /// </summary>
        private void processGpsLocationPacket(JimiReceivedData receivedData, JimiProcessedData processedData)
        {
            byte[] body = receivedData.Body;
              
            dynamic content = processedData.ContentObject;

            // Requires 27 bytes: the 18-byte GPS block, then MCC at 18 and 19, MNC at 20, LAC at
            // 21 and 22, cell ID at 23 to 25, and ACC at 26.
            if (body == null || body.Length < 27)
            {
                return;
            }

            processGpsInformation(body, content);

            // MCC
            byte[] hexMcc = new byte[2];
            Buffer.BlockCopy(body, 18, hexMcc, 0, 2);
            content.HexMcc = Helper.BytesToHex(hexMcc);;

            content.Mnc = body[20]; // MNC

            // Lac
            byte[] lbsLac = new byte[2];
            Buffer.BlockCopy(body, 21, lbsLac, 0, 2);
            content.HexLac = Helper.BytesToHex(lbsLac);  // LAC

            // Cell id
            byte[] hexCellId = new byte[3];
            // The cell ID is three bytes and is kept only as hex text, not converted to a number.
            Buffer.BlockCopy(body, 23, hexCellId, 0, 3);
            content.HexCellIdBytes = Helper.BytesToHex(hexCellId);

            byte accOn = body[26];
            // Any nonzero ACC byte counts as on.
            content.AccOn = (accOn > 0);
        }
    }
}
