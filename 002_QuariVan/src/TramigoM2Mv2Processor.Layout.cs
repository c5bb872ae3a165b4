/*
 * Turns one received byte array into a processed-data object. It first defines the byte layout of
 * a fixed header, along with the report type, trigger and state-flag codes. ProcessData rejects
 * input shorter than the header and then decodes the header. It then walks the reports that follow
 * the header one after another, and each report's first byte selects its parser. The parsers all
 * write into one shared dynamic content object, so a field set by an earlier report can be
 * overwritten by a later one. After the last report, the list of message ids is stored and
 * postProcessReport runs once.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using NLog;
using static System.BitConverter;


namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        /// <summary>
        /// Each header offset equals the previous offset plus its size: 0+1=1, 1+2=3, 3+2=5, 5+2=7,
        /// 7+4=11, and 11+4=15 gives HEADER_SIZE.
        /// </summary>
        public const int PROTOCOL_OFFSET = 0;
        public const int PROTOCOL_SIZE = 1;

        public const int PACKET_LEN_OFFSET = 1;
        public const int PACKET_LEN_SIZE = 2;

        public const int PAYLOAD_CRC_OFFSET = 3;
        public const int PAYLOAD_CRC_SIZE = 2;

        public const int SEQUENCE_NO_OFFSET = 5;
        public const int SEQUENCE_NO_SIZE = 2;

        public const int SENDER_ID_OFFSET = 7;
        public const int SENDER_ID_SIZE = 4;

        public const int MSG_TSTMP_OFFSET = 11;
        public const int MSG_TSTMP_SIZE = 4;
        /// <summary>
        /// HEADER_SIZE is the shortest packet ProcessData accepts, and also the index where the
        /// first report begins.
        /// </summary>
        public const int HEADER_SIZE = 15;

        public const byte MSG_BASIC = 0;
        public const byte MSG_BASIC_SIZE = 41;
        //  [0]     Unsigned 8-bit  MessageID “0x00” = BasicMessage
        //  [1-4]   Unsigned 32-bit Counter (Little Endian)
        //  [5-6]   Unsigned 16-bit HDOP


        public const byte MSG_TLD = 1;
        public const byte MSG_TLD_PARTIAL_SIZE = 19;
        //  [0]     Unsigned 8-bit  MessageID “0x01” = TldMessage
        //  [1-4]   Unsigned 32-bit Counter (Little Endian)
        //  [5-6]   Unsigned 16-bit HDOP
        //  [7]   Unsigned 8-bit  Internal voltage


        public const byte MSG_COMPACT_LOCATION = 0x0A;
        public const byte MSG_COMPACT_LOCATION_SIZE = 13;
        public const byte MSG_COMPACT_HEARTBEAT = 0x0B;
        public const byte MSG_COMPACT_HEARTBEAT_SIZE = 4;

        public const byte MSG_EXTENDED = 0x14;
        public const byte MSG_EXTENDED_SIZE = 33;

        public const byte MSG_TRIP = 0x04;
        public const byte MSG_TRIP_SIZE = 54;

        public const byte MSG_ZONE = 0x16;
        public const byte MSG_ZONE_PARTIAL_SIZE = 4;

        public const byte MSG_SYSTEMSTATUS = 0x1E;
        public const byte MSG_ZONELIST = 0x1F;

        public const byte MSG_ANALOG = 40;
        public const byte MSG_ANALOG_SIZE = 41;

        public const byte MSG_SERIALCOMMUNICATION = 0x29;

        public const byte MSG_CONSOLE = 50;

        public const byte MSG_ACKNOWLEDGEMENT = 0xFF;

        public const byte NAME1_LENGTH_OFFSET = 12;
        public const byte NAME2_LENGTH_OFFSET = 14;
        public const byte NAME3_LENGTH_OFFSET = 16;

        public const byte TLD_LENGTH_OFFSET = 2;
        
        public const byte ZONENAME_LENGTH_OFFSET = 4;
        public const byte TRIGGER_TIMERBASED = 0;
        public const byte TRIGGER_DISTANCEBASED = 1;
        public const byte TRIGGER_HEADINGCHANGED = 2;
        public const byte TRIGGER_LANDMARKCHANGED = 3;
        public const byte TRIGGER_IOEVENT = 4;
        /// <summary>
        /// The *VALUE* constants reuse small numbers that trigger codes already hold (0 is also
        /// TRIGGER_TIMERBASED), so they form a separate numbering beside the trigger list.
        /// </summary>
        public const byte TRIGGER_IOEVENTVALUEINPUT1 = 0;
        public const byte TRIGGER_IOEVENTVALUEINPUT2 = 1;
        public const byte TRIGGER_IGNITIONON = 10;
        public const byte TRIGGER_IGNITIONOFF = 11;
        public const byte TRIGGER_TRIPSTART = 12;
        public const byte TRIGGER_PANICBUTTON = 20;
        public const byte TRIGGER_SPEEDING = 21;
        public const byte TRIGGER_IDLING = 22;
        public const byte TRIGGER_SHOCK_SENSOR_MOTION_START = 23;
        public const byte TRIGGER_TEMPALARM = 24;
        public const byte TRIGGER_ZONE = 25;
        public const byte TRIGGER_ZONEVALUEIN = 0;
        public const byte TRIGGER_ZONEVALUEOUT = 1;
        public const byte TRIGGER_MOTIONALARM = 26;
        public const byte TRIGGER_MOTIONALARMVALUESHIELDALARMGPS = 0;
        public const byte TRIGGER_MOTIONALARMVALUEMOTION = 1;
        public const byte TRIGGER_IGNITIONDISABLED = 27;
        public const byte TRIGGER_ODOMETER = 29;
        public const byte TRIGGER_LISTENACTIVATED = 30;

        public const byte TRIGGER_TEMPERATURESHUTDOWN = 32;

        public const byte TRIGGER_LOWPOWER = 50;
        public const byte TRIGGER_BATTERYREMOVED = 54;

        public const byte TRIGGER_HARSHACCELERATION = 67;
        public const byte TRIGGER_HARSHBRAKING = 68;
        public const byte TRIGGER_CRASH = 69;

        public const byte TRIGGER_POORSIGNAL = 70;
        public const byte TRIGGER_REGAINEDGOODSIGNAL = 71;
        public const byte TRIGGER_GPS_JAMMING_ONGOING = 72;
        public const byte TRIGGER_GPS_JAMMING_OVER = 73;
        public const byte TRIGGER_POWERCUT_DETECTED = 74;


        public const byte TRIGGER_NONET_REG = 75;
        public const byte TRIGGER_NONET_PDP = 76;
        public const byte TRIGGER_NONET_REG_RST = 77;
        public const byte TRIGGER_NONET_PDP_RST = 78;


        public const byte TRIGGER_HARSH_CORNER = 79;

        public const byte TRIGGER_COMMANDRESPONSE = 255;

        /// <summary>
        /// Each state flag is a single-bit mask; for example, a state of 0x0120 has both
        /// IGNITION_ON (0x0020) and MOVING (0x0100) set, and bits 1 and 6 have no constant.
        /// </summary>
        public const short STATE_FLAG_CHARGING = 0x0001;               // bit 0
        public const short STATE_FLAG_BATTERY_LOW = 0x0004;            // bit 2
        public const short STATE_FLAG_NO_BATTERY = 0x0008;             // bit 3
        public const short STATE_FLAG_BAD_BATTERY = 0x0010;            // bit 4
        public const short STATE_FLAG_IGNITION_ON = 0x0020;            // bit 5
        public const short STATE_FLAG_PARKED = 0x0080;                 // bit 7
        public const short STATE_FLAG_MOVING = 0x0100;                 // bit 8
        public const short STATE_FLAG_STOPPED = 0x0200;                // bit 9

        /// <summary>
        /// Sixteen '0' characters.
        /// </summary>
        public const string EMPTY_DRIVER_ID = "0000000000000000";

        private const int MAX_SPLIT_RETRY = 10;
        private const string ANALOG_FUEL_THEFT_STRING_ID = "Analog, FuelTheft detected,";
        private const string FIRMWARE_VERSION_STRING_ID = "Firmware version:";
        /// <summary>
        /// 0x7FFF is 32767, the largest positive signed 16-bit value.
        /// </summary>
        private const uint ANALOG_CLEARED = 0x7FFF;
        public const byte CANBUS_FLAG = 0x01;

        /// <summary>
        /// Delegates to the static ProcessData, so the parsing can also be called without an
        /// instance.
        /// </summary>
        public override ProcessedData Process(TMClientReceivedData data)
        {
            return ProcessData(data);
        }

        /// <summary>
        /// Returns null when the data is null, when it is shorter than the header, or when no first
        /// report can be taken after the header.
        /// </summary>
        public static TramigoProcessedData ProcessData(TMClientReceivedData data)
        {
            byte[] receivedBytes = data.Data;
            // This length check covers processHeader, which reads bytes 0 to 14 with BlockCopy.
            if (receivedBytes == null || receivedBytes.Length < HEADER_SIZE)
            {
                return null;
            }
            // newContentObj and pelvotraData.ContentObject are the same object, so assignments
            // made through either one are visible through the other.
            dynamic newContentObj = new ExpandoObject();
            TramigoProcessedData pelvotraData = new TramigoProcessedData();
            pelvotraData.ContentObject = (ExpandoObject)newContentObj;
            // The header is decoded before any report, which puts UtcTimestamp into the content
            // object first.
            processHeader(receivedBytes, pelvotraData);

            byte[] reportBytes = null;
            int reportIndex = HEADER_SIZE;
            uint reportSize = 0;

            // getNextReportBytes returns the bytes of the report that starts at reportIndex and
            // passes that report's length back through reportSize.
            reportBytes = getNextReportBytes(reportIndex, receivedBytes, ref reportSize);
            if (reportBytes == null) {
                return null;
            }

            // PrimaryMsgId records the type byte of the first report only.
            newContentObj.PrimaryMsgId = reportBytes[0];
            List<int> msgIds = new List<int>();
            while (reportBytes != null)
            {
                // A zero reportSize ends the loop; without this check, reportIndex would not
                // advance and the same report would be read again and again.
                if (reportSize == 0 || reportBytes == null)
                    break;
                processContent(reportBytes, pelvotraData);
                int msgId = reportBytes[0];
                msgIds.Add(msgId);
                // Moves to the next report; for example, a 13-byte report starting at index 15
                // puts the next one at 28.
                reportIndex += (int)reportSize;

                reportBytes = getNextReportBytes(reportIndex, receivedBytes, ref reportSize);
            }
            // The ids are kept in packet order, and duplicates stay in the list.
            pelvotraData.ContentObject.MsgIds = msgIds;

            postProcessReport(pelvotraData);

            return pelvotraData;
        }

        /// <summary>
        /// Copies each header field into its own array and decodes it with BitConverter, which
        /// follows the machine's byte order. Length and checksum are read as signed 16-bit values,
        /// so raw values above 32767 come out negative, while the sequence number is unsigned.
        /// </summary>
        public static void processHeader(byte[] bytes, TramigoProcessedData dest)
        {
            dest.HeaderBytes = new byte[HEADER_SIZE];
            // The whole 15-byte header is also kept intact as one copy.
            Buffer.BlockCopy(bytes, 0, dest.HeaderBytes, 0, HEADER_SIZE);
            //Protocol
            dest.ProtocolBytes = new byte[PROTOCOL_SIZE];
            Buffer.BlockCopy(bytes, 0, dest.ProtocolBytes, 0, PROTOCOL_SIZE);
            dest.Protocol = dest.ProtocolBytes[0];
            //Length
            dest.LengthBytes = new byte[PACKET_LEN_SIZE];
            Buffer.BlockCopy(bytes, 1, dest.LengthBytes, 0, PACKET_LEN_SIZE);
            dest.Length = ToInt16(dest.LengthBytes);
            //Payload CRC
            dest.ChecksumBytes = new byte[PAYLOAD_CRC_SIZE];
            Buffer.BlockCopy(bytes, 3, dest.ChecksumBytes, 0, PAYLOAD_CRC_SIZE);
            dest.Checksum = ToInt16(dest.ChecksumBytes);
            //SequenceNumber
            dest.SequenceNumberBytes = new byte[SEQUENCE_NO_SIZE];
            Buffer.BlockCopy(bytes, 5, dest.SequenceNumberBytes, 0, SEQUENCE_NO_SIZE);
            dest.SequenceNumber = ToUInt16(dest.SequenceNumberBytes);
            //SenderID
            dest.SenderIDBytes = new byte[SENDER_ID_SIZE];
            Buffer.BlockCopy(bytes, 7, dest.SenderIDBytes, 0, SENDER_ID_SIZE);
            var senderID = ToInt32(dest.SenderIDBytes);
            // The D8 format pads with zeros to at least eight digits, so 1234 becomes "00001234";
            // a negative id keeps its minus sign.
            dest.SenderID = senderID.ToString("D8");
            //ReportTimestamp
            dest.MsgTimestampBytes = new byte[MSG_TSTMP_SIZE];
            Buffer.BlockCopy(bytes, MSG_TSTMP_OFFSET, dest.MsgTimestampBytes, 0, MSG_TSTMP_SIZE);
            // The value is read as signed 32-bit seconds since the Unix epoch and then turned into
            // a UTC DateTime.
            dest.MsgTimestamp = ToInt32(dest.MsgTimestampBytes);
            var utcTS = DateTimeOffset.FromUnixTimeSeconds(dest.MsgTimestamp);
            var utcDate = utcTS.UtcDateTime;
            dest.ContentObject.UtcTimestamp = utcDate;
        }

        /// <summary>
        /// Dispatches on the report's first byte. A type with no branch is not parsed, but
        /// HeaderString is still set for it.
        /// </summary>
        public static void processContent(byte[] bytes, TramigoProcessedData dest)
        {
            byte reportType = bytes[0];
            if (reportType == MSG_BASIC)
            {
                processBasicReport(bytes, dest);
            }
            else if (reportType == MSG_TLD)
            {
                processTldReport(bytes, dest);
            }
            else if (reportType == MSG_COMPACT_LOCATION)
            {
                processCompactLocationReport(bytes, dest);
            }
            else if (reportType == MSG_COMPACT_HEARTBEAT)
            {
                processCompactHeartbeatReport(bytes, dest);
            }
            else if (reportType == MSG_EXTENDED)
            {
                processExtendedReport(bytes, dest);
            }
            else if (reportType == MSG_TRIP)
            {
                processTripReport(bytes, dest);
            }
            else if (reportType == MSG_ZONE)
            {
                processZoneReport(bytes, dest);
            } else if (reportType == MSG_ANALOG)
            {
                processAnalogOneWireReport(bytes, dest);
            } else if (reportType == MSG_CONSOLE)
            {
                processConsoleReport(bytes, dest);
                // A console report whose payload text contains the fuel-theft marker or the
                // firmware marker is parsed again by the legacy processor. Both sides are
                // lower-cased, so the match ignores case.
                if (dest.PayloadBytes != null)
                {
                    if (dest.PayloadString.ToLower().Contains(ANALOG_FUEL_THEFT_STRING_ID.ToLower())
                        || dest.PayloadString.ToLower().Contains(FIRMWARE_VERSION_STRING_ID.ToLower())
                    )
                    {
                        TramigoLegacyProcessor.ProcessLegacyContent(bytes, dest);
                        // Info_Details is removed once the legacy parse has run.
                        dest.RemoveProperty("Info_Details");
                    }
                }
            }
            // HeaderString is derived from the current Type after every report, so in a packet
            // with several reports the last one decides it.
            dest.ContentObject.HeaderString = getHeaderForReportType((EReportType)dest.ContentObject.Type);
        }

    }
}
