/*
 * Splits a received byte message into fixed-offset header fields and a trailing payload, and when
 * the first byte is 128 it classifies the payload text into a report type and hands it to a
 * matching handler. Process and ProcessData are the entry points. ProcessHeader fills the header
 * and payload fields of a new TramigoProcessedData, and processLegacyContent then reads
 * dest.PayloadString and dispatches on it. The classifier tests regular expressions in a fixed
 * order, so the first pattern that matches decides the type. Pings are caught before
 * classification and produce only an IsPing flag.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;
using static QuariVan.TramigoProcessor;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        public override ProcessedData Process(TMClientReceivedData data)
        {
            // Delegates to the static ProcessData so that the same decoding can run without a
            // processor instance.
            return ProcessData(data);
        }

        public static TramigoProcessedData ProcessData(TMClientReceivedData data)
        {
            // The header must be parsed before the protocol check below, because Protocol is set
            // only by ProcessHeader.
            var bytes = data.Data;
            var res = new TramigoProcessedData();
            ProcessHeader(bytes, res);
            // Only protocol 128 messages get content parsing; any other protocol returns with just
            // the header and raw payload filled in.
            if (res.Protocol == 128)
                processLegacyContent(bytes, res);
            return res;
        }

        /// <summary>
        /// Copies each header field into its own byte array and, for most fields, also stores the
        /// decoded number. BitConverter decodes in the machine's byte order. If the input is
        /// shorter than HEADER_SIZE, the first BlockCopy throws an ArgumentException.
        /// </summary>
        public static void ProcessHeader(
            byte[] bytes,
            TramigoProcessedData dest)
        {
            dest.HeaderBytes = new byte[HEADER_SIZE];
            Buffer.BlockCopy(
                bytes,
                0,
                dest.HeaderBytes,
                0,
                HEADER_SIZE
            );

            // The protocol is the single byte at offset 0, the same byte that starts HeaderBytes.
            dest.ProtocolBytes = new byte[1];
            Buffer.BlockCopy(
                bytes,
                0,
                dest.ProtocolBytes,
                0,
                1
            );
            dest.Protocol = dest.ProtocolBytes[0];

            dest.SequenceNumberBytes = new byte[2];
            Buffer.BlockCopy(
                bytes,
                2,
                dest.SequenceNumberBytes,
                0,
                2
            );
            dest.SequenceNumber = BitConverter.ToUInt16(dest.SequenceNumberBytes);

            // The buffer has four bytes but only two are copied from offsets 4 to 5, and ToInt16
            // reads just those first two.
            dest.MsgIDBytes = new byte[4];
            Buffer.BlockCopy(
                bytes,
                4,
                dest.MsgIDBytes,
                0,
                2
            );
            dest.MsgID = BitConverter.ToInt16(dest.MsgIDBytes);

            dest.LengthBytes = new byte[2];
            Buffer.BlockCopy(
                bytes,
                6,
                dest.LengthBytes,
                0,
                2
            );
            dest.Length = BitConverter.ToInt16(dest.LengthBytes);

            // Status is kept only as raw bytes; no numeric value is decoded from it.
            dest.StatusBytes = new byte[2];
            Buffer.BlockCopy(
                bytes,
                8,
                dest.StatusBytes,
                0,
                2
            );

            dest.ChecksumBytes = new byte[2];
            Buffer.BlockCopy(
                bytes,
                PAYLOAD_CRC_OFFSET,
                dest.ChecksumBytes,
                0,
                2
            );
            dest.Checksum = BitConverter.ToInt16(dest.ChecksumBytes);

            dest.SenderIDBytes = new byte[4];
            Buffer.BlockCopy(bytes, SENDER_ID_OFFSET, dest.SenderIDBytes, 0, 4);
            // For protocol 128 the four sender bytes are reversed before conversion, so the
            // opposite byte order is decoded for that protocol.
            if (dest.Protocol == 128)
                Array.Reverse(dest.SenderIDBytes);
            var senderId = BitConverter.ToInt32(dest.SenderIDBytes);
            // D8 left-pads with zeros to at least eight digits, so 1234 becomes "00001234". Larger
            // values keep all their digits, and negative values get a leading minus sign.
            dest.SenderID = senderId.ToString("D8");

            dest.MsgTimestampBytes = new byte[4];
            Buffer.BlockCopy(bytes, 16, dest.MsgTimestampBytes, 0, 4);
            dest.MsgTimestamp = BitConverter.ToInt32(dest.MsgTimestampBytes);

            // The payload is every byte after the fixed header. For a 30-byte message with a
            // 20-byte header, the payload would be bytes 20 to 29, ten bytes in all.
            var payloadOffset = HEADER_SIZE;
            var payloadLength = bytes.Length - payloadOffset;

            dest.PayloadBytes = new byte[payloadLength];
            Buffer.BlockCopy(bytes, payloadOffset, dest.PayloadBytes, 0, payloadLength);
        }

        /// <summary>
        /// Returns the type of the report from the first parameters in the information.
        /// </summary>
        private static EReportType getLegacyReportType(string payloadString)
        {
            // An index greater than zero keeps the text from the colon onward, colon included. So
            // "abc:x,y" becomes ":x,y" and its first field is ":x". A colon at index 0, or no
            // colon at all, leaves the whole string.
            var colIndex = payloadString.IndexOf(":", StringComparison.InvariantCulture);
            var reportPayload = payloadString;

            if (colIndex > 0)
                reportPayload = payloadString.Substring(colIndex);
            else
                reportPayload = payloadString;

            var fields = reportPayload.Split(",");

            if (!fields.Any())
                throw new Exception("Failed getting report type.");

            // The first field is the code. The second field, if present, is a secondary tag that
            // some checks below also test; with only one field it is an empty string.
            var code = fields[0].ToLower();
            var reportType = fields.Length >= 2
                ? string.IsNullOrEmpty(fields[1].ToLower()) ? string.Empty : fields[1].ToLower()
                : string.Empty;

            // The checks run in order and return on the first match. A code that fits both an
            // earlier and a later pattern always gets the earlier type, so reordering these blocks
            // changes the classification.
            if (Regex.IsMatch(code, PARKED_HEADER))
                return EReportType.Parked;

            if (Regex.IsMatch(code, MOVING_HEADER))
                return EReportType.Moving;

            if (Regex.IsMatch(code, STOPPED_HEADER))
                return EReportType.Stopped;

            if (Regex.IsMatch(code, STATUS_HEADER))
                return EReportType.Info;

            if (Regex.IsMatch(code, HARSH_ACCELERATION_HEADER) ||
                Regex.IsMatch(reportType, HARSH_ACCELERATION_HEADER))
                return EReportType.Accel;

            if (Regex.IsMatch(code, HARSH_BRAKING_HEADER) ||
                Regex.IsMatch(reportType, HARSH_BRAKING_HEADER))
                return EReportType.Decel;

            if (Regex.IsMatch(code, HARSH_CORNERING_HEADER) ||
                Regex.IsMatch(reportType, HARSH_CORNERING_HEADER))
                return EReportType.Cornering;

            if (Regex.IsMatch(code, SPEEDING_HEADER))
                return EReportType.Speed;

            if (Regex.IsMatch(code, TRIP_STARTED_HEADER))
                return EReportType.TripStart;

            if (Regex.IsMatch(code, IGNITION_ON_HEADER))
                return EReportType.IgnitionOn;

            if (Regex.IsMatch(code, IGNITION_OFF_HEADER))
                return EReportType.IgnitionOff;

            if (Regex.IsMatch(code, MOTION_ALARM_HEADER))
                return EReportType.MotionAlarm;

            if (Regex.IsMatch(code, PANIC_BUTTON_HEADER) ||
                Regex.IsMatch(reportType, PANIC_BUTTON_HEADER))
                return EReportType.SOS;

            if (Regex.IsMatch(code, TRIP_REPORT_HEADER))
                return EReportType.Trip;

            if (Regex.IsMatch(code, ZONE_HEADER))
                return EReportType.Zone;

            if (Regex.IsMatch(code, TILT_ALARM_HEADER))
                return EReportType.TiltAlarm;

            // The disable patterns are tested against the code and the second field joined by a
            // space, for example "code tag", so they can match across both fields.
            if (Regex.IsMatch(code + " " + reportType, DISABLE_ON_HEADER))
                return EReportType.DisableOn;

            if (Regex.IsMatch(code + " " + reportType, DISABLE_OFF_HEADER))
                return EReportType.DisableOff;

            if (Regex.IsMatch(code, ZONE_ENTERED_HEADER))
                return EReportType.ZoneIn;

            if (Regex.IsMatch(code, ZONE_EXITED_HEADER))
                return EReportType.ZoneOut;

            if (Regex.IsMatch(code, LOW_POWER_HEADER))
                return EReportType.Power;

            if (Regex.IsMatch(code, SENSOR_ON_HEADER) ||
                Regex.IsMatch(code, SENSOR_ON_NAMED_HEADER))
                return EReportType.SensorOn;

            if (Regex.IsMatch(code, SENSOR_OFF_HEADER) ||
                Regex.IsMatch(code, SENSOR_OFF_NAMED_HEADER))
                return EReportType.SensorOff;

            if (Regex.IsMatch(code, INPUT_ON_HEADER))
                return EReportType.InputOn;

            if (Regex.IsMatch(code, INPUT_OFF_HEADER))
                return EReportType.InputOff;

            if (Regex.IsMatch(code, IDLE_START_HEADER))
                return EReportType.IdleStart;

            if (Regex.IsMatch(code, IDLE_PERIODIC_HEADER))
                return EReportType.IdlePeriodic;

            if (Regex.IsMatch(code, IDLE_END_HEADER))
                return EReportType.IdleEnd;

            if (Regex.IsMatch(code, IDLE_ALARM_HEADER))
                return EReportType.IdleAlarm;

            if (Regex.IsMatch(code, SPEED_PERIODIC_HEADER))
                return EReportType.SpeedPeriodic;

            if (Regex.IsMatch(code, SPEED_END_HEADER))
                return EReportType.SpeedEnd;

            if (Regex.IsMatch(code, POWERCUT_HEADER))
                return EReportType.PowerCut;

            // Fuel theft needs both the code and the second field to match the pattern, unlike the
            // harsh driving and panic checks, which accept either.
            if (Regex.IsMatch(code, ANALOG_FUEL_THEFT_HEADER) &&
                Regex.IsMatch(reportType, ANALOG_FUEL_THEFT_HEADER))
                return EReportType.FuelTheft;

            if (Regex.IsMatch(code, GPS_JAMMING_DETECTED))
                return EReportType.GpsJammingAlert;

            if (Regex.IsMatch(code, GPS_JAMMING_OVER))
                return EReportType.GpsJammingAlertEnd;

            // Anything unrecognised falls back to Info, the same type as a matched status code.
            // getInfoReportSubtype tells the two apart later.
            return EReportType.Info;
        }

        /// <summary>
        /// Repeats the code extraction of getLegacyReportType but returns only "Status" for a
        /// status code and null otherwise.
        /// </summary>
        private static string getInfoReportSubtype(string payloadString)
        {
            var colIndex = payloadString.IndexOf(":", StringComparison.InvariantCulture);
            var reportPayload = payloadString;

            if (colIndex > 0)
                reportPayload = payloadString.Substring(colIndex);
            else
                reportPayload = payloadString;

            var fields = reportPayload.Split(",");

            if (!fields.Any())
                return null;

            var code = fields[0].ToLower();

            if (Regex.IsMatch(code, STATUS_HEADER))
                return "Status";

            return null;
        }

        internal static bool isPing(string payloadString)
        {
            // The payload is lowercased before matching, so the ping pattern is effectively
            // case-insensitive. A null payload throws a NullReferenceException here.
            var pay = payloadString.ToLower();
            return _rgxPing.IsMatch(pay);
        }

        public static void ProcessLegacyContent(byte[] bytes, TramigoProcessedData dest)
        {
            processLegacyContent(bytes, dest);
        }

        private static void processLegacyContent(byte[] bytes, TramigoProcessedData dest)
        {
            var payloadString = dest.PayloadString;

            // Pings are checked before classification, so a ping payload never reaches
            // getLegacyReportType and its exception path.
            if (isPing(payloadString))
            {
                processPing(bytes, dest);
                return;
            }

            var reportType = getLegacyReportType(payloadString);

            switch (reportType)
            {
                // Info reports are decoded first and then get coordinates attached to the
                // ContentObject that processLegacyInfo produced. This order matters because
                // getInfoCoordinates receives dest.ContentObject as it stands after that call.
                case EReportType.Info:
                    processLegacyInfo(bytes, dest);
                    getInfoCoordinates(bytes, dest, dest.ContentObject);
                    break;
                case EReportType.Trip:
                    processLegacyTrip(bytes, dest);
                    break;
                case EReportType.IdleStart:
                    processLegacyIdleStartReport(bytes, dest);
                    break;
                case EReportType.IdlePeriodic:
                    processLegacyIdlePeriodicReport(bytes, dest);
                    break;
                case EReportType.IdleEnd:
                    processLegacyIdleEndReport(bytes, dest);
                    break;
                case EReportType.Speed:
                case EReportType.SpeedStart:
                    processLegacySpeedReport(bytes, dest);
                    break;
                case EReportType.SpeedPeriodic:
                    processLegacySpeedPeriodicReport(bytes, dest);
                    break;
                case EReportType.SpeedEnd:
                    processLegacySpeedEndReport(bytes, dest);
                    break;
                case EReportType.TripStart:
                    processLegacyTripStartReport(bytes, dest);
                    break;
                case EReportType.Zone:
                case EReportType.ZoneIn:
                case EReportType.ZoneOut:
                    processZoneReport(bytes, dest);
                    break;
                case EReportType.MotionAlarm:
                    processLegacyMotionAlarmReport(bytes, dest);
                    break;
                case EReportType.Power:
                    processLegacyLowPowerReport(bytes, dest);
                    break;
                case EReportType.IgnitionOff:
                    processLegacyIgnitionOff(bytes, dest);
                    break;
                // Handlers that serve several report types receive reportType so they can tell
                // those types apart.
                case EReportType.Accel:
                case EReportType.Decel:
                case EReportType.Cornering:
                    processLegacyAccelDecelReport(bytes, dest, reportType);
                    break;
                case EReportType.IgnitionOn:
                    processLegacyIgnitionOn(bytes, dest, reportType);
                    break;
                case EReportType.SensorOn:
                case EReportType.SensorOff:
                    processLegacySensorReport(bytes, dest, reportType);
                    break;
                // These types share one generic handler, which is told the specific type.
                case EReportType.SOS:
                case EReportType.Stopped:
                case EReportType.Moving:
                case EReportType.Parked:
                case EReportType.DisableOff:
                case EReportType.TiltAlarm:
                case EReportType.IdleAlarm:
                case EReportType.InputOn:
                case EReportType.InputOff:
                case EReportType.FatigueAlarm:
                case EReportType.PowerCut:
                case EReportType.GpsJammingAlert:
                case EReportType.GpsJammingAlertEnd:
                    processLegacyMainReport(bytes, dest, reportType);
                    break;
                case EReportType.DisableOn:
                    processDisableOnReport(bytes, dest, reportType);
                    break;
                case EReportType.NearestLocation:
                case EReportType.FuelTheft:
                    processFuelTheft(bytes, dest, reportType);
                    break;
                // Types with no case of their own are decoded as plain info, but unlike the Info
                // case no coordinates are added.
                default:
                    processLegacyInfo(bytes, dest);
                    break;
            }
        }

        private static void processPing(byte[] bytes, TramigoProcessedData dest)
        {
            // Replaces any existing ContentObject with a new dynamic object that carries only the
            // ping flag.
            dynamic obj = new ExpandoObject();
            dest.ContentObject = obj;
            obj.IsPing = true;
        }

        private static void processLegacyInfo(byte[] bytes, TramigoProcessedData dest)
        {
            // A true result from the version parser means the payload was fully handled, so the
            // generic and status steps are skipped.
            if (processLegacyInfoVersion(bytes, dest))
                return;

            processLegacyInfoGeneric(bytes, dest);

            // Status details are added only after the generic info decoding, and only when the
            // first field matches the status pattern.
            var info = getInfoReportSubtype(dest.PayloadString);

            if (info == "Status")
                processInfoStatus(bytes, dest);
        }
    }
}
