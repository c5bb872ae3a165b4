/*
 * Fills landmark fields on a processed Tramigo report from its list of TLD entries, and supplies
 * static tables that turn raw device codes into report types and report types into header text.
 * postProcessReport reads the "TLDs" content field and copies Landmark values onto ContentObject.
 * When it needs one entry by id, it calls getTldByReferenceId. The three mapping helpers are pure
 * functions over their argument and share no state with the landmark code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using System.Dynamic;

namespace QuariVan
{
    public partial class TramigoM2Mv2Processor : TramigoProcessor
    {
        /// <summary>
        /// Does nothing unless dest has a TLDs property. When the list holds exactly two entries
        /// and both start and end reference ids are present, the first entry becomes the start
        /// landmark and the second the end landmark, by list position; the ids only decide whether
        /// this branch runs. Otherwise a single TldReferenceId, if present, picks one entry for
        /// Landmark. With three TLDs and no TldReferenceId, no field is set.
        /// </summary>
        public static void postProcessReport(TramigoProcessedData dest)
        {
            int type = dest.Get<int>("Type");

            if (dest.HasProperty("TLDs"))
            {
                // The explicit cast throws InvalidCastException if the field holds anything other
                // than a List<ExpandoObject>.
                List<ExpandoObject> TLDs = (List<ExpandoObject>) dest.GetContentField("TLDs");
                // A count other than two, or a missing start or end id, sends control to the
                // single-reference branch below.
                if (TLDs.Count == 2 && dest.HasProperty("StartLocationTldRefId") && dest.HasProperty("EndLocationTldRefId"))
                {
                    int StartLocationTLDReferenceId = dest.Get<int>("StartLocationTldRefId");
                    int EndLocationTLDReferenceId = dest.Get<int>("EndLocationTldRefId");

                    // Entries are tested for null before their Landmark is read, so a null slot
                    // leaves that landmark unset instead of throwing.
                    dynamic TLD1 = TLDs[0];
                    if (TLD1 != null)
                    {
                        dest.ContentObject.Start_Landmark = TLD1.Landmark;
                    }
                    dynamic TLD2 = TLDs[1];
                    if (TLD2 != null)
                    {
                        dest.ContentObject.End_Landmark = TLD2.Landmark;
                    }

                }
                else if (dest.HasProperty("TldReferenceId"))
                {
                    // The lookup can return an entry whose id does not match, because of the
                    // single-entry fallback in getTldByReferenceId.
                    dynamic TLD1 = getTldByReferenceId(dest.Get<int>("TldReferenceId"), dest);
                    if (TLD1 != null)
                    {
                        dest.ContentObject.Landmark = TLD1.Landmark;
                    }
                }
            }
        }

        /// <summary>
        /// Scans the TLDs list in order and returns the first entry whose TldReferenceId equals
        /// referenceId. Reading that member dynamically on an ExpandoObject that lacks it throws a
        /// RuntimeBinderException.
        /// </summary>
        public static dynamic getTldByReferenceId(int referenceId, TramigoProcessedData dest)
        {
            List<ExpandoObject> TLDs = (List<ExpandoObject>)dest.GetContentField("TLDs");

            foreach (dynamic TLD in TLDs)
            {
                if (TLD.TldReferenceId == referenceId)
                {
                    return TLD;
                }
            }

            // When no id matches but the list has exactly one entry, that entry is returned
            // anyway. For example, a list holding only id 5, searched for 7, still yields the id-5
            // entry. With two or more entries and no match, the result is null.
            if (TLDs.Count == 1)
            {
                return TLDs.FirstOrDefault();
            }
            return null;
        }

        #region static functions

       
        /// <summary>
        /// Maps a numeric trigger code to a report type. Several codes share one type: 1, 2 and 3
        /// all give Moving. Any code not listed, like 5 or 100, falls to the default and gives
        /// Info, the same as the explicit 255 case. For example, 21 gives Speed and 74 gives
        /// PowerCut.
        /// </summary>
        public static EReportType triggerCodeToReportType(int trigger)
        {
            // https://tramigo.com/m2m/ttagent
            switch (trigger)
            {
                case 0: // Stopped
                    return EReportType.Stopped;
                case 1: // Timed
                    return EReportType.Moving;
                case 2: // Ignition/Input Change - Absolute
                    return EReportType.Moving;
                case 3: // Ignition/Input Change - Relative
                    return EReportType.Moving;
                case 4: // Input
                    return EReportType.InputOn;
                case 10: // Ignition On
                    return EReportType.IgnitionOn;
                case 11: // Ignition Off
                    return EReportType.IgnitionOff;
                case 12: // Trip Start
                    return EReportType.TripStart;
                case 20: // Alarm Press
                    return EReportType.SOS;
                case 21: // Speeding
                    return EReportType.Speed;
                case 22: // Idling
                    return EReportType.IdleAlarm;
                case 23: // Parked
                    return EReportType.Parked;
                case 24: // Alarm Temp Sensor
                    return EReportType.TempSensorAlarm;
                case 26: // Alarm Motion
                    return EReportType.MotionAlarm;
                case 27: // Constant Ignition ON
                    return EReportType.IgnitionOff;
                case 29: // Odometer Alarm
                    return EReportType.OdometerAlarm;
                case 30: // TDU Alert
                    return EReportType.Info;
                case 32: // Power suspend
                    return EReportType.Info;
                case 50: // Low battery alert
                    return EReportType.Power;
                case 54: // Scheduled
                    return EReportType.Info;
                case 67: // G-Force Accel
                    return EReportType.Accel;
                case 68: // G-Force Decel
                    return EReportType.Decel;
                case 69: // Telematics Sensor
                    return EReportType.Info;
                case 70: // Heart Rhythm Alarm
                    return EReportType.Info;
                case 71: // Heart Rate Alarm
                    return EReportType.Info;                    
                case 255: // Unknown message received
                    return EReportType.Info;
                case 72: // Low Fuel Alarm
                    return EReportType.Info;
                case 73: // Fuel Theft
                    return EReportType.Info;
                case 74: // Power cut off
                    return EReportType.PowerCut;
                case 79:
                    return EReportType.Cornering;
                default:
                    return EReportType.Info;
            }

        }
        /// <summary>
        /// Tests three bit flags in fixed priority: 128, then 256, then 512. The first set bit
        /// wins, so 384 (128 + 256) gives Parked, not Moving. It returns null when none of these
        /// bits is set, for example 0 or 64.
        /// </summary>
        public static EReportType? stateFlagsToMovementStatus(int stateFlags)
        {
            if ((stateFlags & 128) > 0)
            {
                return EReportType.Parked;
            }
            if ((stateFlags & 256) > 0)
            {
                return EReportType.Moving;
            }
            if ((stateFlags & 512) > 0)
            {
                return EReportType.Stopped;
            }
            return null;
        }

        /// <summary>
        /// Compares type against each case in turn and returns the first match. Speed and
        /// SpeedStart share the same header text. Types with no case here, such as Info, PowerCut
        /// and OdometerAlarm, produce an empty string, so callers get "" rather than an exception.
        /// </summary>
        public static string getHeaderForReportType(EReportType type)
        {
            if(type == EReportType.Trip) return "Trip report";
            if (type == EReportType.TripStart) return "Trip started";
            if (type == EReportType.MotionAlarm) return "Motion alarm detected";
            if (type == EReportType.Power) return "Low power";
            if (type == EReportType.IgnitionOn) return "Ignition on detected";
            if (type == EReportType.IgnitionOff) return "Ignition off detected";
            if (type == EReportType.SensorOn) return "Sensor on";
            if (type == EReportType.SensorOff) return "Sensor off";
            if (type == EReportType.SOS) return "Alarm detected, panic button activated";
            if (type == EReportType.Speed) return "Speed limit detected";

            if (type == EReportType.Stopped) return "Stopped";
            if (type == EReportType.Moving) return "Moving";
            if (type == EReportType.Parked) return "Parked";

            if (type == EReportType.DisableOn) return "Disable on";
            if (type == EReportType.DisableOff) return "Disable off";
            if (type == EReportType.Zone) return "Zone crossing detected";
            if (type == EReportType.Accel) return "Harsh acceleration detected";
            if (type == EReportType.Decel) return "Harsh braking detected";
            if (type == EReportType.NearestLocation) return "Find nearest";
            if (type == EReportType.TiltAlarm) return "Tilt alarm";
            if (type == EReportType.IdleAlarm) return "Idle alarm";
            if (type == EReportType.InputOn) return "Input On";
            if (type == EReportType.InputOff) return "Input Off";

            if (type == EReportType.IdleStart) return "Idle start";
            if (type == EReportType.IdlePeriodic) return "Idle time";
            if (type == EReportType.IdleEnd) return "Idle summary";
            if (type == EReportType.SpeedStart) return "Speed limit detected"; 
            if (type == EReportType.SpeedPeriodic) return "Speed alarm"; 
            if (type == EReportType.SpeedPeriodic) return "Speed summary";
            if (type == EReportType.TempSensorAlarm) return "Alarm detected, temperature sensor";
            if (type == EReportType.FatigueAlarm) return "Fatigue alarm";
            if (type == EReportType.FuelTheft) return "Fuel theft";  
            if (type == EReportType.Cornering) return "Harsh cornering"; 
            if (type == EReportType.Canbus) return "Canbus"; 
            return "";
        }


        #endregion
    }
}
