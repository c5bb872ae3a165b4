/*
 * Copies the named groups of a regex match of a device report onto a dynamic record, converting
 * distance and speed to metre-based values by unit. Blank landmark and coordinates get defaults,
 * so those fields always end up set.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class TramigoLegacyProcessor : TramigoProcessor
    {
        private static void getMainReportCommonFields(dynamic c, Match m)
        {
            c.Landmark = m.Groups["Landmark"].Value;
            c.HeaderString = m.Groups["Header"].Value;
            if (!String.IsNullOrEmpty(m.Groups["TStmp"].Value))
            {
                c.TimestampStr = m.Groups["TStmp"].ToString();
                c.Timestamp = Helper.GetTramigoTimestampFix(c.TimestampStr);
            }

            // All three groups must be non-empty, or Distance and Bearing stay unchanged on c.
            if ((!string.IsNullOrEmpty(m.Groups["Dist"].Value)) && (!string.IsNullOrEmpty(m.Groups["DistUnit"].Value)) && (!string.IsNullOrEmpty(m.Groups["Bearing"].Value)))
            {
                string distUnit = m.Groups["DistUnit"].ToString();
                // A miles unit scales by 1609.3, any other unit by 1000. For example, "2.5" in
                // miles gives 4023.25 and "2.5" otherwise gives 2500. double.Parse uses the
                // current culture and throws on unparseable text.
                if (_rgxMiles.IsMatch(distUnit))
                {
                    c.Distance = double.Parse(m.Groups["Dist"].Value) * 1609.3;
                }
                else
                {
                    c.Distance = double.Parse(m.Groups["Dist"].Value) * 1000.0;
                }
                c.Bearing = m.Groups["Bearing"].Value;
            }
            if ((!string.IsNullOrEmpty(m.Groups["Lat"].Value)) && (!string.IsNullOrEmpty(m.Groups["Long"].Value)))
            {
                c.Latitude = m.Groups["Lat"].Value;
                c.Longitude = m.Groups["Long"].Value;
            }
            else
            {
                // These nulls become "0" a few lines below, so a missing latitude or longitude
                // ends as "0" for both.
                c.Latitude = null;
                c.Longitude = null;
            }

            if((!string.IsNullOrEmpty(m.Groups["Dir"].Value)) && (!string.IsNullOrEmpty(m.Groups["Spd"].Value)) && (!string.IsNullOrEmpty(m.Groups["SpdUnit"].Value)))
            {
                string spdUnit = m.Groups["SpdUnit"].ToString();
                // The same scaling as for distance applies: "10" in miles becomes 16093.
                if (_rgxMiles.IsMatch(spdUnit))
                {
                    c.Speed = double.Parse(m.Groups["Spd"].Value) * 1609.3;
                }
                else
                {
                    c.Speed = double.Parse(m.Groups["Spd"].Value) * 1000.0;
                }

                c.Direction = m.Groups["Dir"].Value;
            }
            if(!string.IsNullOrEmpty(m.Groups["Accel"].Value))
            {
                c.Force = m.Groups["Accel"].Value;
            }
            // These defaults also cover an empty Lat or Long capture, not only the null branch
            // above.
            if (string.IsNullOrWhiteSpace(c.Landmark))
                c.Landmark = "Unknown";
            if (string.IsNullOrWhiteSpace(c.Latitude))
                c.Latitude = "0";
            if (string.IsNullOrWhiteSpace(c.Longitude))
                c.Longitude = "0";

            // The flag is written only when the OldPos group captured. Otherwise IsOldPositionFlag
            // keeps whatever c already held.
            if (m.Groups["OldPos"].Success)
            {
                // The capture is lowercased first, so the pattern is matched against lowercase
                // text.
                if (Regex.IsMatch(m.Groups["OldPos"].Value.ToLower(), OLD_POSITION_LITERALS))
                {
                    c.IsOldPositionFlag = true;
                }
                else
                {
                    c.IsOldPositionFlag = false;
                }
            }


        }
    }
}
