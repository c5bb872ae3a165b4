/*
 * Decodes a fixed-layout binary basic report and copies each field onto dest.ContentObject,
 * reading multi-byte values with BitConverter in the platform's byte order. The report type is
 * first derived from the trigger code, and for position reports it may then be replaced by a
 * movement status taken from the state flags. That final type decides whether speed and direction
 * are written. Coordinates are scaled to degrees, and the bearing to the reference point is stored
 * both as a number and as direction text.
 */
using System;
using NodaTime;

namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        /// <summary>
        /// The payload must hold at least 41 bytes, because the last read is at offset 40. A
        /// shorter array makes an indexer or a BitConverter call throw.
        /// </summary>
        public static void processBasicReport(byte[] payload, TramigoProcessedData dest)
        {
            int msgId = payload[0];                                                                 // msg_id
			dest.ContentObject.MsgId = msgId;
			int triggerCode = BitConverter.ToInt16(payload, 1);                                     // trigger
			dest.ContentObject.Trigger = triggerCode;
            // Type is stored here from the trigger code and may be overwritten below.
            int type = (int)triggerCodeToReportType(triggerCode);
            dest.ContentObject.Type = type;
            int triggerReserveValue = BitConverter.ToInt32(payload, 3);                             // trigger_reserve_value
            dest.ContentObject.TriggerReserveValue = triggerReserveValue;

            // For IO triggers, reserve values 0 to 3 map to input numbers 1 to 4. Any other value
            // leaves IoInputNo unchanged.
            if (type == (int)EReportType.IoTrigger)
            {
                switch (triggerReserveValue)
                {
					case 0: dest.ContentObject.IoInputNo = 1; break;
					case 1: dest.ContentObject.IoInputNo = 2; break;
					case 2: dest.ContentObject.IoInputNo = 3; break;
					case 3: dest.ContentObject.IoInputNo = 4; break;
				}
            }

            int state_flag = BitConverter.ToInt16(payload, 7);                                      // state_flag
			dest.ContentObject.State_Flag = state_flag;
            // For position-type reports, a non-null movement status replaces both the local type
            // and the stored Type, so the speed check below sees the replaced value.
            if ((type.Equals(MSG_TSTMP_OFFSET) || type.Equals((int)EReportType.HistoryPosition)) || (type.Equals((int)EReportType.RealtimePosition)))          // BasicReport || HistoryPosition || RealTimePosition
            {
                EReportType? tempType = stateFlagsToMovementStatus(state_flag);
                if (tempType.HasValue)
                {
                    type = (int)tempType.Value;
                    dest.ContentObject.Type = (int)tempType.Value;
                }
            }

			// Coordinates are signed integers in units of 0.00001 degree, so 1234567 becomes
			// 12.34567. ToString then formats it using the current culture.
			double latitude = Math.Round(BitConverter.ToInt32(payload, 9) * 0.00001, 6);            // latitude
			dest.ContentObject.Latitude = latitude.ToString();
			double longitude = Math.Round(BitConverter.ToInt32(payload, 13) * 0.00001, 6);          // longitude
			dest.ContentObject.Longitude = longitude.ToString();

			// The value read at offset 17 is what feeds Speed below, multiplied by 1000.0, so 3
			// becomes 3000.
			int heading = BitConverter.ToInt16(payload, 17);                                        // heading
            int directionInt = BitConverter.ToInt16(payload, 19);									// Direction Int
            // Over-speeding and speed-recovery reports skip speed and direction, leaving whatever
            // ContentObject already holds for them.
            if (type != (int)EReportType.OverSpeeding && type != (int)EReportType.SpeedRecovery)	
            {
				dest.ContentObject.Speed = Math.Round(heading * 1000.0, 2);
				dest.ContentObject.DirectionInt = directionInt;
                dest.ContentObject.Direction = Helper.degreeToDirection(directionInt);
            }
			int gsmSignalQuality = payload[21];                                                     // gsm_signal_quality
			dest.ContentObject.GsmSignalQuality = gsmSignalQuality;

            int gpsSignalQuality = payload[22];                                                     // gps_signal_quality
			dest.ContentObject.GpsSignalQuality = gpsSignalQuality;
            int batteryLevel = payload[23];                                                         // battery_level
			dest.ContentObject.BatteryLevel = batteryLevel;

			// Read as unsigned, so the range is 0 to 65535.
			int currentTripOdometer = BitConverter.ToUInt16(payload, 24);                           // current_trip_odometer
			dest.ContentObject.CurrentTripOdometer = currentTripOdometer;
            int tldReferenceId = BitConverter.ToInt32(payload, 26);                                 // TLD
			dest.ContentObject.TldReferenceId = tldReferenceId;
			int bearingTld = BitConverter.ToUInt16(payload, 30);                                    // tld_bearing
			dest.ContentObject.BearingToTld = bearingTld;
			dest.ContentObject.Bearing = Helper.degreeToDirection(bearingTld);
			int distanceTld = BitConverter.ToInt32(payload, 32);                                    // tld_distance
			dest.ContentObject.DistanceToTld = distanceTld;
			dest.ContentObject.Distance = (double)distanceTld;
			// The fix timestamp is kept as a raw signed 32-bit value with no time conversion.
			int fixTimestamp = BitConverter.ToInt32(payload, 36);                                   // fix_timestamp
			dest.ContentObject.FixTimestamp = fixTimestamp;
            int checksum = payload[40];                                                              // checksum
        }

    }
}
