/*
 * Turns a text trip report from a Tramigo payload into a dynamic object and stores it on the
 * processed-data record. The payload is tried first against the standard trip-report pattern, then
 * against a Google Maps variant, and an exception is thrown when neither matches. Named groups
 * from the match fill the landmark, distance, speed, time and position members. Distances and
 * speeds are scaled by a miles-or-kilometres check on _rgxMiles, which distUnitFactor also uses.
 * Optional sections are set only when their groups captured text, so the object can lack those
 * members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        /// <summary>
        /// Only dest.PayloadString is read; the bytes argument is not used in this body.
        /// </summary>
        private static void processLegacyTrip(byte[] bytes, TramigoProcessedData dest)
        {
            // An ExpandoObject gains members only when they are assigned, so readers of
            // ContentObject must allow for absent optional members.
            dynamic po = new System.Dynamic.ExpandoObject();

            var m = _rgxTripReport.Match(dest.PayloadString);
            if (!m.Success) 
            {
                // The fallback pattern runs only when the first one fails, so the standard pattern
                // takes priority when both could match.
                m = _rgxTripReportGoogleMaps.Match(dest.PayloadString);
            }

            if (!m.Success)
            {
                throw new Exception("Cannot parse trip report: " + dest.PayloadString);
            }

            // Type is the constant 1 for every trip report built here.
            po.Type = 1;

            // Timestamp     
            po.TimestampStr = m.Groups["TStmp"].ToString();
            po.Timestamp = Helper.GetTramigoTimestampFix(po.TimestampStr);

            // Basic Trip Details
            po.HeaderString = m.Groups["Header"].Value;
            // These first assignments are overwritten below by the comma-joined landmark lists.
            po.Start_Landmark = m.Groups["StartLD"].ToString();
            po.End_Landmark = m.Groups["EndLD"].ToString();

            List<string> startLD = new();
            // Groups that did not take part in the match are skipped, so no empty entries appear:
            // StartLD "A" with StartLD3 "C" gives "A, C", and no groups gives an empty string.
            if (m.Groups["StartLD"].Success) startLD.Add(m.Groups["StartLD"].ToString());
            if (m.Groups["StartLD2"].Success) startLD.Add(m.Groups["StartLD2"].ToString());
            if (m.Groups["StartLD3"].Success) startLD.Add(m.Groups["StartLD3"].ToString());
            if (m.Groups["StartLD4"].Success) startLD.Add(m.Groups["StartLD4"].ToString());
            po.Start_Landmark = String.Join(", ", startLD);

            List<string> endLD = new();
            if (m.Groups["EndLD"].Success) endLD.Add(m.Groups["EndLD"].ToString());
            if (m.Groups["EndLD2"].Success) endLD.Add(m.Groups["EndLD2"].ToString());
            if (m.Groups["EndLD3"].Success) endLD.Add(m.Groups["EndLD3"].ToString());
            if (m.Groups["EndLD4"].Success) endLD.Add(m.Groups["EndLD4"].ToString());
            po.End_Landmark = String.Join(", ", endLD);

            // Trip Details
            string tripDistUnit = m.Groups["TripDistUnit"].ToString();
            // One unit check on the trip distance decides the scale for distance, maximum speed
            // and average speed together.
            bool milesUnit = _rgxMiles.IsMatch(tripDistUnit);

            if(milesUnit)
            {
                // A float times the double literal gives a double, so 12.5 miles becomes 12.5 *
                // 1609.3 = 20116.25.
                po.Trip_Distance = float.Parse(m.Groups["TripDist"].Value) * 1609.3;
                po.Max_Speed = float.Parse(m.Groups["MaxSpd"].Value) * 1609.3;
                po.Avg_Speed = float.Parse(m.Groups["AvgSpd"].Value) * 1609.3; 
            }
            else
            {
                // For example, 3.2 becomes 3200.
                po.Trip_Distance = float.Parse(m.Groups["TripDist"].Value) * 1000f;
                po.Max_Speed = float.Parse(m.Groups["MaxSpd"].Value) * 1000f;
                po.Avg_Speed = float.Parse(m.Groups["AvgSpd"].Value) * 1000f; 
            }

            po.Start_Time = m.Groups["StartTime"].ToString();
            po.End_Time = m.Groups["EndTime"].ToString();

            if (!String.IsNullOrEmpty(m.Groups["TripTime"].Value))
            {
                string[] tripTimes = m.Groups["TripTime"].Value.Split(':');
                // Only an exact "hours:minutes" form is used; "1:02:03" splits into three parts
                // and leaves Trip_Time unset, while a non-numeric part makes Int32.Parse throw.
                if(tripTimes.Length == 2)
                {
                    // Hours above 23 roll over into Days, so "26:05" gives 1 day, 2 hours, 5
                    // minutes and the string "01:02:05", while "05:40" stays "05:40".
                    TimeSpan tripTime = new TimeSpan(Int32.Parse(tripTimes[0]), Int32.Parse(tripTimes[1]), 0);
                    string tripTimeStr =
                        (tripTime.Days != 0 ? tripTime.Days.ToString("D2") + ":" : "") +
                        tripTime.Hours.ToString("D2") + ":" +
                        tripTime.Minutes.ToString("D2");
                    po.Trip_Time = tripTimeStr;
                }
            }

            if(!String.IsNullOrEmpty(m.Groups["IdleTime"].Value))
            {
                string[] idleTimes = m.Groups["IdleTime"].Value.Split(':');
                if (idleTimes.Length == 2)
                {
                    // Same parsing and day-prefixed formatting as the trip time above.
                    TimeSpan idleTime = new TimeSpan(Int32.Parse(idleTimes[0]), Int32.Parse(idleTimes[1]), 0);
                    string idleTimeStr =
                        (idleTime.Days != 0 ? idleTime.Days.ToString("D2") + ":" : "") +
                        idleTime.Hours.ToString("D2") + ":" +
                        idleTime.Minutes.ToString("D2");
                    po.Idle_Time = idleTimeStr;
                }
            }

            // Trip'S Start
            if (!String.IsNullOrEmpty(m.Groups["StartDist"].Value) &&
                !String.IsNullOrEmpty(m.Groups["StartDistUnit"].Value) && 
                !String.IsNullOrEmpty(m.Groups["StartBearing"].Value))
            {
                // The start and end distances use their own captured units (StartDistUnit and
                // EndDistUnit), converted to metres like the trip distance.
                po.Start_Distance = float.Parse(m.Groups["StartDist"].Value) * distUnitFactor(m.Groups["StartDistUnit"].Value);
                // The bearing is kept as the raw captured text.
                po.Start_Bearing = m.Groups["StartBearing"].Value;
            }

            // Coordinates are stored as captured strings and only when both halves are present.
            if (!String.IsNullOrEmpty(m.Groups["StartLat"].Value) && !String.IsNullOrEmpty(m.Groups["StartLong"].Value))
            {
                po.Start_Latitude = m.Groups["StartLat"].Value;
                po.Start_Longitude = m.Groups["StartLong"].Value;
            }

            // Trip'S End
            if (!String.IsNullOrEmpty(m.Groups["EndDist"].Value) &&
                !String.IsNullOrEmpty(m.Groups["EndDistUnit"].Value) &&
                !String.IsNullOrEmpty(m.Groups["EndBrng"].Value))
            {
                po.End_Distance = double.Parse(m.Groups["EndDist"].Value) * distUnitFactor(m.Groups["EndDistUnit"].Value);
                po.End_Bearing = m.Groups["EndBrng"].Value;
            }

            if (!String.IsNullOrEmpty(m.Groups["EndLat"].Value) && !String.IsNullOrEmpty(m.Groups["EndLong"].Value))
            {
                po.End_Latitude = m.Groups["EndLat"].Value;
                po.End_Longitude = m.Groups["EndLong"].Value;
            }

            // The object is attached last, so any parse exception above leaves ContentObject
            // unchanged.
            dest.ContentObject = po;
        }

        /// <summary>
        /// For example, 2 miles gives 2 * 1609.3 = 3218.6 metres.
        /// </summary>
        private static double distUnitFactor(string unit)
        {
            // Any unit not matching miles is taken as kilometres.
            return _rgxMiles.IsMatch(unit) ? 1609.3 : 1000d;
        }
    }
}
